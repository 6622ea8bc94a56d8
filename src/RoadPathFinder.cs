/*
 * Searches outward from start over the faction's own, building-free tiles for the nearest existing
 * road or road plan. The queue priority is the accumulated cost alone, so the search behaves as a
 * uniform-cost search. Each step also adds a pull toward the faction's starting location. On
 * success, path runs from the road tile found back to start, with both ends included. If nothing
 * is reached, path stays null.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Priority_Queue;
using System.Linq;

/* <summary>
 * Performs the A* search algorithm to determine the shortest path from one location to another. 
 * </summary>*/
public class RoadPathFinder
{
#pragma warning disable 0649
    /* <summary>The tiles along the path that was found</summary>*/
    public Queue<Tile> path;
#pragma warning restore 0649

    public RoadPathFinder(Tile start, AIFaction me, bool manhattanOnly)
    {
        Tile startingLocation = me.startingLocation;
        RoadNetwork myRoadNetwork = start.roadNetwork;

        HashSet<Tile> ClosedSet = new HashSet<Tile>();
        SimplePriorityQueue<Tile> OpenSet = new SimplePriorityQueue<Tile>();
        OpenSet.Enqueue(start, 0);
        Dictionary<Tile, Tile> Came_From = new Dictionary<Tile, Tile>();
        Dictionary<Tile, float> g_Score = new Dictionary<Tile, float>();
        g_Score[start] = 0;

        TileworkPrototype road = (TileworkPrototype)Prototypes.tileworkPrototypes["Trail"];

        Tile current = null;

        while (OpenSet.Count > 0)
        {
            current = OpenSet.Dequeue();

            Structure planAtCurrent = me.myPlans.GetPlansAt(current.X, current.Y);
            // The search stops at the faction's own road tilework when start has no network, at
            // the faction's own tilework in a different road network, or at any road plan.
            if ((current.tilework != null && current.tilework.Faction == me && ((myRoadNetwork == null && current.tilework.classification == BuildingClass.Road) || (myRoadNetwork != null && current.roadNetwork != null && myRoadNetwork != current.roadNetwork))) || ((planAtCurrent != null && planAtCurrent.classification == BuildingClass.Road)))
            {
                this.reconstruct_path(Came_From, current);
                return;
            }

            ClosedSet.Add(current);

            if (current.edges == null)
                continue;

            int count = current.edges.Count;
            for (int i = 0; i < count; i++)
            {
                Tile neighbour = current.edges[i];

                // With manhattanOnly set, diagonal edges are skipped.
                if (manhattanOnly && !neighbour.IsAdjacentTo(current, false))
                    continue;
                if (neighbour.ownerId != me.Id || neighbour.building != null)
                    continue;

                if (planAtCurrent != null && planAtCurrent.classification != BuildingClass.Road)
                    continue;

                if (ClosedSet.Contains(neighbour))
                    continue;

                if (planAtCurrent != null && planAtCurrent.classification != BuildingClass.Road && !road.IsPlacementValid(neighbour, me))
                    continue;

                if (!g_Score.ContainsKey(neighbour))
                    g_Score[neighbour] = float.PositiveInfinity;


                // Operator precedence matters here: leaving non-road tilework costs a flat 10,
                // while any other step costs dist_between (1 orthogonal, 1.9 otherwise). Half the
                // square root of current's distance to home is then added; for example, a
                // DistanceTo of 16 adds 2.
                float newScore = g_Score[current] + (current.tilework != null && current.tilework.classification != BuildingClass.Road ? 10f : 1f * dist_between(current, neighbour));
                if (startingLocation != null)
                    newScore += Misc.SquareRoot(current.DistanceTo(startingLocation)) / 2;

                bool contains = OpenSet.Contains(neighbour);

                // A tile that is already queued is updated only if the new cost is strictly lower.
                if (contains && newScore >= g_Score[neighbour])
                    continue;

                Came_From[neighbour] = current;
                g_Score[neighbour] = newScore;
                if (!contains)
                {
                    OpenSet.Enqueue(neighbour, g_Score[neighbour]);
                    continue;
                }

                OpenSet.UpdatePriority(neighbour, g_Score[neighbour]);
            }
        }
    }

    private float heuristic_cost_estimate(Tile a, Tile b)
    {
        return Mathf.Sqrt(Mathf.Pow(a.X - b.X, 2) + Mathf.Pow(a.Y - b.Y, 2)) * 1.5f;

    }

    /// <summary>
    /// Returns 1 for an orthogonal neighbour and 1.9 for any other offset.
    /// </summary>
    private float dist_between(Tile a, Tile b)
    {
        int XResult = a.X - b.X;
        int YResult = a.Y - b.Y;
        if (((XResult == 1 || XResult == -1) && YResult == 0) || ((YResult == 1 || YResult == -1) && XResult == 0))
            return 1f;
        else
            return 1.9f;

    }

    /// <summary>
    /// Unlike the direct pathfinder, this keeps both the road tile found and the start tile.
    /// </summary>
    private void reconstruct_path(Dictionary<Tile, Tile> Came_From, Tile current)
    {
        this.path = new Queue<Tile>();
        this.path.Enqueue(current);
        while (Came_From.ContainsKey(current))
        {
            current = Came_From[current];
            this.path.Enqueue(current);
        }
    }
}
