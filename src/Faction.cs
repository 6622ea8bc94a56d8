/*
 * Holds one side's state in a match: resources, research levels, diplomacy flags toward other
 * slots, disabled build options, buffs, war declarations and a win/loss state, and reports each
 * change through its events. Initialize registers the faction in the static AllFactions table and,
 * for non-neutral factions, hooks Tick and the save callbacks on World. Load rebuilds character,
 * relations, tax rate and ware distribution, calling PreLoad when a save exists, and PostLoad
 * copies the rest of a SavedFactionData back. Each world tick recomputes satisfaction through
 * messenger requests, spawns civilians into free beds, ages buffs and advances declarations.
 * Victory and defeat pass between factions: a winner settles every undecided rival by alliance,
 * and each faction watches the others so it wins once all rivals are defeated.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


public class Faction : MonoBehaviour {

    /// <summary>
    /// Indexed by faction Id; Initialize writes each faction into its own slot, so the array must
    /// be allocated before any faction is initialized. Slots 12 and 13 hold the two neutral
    /// factions.
    /// </summary>
    public static Faction[] AllFactions;
    /// <summary>
    /// Factions taking part in the match; orderedId is a position in this list, and victory checks
    /// walk it.
    /// </summary>
    public static List<Faction> UsedFactions;
    /// <summary>
    /// Length of each non-neutral faction's relations array, so diplomacy can only address ids 0 to
    /// 11.
    /// </summary>
    public static int MaxFactionSlots = 12;
    /// <summary>
    /// Index into AllFactions used by LocalFaction.
    /// </summary>
    public static int localFactionId = 0;
    /// <summary>
    /// Indexed by the faction's color field; player factions take their own Id, and neutral
    /// factions use 16, the last entry.
    /// </summary>
    public static Color[] MinimapColors = new Color[] {
        new Color32(229, 18, 0, 255),  //Red
        new Color32(0, 97, 255, 255),  //Blue
        new Color32(64, 214, 163, 255),  //Turquoise
        new Color32(151, 57, 191, 255),   //Purple
        new Color32(255, 221, 13, 255),   //Yellow
        new Color32(255, 90, 13, 255),   //Orange
        new Color32(56, 209, 35, 255),   //Green
        new Color32(229, 149, 176, 255),  //Pink
        new Color32(153, 150, 138, 255),  //Grey
        new Color32(229, 238, 255, 255),  //White
        new Color32(54, 54, 76, 255),   //Black
        new Color32(81, 135, 81, 255),   //Earthy Green
        new Color32(161, 68, 53, 255),    //Brown
        new Color32(242, 219, 170, 255),  //Sand
        new Color32(178, 176, 71, 255),   //Olive
        new Color32(178, 105, 46, 255),   //Dark Orange
        new Color32(25, 25, 25, 255)      //Gray
    };

    /// <summary>
    /// Returns six hex digits without a leading '#'; for example id 0 gives (229, 18, 0) and so
    /// "E51200". An id outside 0 to 16 indexes past the table.
    /// </summary>
    public static string GetTeamColorHexCode(int id) {
        return ColorUtility.ToHtmlStringRGB(MinimapColors[id]);
    }

    public static Faction LocalFaction { get { return AllFactions[localFactionId]; } }
    /// <summary>
    /// Hostile neutral: IsAllyOf and IsAtWarWith treat Id 12 as an enemy of everyone.
    /// </summary>
    public static Faction NeutralHostile { get { return AllFactions[12]; } }
    /// <summary>
    /// Passive neutral: IsAllyOf and IsAtWarWith treat Id 13 as a friend of everyone.
    /// </summary>
    public static Faction NeutralPassive { get { return AllFactions[13]; } }

    /// <summary>
    /// Every event passes the faction it belongs to as the first argument, except
    /// cbRecieveRelationMessage and cbDiplomaticRelationChanged, which pass the faction that sent
    /// the message or changed the flag.
    /// </summary>
    public event System.Action<Faction, string, bool> cbOnChangedState;
    public event System.Action<Faction, string> cbObjectDisabled;
    public event System.Action<Faction, string> cbObjectEnabled;
    public event System.Action<Faction, float> cbScoreChanged;
    public event System.Action<Faction, int> cbKnowledgeChanged;
    public event System.Action<Faction, int> cbManaChanged;
    public event System.Action<Faction, int> cbCoinsChanged;
    /// <summary>
    /// Raised with the new level, both when research is bought and when SetResearchLevel forces a
    /// level.
    /// </summary>
    public event System.Action<Faction, Research, int> cbResearchConducted;
    public event System.Action<Faction, Event> cbEventEnqueued;
    public event System.Action<Faction, bool> cbDiplomaticRelationChanged;
    public event System.Action<Faction, InteractionType> cbRecieveRelationMessage;
    /// <summary>
    /// Raised with the live declarations list, not a copy.
    /// </summary>
    public event System.Action<Faction, List<Declaration>> cbUpdateDeclarationsOfWar;

    /// <summary>
    /// Carries CulturalRequest and SatisfactionRequest messages in CalculateSocialValues; their
    /// fields are filled by whoever handles them.
    /// </summary>
    public Messenger messenger;

    public Character character;

    public UnitStorage myUnits;
    public BuildingStorage myBuildings;
    public PlanStorage myPlans;
    /// <summary>
    /// Set to tile (0, 0) in Initialize; Load and edit-mode saving replace it.
    /// </summary>
    public Tile startingLocation;

    public int Id;
    /// <summary>
    /// Index into MinimapColors.
    /// </summary>
    public int color;
    public FactionType type;

    public MagicSchool magic = MagicSchool.Arcane;

    /// <summary>
    /// 0 while the match is open for this faction, 1 once defeated and 2 once victorious; set only
    /// through ChangeStateShared.
    /// </summary>
    private byte state = 0;

    /// <summary>
    /// Per ware, a byte weight for each consumer building type; Load replaces it with the defaults
    /// and NewSave and PostLoad store and restore the weights by position.
    /// </summary>
    public Dictionary<Ware, Dictionary<string, byte>> wareDistribution = new Dictionary<Ware, Dictionary<string, byte>>();

    /// <summary>
    /// beds minus bedsRq is the free housing that drives CreateCivilians; bedsRq is also the
    /// divisor for per-person entertainment.
    /// </summary>
    public int beds;
    public int bedsRq;
    public int averageSatisfaction;
    /// <summary>
    /// Counts down by the spawn speed each tick; a civilian appears when it reaches zero or below.
    /// </summary>
    public int nextCivilianTimer;
    public int taxRate;

    public int rations;

    private List<Buff> buffs;
    /// <summary>
    /// Names of buildings, units and tileworks this faction may not use; an entry here makes
    /// IsObjectEnabled false.
    /// </summary>
    private List<string> disabledObjects = new List<string>();

    public Signpost signpost;
    public HashSet<Tile> ownedTiles = new HashSet<Tile>();

    /// <summary>
    /// Flips after each spawned civilian so male and female carriers alternate.
    /// </summary>
    private bool nextVillagerIsFemale;

    private Event _currentEvent;
    private float _score;
    private int _coins;
    private int _knowledge;
    private int _mana;

    private List<Declaration> declarations = new List<Declaration>();
    /// <summary>
    /// Bit flags describing how this faction treats each other faction, indexed by that faction's
    /// Id. Stays null for neutral factions.
    /// </summary>
    private Relationship[] relations;

    public InteractionType currentInteraction;
    /// <summary>
    /// Id of the faction that sent the pending interaction.
    /// </summary>
    public byte interactionTarget;

    /// <summary>
    /// Level per research type; filled with every enum value at level 0 for non-neutral factions
    /// and left null for neutral ones.
    /// </summary>
    private Dictionary<Research, byte> currentResearch;

    public override string ToString() {
        return string.Format("{0}_Faction({1})", type, Id);
    }

    /// <summary>
    /// Position in UsedFactions, or -1 when this faction is not in that list.
    /// </summary>
    public int orderedId {
        get {
            return UsedFactions.IndexOf(this);
        }
    }

    public string civilization {
        get {
            return "HUMAN";
        }
    }

    public bool IsDefeated() {
        return state == 1;
    }

    /// <summary>
    /// When this faction wins, every other undecided faction is settled first: allies of the winner
    /// win with it and the rest lose. The winner's own state is set last.
    /// </summary>
    public void ChangeState(bool victorious, string message) {
        if (NetworkSynchronizationSystem.me != null) {
            NetworkSynchronizationSystem.me.AddLog(string.Format("P{0}:victory={1}", Id, victorious), null);
        }
        if (victorious) {
            for (int i = 0; i < UsedFactions.Count; i++) {
                if(UsedFactions[i]!= this && !UsedFactions[i].IsDefeated()) {
                    UsedFactions[i].ChangeStateShared(IsAllyOf(UsedFactions[i]), this.name + " is victorious.");
                }
            }
        }
        ChangeStateShared(victorious, message);
    }

    /// <summary>
    /// Does not touch other factions; the change reaches them through cbOnChangedState, which
    /// MilitaryVictory listens to.
    /// </summary>
    private void ChangeStateShared(bool victorious, string message) {
        state = (byte)(victorious ? 2 : 1);
        if (cbOnChangedState != null) {
            cbOnChangedState(this, message, victorious);
        }
    }

    public Event CurrentEvent
    {
        get
        {
            return _currentEvent;
        }
        set
        {
            // Setting null clears the event without raising cbEventEnqueued.
            _currentEvent = value;
            if (value != null)
            {
                if (cbEventEnqueued != null)
                {
                    cbEventEnqueued(this, value);
                }
            }
        }
    }

    /// <summary>
    /// Repeated calls for the same name are ignored, so cbObjectDisabled fires only on a real
    /// change.
    /// </summary>
    public void DisableObject(string obj) {
        if (disabledObjects.Contains(obj)) {
            return;
        }
        disabledObjects.Add(obj);
        if (cbObjectDisabled != null) {
            cbObjectDisabled(this, obj);
        }
    }

    /// <summary>
    /// Names that are not disabled are ignored, so cbObjectEnabled fires only on a real change.
    /// </summary>
    public void EnableObject(string obj) {
        if (!disabledObjects.Contains(obj)) {
            return;
        }
        disabledObjects.Remove(obj);
        if (cbObjectEnabled != null) {
            cbObjectEnabled(this, obj);
        }
    }

    /// <summary>
    /// Fills the list with every building, unit and tilework prototype name, then raises
    /// cbObjectDisabled once with a null name meaning all of them.
    /// </summary>
    public void DisableAllObjects() {
        disabledObjects.Clear();
        foreach(string b in Prototypes.buildingPrototypes.Keys) {
            disabledObjects.Add(b);
        }
        foreach(string u in Prototypes.unitPrototypes.Keys) {
            disabledObjects.Add(u);
        }
        foreach(string t in Prototypes.tileworkPrototypes.Keys){
            disabledObjects.Add(t);
        }
        if (cbObjectDisabled != null) {
            cbObjectDisabled(this, null);
        }
    }

    /// <summary>
    /// Raises cbObjectEnabled once with a null name meaning all objects.
    /// </summary>
    public void EnableAllObjects() {
        disabledObjects.Clear();
        if (cbObjectEnabled != null) {
            cbObjectEnabled(this, null);
        }
    }

    public bool IsObjectEnabled(string obj) {
        return !disabledObjects.Contains(obj);
    }

    public float Score
    {
        get
        {
            return _score;
        }
        // Unlike Coins, Knowledge and Mana, the score is not clamped and may go negative.
        set
        {
            _score = value;
            if (cbScoreChanged != null)
            {
                cbScoreChanged(this, _score);
            }
        }
    }
    public int Coins
    {
        get
        {
            return _coins;
        }
        set
        {
            // Negative results are raised to zero, so spending more than is held leaves 0; for
            // example 30 coins minus a cost of 50 stores 0.
            if (value < 0)
            {
                value = 0;
            }
            _coins = value;
            if (cbCoinsChanged != null)
            {
                cbCoinsChanged(this, _coins);
            }
        }
    }

    public int Knowledge
    {
        get
        {
            return _knowledge;
        }
        set
        {
            // Clamped at zero like Coins, which also covers RecieveDiplomaticMessage charging a
            // sender more knowledge than it has.
            if (value < 0)
            {
                value = 0;
            }
            _knowledge = value;
            if (cbKnowledgeChanged != null)
            {
                cbKnowledgeChanged(this, _knowledge);
            }
        }
    }

    public int Mana
    {
        get
        {
            return _mana;
        }
        set
        {
            // Clamped at zero like Coins.
            if ( value < 0)
            {
                value = 0;
            }
            _mana = value;
            if (cbManaChanged != null)
            {
                cbManaChanged(this, _mana);
            }
        }
    }

    public bool CanConductResearch(Research research) {
        // Costs depend on the current level of this research, so the same research grows more or
        // less expensive as it is bought.
        if (currentResearch[research] >= Constants.GetResearchMaxLevel(research)) {
            return false;
        }

        int knowledgeCost = Constants.GetResearchCost(this, research, Ware.Knowledge, currentResearch[research]);
        int coinCost = Constants.GetResearchCost(this, research, Ware.Coins, currentResearch[research]);

        return Knowledge >= knowledgeCost && Coins >= coinCost;
    }

    /// <summary>
    /// Repeats the checks of CanConductResearch and then spends; neutral factions never research.
    /// </summary>
    public void ConductResearch(Research research) {
        if (type == FactionType.Neutral) {
            return;
        }

        if (currentResearch[research] >= Constants.GetResearchMaxLevel(research)) {
            return;
        }

        int knowledgeCost = Constants.GetResearchCost(this, research, Ware.Knowledge, currentResearch[research]);
        int coinCost = Constants.GetResearchCost(this, research, Ware.Coins, currentResearch[research]);

        if (Knowledge >= knowledgeCost && Coins >= coinCost) {
            Knowledge -= knowledgeCost;
            Coins -= coinCost;
            // Score rises by the total of knowledge and coins spent.
            Score += knowledgeCost + coinCost;

            currentResearch[research]++;

            // Storage research raises the capacity value of every building classed at or below
            // Storehouse to its prototype value plus level times the research value; for example
            // prototype 100, level 2 and value 50 give 200. Later levels recompute from the
            // prototype rather than adding on top.
            if (research == Research.Storage_Room) {
                myBuildings.Iterate(delegate (Building b) {
                    if (b.classification <= BuildingClass.Storehouse) {
                        b.customValue = Prototypes.buildingPrototypes[b.Type].customValue + currentResearch[research] * Constants.GetResearchValue(research);
                    }
                }
                );
            }

            if(cbResearchConducted != null) {
                cbResearchConducted(this, research, currentResearch[research]);
            }
        }
    }

    /// <summary>
    /// Returns 0 for neutral factions and for research types with no entry, so it is safe to call
    /// on factions without a research table.
    /// </summary>
    public int GetResearchLevel(Research research) {
        if (type == FactionType.Neutral) {
            return 0;
        }
        if (currentResearch == null) {
            return 0;
        }

        byte returnValue;
        if (currentResearch.TryGetValue(research, out returnValue)) {
            return returnValue;
        }
        return 0;
    }

    /// <summary>
    /// Caps the level at the research maximum instead of rejecting it, and charges nothing, unlike
    /// ConductResearch.
    /// </summary>
    public void SetResearchLevel(Research r, byte i) {
        if (i > Constants.GetResearchMaxLevel(r)) {
            i = (byte)Constants.GetResearchMaxLevel(r);
        }

        currentResearch[r] = i;

        if (cbResearchConducted != null) {
            cbResearchConducted(this, r, i);
        }
    }

    /// <summary>
    /// Must run after AllFactions is allocated. Neutral factions get only storages, a messenger and
    /// a character: no relations, research, tick or save hooks.
    /// </summary>
    public virtual void Initialize(int id, FactionType type) {
        this.type = type;
        this.Id = id;

        startingLocation = World.me.GetTile(0, 0);

        Faction.AllFactions[id] = this;
        // Neutral factions share the last minimap color; others use their Id as the color index.
        color = type == FactionType.Neutral ? 16 : this.Id;
        messenger = new Messenger();
        buffs = new List<Buff>();

        myUnits = new UnitStorage(this);
        myBuildings = new BuildingStorage(this);
        myPlans = new PlanStorage(this);

        if (type != FactionType.Neutral) {
            relations = new Relationship[MaxFactionSlots];

            Research[] researchTypes = (Research[])System.Enum.GetValues(typeof(Research));
            currentResearch = new Dictionary<Research, byte>();
            for (int i = 0; i < researchTypes.Length; i++) {
                currentResearch.Add(researchTypes[i], 0);
            }

            World.me.cbTick += Tick;
            World.me.cbSave += Save;

            if (!World.isEditMode) {
                // Edit mode only writes the metadata through Save; the per-player game state is
                // saved only in play.
                World.me.cbOnGameSaved += NewSave;
            }
        } else {
            character = new Character(this);
        }
    }

    /// <summary>
    /// Social values are recomputed every 10 ticks; because 100 is a multiple of 10, the score
    /// gains the average satisfaction on every 100th tick inside that branch.
    /// </summary>
    void Tick(int tickCount) {
        if (tickCount % 10 == 0) {
            CalculateSocialValues();

            if (tickCount % 100 == 0) {
                Score += averageSatisfaction;
            }
        }
        CreateCivilians();
        UpdateBuffs();
        UpdateDeclarations();
    }

    /// <summary>
    /// Nothing happens while beds are full. With free beds, the base speed is 20 plus average
    /// satisfaction plus the Refugees modifier, and more free beds add a bonus of 0 to 10.
    /// </summary>
    void CreateCivilians() {
        int spaces = beds - bedsRq;
        if (spaces > 0) {
            int increaseSpeed = 20 + averageSatisfaction + GetModifierValue(ModifierType.Refugees);
            //Faster spawn rate when there are more spaces available:
            if (spaces >= 1) {
                // Bonus by free beds: 1 to 3 adds 0, 4 to 8 adds 1, 9 to 14 adds 2, and so on up
                // to 85 or more adding 10. For example 10 free beds, satisfaction 50 and no
                // modifier give 20 + 50 + 2 = 72 per tick.
                if (spaces >= 4) {
                    if (spaces >= 9) {
                        if (spaces >= 15) {
                            if (spaces >= 22) {
                                if (spaces >= 31) {
                                    if (spaces >= 41) {
                                        if (spaces >= 52) {
                                            if (spaces >= 63) {
                                                if (spaces >= 74) {
                                                    if (spaces >= 85) {
                                                        increaseSpeed += 10;
                                                    } else {
                                                        increaseSpeed += 9;
                                                    }
                                                } else {
                                                    increaseSpeed += 8;
                                                }
                                            } else {
                                                increaseSpeed += 7;
                                            }
                                        } else {
                                            increaseSpeed += 6;
                                        }
                                    } else {
                                        increaseSpeed += 5;
                                    }
                                } else {
                                    increaseSpeed += 4;
                                }
                            } else {
                                increaseSpeed += 3;
                            }
                        } else {
                            increaseSpeed += 2;
                        }
                    } else {
                        increaseSpeed += 1;
                    }
                }
            }

            nextCivilianTimer -= increaseSpeed;
            if (nextCivilianTimer <= 0) {
                // The timer is topped up by 12000 rather than reset, so any overshoot below zero
                // carries into the next wait; at 72 per tick that wait is about 167 ticks.
                nextCivilianTimer += 12000;

                Building houseToSpawnAt = null;

                // Picks the complete house with the fewest inhabitants; on a tie the first one
                // iterated is kept because the comparison is strict.
                myBuildings.Iterate(delegate (Building b) {
                    if (b.IsHousing() && b.complete) {
                        if (houseToSpawnAt == null || b.HowManyInhabitants() < houseToSpawnAt.HowManyInhabitants()) {
                            houseToSpawnAt = b;
                        }
                    }
                });
                
                if (houseToSpawnAt != null) {
                    Unit c = World.me.CreateUnit(this, nextVillagerIsFemale ? civilization + "_Carrier-F" : civilization + "_Carrier", houseToSpawnAt.tile);

                    if(c == null) {
                        Debug.LogError(string.Format("Failed to spawn new civilian at {0}", houseToSpawnAt));
                        return;
                    }

                    // Starting hunger varies with the game tick: gameTick % 25 gives 0 to 24, so
                    // hunger lands between 482000 and 242000 in steps of 10000; for example tick 7
                    // gives 492000 - 80000 = 412000.
                    c.hunger = 492000 - (World.me.gameTick % 25 + 1) * 10000;
                    nextVillagerIsFemale = !nextVillagerIsFemale;

                    c.home = houseToSpawnAt;
                    houseToSpawnAt.AddInhabitant(c);
                    c.MoveTo(houseToSpawnAt.outsideTile, false, "Walk");
                }
            }
        }
    }

    /// <summary>
    /// Sums entertainment from workers standing at an enabled entertainer workplace and divides by
    /// bedsRq with integer division; no required beds returns 0 before the division.
    /// </summary>
    public int GetEntertainmentBonus() {
        if (bedsRq <= 0) {
            return 0;
        }
        int entertainment = 0;
        myUnits.Iterate(delegate (Unit u) {
            if (u.workplace != null) {
                if (u.workplace.classification == BuildingClass.Entertainer) {
                    if (u.tile == u.workplace.tile && !u.workplace.disabled) {
                        if (u.workplace.jobs != null) {
                            // Workplaces with jobs count each ware they have in stock; those
                            // without jobs contribute their customValue instead.
                            u.workplace.IterateOverWares(delegate (Ware w, WareInfo info) {
                                if (info.available > 0) { //For every item sold
                                    entertainment += Constants.GetSatisfactionFromItem(w); //Entertains the population based on quality
                                }
                            });
                        } else {
                            entertainment += u.workplace.customValue; //Entertains the population based on custom value.
                        }
                    }
                }
            }
        });
        return entertainment / bedsRq;
    }

    /// <summary>
    /// Entertainment and garrison buffs are added before the satisfaction request so units include
    /// them, then removed afterwards so they do not pile up across recalculations.
    /// </summary>
    void CalculateSocialValues() {
        CulturalRequest ent = new CulturalRequest();
        messenger.SendMessageOfType(ent);
        if(bedsRq > 0) {
            string bName = "Entertainment";
            List<Modifier> bMods = new List<Modifier>();
            // Per-person entertainment is capped at 100 satisfaction.
            bMods.Add(new Modifier((short)Mathf.Min(ent.entertainment / bedsRq, 100), ModifierType.Satisfaction));
            AddBuff(bName, bMods, 0);
        }
        // Skipped when either value is 0, which also keeps the division by opression from dividing
        // by zero.
        if(ent.garrisonPenalty != 0 && ent.opression != 0) {
            string bName = "GarrisonDebuff";
            List<Modifier> bMods = new List<Modifier>();
            bMods.Add(new Modifier((short)(-ent.garrisonPenalty / ent.opression), ModifierType.Satisfaction));
            AddBuff(new Buff(bName, bMods, 0));
        }

        SatisfactionRequest msg = new SatisfactionRequest();
        messenger.SendMessageOfType(msg);
        averageSatisfaction = 0;
        // No units leaves the average at 0 and returns before the temporary buffs are removed.
        if(msg.amountOfUnits <= 0) {
            return;
        }
        averageSatisfaction = msg.totalSatisfaction / msg.amountOfUnits;
        // Rounds the average to the nearest whole number: 19 over 4 units gives 4 with remainder
        // 3, which is more than 2, so the result is 5; 17 over 4 stays 4.
        if(msg.totalSatisfaction % msg.amountOfUnits > msg.amountOfUnits / 2) {
            averageSatisfaction += 1;
        }
        RemoveBuff("Entertainment");
        RemoveBuff("GarrisonDebuff");
    }

    void UpdateBuffs() {
        if(buffs.Count > 0) {
            // The index advances only when a buff is kept, so removing one does not skip the buff
            // that shifts into its place.
            for(int x = 0; x < buffs.Count; ) {
                if (!buffs[x].Update()) {
                    buffs.RemoveAt(x);
                } else {
                    x++;
                }
            }
        }
    }

    public void AddBuff(Buff buff) {
        buffs.Add(buff);
    }

    public void AddBuff(string name, List<Modifier> modifiers, ushort duration) {
        buffs.Add(new Buff(name, modifiers, duration));
    }

    public void RemoveBuff(string name) {
        // Removes every buff with this name, not only the first.
        for(int x = 0; x < buffs.Count;) {
            if(buffs[x].name == name) {
                buffs.RemoveAt(x);
            } else {
                x++;
            }
        }
    }

    /// <summary>
    /// Sums the modifier across all active buffs; 0 when there are none.
    /// </summary>
    public int GetModifierValue(ModifierType modifier) {
        if (buffs.Count == 0) {
            return 0;
        }
        int value = 0;
        for (int x = 0; x < buffs.Count; x++) {
            value += buffs[x].GetModifierValue(modifier);
        }
        return value;
    }

    /// <summary>
    /// The id is a position in this faction's declarations list; out-of-range ids return false.
    /// </summary>
    public bool DelayDeclaration(int id) {
        if (id >= 0 && id < declarations.Count) {
            return declarations[id].Delay(this);
        }
        return false;
    }

    /// <summary>
    /// from is stored on the declaration; listeners get the whole updated list.
    /// </summary>
    public void NewDeclaration(int from) {
        declarations.Add(new Declaration(from));
        if(cbUpdateDeclarationsOfWar != null) {
            cbUpdateDeclarationsOfWar(this, declarations);
        }
    }

    void UpdateDeclarations() {
        if(declarations.Count > 0) {
            // A declaration whose Update returns true is finished and removed; the index advances
            // only past kept entries.
            for(int i = 0; declarations.Count > i; ) {
                if (declarations[i].Update(this)) {
                    declarations.RemoveAt(i);
                } else {
                    i++;
                }
            }
            // Raised after every pass while declarations existed at its start, including the pass
            // that removes the last one.
            if (cbUpdateDeclarationsOfWar != null) {
                cbUpdateDeclarationsOfWar(this, declarations);
            }
        }
    }

    public void AddDiplomacyFlag(int id, Relationship flag) {
        // The flag is set on this faction's view of faction id. The change event is raised on that
        // other faction, and changedVision reports whether the Share_vision bit flipped.
        Relationship prev = relations[id];
        relations[id] |= flag;
        if(relations[id] != prev) {
            if (AllFactions[id].cbDiplomaticRelationChanged != null) {
                bool changedVision = (prev & Relationship.Share_vision) != (relations[id] & Relationship.Share_vision);
                AllFactions[id].cbDiplomaticRelationChanged(this, changedVision);
            }
        }
    }

    /// <summary>
    /// Clears the flag bits and, as in AddDiplomacyFlag, notifies the other faction only if the
    /// value changed.
    /// </summary>
    public void RemoveDiplomacyFlag(int id, Relationship flag) {
        Relationship prev = relations[id];
        relations[id] &= ~flag;
        if (relations[id] != prev) {
            if (AllFactions[id].cbDiplomaticRelationChanged != null) {
                bool changedVision = (prev & Relationship.Share_vision) != (relations[id] & Relationship.Share_vision);
                AllFactions[id].cbDiplomaticRelationChanged(this, changedVision);
            }
        }
    }

    /// <summary>
    /// Neutral ids are checked before relations is indexed, which keeps ids 12 and 13 out of the
    /// 12-slot array. Alliance is read from this faction's own flags toward the other, so it can
    /// differ in each direction.
    /// </summary>
    public bool IsAllyOf(Faction faction) {
        if(this == faction) {
            return true;
        }
        if(faction.Id == 13 || this.Id == 13) {
            return true;
        }
        if(faction.Id == 12 || this.Id == 12) {
            return false;
        }
        return (relations[faction.Id] & Relationship.Non_aggression) == Relationship.Non_aggression;
    }

    public bool SharesVisionWith(Faction faction) {
        if (this == faction) {
            return true;
        }
        // Neutral factions are tested by type here rather than by Id, and they never share vision.
        if (faction.type == FactionType.Neutral || this.type == FactionType.Neutral) {
            return false;
        }
        return (relations[faction.Id] & Relationship.Share_vision) == Relationship.Share_vision;
    }

    /// <summary>
    /// Being at war means holding the Kill_civilians flag toward the other faction; the neutral
    /// rules mirror IsAllyOf.
    /// </summary>
    public bool IsAtWarWith(Faction faction) {
        if (this == faction) {
            return false;
        }
        if(faction.Id == 13 || this.Id == 13) {
            return false;
        }
        if(faction.Id == 12 || this.Id == 12) {
            return true;
        }
        return (relations[faction.Id] & Relationship.Kill_civilians) == Relationship.Kill_civilians;
    }

    /// <summary>
    /// Only one interaction can be pending; messages arriving while one is open are dropped without
    /// charging the sender.
    /// </summary>
    public void RecieveDiplomaticMessage(Faction from, InteractionType type) {
        if(currentInteraction != InteractionType.NONE) {
            return;
        }
        // The knowledge cost is charged to the sender, not to this faction.
        from.Knowledge -= Constants.GetPromptInteractionKnowledgeCost(from, this, type);
        currentInteraction = type;
        interactionTarget = (byte)from.Id;

        if (cbRecieveRelationMessage != null)
            cbRecieveRelationMessage(from, type);
    }

    /// <summary>
    /// Outside edit mode the stored starting location is written unchanged. In edit mode it is
    /// recomputed: from the capitol if one exists, otherwise from the building nearest the centre
    /// of all buildings, otherwise from the centre of all units.
    /// </summary>
    protected virtual void Save(UnifiedData data) {
        float x = startingLocation.PosX;
        float y = startingLocation.PosY;
        if (World.isEditMode) {
            Building capitol = myBuildings.Capitol;
            if (capitol != null) {
                // With a capitol, the saved position is the capitol tile while the starting tile
                // is the capitol's outside tile.
                x = capitol.tile.PosX;
                y = capitol.tile.PosY;
                startingLocation = capitol.outsideTile;
            }else if(myBuildings.Count() > 0) {
                Vector3[] buildingCenters = new Vector3[myBuildings.Count()];
                int i = 0;
                myBuildings.Iterate(delegate (Building b) {
                    buildingCenters[i] = new Vector3(b.center.PosX, b.center.PosY);
                    i++;
                });
                Vector3 center = Geometry.GetCenterOfVectors(buildingCenters);
                x = center.x;
                y = center.y;

                //Find a building closest to the center
                Building closest = null;
                float bestDist = 0;
                myBuildings.Iterate(delegate (Building b) {
                    // Squared distance is enough to pick the nearest building, so no square root
                    // is taken.
                    float newDist = Mathf.Pow(b.center.PosX - x, 2) + Mathf.Pow(b.center.PosY - y, 2);
                    if(closest == null || bestDist > newDist) {
                        closest = b;
                        bestDist = newDist;
                    }
                });
                startingLocation = closest.outsideTile;
                x = startingLocation.PosX;
                y = startingLocation.PosY;
            }else if(myUnits.Count() > 0) {
                Vector3[] unitLocations = new Vector3[myUnits.Count()];
                int i = 0;
                myUnits.Iterate(delegate (Unit u) {
                    unitLocations[i] = new Vector3(u.X, u.Y);
                    i++;
                });
                Vector3 center = Geometry.GetCenterOfVectors(unitLocations);
                x = center.x;
                y = center.y;
                startingLocation = World.me.VectorToTile(center);
            }
        }
        // x and y may be fractional centres, while the starting tile is saved as tile coordinates.
        data.metaData.factions[Id] = new FactionData(x, y, startingLocation.X, startingLocation.Y, type, civilization, magic, character?.name, name, color);
    }

    /// <summary>
    /// Ware weights are flattened by walking each ware and each building in dictionary order;
    /// PostLoad restores them by position, so both walks must visit the pairs in the same order.
    /// </summary>
    protected virtual void NewSave(SavedGame data) {
        List<byte> wares = new List<byte>();

        if (wareDistribution != null) {
            foreach (Ware w in wareDistribution.Keys) {
                foreach (string s in wareDistribution[w].Keys) {
                    wares.Add(wareDistribution[w][s]);
                }
            }
        }

        // The camera position is saved as this faction's view.
        data.factionData[Id] = new SavedFactionData(Camera.main.transform.position.x, Camera.main.transform.position.y, taxRate, rations, currentResearch.Values.ToArray(), wares.ToArray(), relations, Score, Coins, Knowledge, disabledObjects, CurrentEvent?.name, nextCivilianTimer, declarations);
    }

    public virtual void Load(FactionData data) {
        type = data.type;
        magic = data.magic;
        // Uses the tile coordinates saved by Save, not the fractional centre.
        startingLocation = World.me.GetTile(data.X, data.Y);
        if(data.character == null || !Prototypes.characters.ContainsKey(data.character)) {
            character = new Character(this);
        } else {
            character = new Character(this, Prototypes.characters[data.character]);
        }

        name = data.name;

        // Sets Non_aggression toward every slot; when a save exists, PreLoad then replaces the
        // whole relations array with the saved one.
        if (World.data.metaData.startAsNeutral) {
            for(int i = 0; i < relations.Length; i++) {
                relations[i] |= Relationship.Non_aggression;
            }
        }

        // A new game with no save sets the tax rate from traits: a minimum above 2 wins, then a
        // maximum below 2 if the trait exists, otherwise 2. For example a minimum of 3 gives 3.
        if (World.save == null) {
            //Use character traits to determine a default tax rate:
            int minTax = character.GetTraitValue(Character.Trait.Function.Tax_minimum);
            int maxTax = character.GetTraitValue(Character.Trait.Function.Tax_maximum);
            if(minTax > 2) {
                taxRate = minTax;
            }
            else if(character.HasTrait(Character.Trait.Function.Tax_maximum) && maxTax < 2) {
                taxRate = maxTax;
            } else {
                taxRate = 2;
            }
            int[] teams = World.data.metaData.teams;
            int team = teams[Id];
            // Team 0 means no team. Teammates get shared vision and non-aggression in this
            // faction's own flags toward them.
            if(team != 0) {
                for(int i = 0; i < teams.Length; i++) {
                    if(i != Id && teams[i] == team) {
                        relations[i] |= Relationship.Share_vision | Relationship.Non_aggression;
                    }
                }
            }
        } else {
            PreLoad(World.save.factionData[Id]);
        }

        color = data.color;

        // Grain weights: flour and stables always, a farm for the character's barn animal, and ale
        // only when the character eats it.
        Dictionary<string, byte> foodChain = new Dictionary<string, byte>() {
            { civilization + "_Flour_Creator", (byte)4 }
        };
        switch (character.barnAnimal)
        {
            case Ware.Sheep:
                foodChain.Add(civilization + "_Sheep_Farm", (byte)5); break;
            case Ware.Pigs:
                foodChain.Add(civilization + "_Pig_Farm", (byte)5); break;
            case Ware.Chickens:
                foodChain.Add(civilization + "_Chicken_Farm", (byte)5); break;
            case Ware.Cows:
                foodChain.Add(civilization + "_Cow_Farm", (byte)5); break;
        }
        if (character.HasFoodType(Ware.Ale)){
            foodChain.Add(civilization + "_Ale_Creator", (byte)4);
        }

        foodChain.Add(civilization + "_Stables", (byte)3);

        string t1 = civilization + "_T1_Gear_Creator";
        string t2 = civilization + "_T2_Gear_Creator";
        string siege = civilization + "_Siege_Parts_Creator";
        wareDistribution = new Dictionary<Ware, Dictionary<string, byte>>() {
            {
                Ware.Timber, new Dictionary<string, byte>(){
                    {civilization + "_Furniture_Creator", (byte)5},
                    { t1,(byte)5},
                    { siege,(byte)4}
                }
            },
            {
                Ware.Grain, foodChain
            },
            {
                Ware.Flax, new Dictionary<string, byte>(){
                    {civilization + "_Fabric_Creator", (byte)5},
                    {civilization + "_Paper_Creator", (byte)5}
                }
            },
            {
                Ware.Fabric, new Dictionary<string, byte>(){
                    { civilization + "_Clothing_Creator",(byte)5},
                    { t1,(byte)5},
                    { t2,(byte)3}
                }
            },
            {
                Ware.Charcoal, new Dictionary<string, byte>(){
                    { civilization + "_Iron_Creator",(byte)5},
                    { t2,(byte)4},
                    { siege,(byte)3},
                    { civilization + "_Jewelry_Creator", (byte)4 }
                }
            },
            {
                Ware.Iron_Ingots, new Dictionary<string, byte>(){
                    { t2,(byte)4},
                    { siege,(byte)3}
                }
            }
        };
    }

    /// <summary>
    /// Only the relations are restored here, before teams and defaults would use them; the rest
    /// waits for PostLoad.
    /// </summary>
    public void PreLoad(SavedFactionData data) {
        if (data == null) {
            return;
        }
        relations = data.relations;
    }

    public void PostLoad(SavedFactionData data) {
        if(data == null) {
            return;
        }
        taxRate = data.taxRate;
        rations = data.rations;
        // Values go through the property setters, so change events fire and negative coins or
        // knowledge become 0.
        Score = data.score;
        Coins = data.coins;
        Knowledge = data.knowledge;

        if(data.research != null) {
            for (int i = 0; i < data.research.Length; i++) {
                // Array position i is read as research value i; positions that are not a research
                // value in the table are skipped, and SetResearchLevel caps each level.
                Research r = (Research)i;
                if (currentResearch.ContainsKey(r)) {
                    SetResearchLevel(r, data.research[i]);
                }
            }
        }

        if(data.distribution != null) {
            int index = 0;
            // Iterates over copies so the dictionaries being written are not the ones being
            // enumerated. Saved weights fill pairs in order, and the loop stops once the saved
            // array is used up, leaving later pairs at their defaults.
            Dictionary<Ware, Dictionary<string, byte>> copy = new Dictionary<Ware, Dictionary<string, byte>>(wareDistribution);
            foreach (Ware w in copy.Keys) {
                foreach (string s in new Dictionary<string, byte>(copy[w]).Keys) {
                    if (index < data.distribution.Length) {
                        wareDistribution[w][s] = data.distribution[index];
                    }
                    index++;
                }
                if (index >= data.distribution.Length) {
                    break;
                }
            }
        }

        nextCivilianTimer = data.nextCivilianTimer;
        // Assigning through the property raises cbEventEnqueued when an event is found.
        CurrentEvent = World.me.eventManager.GetEvent(data.currEvent);

        if(data.disabledObjects != null) {
            disabledObjects.AddRange(data.disabledObjects);
        }
    }

    /// <summary>
    /// Subscribes to every other used faction's state change so MilitaryVictory can check for a win
    /// when each one falls.
    /// </summary>
    void Start() {
        if (World.isMultiplayer) {
            NetworkManagerLOA.OnClientDisconnected += this.OnDisconnected;
        }
        for(int i = 0; i < UsedFactions.Count; i++) {
            if(UsedFactions[i] != this) {
                UsedFactions[i].cbOnChangedState += MilitaryVictory;
            }
        }
    }

    /// <summary>
    /// Each rival is watched only until its first state change. On a defeat, this faction wins only
    /// if no other used faction is still undefeated.
    /// </summary>
    void MilitaryVictory(Faction f, string msg, bool victory) {
        f.cbOnChangedState -= MilitaryVictory;

        if (!victory) {
            for (int i = 0; i < UsedFactions.Count; i++) {
                if (UsedFactions[i] != this && !UsedFactions[i].IsDefeated()) {
                    return;
                }
            }
            ChangeStateShared(true, "You are victorious!");
        }
    }

    void OnDisconnected() {
        // A lost connection counts as this faction's defeat, and every HandNetwork component in
        // the scene is destroyed.
        this.ChangeState(false, "DESYNC! Please report this to the developer (via email or any other forums).");
        foreach (HandNetwork hn in Object.FindObjectsOfType<HandNetwork>()) {
            Object.Destroy(hn);
        }
    }

    void OnDestroy() {
        // The event is static and would keep this faction alive and called after destruction;
        // removing a handler that was never added does nothing.
        NetworkManagerLOA.OnClientDisconnected -= this.OnDisconnected;
    }
}
