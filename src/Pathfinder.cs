using UnityEngine;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using Priority_Queue;
using System;
//https://en.wikipedia.org/wiki/A*_search_algorithm
public class Pathfinder
{
    /// <summary>
    /// Stays null until the goal is reached, so callbacks must accept null.
    /// </summary>
    public Queue<Tile> path;
    /// <summary>
    /// Set only when the constructor rejects the endpoints, which leaves every search field unset.
    /// </summary>
    public volatile bool jobDone;

    private Faction faction;
    private Action<Queue<Tile>> onComplete;
    private Tile start;
    private Tile goal;
    private PathingMode mode;
    private Location[] formationEdges;

    /// <summary> These are edges that won't affect the heuristic value.</summary>
    private HashSet<Tile> closedSet;

    private SimplePriorityQueue<Tile> openSet;

    /// <summary>cameFrom[B] = A means that when A is being examined, it's a better path to B if we go through A.</summary>
    private Dictionary<Tile, Tile> cameFrom;

    /// <summary>Cost of getting from start to a certain point.</summary>
    private Dictionary<Tile, int> g_score;

    /// g_score plus the heuristic evaluation of the node to the goal.
    private Dictionary<Tile, int> f_score;

    private bool foundRoadNetwork;

    public Pathfinder(Tile start, Tile goal, PathingMode mode, Action<Queue<Tile>> onComplete = null, Faction faction = null, Location[] formationEdges = null)
    {
        //Can't pathfind if there's no starting point or end point or if one's not on the network.
        if (mode != PathingMode.IgnoreTemporaryObstacles && mode != PathingMode.ClosestToDest && (start.edges == null || start.edges.Count == 0 || goal.edges == null || goal.edges.Count == 0))            
        {
            UnityEngine.Debug.LogWarning(string.Format("Cannot perform pathing from [{0}, {1}] to [{2}, {3}]", start.X, start.Y, goal.X, goal.Y));
            // Callers must check jobDone before CreatePath, since openSet and the score maps stay
            // null.
            jobDone = true;
            return;
        }

        this.onComplete = onComplete;
        this.start = start;
        this.faction = faction;
        this.goal = goal;
        this.mode = mode;

        // With no formation edges, the formation penalty below is skipped.
        if (formationEdges != null)
        {
            this.formationEdges = formationEdges;
        }
    
        closedSet = new HashSet<Tile>();
        openSet = new SimplePriorityQueue<Tile>();
        openSet.Enqueue(start, 0);
        cameFrom = new Dictionary<Tile, Tile>();
        g_score = new Dictionary<Tile, int>();
        g_score[start] = 0;
        f_score = new Dictionary<Tile, int>();

        //g_score plus the spherical distance from the start to the goal.
        f_score[start] = heuristicCostEstimate(start, goal);
        foundRoadNetwork = false;
    }

    public void Complete()
    {
        if (onComplete != null)
        {
            onComplete(path);
        }
    }

    /// <summary>
    /// A budget of 0 is never decremented, so this runs until the search ends.
    /// </summary>
    public bool CreatePath()
    {
        int iterations = 0;
        return CreatePath(ref iterations);
    }

    public bool CreatePath(ref int iterations)
    {
        RoadNetwork roadNetwork = null;
        // Civilian paths use the road network at the goal building's outside tile, or at the goal
        // tile itself.
        if (mode == PathingMode.Civilian)
        {
            if (goal.building != null)
            {
                roadNetwork = goal.building.outsideTile.roadNetwork;
            }
            else
            {
                roadNetwork = goal.roadNetwork;
            }
            if (roadNetwork == null)
            {
                UnityEngine.Debug.LogWarning("Road network was null at goal in civilian pathing mode");
                // Counts as finished with path still null.
                return true;
            }
        }

        Tile current = null;
        Tile[] neigh = null;
        int count = 0;
        
        while (openSet.Count > 0)
        {
            //current is the tile with the shortest projected distance to the goal.
            current = openSet.Dequeue();

            // Tiles with no edges are dropped without being closed. IgnoreTemporaryObstacles
            // doesn't use edges, so it skips this check.
            if (mode != PathingMode.IgnoreTemporaryObstacles && (current.edges == null || current.edges.Count == 0))
            {
                if (UnityEngine.Application.isEditor)
                {
                    UnityEngine.Debug.LogError(string.Format("Tile({0}) has no edges.", current));
                }
                continue;
            }

            if (current == goal)
            {
                reconstructPath(cameFrom, current);
                
                return true;
            }

            closedSet.Add(current);

            //foreach edge, aka foreach walkable neighbour.
            if (mode == PathingMode.IgnoreTemporaryObstacles)
            {
                // Raw neighbours replace edges here, with only permanently unwalkable tiles
                // removed.
                neigh = current.GetNeighbours(true, false);
                for (int i = 0; i < neigh.Length; i++)
                {
                    if (neigh[i] != null && neigh[i].PermanentlyUnwalkable)
                    {
                        neigh[i] = null;
                    }
                }
                count = neigh.Length;
            }
            else
            {
                count = current.edges.Count;
            }

            for (int i = 0; i < count; i++)
            {
                //Get the neighbor tile.
                Tile neighbor = (mode != PathingMode.IgnoreTemporaryObstacles) ? current.edges[i] : neigh[i];

                //skip if neigbor is already checked or if it doesn't exist.
                if (neighbor == null || closedSet.Contains(neighbor))
                {
                    continue;
                }

                int tentativeMovementCost = neighbor.PathfinderMovementCost(faction);
                //neighbours are considered when we're at the goal or walkable
                if (neighbor != goal && neighbor.building != null && !neighbor.building.IsCollisionWalkable(neighbor) && neighbor.building.classification != BuildingClass.Gate)
                {
                    continue;
                }
                if (tentativeMovementCost == 0)
                {
                    continue;
                }

                // Once any neighbour on the goal's road network is reached, later neighbours may
                // not leave that network unless they are the goal. The flag lasts across calls.
                if (mode == PathingMode.Civilian)
                {
                    if (!foundRoadNetwork)
                    {
                        if (neighbor.roadNetwork == roadNetwork)
                        {
                            foundRoadNetwork = true;
                        }
                    }
                    else if (foundRoadNetwork && neighbor != goal && neighbor.roadNetwork != roadNetwork)
                    {
                        continue;
                    }
                }

                //if neighbor hasn't been evaluated before...
                if (!f_score.ContainsKey(neighbor))
                {
                    //Default score to MaxValue, so any first score will be better.
                    f_score[neighbor] = int.MaxValue;
                    g_score[neighbor] = int.MaxValue;
                }

                //cost of getting past current
                int tentativeCost = g_score[current] + tentativeMovementCost * DistBetween(current, neighbor);

                //if this is the first time we look at this inneighbor, or the new path to reach that neighbor is better...
                bool found = openSet.Contains(neighbor);
                if (!found || tentativeCost < g_score[neighbor])
                {
                    //the path to the neighbor is current
                    cameFrom[neighbor] = current;

                    //Update the real cost of getting to the neighbour.
                    g_score[neighbor] = tentativeCost;

                    //Validate how this neighbor affects the cost the goal.
                    f_score[neighbor] = tentativeCost + heuristicCostEstimate(neighbor, goal);
                    

                    //If being used to avoid enemy structures, this adds more cost to paths that take the unit away from the formation path.
                    if (formationEdges != null && formationEdges.Length > 0)
                    {
                        int penalty = 1;
                        for (int j = 0; j < formationEdges.Length; j++)
                        {
                            Tile neighForm = World.me.GetTile(neighbor.X + formationEdges[j].x, neighbor.Y + formationEdges[j].y);
                            Tile currForm = World.me.GetTile(current.X + formationEdges[j].x, current.Y + formationEdges[j].y);
                            if (neighForm == null || currForm == null || currForm.edges == null || !currForm.edges.Contains(neighForm))
                            {
                                penalty += 2;
                            }
                        }

                        //Higher penalty if an exposed tile is being considered.
                        f_score[neighbor] *= penalty;
                    }

                    //enqueue with the updated priority.
                    if (!found)
                    {
                        openSet.Enqueue(neighbor, f_score[neighbor]);
                    }
                    else
                    {
                        openSet.UpdatePriority(neighbor, f_score[neighbor]);
                    }
                }
            }

            // Only a nonzero budget is counted down; returning false leaves the search to resume
            // on the next call.
            if (iterations != 0)
            {
                iterations--;
                if (iterations <= 0)
                {
                    return false;
                }
            }
        }
        // When the open set empties, the goal becomes the scored tile nearest the original goal
        // and the search restarts from start. Returning false keeps it queued.
        if (mode == PathingMode.ClosestToDest)
        {
            int shortestDist = 0;
            Tile closest = null;
            foreach (Tile t in f_score.Keys)
            {
                int dist = goal.DistanceTo(t);
                // Ties keep the first tile in dictionary order.
                if (closest == null || dist < shortestDist)
                {
                    closest = t;
                    shortestDist = dist;
                }
            }
            goal = closest;
            f_score.Clear();
            g_score.Clear();
            cameFrom.Clear();
            closedSet.Clear();
            //g_score plus the spherical distance from the start to the goal.
            openSet.Enqueue(start, 0);
            g_score[start] = 0;
            f_score[start] = heuristicCostEstimate(start, goal);
            return false;
        }
        return true;
    }

    private int heuristicCostEstimate(Tile a, Tile b)
    {
        // Scaled by 1000 to match DistBetween; e.g. DistanceTo 16 gives 4000.
        return (Misc.SquareRoot(a.DistanceTo(b)) * 1000);
    }

    /// This gets the distance cost between the neighbour and the current; returns either 1000x the straight dist(1) or 1000x the diagonal dist(1.414), cheaper on roads.
    private int DistBetween(Tile current, Tile next)
    {
        int x = current.X - next.X;
        int y = current.Y - next.Y;
        int cost = 0;
        //This neighbour is diagonal to the tile being explored.
        if ((x == 1 && y == 1) || (x == 1 && y == -1) || (x == -1 && y == 1) || (x == -1 && y == -1))
        {
            if(next.building != null)
            {
                // Stepping diagonally onto a building tile costs twice a plain diagonal.
                cost = 2828; //(1000 * Sqrt(2)) * 2
            }
            else if(next.tilework != null && next.tilework.Type == "Road")
            {
                // Roads make diagonals about 8% cheaper (1304 against 1414) and straight steps 10%
                // cheaper (900 against 1000).
                cost = 1304;
            }
            else
            {
                cost = 1414; //1000 * Sqrt(2)
            }
        }
        else
        {
            if (next.tilework != null && next.tilework.Type == "Road")
            {
                cost = 900;
            }
            else
            {
                cost = 1000;
            }
        }
        return cost;
        
    }

    private void reconstructPath(Dictionary<Tile, Tile> Came_From, Tile current)
    {
        Queue<Tile> path = new Queue<Tile>();
        path.Enqueue(current);

        // Start has no cameFrom entry, so the walk stops there.
        while (Came_From.ContainsKey(current))
        {
            current = Came_From[current];
            path.Enqueue(current);
        }
        //Since the creationg of the path goes from the destination to the beginning, it must be reversed. 
        //The first tile is overlapping with the unit's tile.
        this.path = new Queue<Tile>(path.Reverse());
        // If start is the goal, the path ends up empty.
        this.path.Dequeue();
    }
}
