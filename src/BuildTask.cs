/*
 * Chooses a tile for an AI faction's new building, plans the building there and then connects it
 * to the faction's roads. DoTask runs as a coroutine. It fixes a start tile, then either scans
 * precomputed mine spots or walks outward over the faction's own tiles, scoring each valid
 * placement with CalculateScoreForTile and CalculateBorderTile and keeping the best. It then calls
 * CreatePlan and, outside multiplayer, FinishTask, which routes a trail with RoadPathFinder and
 * lays it with buildRoadOnPath. Failures go to OnFailedAction, which either delays the task
 * through the mayor or skips the building type and destroys the task.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;

public class BuildTask
{
    AIFaction me;
    public BuildingPrototype proto;
    BuildingClass cls;

    /// <summary>
    /// Orientation of the tile currently being tested. The scoring helpers read it, and DoTask
    /// passes whatever value it holds at the end to CreatePlan.
    /// </summary>
    bool rotated = false;

    /// <summary>
    /// Passed to CreatePlan and used to choose ore: 0 and 1 each map to their own ware, and every
    /// other value maps to a third.
    /// </summary>
    public byte mode;
    /// <summary>
    /// Added to the mayor's unavailableWares when a mine task fails in OnFailedAction.
    /// </summary>
    public Ware ore;

    /// <summary>
    /// Set only at the end of a FinishTask run that was not cut short by a road failure.
    /// </summary>
    public bool isComplete = false;

    /// <summary>
    /// Origin of the territory search. When the constructor gets null, DoTask fills this in from
    /// FindSuitableStartingLocation.
    /// </summary>
    Tile startingLoc;

    /// <summary>
    /// Set only inside FindSuitableStartingLocation, so it stays false when a start tile is passed
    /// to the constructor. CalculateScoreForTile reads it to reward housing areas.
    /// </summary>
    bool hasCompHousing = false;
    public BuildTask(AIFaction me, BuildingPrototype proto, byte mode, Tile startingLoc = null)
    {
        this.me = me;
        this.proto = proto;
        this.cls = proto.classification;
        this.mode = mode;
        ore = (mode == 0 ? (Ware)30 : mode == 1 ? (Ware)29 : (Ware)33);
        this.startingLoc = startingLoc;
    }

    public IEnumerator DoTask()
    {
        if (startingLoc == null)
            startingLoc = FindSuitableStartingLocation();

        Tile bestBid = null;
        float bestScore = float.NegativeInfinity;

        // Counts how many non-negative candidates may be accepted, and scales inversely with the
        // footprint. With 12 collision tiles the budget is 3000/12 = 250, or 25 for classes that
        // don't need many tries. Max(…, 1) prevents division by zero for an empty footprint.
        int triesLimit = 3000 / Mathf.Max(proto.pathmap.collision.Length, 1);
        if (!RequiresManyTries())
            triesLimit /= 10;
        // Two thirds of the budget. With triesLimit 250, 166.75 rounds to 167, and early stopping
        // is allowed only once fewer tries than this remain.
        int atleastTries = Mathf.RoundToInt((float)triesLimit * 0.667f);

        int i;
        // Mines are scored only on the precomputed spots. At each index the unrotated spot is
        // preferred, and the rotated one is tried only if the unrotated one is invalid.
        if (RequiresSpecialPlacement())
        {
            List<Tile> spots = World.me.buildSpots.mineSpots;
            List<Tile> spotsRot = World.me.buildSpots.mineSpotsRot;
            // Runs to the length of the longer list. Each index is bounds-checked separately, so
            // lists of unequal length are fine.
            for (i = 0; i < spots.Count || i < spotsRot.Count; i++)
            {
                Tile tile = null;

                if (i < spots.Count && proto.IsPlacementValid(spots[i], me, false))
                {
                    tile = spots[i];
                    rotated = false;
                }
                if (i < spotsRot.Count && tile == null && proto.IsPlacementValid(spotsRot[i], me, true))
                {
                    tile = spotsRot[i];
                    rotated = true;
                }

                if (tile != null)
                {
                    // Squared distance with no square root. The rival comparison below also uses
                    // squared distances, so the ordering is unchanged.
                    float distFromStart = Mathf.Pow(me.startingLocation.X - tile.X, 2) + Mathf.Pow(me.startingLocation.Y - tile.Y, 2);

                    bool cancel = false;
                    for (int n = 0; n < Faction.UsedFactions.Count; n++)
                    {
                        // A spot at least as close to another undefeated faction's home as to
                        // this one's sets cancel to true.
                        if (Faction.UsedFactions[n] != me && !Faction.UsedFactions[n].IsDefeated() && distFromStart >= Mathf.Pow(Faction.UsedFactions[n].startingLocation.X - tile.X, 2) + Mathf.Pow(Faction.UsedFactions[n].startingLocation.Y - tile.Y, 2))
                        {
                            cancel = true;
                            break;
                        }
                    }
                    if (!cancel)
                    {

                        // Dividing by squared distance favours spots close to home. For example, a
                        // score of 6 at squared distance 100 gives 0.06, and the same score at 400
                        // gives 0.015.
                        float score = CalculateScoreForTile(tile) / distFromStart;

                        if (score > bestScore)
                        {
                            bestBid = tile;
                            bestScore = score;
                        }
                    }
                }
                yield return null;
            }
        }
        else
        {
            // i is reused as the yield interval: 250 tiles are processed per frame.
            i = 250;
            int currLoop = 0;
            Queue<Tile> uncheckedTiles = new Queue<Tile>();
            // Tiles are marked when they are enqueued, not when they are dequeued, so no neighbour
            // is queued twice.
            HashSet<Tile> checkedTiles = new HashSet<Tile>();

            uncheckedTiles.Enqueue(startingLoc);

            // A penalty that gets more negative with each valid tile found. Because the walk is
            // breadth-first, tiles farther from the start score lower.
            float detriment = 0;

            int tilesChecked = 0;

            // Woodcutters ignore the growing penalty while the faction has 10 or fewer buildings.
            bool skipDetriment = proto.classification == BuildingClass.Woodcutters && !(me.myBuildings.Count() > 10);

            // Offsets relative to a candidate tile, scored with CalculateBorderTile. This value
            // may be null.
            List<Location> apppealTiles = Misc.GetAppealRadius(proto);

            while (uncheckedTiles.Count > 0)
            {
                // While paused, the loop gives up one frame before each tile. This slows the
                // search but does not stop it.
                if (World.me.paused) yield return null;

                Tile tile = uncheckedTiles.Dequeue();
                rotated = tile.X < me.startingLocation.X && tile.Y < me.startingLocation.Y;
                rotated = false;
                if (proto.IsPlacementValid(tile, me, rotated))
                {
                    // Checks the tile in front of the entrance (X-1 unrotated, Y+1 rotated). Any
                    // non-road plan there rules the candidate out.
                    Structure plan;
                    if (!rotated)
                        plan = me.myPlans.GetPlansAt(tile.X - 1, tile.Y);
                    else
                        plan = me.myPlans.GetPlansAt(tile.X, tile.Y + 1);

                    if (plan != null && plan.classification != BuildingClass.Road)
                        continue;

                    float multiplier = detriment;

                    // Far-out tiles get a flat penalty. For 6000 and above, the score drops by 50.
                    if (tilesChecked > 10000)
                        multiplier -= 100f;
                    else if (tilesChecked >= 6000)
                        multiplier -= 50f;
                    else if (LessDistancePenalty())
                    {
                        // Woodcutters and stonecutters get milder tiers below 6000 tiles: -25
                        // above 4500 and -10 above 3000. Other classes get no tier penalty in that
                        // range.
                        if (tilesChecked > 4500)
                            multiplier -= 25f;
                        else if (tilesChecked > 3000)                        
                            multiplier -= 10f;
                        
                    }

                    // An entrance tile that already holds non-road tilework costs 100.
                    if (proto.HasEnrance())
                    {
                        Tilework t = World.me.GetTile((!rotated ? tile.X - 1 : tile.X), (!rotated ? tile.Y : tile.Y + 1)).tilework;
                        if (t != null && t.classification != BuildingClass.Road)                        
                            multiplier -= 100;
                    }
                    // Garrisons and fisheries are judged by what surrounds their border. All other
                    // classes are judged by summing the score of every footprint tile.
                    if (cls == BuildingClass.BuildableGarrison || cls == BuildingClass.Fishery)
                    {
                        for (int j = 0; j < proto.pathmap.border.Length; j++)
                        {
                            Tile t = proto.pathmap.border[j].tile(tile.X, tile.Y, rotated);
                            multiplier += CalculateBorderTile(t);
                        }
                    }
                    else
                    {
                        for (int j = 0; j < proto.pathmap.collision.Length; j++)
                        {
                            Tile t = proto.pathmap.collision[j].tile(tile.X, tile.Y, rotated);
                            multiplier += CalculateScoreForTile(t);
                        }
                    }
                    if (apppealTiles != null)
                    {
                        for (int k = 0; k < apppealTiles.Count; k++)
                        {
                            Tile t = World.me.GetTile(tile.X + apppealTiles[k].x, tile.Y + apppealTiles[k].y);
                            if (t != null)
                            {
                                multiplier += CalculateBorderTile(t);
                            }
                        }
                    }

                    // Applies ±10% jitter so that equal-looking spots vary. A negative score stays
                    // negative.
                    if (IsPlacementRandomized())
                        multiplier *= UnityEngine.Random.Range(0.9f, 1.1f);


                    if (multiplier > bestScore)
                    {
                        bestBid = tile;
                        bestScore = multiplier;
                    }

                    // Only non-negative candidates use up the budget. The search stops when the
                    // budget runs out, or when the best score reaches (collision+1)*5 after at
                    // least a third of the budget has been used. With 12 tiles that threshold is
                    // 65.
                    if (multiplier >= 0)
                    {
                        if (--triesLimit < 0 || (bestScore >= (proto.pathmap.collision.Length + 1) * 5f && triesLimit < atleastTries)) break;
                    }

                    // Buildings that should sit near the start lose 0.5 per valid tile for
                    // footprints larger than 5 tiles, and 0.25 otherwise. Other buildings lose
                    // only 0.05 per valid tile, and only once more than 1000 tiles have been
                    // checked.
                    if (!skipDetriment)
                    {
                        if (BuildCloseToStartingLoc())
                        {
                            if (proto.pathmap.collision.Length > 5)
                                detriment -= 0.5f;
                            else
                                detriment -= 0.25f;
                        }
                        else if (tilesChecked > 1000)
                        {
                            detriment -= 0.05f;
                        }
                    }
                }
                // Counts every dequeued tile, valid or not, so the tier penalties above track how
                // far the search has spread.
                tilesChecked++;
                Tile[] neighbours = tile.GetNeighbours(true, false);
                for (int l = 0; l < neighbours.Length; l++)
                {
                    // The search spreads only over this faction's tiles. From a tile with edges,
                    // it does not step onto a neighbour whose edges are null.
                    if (neighbours[l] == null || neighbours[l].ownerId != me.Id)
                        continue;

                    if (tile.edges != null && tile.edges.Count > 0 && neighbours[l].edges == null)
                        continue;

                    if (checkedTiles.Contains(neighbours[l]))
                        continue;

                    uncheckedTiles.Enqueue(neighbours[l]);
                    checkedTiles.Add(neighbours[l]);
                }
                if (++currLoop >= i)
                {
                    currLoop = 0;
                    yield return null;
                }
            }
        }

        // A negative best score counts as a failure only for mines, stonecutters and fisheries.
        // Other classes accept their best spot even when its score is negative.
        if (bestScore < 0)
        {
            if (cls == BuildingClass.Mine || cls == BuildingClass.Stonecutters || cls == BuildingClass.Fishery)
            {                
                OnFailedAction();
                yield break;
            }
        }

        if (bestBid == null)
        {
            if (Debug.isDebugBuild)
                Debug.Log("Failed to find a build spot for " + cls);
            OnFailedAction();
            yield break;
        }

        // May return null. Outside multiplayer, a null result goes to OnFailedAction. In
        // multiplayer this method does not act on the result.
        Building building = me.CreatePlan(proto.Type, bestBid, rotated, mode);

        if (!World.isMultiplayer)
        {
            if (building == null)
            {
                if (Debug.isDebugBuild)
                    Debug.Log("Failed to place building in best spot " + proto.Type);
                OnFailedAction();
            }
            else
                FinishTask(building);
        }

        yield break;
    }

    /// <summary>
    /// A null building delays the task. A road failure returns before isComplete is set.
    /// </summary>
    public void FinishTask(Building b)
    {
        if (b == null)
        {
            me.mayor.delayTask(this);
            return;
        }
        Structure road = me.myPlans.GetPlansAt(b.outsideTile.X, b.outsideTile.Y);

        // A road is needed only when the outside tile has neither a planned road nor an existing
        // one.
        if ((road == null || road.classification != BuildingClass.Road) && !b.outsideTile.IsRoad())
        {
            Tile startTile = b.outsideTile;
            // Buildings without an entrance route from the border tile closest to the faction's
            // starting location.
            if (!b.HasEnrance())
                startTile = Misc.GetClosestTile(me.startingLocation, b.border);
            RoadPathFinder pf = new RoadPathFinder(startTile, me, ManhattanRoad());
            if (pf.path != null && pf.path.Count > 0)
            {
                // If laying the trail fails, the building plan is cancelled and the task is
                // retried later. If no path is found at all, the task goes to OnFailedAction
                // instead.
                if (!buildRoadOnPath(pf.path))
                {
                    me.CancelPlans(b.tile);
                    if (Debug.isDebugBuild)
                        Debug.Log("Failed to place roads on path to " + b);
                    me.mayor.delayTask(this);
                    return;
                }
            }
            else
            {
                me.CancelPlans(b.tile);
                if (Debug.isDebugBuild)
                    Debug.Log("Failed to find a road path to " + b);
                OnFailedAction();
                return;
            }
        }

        // Crop farms choose a field type and spiral radius from the first matching ware, and fall
        // back to grain with radius 20.
        if (this.proto.classification == BuildingClass.CropFarm)
        {
            TileworkPrototype p = null;
            int rad = 0;
            if (this.proto.ContainsWare(Ware.Grapes))
            {
                p = (TileworkPrototype)Prototypes.tileworkPrototypes["Vineyard"];
                rad = 16;
            }
            else if (this.proto.ContainsWare(Ware.Apples))
            {
                p = (TileworkPrototype)Prototypes.tileworkPrototypes["Apple_Orchard"];
                rad = 4;
            }
            else if (this.proto.ContainsWare(Ware.Raw_Chestnuts))
            {
                p = (TileworkPrototype)Prototypes.tileworkPrototypes["Chestnut_Orchard"];
                rad = 4;
            }
            else if (this.proto.ContainsWare(Ware.Flax))
            {
                p = (TileworkPrototype)Prototypes.tileworkPrototypes["Flax_Field"];
                rad = 15;
            }
            else
            {
                p = (TileworkPrototype)Prototypes.tileworkPrototypes["Grain_Field"];
                rad = 20;
            }
            // Plans a field on every tile in the spiral that has no tilework and where the field's
            // placement is valid.
            Misc.SpiralLoopTiles(b.outsideTile, rad, delegate (Tile t)
            {
                if (t == null) return false;
                if (t.tilework == null && p.IsPlacementValid(t, me))
                {
                    me.CreatePlan(p.Type, t);
                    return true;                    
                }
                return false;
            });
        }

        isComplete = true;
    }

    /// <summary>
    /// Garrisons always search from home. Housing and shops gather all housing and shop buildings
    /// and plans. Other buildings gather same-type buildings plus any building that consumes one of
    /// this building's outputs or produces one of its inputs.
    /// </summary>
    Tile FindSuitableStartingLocation()
    {
        if (cls == BuildingClass.BuildableGarrison)
            return me.startingLocation;

        hasCompHousing = proto.HasComponent<Housing>();

        List<Building> near = new List<Building>();
        if (hasCompHousing || proto.classification == BuildingClass.Shop)
        {
            me.myBuildings.Iterate(delegate (Building b)
            {
                if (b.IsHousing() || b.classification == BuildingClass.Shop)
                    near.Add(b);
            });
            me.myPlans.Iterate(delegate (Building b)
            {
                if (hasCompHousing || b.classification == BuildingClass.Shop)
                    near.Add(b);
            });
        }
        else
        {
            List<Ware> input = new List<Ware>();
            List<Ware> output = new List<Ware>();
            proto.IterateOverWares(delegate (Ware w, WareInfo info)
            {
                if (info.isInput)
                    input.Add(w);
                else
                    output.Add(w);
            });
            me.myBuildings.Iterate(delegate (Building b)
            {
                if (b.Type == proto.Type)
                    near.Add(b);
                else
                    b.IterateOverWares(delegate (Ware w, WareInfo info)
                    {
                        // A building that matches on several wares is added once per match, which
                        // pulls the centre toward it.
                        if ((info.isInput && output.Contains(w)) || (!info.isInput && input.Contains(w)))
                            near.Add(b);
                    });
            });
            me.myPlans.Iterate(delegate (Building b)
            {
                if (b.Type == proto.Type)
                    near.Add(b);
                else
                    b.IterateOverWares(delegate (Ware w, WareInfo info)
                    {
                        if ((info.isInput && output.Contains(w)) || (!info.isInput && input.Contains(w)))
                            near.Add(b);
                    });
            });
        }

        // With nothing related, the search starts at home. With one related building it starts at
        // that building's centre. Otherwise it starts at the centroid of all related centres,
        // converted to a tile.
        if (near.Count == 0)
            return me.startingLocation;

        if (near.Count == 1)
            return near[0].center;

        Vector3[] v = new Vector3[near.Count];
        for (int i = 0; i < near.Count; i++)
        {
            v[i] = new Vector3(near[i].center.PosX, near[i].center.PosY);
        }

        return World.me.VectorToTile(Geometry.GetCenterOfVectors(v));
    }

    /// <summary>
    /// The base is -1, and each other faction with influence b &gt; 0 here subtracts (b+3)². For
    /// example, one rival at influence 2 gives -1-25 = -26. Most class branches below replace this
    /// value, so the rival penalty survives only for garrisons, for stonecutters without stone, and
    /// for mine spots with no availability.
    /// </summary>
    float CalculateScoreForTile(Tile tile)
    {
        float mul = -1;

        for (int i = 0; i < Faction.UsedFactions.Count; i++)
        {
            if (Faction.UsedFactions[i] != me)
            {
                byte b;
                if ((b = World.me.influenceMap.getInfluenceOf(tile, Faction.UsedFactions[i])) > 0)
                {
                    mul -= Mathf.Pow(b + 3, 2);
                }
            }
        }

        if (RequiresSpecialPlacement())
        {
            if (proto.classification == BuildingClass.Fishery)
            {
                // The lake is looked up beside the tile: to the north-east unrotated, or the
                // north-west when rotated. A missing lake or one with no fish gives -1e9, which
                // effectively rules the tile out.
                Lake l = !rotated ? World.me.GetLakeAtTile(tile.NorthEast()) : World.me.GetLakeAtTile(tile.NorthWest());
                if (l == null || l.amountOfFish == 0)
                {
                    mul = -1000000000;                    
                }
                else
                {
                    mul = l.amountOfFish;
                }
                
            }
            else
            {
                byte available;
                if (!rotated)
                    available = tile.NorthEast().doodad.available;
                else
                    available = tile.NorthWest().doodad.available;
                // Mine spots score their doodad's availability, capped at 10.
                if (available > 0)
                    mul = Mathf.Min(available, 10);
                
            }
        }
        else
        {
            byte infl = World.me.influenceMap.getInfluenceOf(tile, me);
            if (cls == BuildingClass.BuildableGarrison)
                mul -= infl;
            else if (cls == BuildingClass.Woodcutters)
            {
                // Woodcutters prefer low own influence plus forest. For example, influence 1 gives
                // 1.25-0.25 = 1 before the forest value is added.
                mul = 1.25f - (infl * 0.25f);
                mul += World.me.influenceMap.forests[tile.X, tile.Y];
            }
            else if (cls == BuildingClass.CropFarm)
            {
                // Crop farms score 4 for influence 1–3, 3 at 4, 2 at 5, and 1 for 0 or above 5.
                if(infl > 0 && infl <= 3)
                    mul = 4;
                else if (infl == 4)
                    mul = 3;
                else if (infl == 5)
                    mul = 2;
                else
                    mul = 1;


            }
            else if (cls == BuildingClass.Stonecutters)
            {
                if (World.me.influenceMap.stones[tile.X, tile.Y] > 0)
                    mul = World.me.influenceMap.stones[tile.X, tile.Y];
            }
            else
                mul = Mathf.Min(infl, 9.5f);

            if (proto.IsHousing())
                mul += tile.appeal;

            // Housing gains 10× the housing-area value and shops gain its cube (2 gives +8). All
            // other buildings lose 10× the value, which keeps them out of housing areas.
            if (hasCompHousing)
            {
                mul += (World.me.influenceMap.housingArea[tile.X, tile.Y]) * 10f;
            }
            else if (proto.classification == BuildingClass.Shop)
            {
                mul += Mathf.Pow(World.me.influenceMap.housingArea[tile.X, tile.Y], 3);
            }
            else
                mul -= (World.me.influenceMap.housingArea[tile.X, tile.Y]) * 10f;

            // Existing tilework costs 10 for a road and 50 otherwise. Any avoid-building mark
            // costs 1000.
            if (tile.tilework != null)
            {
                if (tile.tilework.classification == BuildingClass.Road)
                    mul -= 10;
                else
                    mul -= 50;
            }

            if (World.me.influenceMap.avoidBuilding[tile.X, tile.Y] > 0)
                mul -= (1000);
        }
        return mul;
    }

    /// <summary>
    /// Scores one tile near a candidate; null scores 0. Garrisons earn 100 for a passable tile they
    /// don't own. Fisheries earn 100 for water with fish and lose 10 otherwise. Crop farms lose 10
    /// for infertile soil. Buildings with an appeal radius score allied housing +10 when their
    /// appeal is positive and -50 otherwise.
    /// </summary>
    float CalculateBorderTile(Tile tile)
    {
        if (tile == null) return 0;
        if (cls == BuildingClass.BuildableGarrison)
        {
            if (tile.ownerId != me.Id && tile.MovementCost > 0)
                return 100f;
        }
        else if (cls == BuildingClass.Fishery)
        {
            if (tile.IsWater())
            {
                Lake l = World.me.GetLakeAtTile(tile);
                if (l != null && l.amountOfFish > 0)
                    return 100f;
            }
            return -10f;
        }
        else if (cls == BuildingClass.CropFarm)
        {
            if (!tile.IsFertileSoil)
                return -10f;
        }
        else if (proto.appealRadius != 0)
        {
            if (tile.building != null && tile.building.IsHousing() && tile.building.Faction.IsAllyOf(me))
            {
                if (proto.positiveAppeal)
                    return 10f;
                else
                    return -50f;
            }
        }

        return 0;
    }
    bool LessDistancePenalty()
    {
        return cls == BuildingClass.Woodcutters || cls == BuildingClass.Stonecutters;
    }
    bool RequiresManyTries()
    {
        return cls == BuildingClass.Woodcutters || cls == BuildingClass.Stonecutters || cls == BuildingClass.CropFarm;
    }
    bool RequiresSpecialPlacement()
    {
        return cls == BuildingClass.Mine;
    }
    bool IsPlacementRandomized()
    {
        return cls == BuildingClass.CropFarm || proto.ContainsWare(Ware.Grapes) || proto.ContainsWare(Ware.Apples) || cls == BuildingClass.Woodcutters || cls == BuildingClass.Stonecutters;
    }
    /// <summary>
    /// Decides whether the steep per-tile penalty applies in DoTask.
    /// </summary>
    bool BuildCloseToStartingLoc()
    {
        return !IsPlacementRandomized() && !RequiresSpecialPlacement();
    }
    /// <summary>
    /// Road paths are limited to orthogonal steps, except for woodcutters, stonecutters and mines.
    /// </summary>
    bool ManhattanRoad()
    {
        return cls != BuildingClass.Woodcutters && cls != BuildingClass.Stonecutters && !RequiresSpecialPlacement();
    }
    /// <summary>
    /// On the first failure of a stonecutter or mine type, the type is added to skipBuildings and
    /// the task is destroyed; mines also mark their ore unavailable. Any later failure, and every
    /// failure of other classes, only delays the task.
    /// </summary>
    void OnFailedAction()
    {
        if (cls == BuildingClass.Stonecutters || RequiresSpecialPlacement())
        {
            if (!me.mayor.skipBuildings.Contains(proto.Type))
            {
                me.mayor.skipBuildings.Add(proto.Type);
                if (cls == BuildingClass.Mine)
                    me.mayor.unavailableWares.Add(ore);
                me.mayor.destroyTask(this);
                return;
            }
        }
        me.mayor.delayTask(this);
    }

    /// <summary>
    /// Plans a Trail on every tile of the path in order, and empties the queue as it goes. Returns
    /// false at the first gap it cannot bridge; trails planned before that point remain planned.
    /// </summary>
    public bool buildRoadOnPath(Queue<Tile> path)
    {
        Tile prev = null;
        TileworkPrototype blueprint = (TileworkPrototype)Prototypes.tileworkPrototypes["Trail"];
        while (path.Count > 0)
        {
            Tile tile = path.Dequeue();
            // When consecutive tiles are not adjacent by IsAdjacentTo's default test, a shared
            // neighbour must carry the road. An existing road or road plan is enough. Pass 0 tries
            // only untouched tiles, and pass 1 accepts any tile that is in tile.edges and accepts
            // a Trail.
            if (prev != null && !tile.IsAdjacentTo(prev))
            {
                Tile[] intersect = tile.GetNeighbours(false, false).Intersect(prev.GetNeighbours(false, false)).ToArray();

                bool success = false;
                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < intersect.Length; j++)
                    {
                        if (intersect[j] == null) continue;
                        Structure plan;
                        if (intersect[j].IsRoad() || (me.myPlans.TryGetPlans(intersect[j].X, intersect[j].Y, out plan) && plan.classification == BuildingClass.Road))
                        {
                            success = true;
                            break;
                        }
                        else if (i == 1 || (i == 0 && intersect[j].tilework == null))
                        {
                            if (tile.edges.Contains(intersect[j]) && blueprint.IsPlacementValid(intersect[j], me))
                            {
                                success = true;
                                me.CreatePlan("Trail", intersect[j]);
                                break;
                            }
                        }
                    }
                    if (success)
                        break;
                }

                if (!success)
                {
                    return false;
                }
            }            
            me.CreatePlan("Trail", tile);
            prev = tile;
        }
        return true;
    }
}
