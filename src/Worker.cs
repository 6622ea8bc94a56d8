/*
 * Drives a unit employed at a building through its job cycle. While the unit is idle on the
 * workplace tile, Tick asks the workplace for a job every WorkerLookupTime ticks. InitializeJob
 * then reserves the target, walks out if needed, consumes the recipe and scales the work time.
 * DoWork counts that time down once the unit stands on its destination. EndWork applies the job's
 * effect to the world, then creates products at the workplace, moves on to another planting spot
 * or harvest target, or walks home carrying the product, which DoWork turns into wares on arrival.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class Worker : u_Component
{
    /// <summary>
    /// The job being carried out, or null when free; its time and site fields change as work
    /// progresses.
    /// </summary>
    private Job currJob;
    /// <summary>
    /// Ticks left until the next job lookup.
    /// </summary>
    private short timer;
    /// <summary>
    /// Crops gathered on the current harvesting trip; turned into that many products at the
    /// workplace.
    /// </summary>
    private byte carriedAmount;
    public bool isFemale;

    /// <summary>
    /// Returns a fresh component with default state; neither the unit nor the prototype is read, so
    /// isFemale starts false.
    /// </summary>
    public override u_Component Copy(Unit me, UnitPrototype proto)
    {
        return new Worker();
    }

    public override void Tick(Unit me, int tickCount)
    {
        if (me.workplace == null || me.workplace.disabled)
        {
            return;
        }

        // An idle unit that is off its workplace tile and standing on no building walks back
        // first.
        if (me.State == State.Idle && me.tile.building == null && me.tile != me.workplace.tile)
        {
            Debug.LogWarning(string.Format("{0} ({1}) is idle while having a me.workplace to return to", me.Id, me.Type));
            me.MoveTo(me.workplace.tile, false, "Walk");
            return;
        }

        if (this.currJob == null && me.tile == me.workplace.tile && me.State == State.Idle)
        {
            // timer starts at 0, so the first idle tick already reaches the lookup; afterwards one
            // lookup happens every WorkerLookupTime ticks.
            this.timer--;

            if (this.timer <= 0)
            {
                this.timer = Constants.WorkerLookupTime;
                this.LookForJob(me);
            }
        }
        else if (this.currJob != null && me.tile == me.destTile && me.tile == me.nextTile)
        {
            // Work only advances when the unit is neither mid-step nor heading elsewhere.
            this.DoWork(me);
        }
    }

    /// <summary>
    /// Lets a job be pushed to the worker. It is accepted only when the worker is idle and free;
    /// otherwise it is dropped, with an error if a job is already held.
    /// </summary>
    public void RecieveJob(Unit me, Job job)
    {
        if (this.currJob != null)
        {
            Debug.LogError(string.Format("{0} recieved a job while already having one ({1}, {2}, {3})", me, me.tile.X, me.tile.Y,
                me.State));
            return;
        }

        if (me.State == State.Idle)
        {
            this.currJob = job;
            this.InitializeJob(me);
        }
    }

    private void LookForJob(Unit me)
    {
        // GetJob may return null, leaving the worker idle until the timer runs out again.
        this.currJob = me.workplace.GetJob(me);

        if (this.currJob != null)
        {
            this.InitializeJob(me);
        }
    }

    private void UseRecipe(Unit me)
    {
        if (this.currJob.recipe != null)
        {
            // One unit is used per recipe entry, so a ware listed twice is used twice.
            for (int i = 0; i < this.currJob.recipe.Length; i++)
            {
                me.workplace.UseWare(this.currJob.recipe[i], 1);
            }
        }
    }

    private void CreateProducts(Unit me)
    {
        // Feeding cattle consumes its recipe but yields nothing here. Harvests create
        // carriedAmount units of the first product, so 3 crops carried give 3; other jobs create
        // one unit per product entry.
        if (this.currJob.products != null && this.currJob.type != JobType.Inside_Feed_Cattle)
        {
            if (this.currJob.IsCropsHarvesting())
            {
                me.workplace.CreateWare(this.currJob.products[0], this.carriedAmount);
            }
            else
            {
                for (int i = 0; i < this.currJob.products.Length; i++)
                {
                    me.workplace.CreateWare(this.currJob.products[i], 1);
                }
            }
        }
    }

    private void InitializeJob(Unit me)
    {
        this.carriedAmount = 0;
        if (this.currJob.targetDoodad != null)
        {
            this.currJob.targetDoodad.ReserveWork();
        }

        // Planting walks to the first spot and drops it from the list, so workTiles holds only the
        // spots still to plant when EndWork looks for the next one.
        if (this.currJob.workTiles != null && this.currJob.workTiles.Count > 0)
        { 
            this.currJob.workTiles[0].reservedWork = true;
            me.IsHidden = true;
            me.MoveTo(this.currJob.workTiles[0], false, currJob.GetWalkAnim());
            this.currJob.workTiles.RemoveAt(0);
        }
        else if (this.currJob.workTile != me.workplace.tile)
        {
            // Reached only for jobs whose workTile differs from the workplace tile, since inside
            // and mine jobs skip movement entirely; a null workTile cancels the job and frees its
            // doodad.
            if (this.currJob.workTile == null)
            {
                Debug.LogError(string.Format("currJob.workTile was null at {0} {1}", me, currJob.type));
                this.currJob.targetDoodad?.UnreserveWork();
                this.currJob = null;
                return;
            }

            me.IsHidden = true;
            me.MoveTo(this.currJob.workTile, false, currJob.GetWalkAnim());
            // MoveTo leaves the state unchanged when no path is found; that is used here to detect
            // an unreachable tile before the work tile is reserved or the recipe consumed.
            if (me.State != State.Moving)
            {
                Debug.LogWarning(string.Format("{0} {1} can not walk into their worktile at {2}", me.Id, me.Type, currJob.workTile));
                this.currJob.targetDoodad?.UnreserveWork();
                // Visibility is restored to whether the unit stands inside a complete building
                // whose collision makes that tile unwalkable.
                me.IsHidden = me.tile.building?.complete == true && !me.tile.building.IsCollisionWalkable(me.tile);
                this.currJob = null;
                return;
            }
            this.currJob.workTile.reservedWork = true;
        }

        // The recipe is consumed only after the site has proved reachable, and the time is scaled
        // once per job.
        this.UseRecipe(me);
        this.currJob.time = this.CalculateWorkTime(me, this.currJob.time);
    }

    private void StartWork(Unit me)
    {
        me.State = State.Working;
        // Direction enum values are assumed contiguous: crop jobs facing N/E/S/W are turned
        // one step to the next direction.
        if ((me.Direction == Direction.N || me.Direction == Direction.E || me.Direction == Direction.S ||
             me.Direction == Direction.W) &&
            (this.currJob.IsCropsHarvesting() || this.currJob.IsCropsPlanting()))
        {
            me.Direction++;
        }
        else
        {
            // Fishers face the first water tile found among their neighbours.
            if (this.currJob.type == JobType.Fishing)
            {
                Tile[] neighbs = me.tile.GetNeighbours();
                for (int i = 0; i < neighbs.Length; i++)
                {
                    if (neighbs[i] != null && neighbs[i].IsWater())
                    {
                        me.Direction = me.tile.DirectionTo(neighbs[i]);
                        break;
                    }
                }
            }
            else if (this.currJob.targetDoodad != null && me.tile != this.currJob.targetDoodad.tile &&
                     this.currJob.type != JobType.Mine)
            {
                // Other jobs face their target doodad unless standing on it; mines keep their
                // direction.
                me.Direction = me.tile.DirectionTo(this.currJob.targetDoodad.tile);
            }
        }

        if (this.currJob.IsInside() || this.currJob.type == JobType.Mine)
        {
            // Inside and mine jobs also animate the building; EndWork clears this when no other
            // inhabitant is still working.
            me.workplace.Animation = "Work";
        }

        me.Animation = this.currJob.GetWorkAnim(me);
    }

    private void DoWork(Unit me)
    {
        // If the destination has become unreachable, the job is abandoned and its reservations are
        // released.
        if (me.tile != me.destTile && !me.CanMoveTo(me.destTile))
        {
            this.AbandonAction(me);
            return;
        }

        if (this.currJob.time > 0)
        {
            if (me.State != State.Working)
            {
                this.StartWork(me);
            }

            // Each tick removes 3 plus the faction's rations, so time 30 with rations 2 takes 6
            // ticks.
            this.currJob.time = (short) (this.currJob.time - (3 + me.Faction.rations));
            if (this.currJob.time <= 0)
            {
                this.EndWork(me);
            }
        }
        else if (me.carriedWare != Ware.NONE && me.tile == me.workplace.tile && me.destTile == me.workplace.tile)
        {
            // Reached when the job time is spent and the worker has walked back carrying a
            // product; the carried wares are created at the workplace and the job ends.
            if (this.currJob != null)
            {
                this.CreateProducts(me);
            }

            me.carriedWare = Ware.NONE;
            this.currJob = null;
        }
    }

    private void EndWork(Unit me)
    {
        // The unit's current tile is the work tile, so its reservation ends here.
        me.tile.reservedWork = false;
        switch (this.currJob.type)
        {
            case JobType.Tree_Plant:
                // A new tree turns dirt under it, and on neighbour indices 0, 1 and 5, into grassy
                // dirt; null neighbours are skipped.
                Doodad tree = World.me.CreateDoodad("Tree", me.tile, me.tile.GetTreeVariation(), 0, 0);
                if (tree != null)
                {
                    Tile[] neighbours = tree.tile.GetNeighbours();
                    if (tree.tile.Type == TileType.Dirt)
                    {
                        tree.tile.Type = TileType.GrassyDirt;
                    }

                    if (neighbours[0]?.Type == TileType.Dirt)
                    {
                        neighbours[0].Type = TileType.GrassyDirt;
                    }

                    if (neighbours[1]?.Type == TileType.Dirt)
                    {
                        neighbours[1].Type = TileType.GrassyDirt;
                    }

                    if (neighbours[5]?.Type == TileType.Dirt)
                    {
                        neighbours[5].Type = TileType.GrassyDirt;
                    }
                }

                break;

            case JobType.Fishing:
                if (this.currJob.targetDoodad != null)
                {
                    this.currJob.targetDoodad.Damage();
                }
                else
                {
                    Debug.LogError(string.Format("No fish to catch {0}", me));
                }

                break;
            case JobType.Grain_Plant:
                World.me.CreateDoodad("Grain", me.tile);
                break;
            case JobType.Flax_Plant:
                World.me.CreateDoodad("Flax", me.tile);
                break;
            case JobType.Cabbage_Plant:
                World.me.CreateDoodad("Cabbage", me.tile);
                break;
            case JobType.Tree_Cut:
                if (this.currJob.targetDoodad != null)
                {
                    me.SendGraphicsMessage("PlaySound", 1); // index in SoundStore.actions["Woodcutter"]: 1 is chopping-wood
                    this.currJob.targetDoodad.Destroy();
                    // The stump reuses the felled tree's variation.
                    World.me.CreateDoodad("Stump", this.currJob.targetDoodad.tile,
                        this.currJob.targetDoodad.variation);
                }
                else
                {
                    Debug.LogError(string.Format("No tree to cut {0}", me));
                }

                break;
            case JobType.Grain_Harvest:
            case JobType.Flax_Harvest:
            case JobType.Cabbage_Harvest:
                if (this.currJob.targetDoodad != null)
                {
                    this.currJob.targetDoodad.Destroy();
                    // Annual crops are destroyed and replaced by a doodad named after their type
                    // with "_Remains" appended.
                    World.me.CreateDoodad(this.currJob.targetDoodad.Type + "_Remains",
                        this.currJob.targetDoodad.tile, this.currJob.targetDoodad.variation);
                    this.carriedAmount++;
                }

                break;
            case JobType.Wine_Harvest:
            case JobType.Hop_Harvest:
            case JobType.Chestnut_Harvest:
            case JobType.Apple_Harvest:
                if (this.currJob.targetDoodad != null)
                {
                    // Perennial crops stay in place and only have their growth reset.
                    this.currJob.targetDoodad.ResetGrowth();
                    this.carriedAmount++;
                }
                else
                {
                    Debug.LogError(string.Format("Nothing to harvest {0}", me));
                }

                break;
            case JobType.Stone_Cut:
                if (this.currJob.targetDoodad != null)
                {
                    this.currJob.targetDoodad.Damage();
                    // Damage may remove the stone; when the tile no longer holds it, rocks with a
                    // random variation from 0 to 3 are placed.
                    if (this.currJob.targetDoodad.tile.doodad != this.currJob.targetDoodad)
                    {
                        World.me.CreateDoodad("Rocks", this.currJob.targetDoodad.tile,
                            (byte) UnityEngine.Random.Range(0, 4));
                    }
                }

                break;
            case JobType.Mine:
                // Mining yields one unit of the mountain's ore straight into the workplace.
                me.workplace.CreateWare(this.currJob.targetDoodad.ore, 1);
                this.currJob.targetDoodad.Damage();
                break;
        }

        // The target is released here; later steps may assign a new one.
        this.currJob.targetDoodad = null;

        // Jobs finished on the workplace tile create their products immediately rather than
        // carrying them.
        if (me.tile == me.workplace.tile)
        {
            this.CreateProducts(me);
            this.carriedAmount = 0;

            /* If no more workers is needed, reset animation */
            bool noMoreWorkersNeeded = true;
            // Scans the other inhabitants; if any is still Working, the building keeps its work
            // animation.
            if (me.workplace.HowManyInhabitants() > 1)
            {
                for (var i = me.workplace.HowManyInhabitants(); i-- > 0;)
                {
                    Unit worker = me.workplace.Inhabitant(i);
                    if (worker != me)
                    {
                        if (worker.State == State.Working)
                        {
                            noMoreWorkersNeeded = false;
                            break;
                        }
                    }
                }
            }

            me.State = State.Idle;
            me.Animation = "";

            /* Keep working if not hungry, not unsatisfied and without a disease */
            if (!me.IsHungry && me.satisfaction >= 0 && !me.HasModifier(ModifierType.Disease) &&
                currJob.recipe != null && currJob.recipe.Length > 0 && me.workplace.AllJobsAreInside() &&
                !this.currJob.RequiresRandomness())
            {
                // Chaining applies only to recipe jobs that need no random site, at a building
                // whose jobs are all inside. LookForJob consumes the next recipe and StartWork
                // resumes at once, skipping the idle lookup timer.
                this.currJob = null;
                this.LookForJob(me);
                if (this.currJob != null)
                {
                    this.StartWork(me);
                    return;
                }
            }

            if (noMoreWorkersNeeded)
            {
                me.workplace.Animation = "";
            }

            this.currJob = null;
            return;
        }

        // Outdoor jobs walk home holding their first product; for harvests this ware stands for
        // all carriedAmount units.
        if (this.currJob.products != null)
        {
            me.carriedWare = this.currJob.products[0];
        }

        if (this.currJob.IsCropsPlanting() || this.currJob.type == JobType.Tree_Plant)
        {
            if (this.currJob == null || this.currJob.workTiles == null)
            {
                return;
            }

            // Spots are popped from the front until one is unreserved and still valid for the
            // doodad; its time is reset from the prototype in the workplace's jobs array, indexed
            // by the job id.
            while (this.currJob.workTiles.Count > 0)
            {
                Tile workTile = this.currJob.workTiles[0];
                this.currJob.workTiles.RemoveAt(0);
                if (!workTile.reservedWork &&
                    Doodad.IsPlacementValid(this.currJob.GetDoodadForJob(), workTile))
                {
                    this.currJob.time = this.CalculateWorkTime(me, me.workplace.jobs[this.currJob.id].time);
                    
                    workTile.reservedWork = true;
                    me.MoveTo(workTile, false, this.currJob.GetWalkAnim());
                    return;
                }
            }
        }
        else if (this.currJob.IsCropsHarvesting() &&
                 this.carriedAmount < me.workplace.GetWareSpace(this.currJob.products[0]) &&
                 this.carriedAmount < 5)
        {
            // Orchard harvests search GetNeighbours(true) and other crops the tile's edges; the
            // first matching doodad with stock left becomes the next target. Up to five crops are
            // carried, fewer if the workplace has less space for the product.
            Tile[] searchArea = this.currJob.type == JobType.Apple_Harvest ||
                                this.currJob.type == JobType.Chestnut_Harvest
                ? me.tile.GetNeighbours(true)
                : me.tile.edges.ToArray();

            for (int i = 0; i < searchArea.Length; i++)
            {
                Doodad doodad = searchArea[i]?.doodad;
                if (doodad?.Type == this.currJob.GetDoodadForJob() && doodad.available > 0)
                {
                    doodad.ReserveWork();
                    me.MoveTo(doodad.tile, false, this.currJob.GetWalkAnim());
                    this.currJob.targetDoodad = doodad;
                    this.currJob.time = me.workplace.jobs[this.currJob.id].time;
                    return;
                }
            }
        }

        /* Return to workplace */
        if (me.tile != me.workplace.tile)
        {
            me.MoveTo(me.workplace.tile, false, this.currJob.GetWalkAnim());
        }

        // A job with products stays set so DoWork can create them when the unit arrives home;
        // without products the job ends now.
        if (this.currJob.products == null)
        {
            this.currJob = null;
        }
    }

    /// <summary>
    /// Releases the doodad and destination tile reservations and stops work or movement. It then
    /// sends any living unit back to its workplace when that building still occupies its own tile;
    /// otherwise movement is simply cancelled.
    /// </summary>
    public override void AbandonAction(Unit me)
    {
        if (this.currJob != null)
        {
            if (this.currJob.targetDoodad != null)
            {
                this.currJob.targetDoodad.UnreserveWork();
            }

            me.destTile.reservedWork = false;

            this.currJob = null;

            if (me.State == State.Working)
            {
                me.State = State.Idle;
                me.Animation = "";
            }
            else
            {
                me.AbandonMovement();
            }
        }

        /* Move to Workplace if possible */
        if (me.State != State.Dead)
        {
            if (me.workplace != null && me.workplace.tile.building == me.workplace)
            {
                me.MoveTo(me.workplace.tile, false, "Walk");
            }
            else
            {
                me.AbandonMovement();
            }
        }
    }

    /// <summary>
    /// A positive workplace customValue cuts a third off with integer division, so 30 becomes 20
    /// and 31 becomes 21.
    /// </summary>
    private short CalculateWorkTime(Unit me, short defaultTime)
    {
        if (me.workplace.customValue > 0)
        {
            defaultTime = (short) (defaultTime - (defaultTime / 3));
        }

        return defaultTime;
    }

    /// <summary>
    /// Builds the status text from the job type, falling back to an idle line in quotes when
    /// heading to or standing at the workplace; returns null otherwise.
    /// </summary>
    public override string GetActionDescription(Unit me)
    {
        if (this.currJob != null)
        {
            if (this.currJob.type == JobType.Tree_Cut && this.currJob.targetDoodad != null)
            {
                return TextTable.getValue("UNIT_STATE_WORKING1");
            }
            else if (this.currJob.type == JobType.Stone_Cut && this.currJob.targetDoodad != null)
            {
                return TextTable.getValue("UNIT_STATE_WORKING2");
            }
            else if (this.currJob.IsCropsHarvesting() && this.currJob.targetDoodad != null)
            {
                // The product name is looked up in the text table by its enum name and lowercased.
                return TextTable.getValue("UNIT_STATE_WORKING3") + " " + TextTable.getValue(this.currJob.products[0].ToString()).ToLower() + "...";
            }
            else if (this.currJob.type == JobType.Tree_Plant)
            {
                return TextTable.getValue("UNIT_STATE_WORKING4");
            }
            else if (this.currJob.type == JobType.Grain_Plant)
            {
                return TextTable.getValue("UNIT_STATE_WORKING5");
            }
            else if (this.currJob.type == JobType.Flax_Plant)
            {
                return TextTable.getValue("UNIT_STATE_WORKING6");
            }
            else if (me.State == State.Working)
            {
                return TextTable.getValue("UNIT_STATE_WORKING7");
            }

            // A job that is not yet being worked reports its raw product enum name, lowercased,
            // without a text table lookup.
            if (this.currJob.products != null)
            {
                return TextTable.getValue("UNIT_STATE_WORKING7") + " " + this.currJob.products[0].ToString().ToLower() +
                       ".";
            }
        }

        if (me.workplace != null && me.destTile == me.workplace.tile)
        {
            if (me.tile != me.workplace.tile)
            {
                return "\"" + TextTable.getValue("UNIT_STATE_IDLE3") + "\"";
            }
            else
            {
                return "\"" + TextTable.getValue("UNIT_STATE_IDLE4") + "\"";
            }
        }

        return null;
    }

    public override bool CustomQuery(Unit me, Query q)
    {
        if (base.CustomQuery(me, q))
        {
            return true;
        }

        // Only IsDoingJob is answered here, true while a job is held.
        return q == Query.IsDoingJob && this.currJob != null;
    }

    /// <summary>
    /// Rebuilds state from the array written by Save: [0] job index or -1, [1] timer, [2]
    /// carriedAmount and [3] 0 for female. With a job, [4] holds the target doodad id, [5] and [6]
    /// the workTile coordinates, and from [7] on coordinate pairs of workTiles. The job is rebuilt
    /// from the workplace's prototype, so the workplace must be set beforehand.
    /// </summary>
    public override void Load(Unit me, UnitData data, List<DeliveryData> loadedDeliveries, List<Widget> loadedWidgets,
        List<Tilework> loadedTileworks, List<Doodad> loadedDoodads)
    {
        int[] specificData;
        if (data.componentData.TryGetValue("Worker", out specificData))
        {
            if (specificData[0] >= 0 && me.workplace != null && me.workplace.jobs != null &&
                me.workplace.jobs.Length > specificData[0])
            {
                this.currJob = new Job(me.workplace.jobs[specificData[0]]);

                // The saved doodad is matched by id among the doodads loaded with it; -1 means
                // none.
                if (specificData[4] != -1)
                {
                    for (int i = 0; i < loadedDoodads.Count; i++)
                    {
                        if (loadedDoodads[i].Id == specificData[4])
                        {
                            this.currJob.targetDoodad = loadedDoodads[i];
                            break;
                        }
                    }
                }

                this.currJob.workTile = World.me.GetTile(specificData[5], specificData[6]);
                this.currJob.workTiles = new List<Tile>();
                // Pairs start at index 7, so one saved work tile gives length 9, and a length of
                // 11 yields tiles from (7,8) and (9,10).
                if (specificData.Length > 8)
                {
                    for (int i = 7; i < specificData.Length; i += 2)
                    {
                        this.currJob.workTiles.Add(World.me.GetTile(specificData[i], specificData[i + 1]));
                    }
                }
            }

            this.timer = (short) specificData[1];
            this.carriedAmount = (byte) specificData[2];
            this.isFemale = specificData[3] == 0;
        }
        else
        {
            Debug.LogError(string.Format("{0} is missing {1} data", me, this));
        }
    }

    public override void Save(UnitData data)
    {
        List<int> specificData = new List<int>();
        if (this.currJob != null)
        {
            // The job id is stored and later used as an index into the workplace's jobs array, so
            // ids must match positions there.
            specificData.Add(this.currJob.id);
        }
        else
        {
            specificData.Add(-1);
        }

        specificData.Add(this.timer);
        specificData.Add(this.carriedAmount);
        if (this.isFemale)
        {
            specificData.Add(0);
        }
        else
        {
            specificData.Add(1);
        }

        // Site data is written only when a job is held, matching the layout Load reads.
        if (this.currJob != null)
        {
            specificData.Add(this.currJob.targetDoodad != null ? this.currJob.targetDoodad.Id : -1);
            specificData.Add(this.currJob.workTile != null ? this.currJob.workTile.X : -1);
            specificData.Add(this.currJob.workTile != null ? this.currJob.workTile.Y : -1);
            if (this.currJob.workTiles != null)
            {
                for (int i = 0; i < this.currJob.workTiles.Count; i++)
                {
                    specificData.Add(this.currJob.workTiles[i].X);
                    specificData.Add(this.currJob.workTiles[i].Y);
                }
            }
        }

        data.componentData.Add("Worker", specificData.ToArray());
    }
}
