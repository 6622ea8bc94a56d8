using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System;

public class AIMayor : MonoBehaviour
{
    // Coroutines and pauses
    const int maxCoroutines = 5;
    // Variables
    private AIFaction me;
    private BuildTask buildTaskInProgress;
    private Coroutine taskCoroutine;

    #region buildings
    // Civilization specific stuff
    private string carrier;
    // Essential: always have one or more
    private string storehouse;
    private string well;
    private string house;
    // Important: real bonus
    private string food_shop;
    private string clothing_shop;
    private string furniture_shop;
    private string jewelry_shop;
    // Important: need for early expansion
    private string stonecutter;
    private string woodcutter;
    // Important: primary food
    private string grain_farm;
    private string cattle_farm;
    // Important: secondary food
    private string flax_farm;
    private string fabric_maker;
    private string paper_maker;
    private string library;
    // Normal: better food creation
    private string primary_food_processor;
    private string secondary_food_processor;
    private string primary_food_maker;
    private string secondary_food_maker;
    private string luxurious_food_maker;
    private string alcohol_maker;
    // Normal: better bonus
    private string clothing_maker;
    private string furniture_maker;
    private string jewelry_maker;
    // Less important
    private string doctor;
    // Not early-game, but helps crafters with good garrisons
    private string mine;
    private string charcoal_maker;
    private string smeltery;
    private string gearmaker_1;
    private string gearmaker_2;
    // Not early-game, but helps with unit training
    private string siege_workshop;
    private string barracks;
    // Important, and not hard to do early-game
    private string garrison_1;
    private string garrison_2;
    #endregion

    /// <summary>
    /// How many plans (not projects) we are allowed to have
    /// </summary>
    /// <returns></returns>
    private int howManyPlansAtOnce()
    {
        return 6;
    }

    private WaitForSeconds timeBetweenBuildTasks = new WaitForSeconds(1.0f);
    private WaitForSeconds timeBetweenPlanning = new WaitForSeconds(10.0f);
    private WaitForSeconds timeBetweenAdministrating = new WaitForSeconds(5.0f);
    /// <summary>
    /// <br>Key: tile where the road is together with its pathfinding info</br>
    /// <br>Value: the amount of times a unit has stepped on it</br>
    /// </summary>
    private Dictionary<Tilework, int> myRoads = new Dictionary<Tilework, int>();
    private List<BuildTask> buildTasks = new List<BuildTask>();
    #region Types of buildings that the AI should avoid or count as unavailable
    /// <summary>
    /// Types of buildings that the AI should avoid because another building is more appropriate
    /// </summary>
    public List<string> skipBuildings = new List<string>();
    /// <summary>
    /// What wares that cannot be used when making this decision
    /// </summary>
    public List<Ware> unavailableWares = new List<Ware>();
    #endregion

    public string Barracks { get { return barracks; } } // Used in AIGeneral
    private bool createRoads;

    /// <summary>
    /// Remembers the private variable referencing the AIFaction on this gameObject
    /// </summary>
    void Awake()
    {
        me = GetComponent<AIFaction>();
        // Iron ore counts as unavailable for every difficulty except hard.
        if (me.type != FactionType.AI_Hard)
        {
            unavailableWares.Add(Ware.Iron_Ore);
        }
        World.me.cbTileworkCreated += registerTilework;
    }

    /// <summary>
    /// Starts up AI coroutines
    /// </summary>
    public void BeginThoughts() // Might not be necisary now.
    {
        #region Saving building prototype strings
        // Civilization specific stuff
        carrier = me.civilization + "_Carrier";
        // Essential: always have one or more
        storehouse = me.civilization + "_Storehouse";
        food_shop = me.civilization + "_Food_Shop";
        clothing_shop = me.civilization + "_Clothing_Shop";
        furniture_shop = me.civilization + "_Furniture_Shop";
        jewelry_shop = me.civilization + "_Jewelry_Shop";
        well = me.civilization + "_Well";
        house = me.civilization + "_T1_House";
        // Important: need for early expansion
        woodcutter = me.civilization + "_Timber_Creator";
        stonecutter = me.civilization + "_Stone_Creator";
        // Important: primary food
        grain_farm = me.civilization + "_Crop_Farm";
        switch (me.character.barnAnimal)
        {
            case Ware.Sheep: cattle_farm = me.civilization + "_Sheep_Farm"; break;
            case Ware.Chickens: cattle_farm = me.civilization + "_Chicken_Farm"; break;
            case Ware.Pigs: cattle_farm = me.civilization + "_Pig_Farm"; break;
            case Ware.Cows: cattle_farm = me.civilization + "_Cow_Farm"; break;
        }
        // Important: secondary food
        primary_food_processor = me.civilization + "_Flour_Creator";
        primary_food_maker = me.civilization + "_Bread_Creator";
        if (me.character.HasFoodType(Ware.Fish))
        {
            secondary_food_processor = me.civilization + "_Fishery";
        }
        else if (me.character.HasFoodType(Ware.Cabbages))
        {
            secondary_food_processor = me.civilization + "_Vegetable_Farm";
        }
        else if (me.character.HasFoodType(Ware.Chestnuts))
        {
            secondary_food_processor = me.civilization + "_Chestnut_Farm";
        }
        // Normal: better food creation (luxurious)
        if (me.character.HasFoodType(Ware.Sausages))
        {
            luxurious_food_maker = me.civilization + "_Sausage_Creator";
        }
        else if (me.character.HasFoodType(Ware.Cheese))
        {
            luxurious_food_maker = me.civilization + "_Cheese_Creator";
        }
        else if (me.character.HasFoodType(Ware.Omelettes))
        {
            luxurious_food_maker = me.civilization + "_Omelette_Creator";
        }
        // Normal: better food creation (alcohol)
        if (me.character.HasFoodType(Ware.Ale))
        {
            alcohol_maker = me.civilization + "_Ale_Creator";
        }
        else if (me.character.HasFoodType(Ware.Cider))
        {
            alcohol_maker = me.civilization + "_Cider_Creator";
        }
        else if (me.character.HasFoodType(Ware.Wine))
        {
            alcohol_maker = me.civilization + "_Wine_Creator";
        }
        // Normal: better bonus
        clothing_maker = me.civilization + "_Clothing_Creator";
        furniture_maker = me.civilization + "_Furniture_Creator";
        jewelry_maker = me.civilization + "_Jewelry_Creator";
        // Less important
        doctor = me.civilization + "_Healer";
        flax_farm = me.civilization + "_Flax_Farm";
        fabric_maker = me.civilization + "_Fabric_Creator";
        paper_maker = me.civilization + "_Paper_Creator";
        library = me.civilization + "_Knowledge_Creator";
        // Not early-game, but helps crafters with good garrisons
        mine = me.civilization + "_Mine";
        charcoal_maker = me.civilization + "_Charcoal_Creator";
        smeltery = me.civilization + "_Iron_Creator";
        gearmaker_1 = me.civilization + "_T1_Gear_Creator";
        gearmaker_2 = me.civilization + "_T2_Gear_Creator";
        // Not early-game, but helps with unit training
        barracks = me.civilization + "_Soldier_Unit_Trainer";
        // Important, and not hard to do early-game
        garrison_1 = me.civilization + "_T1_Tower";
        garrison_2 = me.civilization + "_T2_Tower";
        #endregion
        // The planning coroutines start only when a Capitol exists. Building registration below
        // happens either way.
        if (me.myBuildings.Capitol != null) // has a harbour which is always so far
        {
            StartCoroutine("PerformTasks");
            StartCoroutine("PlanCity");
            StartCoroutine("Administrate");
        }
        // register all of the buildings
        me.myBuildings.Iterate((Building b) => { registerBuilding(b); });
        World.me.cbBuildingCreated += registerBuilding;
    }

    public void OnDefeat()
    {
    }

    /// <summary>
    /// Are we sufficient on Units that are carriers?
    /// <example> 1 carrier per building. </example>
    /// </summary>
    /// <returns>True if we're good</returns>
    private bool EnoughCarriers()
    {
        // Needs one carrier per building that has an inhabitant type. For example, 6 inhabited
        // buildings need at least 6 carriers.
        return me.myUnits.Count((Unit u) => { return u.Type == me.civilization + "_Carrier"; }) >= me.myBuildings.Count((Building b) => { return b.inhabitantType != null; });
    }

    /// <summary>
    /// Does the building with the following prototype name already exist
    /// or has it already been building designated
    /// </summary>
    /// <param name="type">the prototype name of the building we look for</param>
    /// <returns>True, if we already have the building</returns>
    private bool HasBuilding(string type, byte mode = 0)
    {
        return me.myBuildings.FirstOrDefault((Building b) => { return b.Type == type && b.mode == mode; }) != null ||
            me.myPlans.FirstOrDefault((Building b) => { return b.Type == type && b.mode == mode; }) != null;
    }

    /// <summary>
    /// How many buildings we have of the following type
    /// or are currently trying to build? (not decision nor finished plans)
    /// </summary>
    /// <param name="type">the prototype name of the building we look for</param>
    /// <returns>The amount of buildings we have of that type</returns>
    private int AmountOfBuildings(string type, byte mode = 0)
    {
        return me.myBuildings.Count((Building b) => { return b.Type == type && b.mode == mode; }) +
            me.myPlans.Count((Building b) => { return b.Type == type && b.mode == mode; }) +
            (type == garrison_1 || type == garrison_2 ? me.general.TakenGarrisonCount : 0);
    }

    /// <summary>
    /// How many Ware instances of this type we have in our storehouses and warehouses.
    /// </summary>
    /// <param name="w">The Ware being searched for</param>
    /// <returns>The amount of that type of Ware</returns>
    private int AmountOfWare(Ware w)
    {
        int amount = 0;
        me.myBuildings.Iterate((Building b) =>
        {
            amount += b.GetWareCount(w) + b.GetReservedCount(w);
        });
        return amount;
    }

    /// <summary>
    /// How much food the city has in total
    /// </summary>
    /// <returns>The amount of food</returns>
    private int AmountOfFood()
    {
        int amount = 0;
        me.myBuildings.Iterate((Building b) =>
        {
            // Counts only shops and buildings whose class is at or below Storehouse. Food held in
            // production buildings is left out.
            if (b.classification == BuildingClass.Shop || b.classification <= BuildingClass.Storehouse)
            {
                amount += b.GetWareCount(Ware.Loaves);
                amount += b.GetWareCount(Ware.Fish);
                amount += b.GetWareCount(Ware.Cabbages);
                amount += b.GetWareCount(Ware.Chestnuts);
                amount += b.GetWareCount(Ware.Cheese);
                amount += b.GetWareCount(Ware.Sausages);
                amount += b.GetWareCount(Ware.Omelettes);
            }
        });
        return amount;
    }

    /// <summary>
    /// Check if a specific building has just been decided upon and
    /// is on the decision list
    /// </summary>
    /// <param name="type">the prototype name we search for</param>
    /// <returns></returns>
    private bool AlreadyDecidingOn(string type, byte mode = 0)
    {
        return buildTasks.FirstOrDefault((BuildTask task) => { return task.proto.Type == type && task.mode == mode; }) != null;
    }

    /// <summary>
    /// How many decisions of the type are we making right now
    /// </summary>
    /// <param name="type">the prototype name we search for</param>
    /// <returns></returns>
    private int HowManyDecisions(string type, byte mode = 0)
    {
        // The running task counts as well, so a type being placed right now is not queued a second
        // time.
        return buildTasks.Count((BuildTask task) => { return task.proto.Type == type && task.mode == mode; }) + ((buildTaskInProgress != null && buildTaskInProgress.proto.Type == type && buildTaskInProgress.mode == mode) ? 1 : 0);
    }

    /// <summary>
    /// Marks a specific building for construction, assuming
    /// we can afford it and appropriate materials are available
    /// </summary>
    /// <param name="type">the prototype name we search for</param>
    private void BuildBuilding(string type, byte mode = 0)
    {
        BuildingPrototype proto;
        if (Prototypes.buildingPrototypes.TryGetValue(type, out proto))
        {
            buildTasks.Add(new BuildTask(me, proto, mode));
        }
        else
        {
            Debug.LogError(type + " is an invalid building prototype");
        }
    }

    private void registerBuilding(Building b)
    {
        if (b.Faction == me)
        {
            if (!b.complete)
            {
                // Only a building placed over a road gets the reconnect handler, so the road links
                // it cut can be restored once its tiles are prepared.
                for (int i = 0; i < b.collision.Length; i++)
                {
                    if (b.collision[i].tilework?.classification == BuildingClass.Road)
                    {
                        b.cbOnTilePrepared += reconnectRoadsAroundHouse;
                        break;
                    }
                }
                // Incomplete buildings keep their handlers until they complete or are destroyed.
                // Completion removes all of them.
                b.cbOnComplete += onBuildingComplete;
                b.cbOnDestroy += unregisterBuilding;
            }
            else
            {
                onBuildingComplete(b);
            }
            createRoadAroundBuilding(b);
        }
    }

    private void onBuildingComplete(Building b)
    {
        b.cbOnTilePrepared -= reconnectRoadsAroundHouse;
        b.cbOnComplete -= onBuildingComplete;
        b.cbOnDestroy -= unregisterBuilding;
    }
    private void unregisterBuilding(Building b)
    {
        // A destroyed building is planned again of the same type on the same tile, if that
        // placement is still valid.
        if (b.IsPlacementValid(b.tile, me, b.rotated))
        {
            me.CreatePlan(b.Type, b.tile);
        }
        b.cbOnTilePrepared -= reconnectRoadsAroundHouse;
        b.cbOnComplete -= onBuildingComplete;
        b.cbOnDestroy -= unregisterBuilding;
    }

    private void registerTilework(Tilework tw)
    {
        if (tw.Faction != me || tw.classification != BuildingClass.Road)
        {
            return;
        }
        // Trails that are not yet complete join myRoads only when they complete. Destruction is
        // tracked either way.
        if (tw.complete)
        {
            onTileworkComplete(tw);
        }
        else
        {
            tw.cbOnComplete += onTileworkComplete;
        }
        tw.cbOnDestroy += unregisterTilework;
    }
    private void onTileworkComplete(Tilework tw)
    {
        tw.cbOnComplete -= onTileworkComplete;
        // Dictionary.Add throws on a duplicate key, so each road tilework must reach completion
        // through this method only once.
        myRoads.Add(tw, 0);
        if (tw.Type == "Trail")
        {
            tw.tile.cbOnUnitEnter += increaseRoadValue;
        }
    }
    private void increaseRoadValue(Unit u, Tile cameFrom)
    {
        // Only this faction's carriers count, and only when they arrive from another tile. A unit
        // standing still or turning in place does not wear the trail.
        if (u.Faction == me && u.HasComponent<Carrier>() && cameFrom != u.tile)
        {
            // The indexer assumes the tile's tilework is already a key in myRoads. Only completed
            // trails registered in onTileworkComplete subscribe to this handler.
            myRoads[u.tile.tilework]++;
        }
    }
    private void unregisterTilework(Tilework tw)
    {
        if (tw.complete)
        {
            myRoads.Remove(tw);
            if (tw.Type == "Trail")
            {
                tw.tile.cbOnUnitEnter -= increaseRoadValue;
            }
        }
        else
        {
            tw.cbOnComplete += onTileworkComplete;
        }
        tw.cbOnDestroy -= unregisterTilework;
    }

    /// <summary>
    /// Carries out construction processes and associated resources
    /// </summary>
    private IEnumerator PerformTasks()
    {
        while (!me.IsDefeated())
        {
            if (World.me.paused) yield return null;
            // A finished task's coroutine is stopped and cleared before the next task can be taken
            // on a later tick.
            if (buildTaskInProgress?.isComplete == true)
            {
                if (taskCoroutine != null)
                {
                    StopCoroutine(taskCoroutine);
                    taskCoroutine = null;
                }
                buildTaskInProgress = null;
            }
            else if (buildTasks.Count > 0)
            {
                // Only one build task runs at a time, and a new one starts only while fewer than
                // six plans exist. The rest wait in order in buildTasks.
                if (buildTaskInProgress == null && me.myPlans.Count() < howManyPlansAtOnce())
                {
                    // take from list
                    buildTaskInProgress = buildTasks[0];
                    buildTasks.RemoveAt(0);
                    taskCoroutine = StartCoroutine(buildTaskInProgress.DoTask());
                }
            }
            // time interval
            yield return timeBetweenBuildTasks;
        }
    }
    /// <summary>
    /// Stops doing a particular task only
    /// </summary>
    /// <param name="task">a specific task</param>
    public void destroyTask(BuildTask task)
    {
        // Only the running task can be cancelled. Any other task is rejected with an error.
        if (task != buildTaskInProgress)
        {
            Debug.LogError("Trying to destroy task " + task.proto.Type + " twice");
            return;
        }
        if (taskCoroutine != null)
        {
            StopCoroutine(taskCoroutine);
            taskCoroutine = null;
        }
        buildTaskInProgress = null;
    }
    public void delayTask(BuildTask task)
    {
        if (task != buildTaskInProgress)
        {
            Debug.LogError("Trying to delay task " + task.proto.Type + " twice");
            return;
        }
        if (taskCoroutine != null)
        {
            StopCoroutine(taskCoroutine);
            taskCoroutine = null;
        }
        buildTaskInProgress = null;
        // A delayed task goes to the back of the queue, so the other queued types get a turn
        // before it is retried.
        buildTasks.Add(task);
    }
    ///<summary>
    ///Validates that a task has been completed after placing its building
    ///</summary>
    public void validateBuildingPlacement(Building b)
    {
        // Expects a task to be in progress when a building is placed.
        buildTaskInProgress.FinishTask(b);
    }
    /// <summary>
    /// Decides where and what different buildings
    /// city required to survive and flourish
    /// </summary>
    /// <returns></returns>
    private IEnumerator PlanCity()
    {
        // On a fresh game, walk-in trails are planned around every starting building. Loaded saves
        // already hold these plans.
        if (World.save == null) // plans are already filled
        {
            me.myBuildings.Iterate((Building b) => { createRoadAroundBuilding(b); });
        }
        while (!me.IsDefeated())
        {
            if (World.me.paused) yield return null;
            // Storage acceptance is updated before planning, so the new plans see the current
            // intake rules.
            foreach (Building b in me.myBuildings.Where((Building b) => { return b.classification <= BuildingClass.Storehouse; }))
            {
                updateWareDistribution(b);
            }
            // planning
            placeBuildings();
            updateRoads();
            placeDecorations();
            manageCity();
            yield return timeBetweenPlanning;
        }
    }
    private void createRoadAroundBuilding(Building b)
    {
        // Only runs in a game that was not loaded from a save. Only buildings at or below
        // Storehouse class get trails.
        if (World.save == null)
        {
            Border[] border = Prototypes.buildingPrototypes[b.Type].pathmap.border;
            if (b.classification <= BuildingClass.Storehouse)
            {
                List<Tile> addedRoads = new List<Tile>();
                for (int i = 0; i < border.Length; i++) // For all borders
                {
                    if (border[i].type <= Border.Type.BuilderSlot) // that are walkin
                    {
                        // Each walk-in border tile adds its walkable cardinal neighbours once.
                        // addedRoads removes duplicates shared by adjacent borders.
                        Tile outside = border[i].tile(b.tile.X, b.tile.Y, b.rotated);
                        Tile[] neighbours = outside.GetNeighbours(true); // for all cardinal neighbours
                        for (int o = 0; o < neighbours.Length; o++)
                        {
                            if (neighbours[o] != null && neighbours[o].MovementCost > 0 // if walkable
                                   && !addedRoads.Contains(neighbours[o]))  // and not added yet
                            {
                                addedRoads.Add(neighbours[o]);
                            }
                        }
                    }
                }
                for (int i = 0; i < addedRoads.Count; i++) // add all important roads
                {
                    me.CreatePlan("Trail", addedRoads[i]);
                }
            }
        }
    }

    /// <summary>
    /// Decides which buildings should be placed and in what order,
    /// and adds them to a build queue
    /// </summary>
    private void placeBuildings()
    {
        // Adds a house outside the fixed order when at most one house decision is pending, fewer
        // than 5 spare beds remain, and carriers are short.
        if (HowManyDecisions(house, 0) <= 1 && me.beds - me.bedsRq < 5 && !EnoughCarriers())
        {
            BuildBuilding(house);
        }
        // setup
        buildOrder(house, 2);
        buildOrder(food_shop, 1);
        if (me.type == FactionType.AI_Hard) buildOrder(clothing_shop, 1);
        // Food production
        buildOrder(house, 4);
        buildOrder(woodcutter, 2);
        buildOrder(stonecutter, (me.type == FactionType.AI_Hard)? 3 : 2);
        buildOrder(well, 1);
        // Protection + More food
        if (!buildOrder(woodcutter, 3)) return;
        if (!buildOrder(me.type >= FactionType.AI_Hard ? garrison_2 : garrison_1, 1)) return;
        buildOrder(grain_farm, 3);
        if (me.character.barnAnimal != Ware.Sheep)
        {
            buildOrder(flax_farm, 3); // sheeps give wool and food but collide with flax => build one flax extra
        }
        else
        {
            buildOrder(flax_farm, 2);
        }
        if (!buildOrder(grain_farm, 4)) return;
        if (!buildOrder(garrison_1, me.type >= FactionType.AI_Hard ? 1 : 2)) return;
        buildOrder(doctor, 1);
        buildOrder(cattle_farm, 2);
        if (!buildOrder(grain_farm, 2 + (int)me.type)) return;
        buildOrder(cattle_farm, (int)me.type); // extra cattle farm on normal and hard
        buildOrder(fabric_maker, 2); // more if production cant keep up
        buildOrder(primary_food_processor, 1);
        buildOrder(secondary_food_processor, 2);
        buildOrder(paper_maker, 1);
        if (!buildOrder(garrison_1, me.type >= FactionType.AI_Hard ? 2 : 3)) return;
        buildOrder(well, 2);
        buildOrder(secondary_food_maker, 1);
        buildOrder(primary_food_maker, 1);
        buildOrder(clothing_maker, 1);
        buildOrder(clothing_shop, 1);
        if (!buildOrder(gearmaker_1, 1)) return;
        buildOrder(luxurious_food_maker, 1);
        buildOrder(barracks, 1);
        if (!buildOrder(garrison_1, me.type >= FactionType.AI_Hard ? 3 : 4)) return;
        // cutting here if easy AI
        if (me.type == FactionType.AI_Easy) return;
        buildOrder(well, 3);
        buildOrder(primary_food_processor, 2);
        buildOrder(primary_food_maker, 2);
        // hard AI wont fall behind if theres loads of iron
        if (me.type == FactionType.AI_Hard)
        {
            buildOrder(charcoal_maker, 2);
            buildOrder(mine, 3, 1); // have extra mines for ore
            buildOrder(smeltery, 1);
            if (!buildOrder(gearmaker_2, 1)) return; // helps with garrison strength
            buildOrder(secondary_food_maker, 2);
            buildOrder(secondary_food_processor, 3);
            if (!buildOrder(garrison_2, 2)) return; // T2 garrison
        }
        // epic wealth + happiness
        buildOrder(alcohol_maker, 1);
        buildOrder(paper_maker, 1);
        if (!buildOrder(garrison_1, me.type >= FactionType.AI_Hard ? 4 : 5)) return;
        buildOrder(library, 1);
        buildOrder(clothing_maker, 2);
        buildOrder(furniture_shop, 1);
        if (!buildOrder(furniture_maker, 1)) return;
        buildOrder(gearmaker_1, 2);
        buildOrder(alcohol_maker, 2);
        buildOrder(woodcutter, 3);
        // cutting plans here if normal AI
        if (me.type == FactionType.AI_Normal) return;
        buildOrder(woodcutter, 4);
        buildOrder(alcohol_maker, 3);
        buildOrder(jewelry_maker, 1);
        buildOrder(storehouse, 1);
        buildOrder(well, 4);
        buildOrder(mine, 1);
        buildOrder(jewelry_maker, 1);
    }
    /// <summary>
    /// Returns true when the target count is already met, or when the step is skipped (null type,
    /// zero amount, or an empty garrison exists). Returns false while buildings are still missing,
    /// which lets placeBuildings stop at gating steps.
    /// </summary>
    private bool buildOrder(string type, int amount, byte mode = 0)
    {
        if (type == null || amount == 0)
        {
            return true;
        }
        // Any existing garrison with no occupants counts as enough, so no further garrison is
        // ordered until it is manned.
        if (type == garrison_1 || type == garrison_2) // don't need another if garrison is empty
        {
            bool isEmpty = false;
            me.myBuildings.Iterate((Building b) =>
            {
                if (b.Type == garrison_1 || b.Type == garrison_2)
                {
                    if (b.GetComponent<Garrison>().IsEmpty)
                    {
                        isEmpty = true;
                        return;
                    }
                }
            });
            if (isEmpty) return true;
        }
        // For a single building, any existing building or plan counts. A task is queued only if
        // none of that type and mode is already waiting.
        if (amount == 1)
        { // easy case
            if (HasBuilding(type, mode))
            {
                return true;
            }
            else if (!AlreadyDecidingOn(type, mode))
            {
                BuildBuilding(type, mode);
            }
            return false;
        }
        // amount > 0
        int buildingAmount = AmountOfBuildings(type, mode);
        // Queued decisions are added only after this check. A type that is still only queued
        // therefore keeps returning false and keeps blocking the later gates.
        if (buildingAmount >= amount) return true;
        buildingAmount += HowManyDecisions(type, mode);
        for (int i = buildingAmount; i < amount; i++)
        {
            BuildBuilding(type, mode);
        }
        return false;
    }

    /// <summary>
    /// Goes through the list of roads and upgrades/connects them
    /// </summary>
    private void updateRoads()
    {
        // Road upgrades start only once the city has 20 buildings.
        if (me.myBuildings.Count() < 20) return;
        foreach (var pair in myRoads)
        {
            Tilework t = pair.Key;
            int w = t.tile.X;
            int h = t.tile.Y;
            // if road is stepped on, then create plan to build road
            if (t.Type == "Trail" && Prototypes.tileworkPrototypes["Road"].IsPlacementValid(t.tile, me) && pair.Value >= 1000 / (int)me.type)
            {
                me.CreatePlan("Road", t.tile);
            }
            if (World.me.influenceMap.avoidBuilding[w, h] <= 0 && // not free land
                World.me.influenceMap.getInfluenceOf(t.tile, me) >= 8)
            {
                if (t.tile.North()?.building?.IsHousing() != false && // northern side is not inhabited
                t.tile.East()?.building?.IsHousing() != false && // eastern side is not inhabited
                t.tile.South()?.building?.IsHousing() != false && // southern side is not inhabited
                t.tile.West()?.building?.IsHousing() != false)// western side is not inhabited
                {
                }
            }
        }
    }

    private void tryConnectRoadsAt(Tile origin)
    {
        // For each diagonal, a trail is planned on the next tile (and the one beyond) only when
        // those tiles and their sides are free. A road or road plan must also lie further along,
        // so the new trail joins it.
        Tile next = origin.NorthEast();
        if (isOkayForRoad(next) && isOkayForRoad(next.SouthEast()) && isOkayForRoad(next.NorthWest()) && isOkayForRoad(next.NorthEast()))
        {
            if (isRoad(next.NorthEast(1)))
            {
                me.CreatePlan("Trail", next);
                me.CreatePlan("Trail", next.NorthEast());
            }
            else if (isRoad(next.NorthEast()))
            {
                me.CreatePlan("Trail", next);
            }
        }
        next = origin.SouthEast();
        if (isOkayForRoad(next) && isOkayForRoad(next.NorthEast()) && isOkayForRoad(next.SouthWest()) && isOkayForRoad(next.SouthEast()))
        {
            if (isRoad(next.SouthEast(1)))
            {
                me.CreatePlan("Trail", next);
                me.CreatePlan("Trail", next.SouthEast());
            }
            else if (isRoad(next.SouthEast()))
            {
                me.CreatePlan("Trail", next);
            }
        }
        next = origin.SouthWest();
        if (isOkayForRoad(next) && isOkayForRoad(next.NorthWest()) && isOkayForRoad(next.SouthEast()) && isOkayForRoad(next.SouthWest()))
        {
            if (isRoad(next.South(1)))
            {
                me.CreatePlan("Trail", next);
                me.CreatePlan("Trail", next.SouthWest());
            }
            else if (isRoad(next.SouthWest()))
            {
                me.CreatePlan("Trail", next);
            }
        }
        next = origin.NorthWest();
        if (isOkayForRoad(next) && isOkayForRoad(next.NorthWest()) && isOkayForRoad(next.SouthWest()) && isOkayForRoad(next.NorthEast()))
        {
            if (isRoad(next.NorthWest(1)))
            {
                me.CreatePlan("Trail", next);
                me.CreatePlan("Trail", next.NorthWest());
            }
            else if (isRoad(next.NorthWest()))
            {
                me.CreatePlan("Trail", next);
            }
        }
    }

    /// <summary>
    /// Helper method to tell if a tile is a road
    /// </summary>
    /// <param name="t">tile to look at</param>
    /// <returns></returns>
    private bool isRoad(Tile t)
    {
        if (t == null) return false;
        // Tiles with a road network count only if the tilework or building there belongs to this
        // faction. Otherwise a planned road on the tile also counts.
        if (t.roadNetwork == null || (t.tilework?.Faction != me && t.building?.Faction != me))
        {
            return me.myPlans.TryGetPlans(t.X, t.Y, out Structure pl) ? pl.IsRoad() : false;
        }
        return true;
    }
    private bool isOkayForRoad(Tile t)
    {
        // Needs an empty tile, with no existing road and no plan, where a Trail could be placed.
        return t != null && t.tilework == null && Prototypes.tileworkPrototypes["Trail"].IsPlacementValid(t, me) && !t.IsRoad() && me.myPlans.GetPlansAt(t.X, t.Y) == null;
    }

    /// <summary>
    /// Helper method to efficiently update the ware distribution
    /// without having to do book keeping,
    /// by narrowing down the accepted wares to the once we need
    /// </summary>
    /// <param name="b">The building we are updating</param>
    private void updateWareDistribution(Building b)
    {
        if (b.GetWareCount(Ware.Timber) >= 100)
        {
            if (!b.IsWareDisabled(Ware.Timber)) { me.ToggleWare(b, Ware.Timber); }
        }
        else if (b.IsWareDisabled(Ware.Timber)) { me.ToggleWare(b, Ware.Timber); }
        if (b.GetWareCount(Ware.Stones) >= 100)
        {
            if (!b.IsWareDisabled(Ware.Stones)) { me.ToggleWare(b, Ware.Stones); }
        }
        else if (b.IsWareDisabled(Ware.Stones)) { me.ToggleWare(b, Ware.Stones); }
        if (b.GetWareCount(Ware.Grain) >= 20)
        {
            if (!b.IsWareDisabled(Ware.Grain)) { me.ToggleWare(b, Ware.Grain); }
        }
        else if (b.IsWareDisabled(Ware.Grain)) { me.ToggleWare(b, Ware.Grain); }
        if (b.GetWareCount(Ware.Flax) >= 5)
        {
            if (!b.IsWareDisabled(Ware.Flax)) { me.ToggleWare(b, Ware.Flax); }
        }
        else if (b.IsWareDisabled(Ware.Flax)) { me.ToggleWare(b, Ware.Flax); }
        if (b.GetWareCount(Ware.Fabric) >= 10)
        {
            if (!b.IsWareDisabled(Ware.Fabric)) { me.ToggleWare(b, Ware.Fabric); }
        }
        else if (b.IsWareDisabled(Ware.Fabric)) { me.ToggleWare(b, Ware.Fabric); }
        if (b.GetWareCount(Ware.Meat) >= 15)
        {
            if (!b.IsWareDisabled(Ware.Meat)) { me.ToggleWare(b, Ware.Meat); }
        }
        else if (b.IsWareDisabled(Ware.Meat)) { me.ToggleWare(b, Ware.Meat); }
        if (b.GetWareCount(Ware.Hides) >= 5)
        {
            if (!b.IsWareDisabled(Ware.Hides)) { me.ToggleWare(b, Ware.Hides); }
        }
        else if (b.IsWareDisabled(Ware.Hides)) { me.ToggleWare(b, Ware.Hides); }

        // These wares are never accepted by storage. The toggle fires only while the ware is still
        // enabled.
        if (!b.IsWareDisabled(Ware.Flour)) { me.ToggleWare(b, Ware.Flour); }
        if (!b.IsWareDisabled(Ware.Milk)) { me.ToggleWare(b, Ware.Milk); }
        if (!b.IsWareDisabled(Ware.Eggs)) { me.ToggleWare(b, Ware.Eggs); }
        if (!b.IsWareDisabled(Ware.Raw_Chestnuts)) { me.ToggleWare(b, Ware.Raw_Chestnuts); }
        if (!b.IsWareDisabled(Ware.Charcoal)) { me.ToggleWare(b, Ware.Charcoal); }
        if (!b.IsWareDisabled(Ware.Wooden_Weapons)) { me.ToggleWare(b, Ware.Wooden_Weapons); }
        if (!b.IsWareDisabled(Ware.Light_Armor)) { me.ToggleWare(b, Ware.Light_Armor); }
        if (b.GetWareCount(Ware.Loaves) >= 100)
        {
            if (!b.IsWareDisabled(Ware.Loaves)) { me.ToggleWare(b, Ware.Loaves); }
        }
        else if (b.IsWareDisabled(Ware.Loaves)) { me.ToggleWare(b, Ware.Loaves); }
        if (b.GetWareCount(Ware.Omelettes) >= 70)
        {
            if (!b.IsWareDisabled(Ware.Omelettes)) { me.ToggleWare(b, Ware.Omelettes); }
        }
        else if (b.IsWareDisabled(Ware.Omelettes)) { me.ToggleWare(b, Ware.Omelettes); }

        if (b.GetWareCount(Ware.Fish) >= 60)
        {
            if (!b.IsWareDisabled(Ware.Fish)) { me.ToggleWare(b, Ware.Fish); }
        }
        else if (b.IsWareDisabled(Ware.Fish)) { me.ToggleWare(b, Ware.Fish); }
        if (b.GetWareCount(Ware.Clothing) >= 50)
        {
            if (!b.IsWareDisabled(Ware.Clothing)) { me.ToggleWare(b, Ware.Clothing); }
        }
        else if (b.IsWareDisabled(Ware.Clothing)) { me.ToggleWare(b, Ware.Clothing); }
        if (b.GetWareCount(Ware.Furniture) >= 50)
        {
            if (!b.IsWareDisabled(Ware.Furniture)) { me.ToggleWare(b, Ware.Furniture); }
        }
        else if (b.IsWareDisabled(Ware.Furniture)) { me.ToggleWare(b, Ware.Furniture); }
    }

    /// <summary>
    /// Decides where on the map to put flower beds, and then places them.
    /// This in turn makes it more appealing to live in our city.
    /// </summary>
    private void placeDecorations()
    {
        // Flower beds start only after 15 buildings, and only for housing with appeal of 10 or
        // less.
        if (me.myBuildings.Count() < 15) return;
        Building[] housing = me.myBuildings.Where((Building b) => { return b.IsHousing(); });
        int timberHas = AmountOfWare(Ware.Timber);
        for (int i = 0; i < housing.Length; i++)
        {
            if (housing[i].GetAppeal() <= 10) // no appeal => add flowers
            {
                BuildingPrototype housingProto = Prototypes.buildingPrototypes[housing[i].Type];
                for (int currentBorder = 0; currentBorder < housingProto.pathmap.border.Length; currentBorder++)
                { // for all borders
                    Tile around = housingProto.pathmap.border[currentBorder].tile(housing[i].tile.X, housing[i].tile.Y, housing[i].rotated);
                    // The housing's outside tile is left free so the house keeps its road
                    // connection.
                    if (around != housing[i].outsideTile)
                    { // that are not connect road
                        if (around.tilework == null && me.myPlans.GetPlansAt(around.X, around.Y) == null)
                        { // have no tilework or are already planned to do
                            Tilework flower;
                            int rng = UnityEngine.Random.Range(0, 4);
                            if (rng == 0)
                            {
                                flower = Prototypes.tileworkPrototypes["Yellow_Flower_Bed"];
                            }
                            else if (rng == 1)
                            {
                                flower = Prototypes.tileworkPrototypes["Blue_Flower_Bed"];
                            }
                            else if (rng == 2)
                            {
                                flower = Prototypes.tileworkPrototypes["Purple_Flower_Bed"];
                            }
                            else
                            {
                                flower = Prototypes.tileworkPrototypes["Red_Flower_Bed"];
                            }
                            if (flower.IsPlacementValid(around, me))
                            {
                                me.CreatePlan(flower.Type, around);
                                // Each planned bed is counted against the timber estimate. Once
                                // the estimate drops below 60, planning stops at the next border
                                // that gets no bed. For example, with 62 timber, two beds are
                                // planned and then planning stops.
                                timberHas--;
                                continue;
                            }
                        }
                        if (timberHas < 60)
                        {
                            return;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Destroys buildings that are not usefull anymore:
    /// i.e. all stone is depleated or have no more food to survive off
    /// </summary>
    private void manageCity()
    {
        // Quarries and mines are demolished only when none of their wares are available or
        // reserved and their resource is gone.
        if (me.myBuildings.Count() < 15) return;
        Building[] housing = me.myBuildings.Where((Building b) => { return b.classification == BuildingClass.Stonecutters || b.classification == BuildingClass.Mine; });
        for (int i = 0; i < housing.Length; i++)
        {
            bool demolish = true;
            Building target = housing[i];
            target.IterateOverWares((Ware w, WareInfo info) =>
            {
                if (info.available > 0 || info.reserved > 0)
                {
                    demolish = false;
                    return;
                }
            });
            if (demolish) // might be the case
            {
                if (target.classification == BuildingClass.Mine)
                {
                    // The ore tile checked depends on rotation: north-east when unrotated,
                    // north-west when rotated.
                    demolish = (!target.rotated && target.tile.NorthEast().doodad.ore == Ware.NONE) || (target.rotated && target.tile.NorthWest().doodad.ore == Ware.NONE);
                }
                else
                {
                    // A stonecutter is removed when no Stone doodad is found within its first
                    // job's radius.
                    demolish = World.me.SearchForDoodads(target.tile, target.jobs[0].radius, "Stone", out List<Tile> dood).Count == 0 || dood.Count == 0;
                }
            }
            if (demolish)
            {
                me.DestroyBuilding(target);
            }
        }
    }

    /// <summary>
    /// Sets behaviour depending on economic state,
    /// i.e. adjust taxes, housing, rations, schedule etc.
    /// </summary>
    private IEnumerator Administrate()
    {
        while (!me.IsDefeated())
        {
            if (World.me.paused) yield return null;
            int coins = me.Coins;
            // Tax stays within 0 to 6. It drops when satisfaction is 5 or lower and there are at
            // least 500 coins, or whenever coins reach 10000. It rises when satisfaction is 10 or
            // higher with at most 2000 coins, or whenever coins fall to 500 or fewer.
            if (me.taxRate > 0 && (me.averageSatisfaction <= 5 && coins >= 500 || coins >= 10000))
            {
                me.ChangeTaxes(me.taxRate - 1);
            }
            else if(me.taxRate < 6 && (me.averageSatisfaction >= 10 && coins <= 2000 || coins <= 500))
            {
                me.ChangeTaxes(me.taxRate + 1);
            }
            // The coins variable is reused to hold total food. Rations go up above 2 food per
            // unit, down at zero, and otherwise stay at the default. For example, 10 units with 21
            // food give rations of 1.
            coins = AmountOfFood();
            if (coins > me.myUnits.Count() * 2)
            {
                me.ChangeRations(1);
            }
            else if (coins <= 0)
            {
                me.ChangeRations(-1);
            }
            else
            {
                me.ChangeRations(0);
            }
            yield return timeBetweenAdministrating;
        }
    }

    private void reconnectRoadsAroundHouse(Tile tile)
    {
        Building b = tile.building;
        // Runs once every tile of the building is prepared. Until then the handler stays
        // subscribed and returns early.
        if (!b.AreAllTilesPrepared())
        {
            return;
        }
        Border[] border = Prototypes.buildingPrototypes[b.Type].pathmap.border;
        List<RoadNetwork> networks = new List<RoadNetwork>();
        Tile connecter = null;
        List<Tile> others = new List<Tile>();
        for (int i = 0; i < border.Length; i++) // For all borders
        {
            if (border[i].type <= Border.Type.BuilderSlot) // that are walkin
            {
                Tile outside = border[i].tile(b.tile.X, b.tile.Y, b.rotated);
                // The first walk-in border on the starting network is the anchor. Other borders on
                // that network, plus one border per separate network, are joined to it by trails.
                if (outside.roadNetwork == me.startingLocation.roadNetwork)
                {
                    if (connecter == null)
                    {
                        connecter = outside;
                    }
                    else {
                        others.Add(outside);
                    }
                }
                if (outside.roadNetwork != null && outside.roadNetwork != me.startingLocation.roadNetwork &&
                      !networks.Contains(outside.roadNetwork))
                { // road network
                    networks.Add(outside.roadNetwork);
                    others.Add(outside);
                }
            }
        }
        // With no border on the starting network, the first other network becomes the anchor.
        if (connecter == null && others.Count > 0)
        {
            connecter = others[0];
            others.RemoveAt(0);
        }
        for (int i = 0; i < others.Count; i++)
        {
            DirectRoadPathfinder p = new DirectRoadPathfinder(me, connecter, others[i]);
            // When no path is found, that link is skipped and the remaining networks are still
            // tried.
            if (p.path == null)
            {
                Debug.LogError($"Failed to connect networks from {connecter.X}, {connecter.Y} to {others[i].X}, {others[i].Y}");
                continue;
            }
            while (p.path.Count > 0)
            {
                me.CreatePlan("Trail", p.path.Dequeue());
            }
        }
        // The handler removes itself after one successful pass.
        b.cbOnTilePrepared -= reconnectRoadsAroundHouse;
    }
}
