/*
 * Shared helpers for gameplay code: an integer square root, map-size labels, nearest tile and unit
 * searches with optional cost weighting, breadth-first tile searches and appeal spreading, random
 * sampling and shuffling, material darkening and a spiral tile walk. IncreasingProbability is a
 * countdown whose chance of firing rises after each failed roll. ProbabilityItem and
 * WeightedProbability pick values by cumulative weight. The two queue-based appeal methods consume
 * the caller's queue, and several helpers read World.me, so the world must exist before they run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Newtonsoft.Json;

public static class Misc {

    public static void SwapValues<T>(ref T val1, ref T val2) {
        T temp = val2;
        val2 = val1;
        val1 = temp;
    }

    /// <summary>
    /// Runs integer Newton steps from number/2 until the estimate stops changing. Example: 16 goes
    /// 8, 5, 4, 4. The i &lt; 21 cap ends runs where the estimate alternates, as for 8 between 2
    /// and 3. An input of 0 returns 0 without looping.
    /// </summary>
    public static int SquareRoot(int number) {
        int root = number == 1 ? 1 : number / 2;
        for (int previous = 0, i = 0; root != previous && i < 21; previous = root, root = (number / previous + previous) / 2, i++) {
        }
        return root;
    }

    public static string GetMapSizeInWord(int width, int height) {
        // Width and height are summed, so 128x128 (256) is Medium and 64x32 (96) is Small. Labels
        // come from TextTable.
        int size = width + height;
        if (size >= 512) {
            return TextTable.getValue("MapSize-Huge");
        } else if (size >= 384) {
            return TextTable.getValue("MapSize-Large");
        } else if (size >= 256) {
            return TextTable.getValue("MapSize-Medium");
        } else if (size >= 96) {
            return TextTable.getValue("MapSize-Small");
        } else {
            return TextTable.getValue("MapSize-Tiny");
        }
    }
    /// <summary>
    /// Return the closest tile with road work.
    /// Takes a collection of tiles and filters out all the ones that are not adjacent
    /// to roadwork. Then out of these tiles it returns the closest one.
    /// </summary>
    /// <returns>The closest tile with roadwork.</returns>
    /// <param name="origin">First.</param>
    /// <param name="from">From.</param>
    public static Tile GetClosestTileWithRoadwork(Tile origin, Tile[] from, RoadNetwork roadNetwork = null, bool takeMovementCostIntoAccount = false, bool takeReservedWorkIntoAccount = false) {
        Tile closest = null;
        int closestDistance = int.MaxValue;

        // Skips null tiles and tiles with no road network, and if a network is given, tiles on
        // other networks. With cost weighting, tiles with MovementCost 0 are skipped and distance
        // is multiplied by the cost. Reserved tiles count ten times as far. Because the test is
        // <=, ties go to the later tile. Returns null when nothing qualifies.
        for (int i = 0; i < from.Length; i++) {
            if(from[i] != null && from[i].roadNetwork != null) {
                if (roadNetwork == null || from[i].roadNetwork == roadNetwork) {
                    int distance = from[i].DistanceTo (origin);

                    if(takeMovementCostIntoAccount) {
                        if(from[i].MovementCost == 0) continue;
                        distance *= from[i].MovementCost;
                    }

                    if(takeReservedWorkIntoAccount && from[i].reservedWork) {
                        distance *= 10;
                    }

                    if (distance <= closestDistance) {
                        closestDistance = distance;
                        closest = from[i];
                    }
                }
            }
        }
        return closest;
    }

    public static Tile GetClosestTile(Tile origin, Tile[] from, bool takeMovementCostIntoAccount = false, bool takeReservedWorkIntoAccount = false) {
        Tile closest = null;
        int closestDistance = int.MaxValue;

        for (int i = 0; i < from.Length; i++) {
            if(from[i] != null) {
                // Example with cost weighting: distance 3 at cost 2 scores 6 and loses to distance
                // 5 at cost 1.
                int distance = from[i].DistanceTo (origin);

                if(takeMovementCostIntoAccount) {
                    if(from[i].MovementCost == 0) continue;
                    distance *= from[i].MovementCost;
                }

                if(takeReservedWorkIntoAccount && from[i].reservedWork) {
                    distance *= 10;
                }

                if (distance <= closestDistance) {
                    closestDistance = distance;
                    closest = from[i];
                }
            }
        }
        return closest;
    }

    /// <summary>
    /// Unlike the array overload, this has no null check on entries and no reserved-work weighting.
    /// </summary>
    public static Tile GetClosestTile(Tile origin, List<Tile> from, bool takeMovementCostIntoAccount = false) {
        Tile closest = null;
        int closestDistance = int.MaxValue;
        for (int i = 0; i < from.Count; i++) {
            int distance = from [i].DistanceTo (origin);
            if(takeMovementCostIntoAccount) {
                if(from[i].MovementCost == 0) continue;
                distance *= from [i].MovementCost;
            }
            if (distance <= closestDistance) {
                closestDistance = distance;
                closest = from[i];
            }
        }
        return closest;
    }

    /// <summary>
    /// A single unit is returned without measuring. Otherwise a unit already registered on its
    /// nextTile is measured from there, and from its current tile if not; nextTile must be
    /// non-null.
    /// </summary>
    public static Unit GetClosestUnit(Tile origin, List<Unit> from) {

        if (from == null || from.Count == 0)
        {
            return null;
        }
        
        if (from.Count == 1)
        {
            return from[0];
        }

        Unit closest = null;
        int closestDistance = int.MaxValue;
        for (int i = 0; i < from.Count; i++) {
            int distance = (from [i].nextTile.unit == from[i]) ? from [i].nextTile.DistanceTo (origin) : from [i].tile.DistanceTo (origin);
            if (distance <= closestDistance) {
                closestDistance = distance;
                closest = from[i];
            }
        }
        return closest;
    }

    /// <summary>
    /// Gets the nearest walkable tile.
    /// </summary>
    /// <returns>The nearest walkable tile.</returns>
    /// <param name="goal">Goal.</param>
    public static Tile GetNearestWalkableTile(Tile goal, Unit forUnit)
    {
        
        // Searches only when the goal is unwalkable, or when a unit that is not AI-controlled
        // targets a building's anchor tile. In every other case, including a null unit, it returns
        // null. The breadth-first search crosses only building-free tiles and returns the first
        // one with positive MovementCost and at least one edge. It returns null if the search runs
        // out.
        if (forUnit != null)
        {
            if (goal.MovementCost == 0 || (!forUnit.IsAIControlled() && goal.building != null && goal.building.tile == goal))
            {
                Queue<Tile> open = new Queue<Tile>();
                HashSet<Tile> closed = new HashSet<Tile>();

                open.Enqueue(goal);

                while(open.Count > 0)
                {
                    Tile current = open.Dequeue();
                    Tile[] neighbours = current.GetNeighbours(true, false);

                    closed.Add(current);

                    for (int i = 0; i < neighbours.Length; i++)
                    {
                        if (neighbours[i] != null)
                        {
                            if (neighbours [i].building == null)
                            {
                                if (neighbours[i].MovementCost > 0 && neighbours[i].edges != null && neighbours[i].edges.Count > 0)
                                {
                                    return neighbours[i];
                                }
                                else if (!closed.Contains(neighbours[i]) && !open.Contains(neighbours[i]))
                                {
                                    open.Enqueue(neighbours[i]);
                                }
                            }
                        }
                    }

                }

            }
        }
        return null;
    }

    public static Tile RandomProjectileTarget(ushort range, Tile sourceTile, Tile targetTile, Widget structure) {
        Tile[] neighbours = targetTile.GetSuperNeighbours();
        List<Tile> available = new List<Tile>();

        for (int i = 0; i < neighbours.Length; i++) {
            if (neighbours[i] != null) {
                // When a structure is given, only neighbours holding a building with a different
                // Id qualify; each candidate must also lie within range of the source.
                if(structure == null || (neighbours[i].building != null && (neighbours[i].building == null || neighbours[i].building.Id != structure.Id))) {
                    if(sourceTile.DistanceTo(neighbours[i]) <= range) {
                        available.Add(neighbours[i]);
                    }
                }
            }
        }

        // With no candidates the original target is used. The integer Random.Range excludes its
        // upper bound, so any index is valid.
        if (available.Count == 0) {
            return targetTile;
        } else if (available.Count == 1) {
            return available[0];
        } else {
            return available[UnityEngine.Random.Range(0, available.Count)];
        }
    }

    /// <summary>
    /// Keeps list order, so index i of the result is the Id of units[i].
    /// </summary>
    public static int[] ConvertUnitsToIndexes(List<Unit> units) {
        int[] indexes = new int[units.Count];
        for(int i = 0; i < indexes.Length; i++) {
            indexes[i] = units[i].Id;
        }
        return indexes;
    }

    /// <summary>
    /// Ids that no longer resolve in the id manager are dropped, so the result can be shorter than
    /// the input.
    /// </summary>
    public static List<Unit> ConvertIndexesToUnits(int[] indexes) {
        List<Unit> units = new List<Unit>(); 
        for(int i = 0; i < indexes.Length; i++) {
            Unit unit = null;
            if (World.me.idManager.TryGet (indexes[i], out unit)) {
                units.Add (unit);
            }
        }
        return units;
    }


    public static void TrimList(List<Unit> list, Func<Unit, bool> condition) {
        // The index advances only when an element is kept, because RemoveAt shifts the next
        // element into slot i.
        for (int i = 0; i < list.Count;) {
            if(condition(list[i])) {
                list.RemoveAt(i);
            } else {
                i++;
            }
        }
    }

    /// <summary>
    /// Breadth-first over edges, starting with origin. It returns at most amount tiles in discovery
    /// order, or fewer when the connected tiles run out.
    /// </summary>
    public static List<Tile> FindTiles(Tile origin, int amount) {
        List<Tile> tiles = new List<Tile>();
        Queue<Tile> toCheck = new Queue<Tile>();
        toCheck.Enqueue(origin);

        while(toCheck.Count > 0 && tiles.Count < amount) {
            Tile t = toCheck.Dequeue();
            for(int i = 0; i < t.edges.Count; i++) {
                Tile e = t.edges[i];
                if(!toCheck.Contains(e) && !tiles.Contains(e)) {
                    toCheck.Enqueue(e);
                }
            }
            tiles.Add(t);
        }

        return tiles;
    }

    public static List<Location> GetAppealRadius(BuildingPrototype proto) {

        // The footprint is the box from the first to the last border entry, and a ring
        // appealRadius-1 wide is built around it. Example: a footprint (0,0)-(1,1) with
        // appealRadius 2 gives a 4x4 box minus 4 footprint cells, leaving 12 locations. An
        // appealRadius of 1 or less returns null.
        int appealRadius = proto.appealRadius - 1;
        if(appealRadius <= 0) {
            return null;
        }
        Border start = proto.pathmap.border[0];
        Border end = proto.pathmap.border[proto.pathmap.border.Length-1];
        Location tl;
        Location br;
        List<Location> appealTiles = new List<Location>();
        // With no collision cells the box is centred on the origin, but cells inside start..end
        // are still excluded, so border must be non-empty either way.
        if(proto.pathmap.collision.Length == 0) {
            tl = new Location(-appealRadius, -appealRadius);
            br = new Location(appealRadius, appealRadius);
        } else {
            tl = new Location(start.x - appealRadius, start.y - appealRadius);
            br = new Location(end.x + appealRadius, end.y + appealRadius);
        }

        for(int i = tl.x; i <= br.x; i++) {
            for(int j = tl.y; j <= br.y; j++) {
                if(i < start.x || i > end.x || j < start.y || j > end.y) {
                    appealTiles.Add(new Location(i, j));
                }
            }
        }
        return appealTiles;
    }

    /// <summary>
    /// Expands in radius+1 rings, returning the source tiles plus radius rings of neighbours.
    /// Radius 0 returns just the sources. The queue is left holding the next, unreturned ring.
    /// </summary>
    public static List<Tile> GetAppealRadius(int radius, Queue<Tile> sourceTiles) {
        List<Tile> tiles = new List<Tile>();
        radius += 1;

        for (int i = radius; i > 0; i--) { //Loop radialy expanding out.
            int size = sourceTiles.Count;
            for (int j = 0; j < size; j++) { //Loop through each tile in all direction
                Tile tile = sourceTiles.Dequeue();
                Tile[] neighbours = tile.GetNeighbours(true, false);
                tiles.Add(tile);
                for (int k = 0; k < neighbours.Length; k++) {
                    if (neighbours[k] != null && !tiles.Contains(neighbours[k]) && !sourceTiles.Contains(neighbours[k])) {
                        sourceTiles.Enqueue(neighbours[k]);
                    }
                }

            }
        }
        return tiles;
    }

    public static void SpreadAppeal(int radius /*Level of depth*/, bool positive, Queue<Tile> sourceTiles) {
        HashSet<Tile> tiles = new HashSet<Tile>();
        radius += 1;

        // Ring i adds or removes min(i, 3) appeal, counting down from radius+1. Example: radius 3
        // gives +3 on the sources, then +3, +2 and +1 outward. The set and queue checks keep a
        // tile from being changed twice.
        for (int i = radius; i > 0; i--) { //Loop radialy expanding out.
            int size = sourceTiles.Count;
            for (int j = 0; j < size; j++) { //Loop through each tile in all direction
                Tile tile = sourceTiles.Dequeue();
                Tile[] neighbours = tile.GetNeighbours(true, false);
                if (positive) {
                    tile.appeal += (short)Mathf.Min(i, 3);
                } else {
                    tile.appeal -= (short)Mathf.Min(i, 3);
                }
                tiles.Add(tile);
                for (int k = 0; k < neighbours.Length; k++) {
                    if (neighbours[k] != null && !tiles.Contains(neighbours[k]) && !sourceTiles.Contains(neighbours[k])) {
                        sourceTiles.Enqueue(neighbours[k]);
                    }
                }

            }
        }
    }

    public static List<T> SelectionSampling<T>(List<T> samples, float percentage) {
        int populationSize = samples.Count;
        // Each element is kept with chance (still needed)/(still remaining), which yields exactly
        // sampleSize elements in their original order. Example: 10 items at 0.3 keeps 3, the first
        // with chance 3/10. Once the remaining items equal the needed count, every one is taken.
        int sampleSize = Mathf.RoundToInt(populationSize * percentage);
        List<T> selection = new List<T>();

        for (int i = 0; i < samples.Count; i++) {
            if (UnityEngine.Random.Range(0, populationSize) < sampleSize) {
                selection.Add(samples[i]);
                sampleSize--;
            }
            populationSize--;
        }
        return selection;
    }

    public static void DarkenMaterial(Material material, bool darken) {
        // Materials without the _RGBAdjust property are left untouched. Otherwise RGB becomes 0.5
        // or 1 and the existing w is kept.
        if(material.HasColor("_RGBAdjust")) {
            Vector4 initialAdjust = material.GetVector("_RGBAdjust");
            float darken_rgb;
            if (darken) {
                darken_rgb = .5f;
            } else {
                darken_rgb = 1;
            }
            material.SetVector("_RGBAdjust", new Vector4(darken_rgb, darken_rgb, darken_rgb, initialAdjust.w));
        }
    }

    public static void ShuffleList<T>(List<T> ts) {
        var count = ts.Count;
        var last = count - 1;
        // Each slot i swaps with a random slot from i to the end; the integer Range excludes
        // count, so r stays in bounds. Lists of 0 or 1 elements are unchanged.
        for (var i = 0; i < last; ++i) {
            var r = UnityEngine.Random.Range(i, count);
            var tmp = ts[i];
            ts[i] = ts[r];
            ts[r] = tmp;
        }
    }

    /// <summary>
    /// Walks outward from origin in a square spiral, starting in +y, and passes each visited tile
    /// to iterator. It stops once iterator has returned true counter times, or after 9999 steps.
    /// </summary>
    public static void SpiralLoopTiles(Tile origin, int counter, Func<Tile, bool> iterator) {
        if (origin == null) {
            Debug.LogError("Cannot spiral from a non tile");
            return;
        }

        int invokeCounter = 0;
        int dx = 0, dy = 1;
        int xThreshold = 1, yThreshold = 1;
        int globalCounter = 0;

        int posX = origin.X, posY = origin.Y;
        while (invokeCounter < counter && globalCounter < 9999) {
            if (iterator(World.me.GetTile(posX, posY))) {
                invokeCounter++;
            }
            posX += dx;
            posY += dy;

            int mx = posX - origin.X;
            int my = posY - origin.Y;

            // Turns when the offset from origin reaches the current threshold on one axis, moving
            // clockwise through -y, -x, +y and +x.
            if (mx >= xThreshold && my > -yThreshold) {
                dx = 0; dy = -1;
            } else if (my <= -yThreshold && mx > -xThreshold) {
                dx = -1; dy = 0;
            } else if (mx <= -xThreshold && my < yThreshold) {
                dx = 0; dy = 1;
            } else if (my >= yThreshold && mx < xThreshold) {
                dx = 1; dy = 0;
            }
            // Both thresholds widen by one at these step counts; past the last listed count they
            // no longer grow.
            switch (globalCounter) {
                case 6: case 22: case 46: case 78: case 118: case 166:
                    xThreshold++;
                    yThreshold++;
                    break;
            }
            globalCounter++;
        }
    }
}
   
/// <summary>
/// Simple probability class that increase's the chance of something happening
/// </summary>
[Serializable]
public class IncreasingProbability {

    /// <summary>
    /// Neither timer nor initialProbability is serialized, so an instance built by the JSON
    /// constructor has both at 0. TransferData copies only probability and nextTimer, so saved
    /// progress is copied onto an instance created with the full constructor.
    /// </summary>
    private readonly float timer;
    [JsonProperty]
    private float interval;

    [JsonProperty]
    private float nextTimer;
    [JsonProperty]
    private int probability;

    [JsonConstructor]
    public IncreasingProbability() {
    }

    private int initialProbability;
    public IncreasingProbability (int initialProbability, float timer, float interval, float initialTimer) {
        this.initialProbability = initialProbability;
        this.timer = timer;
        this.interval = interval;
        nextTimer = initialTimer;
        probability = initialProbability;
    }

    public void TransferData(IncreasingProbability data) {
        probability = data.probability;
        nextTimer = data.nextTimer;
    }


    /// <summary>
    /// Update the specified_timer.
    /// </summary>
    /// <returns> True if the timer has been reset.</returns>
    /// <param name="deltaTime">Elapsed time.</param>
    public bool Update(float deltaTime) {
        // When the countdown reaches zero, a roll succeeds with chance 1/probability. Success
        // resets to timer and the initial probability and returns true. Failure waits interval and
        // lowers probability, so with an initial 4 the chances run 1/4, 1/3, 1/2, then certain at
        // 1.
        nextTimer -= deltaTime;

        if (nextTimer <= 0) {
            if (probability == 1 || UnityEngine.Random.Range (0, probability) == 0) {
                nextTimer = timer;
                probability = initialProbability;
                return true;
            } else {
                nextTimer = interval;
                probability--;
            }
        }
        return false;
    }
}

[Serializable]
public class ProbabilityItem<T> {
    public T value;
    public float probability;
    /// <summary>
    /// Cumulative weight of this item plus every item added before it.
    /// </summary>
    public float sum;
    
    public ProbabilityItem(float probability, float sum, T value) {
        this.value = value;
        this.probability = probability;
        this.sum = sum;
    }
}

public static class WeightedProbability 
{
    public static void AddNewProbability<T>(List<ProbabilityItem<T>> items, T value, float probability) {
        // The sum is recomputed over all existing items, so weights 1 then 3 store sums 1 and 4.
        float sum = probability;
        for (int i = 0; i < items.Count; i++)
        {
            sum += items[i].probability;
        }
        items.Add(new ProbabilityItem<T>(probability, sum, value));
    }

    public static T GetRandomItem<T>(List<ProbabilityItem<T>> items) 
    {
        // An empty list gives the default value, and a single item is returned without a roll.
        if(items.Count == 0) return default(T);
        if(items.Count == 1) return items[0].value;
        // The roll falls between 0 and the last cumulative sum, and the first item whose sum
        // exceeds it is chosen. With sums 1 and 4, a roll of 0.5 picks the first and 2.7 picks the
        // second.
        float probability = UnityEngine.Random.Range(0, items[items.Count-1].sum);
        return items.FirstOrDefault((p) => probability < p.sum).value;
    }
}
