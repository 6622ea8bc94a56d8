/*
 * Drives a computer-controlled faction: it sorts its soldiers into groups of up to nine, posts
 * them at scored edges of the nav mesh, trains fighters at its barracks, answers threats with
 * defense tasks, retakes lost garrisons and attacks the nearest enemy faction. Awake hooks
 * building creation. BeginThoughts must then be called to hook unit creation, compute enemy paths
 * and position scores, and start the timed coroutines. The coroutines and the building, unit and
 * garrison callbacks all share the group, defense-task and position lists held in the fields. Each
 * loop runs until the owning faction is defeated.
 */
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Sits next to an AIFaction on the same GameObject, because Awake reads that component into me and
/// every other method goes through it.
/// </summary>
public class AIGeneral : MonoBehaviour
{
    /// <summary>
    /// Slot indexes into Faction.AllFactions, filled once by FindEnemyPlayers and not refreshed
    /// when factions are defeated later.
    /// </summary>
    private List<int> enemyPlayerIndexes = new List<int>();
    private AIFaction me;
    /// <summary>
    /// Score for each defense position, filled once in AssignPositionScoresAndCalculatePaths;
    /// higher is better. Only positions with an entry are ever activated, and
    /// assignDefensePositionTo indexes it directly, so every active position has a key.
    /// </summary>
    private Dictionary<CellEdge, float> scores = new Dictionary<CellEdge, float>();
    /// <summary>
    /// Positions whose tiles touch or straddle a path to an enemy start; each of them also received
    /// +100 in its score.
    /// </summary>
    private HashSet<CellEdge> liesOnPath = new HashSet<CellEdge>();
    /// <summary>
    /// Indexed by faction slot, not by position in enemyPlayerIndexes; entries stay null for slots
    /// that are not enemies or that have no starting location. The whole array stays null in
    /// battle-only games or when there is no start or no enemy, and that keeps the defense-task
    /// coroutines from starting.
    /// </summary>
    private Queue<Tile>[] pathsToEnemyPlayers;
    /// <summary>
    /// Faction targeted by the current attack; null means no attack is running, as set by
    /// abortAttack and by failed attack attempts.
    /// </summary>
    private Faction currentlyAttacking;
    /// <summary>
    /// Enemy building the attacking groups march to; its destroy and faction-change callbacks stay
    /// hooked while it is the target.
    /// </summary>
    private Building capturingGarrison;
    /// <summary>
    /// Our garrisons now held by another faction; captureBack keeps each at most once and drops it
    /// when we own it again.
    /// </summary>
    private List<Building> recaptureGarrisons = new List<Building>();
    /// <summary>
    /// Set on the first hit that redirects the army, so later hits don't issue new orders; cleared
    /// on each UpdateAttacking pass and by abortAttack.
    /// </summary>
    private bool retaliatingAgainstDefenders = false;
    /// <summary>
    /// Set whenever one of our buildings is added or removed; UpdateBorder rebuilds the watched
    /// border tiles only while it is set and clears it afterwards.
    /// </summary>
    private bool invalidateBorder; // dirty bit
    /// <summary>
    /// Each group holds non-spellcaster soldiers of one unit type; a group leaves this list through
    /// its own cbOnDestroy.
    /// </summary>
    private List<AIGroup> groups = new List<AIGroup>();
    /// <summary>
    /// Spellcasters are kept here and never join a group.
    /// </summary>
    private List<Unit> spellcasters = new List<Unit>();
    private List<Unit> siegeWeapons = new List<Unit>();
    /// <summary>
    /// Active subset of the nav-mesh defense positions, maintained by UpdateDefensePositions;
    /// groups are posted only to these.
    /// </summary>
    private List<CellEdge> myDefensePositions = new List<CellEdge>();
    /// <summary>
    /// Open threats; UpdateDefenseTasks drops finished tasks and merges overlapping ones.
    /// </summary>
    private List<DefenseTask> defenseTasks = new List<DefenseTask>();
    /// <summary>
    /// Tiles just outside our territory whose cbOnUnitEnter is hooked to retaliation; the old set
    /// is unhooked before each rebuild.
    /// </summary>
    private List<Tile> border = new List<Tile>();
    /// <summary>
    /// Cached yield instructions; reusing one WaitForSeconds per loop avoids allocating a new one
    /// on every pass.
    /// </summary>
    WaitForSeconds timeBetweenDefensePositionUpdates = new WaitForSeconds(25f);
    WaitForSeconds timeBetweenTrainingSoldiers = new WaitForSeconds(2f);
    WaitForSeconds timeBetweenUpdatingDefenseTasks = new WaitForSeconds(1.5f);
    WaitForSeconds timeBetweenReassigningDefenders = new WaitForSeconds(4f);
    WaitForSeconds timeBetweenUpdatingAttackingArmy = new WaitForSeconds(10f);
    WaitForSeconds timeBetweenUpdatingBorder = new WaitForSeconds(5f);
    /// <summary>
    /// Class to train next: 0 infantry, 1 anti-cavalry, 2 ranged, 3 cavalry, as read by
    /// tryEquipFighter; nextSoldierClass cycles it through 0 to 3.
    /// </summary>
    byte currentSoldierClass;
    /// <summary>
    /// Set when our barracks registers and cleared when it is destroyed; training waits while it is
    /// null or unfinished.
    /// </summary>
    Building myBarracks;
    /// <summary>
    /// Unit type keys built in BeginThoughts by prefixing the civilization name; tryEquipFighter
    /// passes them to the barracks trainer.
    /// </summary>
    string t1_Footman;
    string t2_Footman;
    string t1_Pikeman;
    string t2_Pikeman;
    string t1_Ranged;
    string t2_Ranged;
    string t1_Mounted;
    string t2_Mounted;
    string t1_Siege;
    string t2_Siege;
    string spellcaster;

    /// <summary>
    /// Because of operator precedence, the armor average is multiplied by max hitpoints and the
    /// attack sum is added on top, with pike and morale weighted at a tenth; each armor value is
    /// clamped to 1..5 first. Example: normal 10, pike 20, magic 0, morale 10 gives 10+2+0+1 = 13;
    /// armors 2, 7 and 0 clamp to 2, 5 and 1, averaging 8/3, times 100 hitpoints is about 266.7, so
    /// about 279.7 in total. Units without an attack score 0.
    /// </summary>
    public static float GetUnitStrength(Unit u)
    {
        if (!u.HasAttack())
        {
            return 0;
        }
        return (u.attack.normal + u.attack.pike / 10f + u.attack.magic + u.attack.morale / 10f) + (Mathf.Clamp(u.armor.melee, 1f, 5f) + Mathf.Clamp(u.armor.ranged, 1f, 5f) + Mathf.Clamp(u.armor.magic, 1f, 5f)) / 3f * u.MaxHitpoints;
    }

    /// <summary>
    /// For each unit in toGroup, calls CalculateDice once on the fromType prototype with the
    /// target's attack and once on the target's prototype with fromType's attack, averages the two,
    /// then averages those over the group. Both look-ups go through Prototypes.unitPrototypes, so
    /// every type key must be present there. getSuitableDefenseTask uses the result as the
    /// numerator of its ratio.
    /// </summary>
    float avgCounterScore(string fromType, List<Unit> toGroup)
    {
        UnitPrototype from = Prototypes.unitPrototypes[fromType];
        float ret = 0;
        for (int i = 0; i < toGroup.Count; i++)
        {
            UnitPrototype to = Prototypes.unitPrototypes[toGroup[i].Type];
            float yourPower = from.CalculateDice(to.attack, to.attack.isRanged, to.GetModifierValue(ModifierType.PhysicalAttack), to.GetModifierValue(ModifierType.MagicAttack), to.HasModifier(ModifierType.IgnoreArmor));
            float opponentsPower = to.CalculateDice(from.attack, from.attack.isRanged, from.GetModifierValue(ModifierType.PhysicalAttack), from.GetModifierValue(ModifierType.MagicAttack), from.HasModifier(ModifierType.IgnoreArmor));
            ret += (yourPower + opponentsPower) / 2;
        }
        return ret / (float)toGroup.Count;
    }

    /// <summary>
    /// Upper bound on group size: findGroup only adds to groups holding fewer than this many units.
    /// </summary>
    int idealUnitCount()
    {
        return 9;
    }

    /// <summary>
    /// Number of our garrisons currently held by another faction.
    /// </summary>
    public int TakenGarrisonCount
    {
        get { return recaptureGarrisons.Count; }
    }

    /// <summary>
    /// Runs before BeginThoughts, so buildings created before the AI starts thinking, the barracks
    /// among them, are still registered.
    /// </summary>
    private void Awake()
    {
        me = GetComponent<AIFaction>();
        World.me.cbBuildingCreated += registerNewBuilding;
    }

    /// <summary>
    /// Debug aid: pressing the digit key equal to this faction's Id (Id 3 maps to Alpha3) draws a
    /// circle at the middle tile of each active defense position in the faction's minimap color;
    /// nothing is drawn when no EditorController exists.
    /// </summary>
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Alpha0 + me.Id))
        {
            for (int i = 0; i < myDefensePositions.Count; i++)
            {
                EditorController.me?.CreateDebugCircle(myDefensePositions[i].tiles[myDefensePositions[i].tiles.Count / 2], Vector3.one, Faction.MinimapColors[me.color]);
            }
        }
    }

    /// <summary>
    /// Needs Awake to have run so that me is set. Hooks and type names come first, then
    /// pre-existing units, then enemy discovery, paths and scores, which the position coroutines
    /// rely on. Units registered here find myDefensePositions still empty, so their groups get a
    /// post on the first UpdateDefensePositions pass. Coroutines are started by name, so renaming
    /// one of these IEnumerator methods stops it from starting without any compile error.
    /// </summary>
    public void BeginThoughts()
    {
        World.me.cbUnitCreated += registerNewUnit;
        t1_Footman = me.civilization + "_T1_Infantry";
        t2_Footman = me.civilization + "_T2_Infantry";
        t1_Pikeman = me.civilization + "_T1_AntiCav";
        t2_Pikeman = me.civilization + "_T2_AntiCav";
        t1_Ranged = me.civilization + "_T1_Ranged";
        t2_Ranged = me.civilization + "_T2_Ranged";
        t1_Mounted = me.civilization + "_T1_Cavalry";
        t2_Mounted = me.civilization + "_T2_Cavalry";
        // If the school matches none of the four cases, spellcaster stays null.
        switch (me.magic)
        {
            case MagicSchool.Arcane: spellcaster = me.civilization + "_Arcane Caster"; break;
            case MagicSchool.Life: spellcaster = me.civilization + "_Life Caster"; break;
            case MagicSchool.Death: spellcaster = me.civilization + "_Death Caster"; break;
            case MagicSchool.Eldritch: spellcaster = me.civilization + "_Eldritch Caster"; break;
        }
        t2_Siege = me.civilization ?? "";

        // Register pre-existing units into AI's thoughts
        me.myUnits.Iterate(delegate (Unit u)
        {
            registerNewUnit(u);
        });

        // Position work needs enemy paths and a starting location; battle-only games skip it and
        // run only the attack loop.
        if (!World.me.battleOnly)
        {
            FindEnemyPlayers();
            GeneratePathsToAllEnemyPlayers();
            AssignPositionScoresAndCalculatePaths();

            if (me.startingLocation != null)
            {
                StartCoroutine("UpdateDefensePositions");
                StartCoroutine("TrainSoldiers");
                StartCoroutine("UpdateBorder");
            }
        }
        // Non-null only when GeneratePathsToAllEnemyPlayers found enemies and a start, so threat
        // handling runs only in map games with opponents.
        if (pathsToEnemyPlayers != null)
        {
            StartCoroutine("UpdateDefenseTasks");
            StartCoroutine("ReassignDefenders");
        }

        StartCoroutine("UpdateAttacking");
    }

    private void OnDefeat()
    {
    }

    /// <summary>
    /// Collects every other occupied, undefeated faction slot; alliance is not checked here, and
    /// getClosestEnemy later keeps only factions at war with us.
    /// </summary>
    void FindEnemyPlayers()
    {
        for (int i = 0; i < Faction.MaxFactionSlots; i++)
        {
            if (Faction.AllFactions[i] != me && !Faction.AllFactions[i].IsDefeated() && Faction.AllFactions[i].orderedId != -1)
            {
                enemyPlayerIndexes.Add(i);
            }
        }
    }

    /// <summary>
    /// Paths ignore temporary obstacles, so they follow terrain rather than the current positions
    /// of units. Storing them by slot lets getClosestEnemy map an entry straight back to
    /// Faction.AllFactions.
    /// </summary>
    void GeneratePathsToAllEnemyPlayers()
    {
        if (enemyPlayerIndexes.Count == 0 || me.startingLocation == null)
        {
            return;
        }
        pathsToEnemyPlayers = new Queue<Tile>[Faction.MaxFactionSlots];
        for (int i = 0; i < enemyPlayerIndexes.Count; i++)
        {
            int idx = enemyPlayerIndexes[i];
            if (Faction.AllFactions[idx].startingLocation != null)
            {
                Pathfinder p = new Pathfinder(me.startingLocation, Faction.AllFactions[idx].startingLocation, PathingMode.IgnoreTemporaryObstacles);
                p.CreatePath();
                pathsToEnemyPlayers[idx] = p.path;
            }
        }
    }

    /// <summary>
    /// Scores each nav-mesh defense position: 10*(chokepoints+1)^2, minus the distance from its
    /// middle tile to the nearest tile on any enemy path, plus 100 if it touches a path. Example:
    /// one chokepoint, on a path, distance 0 gives 40+100 = 140; no chokepoint, off the paths, 12
    /// tiles away gives 10-12 = -2. Dictionary.Add throws on a repeated key, so this runs only once
    /// per component.
    /// </summary>
    void AssignPositionScoresAndCalculatePaths()
    {
        List<CellEdge> defensePositions = World.me.navMesh.defensePositions;
        // Union of all path tiles; stays null without paths, which skips both the on-path test and
        // the distance penalty.
        HashSet<Tile> allPaths = null;
        if (pathsToEnemyPlayers != null)
        {
            for (int i = 0; i < pathsToEnemyPlayers.Length; i++)
            {
                if (pathsToEnemyPlayers[i] != null)
                {
                    if (allPaths == null)
                    {
                        allPaths = new HashSet<Tile>(pathsToEnemyPlayers[i]);
                    }
                    else
                    {
                        allPaths.UnionWith(pathsToEnemyPlayers[i]);
                    }
                }
            }
        }
        for (int i = 0; i < defensePositions.Count; i++)
        {
            // Middle tile by integer division: 7 tiles give index 3, 8 tiles give index 4.
            Tile center = defensePositions[i].tiles[defensePositions[i].tiles.Count / 2];
            bool lol = false;
            float poolOfPoints = 0;
            if (allPaths != null)
            {
                for (int j = 0; j < defensePositions[i].tiles.Count; j++)
                {
                    Tile tile = defensePositions[i].tiles[j];
                    if (allPaths.Contains(tile))
                    {
                        lol = true;
                        break;
                    }
                    // Two consecutive edge tiles that are not adjacent leave a gap; if a tile
                    // neighbouring both lies on a path, the path slips through between them and
                    // the position still counts as on the path.
                    if (j != defensePositions[i].tiles.Count - 1 && !tile.IsAdjacentTo(defensePositions[i].tiles[j + 1])
                        && tile.GetNeighbours(false, false).Intersect(defensePositions[i].tiles[j + 1].GetNeighbours(false, false)).FirstOrDefault(n => allPaths.Contains(n)) != null)
                    {
                        lol = true;
                        break;
                    }
                }
                float minDist = 0;
                if (allPaths.Count > 0)
                {
                    // Picks the path tile closest to the middle tile; on equal distances the later
                    // tile wins. Aggregate without a seed throws on an empty set, hence the count
                    // check.
                    minDist = allPaths
                    .Aggregate((result, current) => center.DistanceTo(result) < center.DistanceTo(current) ? result : current)
                    .DistanceTo(center);
                }
                poolOfPoints -= minDist;
            }
            if (lol)
            {
                liesOnPath.Add(defensePositions[i]);
                poolOfPoints += 100;
            }
            // Chokepoints weigh heavily: 0, 1 and 2 chokepoints add 10, 40 and 90.
            poolOfPoints += Mathf.Pow((float)(defensePositions[i].chokepoints + 1), 2) * 10;
            scores.Add(defensePositions[i], poolOfPoints);
        }
    }

    /// <summary>
    /// Hooked to World.me.cbUnitCreated; other factions' units are ignored. Every own unit gets the
    /// damage and death hooks, but only units with an attack that are not AI-controlled are
    /// grouped.
    /// </summary>
    void registerNewUnit(Unit u)
    {
        if (u.Faction != me)
            return;

        u.cbOnUnitTakenDamage += retaliateAgainstEnemy;
        u.cbOnDeath += unregisterUnit;

        if (u.HasAttack() && !u.IsAIControlled())
        {
            registerNewSoldier(u);
        }
    }

    /// <summary>
    /// Only unhooks the callbacks; removal from a group is left to that group's own destroy
    /// callback.
    /// </summary>
    void unregisterUnit(Unit u)
    {
        u.cbOnUnitTakenDamage -= retaliateAgainstEnemy;
        u.cbOnDeath -= unregisterUnit;
    }

    /// <summary>
    /// In battle-only games soldiers stay ungrouped. Otherwise the unit joins the first matching
    /// group with room, or starts a new group, and the group is reposted; a group without a task is
    /// then sent back to its position.
    /// </summary>
    void registerNewSoldier(Unit u)
    {
        if (World.me.battleOnly)
            return;

        if (u.HasComponent<Spellcaster>())
        {
            spellcasters.Add(u);
        }
        else
        {
            AIGroup smallEnough = findGroup(groups, u);
            if (smallEnough == null)
            {
                smallEnough = new AIGroup(me, u);
                smallEnough.cbOnDestroy += unregisterGroup;
                groups.Add(smallEnough);
            }
            else
            {
                smallEnough.AddUnit(u);
            }
            assignDefensePositionTo(smallEnough);
            if (!smallEnough.hasTask)
                smallEnough.ReturnToPositon();
        }
    }

    void unregisterGroup(AIGroup g)
    {
        g.cbOnDestroy -= unregisterGroup;
        groups.Remove(g);
    }

    /// <summary>
    /// Hooked to cbBuildingCreated; only our buildings count. The barracks is recognised by
    /// matching the mayor's barracks type, and garrison-class buildings (BuildableGarrison or None)
    /// are watched for capture.
    /// </summary>
    void registerNewBuilding(Building b)
    {
        if (b.Faction != me)
            return;

        if (b.Type == me.mayor.Barracks)
        {
            myBarracks = b;
        }
        else if (b.classification == BuildingClass.BuildableGarrison || b.classification == BuildingClass.None)
        {
            b.cbOnFactionChange += captureBack;
        }

        invalidateBorder = true;
        b.cbOnDestroy += unregisterBuilding;
    }

    /// <summary>
    /// Mirror of registerNewBuilding; it also forgets a lost garrison that was waiting to be
    /// recaptured.
    /// </summary>
    void unregisterBuilding(Building b)
    {
        if (myBarracks == b)
        {
            myBarracks = null;
        }
        else if (b.classification == BuildingClass.BuildableGarrison || b.classification == BuildingClass.None)
        {
            b.cbOnFactionChange -= captureBack;
            if (recaptureGarrisons.Contains(b))
            {
                recaptureGarrisons.Remove(b);
            }
        }

        invalidateBorder = true;
        b.cbOnDestroy -= unregisterBuilding;
    }

    /// <summary>
    /// Runs on a faction change: once we own the building again it leaves the recapture list,
    /// otherwise it is added a single time.
    /// </summary>
    void captureBack(Building b, Faction prevFaction)
    {
        if (b.Faction == me)
        {
            recaptureGarrisons.Remove(b);
        }
        else if (!recaptureGarrisons.Contains(b))
        {
            recaptureGarrisons.Add(b);
        }
    }

    /// <summary>
    /// Returns the first group that has fewer than idealUnitCount units, exactly the same unit type
    /// and is not attacking; null when none fits.
    /// </summary>
    AIGroup findGroup(List<AIGroup> groups, Unit u)
    {
        if (groups.Count == 0)
        {
            return null;
        }
        for (int i = 0; i < groups.Count; i++)
        {
            if (groups[i].units.Count < idealUnitCount() && u.Type == groups[i].Type && groups[i].purpose != AIGroupPurpose.Attacking)
            {
                return groups[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Posts a non-attacking group at the best-scoring free active position. The group is first
    /// detached from its old post so that post can be chosen again. A position counts as free when
    /// its group list's Count differs from its Capacity and the list is empty or led by an ally's
    /// group. Example: free scores 140, -2 and 40 pick the 140 one. With no free position the group
    /// stays unposted and a warning is logged.
    /// </summary>
    void assignDefensePositionTo(AIGroup g)
    {
        if (g.purpose == AIGroupPurpose.Attacking)
        {
            Debug.LogWarning(string.Format("Player({0}) tried assigning defense position to an attacking group.", me.Id));
            return;
        }
        if (g.assignedPosition != null)
        {
            g.assignedPosition.groups.Remove(g);
            g.assignedPosition = null;
        }
        // Get the closest available defense position
        List<CellEdge> avail = new List<CellEdge>();
        for (int i = 0; i < myDefensePositions.Count; i++)
        {
            List<AIGroup> available = myDefensePositions[i].groups;
            if (available.Count != available.Capacity && (available.Count <= 0 || available[0].faction.IsAllyOf(me)))
            {
                avail.Add(myDefensePositions[i]);
            }
        }
        if (avail.Count == 0)
        {
            Debug.LogWarning(string.Format("Player {0} ({1}) failed to find a defense position for {2}.", me.Id, me.name, g.units[0]));
            return;
        }
        CellEdge closestPos = avail[0];
        for (int i = 1; i < avail.Count; i++)
        {
            float val = scores[closestPos];
            if (g.purpose == AIGroupPurpose.Attacking)
            {
                if (liesOnPath.Contains(avail[i]))
                {
                    val += 1000;
                }
                if (scores[avail[i]] < val)
                {
                    closestPos = avail[i];
                }
            }
            else
            {
                // For defenders the highest score wins; the strict comparison keeps the first of
                // equal scores.
                if (scores[avail[i]] > val)
                {
                    closestPos = avail[i];
                }
            }
        }
        g.assignedPosition = closestPos;
        closestPos.groups.Add(g);
        g.ReturnToPositon();
    }

    /// <summary>
    /// Every 25 seconds, re-tests each scored position and activates or deactivates it, then
    /// reposts every non-attacking group, one per frame. Only positions scored in BeginThoughts are
    /// ever tested.
    /// </summary>
    IEnumerator UpdateDefensePositions()
    {
        List<CellEdge> defensePositions = World.me.navMesh.defensePositions;
        while (!me.IsDefeated())
        {
            if (World.me.paused)
                yield return null;

            for (int i = 0; i < defensePositions.Count; i++)
            {
                CellEdge position = defensePositions[i];
                // If cell edge is too small or too big or too vulnerable or whatever, then don't worry about it. Else, do worry about it.
                if (scores.ContainsKey(position))
                {
                    bool isActive = isPositionActive(position);
                    if (myDefensePositions.Contains(position))
                    {
                        if (!isActive)
                        {
                            deactivatePosition(position);
                        }
                    }
                    else
                    {
                        if (isActive)
                        {
                            activatePosition(position);
                        }
                    }
                }
            }
            for (int i = 0; i < groups.Count; i++)
            {
                if (groups[i].purpose != AIGroupPurpose.Attacking)
                {
                    assignDefensePositionTo(groups[i]);
                    yield return null;
                }
            }
            yield return timeBetweenDefensePositionUpdates;
        }
    }

    /// <summary>
    /// Activation also reorients the position's facing.
    /// </summary>
    void activatePosition(CellEdge defensePosition)
    {
        myDefensePositions.Add(defensePosition);
        updatePositionDirection(defensePosition);
    }

    void deactivatePosition(CellEdge defensePosition)
    {
        myDefensePositions.Remove(defensePosition);
    }

    /// <summary>
    /// Compares the direction from the position's middle toward our start with the stored facing. A
    /// single-chokepoint position shorter than 10 tiles has its stored facing flipped; any other
    /// takes the reverse of the direction to our start.
    /// </summary>
    void updatePositionDirection(CellEdge defensePosition)
    {
        Tile mid = defensePosition.tiles[defensePosition.tiles.Count / 2];
        Direction attackDir = mid.DirectionTo(me.startingLocation);
        int dis = (int)attackDir - (int)defensePosition.dir;
        if (dis <= -7)
        {
            dis += 6;
        }
        if (dis >= 7)
        {
            dis -= 6;
        }
        if ((dis <= 2 || dis >= -2)) // a small change not much of a deviation
        {
            if (defensePosition.chokepoints == 1 && defensePosition.tiles.Count < 10) // curr direction is best
            {
                defensePosition.dir = oppositeDirTo(defensePosition.dir);
            }
            else // use new direction
            {
                defensePosition.dir = oppositeDirTo(attackDir);
            }
        }
    }

    /// <summary>
    /// Active only if all hold: no other faction's group leads it, at most one non-garrison
    /// building stands on its tiles, our summed influence (each tile capped at 5) is not zero, its
    /// middle is at least 10 tiles from every other active middle, no tile has enemy influence of 5
    /// or more, and the sum lies in the range below. Each failed check returns false at once.
    /// </summary>
    bool isPositionActive(CellEdge defPos)
    {
        if (defPos.groups.Count > 0 && defPos.groups[0].faction != me)
        {
            return false;
        }
        int nBuildings = 0;
        for (int i = 0; i < defPos.tiles.Count; i++)
        {
            if (defPos.tiles[i].building != null && defPos.tiles[i].building.classification != BuildingClass.BuildableGarrison)
            {
                if (++nBuildings > 1)
                {
                    return false;
                }
            }
        }
        Tile middle = defPos.tiles[defPos.tiles.Count / 2];
        float influence = 0;
        for (int i = 0; i < defPos.tiles.Count; i++)
        {
            influence += Mathf.Min(World.me.influenceMap.getInfluenceOf(defPos.tiles[i], me), 5);
        }
        if (influence == 0)
        {
            return false;
        }
        for (int i = 0; i < myDefensePositions.Count; i++)
        {
            if (myDefensePositions[i] != defPos)
            {
                Tile rich = myDefensePositions[i].tiles[myDefensePositions[i].tiles.Count / 2];
                if (middle.DistanceTo(rich) < 10)
                {
                    return false;
                }
            }
        }
        for (int i = 0; i < defPos.tiles.Count; i++)
        {
            for (int j = 0; j < enemyPlayerIndexes.Count; j++)
            {
                // No mans land if: 5 or more influence from enemy
                if (World.me.influenceMap.getInfluenceOf(defPos.tiles[i], Faction.AllFactions[enemyPlayerIndexes[j]]) >= 5)
                {
                    return false;
                }
            }
        }
        // Example with 8 tiles: one chokepoint needs 8/1.25 = 6.4 up to 8*3.5 + (1+1)*4.5 = 37;
        // two chokepoints need 1 up to 28 + 5*4.5 = 50.5. With the per-tile cap of 5, 8 tiles
        // reach at most 40.
        float minInfluence = defPos.chokepoints == 2 ? 1 : (float)defPos.tiles.Count / 1.25f;
        float maxInfluence = (float)defPos.tiles.Count * 3.5f + (Mathf.Pow(defPos.chokepoints, 2) + 1) * 4.5f;
        return influence >= minInfluence && influence <= maxInfluence;
    }



    /// <summary>
    /// Every 2 seconds while a finished barracks exists, tries the current class, and if it has no
    /// trainable type tries up to three following classes. The class is then restored and moved on
    /// by one, so the rotation advances a single step per pass whatever was tried. Without a
    /// finished barracks it waits 10 extra seconds.
    /// </summary>
    IEnumerator TrainSoldiers()
    {
        while (!me.IsDefeated())
        {
            if (World.me.paused)
                yield return null;

            if (myBarracks != null && myBarracks.complete)
            {
                if (needMoreSoldiersOfClass(currentSoldierClass))
                {
                    byte oldClass = currentSoldierClass;
                    // failedAt holds tryEquipFighter's result: a unit type to train, "" when the
                    // class has no trainable type, or null when the trainer is missing or busy.
                    // Example: class 0 yields "", class 1 yields the tier-1 anti-cavalry key, so
                    // the loop breaks and that unit is trained.
                    string failedAt = tryEquipFighter();
                    if (failedAt == "")
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            nextSoldierClass();
                            if (needMoreSoldiersOfClass(currentSoldierClass))
                            {
                                failedAt = tryEquipFighter();
                                if (failedAt != "")
                                {
                                    // A null result also breaks here, so a busy barracks ends the
                                    // search and nothing is trained on this pass.
                                    break;
                                }
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(failedAt))
                    {
                        me.TrainUnit(failedAt, myBarracks);
                    }
                    currentSoldierClass = oldClass;
                }
                nextSoldierClass();
            }
            else
            {
                yield return new WaitForSeconds(10);
            }
            yield return timeBetweenTrainingSoldiers;
        }
    }

    /// <summary>
    /// Prefers the current class's tier-2 unit, then tier 1. Only one unit is queued at a time: any
    /// queued entry makes it return null. Classes above 3 return "".
    /// </summary>
    string tryEquipFighter()
    {
        UnitTrainer trainer = myBarracks.GetComponent<UnitTrainer>();

        if (trainer == null || trainer.GetQueueCount() >= 1)
        {
            return null;
        }

        if (currentSoldierClass == 0)
        {
            if (!trainer.CanTrain(t2_Footman))
            {
                if (!trainer.CanTrain(t1_Footman))
                {
                    return "";
                }
                return t1_Footman;
            }
            return t2_Footman;
        }
        else if (currentSoldierClass == 1)
        {
            // pike
            if (!trainer.CanTrain(t2_Pikeman))
            {
                if (!trainer.CanTrain(t1_Pikeman))
                {
                    return "";
                }
                return t1_Pikeman;
            }
            return t2_Pikeman;
        }
        else if (currentSoldierClass == 2)
        {
            // ranged
            if (!trainer.CanTrain(t2_Ranged))
            {
                if (!trainer.CanTrain(t1_Ranged))
                {
                    return "";
                }
                return t1_Ranged;
            }
            return t2_Ranged;
        }
        else if (currentSoldierClass == 3)
        {
            // mounted
            if (!trainer.CanTrain(t2_Mounted))
            {
                if (!trainer.CanTrain(t1_Mounted))
                {
                    return "";
                }
                return t1_Mounted;
            }
            return t2_Mounted;
        }
        else
        {
            // siege
            return "";
        }
    }

    /// <summary>
    /// As it returns true for every class, training is limited only by the barracks and by which
    /// types it can train.
    /// </summary>
    bool needMoreSoldiersOfClass(byte c)
    {
        return true;
    }

    /// <summary>
    /// Cycles 0, 1, 2, 3, 0; values above 3 are never produced here.
    /// </summary>
    void nextSoldierClass()
    {
        if (currentSoldierClass == 3)
        {
            currentSoldierClass = 0;
        }
        else
        {
            currentSoldierClass++;
        }
    }



    /// <summary>
    /// Every 1.5 seconds, updates each task and keeps it while Update returns true; a camp returned
    /// by Update is appended and updated in the same pass. Then merges: for each task, the first
    /// later task it absorbs is removed, so at most one merge per task per pass, with a frame
    /// yielded between tasks. Both loops share one safety counter.
    /// </summary>
    IEnumerator UpdateDefenseTasks()
    {
        while (!me.IsDefeated())
        {
            if (World.me.paused)
                yield return null;

            int safety = 0;
            // i advances only when a task is kept, because removal shifts the next task into slot
            // i.
            for (int i = 0; i < defenseTasks.Count;)
            {
                if (++safety >= 99999)
                {
                    Debug.LogError("Infinite Loop");
                    break;
                }
                DefenseTask newlyCreatedEnemyCamp;
                if (defenseTasks[i].Update(me, out newlyCreatedEnemyCamp))
                {
                    i++;
                    if (newlyCreatedEnemyCamp != null)
                    {
                        defenseTasks.Add(newlyCreatedEnemyCamp);
                    }
                }
                else
                {
                    defenseTasks.RemoveAt(i);
                }
            }
            for (int i = 0; i < defenseTasks.Count - 1;)
            {
                if (++safety >= 99999)
                {
                    Debug.LogError("Infinite Loop");
                    break;
                }
                for (int j = i + 1; j < defenseTasks.Count; j++)
                {
                    if (defenseTasks[i].MergeWith(defenseTasks[j]))
                    {
                        defenseTasks.RemoveAt(j);
                        break;
                    }
                }
                i++;
                yield return null;
            }
            yield return timeBetweenUpdatingDefenseTasks;
        }
    }

    /// <summary>
    /// Every 4 seconds, hands each non-attacking group the best defense task needing help and
    /// records in hasTask whether it got one. Groups whose first unit is a conqueror are first
    /// ordered toward each of our garrison-class buildings that has a Garrison component. Attacking
    /// groups are skipped.
    /// </summary>
    IEnumerator ReassignDefenders()
    {
        while (!me.IsDefeated())
        {
            if (World.me.paused)
                yield return null;

            for (int i = 0; i < groups.Count;)
            {
                if (groups[i].purpose == AIGroupPurpose.Attacking)
                {
                    i++;
                    continue;
                }
                // Expects each group to hold at least one unit; the first unit stands for the
                // whole group.
                Unit first = groups[i].units[0];

                // Conqueror units head for one of our garrisons
                bool hasConqueror = first.HasClassification(UnitClass.Conqueror);
                int backupPlan = 0;
                if (hasConqueror)
                {
                    me.myBuildings.Iterate(delegate (Building b)
                    {
                        if (b.classification == BuildingClass.BuildableGarrison || b.classification == BuildingClass.None)
                        {
                            Garrison g;
                            if (b.TryGetComponent<Garrison>(out g))
                            {
                                // The delegate reads i from the enclosing loop, so it checks i
                                // against the current group count before using it.
                                if (i < groups.Count)
                                {
                                    me.MoveUnits(groups[i].units, b.tile, Direction.S);
                                }
                                else
                                {
                                    Debug.LogError(string.Format("EXCEPTION: {0} groupCount={1}, i={2}", me, groups.Count, i));
                                }
                            }
                        }
                    });
                }

                // If all fails, go defend.
                if (backupPlan == 0)
                {
                    DefenseTask d = getSuitableDefenseTask(groups[i]);
                    groups[i].hasTask = d != null;
                    if (d != null)
                    {
                        d.AssignDefender(me, groups[i]);
                    }
                    i++;
                }
            }
            yield return timeBetweenReassigningDefenders;
        }
    }

    /// <summary>
    /// Among tasks that require help, picks the highest ratio of counter score to distance between
    /// the group and the attackers' center. Example: counter 8 at distance 4 gives 2, counter 6 at
    /// distance 2 gives 3, so the second task wins. Returns null when no task needs help.
    /// </summary>
    DefenseTask getSuitableDefenseTask(AIGroup f)
    {
        DefenseTask chosen = null;
        float chosenScore = 0;
        for (int i = 0; i < defenseTasks.Count; i++)
        {
            if (defenseTasks[i].RequiresHelp())
            {
                float counterScore = avgCounterScore(f.units[0].Type, defenseTasks[i].attackers);
                float distScore = Geometry.DistanceBetween(f.GetPosition(), defenseTasks[i].centerOfAttackers, true);
                float t = counterScore / distScore;
                if (chosen == null || t > chosenScore)
                {
                    chosen = defenseTasks[i];
                    chosenScore = t;
                }
            }
        }
        return chosen;
    }

    /// <summary>
    /// Damage callback: only an attacking Unit that is not AI-controlled opens a threat; other
    /// widgets are ignored.
    /// </summary>
    void retaliateAgainstEnemy(Unit civilian, Widget enemy, int damageTaken)
    {
        Unit cause = enemy as Unit;
        if (cause != null && !cause.IsAIControlled())
        {
            retaliateAgainstEnemy(cause);
        }
    }

    /// <summary>
    /// Retaliates against the first unit target found among the group's units and stops there.
    /// </summary>
    void retaliateAgainstEnemy(AIGroup group)
    {
        for (int i = 0; i < group.units.Count; i++)
        {
            Widget w;
            if (group.units[i].TryGetTarget(out w))
            {
                Unit u = w as Unit;
                if (u != null)
                {
                    retaliateAgainstEnemy(u);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Rejects an enemy already listed in some task's attackers, so repeated hits by one unit don't
    /// open duplicate tasks; also rejects allies, dead units and AI-controlled units.
    /// </summary>
    bool isValidEnemy(Unit enemy)
    {
        if (enemy == null)
            return false;

        for (int i = 0; i < defenseTasks.Count; i++)
        {
            if (defenseTasks[i].attackers?.Contains(enemy) == true)
            {
                return false;
            }
        }
        return !enemy.Faction.IsAllyOf(me) && enemy.State != State.Dead && !enemy.IsAIControlled();
    }

    /// <summary>
    /// Opens one defense task covering every valid enemy within radius 4 of the tile the enemy is
    /// heading to, so a nearby band is handled together; enemies without an attack are ignored.
    /// </summary>
    void retaliateAgainstEnemy(Unit enemy, Tile cameFrom = null)
    {
        if (!isValidEnemy(enemy))
            return;

        if (enemy.HasAttack() && !enemy.IsAIControlled())
        {
            List<Unit> newThreats = new List<Unit>();
            World.me.IterateCircle(enemy.nextTile, 4, (t) =>
            {
                if (isValidEnemy(t.unit))
                {
                    newThreats.Add(t.unit);
                }
            });
            defenseTasks.Add(new DefenseTask(me, newThreats));
        }
    }


    /// <summary>
    /// Targets the enemy with the shortest stored path, rechecks reachability with normal pathing
    /// from our start, picks the garrison to capture, then switches every non-attacking group to
    /// attacking and marches it there. On any failure currentlyAttacking is reset to null and false
    /// is returned.
    /// </summary>
    bool attackClosestEnemyPlayer()
    {
        currentlyAttacking = getClosestEnemy();
        if (currentlyAttacking == null)
        {
            Debug.LogWarning(string.Format("Player {0} found no enemies to attack.", me.Id));
            return false;
        }
        Pathfinder p = new Pathfinder(me.startingLocation, currentlyAttacking.startingLocation, PathingMode.Normal, null, me);
        p.CreatePath();
        if (p.path == null || p.path.Count == 0)
        {
            Debug.LogWarning(string.Format("Player {0} could not reach player {1}", me.Id, currentlyAttacking.Id));
            currentlyAttacking = null;
            return false;
        }
        aquireGarrisonToCapture();
        if (capturingGarrison == null)
        {
            Debug.LogWarning(string.Format("Player {0} could not find a building of {1} to attack", me.Id, currentlyAttacking.Id));
            currentlyAttacking = null;
            return false;
        }
        for (int i = 0; i < groups.Count; i++)
        {
            if (groups[i].purpose != AIGroupPurpose.Attacking)
            {
                groups[i].purpose = AIGroupPurpose.Attacking;
                me.MoveUnits(groups[i].units, capturingGarrison.tile, groups[i].dir);
            }
        }
        return true;
    }

    /// <summary>
    /// Path length in tiles decides, and ties keep the lower slot. Example: queues of 40 and 25
    /// tiles pick the 25-tile faction. Only undefeated factions at war with us count.
    /// </summary>
    Faction getClosestEnemy()
    {
        int shortestPathLen = 0;
        Faction ret = null;
        if (pathsToEnemyPlayers == null)
        {
            return null;
        }
        for (int i = 0; i < pathsToEnemyPlayers.Length; i++)
        {
            if (!Faction.AllFactions[i].IsDefeated() && Faction.AllFactions[i].IsAtWarWith(me) && pathsToEnemyPlayers[i] != null && pathsToEnemyPlayers[i].Count > 0)
            {
                if (ret == null || pathsToEnemyPlayers[i].Count < shortestPathLen)
                {
                    shortestPathLen = pathsToEnemyPlayers[i].Count;
                    ret = Faction.AllFactions[i];
                }
            }
        }
        return ret;
    }

    /// <summary>
    /// Picks the first used faction that is not an ally, not defeated and still has units;
    /// currentlyAttacking is left unchanged when none qualifies.
    /// </summary>
    void getAttackedPlayer()
    {
        for (int i = 0; i < Faction.UsedFactions.Count; i++)
        {
            Faction player = Faction.UsedFactions[i];
            if (!player.IsAllyOf(me) && !player.IsDefeated() && player.myUnits.Count() > 0)
            {
                currentlyAttacking = player;
                return;
            }
        }
    }

    /// <summary>
    /// Counts grouped soldiers only; spellcasters are not included.
    /// </summary>
    int amountOfSoldiers()
    {
        int sum = 0;
        for (int i = 0; i < groups.Count; i++)
        {
            sum += groups[i].units.Count;
        }
        return sum;
    }

    /// <summary>
    /// Every 10 seconds. In battle-only games, or once we own no buildings, all our free fighters
    /// chase the enemy unit nearest our start. Otherwise idle defending groups are first sent to
    /// retake lost garrisons, an attack starts once 15 or more soldiers are grouped, and the attack
    /// is aborted when its target is defeated or no group is attacking.
    /// </summary>
    IEnumerator UpdateAttacking()
    {
        while (!me.IsDefeated())
        {
            if (World.me.battleOnly || me.myBuildings.Count() == 0)
            {
                if (currentlyAttacking == null || currentlyAttacking.myUnits.Count() == 0 || currentlyAttacking.IsDefeated())
                {
                    getAttackedPlayer();
                }
                if (currentlyAttacking != null)
                {
                    Tile t = null;
                    int bestDist = 0;
                    currentlyAttacking.myUnits.Iterate(delegate (Unit u)
                    {
                        // Distance is measured to our starting location, not to our units.
                        int dist = u.tile.DistanceTo(me.startingLocation);
                        if (t == null || dist < bestDist)
                        {
                            t = u.tile;
                            bestDist = dist;
                        }
                    });
                    me.myUnits.Iterate(delegate (Unit u)
                    {
                        if (u.HasAttack() && u.State != State.Fighting && !u.IsAIControlled())
                        {
                            me.MoveUnit(u, t, true);
                        }
                    });
                }
                yield return timeBetweenUpdatingAttackingArmy;
                continue;
            }

            if (recaptureGarrisons.Count > 0)
            {
                // Round-robin: each idle defending group gets a new task for the next lost
                // garrison. Example: two lost garrisons and three idle groups give garrisons A, B,
                // A.
                int garrisonIndex = 0;
                for (int j = 0; j < groups.Count; j++)
                {
                    if (!groups[j].hasTask && groups[j].purpose != AIGroupPurpose.Attacking)
                    {
                        DefenseTask d = new DefenseTask(me, recaptureGarrisons[garrisonIndex]);
                        defenseTasks.Add(d);
                        d.AssignDefender(me, groups[j]);
                        garrisonIndex++;
                    }
                    if (garrisonIndex >= recaptureGarrisons.Count)
                    {
                        garrisonIndex = 0;
                    }
                }
                yield return timeBetweenUpdatingAttackingArmy;
            }
            // 15 grouped soldiers trigger an attack; on success attackClosestEnemyPlayer turns
            // every non-attacking group into an attacker.
            if (amountOfSoldiers() >= 15)
            {
                if (!attackClosestEnemyPlayer())
                {
                    yield return timeBetweenUpdatingAttackingArmy;
                }
            }
            if (currentlyAttacking != null && currentlyAttacking.IsDefeated())
            {
                abortAttack();
            }
            else if (groups.Count(f => f.purpose == AIGroupPurpose.Attacking) == 0)
            {
                abortAttack();
                yield return timeBetweenUpdatingAttackingArmy;
            }

            if (retaliatingAgainstDefenders)
                retaliatingAgainstDefenders = false;
            
            yield return timeBetweenUpdatingAttackingArmy;
        }
    }

    /// <summary>
    /// Averages the first-unit positions of the attacking groups and picks the target faction's
    /// garrison-class building with the smallest squared distance to that center; the square root
    /// is skipped since it keeps the order. Hooks destroy and capture so the army retargets when
    /// that building falls.
    /// </summary>
    void aquireGarrisonToCapture()
    {
        Vector3[] armyPositions = new Vector3[groups.Count(f => f.purpose == AIGroupPurpose.Attacking)];
        int k = 0;
        int armyIndex = 0;

        for (k = 0; k < groups.Count; k++)
        {
            if (groups[k].purpose == AIGroupPurpose.Attacking)
            {
                armyPositions[armyIndex] = new Vector3(groups[k].units[0].X, groups[k].units[0].Y);
                armyIndex++;
            }
        }
        Vector3 armyCenter = Geometry.GetCenterOfVectors(armyPositions);

        capturingGarrison = null;
        float bestDist = 0;
        currentlyAttacking.myBuildings.Iterate(delegate (Building b)
        {
            if (b.classification == BuildingClass.BuildableGarrison || b.classification == BuildingClass.None)
            {
                float dist = Mathf.Pow(b.center.PosX - armyCenter.x, 2) + Mathf.Pow(b.center.PosY - armyCenter.y, 2);
                if (capturingGarrison == null || dist < bestDist)
                {
                    capturingGarrison = b;
                    bestDist = dist;
                }
            }
        });
        if (capturingGarrison != null)
        {
            capturingGarrison.cbOnDestroy += onEnemyGarrisonDestroyed;
            capturingGarrison.cbOnFactionChange += onEnemyGarrisonCaptured;
        }
    }

    /// <summary>
    /// A captured target is handled like a destroyed one.
    /// </summary>
    void onEnemyGarrisonCaptured(Building b, Faction lastFaction)
    {
        onEnemyGarrisonDestroyed(b);
    }

    /// <summary>
    /// Unhooks before reacquiring so the old building no longer calls back; the next nearest
    /// garrison is then chosen and the attackers are redirected unless the retaliation flag is set.
    /// </summary>
    void onEnemyGarrisonDestroyed(Building b)
    {
        b.cbOnDestroy -= onEnemyGarrisonDestroyed;
        b.cbOnFactionChange -= onEnemyGarrisonCaptured;
        aquireGarrisonToCapture();
        if (capturingGarrison != null && !retaliatingAgainstDefenders)
        {
            for (int i = 0; i < groups.Count; i++)
            {
                if (groups[i].purpose == AIGroupPurpose.Attacking)
                {
                    me.MoveUnits(groups[i].units, capturingGarrison.tile, groups[i].dir);
                }
            }
        }
    }

    /// <summary>
    /// Sets the retaliation flag on the first qualifying hit, then sends every attacking group at
    /// the attacker: units are attacked directly, other widgets are approached by moving to their
    /// tile.
    /// </summary>
    void retaliateAgainstDefenders(Unit attacked, Widget attacker, bool missed)
    {
        // Retaliating against defenders
        if (!retaliatingAgainstDefenders && attacker.Faction.IsAllyOf(me))
        {
            retaliatingAgainstDefenders = true;
            for (int j = 0; j < groups.Count; j++)
            {
                if (groups[j].purpose == AIGroupPurpose.Attacking)
                {
                    Unit u = attacker as Unit;
                    if (u != null)
                    {
                        me.Attack(groups[j].units, u);
                    }
                    else
                    {
                        me.MoveUnits(groups[j].units, attacker.tile, groups[j].dir);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Turns every attacking group back into a defending one and clears the target and the
    /// retaliation flag; those groups get posts again on the next UpdateDefensePositions pass.
    /// </summary>
    void abortAttack()
    {
        List<AIGroup> abortGroups = new List<AIGroup>();
        int safety = 0;
        for (int i = 0; i < groups.Count;)
        {
            if (++safety >= 99999)
            {
                Debug.LogError("Infinite loop");
                return;
            }
            if (groups[i].purpose == AIGroupPurpose.Attacking)
            {
                abortGroups.Add(groups[i]);
                groups[i].purpose = AIGroupPurpose.Defending;
            }
            i++;
        }
        currentlyAttacking = null; // attack new player again
        retaliatingAgainstDefenders = false;
    }

    /// <summary>
    /// Every 5 seconds, and only when a building change has marked it dirty, rebuilds the ring of
    /// tiles just outside our territory and hooks their cbOnUnitEnter to retaliation. The old hooks
    /// come off first so no tile is hooked twice.
    /// </summary>
    IEnumerator UpdateBorder()
    {
        while (!me.IsDefeated())
        {
            if (World.me.paused)
                yield return null;

            if (invalidateBorder)
            {
                for (int i = 0; i < border.Count; i++)
                {
                    border[i].cbOnUnitEnter -= retaliateAgainstEnemy;
                }
                border.Clear();

                Tile start0 = null;
                // Walks west from our start until it meets a tile with a missing or foreign
                // neighbour; that tile seeds the search.
                Tile searchDir0 = me.startingLocation;
                while (start0 == null)
                {
                    searchDir0 = searchDir0.West();

                    // case where AI is surrounded like Carpathians, their whole continent is theirs
                    if (searchDir0 == null)
                    {
                        // Reaching the map edge without such a tile seeds the search from our
                        // start.
                        start0 = me.startingLocation;
                        break;
                    }

                    // Found a neighbour not owned
                    start0 = searchDir0.GetNeighbours(true, false).Count(t => t == null || t.ownerId != me.Id) > 0 ? searchDir0 : null;
                }

                // Find border
                searchDir0 = null;
                // Breadth-first walk over owned tiles that themselves touch foreign or missing
                // tiles, so it follows the edge of our land; each visited tile adds its outside
                // neighbours through findBorderTiles. Border stretches not connected to the seed
                // are not reached.
                int safety0 = 0;
                HashSet<Tile> visited = new HashSet<Tile>();
                Queue<Tile> frontier = new Queue<Tile>();
                frontier.Enqueue(start0);
                while (frontier.Count > 0)
                {
                    searchDir0 = frontier.Dequeue();
                    Tile[] neighbours = searchDir0.GetNeighbours(true, false);
                    for (int i = 0; i < neighbours.Length; i++)
                    {
                        if (neighbours[i] != null && neighbours[i].ownerId == me.Id && !visited.Contains(neighbours[i]) && !frontier.Contains(neighbours[i]) && isBorder(neighbours[i].GetNeighbours(true, false)))
                        {
                            frontier.Enqueue(neighbours[i]);
                        }
                    }
                    visited.Add(searchDir0);
                    findBorderTiles(searchDir0, border);
                    if (++safety0 >= 99999)
                    {
                        Debug.LogError("Infinite loop");
                        break;
                    }
                }

                for (int i = 0; i < border.Count; i++)
                {
                    border[i].cbOnUnitEnter += retaliateAgainstEnemy;
                }

                invalidateBorder = false;
            }
            yield return timeBetweenUpdatingBorder;
        }
    }

    /// <summary>
    /// True when any neighbour is off the map (null) or owned by another id.
    /// </summary>
    bool isBorder(Tile[] ns)
    {
        for (int i = 0; i < ns.Length; i++)
        {
            if (ns[i] == null || ns[i].ownerId != me.Id)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Adds t's passable foreign-owned neighbours, but only when more than two of them qualify;
    /// with two or fewer nothing is added. Non-qualifying slots are nulled in the local array so
    /// the second loop skips them. Tiles without edges are skipped, and a linear Contains keeps
    /// duplicates out.
    /// </summary>
    void findBorderTiles(Tile t, List<Tile> border)
    {
        if (t.edges == null)
        {
            return;
        }
        Tile[] neighbours = t.GetNeighbours(true, false);
        int internalCount = 0;
        for (int i = 0; i < neighbours.Length; i++)
        {
            if (isBorderTile(t, neighbours[i]))
            {
                internalCount++;
            }
            else
            {
                neighbours[i] = null;
            }
        }

        if (internalCount > 2)
        {
            for (int i = 0; i < neighbours.Length; i++)
            {
                if (neighbours[i] != null && !border.Contains(neighbours[i]))
                {
                    border.Add(neighbours[i]);
                }
            }
        }
    }

    /// <summary>
    /// Passable (movement cost above zero) and not ours; the first argument is not read.
    /// </summary>
    bool isBorderTile(Tile edge, Tile tile)
    {
        return tile != null && tile.MovementCost > 0 && tile.ownerId != me.Id;
    }

    /// <summary>
    /// Changes and returns the same queue: dequeues tiles while we own them, and the first tile we
    /// don't own is dequeued as well. An empty queue makes the first Dequeue throw
    /// InvalidOperationException.
    /// </summary>
    Queue<Tile> trimPathFromOwnership(Queue<Tile> path, int playerId)
    {
        Tile t = path.Dequeue();
        while (t.ownerId == me.Id && path.Count > 0)
        {
            t = path.Dequeue();
        }
        return path;
    }

    /// <summary>
    /// Works on a copy so the caller's path is untouched; takes the 10th tile ahead, or the last
    /// one if the path is shorter. Needs a non-empty path, since local otherwise stays null.
    /// </summary>
    Direction localPathDirection(Tile start, Queue<Tile> path)
    {
        Queue<Tile> cpy = new Queue<Tile>(path);
        Tile local = null;
        for (int i = 10; cpy.Count > 0 && i > 0; i--)
        {
            local = cpy.Dequeue();
        }
        return start.DirectionTo(local);
    }

    /// <summary>
    /// Treats Direction as eight values and turns half a circle: 1 becomes 5, 6 becomes 2.
    /// </summary>
    Direction oppositeDirTo(Direction dir)
    {
        Direction ret = dir - 4;
        if (ret < 0)
        {
            ret += 8;
        }
        return ret;
    }
}
