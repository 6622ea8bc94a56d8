/*
 * Describes a piece of work that a building hands to a worker: its type, the wares it consumes and
 * produces, a search radius and a work time. Initiliaze picks the site for a fresh copy. For
 * outdoor types it chooses random tiles or doodads near the building, for inside types the
 * building's own tile, and for mines the neighbouring mountain. The recipe and product helpers
 * count wares against a building's stock. The remaining methods map the job type to doodad names,
 * animation names and type groups used by the worker logic.
 */
using System.Collections.Generic;
using UnityEngine;

public class Job
{
    public byte id;
    public JobType type;
    /// <summary>
    /// Each array entry stands for one unit, so a ware listed twice is needed or made twice.
    /// </summary>
    public Ware[] recipe;
    public Ware[] products;
    public byte radius;
    /// <summary>
    /// Work duration; Worker counts it down in place, so a job instance being worked loses its
    /// starting value.
    /// </summary>
    public short time;
    public Tile workTile;
    public Doodad targetDoodad;
    /// <summary>
    /// Remaining planting targets; filled only for planting jobs and consumed from the front as
    /// each spot is planted.
    /// </summary>
    public List<Tile> workTiles;

    public Job(byte id, JobType type, Ware[] recipe, Ware[] products, byte radius, short time)
    {
        this.id = id;
        this.type = type;
        this.recipe = recipe;
        this.products = products;
        this.radius = radius;
        this.time = time;
    }

    /// <summary>
    /// Copy constructor for turning a prototype into a working instance. The site fields (workTile,
    /// targetDoodad, workTiles) start empty, and the recipe and products arrays are shared with the
    /// prototype rather than cloned. A null prototype is logged and leaves every field at its
    /// default.
    /// </summary>
    public Job(Job proto)
    {
        if (proto == null)
        {
            Debug.LogError("Trying to create a job from null");
            return;
        }

        this.id = proto.id;
        this.type = proto.type;
        this.recipe = proto.recipe;
        this.products = proto.products;
        this.radius = proto.radius;
        this.time = proto.time;
    }

    /**
     * Called immediately after job is generated to find the job site.
     * Returns false if job site can not be determined.
     */
    public bool Initiliaze(Building b)
    {
        // Inside jobs need no search; the worker stays on the building tile.
        if (IsInside())
        {
            this.workTile = b.tile;
            return true;
        }

        switch (this.type)
        {
            case JobType.Fishing:
                Lake lake = World.me.SearchForFishingSpots(b.tile, this.radius, out List<Tile> tiles);
                if (lake == null || tiles.Count == 0)
                {
                    return false;
                }

                // The standing tile is random, but the target is always the first fish in the lake
                // with stock left; with none available the job fails.
                this.workTile = tiles[Random.Range(0, tiles.Count)];
                for (int i = 0; i < lake.fish.Count; i++)
                {
                    if (lake.fish[i].available > 0)
                    {
                        this.targetDoodad = lake.fish[i];
                        break;
                    }
                }

                return this.targetDoodad != null;
            case JobType.Tree_Plant:
            case JobType.Grain_Plant:
            case JobType.Flax_Plant:
            case JobType.Cabbage_Plant:
                // Planting jobs set workTiles instead of workTile; the worker walks them one after
                // another.
                this.workTiles = World.me.SearchForPlantSpots(b.tile, this.radius, this.GetDoodadForJob());
                if (this.workTiles == null || this.workTiles.Count == 0)
                {
                    return false;
                }

                // Tree planting keeps at most five spots by removing random ones, so eight
                // candidates lose three.
                if (this.type == JobType.Tree_Plant)
                {
                    while (this.workTiles.Count > 5)
                    {
                        this.workTiles.RemoveAt(Random.Range(0, this.workTiles.Count));
                    }
                }

                return true;
        }

        if (this.type == JobType.Tree_Cut || this.type == JobType.Stone_Cut || this.IsCropsHarvesting())
        {
            List<Doodad> doodads = World.me.SearchForDoodads(b.tile, this.radius, this.GetDoodadForJob(),
                out List<Tile> stiles);
            if (doodads == null || doodads.Count == 0)
            {
                return false;
            }

            // stiles, when returned, runs parallel to doodads, so the same index gives the tile to
            // stand on for the chosen doodad.
            int index = Random.Range(0, doodads.Count);
            this.targetDoodad = doodads[index];
            if (stiles != null)
            {
                this.workTile = stiles[index];
            }
            else
            {
                this.workTile = this.targetDoodad.tile;
            }

            return true;
        }

        if (this.type == JobType.Mine)
        {
            // The mountain is looked up on the tile at Y-1 for a rotated mine and at X+1
            // otherwise.
            this.targetDoodad = b.rotated
                ? World.me.GetTile(b.tile.X, b.tile.Y - 1).doodad
                : World.me.GetTile(b.tile.X + 1, b.tile.Y).doodad;

            if (this.targetDoodad == null)
            {
                Debug.LogError(string.Format("Exception: {0} Mine ({1}, {2}) does not have a mountain adjacent to it",
                    b.Id, b.tile.X, b.tile.Y));
                return false;
            }

            // A mountain without ore gives no job, and unlike a missing mountain this is not
            // logged.
            if (this.targetDoodad.ore == Ware.NONE)
            {
                return false;
            }

            this.workTile = b.tile;
            return true;
        }

        // Types not handled above have no site and are rejected.
        return false;
    }

    /**
     * Returns how much of a given ware is required.
     */
    public int HowMuchIsRequired(Ware w)
    {
        // Counts entries; a recipe listing Hides twice and Grapes once gives 2 for Hides.
        int w_count = 0;
        for (int i = 0; i < this.recipe.Length; i++)
        {
            if (this.recipe[i] == w)
            {
                w_count++;
            }
        }

        return w_count;
    }

    public int HowMuchIsProduced(Ware r)
    {
        // Same counting as HowMuchIsRequired, over products.
        int product_amount = 0;
        for (int i = 0; i < this.products.Length; i++)
        {
            if (this.products[i] == r)
            {
                product_amount++;
            }
        }

        return product_amount;
    }

    public bool HasSpaceForProducts(Dictionary<Ware, WareInfo> wares)
    {
        // Products at or past Coins (Coins, Knowledge, Mana go to the faction) are not
        // space-checked; a product missing from the dictionary counts as no space.
        if (this.products == null || this.products.Length == 0 || this.products[0] >= Ware.Coins || wares == null)
        {
            return true;
        }

        // Each product must have available + reserved + ordered below max; with max 5, stock 3,
        // reserved 1 and ordered 1, the check fails.
        for (int i = 0; i < this.products.Length; i++)
        {
            Ware p = this.products[i];
            if (wares.TryGetValue(p, out WareInfo info))
            {
                if (info.available + info.reserved + info.ordered >= info.max)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        return true;
    }

    public bool HasWaresForRecipe(Dictionary<Ware, WareInfo> wares)
    {
        if (this.recipe == null)
        {
            return true;
        }

        // A ware is tested once per recipe entry against its full count, so a recipe with Hides
        // twice needs 2 available; a ware absent from the dictionary fails.
        for (int i = 0; i < this.recipe.Length; i++)
        {
            if (wares.TryGetValue(this.recipe[i], out WareInfo info))
            {
                if (info.available < this.HowMuchIsRequired(this.recipe[i]))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the doodad type name that the world searches and placement checks use for this job,
    /// or null for types with no doodad.
    /// </summary>
    public string GetDoodadForJob()
    {
        switch (this.type)
        {
            case JobType.Tree_Plant:
            case JobType.Tree_Cut:
                return "Tree";

            case JobType.Stone_Cut:
                return "Stone";

            case JobType.Fishing:
                return "Fish";

            case JobType.Grain_Plant:
            case JobType.Grain_Harvest:
                return "Grain";

            case JobType.Flax_Plant:
            case JobType.Flax_Harvest:
                return "Flax";

            case JobType.Cabbage_Plant:
            case JobType.Cabbage_Harvest:
                return "Cabbage";

            case JobType.Wine_Harvest:
                return "Wine";

            case JobType.Hop_Harvest:
                return "Hops";

            case JobType.Chestnut_Harvest:
                return "Chestnut Tree";

            case JobType.Apple_Harvest:
                return "Apple Tree";

            default:
                return null;
        }
    }

    /// <summary>
    /// Types whose site is chosen at random in Initiliaze; Worker refuses to chain these directly
    /// into another job.
    /// </summary>
    public bool RequiresRandomness()
    {
        return this.type == JobType.Fishing || this.type == JobType.Tree_Plant || this.type == JobType.Tree_Cut ||
               this.type == JobType.Stone_Cut || this.IsCropsHarvesting();
    }

    /// <summary>
    /// Narrower than IsCropsPlanting, because cabbage planting is excluded.
    /// </summary>
    public bool SowingSeeds()
    {
        return this.type == JobType.Grain_Plant || this.type == JobType.Flax_Plant;
    }

    public bool IsCropsPlanting()
    {
        return this.type == JobType.Flax_Plant || this.type == JobType.Grain_Plant || this.type == JobType.Cabbage_Plant;
    }

    public bool IsCropsHarvesting()
    {
        return this.type == JobType.Flax_Harvest || this.type == JobType.Grain_Harvest ||
               this.type == JobType.Cabbage_Harvest || this.type == JobType.Wine_Harvest ||
               this.type == JobType.Hop_Harvest || this.type == JobType.Chestnut_Harvest ||
               this.type == JobType.Apple_Harvest;
    }

    public bool IsInside()
    {
        return this.type == JobType.Inside || this.type == JobType.Inside_Feed_Cattle ||
               this.type == JobType.Inside_Cull_Cattle;
    }

    public string GetWalkAnim()
    {
        switch (this.type)
        {
            case JobType.Tree_Plant:
            case JobType.Stone_Cut:
            case JobType.Fishing:
                return "Walk";

            case JobType.Grain_Plant:
            case JobType.Flax_Plant:
            case JobType.Cabbage_Plant:
                return "Walk2";

            case JobType.Cabbage_Harvest:
            case JobType.Wine_Harvest:
            case JobType.Hop_Harvest:
            case JobType.Chestnut_Harvest:
            case JobType.Apple_Harvest:
                return "Walk3";

            case JobType.Tree_Cut:
            case JobType.Grain_Harvest:
            case JobType.Flax_Harvest:
                return "WalkAlt";

            // Unknown types fall back to the plain walk after a warning.
            default:
                Debug.LogWarning(string.Format("Unidentified animation {0}", this.type));
                return "Walk";
        }
    }

    public string GetWorkAnim(Unit u)
    {
        switch (this.type)
        {
            case JobType.Inside:
            case JobType.Fishing:
            case JobType.Inside_Feed_Cattle:
            case JobType.Mine:
                // && binds tighter than ||, so both tests require a non-null recipe; grape or hide
                // recipes use the alternate animation.
                if (this.recipe != null && this.recipe[0] == Ware.Grapes || this.recipe != null &&
                    this.recipe[0] == Ware.Hides)
                {
                    return "WorkAlt";
                }

                return "Work";

            // Culling uses the alternate animation unless the first product is Eggs.
            case JobType.Inside_Cull_Cattle:
                if (this.products != null && this.products.Length > 0 && this.products[0] == Ware.Eggs)
                {
                    return "Work";
                }

                return "WorkAlt";

            case JobType.Tree_Plant:
            case JobType.Stone_Cut:
            case JobType.Grain_Plant:
            case JobType.Flax_Plant:
                return "Work";

            case JobType.Tree_Cut:
            case JobType.Grain_Harvest:
            case JobType.Flax_Harvest:
                return "WorkAlt";

            case JobType.Cabbage_Plant:
                return "Work2";

            case JobType.Cabbage_Harvest:
            case JobType.Hop_Harvest:
                return "WorkAlt2";

            case JobType.Wine_Harvest:
            case JobType.Chestnut_Harvest:
            case JobType.Apple_Harvest:
                return "WorkAlt3";

            // Unlisted types log an error and return "unknown", which Worker then sets as the
            // unit's animation name.
            default:
                Debug.LogError(string.Format("unidentified animation {0}", this.type));
                return "unknown";
        }
    }
}
