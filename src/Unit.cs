/*
 * Models one game unit on the tile grid, driven once per world tick through Tick and reporting
 * every change to listeners through its many events. Position is a current tile, a next tile and a
 * destination, with a step counter between them. MoveTo asks the pathfind manager for a route,
 * RecievePath stores it as a queue, and each tick GetNextTile, CanWalkToNextTile and
 * WalkToNextTile use it up while settling collisions with other units. Combat hangs OnDetectUnit
 * on the unit-enter callbacks of a registered set of tiles; Fight then strikes on delay and rate
 * counters, in single player with armor-divided, direction-scaled damage rolled by DamageFromDice.
 * Components, buffs and faction messages add hunger, housing and satisfaction, while Save, the
 * loading constructor and PostLoad carry state across a save, and death is staged through a timer
 * that Tick counts up to decay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Tile, Id, Type, lifeTimer, colorId, _faction and the hitpoint storage are not declared here, so
/// they come from Widget; the overrides below build on them.
/// </summary>
public class Unit : Widget
{
    /// <summary>
    /// When the unit stands still, nextTile equals tile. While walking, nextTile is the neighbour
    /// being entered. Many checks read tile != nextTile as "between two tiles", and nextTile.unit
    /// == this as "already holds the tile ahead".
    /// </summary>
    public Tile nextTile, destTile;
    /// <summary>
    /// The constructor restores these from saved building ids. AbandonHome and AbandonWorkplace
    /// clear them and remove the unit from the building's inhabitants.
    /// </summary>
    public Building home, workplace;

    /// <summary>
    /// Each tick, WalkToNextTile adds movement points to moveStep until it reaches distToTravel,
    /// the cost of the current step. NextTileProgress is their ratio.
    /// </summary>
    short moveStep, distToTravel;
    /// <summary>
    /// The tiles still to walk after nextTile. RecievePath, MoveTo and the loading constructor fill
    /// it, and null means no queued route.
    /// </summary>
    Queue<Tile> path;
    private string _name;
    Direction _dir;
    State _state;
    public short speed;
    public byte sight;
    public Attack attack;
    public Armor armor;
    /// <summary>
    /// The current target, either a Unit or a Building. PostLoad resolves it from a saved id, and
    /// Unmake clears it.
    /// </summary>
    Widget enemy;
    /// <summary>
    /// attackDelay counts down once after BeginFighting, before the first strike. attackRate counts
    /// down between later strikes. Both go into the save.
    /// </summary>
    int attackDelay, attackRate, ammo;
    public AttackOrderMode attackMode;
    /// <summary>
    /// Tiles whose cbOnUnitEnter currently calls OnDetectUnit. The list exists only for units that
    /// have an attack outside edit mode, so RegisterTiles and UnregisterTiles must only run for
    /// those units.
    /// </summary>
    List<Tile> registeredTiles;
    /// <summary>
    /// CalculateSatisfaction rebuilds satisfaction. baseSatisfaction is its first term; LookForMeal
    /// and the Fever buff overwrite it, and Save stores it.
    /// </summary>
    public short satisfaction;
    public sbyte baseSatisfaction;
    /// <summary>
    /// Counts down as the unit eats into its reserve, so higher means better fed. A new unit starts
    /// at 492000, IsHungry holds at or below 120000, and LookForMeal caps it at 936000.
    /// </summary>
    public int hunger;
    /// <summary>
    /// Countdown from 3200 toward the next point of regeneration; see Tick.
    /// </summary>
    short regeneration;
    /// <summary>
    /// Shared counter. Cower sets it to 100 and Tick counts it down while Protesting. Destroy sets
    /// it to -16 and Tick counts it up through the death and decay stages.
    /// </summary>
    public short timer;
    public Ware carriedWare;
    private bool _isHidden;
    /// <summary>
    /// Set on both units when one slides past, swaps with or shuffles with another. WalkToNextTile
    /// clears it when a tile is entered, and CanShuffleWith refuses units that are still passing.
    /// </summary>
    public bool isPassing;
    /// <summary>
    /// Backing field of isWaitingForPath. It is true while a pathfind request is outstanding, and
    /// GetNextTile refuses to advance until it is cleared.
    /// </summary>
    bool waiting;
    /// <summary>
    /// Bit flags; HasClassification requires every bit of its argument to be set.
    /// </summary>
    UnitClass classification;
    List<Buff> buffs;
    /// <summary>
    /// Permanent modifiers copied from the prototype. HasModifier and GetModifierValue read them
    /// alongside the buffs.
    /// </summary>
    ModifierType[] abilities;
    public event Action<Unit, string, int> cbSendGraphicsMessage;
    public event Action<Unit, State> cbOnUnitStateChange;
    public event Action<Unit> cbOnLeaveTile;
    public event Action<Unit, Tile> cbOnEnterTile;
    public event Action<Unit, Faction> cbOnFactionChange;
    public event Action<Unit> cbOnDeath;
    public event Action<Unit> cbOnDecay;
    public event Action<Unit> cbOnDirectionChange;
    public event Action<Unit, string> cbOnBeforeTransform, cbOnAfterTransform;
    public event Action<Unit> cbOnUnitStatusChange;
    public event Action<Unit, Buff, bool> cbOnUnitBuffsChange;
    public event Action<Unit, Widget, int> cbOnUnitTakenDamage;
    public event Action<Unit, Unit> cbOnKillUnit;
    public event Action<UnitData> cbSaveData;
    public event Action<Unit> cbOnOrdered;
    /// <summary>
    /// In multiplayer, traps and Fight raise this instead of rolling damage locally, leaving the
    /// hit outcome to the listener.
    /// </summary>
    public event Action<Unit, Widget> requestHitChance;
    /// <summary>
    /// Ticks to wait when blocked before asking the blocker to move aside. It is reset to 5 on each
    /// entered tile, to 20 after a successful MoveAside and to 40 after a reroute.
    /// </summary>
    byte bumpWait = 5;


    /// <summary>
    /// Behaviour modules ticked, saved, loaded and queried by this unit. Order matters:
    /// CalculateSatisfaction reads only index 0, and GetActionDescription takes the first non-null
    /// answer.
    /// </summary>
    List<u_Component> components = new List<u_Component>();

    public override string ToString()
    {
        return $"F:{Faction.Id},Id:{Id},{Type}";
    }

    /// <summary>
    /// Moves faction-scoped bookkeeping from the old faction to the new one before switching: bed
    /// demand for Civilian units, satisfaction-request subscription for units that need food, and
    /// cultural-request subscription for workers at cultural buildings. A null value is ignored
    /// completely.
    /// </summary>
    public override Faction Faction
    {
        get { return _faction; }
        set
        {
            if (value != null)
            {
                // A dead unit still changes faction but carries no registrations across, since
                // Unmake already withdrew them.
                if (State != State.Dead)
                {
                    if (HasComponent<Civilian>())
                    {
                        if (_faction != null)
                            _faction.bedsRq--;
                        value.bedsRq++;
                    }
                    if (RequiresFood())
                    {
                        _faction?.messenger.UnregisterToMessageTypeOf<SatisfactionRequest>(
                            AnswerSatisfactionRequest);
                        value.messenger.RegisterToMessageTypeOf<SatisfactionRequest>(AnswerSatisfactionRequest);
                    }
                    if (workplace?.IsCultural() == true)
                    {
                        _faction?.messenger.UnregisterToMessageTypeOf<CulturalRequest>(AnswerCulturalRequest);
                        value.messenger.RegisterToMessageTypeOf<CulturalRequest>(AnswerCulturalRequest);
                    }
                }
                // The old faction goes to listeners so they can tell what was left.
                var lastFaction = _faction;
                _faction = value;
                
                cbOnFactionChange?.Invoke(this, lastFaction);

                // A real change of side for a unit standing on its own tile re-fires enter-tile
                // handling, so tile watchers such as enemy detection judge it under the new
                // allegiance. The first assignment has lastFaction null and skips this.
                if (State != State.Dead && lastFaction != null && lastFaction != _faction && tile.unit == this)
                {
                    tile.TriggerUnitEnter(this, tile);
                    cbOnEnterTile?.Invoke(this, tile);
                }
            }
        }
    }

    /// <summary>
    /// Raises the status event on every assignment, even when the value is unchanged.
    /// </summary>
    public override int Hitpoints
    {
        get => base.Hitpoints;
        set
        {
            base.Hitpoints = value;
            cbOnUnitStatusChange?.Invoke(this);
        }
    }

    public override int MaxHitpoints
    {
        get => base.MaxHitpoints;
        set
        {
            base.MaxHitpoints = value;
            cbOnUnitStatusChange?.Invoke(this);
        }
    }

    /// <summary>
    /// Example: moveStep 30 and distToTravel 100 give 0.3. The floor of 1 avoids dividing by zero
    /// when a standing unit has distToTravel 0.
    /// </summary>
    public float NextTileProgress
    {
        get { return (float) moveStep / Mathf.Max(distToTravel, 1); }
    }

    /// <summary>
    /// Draw position: the tile's X while standing, otherwise linearly between tile and nextTile by
    /// NextTileProgress. Y below works the same way.
    /// </summary>
    public float X
    {
        get
        {
            if (nextTile == tile)
                return tile.PosX;
            else
                return Mathf.Lerp(tile.PosX, nextTile.PosX, NextTileProgress);
        }
    }

    public float Y
    {
        get
        {
            if (nextTile == tile)
                return tile.PosY;
            else
                return Mathf.Lerp(tile.PosY, nextTile.PosY, NextTileProgress);
        }
    }

    /// <summary>
    /// A rename raises the state-change event with the unchanged current state, so listeners
    /// refresh without a real transition.
    /// </summary>
    public string Name
    {
        get { return _name; }
        set
        {
            if (_name != value)
            {
                _name = value;
                cbOnUnitStateChange?.Invoke(this, _state);
            }
        }
    }

    public Direction Direction
    {
        get { return _dir; }
        set
        {
            if (_dir != value)
            {
                _dir = value;
                cbOnDirectionChange?.Invoke(this);
            }
        }
    }

    /// <summary>
    /// Guarded transition. Dead is terminal, leaving Protesting early zeroes the timer, a pending
    /// path request is dropped when the unit stops Moving, and a unit caught mid-step is snapped
    /// back to one registered tile before listeners get the old state.
    /// </summary>
    public override State State
    {
        get { return _state; }
        set
        {
            if (_state != value)
            {
                // Once Dead, every later assignment is refused with an error, so death handling
                // runs once.
                if (_state == State.Dead)
                {
                    Debug.LogError($"{this} is trying to change state from Dead to {value}");
                    return;
                }
                // Zeroing the timer stops Tick's protest countdown from carrying over into the new
                // state.
                if (_state == State.Protesting && value != State.Dead && timer > 0)
                {
                    Debug.LogWarning($"{Id} {Type} changing state from Protesting to {value} prematurely ({timer})");
                    timer = 0;
                }

                // Cancelling the request and clearing the flag makes RecievePath drop any late
                // answer, since it returns at once when not waiting.
                if (isWaitingForPath && value != State.Moving)
                {
                    isWaitingForPath = false;
                    World.me.pathfindManager.TryRemovePath(Id);
                }

                // Diagnostic only: a conqueror starting to move while standing on its workplace's
                // tile gets logged.
                if (value == State.Moving && workplace != null && tile == workplace.tile && HasClassification(UnitClass.Conqueror))
                {
                    Debug.LogError(this);
                }


            // With the synchronization system present, each transition is logged as "Id:old>new"
            // together with the methods of up to four calling frames, with line numbers where the
            // frames carry them.
            if (NetworkSynchronizationSystem.me != null) {
                System.Diagnostics.StackFrame[] callStack = new System.Diagnostics.StackTrace(true).GetFrames();
                string bts = "";
                for (int ji = 1; ji < callStack.Length && ji < 5; ji++) {
                    int line = callStack[ji].GetFileLineNumber();
                    if (line == 0) {
                        bts += callStack[ji].GetMethod () + "\n";
                    } else {
                        bts += callStack[ji].GetMethod () + " " + line.ToString () + "\n";
                    }
                }
                NetworkSynchronizationSystem.me.AddLog (Id + ":" + _state + ">" + value, bts);
            }

                // A unit that leaves Moving while holding nextTile but not tile would otherwise
                // occupy the wrong cell. The code releases nextTile and re-registers tile if it is
                // free. Dead and Protesting are exempt.
                if (_state == State.Moving && value != State.Dead && value != State.Protesting && tile != nextTile && nextTile.unit == this)
                {
                    EditorController.me?.DrawDebugTile(tile.X, tile.Y, colorId);
                    EditorController.me?.DrawDebugTile(nextTile.X, nextTile.Y, colorId);
                    Debug.LogError($"Exception: {this} changed state from {_state} to {value} while in between tiles.");
                    nextTile.unit = null;
                    if (tile.unit == null)
                        tile.unit = this;
                }

                // The previous state goes to listeners as the second argument.
                var temp = _state;
                _state = value;
                
                cbOnUnitStateChange?.Invoke(this, temp);
            }
        }
    }

    /// <summary>
    /// Write-only: nothing is stored. Each assignment just sends the animation name with frame 0 to
    /// the graphics listener.
    /// </summary>
    public override string Animation
    {
        set => cbSendGraphicsMessage?.Invoke(this, value, 0);
    }

    public void SendGraphicsMessage(string s, int i)
    {
        cbSendGraphicsMessage?.Invoke(this, s, i);
    }

    public void SendGraphicsMessage(string s)
    {
        cbSendGraphicsMessage?.Invoke(this, s, 0);
    }

    /// <summary>
    /// Raises the status event only when the value actually flips.
    /// </summary>
    public bool IsHidden
    {
        get => _isHidden;
        set
        {
            if (_isHidden != value)
            {
                _isHidden = value;
                cbOnUnitStatusChange?.Invoke(this);
            }
        }
    }


    /// <summary>
    /// Organic units are those neither Summoned nor Mechanical. Only they enter World.me.corpses
    /// during decay, which makes them food for Cannibalize, and only they are hit by traps.
    /// </summary>
    public bool IsOrganic
    {
        get => !HasClassification(UnitClass.Summoned) && !HasClassification(UnitClass.Mechanical);
    }

    /// <summary>
    /// In debug multiplayer builds, changes are logged.
    /// </summary>
    public bool isWaitingForPath
    {
        get => waiting;
        set
        {
            if (Debug.isDebugBuild && waiting != value && World.isMultiplayer) Debug.Log($"{this} is waiting for path: '{value}'");
            waiting = value;
        }
    }

    /// <summary>
    /// Example: from the starting 492000, an idle unit with trait 0 and rations 0 loses 20 per
    /// tick, so it turns hungry after (492000 - 120000) / 20 = 18600 ticks.
    /// </summary>
    public bool IsHungry
    {
        get => hunger <= 40000 * 3;
    }

    /// <summary>
    /// A null data builds a new unit with a fresh id and full hitpoints. Otherwise the saved id,
    /// hitpoints and fields are restored. Faction assignment and the tick and save hooks come last,
    /// after components exist.
    /// </summary>
    Unit(UnitPrototype proto, Tile tile, UnitData data, Faction faction, int lifeTimer) : base(data == null ? World.me.idManager.GetNewObjectId() : data.id, proto.MaxHitpoints,
        data == null ? proto.MaxHitpoints : data.hitpoints, lifeTimer)
    {
        classification = proto.classification;
        Type = proto.Type;
        speed = proto.speed;
        sight = proto.sight;
        attack = proto.attack;

        // Combat listeners are hooked only for units with an attack outside edit mode, and Unmake
        // unhooks the same set. The facing listener is ranged-only because only ranged units
        // register a cone that depends on Direction.
        if (HasAttack() && !World.isEditMode)
        {
            registeredTiles = new List<Tile>();
            cbOnEnterTile += OnEnterNewTile;
            if (attack.isRanged)
                cbOnDirectionChange += OnDirectionChange;
            cbOnUnitTakenDamage += OnDamageTaken;
        }

        // Citizen-faction units start at 10 base satisfaction, all others at 5. A loaded unit
        // overwrites this with its saved value.
        if (faction.type == FactionType.Citizen)
            baseSatisfaction = 10;
        else
            baseSatisfaction = 5;

        armor = proto.armor;
        carriedWare = proto.carriedWare;
        this.tile = tile;
        abilities = proto.abilities;

        // A new unit stands still, so its next tile and destination equal its tile.
        nextTile = destTile = this.tile;
        buffs = new List<Buff>();

        // RequiresFood runs before _faction is assigned; its null-conditional Faction check
        // tolerates that.
        if (RequiresFood())
            hunger = 492000;

        // unitData == null means new unit
        if (data == null)
        {
            // In multiplayer the name index is (Id + gameTick) % count, which is deterministic,
            // unlike UnityEngine.Random. Example: Id 12, tick 5 and 8 names give index 1.
            if (Names.Database.TryGetValue(proto.nameCategory, out string[] names))
            {
                if (World.isMultiplayer)
                    Name = names[(Id + World.me.gameTick) % names.Length];
                else
                    Name = names[Random.Range(0, names.Length)];
            }

            _dir = Direction.S;

            regeneration = 3200;

            // A non-trap unit, or any unit in edit mode, is hidden when it spawns inside a
            // complete building whose tile is not walkable. Otherwise it claims the tile if it is
            // empty. A trap in play never claims the tile; it listens for units entering it
            // instead.
            if (!HasClassification(UnitClass.Trap) || World.isEditMode)
            {
                if (tile.building != null && tile.building.complete && !tile.building.IsCollisionWalkable(tile))
                {
                    _isHidden = true;
                }
                else if (tile.unit == null)
                {
                    tile.unit = this;
                }
            }
            else
                tile.cbOnUnitEnter += TriggerTrap;
        }
        else
        {
            // Loaded units take their saved name, facing, satisfaction and regeneration instead of
            // the new-unit defaults.
            Name = data.name;
            _dir = data.facing;
            baseSatisfaction = data.satisfaction;
            regeneration = data.regeneration;
            
            if (data.buffs != null)
            {
                for (int i = 0; i < data.buffs.Count; i++)
                {
                    // Goes through AddBuff(Buff), so hitpoint and speed effects are re-applied on
                    // top of prototype values without raising the buff event.
                    AddBuff(data.buffs[i]);
                }
            }
            timer = data.timer;
            // Assigned to the field, so the State setter's checks, logging and event are bypassed
            // during load.
            _state = data.state;
            carriedWare = data.carriedWare;

            // Set through the property, so the status event fires.
            IsHidden = data.isHidden;
            
            hunger = data.hunger;

            moveStep = data.moveStep;
            // Path tiles come back from parallel X and Y coordinate arrays, in the order Save
            // wrote them.
            if (data.pathX != null)
            {
                path = new Queue<Tile>();
                for (int i = 0; i < data.pathX.Length; i++)
                {
                    path.Enqueue(World.me.GetTile(data.pathX[i], data.pathY[i]));
                }

                path.Reverse();
            }

            nextTile = World.me.GetTile(data.x1, data.y1);
            destTile = World.me.GetTile(data.x2, data.y2);

            // distToTravel is not saved. It is recomputed from the restored tile and nextTile so
            // NextTileProgress matches the saved moveStep.
            if (tile != nextTile)
                distToTravel = tile.MoveDistanceTo(nextTile);
            else
                distToTravel = 0;

            attackDelay = data.attackDelay;
            attackRate = data.attackRate;
            attackMode = data.attackMode;

            // && binds tighter than ||. A living unit registers on nextTile when it stands on a
            // free-walking tile with tile == nextTile, or when nextTile has no building, or when
            // that building lets units walk on nextTile.
            if (State != State.Dead && ((tile.building == null || tile.building.IsCollisionWalkable(tile)) &&
                                        tile == nextTile || nextTile.building == null ||
                                        nextTile.building.IsCollisionWalkable(nextTile)))
                nextTile.unit = this;

            Building building;
            // Ids the id manager cannot resolve are skipped silently, leaving home or workplace
            // null.
            if (data.homeId != -1 && World.me.idManager.TryGet(data.homeId, out building))
            {
                building.AddInhabitant(this);
                home = building;
            }

            // Garrison workplaces take the unit back as ranged or melee according to its
            // classification, passing true; other workplaces list it as an inhabitant.
            if (data.workplaceId != -1 && World.me.idManager.TryGet(data.workplaceId, out building))
            {
                if (building.TryGetComponent(out Garrison g))
                {
                    if (HasClassification(UnitClass.Ranged))
                        g.RegisterRanged(this, true);
                    else
                        g.RegisterMelee(this, true);
                }
                else
                    building.AddInhabitant(this);

                workplace = building;
            }
            // A storehouse's waiting caravan has no home or workplace; it is the one hidden inside.
            else if (IsHidden && HasClassification(UnitClass.Caravan) && tile == destTile && tile.building?.classification <= BuildingClass.Storehouse)
                tile.building.AddInhabitant(this);
        }

        // The raw faction is set so components copied next can read Faction. It is cleared again
        // and reassigned through the property further down.
        this._faction = faction;

        // Each prototype component is copied for this unit. AddComponent drops and logs a null
        // copy.
        for (int i = 0; i < proto.components.Count; i++)
        {
            AddComponent(proto.components[i].Copy(this, proto));
        }

        // During a load, components named in the saved data but missing from the prototype are
        // created by reflection from the type name through a parameterless constructor. They are
        // matched against each component's ToString.
        if (World.save != null && State != State.Dead)
        {
            // A new unit created while a save is loading logs and returns here, before its faction
            // property assignment and its tick and save hooks.
            if (data == null)
            {
                Debug.LogError(this);
                return;
            }

            foreach (var key in data.componentData.Keys)
            {
                bool found = false;
                for (int i = 0; i < components.Count; i++)
                {
                    if (components[i].ToString() == key)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    // System.Type.GetType resolves the stored key as a type name. The constructed
                    // instance is only a template; its Copy is what gets attached.
                    var r = (u_Component) System.Type.GetType(key).GetConstructor(System.Type.EmptyTypes).Invoke(new object[] { });
                    AddComponent(r.Copy(this, proto));
                }
            }
        }

        // AI-controlled units default to attacking whatever they meet while moving.
        if (IsAIControlled())
        {
            attackMode = AttackOrderMode.AttackMove;
        }

        // Clearing _faction first makes the setter treat this as a first assignment. It registers
        // bed demand and message subscriptions without decrementing any old faction, and skips the
        // re-enter step.
        _faction = null;
        this.Faction = faction;
        // FinishDecay removes these same hooks, which ends the unit's life in the world loop.
        World.me.cbTick += Tick;
        World.me.cbSave += Save;
    }

    protected Unit Copy(UnitPrototype proto, Tile tile, UnitData data, Faction faction, int lifeTimer)
    {
        return new Unit(proto, tile, data, faction, lifeTimer);
    }

    /// <summary>
    /// Prototype-only constructor: it stores stats but touches no tile, events or registrations.
    /// Copy, through the private constructor, builds live units from it.
    /// </summary>
    protected Unit(UnitClass classification, string type, short speed, byte sight, short hitpoints, Armor armor,
        ModifierType[] abilities) : base(hitpoints)
    {
        this.classification = classification;
        Type = type;
        this.sight = sight;
        this.speed = speed;
        this.armor = armor;
        this.abilities = abilities;
    }

    /// <summary>
    /// Second load phase, after every object exists, so that saved ids for the enemy resolve.
    /// Components load their references only when delivery lists are supplied, and Spawn then
    /// re-announces the unit on its tile.
    /// </summary>
    public void PostLoad(UnitData data, List<DeliveryData> loadedDeliveries, List<Widget> loadedWidgets, List<Tilework> loadedTileworks, List<Doodad> loadedDoodads)
    {
        // First load means this is a transient unit
        if (loadedDeliveries != null)
        {
            if (data.animation != "")
                cbSendGraphicsMessage?.Invoke(null, data.animation, data.currentAnimFrame);

            for (int i = 0; i < components.Count; i++)
            {
                components[i].Load(this, data, loadedDeliveries, loadedWidgets, loadedTileworks, loadedDoodads);
            }
        }
        // Runs before the enemy is restored, so Spawn can still call SearchForEnemies for a
        // standing unit.
        Spawn();
        // The enemy id is tried as a Unit first and then as a Building; failing both only logs.
        if (data.enemyId != -1)
        {
            if (World.me.idManager.TryGet(data.enemyId, out Unit u))
            {
                enemy = u;
            }
            else if (World.me.idManager.TryGet(data.enemyId, out Building b))
            {
                enemy = b;
            }
            else
            {
                Debug.LogError($"{Id}({Type}) failed to load enemy({data.enemyId})");
            }
        }
    }

    /// <summary>
    /// Announces the unit to its tile's watchers. Then, for attackers, it registers detection tiles
    /// and looks for a target when standing still and not already fighting.
    /// </summary>
    public void Spawn()
    {
        tile.TriggerUnitEnter(this, tile);

        if (HasAttack() && !World.isEditMode)
        {
            // A moving unit that holds nextTile is between tiles, where SearchForEnemies refuses
            // to run, so detection waits for OnEnterNewTile.
            if (State == State.Moving && nextTile != tile && nextTile.unit == this)
                return;

            RegisterTiles();
            if (State != State.Fighting && tile == nextTile && enemy == null)
                SearchForEnemies();
        }
    }

    private void Unmake()
    {
        // Setting Dead first changes the later calls: RemoveBuff skips its stat rollback, AddBuff
        // is ignored, and AbandonHome and AbandonWorkplace neither reposition nor transform the
        // unit.
        State = State.Dead;

        // Need to account for this level of removal before transitory removal
        if (HasComponent<Civilian>())
            _faction.bedsRq--;

        // Pending path requests and all faction message subscriptions for this object are dropped.
        World.me.pathfindManager.TryRemovePath(Id);
        Faction.messenger.UnregisterAllMessagesForObject(this);

        if (HasAttack() && !World.isEditMode)
        {
            UnregisterTiles();
            cbOnEnterTile -= OnEnterNewTile;
            if (attack.isRanged)
                cbOnDirectionChange -= OnDirectionChange;
            cbOnUnitTakenDamage -= OnDamageTaken;
        }

        // Removing index 0 until the list is empty sends each buff through RemoveBuff, so a
        // buff-change event fires for each one.
        while (buffs.Count > 0)
            RemoveBuff(buffs[0]);

        enemy = null;

        // Called after State is Dead, so only the building inhabitant lists are updated.
        AbandonHome();
        AbandonWorkplace();

        // Each component gets its own death hook after the core state is torn down.
        for (int i = 0; i < components.Count; i++)
        {
            components[i].Die(this);
        }
    }

    /// <summary>
    /// Cast against a unit entering the trap's tile. A non-allied unit sets it off unless the trap
    /// is Paused, and every organic unit within attack.max_range of the trap is hit before the trap
    /// destroys itself.
    /// </summary>
    void TriggerTrap(Unit u, Tile lastTile)
    {
        if (!u.Faction.IsAllyOf(Faction) && !HasModifier(ModifierType.Paused))
        {
            World.me.IterateCircle(tile, attack.max_range, t =>
            {
                if (t.unit != null && t.unit.IsOrganic)
                {
                    // In multiplayer the listener decides each hit; in single player the damage
                    // roll is applied right away.
                    if (World.isMultiplayer)
                    {
                        requestHitChance?.Invoke(this, t.unit);
                    }
                    else
                    {
                        t.unit.TakeDamageFrom((Widget)this, t.unit.CalculateDamageTakenFrom(this));
                    }
                }
            }, true);
            Destroy();

        }
    }

    /// <summary>
    /// Killing with a corpse. Hidden, Paused and Mirage units are removed outright instead.
    /// Otherwise the timer starts at -16, so Tick begins decay 16 ticks later, at 0, and finishes
    /// it at 3600.
    /// </summary>
    public override void Destroy()
    {
        if (State == State.Dead)
        {
            Debug.LogWarning($"Trying to destroy {Type}({Id}) twice.");
            return;
        }
        if (IsHidden || HasModifier(ModifierType.Paused) || HasBuff("Mirage"))
        {
            Remove();
            return;
        }
        // Zeroing lifeTimer ends any remaining limited lifetime.
        lifeTimer = 0;
        timer = -16;

        Unmake();
        Animation = "Death";
        cbOnDeath?.Invoke(this);
    }

    /// <summary>
    /// Organic corpses enter the world corpse list for Cannibalize. Both occupied tiles are freed
    /// so others can walk through the corpse.
    /// </summary>
    void StartDecay()
    {
        if (IsOrganic)
            World.me.corpses.Add(this);
        if (tile.unit == this)
            tile.unit = null;
        if (nextTile.unit == this)
            nextTile.unit = null;
    }

    /// <summary>
    /// Last stage: organic corpses leave the corpse list, all per-tick and save hooks are removed,
    /// and listeners hear of the decay.
    /// </summary>
    void FinishDecay()
    {
        if (IsOrganic)
            World.me.corpses.Remove(this);
        World.me.cbTick -= Tick;
        World.me.cbTick -= LifeTick;
        World.me.cbSave -= Save;
        cbOnDecay?.Invoke(this);
    }

    /// <summary>
    /// Immediate removal with no corpse: tiles are freed first, then full death handling runs and
    /// decay finishes at once. A corpse has had its death handling already and only finishes decay.
    /// </summary>
    public override void Remove()
    {
        // Tiles are freed first so other units can enter them during the death handling below.
        if (tile.unit == this)
            tile.unit = null;
        if (nextTile.unit == this)
            nextTile.unit = null;
        if (State != State.Dead)
        {
            Unmake();
            cbOnDeath?.Invoke(this);
        }
        FinishDecay();
    }

    /// <summary>
    /// Every bit of the argument must be set. With combined flags this means all of them, and an
    /// empty argument returns true.
    /// </summary>
    public bool HasClassification(UnitClass classification)
    {
        return (this.classification & classification) == classification;
    }

    public void AddClassification(UnitClass classification)
    {
        this.classification |= classification;
    }


    /// <summary>
    /// Matches with `is`, so a subclass of T also counts. HasComponent below requires the exact
    /// type.
    /// </summary>
    public T GetComponent<T>() where T : u_Component
    {
        for (int i = 0; i < components.Count; i++)
        {
            if (components[i] is T)
                return (T) components[i];
        }

        return default;
    }

    /// <summary>
    /// Returns the first component castable to T, the same rule as GetComponent.
    /// </summary>
    public bool TryGetComponent<T>(out T match) where T : u_Component
    {
        for (int i = 0; i < components.Count; i++)
        {
            if ((match = components[i] as T) != null)
                return true;
        }

        match = default;
        return false;
    }

    public void AddComponent(u_Component component)
    {
        if (component == null)
        {
            Debug.LogError($"{Id} {Type} tried adding a null component");
            return;
        }

        components.Add(component);
    }

    /// <summary>
    /// Exact runtime type only: a subclass of T is not reported, unlike GetComponent and
    /// TryGetComponent.
    /// </summary>
    public bool HasComponent<T>() where T : u_Component
    {
        for (int i = 0; i < components.Count; i++)
        {
            if (components[i].GetType() == typeof(T))
                return true;
        }

        return false;
    }


    /// <summary>
    /// Per-tick driver. A dead unit only advances its decay timer. A living unit does tile upkeep
    /// and then, unless Paused, acts by state, eats down hunger, runs its components or its protest
    /// timer, and regenerates. Buffs update even while Paused, and the graphics listener gets a
    /// null message with the tick count every tick.
    /// </summary>
    void Tick(int tickCount)
    {
        // Example: Destroy set timer to -16, so 16 ticks later timer is 0 and StartDecay runs. At
        // 3600 FinishDecay runs and the unit unhooks itself.
        if (State == State.Dead)
        {
            timer++;
            if (timer == 0)
                StartDecay();
            else if (timer >= 60 * 60)
                FinishDecay();
        }
        else
        {
            // Traps keep their tile free so units can step onto them and set them off.
            if (HasClassification(UnitClass.Trap))
            {
                if (tile.unit == this)
                    tile.unit = null;
            }
            else if (State != State.Moving && tile.RequiresUnitRegistration() && tile.unit == null)
            {
                // A non-moving unit re-claims a tile needing registration that fell empty, then
                // re-announces itself to the tile's watchers.
                tile.unit = this;
                tile.TriggerUnitEnter(this, tile);
            }

            // A conqueror with no workplace, walking toward a building's anchor tile that its own
            // faction now holds, stops, since there is nothing left to take.
            if (HasClassification(UnitClass.Conqueror) && workplace == null && destTile.building != null &&
                destTile == destTile.building.tile && State == State.Moving && tile != destTile &&
                destTile.building.Faction == Faction)
            {
                AbandonMovement();
            }

            if (!HasModifier(ModifierType.Paused))
            {
                if (State == State.Moving)
                    Move(tickCount);
                else if (State == State.Fighting)
                    Fight(tickCount);
                else if (State == State.Idle)
                {
                    // Every 100 ticks, at remainder 11, a Cannibalize unit eats the first adjacent
                    // corpse and gains 1 max hitpoint and 1 hitpoint. Remove takes the corpse out
                    // of the list, and the break stops the loop right after.
                    if (HasModifier(ModifierType.Cannibalize) && tickCount % 100 == 11)
                    {
                        for (int i = 0; i < World.me.corpses.Count; i++)
                        {
                            if (World.me.corpses[i].IsAdjacentTo(this))
                            {
                                World.me.corpses[i].Remove();

                                int result = MaxHitpoints;
                                MaxHitpoints = result + 1;

                                result = Hitpoints;
                                Hitpoints = result + 1;

                                break;
                            }
                        }
                    }
                }

                // Increment hunger if this unit can be hungry.
                // Hunger increases whether or not they are able to eat
                if (RequiresFood())
                {
                    // Only non-Neutral, non-Citizen factions drain hunger, and only while it is
                    // above 0. The drain is 20 per tick when idle or heading onto a Road tilework,
                    // 21 otherwise, plus the hunger trait and 5 per ration level. Example: trait
                    // 0, rations 1, walking off-road gives 26.
                    if (Faction.type != FactionType.Neutral && Faction.type != FactionType.Citizen && hunger > 0)
                    {
                        if (State == State.Idle || (nextTile.tilework?.Type == "Road"))
                            hunger -= 20 + (Faction.character.GetTraitValue(Character.Trait.Function.Hunger_rate) +
                                            Faction.rations * 5);
                        else
                            hunger -= 21 + (Faction.character.GetTraitValue(Character.Trait.Function.Hunger_rate) +
                                            Faction.rations * 5);

                        if (HasModifier(ModifierType.Fever))
                            hunger -= 10;

                        // At 0 hunger is clamped and Starving is added once. With hunger at 0 the
                        // outer check fails, so no more drain or buffs follow until the unit eats.
                        if (hunger <= 0)
                        {
                            AddBuff("Starving", 0, 100);
                            hunger = 0;
                        }
                    }

                    // Lowest frequency of events that we tick
                    if (tickCount % 50 == 0)
                    {
                        // Every 50 ticks, a homeless unit seeks housing; a housed player unit that
                        // is hungry eats. Housed AI units never eat here.
                        if (home == null)
                        {
                            LookForHome();
                        }
                        else if (!IsAIControlled())
                        {
                            if (IsHungry)
                                LookForMeal();
                        }
                    }
                }

                if (State != State.Dead)
                {
                    // The Protest timer set by Cower counts down while component ticks are
                    // skipped, and at 0 the unit returns to its default behaviour.
                    if (State == State.Protesting)
                    {
                        timer--;
                        if (timer <= 0)
                            ReturnToDefaultState();
                    }
                    else
                    {
                        for (int i = 0; i < components.Count; i++)
                        {
                            components[i].Tick(this, tickCount);
                        }
                    }
                    // Example: with rations 0, the counter falls by 2 a tick from 3200, so one
                    // hitpoint is regained every 1600 ticks. There is no regeneration while
                    // fighting, at full health or under PreventRegeneration.
                    if (State != State.Dead && State != State.Fighting && Hitpoints < MaxHitpoints && !HasModifier(ModifierType.PreventRegeneration))
                    {
                        this.regeneration -= (short) (2 + this.Faction.rations);
                        if (this.regeneration <= 0)
                        {
                            this.regeneration = 3200;
                            int result = Hitpoints;
                            Hitpoints = result + 1;
                        }
                    }
                }
            }

            // Runs even for Paused units, so a Paused buff can still expire and release them.
            UpdateBuffs();
        }
        // Sent with a null message to dead units as well, so graphics keep their tick count
        // current.
        cbSendGraphicsMessage?.Invoke(this, null, tickCount);
    }

    /// <summary>
    /// Tests whether this unit could be placed on t for faction f. The tile must be non-null, with
    /// movement cost above 0 at the end.
    /// </summary>
    public bool IsPlacementValid(Tile t, Faction f)
    {
        if (t == null)
            return false;
        // A static unit (speed 0) cannot be placed onto a unit that is not moving.
        if (speed == 0 && t.unit != null && t.unit.State != State.Moving)
            return false;
        // In edit mode, occupied tiles and building tiles are refused. The exception is a
        // conqueror placed into an own-faction garrison that has a free slot of its kind, ranged
        // or melee.
        if (World.isEditMode)
        {
            if (t.unit != null)
                return false;
            if (HasClassification(UnitClass.Conqueror) && t.building != null &&
                t.building.Faction == f
                && t.building.TryGetComponent<Garrison>(out var garrison))
            {
                if ((!HasClassification(UnitClass.Ranged) && garrison.SpaceForMelee > 0) ||
                    (HasClassification(UnitClass.Ranged) && garrison.SpaceForRanged > 0))
                    return true;
            }

            if (t.building != null)
                return false;
        }

        return t.MovementCost > 0;
    }

    /// <summary>
    /// Changes the unit's kind in place, keeping Id, position, buffs and faction. Hitpoints reset
    /// to the new prototype's full maximum. The home is kept only when both old and new kinds carry
    /// Civilian, and the workplace is always abandoned.
    /// </summary>
    public void Transform(string into)
    {
        if (Prototypes.unitPrototypes.TryGetValue(into, out UnitPrototype proto))
        {
            cbOnBeforeTransform?.Invoke(this, into);
            var oldType = Type;
            Type = into;
            MaxHitpoints = proto.MaxHitpoints;
            Hitpoints = proto.MaxHitpoints;
            classification = proto.classification;
            speed = proto.speed;
            sight = proto.sight;
            armor = proto.armor;
            attack = proto.attack;

            // The Civilian instance survives only when the new prototype also has one. It then
            // keeps its state and is not recreated below.
            var civilianComponent = GetComponent<Civilian>();
            var transformKeepsCivilian = civilianComponent != null && proto.HasComponent<Civilian>();

            if (!transformKeepsCivilian)
                AbandonHome();
            // AbandonWorkplace clears workplace before it calls Transform into the carrier, so
            // that nested call finds no workplace and does not recurse.
            AbandonWorkplace();

            // Get rid of all components I don't have
            for (int i = 0; i < components.Count;)
            {
                // The index advances only past the kept Civilian; every other removal shifts the
                // list down into the same index.
                if (transformKeepsCivilian && components[i] == civilianComponent)
                {
                    i++;
                    continue;
                }
                components[i].Die(this);
                components.RemoveAt(i);
            }

            // Prototype components are added as fresh copies. The prototype's Civilian is matched
            // by its ToString name and skipped when the old one was kept.
            for (int i = 0; i < proto.components.Count; i++)
            {
                if (transformKeepsCivilian && proto.components[i].ToString() == "Civilian")
                    continue;
                AddComponent(proto.components[i].Copy(this, proto));
            }
            // The workplace is gone, so the cultural-request subscription is dropped.
            this.Faction.messenger.UnregisterToMessageTypeOf<CulturalRequest>(AnswerCulturalRequest);

            cbOnAfterTransform?.Invoke(this, oldType);
        }
        else
        {
            Debug.LogError($"{this} tried to transform into an invalid type ({into})");
        }
    }

    /// <summary>
    /// Satisfaction is base plus own and faction Satisfaction modifiers, the generic trait, a
    /// battle-only bonus, the first component's mod and a soldier or civilian trait. Penalties
    /// follow for a burning or damaged workplace and for drought. Example: base 5, battle-only
    /// non-barbarian +1, damaged workplace -1, drought -1, everything else 0, gives 4.
    /// </summary>
    void CalculateSatisfaction()
    {
        var s = baseSatisfaction + GetModifierValue(ModifierType.Satisfaction) +
                Faction.GetModifierValue(ModifierType.Satisfaction) +
                Faction.character.GetTraitValue(Character.Trait.Function.Generic_satisfaction);

        if (World.me.battleOnly)
        {
            if (Faction.type == FactionType.Barbarian || Faction.type == FactionType.Bandit)
                s += 5;
            else
                s += 1;
        }

        // Only the first component contributes a satisfaction modifier.
        if (components.Count > 0)
        {
            s += components[0].GetSatisfactionMod(this);
        }

        // The soldier trait applies to units that are not AI-controlled, the civilian trait to
        // AI-controlled ones.
        if (!IsAIControlled())
        {
            s += this.Faction.character.GetTraitValue(Character.Trait.Function.Soldier_satisfaction);
        }
        else
        {
            s += this.Faction.character.GetTraitValue(Character.Trait.Function.Civilian_satisfaction);
        }

        if (workplace != null)
        {
            if (workplace.IsOnFire())
                s -= 3;
            else if (workplace.Hitpoints < workplace.MaxHitpoints)
                s--;
        }

        if (World.me.Weather == Weather.Drought)
            s--;

        satisfaction = (short) s;
    }

    /// <summary>
    /// Each subscribed unit recomputes its satisfaction and adds it to the shared request, so the
    /// request ends up with a total and a unit count.
    /// </summary>
    void AnswerSatisfactionRequest(SatisfactionRequest req)
    {
        CalculateSatisfaction();
        req.totalSatisfaction += this.satisfaction;
        req.amountOfUnits++;
    }

    public void RegisterCulturalRequest()
    {
        Faction.messenger.RegisterToMessageTypeOf<CulturalRequest>(AnswerCulturalRequest);
    }

    /// <summary>
    /// Counts toward the faction's cultural totals only while the unit stands on the tile of its
    /// enabled workplace.
    /// </summary>
    void AnswerCulturalRequest(CulturalRequest req)
    {
        if (this.workplace != null && this.tile == this.workplace.tile && !workplace.disabled)
        {
            // A workplace with jobs adds entertainment for each ware it has available. One without
            // jobs adds its customValue: to opression for an Opressor, to entertainment otherwise.
            if (workplace.jobs != null)
            {
                workplace.IterateOverWares((w, info) =>
                {
                    if (info.available > 0)
                    {
                        req.entertainment += Constants.GetSatisfactionFromItem(w);
                    }
                });
            }
            else
            {
                switch (workplace.classification)
                {
                    case BuildingClass.Opressor:
                        req.opression += workplace.customValue;
                        break;
                    default:
                        req.entertainment += workplace.customValue;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Neutral-faction units and Mechanical, Caravan, Summoned, Undead or Plant units need no food.
    /// The null-conditional Faction check returns false for a missing faction, so the faction test
    /// then passes.
    /// </summary>
    public bool RequiresFood()
    {
        // All AI factions, animals, undead, plants, artificials('Mechanical') don't need food
        if (Faction?.type == FactionType.Neutral ||  HasClassification(UnitClass.Mechanical) ||
            HasClassification(UnitClass.Caravan) || HasClassification(UnitClass.Summoned) ||
            HasClassification(UnitClass.Undead) || HasClassification(UnitClass.Plant))
            return false;
        return true;
    }

    /// <summary>
    /// Enter-tile handler for attackers. It re-registers detection around the new tile, drops a
    /// target it may no longer attack, and then, by attack mode and range, searches, starts
    /// fighting or keeps chasing.
    /// </summary>
    void OnEnterNewTile(Unit me, Tile lastTile)
    {
        // units are deregistered as enterTile callbacks when dead
        if (State == State.Dead)
            return;
        // A target that has become invalid (allied, dead, sheltered) ends the fight here.
        if (enemy != null && !enemy.CanBeAttackedBy(this))
        {
            AbandonFight();
            return;
        }

        // Detection is always rebuilt around the tile just entered, since the old set is centred
        // on the previous one.
        UnregisterTiles();
        RegisterTiles();


        // Hidden units skip targeting, except player units inside their own workplace, which still
        // shoot from it.
        if (!IsHidden || (!IsAIControlled() && workplace != null && tile == workplace.tile))
        {
            // A conqueror that reaches a tile adjacent to a hostile garrison building it is
            // heading for tries to breach it. On success the destination collapses to the current
            // tile, ending the walk.
            if (HasClassification(UnitClass.Conqueror) && destTile.building != null)
            {
                if ((destTile.building.classification == BuildingClass.BuildableGarrison ||
                     destTile.building.classification == BuildingClass.None) &&
                    tile.edges != null && tile.edges.Contains(destTile) &&
                    !destTile.building.Faction.IsAllyOf(Faction) &&
                    destTile.building.TryGetComponent<Garrison>(out var garrison) &&
                    PullEnemyOutOfGarrison(destTile.building, garrison))
                {
                    destTile = tile;
                    return;
                }
            }
            // AttackMove and FollowEnemy look for targets on every tile.
            if (attackMode == AttackOrderMode.AttackMove || attackMode == AttackOrderMode.FollowEnemy)
            {
                SearchForEnemies();
            }
            else if (!attack.isRanged)
            {
                // In the default mode a melee unit engages only on arrival or when its current
                // target is valid. A static target is fought directly; a mobile one triggers a
                // fresh search.
                if (tile == destTile || (enemy != null && CheckTargetValidity()))
                {
                    if (enemy != null && !enemy.HasMovement())
                        BeginFighting();
                    else
                        SearchForEnemies();
                }
            }
            else
            {
                // Ranged, with a target. At or inside min_range the unit stops and searches.
                // Inside max_range it searches and drops its path, so it halts after this tile.
                // Example: min 1, max 6, distance 4 gives search and halt.
                if (enemy != null)
                {
                    var d = tile.DistanceTo(enemy.GetFightInitiationTile());
                    if (d <= attack.min_range)
                    {
                        AbandonMovement();
                        SearchForEnemies();
                        return;
                    }

                    if (d <= attack.max_range)
                    {
                        SearchForEnemies();
                        path = null;
                    }
                }
                else if (tile == destTile)
                {
                    SearchForEnemies();
                }
            }
        }

        // Following re-paths each tile toward the target's next tile, since the target keeps
        // moving.
        if (enemy != null && attackMode == AttackOrderMode.FollowEnemy && me.State == State.Moving)
        {
            me.MoveTo(enemy.GetFightInitiationTile(), false, "Walk");
        }

        // Player units go back to Default mode once they arrive.
        if (tile == destTile && !IsAIControlled())
        {
            attackMode = AttackOrderMode.Default;
        }
    }


    /// <summary>
    /// A ranged unit's cone depends on Direction, so a standing unit re-registers when it turns,
    /// and searches unless it is already fighting.
    /// </summary>
    void OnDirectionChange(Unit me)
    {
        if (State != State.Moving)
        {
            RegisterTiles();
            if (State != State.Fighting)
            {
                SearchForEnemies();
            }
        }
    }

    /// <summary>
    /// Being hit provokes this unit and every adjacent same-faction unit that has an attack.
    /// </summary>
    void OnDamageTaken(Unit me, Widget attacker, int damageTaken)
    {
        Aggro(me, attacker);

        // The true argument is passed to GetNeighbours; null entries are skipped.
        var n = tile.GetNeighbours(true);
        for (int i = 0; i < n.Length; i++)
        {
            if (n[i] != null && n[i].unit != null && n[i].unit.HasAttack() && n[i].unit.Faction == Faction)
            {
                Aggro(n[i].unit, attacker);
            }
        }
    }

    /// <summary>
    /// Only an idle unit, or one moving without holding its next tile, switches to chasing the
    /// attacker. Units fighting or mid-step on a held tile are left alone.
    /// </summary>
    void Aggro(Unit me, Widget attacker)
    {
        if (me.State == State.Idle || (me.State == State.Moving && me.nextTile.unit != me && me.nextTile != me.tile))
        {
            me.SetTarget(attacker);
            me.attackMode = AttackOrderMode.FollowEnemy;
        }
    }

    /// <summary>
    /// Tests whether the current enemy can still be struck from here. Melee needs adjacency, ranged
    /// needs the enemy between min_range and max_range, and a ranged unit at its workplace needs
    /// the enemy on a registered tile.
    /// </summary>
    bool CheckTargetValidity()
    {
        if (enemy == null || enemy.State == State.Dead || enemy.Faction.IsAllyOf(Faction))
            return false;

        if (!attack.isRanged)
        {
            // A conqueror facing a garrison building whose door hitpoints are gone treats it as no
            // longer a valid target. The resulting AbandonFight then goes through
            // PullEnemyOutOfGarrison.
            if (HasClassification(UnitClass.Conqueror) && enemy.tile.building == enemy)
            {
                if ((enemy.tile.building.classification == BuildingClass.BuildableGarrison ||
                     enemy.tile.building.classification == BuildingClass.None) &&
                    enemy.tile.building.TryGetComponent<Garrison>(out var garrison) && garrison.currDoorHp <= 0)
                    return false;
            }

            return enemy.IsAdjacentTo(this);
        }
        else
        {
            if (workplace != null && tile == workplace.tile)
            {
                return registeredTiles.Contains(enemy.tile);
            }
            else
            {
                var dist = tile.DistanceTo(enemy.GetFightInitiationTile());
                if (dist < attack.min_range || dist > attack.max_range)
                    return false;
                return true;
            }
        }
    }

    /// <summary>
    /// Strikes when the counters run out. Example: attackDelay 3 gives returns at 2 and 1, then a
    /// strike on the third tick. After that attackRate is set to attack.attackRate, say 10, and
    /// each later strike comes 10 ticks after the previous one.
    /// </summary>
    void Fight(int tickCount)
    {
        if (attackDelay > 0)
        {
            attackDelay--;
            if (attackDelay > 0) return;
        }
        else
        {
            if (attackRate > 0)
            {
                attackRate--;
                if (attackRate > 0) return;
            }
        }

        // Validity is checked only on the strike tick, not while the counters run.
        if (!CheckTargetValidity())
        {
            AbandonFight();
            return;
        }

        // A visible ranged unit with an adjacent enemy strikes twice as often, at half the rate,
        // with the alternate animation, and falls through to the direct damage below instead of
        // firing.
        if (attack.isRanged)
        {
            if (!IsHidden && enemy.IsAdjacentTo(this))
            {
                attackRate = attack.attackRate / 2;
                Animation = "AttackAlt";
            }
            else
            {
                attackRate = attack.attackRate;
                Animation = "Attack";
            }
        }
        else
        {
            attackRate = attack.attackRate;
            Animation = "Attack";
        }

        // Hidden shooters keep their facing, so their detection cone is not rebuilt by the
        // direction listener.
        if (!IsHidden)
            Direction = tile.DirectionTo(enemy.tile);

        // A conqueror striking a garrisoned building damages its door instead of rolling damage.
        if (enemy.tile.building != null && enemy.tile.building == enemy && HasClassification(UnitClass.Conqueror))
        {
            if (enemy.tile.building.TryGetComponent<Garrison>(out var garrison))
            {
                garrison.Damage();
                return;
            }
        }
        else
        {
            // In multiplayer the strike's outcome is left to the requestHitChance listener.
            if (World.isMultiplayer)
            {
                requestHitChance?.Invoke(this, enemy);
                return;
            }

            // A hidden or non-adjacent ranged shot becomes a projectile. Its damage is settled on
            // arrival, not here.
            if (attack.isRanged)
            {
                if (IsHidden || !enemy.IsAdjacentTo(this))
                {
                    var t = enemy.GetFightInitiationTile();
                    // A roll above the miss chance aims at the enemy's tile. Otherwise the
                    // projectile goes to a random tile within max_range.
                    if (Random.value > Constants.GetProjectileMissChance(this))
                    {
                        World.me.CreateProjectile(this, t, !enemy.HasMovement());
                    }
                    else
                    {
                        World.me.CreateProjectile(this, Misc.RandomProjectileTarget(attack.max_range, tile, t, enemy),
                            !enemy.HasMovement());
                    }
                    return;
                }
            }

            // A direct hit first adds one Demoralize buff (duration 2400) for each point of morale
            // reduction rolled, then rolls and applies damage.
            var count = enemy.CalculateMoraleReductionFrom(this);
            for (int i = 0; i < count; i++)
            {
                enemy.AddBuff("Demoralize", 2400, 0);
            }
            enemy.TakeDamageFrom(this, enemy.CalculateDamageTakenFrom(this));
        }
    }

    /// <summary>
    /// Resets the counters so the first strike comes after attack.attackDelay ticks. A ranged unit
    /// faces the enemy's next tile, a melee unit the enemy's tile.
    /// </summary>
    void BeginFighting()
    {
        State = State.Fighting;
        attackDelay = attack.attackDelay;
        // With attackRate 0, Fight's else branch does not wait once the delay has run out.
        attackRate = 0;
        if (attack.isRanged)
        {
            if (!IsHidden)
            {
                Animation = enemy.IsAdjacentTo(this) ? "AttackAlt" : "Attack";
                Direction = tile.DirectionTo(enemy.GetFightInitiationTile());
            }
            else
                Animation = "Attack";
        }
        else
        {
            Animation = "Attack";
            Direction = tile.DirectionTo(enemy.tile);
        }
    }

    /// <summary>
    /// Picks a target among the attackable units on the registered tiles and starts fighting it.
    /// Returns false when nothing is found or searching is barred: no tiles, Blinded ranged, Paused
    /// or Trap.
    /// </summary>
    bool SearchForEnemies()
    {
        if (registeredTiles == null || registeredTiles.Count == 0 || (attack.isRanged && HasModifier(ModifierType.Blinded)) || HasModifier(ModifierType.Paused) || HasClassification(UnitClass.Trap))
            return false;
        // Searching mid-step while holding nextTile is refused and logged, since detection is
        // centred on tile.
        if (tile != nextTile && nextTile.unit == this)
        {
            Debug.LogError($"{Id} {classification} is trying to search for enemies while inbetween tiles.");
            return false;
        }

        List<Unit> found = new List<Unit>();
        for (int i = 0; i < registeredTiles.Count; i++)
        {
            if (registeredTiles[i].unit?.CanBeAttackedBy(this) == true)
            {
                found.Add(registeredTiles[i].unit);
            }
        }

        if (found.Count == 0)
            return false;
        // Several candidates in multiplayer give index (Id + gameTick) % count. Example: Id 7,
        // tick 100, 3 candidates gives 107 % 3 = 2.
        int index = 0;
        if (found.Count > 1)
        {
            if (World.isMultiplayer)
                index = (Id + World.me.gameTick) % found.Count;
            else
                index = Random.Range(0, found.Count);
        }

        enemy = found[index];
        BeginFighting();
        return true;
    }

    /// <summary>
    /// Called by a registered tile when a unit enters it. The parameter shadows the enemy field,
    /// which is set only through this.enemy or SetTarget.
    /// </summary>
    void OnDetectUnit(Unit enemy, Tile t)
    {
        if (enemy == null || enemy.State == State.Dead || enemy.IsHidden ||
            !enemy.CanBeAttackedBy(this) || (IsHidden && !attack.isRanged) || HasModifier(ModifierType.Paused) ||
            HasClassification(UnitClass.Trap))
        {
            return;
        }

        // Only an idle unit, or one walking without holding its next tile, reacts. A unit at its
        // workplace fights at once, any other goes through SetTarget, which may move it into
        // range.
        if (State == State.Idle || (State == State.Moving && tile != nextTile && nextTile.unit != this))
        {
            if (workplace != null && tile == workplace.tile)
            {
                this.enemy = enemy;
                BeginFighting();
            }
            else
            {
                SetTarget(enemy);
            }
        }
    }

    /// <summary>
    /// Rebuilds the detection set. An AI unit on a building tile registers nothing. A ranged unit
    /// gets its range area only when carriedWare is 0 or ammo is left, and any unit with min_range
    /// at most 1 also gets the adjacent tiles.
    /// </summary>
    void RegisterTiles()
    {
        UnregisterTiles();

        if (tile.building != null && IsAIControlled())
            return;
        if (attack.isRanged)
        {
            if (carriedWare == 0 || ammo > 0)
            {
                // A hidden shooter in its workplace watches a circle around its shooting position.
                // Tiles bordering the workplace's tile are left out, except the workplace's
                // outside tile.
                if (workplace != null && tile == workplace.tile)
                {
                    if (IsHidden)
                    {
                        // A null shooting position reaches IterateCircle unchanged when the
                        // workplace has no Garrison.
                        var towerTile = workplace.GetComponent<Garrison>()?.GetShootingPositionOf(this);
                        World.me.IterateCircle(towerTile, attack.max_range, t =>
                        {
                            if (t == workplace.outsideTile)
                                registeredTiles.Add(t);
                            else
                            {
                                // Because we do not want units to target tiles beyond the tower's outside tile
                                if (!workplace.tile.edges.Contains(t))
                                    registeredTiles.Add(t);
                            }
                        }, true);
                    }

                    // nothing to do if this is a visible unit inside the tower
                }
                else if (speed == 0)
                    World.me.IterateCircle(tile, attack.max_range, t => { registeredTiles.Add(t); }, true);
                else
                    World.me.IterateCone(tile, attack.min_range, attack.max_range, Direction,
                        t => { registeredTiles.Add(t); });
            }
        }

        // The adjacent tiles are added after any ranged area, so the same tile can appear twice
        // when the two overlap.
        if (attack.min_range <= 1 && tile.edges != null)
        {
            for (int i = 0; i < tile.edges.Count; i++)
            {
                registeredTiles.Add(tile.edges[i]);
            }
        }

        // Every collected tile reports entering units to OnDetectUnit until UnregisterTiles runs.
        for (int i = 0; i < registeredTiles.Count; i++)
        {
            registeredTiles[i].cbOnUnitEnter += OnDetectUnit;
        }
    }

    /// <summary>
    /// Unsubscribes from every registered tile before clearing. It must run before each rebuild,
    /// and on death, so that old tiles stop calling OnDetectUnit.
    /// </summary>
    void UnregisterTiles()
    {
        for (int i = 0; i < registeredTiles.Count; i++)
        {
            registeredTiles[i].cbOnUnitEnter -= OnDetectUnit;
        }

        registeredTiles.Clear();
    }

    public bool TryGetTarget(out Widget enemy)
    {
        if (this.enemy != null)
        {
            enemy = this.enemy;
            return true;
        }
        else
        {
            enemy = null;
            return false;
        }
    }

    public bool HasEnemy()
    {
        return enemy != null;
    }

    /// <summary>
    /// A living player unit that is not channelling protests for 100 ticks, and Tick counts the
    /// timer down.
    /// </summary>
    public override void Cower()
    {
        if (State != State.Dead && State != State.Channel && !IsAIControlled())
        {
            State = State.Protesting;
            Animation = "Cower";
            timer = (short) 100;
        }
    }

    /// <summary>
    /// Decides whether who may attack this unit. Attacker and target must be alive and the
    /// attacker's allowed targets must include units. A unit sheltered on its workplace tile is
    /// open only to a melee conqueror or to a conqueror adjacent to it.
    /// </summary>
    public override bool CanBeAttackedBy(Unit who)
    {
        if (who == null || State == State.Dead || who.State == State.Dead)
            return false;
        if ((who.attack.allowedTargets & CanAttack.Unit) != CanAttack.Unit)
            return false;
        if ((who.HasClassification(UnitClass.Conqueror) && (!who.attack.isRanged || who.IsAdjacentTo(this))) ||
            (workplace == null || tile != workplace.tile))
        {
            // AI attackers spare Militia and Stealer units and factions they are not at war with.
            // The reverse rule protects AI units from Militia, Stealer and non-warring attackers.
            if ((who.HasClassification(UnitClass.AIControlled) &&
                 (HasClassification(UnitClass.Militia) || HasClassification(UnitClass.Stealer) ||
                  !Faction.IsAtWarWith(who.Faction))) ||
                (HasClassification(UnitClass.AIControlled) &&
                 (who.HasClassification(UnitClass.Militia) || who.HasClassification(UnitClass.Stealer) ||
                  !who.Faction.IsAtWarWith(Faction)))
            )
                return false;
            // Hysteria lets an attacker strike even allies.
            if (who.HasModifier(ModifierType.Hysteria))
                return true;

            return !Faction.IsAllyOf(who.Faction);
        }

        return false;
    }

    /// <summary>
    /// Ranged attacks and pursuits aim at nextTile, where a walking unit is about to be.
    /// </summary>
    public override Tile GetFightInitiationTile()
    {
        return nextTile;
    }

    /// <summary>
    /// True when this unit's tile is among the edges of u's next tile.
    /// </summary>
    public override bool IsAdjacentTo(Unit u)
    {
        return u.nextTile.edges != null && u.nextTile.edges.Contains(tile);
    }


    /// <summary>
    /// Multiplier from the defender's and attacker's facings, with Direction values 0 to 7. Static
    /// units and units in their workplace get 1. For melee, the same facing gives 4, a difference
    /// of 1 or 7 gives 3, 2 or 6 gives 1.67, 3 or 5 gives 1.33, and 4 falls through to 1. Example:
    /// defender 0, attacker 7 gives -7, so 3.
    /// </summary>
    float DirectionModifier(Direction defenderDir, Direction attackerDir, bool isRanged)
    {
        if (speed == 0 || (workplace != null && tile == workplace.tile))
            return 1;
        if (!isRanged)
        {
            if (defenderDir == attackerDir)
                return 4;
            switch (((int) defenderDir - (int) attackerDir))
            {
                case 1:
                case 7:
                case -1:
                case -7:
                    return 3;
                case 2:
                case 6:
                case -2:
                case -6:
                    return 1.67f;
                case 3:
                case 5:
                case -3:
                case -5:
                    return 1.33f;
            }
        }
        else
        {
            // Ranged facing matters only for a defender that is moving and no longer holds its
            // tile. Odd differences give 0.85 and differences of 2 or 6 give 0.5.
            if (State == State.Moving && tile.unit != this)
            {
                if (defenderDir == attackerDir)
                    return 1;
                switch (((int) defenderDir - (int) attackerDir))
                {
                    case 1:
                    case 7:
                    case -1:
                    case -7:
                    case 3:
                    case 5:
                    case -3:
                    case -5:
                        return 0.85f;
                    case 2:
                    case 6:
                    case -2:
                    case -6:
                        return 0.5f;
                }
            }
        }

        return 1;
    }

    /// <summary>
    /// Expected damage before rounding. Physical attack divided by armor, times the multiplier,
    /// plus magic divided by magic armor, all divided by 100, or by 200 at the workplace. Example:
    /// normal 300, armor 2, no modifiers, magic 0 gives 150, then 1.5, or 0.75 in a tower.
    /// </summary>
    public float CalculateDice(Attack attack, bool projectile, int physMod, int magMod, bool ignoreArmor,
        float physMultiplier = 1)
    {
        // Division binds first, so the divider is armor plus modifier/100, floored at 0.1.
        // Example: armor 2 with a +50 modifier gives 2.5.
        float divider = ignoreArmor
            ? 1
            : Mathf.Max(
                attack.isRanged && projectile
                    ? this.armor.ranged + GetModifierValue(ModifierType.RangedArmor) / 100f
                    : this.armor.melee + GetModifierValue(ModifierType.MeleeArmor) / 100f, .1f);
        // Projectiles use the ranged value, direct hits the normal value. The attack's pike value
        // is added when the defender, this unit, is Mounted.
        float dmg = ((projectile ? attack.ranged : attack.normal) + (HasClassification(UnitClass.Mounted) ? attack.pike : 0) + physMod) / divider;

        dmg *= physMultiplier;

        // MagicImmunity removes the magic term completely.
        if (!HasModifier(ModifierType.MagicImmunity))
        {
            divider = Mathf.Max(this.armor.magic + GetModifierValue(ModifierType.MagicArmor) / 100f, .1f);
            dmg += (attack.magic + magMod) / divider;
        }

        if (workplace != null && tile == workplace.tile)
        {
            dmg /= 200;
        }
        else
        {
            dmg /= 100;
        }

        return dmg;
    }

    /// <summary>
    /// Half and double cancel each other out, so each alone gives 0.5 or 2 and both or neither give
    /// 1.
    /// </summary>
    float physMultiplier()
    {
        bool hph = HasModifier(ModifierType.HalfPhysicalAttack);
        bool dph = HasModifier(ModifierType.DoublePhysicalAttack);
        if (hph && !dph)
            return 0.5f;
        if (!hph && dph)
            return 2;

        return 1;
    }

    /// <summary>
    /// Direct hit: the source's own modifiers and facing feed the dice, rounded by DamageFromDice.
    /// </summary>
    public override byte CalculateDamageTakenFrom(Unit source)
    {
        return DamageFromDice(CalculateDice(source.attack, false,
            source.GetModifierValue(ModifierType.PhysicalAttack),
            source.GetModifierValue(ModifierType.MagicAttack),
            source.HasModifier(ModifierType.IgnoreArmor),
            source.physMultiplier()) * DirectionModifier(Direction, source.Direction, false));
    }

    public override byte CalculateDamageTakenFrom(Projectile projectile)
    {
        return DamageFromDice(CalculateDice(projectile.attack, true,
            projectile.shooter.GetModifierValue(ModifierType.PhysicalAttack),
            projectile.shooter.GetModifierValue(ModifierType.MagicAttack),
            projectile.shooter.HasModifier(ModifierType.IgnoreArmor),
            projectile.shooter.physMultiplier()) * DirectionModifier(Direction, projectile.direction, true));
    }

    /// <summary>
    /// Raw damage divided by 100 and by an armor divider floored at 0.1. Example: 250 with divider
    /// 1 gives 2.5, so 2 or 3.
    /// </summary>
    public byte CalculateDamageTakenFrom(int damage, bool magical = true)
    {
        float divider = 1;
        if (magical)
        {
            divider = Mathf.Max(this.armor.magic + GetModifierValue(ModifierType.MagicArmor) / 100f, .1f);
        }
        else
        {
            divider = Mathf.Max(this.armor.magic + GetModifierValue(ModifierType.RangedArmor) / 100f, .1f);
        }

        return DamageFromDice(damage / 100f / divider);
    }

    /// <summary>
    /// Probabilistic rounding. Example: 2.3 floors to 2, and a roll of at most 0.3 adds 1, so 3
    /// comes up about 30% of the time.
    /// </summary>
    byte DamageFromDice(float dice)
    {
        var result = (byte) Mathf.FloorToInt(dice);
        if (Random.value <= (dice - result))
            result++;
        return result;
    }

    /// <summary>
    /// Morale points to strip: attack morale plus modifier, divided by morale armor, scaled by
    /// facing, then divided by 100 (200 at the workplace). Example: morale 200, armor morale 2,
    /// facing 1 gives 1.
    /// </summary>
    public byte CalculateMoraleReductionFrom(Attack attack, Direction dir, int mod)
    {
        // Zero morale armor makes the unit immune instead of dividing by zero.
        if (this.armor.morale == 0)
            return 0;
        var dice = (attack.morale + mod) / (this.armor.morale + GetModifierValue(ModifierType.MoraleArmor) / 100f) *
                   DirectionModifier(Direction, dir, attack.isRanged);
        if (workplace != null && tile == workplace.tile)
        {
            dice /= 200;
        }
        else
        {
            dice /= 100;
        }

        return DamageFromDice(dice);
    }

    public override byte CalculateMoraleReductionFrom(Unit source)
    {
        return CalculateMoraleReductionFrom(source.attack, source.Direction, source.GetModifierValue(ModifierType.MoraleAttack));
    }

    public override byte CalculateMoraleReductionFrom(Projectile projectile)
    {
        return CalculateMoraleReductionFrom(projectile.attack, projectile.direction,
            projectile.shooter.GetModifierValue(ModifierType.MoraleAttack));
    }

    /// <summary>
    /// Only units with negative satisfaction can cower. Example: satisfaction -2, morale armor 4,
    /// facing 1 gives 12 / 4 = 3, divided by 100 is 0.03, a 3% chance.
    /// </summary>
    public bool CalculateCowerChanceFrom(Attack attack, Direction dir, int mod)
    {
        if (this.armor.morale == 0 || satisfaction >= 0)
            return false;
        float dice = (10.0f - satisfaction) /
                     (this.armor.morale + GetModifierValue(ModifierType.MoraleArmor) / 100f) *
                     DirectionModifier(Direction, dir, attack.isRanged);
        if (workplace != null && tile == workplace.tile)
        {
            dice /= 200;
        }
        else
        {
            dice /= 100;
        }

        return Random.value <= dice;
    }

    public override bool CalculateCowerChanceFrom(Projectile projectile)
    {
        return CalculateCowerChanceFrom(projectile.attack, projectile.direction,
            projectile.shooter.GetModifierValue(ModifierType.MoraleAttack));
    }

    /// <summary>
    /// After the shared damage path, a kill is credited through the source's kill event. A survivor
    /// catches Mild_Disease when the source carries Disease and this unit does not.
    /// </summary>
    public override void TakeDamageFrom(Unit source, byte damageTaken)
    {
        TakeDamageFrom((Widget)source, damageTaken);

        if (Hitpoints <= 0)
        {
            source.cbOnKillUnit?.Invoke(source, this);
        }
        else
        {
            if (source.HasModifier(ModifierType.Disease) && !HasModifier(ModifierType.Disease))
            {
                AddBuff("Mild_Disease", 4800, 60);
            }

        }
    }

    public override void TakeDamageFrom(Projectile source, byte damageTaken)
    {
        TakeDamageFrom((Widget)source.shooter, damageTaken);
    }

    /// <summary>
    /// Shared damage path. A dead target is ignored. RemoveOnHit buffs always drop. A Poisonous
    /// source adds Poison, otherwise a Bleedous one adds Bleeding, and listeners hear of the hit
    /// even at 0 damage.
    /// </summary>
    void TakeDamageFrom(Widget source, byte damageTaken)
    {
        if (State == State.Dead)
            return;
        if (damageTaken > 0)
        {
            var newHP = Hitpoints - damageTaken;
            // A unit of type "Loot" that would die changes hands instead: it joins the source's
            // faction at full health.
            if (Type == "Loot" && newHP <= 0)
            {
                Faction = source.Faction;
                Hitpoints = MaxHitpoints;
            }
            else
            {
                Hitpoints = newHP;
            }
        }

        RemoveBuffsWithModifier(ModifierType.RemoveOnHit);
        if (source.HasModifier(ModifierType.Poisonous))
        {
            AddBuff("Poison", 1200, 30);
        }
        else if (source.HasModifier(ModifierType.Bleedous))
        {
            AddBuff("Bleeding", 1200, 30);
        }

        cbOnUnitTakenDamage?.Invoke(this, source, damageTaken);
    }

    public void AbandonAction()
    {
        for (int i = 0; i < components.Count; i++)
        {
            components[i].AbandonAction(this);
        }
    }

    /// <summary>
    /// Asks the faction for housing through a request answered synchronously, and moves into the
    /// offered habitat if there is one.
    /// </summary>
    void LookForHome()
    {
        HomeRequest req = new HomeRequest(this);
        Faction.messenger.SendRequestHome(req);
        if (req.potentialHabitat != null)
        {
            home = req.potentialHabitat;
            home.AddInhabitant(this);
        }
    }

    /// <summary>
    /// Eating at the shops reachable from home. baseSatisfaction restarts at 0 and each food or
    /// drink adds the shop's meal satisfaction. A shop can supply up to two food items and one
    /// drink.
    /// </summary>
    void LookForMeal()
    {
        if (home != null && home.TryGetComponent<Housing>(out var housing))
        {
            // The reset means the meals alone set base satisfaction until the next meal.
            baseSatisfaction = 0;
            housing.IterateShops(shop =>
            {
                bool found = false;
                if (shop.TryGetFood(out Ware w, false))
                {
                    baseSatisfaction += shop.GetMealSatisfaction();
                    hunger += Constants.foodHungerValues[w];

                    found = true;

                    if (shop.TryGetFood(out w, false))
                    {
                        hunger += Constants.foodHungerValues[w];
                    }

                    // A shop with a positive customValue gives its eater Severe_Disease.
                    if (shop.customValue > 0)
                    {
                        AddBuff("Severe_Disease", 4800, 60);
                    }

                    // Even if this meal is spoiled we should stop the rumbling stomach
                    RemoveBuff("Starving");
                }

                if (shop.TryGetDrink(out w, false))
                {
                    baseSatisfaction += shop.GetMealSatisfaction();

                    hunger += Constants.foodHungerValues[w];
                    RemoveBuff("Starving");
                }

                // The cap of 936000 applies only after food, not after a drink alone.
                if (found)
                {
                    var maxHunger = 936000;
                    if (hunger > maxHunger)
                        hunger = maxHunger;
                }
            });
        }
    }

    /// <summary>
    /// Decides what to do after an interruption. An AI unit standing with an enemy re-searches or
    /// re-targets it. Otherwise the unit resumes walking, returns to its workplace, leaves the
    /// building it hides in, or idles.
    /// </summary>
    public void ReturnToDefaultState()
    {
        if (enemy != null && tile == nextTile && IsAIControlled())
        {
            var tempEnemy = enemy;
            // When no enemy is in detection range, the old enemy is pursued again through
            // SetTarget if it still lives.
            if (!SearchForEnemies())
            {
                this.enemy = null;
                if (tempEnemy.State != State.Dead)
                {
                    SetTarget(tempEnemy);
                }
            }
        }
        else
        {
            // Walking resumes toward an unreached destination unless it is a building tile and the
            // unit is a player unit.
            if (tile != destTile && (destTile.building == null || IsAIControlled()))
            {
                State = State.Moving;
                Animation = "Walk";
            }
            else if (workplace != null)
            {
                // Road-keeping pathing is used when the workplace's quit delivery tile lies on a
                // road network.
                MoveTo(workplace.GetDeliveryTile(this), workplace.GetQuitDeliveryTile(this).roadNetwork != null, "Walk");
            }
            else if (IsHidden && tile.building != null)
            {
                MoveTo(tile.building.GetQuitDeliveryTile(this), false, "Walk");
            }
            else if (tile == nextTile)
            {
                State = State.Idle;
                Animation = "";
            }
        }
    }

    /// <summary>
    /// Sets a target to attack. If not within range, it moves to within range
    /// </summary>
    /// <param name="enemy"></param>
    /// <returns>true if this unit actually should attack the target. false otherwise</returns>
    public bool SetTarget(Widget enemy, bool followEnemy = false)
    {
        // Blinded ranged units cannot take targets.
        if (enemy == null || !enemy.CanBeAttackedBy(this) || (attack.isRanged && HasModifier(ModifierType.Blinded)))
            return false;
        this.enemy = enemy;

        if (attack.isRanged)
        {
            var d = tile.DistanceTo(enemy.GetFightInitiationTile());
            // At or inside min_range the target is rejected and cleared, and the method returns
            // false.
            if (d <= attack.min_range)
            {
                this.enemy = null;
                return false;
            }

            // In range while walking, the unit stops after the current step, and OnEnterNewTile or
            // a later search opens fire.
            if (d <= attack.max_range)
            {
                if (State != State.Moving)
                {
                    if (!enemy.HasMovement())
                        BeginFighting();
                    else
                    {
                        Direction = tile.DirectionTo(enemy.GetFightInitiationTile());
                        SearchForEnemies();
                    }
                }
                else
                    AbandonMovement();
            }
            else
            {
                // ClosestToDest skips CanMoveTo's reachability test, so the unit approaches as
                // near as it can get.
                MoveTo(enemy.GetFightInitiationTile(), PathingMode.ClosestToDest, "Walk");
            }
        }
        else
        {
            // An adjacent melee target is fought through a search when the unit stands or holds
            // its tile. A unit still stepping stops first.
            if (enemy.IsAdjacentTo(this))
            {
                if (State == State.Idle || (State == State.Moving && tile.unit == this))
                    SearchForEnemies();
                else if (State == State.Moving)
                    AbandonMovement();
            }
            else
            {
                MoveTo(enemy.GetFightInitiationTile(), PathingMode.ClosestToDest, "Walk");
            }
        }

        return true;
    }


    // Ordered is used when sent directly from a user command rather than when
    // a "fight request" from for example a tick trap
    public void AbandonFight(bool ordered = false)
    {
        // Clears or replaces the current target. Ordered or dead units drop it outright. Garrison
        // workers look for another target or hide again, conquerors breach garrisons, followers
        // chase, and other units stop or resume their walk.
        if (enemy != null)
        {
            if (State == State.Dead || ordered)
            {
                enemy = null;
                return;
            }

            // A unit in its own workplace looks for another target. Failing that it hides, and a
            // ranged unit re-registers from its hidden shooting position and tries once more
            // before idling and letting the garrison regenerate.
            if (workplace != null && tile.building == workplace)
            {
                enemy = null;
                if (!SearchForEnemies())
                {
                    IsHidden = true;
                    if (attack.isRanged)
                    {
                        UnregisterTiles();
                        RegisterTiles();
                        if (SearchForEnemies())
                        {
                            return;
                        }
                    }

                    State = State.Idle;
                    Animation = "";
                    workplace?.GetComponent<Garrison>()?.Regenerate();
                }
                else if (!enemy.IsAdjacentTo(this))
                    Animation = "Attack";
            }
            else if (enemy.tile.building != null && !enemy.tile.building.Faction.IsAllyOf(Faction) &&
                     enemy.tile.building.TryGetComponent(out Garrison comp) &&
                     PullEnemyOutOfGarrison(enemy.tile.building, comp))
            {
                // Reached when the target stands in a hostile building with a Garrison and
                // PullEnemyOutOfGarrison handled it.
                return;
            }
            else if (!ordered && attackMode == AttackOrderMode.FollowEnemy && enemy.CanBeAttackedBy(this))
            {
                // FollowEnemy keeps chasing while the old target is still attackable.
                MoveTo(enemy.GetFightInitiationTile());
            }
            else
            {
                enemy = null;
                // A unit mid-step finishes the step and searches only once it stands on one tile.
                // A standing unit that finds nothing walks on, or idles and fixes its destination
                // to where it stands.
                if (State == State.Moving || (tile != nextTile && nextTile.unit == this))
                {
                    AbandonMovement();
                    if (tile == nextTile)
                        SearchForEnemies();
                }
                else if (!SearchForEnemies())
                {
                    if (tile != destTile)
                    {
                        State = State.Moving;
                        Animation = "Walk";
                    }
                    else
                    {
                        State = State.Idle;
                        Animation = "";
                        destTile = tile;
                    }
                }
            }
        }
        else if (State == State.Fighting)
        {
            // No enemy but still Fighting: ReturnToDefaultState picks the next behaviour.
            ReturnToDefaultState();
        }
    }

    /// <summary>
    /// Leaves home. A living unit standing inside its home is placed on the home's outside tile.
    /// </summary>
    public void AbandonHome()
    {
        if (home != null)
        {
            home.RemoveInhabitant(this);
            if (State != State.Dead && tile == home.tile && tile == nextTile)
            {
                SetPosition(home.outsideTile);
            }

            home = null;
            if (State == State.Idle)
                Animation = "";
        }
    }

    /// <summary>
    /// Quits the workplace and, for a living unit, repositions it and turns it into its
    /// civilization's Carrier. Conquerors keep their garrison post and return before anything
    /// changes.
    /// </summary>
    public void AbandonWorkplace()
    {
        if (workplace != null)
        {
            if (HasClassification(UnitClass.Conqueror))
                return;

            // Components drop their current tasks before the building forgets the worker.
            for (int i = 0; i < components.Count; i++)
            {
                components[i].AbandonAction(this);
            }

            // workplace is cleared before RemoveInhabitant, so callbacks reached from there
            // already see the unit without a workplace.
            var abandoning = workplace;
            workplace = null;
            abandoning.Animation = "";
            abandoning.RemoveInhabitant(this);
            if (State != State.Dead)
            {
                // A unit inside the building walks out to the quit delivery tile.
                if (tile == abandoning.tile && tile.building == abandoning)
                {
                    // Beggars and carriers can interact with buildings
                    MoveTo(abandoning.GetQuitDeliveryTile(this), false, "Walk");
                }
                else if (tile == abandoning.tile && nextTile == tile)
                {
                    // Standing on the building's tile while another unit holds it, the worker is
                    // placed on the first free collision tile of the building, facing E for
                    // rotated buildings and SW otherwise.
                    if (tile.unit != null)
                    {
                        bool found = false;
                        for (int i = 0; i < abandoning.collision.Length; i++)
                        {
                            if (abandoning.collision[i].unit == null)
                            {
                                SetPosition(abandoning.collision[i], true);
                                Direction = abandoning.rotated ? Direction.E : Direction.SW;
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            // no room to transition so we will just die here.
                            Remove();
                        }
                    }
                    else
                    {
                        SetPosition(tile, true);
                        Direction = abandoning.rotated ? Direction.E : Direction.SW;
                    }
                }
                else if (destTile == abandoning.tile)
                {
                    // we are moving and about to move onto the workplace. Teleport to next tile before it does
                    if (nextTile == abandoning.tile)
                    {
                        // this might not be true so we should definitely not interupt this movement
                        nextTile.unit = this;
                    }

                    AbandonMovement();
                }


                // A unit that neither walks nor protests is set idle before the transform.
                if (State != State.Moving && State != State.Protesting)
                {
                    Animation = "";
                    State = State.Idle;
                }

                // Runs only for living units. Dead ones keep their kind.
                Transform(Faction.civilization + "_Carrier");
            }
        }
    }

    /// <summary>
    /// Conqueror assault on a garrison, returning false only for non-conquerors. An intact door is
    /// attacked first. Then a defender, revealed if hidden, is made to fight back. With no defender
    /// left the tower changes faction and the conqueror garrisons it.
    /// </summary>
    public bool PullEnemyOutOfGarrison(Building tower, Garrison comp)
    {
        if (!HasClassification(UnitClass.Conqueror))
            return false;

        if (comp.currDoorHp > 0)
        {
            this.enemy = tower;
            BeginFighting();
            return true;
        }

        if (!tower.Faction.IsAllyOf(Faction) && comp.TryGetDefender(out Unit defender))
        {
            if (defender.IsHidden)
            {
                // The revealed defender re-occupies its tile, targets this conqueror, starts
                // fighting and registers detection tiles from its visible position.
                defender.IsHidden = false;
                defender.tile.unit = defender;
                defender.enemy = this;
                defender.cbSendGraphicsMessage?.Invoke(defender, null, 0);
                defender.BeginFighting();
                defender.RegisterTiles();
            }
            this.enemy = defender;
            BeginFighting();
            return true;
        }

        tower.Faction = Faction;
        if (HasClassification(UnitClass.Ranged))
            comp.RegisterRanged(this, false);
        else
            comp.RegisterMelee(this, false);
        return true;
    }

    /// <summary>
    /// Buff.Update returns false when the buff ends. The index advances only when a buff is kept,
    /// because removal shifts the list, and Contains prevents removing a buff twice.
    /// </summary>
    void UpdateBuffs()
    {
        if (buffs.Count > 0)
        {
            for (int i = 0; i < buffs.Count;)
            {
                var buff = buffs[i];

                if (!buff.Update(this))
                {
                    if (buffs.Contains(buff))
                    {
                        RemoveBuff(buff);
                        cbOnUnitStatusChange?.Invoke(this);
                    }
                }
                else
                {
                    i++;
                }
                
            }
        }
    }

    /// <summary>
    /// Dead units take no buffs. The prototype named is wrapped in a new Buff with the given
    /// duration and interval, and listeners get a buff-added event.
    /// </summary>
    public override void AddBuff(string name, ushort duration, ushort interval = 0)
    {
        if (State == State.Dead)
            return;
        var b = new Buff(Prototypes.buffs[name], duration, interval);
        AddBuff(b);
        cbOnUnitBuffsChange?.Invoke(this, b, true);
    }

    /// <summary>
    /// Applies a buff's stat effects. ExtraHitpoints shifts max hitpoints, floored at 1; otherwise
    /// DoubleHitpoints doubles them. MovementSpeed adds to speed and Fever zeroes base
    /// satisfaction. The Hysteria and Blinded effects below apply only to units that have an
    /// attack.
    /// </summary>
    void AddBuff(Buff buff)
    {
        buffs.Add(buff);
        int mod = buff.GetModifierValue(ModifierType.ExtraHitpoints);
        if (mod != 0)
        {
            MaxHitpoints = Mathf.Max(MaxHitpoints + mod, 1);
        }
        else if (buff.HasModifier(ModifierType.DoubleHitpoints))
        {
            MaxHitpoints *= 2;
        }

        speed += (short) buff.GetModifierValue(ModifierType.MovementSpeed);
        if (buff.HasModifier(ModifierType.Fever))
        {
            baseSatisfaction = 0;
        }

        if (HasAttack())
        {
            // A unit that becomes hysterical drops its fight and re-runs enter-tile handling, so
            // it picks targets again now that alliance no longer protects them.
            if (buff.HasModifier(ModifierType.Hysteria))
            {
                if (tile == nextTile || nextTile.unit != this)
                {
                    AbandonFight();
                    cbOnEnterTile?.Invoke(this, tile);
                }
            }
            // Blindness ends a ranged fight, and SetTarget and SearchForEnemies refuse to start a
            // new one while it lasts.
            if (buff.HasModifier(ModifierType.Blinded))
            {
                if (attack.isRanged)
                {
                    AbandonFight();
                }
            }
        }
    }

    /// <summary>
    /// Reverses AddBuff's stat effects for living units, clamping hitpoints down to the new
    /// maximum. Losing Paused restores the animation and re-arms detection.
    /// </summary>
    public void RemoveBuff(Buff buff)
    {
        buffs.Remove(buff);
        if (State != State.Dead)
        {
            speed -= (short) buff.GetModifierValue(ModifierType.MovementSpeed);
            int mod = buff.GetModifierValue(ModifierType.ExtraHitpoints);
            if (mod != 0)
            {
                MaxHitpoints -= mod;
            }
            else if (buff.HasModifier(ModifierType.DoubleHitpoints))
            {
                MaxHitpoints /= 2;
            }
            if (Hitpoints > MaxHitpoints) Hitpoints = MaxHitpoints;
        }

        // Paused units register no detection of their own, so it is rebuilt here and a search
        // follows.
        if (buff.HasModifier(ModifierType.Paused))
        {
            Animation = "";
            if (HasAttack())
            {
                RegisterTiles();
                SearchForEnemies();
            }
        }

        cbOnUnitBuffsChange?.Invoke(this, buff, false);
    }

    public void RemoveBuff(string name)
    {
        for (int i = 0; i < buffs.Count; i++)
        {
            if (buffs[i].name == name)
            {
                RemoveBuff(buffs[i]);
            }
        }
    }

    /// <summary>
    /// The index advances only when the buff stays, since RemoveBuff shifts the list down.
    /// </summary>
    public void RemoveBuffsWithModifier(ModifierType modType)
    {
        for (int i = 0; i < buffs.Count; )
        {
            if (buffs[i].HasModifier(modType))
                RemoveBuff(buffs[i]);
            else
                i++;
        }
    }

    /// <summary>
    /// Same shifting loop as above, matching by Buff.Matches(positive).
    /// </summary>
    public void RemoveBuffs(bool positive)
    {
        for (int i = 0; i < buffs.Count; )
        {
            if (buffs[i].Matches(positive))
                RemoveBuff(buffs[i]);
            else
                i++;
        }
    }

    public bool HasBuff(string name)
    {
        for (int i = 0; i < buffs.Count; i++)
        {
            if (buffs[i].name == name)
                return true;
        }

        return false;
    }

    public void IterateBuffs(Action<Buff> iterator)
    {
        for (int i = 0; i < buffs.Count; i++)
        {
            iterator(buffs[i]);
        }
    }

    /// <summary>
    /// Abilities count for every modifier except Disease, which only a buff can grant. So a unit
    /// with a Disease ability still reports false, and TakeDamageFrom never spreads disease from
    /// it.
    /// </summary>
    public override bool HasModifier(ModifierType modifier)
    {
        if (modifier != ModifierType.Disease)
        {
            for (int i = 0; i < abilities.Length; i++)
            {
                if (abilities[i] == modifier)
                    return true;
            }
        }

        if (buffs == null || buffs.Count == 0)
            return false;
        for (int i = 0; i < buffs.Count; i++)
        {
            if (buffs[i].HasModifier(modifier))
                return true;
        }

        return false;
    }


    /// <summary>
    /// Each matching ability adds 1 and each buff adds its own value. Example: two Satisfaction
    /// abilities plus a buff worth 3 give 5.
    /// </summary>
    public int GetModifierValue(ModifierType modifier)
    {
        int val = 0;
        for (int i = 0; i < abilities.Length; i++)
        {
            if (abilities[i] == modifier)
                val++;
        }
        if (buffs != null)
        {
            for (int i = 0; i < buffs.Count; i++)
            {
                val += buffs[i].GetModifierValue(modifier);
            }
        }

        return val;
    }


    public string GetBuffWithModifier(ModifierType modifier)
    {
        if (buffs.Count == 0)
            return null;
        for (int i = 0; i < buffs.Count; i++)
        {
            if (buffs[i].HasModifier(modifier))
                return buffs[i].name;
        }

        return null;
    }

    /// <summary>
    /// Teleports to a tile. It refuses impassable targets, except the current tile, and occupied
    /// ones in edit mode. Any path and step progress are dropped, and an occupant of the target is
    /// asked to move aside.
    /// </summary>
    public bool SetPosition(Tile to, bool abandoning = false)
    {
        if (to != tile && to.MovementCost == 0)
            return false;
        if (to.unit != null && World.isEditMode)
            return false;
        // An abandoning unit that is Working keeps its state; every other call resets the unit to
        // Idle.
        if (!abandoning || State != State.Working)
        {
            State = State.Idle;
            Animation = "";
        }

        moveStep = 0;
        path = null;
        var previousTile = tile;
        // When to is the current tile, tile.unit stays as it is.
        if (to != tile)
        {
            tile.unit = null;
            tile = nextTile = destTile = to;
        }

        // Enter-tile listeners run before IsHidden is recomputed, so they still see the previous
        // hidden flag.
        cbOnEnterTile?.Invoke(this, previousTile);
        IsHidden = tile.building?.complete == true && !tile.building.IsCollisionWalkable(tile);
        if (!abandoning && !World.isEditMode)
        {
            for (int i = 0; i < components.Count; i++)
            {
                components[i].AbandonAction(this);
            }
        }

        // The unit claims the tile only when it is free and needs registration; otherwise it stays
        // idle and nudges the occupant.
        if (to.unit == null)
        {
            if (to.RequiresUnitRegistration())
            {
                to.unit = this;
                tile.TriggerUnitEnter(this, previousTile);
            }
        }
        else
        {
            State = State.Idle;
            MoveAside(to.unit, to.unit.nextTile);
        }


        return true;
    }

    /// <summary>
    /// Stops walking. A standing unit fixes both next and destination to its tile. A unit mid-step
    /// holding only the tile ahead finishes that step. Any other moving unit stops where it stands,
    /// fighting if a search finds a target.
    /// </summary>
    public void AbandonMovement()
    {
        if (State != State.Moving)
        {
            destTile = this.tile;
            nextTile = this.tile;
        }
        else if (tile != nextTile && tile.unit != this && nextTile.unit == this)
        {
            destTile = nextTile;
        }
        else
        {
            destTile = tile;
            nextTile = tile;
            if (!HasAttack() || !SearchForEnemies())
            {
                State = State.Idle;
                Animation = "";
            }
        }

        cbOnOrdered?.Invoke(this);
        path = null;
    }

    /// <summary>
    /// Checks whether destination is a legal goal, recovering first from an unwalkable next tile.
    /// AI units ignore building restrictions. Player units may not target non-walkable building
    /// tiles unless the building is their workplace, is hostile to a conqueror, is a storehouse for
    /// a caravan, or is a fleshworks for a corpse cart.
    /// </summary>
    public bool CanMoveTo(Tile destination)
    {
        if (nextTile.edges == null)
        {
            Debug.LogError($"{Id} is stuck in an unwalkable tile({nextTile.X}, {nextTile.Y})");
            EditorController.me?.DrawDebugTile(nextTile, colorId);
            
            // A stuck unit is moved to a free walkable mega-neighbour, if any, and drops its
            // tasks.
            var n = tile.GetMegaNeighbours();
            for (int i = 0; i < n.Length; i++)
            {
                // A stuck unit jumps to the first free walkable mega-neighbour found.
                if (n[i] != null && n[i].edges != null && n[i].edges.Count > 0 && n[i].unit == null)
                {
                    SetPosition(n[i]);
                    break;
                }
            }
            
            for (int i = 0; i < components.Count; i++)
            {
                components[i].AbandonAction(this);
            }

            return false;
        }

        if (destination == null)
            return false;
        if (nextTile == destination)
            return true;
        if (destination == nextTile)
            return true;
        // The same destination with a path already in hand returns false, so MoveTo does not
        // request a route again.
        if (destTile == destination && path != null)
            return false;
        // The classification thresholds rely on the BuildingClass ordering. Caravans may enter
        // classes up to Storehouse and corpse carts classes up to Fleshworks.
        if (destination.MovementCost <= 0 || (destination.building != null &&
                                              !destination.building.IsCollisionWalkable(destination) &&
                                              !IsAIControlled() &&
                                              destination.building != workplace &&
                                              (!HasClassification(UnitClass.Conqueror) ||
                                               destination.building.Faction.IsAllyOf(Faction)) &&
                                              (!HasClassification(UnitClass.Caravan) ||
                                               destination.building.classification > BuildingClass.Storehouse) &&
                                              (!HasComponent<CorpseCart>() ||
                                               destination.building.classification > BuildingClass.Fleshworks)))
        {
            if (Debug.isDebugBuild)
                Debug.LogWarning($"Destination {destination} is never reachable for {this}");
            return false;
        }

        return true;
    }

    public bool MoveTo(Tile destination, bool loveRoads = false, string anim = "Walk")
    {
        // Here loveRoads true keeps to the goal's road network (Civilian mode); false allows any route.
        return MoveTo(destination, loveRoads ? PathingMode.Civilian : PathingMode.Normal, anim);
    }
    /// <summary>
    /// ClosestToDest skips the reachability check so unreachable targets can be approached. Static
    /// units refuse and edit mode teleports. An adjacent target is stepped to directly, one
    /// adjacent to the held next tile gets a one-tile path, and anything else goes to the
    /// asynchronous pathfinder.
    /// </summary>
    public bool MoveTo(Tile destination, PathingMode mode, string anim = "Walk")
    {
        if ((mode != PathingMode.ClosestToDest && !CanMoveTo(destination)) || speed == 0)
            return false;
        if (World.isEditMode)
            return SetPosition(destination);
        path = null;
        // Retargeting the tile already being entered just shortens the goal, with no new path.
        if (destination == nextTile)
        {
            destTile = nextTile;
            return true;
        }

        State = State.Moving;
        // A standing unit with an adjacent destination steps straight onto it without pathfinding.
        // A failed CanMoveTo still returns true and leaves the unit Moving toward its old goal.
        if (tile == nextTile && tile.edges.Contains(destination))
        {
            if (CanMoveTo(destination))
            {
                nextTile = destTile = destination;
                if (anim != null)
                    Animation = anim;
                Direction = tile.DirectionTo(nextTile);
                distToTravel = tile.MoveDistanceTo(nextTile);
                isWaitingForPath = false;
            }

            return true;
        }
        else if (tile != nextTile && nextTile != destination && nextTile.edges.Contains(destination))
        {
            // Mid-step toward a tile adjacent to the new goal, a one-tile path is enough.
            destTile = destination;
            path = new Queue<Tile>();
            isWaitingForPath = false;
            path.Enqueue(destination);
        }
        else
        {
            // A unit mid-step without holding nextTile restarts from its own tile, since it has
            // not claimed the tile ahead.
            if (tile != nextTile && nextTile.RequiresUnitRegistration() && nextTile.unit != this)
                nextTile = tile;
            // The route comes back later through RecievePath. Until then GetNextTile waits.
            World.me.pathfindManager.RequestPathTo(nextTile, destination, this, mode, RecievePath, null);
            isWaitingForPath = true;
            destTile = destination;
        }

        if (anim != null)
            Animation = anim;
        return true;
    }

    /// <summary>
    /// Takes a ready-made route whose last tile becomes the destination. A protesting unit stores
    /// it without starting to walk.
    /// </summary>
    public void MoveTo(Queue<Tile> path, string anim = "Walk")
    {
        destTile = path.Last();
        isWaitingForPath = false;
        this.path = path;
        if (State != State.Protesting)
        {
            State = State.Moving;
            Animation = anim;
        }
    }

    /// <summary>
    /// Lets a blocked unit pass. Only an idle, mobile unit standing on one tile moves, and two
    /// player units of non-allied factions refuse each other.
    /// </summary>
    public bool MoveAside(Unit whoWantsUsToMove, Tile whereTheyWantToGo)
    {
        if (State != State.Idle || speed == 0 || tile.edges == null || tile != nextTile ||
            (!whoWantsUsToMove.Faction.IsAllyOf(Faction) && !IsAIControlled() && !whoWantsUsToMove.IsAIControlled()))
        {
            return false;
        }

        List<Tile> openTiles = new List<Tile>();
        // Four passes, from strict to loose. Pass 0: an empty tile that is not the requester's
        // next tile. Pass 1: empty, or holding a unit bound here other than the requester. Pass 2:
        // idle units or the requester. Pass 3: any. The first pass that yields tiles decides.
        for (int j = 0; j < 4; j++)
        {
            for (int i = 0; i < tile.edges.Count; i++)
            {
                var t = tile.edges[i];
                if (t.building == null || t.building.IsCollisionWalkable(t))
                {
                    if (CanMoveTo(t))
                    {
                        if ((j == 0 && t.unit == null && t != whereTheyWantToGo)
                            || (j == 1 && (t.unit == null ||
                                (t.unit.nextTile == tile && t.unit != whoWantsUsToMove)))
                            || (j == 2 && (t.unit.State == State.Idle || t.unit == whoWantsUsToMove))
                            || (j == 3))
                        {
                            openTiles.Add(t);
                        }
                    }
                }
            }

            if (openTiles.Count > 0)
            {
                int index = 0;
                // Several candidates in multiplayer again give index (Id + gameTick) % count.
                if (openTiles.Count > 1)
                {
                    if (World.isMultiplayer == false)
                        index = Random.Range(0, openTiles.Count);
                    else
                        index = (Id + World.me.gameTick) % openTiles.Count;
                }

                MoveTo(openTiles[index], false, "Walk");
                // A neutral unit pushed by a non-neutral one, or a player unit whose pusher is not
                // heading here, is sent back to its original tile afterwards, in AttackMove mode.
                if (Faction.type == FactionType.Neutral && whoWantsUsToMove.Faction.type != FactionType.Neutral
                    || (!IsAIControlled() && whoWantsUsToMove.destTile != tile))
                {
                    attackMode = AttackOrderMode.AttackMove;
                    MoveTo(tile);
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Pathfinder callback. A late answer after cancellation is ignored. A path that no longer
    /// starts next to nextTile, or a unit neither moving nor idle, triggers a new request to the
    /// same destination.
    /// </summary>
    void RecievePath(Queue<Tile> path)
    {
        if (isWaitingForPath == false)
            return;
        if (Debug.isDebugBuild && World.isMultiplayer) Debug.Log($"{this} has recieved path");
        if ((this.State != State.Moving && this.State != State.Idle) ||
            (nextTile.edges != null && path != null && path.Count > 0 && !nextTile.edges.Contains(path.Peek())))
        {
            var finalDest = destTile;
            destTile = tile;
            MoveTo(finalDest, false, "Walk");
            return;
        }

        isWaitingForPath = false;
        // No route means unreachable. The destination shrinks to nextTile, components drop their
        // tasks, and a unit inside a building that is not its workplace, or any Carrier, walks
        // out.
        if (path == null || path.Count == 0)
        {
            if (Debug.isDebugBuild)
                Debug.LogWarning(
                    $"Destination tile({destTile.X}, {destTile.Y}) is currently unreachable for {Name} the {Type}" +
                    $" ({tile.X}, {tile.Y})");
            EditorController.me?.DrawDebugTile(destTile.X, destTile.Y, colorId);
            destTile = nextTile;
            for (int i = 0; i < components.Count; i++)
            {
                components[i].AbandonAction(this);
            }

            if (tile.building != null && (HasComponent<Carrier>() || tile.building != workplace))
            {
                MoveTo(tile.building.outsideTile, false, "Walk");
            }
        }
        else
        {
            this.path = path;
        }
    }

    /// <summary>
    /// Swaps places with who. Each unit's next tile becomes the other's tile and is registered to
    /// it, both are marked passing, and both re-path to their original destinations afterwards.
    /// </summary>
    void ShuffleWith(Unit who)
    {
        isPassing = true;
        who.isPassing = true;
        who.nextTile = tile;
        this.nextTile.unit = this;
        who.nextTile.unit = who;
        nextTile = who.tile;
        Direction = tile.DirectionTo(nextTile);
        who.Direction = who.tile.DirectionTo(who.nextTile);
        var finalDest = destTile;
        destTile = nextTile;
        // Road-keeping pathing is chosen for Civilian units whose destination building's outside
        // tile lies on a road network.
        MoveTo(finalDest, finalDest.building?.outsideTile.roadNetwork != null && HasComponent<Civilian>(), null);
        finalDest = who.destTile;
        who.destTile = who.nextTile;
        who.MoveTo(finalDest, finalDest.building?.outsideTile.roadNetwork != null && who.HasComponent<Civilian>(), null);
    }


    /// <summary>
    /// Prepares nextTile for this tick and returns true when the unit may advance. A unit mid-step
    /// keeps its nextTile. A standing unit takes the next path tile, steps straight to an adjacent
    /// destination, or re-paths and waits.
    /// </summary>
    bool GetNextTile()
    {
        if (isWaitingForPath)
            return false;
        // Arrival: both tile and nextTile are the destination.
        if (tile == destTile && nextTile == destTile)
        {
            AbandonMovement();
            return false;
        }

        if (tile == nextTile)
        {
            if (path == null || path.Count == 0)
            {
                // Without a path, a destination that cannot be entered ends the walk.
                if (destTile.MovementCost == 0)
                {
                    AbandonMovement();
                    return false;
                }
                else if (tile.edges != null && tile.edges.Contains(destTile))
                {
                    nextTile = destTile;
                }
                else
                {
                    var finalDest = destTile;
                    destTile = nextTile;
                    // This re-path uses Civilian mode only for AI-controlled units whose
                    // destination building's delivery tile lies on a road network.
                    MoveTo(finalDest, finalDest.building != null && finalDest.building.GetDeliveryTile(this).roadNetwork != null && IsAIControlled(), null);
                    return false;
                }
            }
            else
            {
                nextTile = path.Dequeue();
                // A path tile that has become impassable either ends the walk when the goal is
                // blocked too, moves a stranded unit to a walkable mega-neighbour, or requests a
                // fresh path from here.
                if (nextTile.MovementCost == 0)
                {
                    if (nextTile == destTile || destTile.MovementCost == 0)
                    {
                        AbandonMovement();
                        ReturnToDefaultState();
                    }
                    else if (tile.MovementCost == 0)
                    {
                        Debug.LogError($"{this} was stuck at {tile} -> {nextTile} with their destination being {destTile}");
                        var n = tile.GetMegaNeighbours();
                        for (int i = 0; i < n.Length; i++)
                        {
                            if (n[i] != null && n[i].MovementCost > 0 && n[i].edges != null && n[i].edges.Count > 0)
                            {
                                SetPosition(n[i]);
                                break;
                            }
                        }
                    }
                    else
                    {
                        World.me.pathfindManager.RequestPathTo(tile, destTile, this, PathingMode.Normal, RecievePath, null);
                        isWaitingForPath = true;
                        nextTile = tile;
                    }

                    return false;
                }
            }

            // Each step is checked again, since buildings can appear after the route was planned.
            if (!CanMoveTo(nextTile))
            {
                AbandonMovement();
                return false;
            }

            // Player units never walk onto a building's anchor tile unless it is their workplace
            // or they are corpse carts or caravans.
            if (nextTile.building != null && nextTile.building.tile == nextTile
                && workplace != nextTile.building && !IsAIControlled() && !HasComponent<CorpseCart>() && !HasClassification(UnitClass.Caravan))
            {
                AbandonMovement();
                return false;
            }

            // Facing and step cost are set only at the start of a step, so NextTileProgress stays
            // consistent while the unit is mid-step.
            Direction = tile.DirectionTo(nextTile);
            distToTravel = tile.MoveDistanceTo(nextTile);
        }

        return true;
    }

    /// <summary>
    /// Finds a detour: the first neighbour of the current tile that also touches to, is free or
    /// holds a unit walking into our tile, and is walkable.
    /// </summary>
    bool SideStepTo(Tile to, out Tile sideStep)
    {
        sideStep = null;
        if (tile.edges == null || to.edges == null || tile.edges.Count == 0 || to.edges.Count == 0)
            return false;

        for (int i = 0; i < tile.edges.Count; i++)
        {
            var t = tile.edges[i];
            if (to.edges.Contains(t))
            {
                if (t.unit == null || (t.unit.nextTile == tile && t.unit.State == State.Moving))
                {
                    if (t.building == null || t.building.IsCollisionWalkable(t))
                    {
                        sideStep = t;
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// A swap is possible when both units stand on walkable, adjacent tiles, neither is hidden, who
    /// is not already passing or waiting for a path, and who is idle while we stand still, or is
    /// walking without holding its next tile.
    /// </summary>
    bool CanShuffleWith(Unit who)
    {
        if (who == null || tile.edges == null || tile.edges.Count == 0 || who.tile.edges == null ||
            who.tile.edges.Count == 0 || who.isWaitingForPath)
            return false;
        if (who.nextTile.IsAdjacentTo(tile, true) && !IsHidden && !who.IsHidden && !who.isPassing
            && tile.edges.Contains(who.tile) && (who.tile.unit == who || who.nextTile.unit == who)
            && ((who.State == State.Idle && this.tile == nextTile) ||
                (who.State == State.Moving && who.nextTile.unit != who))
            && who.nextTile.unit != who)
            return true;
        return false;
    }

    /// <summary>
    /// Decides whether the unit may advance into nextTile this tick. Meanwhile it settles blocking:
    /// it blocks diagonal crossings, repairs stale registrations, fights blockers it may attack,
    /// swaps with oncoming units, and after waiting asks the blocker to move, side-steps or
    /// re-paths.
    /// </summary>
    bool CanWalkToNextTile()
    {
        if (!nextTile.RequiresUnitRegistration() || nextTile.unit == this)
            return true;
        // The two tiles beside the direction of travel, wrapping 0 to 7. Example: facing 0 checks
        // 7 and 1.
        var left = Direction - 1;
        if (left < 0) left += 8;
        var buildingOrUnitToLeft = tile.InDirection(left);
        var right = Direction + 1;
        if ((int)right > 7) right -= 8;
        var buildingOrUnitToRight = tile.InDirection(right);

        // A unit registered on one flanking tile but standing on the other is crossing our
        // diagonal, so we wait.
        if (buildingOrUnitToLeft != null && buildingOrUnitToRight != null)
        {
            if ((buildingOrUnitToLeft.unit != null && buildingOrUnitToLeft.unit.tile == buildingOrUnitToRight)
                || (buildingOrUnitToRight.unit != null && buildingOrUnitToRight.unit.tile == buildingOrUnitToLeft))
            {
                return false;
            }
        }

        if (nextTile.unit == null)
            return true;

        // A registration held by a unit that neither stands on nor heads to the tile, or by a
        // corpse already decaying (timer at least 1), is treated as stale. This unit takes the
        // tile over.
        if ((nextTile.unit != this && nextTile.unit.tile != nextTile && nextTile.unit.nextTile != nextTile)
            || (nextTile.unit.State == State.Dead && nextTile.unit.timer >= 1))
        {
            Debug.LogError($"EXCEPTION: {this} found {nextTile.unit} was registered at invalid tile {nextTile}");
            nextTile.unit = this;
            return true;
        }

        // fall here if a unit getting hit during moving
        if (HasAttack() && nextTile.unit.CanBeAttackedBy(this))
        {
            SearchForEnemies();
            return false;
        }

        // A head-on pair swaps through: both are marked passing, and the other unit claims our
        // tile as we claim theirs.
        if (nextTile.unit.nextTile == tile && nextTile.unit.State == State.Moving)
        {
            isPassing = true;
            nextTile.unit.isPassing = true;

            nextTile.unit.RegisterToTile(tile);
            return true;
        }

        // Waits the bumpWait ticks before asking a blocker to move.
        if (bumpWait > 0)
        {
            bumpWait--;
            return false;
        }

        // The blocker is told our following tile, if any, so it can avoid stepping there.
        if (nextTile.unit.MoveAside(this, path == null || path.Count == 0 ? null : path.Peek()))
        {
            bumpWait = 20;
        }
        else
        {
            // A player unit whose last step is blocked stops one tile short instead of detouring.
            if (nextTile == destTile && !IsHidden && !IsAIControlled())
            {
                AbandonMovement();
                return false;
            }

            // Side-steps toward the following path tile or, with no path, toward nextTile itself.
            if (SideStepTo(path?.Count > 0 ? path.Peek() : nextTile, out Tile sideStep))
            {
                if (sideStep.unit != null)
                {
                    sideStep.unit.isPassing = true;
                    isPassing = true;
                }

                nextTile = sideStep;
                Direction = tile.DirectionTo(nextTile);
                distToTravel = tile.MoveDistanceTo(nextTile);
                bumpWait = 5;
            }
            else
            {
                // With no detour, an attacker first tries to fight whatever is in range.
                if (HasAttack() && SearchForEnemies())
                {
                    return false;
                }

                // A static target is approached from another route.
                if (enemy != null && !enemy.HasMovement())
                {
                    MoveTo(enemy.GetFightInitiationTile());
                }
                else if (CanShuffleWith(nextTile.unit))
                {
                    ShuffleWith(nextTile.unit);
                }
                else
                {
                    // Otherwise the unit takes the next tile of a neighbouring unit it can swap
                    // with, or stays put, and re-paths to its final destination.
                    Unit shuffleUnit = null;
                    if (tile.edges == null)
                        return false;
                    for (int i = 0; i < tile.edges.Count; i++)
                    {
                        if (tile.edges[i].unit?.nextTile == tile && CanShuffleWith(tile.edges[i].unit))
                        {
                            shuffleUnit = tile.edges[i].unit;
                            break;
                        }
                    }

                    if (shuffleUnit != null)
                    {
                        nextTile = shuffleUnit.nextTile;
                    }
                    else
                        nextTile = tile;

                    path = null;
                    var finalDest = destTile;
                    destTile = nextTile;
                    MoveTo(finalDest, finalDest.building != null && finalDest.building.outsideTile.roadNetwork != null
                                      && HasComponent<Civilian>(), null);
                }

                // A longer wait follows a reroute before the next bump.
                bumpWait = 40;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Claims a tile needing registration and opens it when it holds a Gate.
    /// </summary>
    void RegisterToTile(Tile t)
    {
        if (t.unit != this && t.RequiresUnitRegistration())
        {
            t.unit = this;
            if (t.building?.classification == BuildingClass.Gate)
            {
                t.building.OpenGate();
            }
        }
    }

    /// <summary>
    /// Advances one tick along the current step. It releases the old tile, claims the next, and
    /// adds movement points adjusted by terrain, deliveries and rain. On completing the step it
    /// enters the new tile and carries any surplus forward.
    /// </summary>
    void WalkToNextTile()
    {
        if (tile.unit == this)
        {
            cbOnLeaveTile?.Invoke(this);
            tile.unit = null;
        }

        RegisterToTile(nextTile);
        
        // Bonuses scale by speed / 20 in integer steps. Example: speed 100 gives div 5, so Stone
        // Road adds 20, rain off-road takes 10 and a delivery at rations 1 adds 10. Below speed
        // 20, div is 0 and these adjustments vanish.
        int movement = speed;
        var div = movement / 20;
        if (tile.tilework != null)
        {
            if (tile.tilework.Type == "Stone Road")
                movement += div * 4;
            else if (tile.tilework.Type == "Pitch_Cache")
                movement -= div * 5;
        }

        if (Faction.rations != 0 && CustomQuery(u_Component.Query.IsDoingDelivery))
        {
            movement += div * 2 * Faction.rations;
        }
        
        if (World.me.Weather == Weather.Raining && !nextTile.IsRoad())
            movement -= div * 2;

        // The floor of 1 keeps the unit advancing, and keeps moveStep above 0 for the division
        // below.
        if (movement <= 0)
            movement = 1;
        moveStep += (short) movement;

        // Integer division of distToTravel by moveStep: a result under 2 means past the halfway
        // point. Example: distance 100 and moveStep 60 give 1, hidden when entering a closed
        // complete building. At moveStep 40 the result is 2, hidden while still leaving one.
        if (nextTile.building != null || tile.building != null)
        {
            IsHidden = nextTile.building?.complete == true && distToTravel / moveStep < 2 &&
                       !nextTile.building.IsCollisionWalkable(nextTile)
                       || tile.building?.complete == true && distToTravel / moveStep >= 2 &&
                       !tile.building.IsCollisionWalkable(tile);
        }
        else if (IsHidden)
        {
            IsHidden = false;
        }

        // Example: distance 100 and moveStep 120 carry 20 into the next step, unless the
        // destination is reached, where it resets to 0.
        if (moveStep >= distToTravel)
        {
            if (nextTile != destTile)
                moveStep -= distToTravel;
            else
                moveStep = 0;
            // Entering a tile resets the bump wait and the passing flag before enter-tile
            // listeners and tile watchers run.
            bumpWait = 5;
            isPassing = false;
            var t = tile;
            tile = nextTile;
            cbOnEnterTile?.Invoke(this, t);
            tile.TriggerUnitEnter(this, t);
        }
    }

    /// <summary>
    /// Advances only when a next tile is ready and free to enter.
    /// </summary>
    void Move(int tickCount)
    {
        if (GetNextTile() && CanWalkToNextTile())
            WalkToNextTile();
    }

    /// <summary>
    /// A unit counts as armed with positive max_range and any positive damage or morale value.
    /// </summary>
    public bool HasAttack()
    {
        return this.attack.max_range > 0 && (this.attack.normal > 0 || this.attack.pike > 0 || this.attack.magic > 0 ||
                                             this.attack.ranged > 0 || this.attack.morale > 0);
    }

    public bool IsAIControlled()
    {
        return HasClassification(UnitClass.AIControlled);
    }

    /// <summary>
    /// True while the unit works, is AI-driven, dead, channelling, protesting, Uncontrollable, or
    /// fighting with negative satisfaction.
    /// </summary>
    public bool IsUncontrollable()
    {
        return workplace != null || IsAIControlled() || State == State.Dead || State == State.Channel ||
               State == State.Protesting || HasModifier(ModifierType.Uncontrollable) ||
               (State == State.Fighting && satisfaction < 0);
    }

    public override bool HasMovement()
    {
        return speed > 0;
    }

    /// <summary>
    /// True as soon as any component answers the query with true.
    /// </summary>
    public bool CustomQuery(u_Component.Query q)
    {
        if (components == null)
            return false;

        for (int i = 0; i < components.Count; i++)
        {
            if (components[i].CustomQuery(this, q))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Writes the unit into the shared save data. The path is flattened into coordinate arrays in
    /// queue order, the enemy is stored by id, components add their own data outside edit mode, and
    /// cbSaveData listeners may extend the record before it is stored.
    /// </summary>
    protected virtual void Save(UnifiedData data)
    {
        int[] pathX = null;
        int[] pathY = null;
        // Edit-mode saves store no path.
        if (!World.isEditMode && path != null && path.Count > 0)
        {
            pathX = new int[path.Count];
            pathY = new int[path.Count];
            var tpath = path.ToArray();
            for (int i = 0; i < tpath.Length; i++)
            {
                pathX[i] = tpath[i].X;
                pathY[i] = tpath[i].Y;
            }
        }

        var unitData = new UnitData(Id, Faction.Id, tile.X, tile.Y, Type, lifeTimer, State,
            Name, Direction, this.hunger, Hitpoints, this.baseSatisfaction, this.carriedWare, IsHidden,
            moveStep, nextTile.X, nextTile.Y, destTile.X, destTile.Y, pathX, pathY,
            home != null ? home.Id : -1, workplace != null ? workplace.Id : -1, regeneration, buffs, timer,
            attackDelay, attackRate, enemy != null ? enemy.Id : -1, attackMode);

        if (!World.isEditMode)
        {
            for (int i = 0; i < components.Count; i++)
            {
                components[i].Save(unitData);
            }
        }

        cbSaveData?.Invoke(unitData);
        data.objectData.units.Add(unitData);
    }

    public void TriggerUpdateStatus()
    {
        cbOnUnitStatusChange?.Invoke(this);
    }

    public void TriggerOrderCallback()
    {
        cbOnOrdered?.Invoke(this);
    }

    /// <summary>
    /// The first component description wins. Otherwise an enemy determines the fighting text, by
    /// building target, ranged or melee. After that come random quotes: civilians a one-in-five tax
    /// remark from the local faction's tax rate, anyone a one-in-a-hundred idle line. Idle and
    /// moving text comes last.
    /// </summary>
    public string GetActionDescription()
    {
        for (int i = 0; i < components.Count; i++)
        {
            var s = components[i].GetActionDescription(this);
            if (s != null)
                return s;
        }

        if (enemy != null)
        {
            if (enemy.tile.building == enemy)
            {
                if (enemy.Faction.IsAllyOf(Faction))
                {
                    return TextTable.getValue("UNIT_STATE_FIGHTING5");
                }
                else
                {
                    return TextTable.getValue("UNIT_STATE_FIGHTING4");
                }
            }
            else if (State == State.Fighting)
            {
                if (attack.isRanged)
                    return TextTable.getValue("UNIT_STATE_FIGHTING3");
                else
                    return TextTable.getValue("UNIT_STATE_FIGHTING1");
            }
            else
            {
                return TextTable.getValue("UNIT_STATE_FIGHTING2");
            }
        }

        // The text key embeds the local faction's tax rate, so each rate selects its own line.
        if (HasComponent<Civilian>() && Random.Range(0, 5) == 0)
            return "\"" + TextTable.getValue($"UNIT_STATE_TAX{(global::Faction.LocalFaction.taxRate)}") + "\"";
        if (Random.Range(0, 100) == 0)
            return "\"" + TextTable.getValue("UNIT_STATE_IDLE2") + "\"";
        if (State == State.Idle)
            return "\"" + TextTable.getValue("UNIT_STATE_IDLE1") + "\"";
        if (State == State.Moving)
            return "\"" + TextTable.getValue("UNIT_STATE_MOVING") + "\"";
        return null;
    }

    /// <summary>
    /// Raised by TriggerModifierAction so listeners can carry out a modifier's effect on this unit.
    /// </summary>
    public event Action<Unit, Modifier> requestModifierAction;

    public void TriggerModifierAction(Modifier modifier)
    {
        requestModifierAction?.Invoke(this, modifier);
    }
}
