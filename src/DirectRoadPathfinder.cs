/*
 * Runs A* over tile edges from start to goal, crossing only the faction's own tiles that already
 * carry a road or could take a Trail. Costs are integers in thousandths of a step. On success,
 * path runs from the tile before goal back to start, with goal excluded and start included. If the
 * search fails, path stays null.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Priority_Queue;

/* <summary>
 * Performs the A* search algorithm to determine the shortest path from one location to another. 
 * </summary>*/
public class DirectRoadPathfinder
{
#pragma warning disable 0649
    /* <summary>The tiles along the path that was found</summary>*/
    public Queue<Tile> path;
#pragma warning restore 0649

    public DirectRoadPathfinder(Faction me, Tile start, Tile goal)
    {
        // If either end has no edges, a warning is logged and path is left null.
        if (start.edges == null || start.edges.Count == 0 || goal.edges == null || goal.edges.Count == 0)
        {
            Debug.LogWarning(string.Format("Cannot perform pathing from [{0}, {1}] to [{2}, {3}]", start.X, start.Y, goal.X, goal.Y));
            return;
        }

        HashSet<Tile> ClosedSet = new HashSet<Tile>();
        SimplePriorityQueue<Tile> OpenSet = new SimplePriorityQueue<Tile>();
        OpenSet.Enqueue(start, 0);
        Dictionary<Tile, Tile> Came_From = new Dictionary<Tile, Tile>();
        Dictionary<Tile, int> g_Score = new Dictionary<Tile, int>();
        g_Score[start] = 0;
        Dictionary<Tile, int> f_Score = new Dictionary<Tile, int>();
        f_Score[start] = heuristic_cost_estimate(start, goal);

        Tile current = null;
        int count = 0;

        Color neighbourHighlightColor = new Color(Random.value, Random.value, Random.value, 0.75f);

        TileworkPrototype proto = (TileworkPrototype)Prototypes.tileworkPrototypes["Trail"];

        // After 99999 dequeues the search logs an error and gives up, leaving path null.
        int loopProtect = 0;
        while (OpenSet.Count > 0)
        {
            loopProtect++;
            if (loopProtect >= 99999)
            {
                Debug.LogError("Infinite Loop");
                return;
            }
            current = OpenSet.Dequeue();
            if (current == goal)
            {
                this.reconstruct_path(Came_From, current);
                return;
            }

            ClosedSet.Add(current);
            count = current.edges.Count;
            for (int i = 0; i < count; i++)
            {
                Tile neighbour = current.edges[i];

                if (neighbour == null)
                    continue;

                // A neighbour is rejected if it belongs to another faction, carries a non-road
                // plan, is non-road ground that won't accept a Trail, or holds a building. A
                // building is allowed only on the goal itself.
                if (neighbour.ownerId != me.Id)
                    continue;

                Structure planAtNeighbour = me.myPlans.GetPlansAt(neighbour.X, neighbour.Y);

                if (planAtNeighbour != null && planAtNeighbour.classification != BuildingClass.Road)
                    continue;
                
                if ((neighbour.tilework == null || neighbour.tilework.classification != BuildingClass.Road) && !proto.IsPlacementValid(neighbour, me))
                    continue;

                if (ClosedSet.Contains(neighbour))
                    continue;

                if (neighbour != goal && neighbour.building != null)
                    continue;

                // int.MaxValue is a sentinel for an unseen tile. The tentative score comes from
                // the finite score of current, so it doesn't overflow here.
                if (!f_Score.ContainsKey(neighbour))
                {
                    f_Score[neighbour] = int.MaxValue;
                    g_Score[neighbour] = int.MaxValue;
                }

                int tentative_g_Score = g_Score[current] + dist_between(current, neighbour);   
                bool contains = OpenSet.Contains(neighbour);

                if (!contains || tentative_g_Score < g_Score[neighbour])
                {
                    Came_From[neighbour] = current;
                    g_Score[neighbour] = tentative_g_Score;
                    f_Score[neighbour] = tentative_g_Score + heuristic_cost_estimate(neighbour, goal);

                    // Dividing the goal's f-score by 10 makes the goal come out of the queue soon
                    // after it is first reached.
                    if (neighbour == goal)
                    {
                        f_Score[neighbour] /= 10;
                    }
                    if (!contains)
                    {
                        OpenSet.Enqueue(neighbour, f_Score[neighbour]);
                        continue;
                    }

                    OpenSet.UpdatePriority(neighbour, f_Score[neighbour]);
                }
            }
        }
    }

    private int heuristic_cost_estimate(Tile a, Tile b)
    {
        // The heuristic is multiplied by 1000 to match the units used by dist_between.
        return Misc.SquareRoot(a.DistanceTo(b)) * 1000;
    }

    /// <summary>
    /// A diagonal step costs 1414, a two-tile offset costs 2000, and any other step costs 1000.
    /// Entering non-road tilework multiplies the cost by 10, so a diagonal step onto a field costs
    /// 14140.
    /// </summary>
    private int dist_between(Tile a, Tile b)
    {
        int XResult = a.X - b.X;
        int YResult = a.Y - b.Y;
        int distTiles = 0;
        if ((XResult == 1 && YResult == 1) || (XResult == 1 && YResult == -1) || (XResult == -1 && YResult == 1) || (XResult == -1 && YResult == -1))
            distTiles = 1414;
        else if (XResult == 2 || YResult == 2 || XResult == -2 || YResult == -2)
            distTiles = 2000;
        else
            distTiles = 1000;

        if (b.tilework != null && b.tilework.classification != BuildingClass.Road)
            distTiles *= 10;

        return distTiles;
    }

    private void reconstruct_path(Dictionary<Tile, Tile> Came_From, Tile current)
    {
        this.path = new Queue<Tile>();
        this.path.Enqueue(current);

        while (Came_From.ContainsKey(current))
        {
            current = Came_From[current];
            this.path.Enqueue(current);
        }
        // Removes the goal, which was enqueued first.
        this.path.Dequeue();
    }
}
