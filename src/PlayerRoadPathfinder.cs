/*
 * Runs an A* search from start to goal over tiles where the faction may lay a trail or already has
 * a road, and leaves the result in path. The search runs entirely inside the constructor. path
 * stays null when no route exists or the iteration cap is reached. With manhattanOnly, neighbours
 * come from GetNeighbours(false) and must be adjacent to the current tile. Otherwise wider steps
 * are allowed, and reconstruct_path adds a tile beside each step between non-adjacent tiles.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public class PlayerRoadPathfinder{

    /// <summary>
    /// Filled only when the goal is reached, and ordered from the goal back to the start.
    /// </summary>
    public Queue<Tile> path;
    public PlayerRoadPathfinder(Faction me, Tile start, Tile goal, bool manhattanOnly){
        Color debugColor = new Color(Random.value,Random.value,Random.value,0.75f);

        HashSet<Tile> closedSet = new HashSet<Tile>();

        Priority_Queue.SimplePriorityQueue<Tile> openSet = new Priority_Queue.SimplePriorityQueue<Tile>();
        openSet.Enqueue(start, 0);

        Dictionary<Tile, Tile> Came_From = new Dictionary<Tile, Tile>();

        Dictionary<Tile, int> g_score = new Dictionary<Tile, int>(); //the cost to get from one tile to the start tile
        g_score[start] = 0;

        Dictionary<Tile, int> f_score = new Dictionary<Tile, int>();
        // The f score is g plus the estimate to the goal, and it orders the open set.
        f_score[start] = heuristic_cost_estimate(start, goal);

        Tile currentNode = null;
        int neighbourCount = 0;
        Tile[] neighbours;
        Tilework roadPrototype = Prototypes.tileworkPrototypes["Trail"];
        int infiniteLoopCounter = 0;

        while (openSet.Count > 0){
            infiniteLoopCounter++;
            // The search stops after 99999 dequeues, logs an error and leaves path null.
            if (infiniteLoopCounter >= 99999){
                Debug.LogError("Infinite Loop");
                return;
            }
            // The simple priority queue dequeues the tile with the lowest f score.
            currentNode = openSet.Dequeue();

            // Tiles are compared by reference, so the goal must be the same Tile object as the one
            // passed in.
            if (currentNode == goal) {
                reconstruct_path(Came_From, currentNode, me, manhattanOnly);
                return;
            }

            closedSet.Add(currentNode);
            //find the neighbours of the current node, if they don't have a building
            neighbours = currentNode.GetNeighbours(!manhattanOnly);
            // The neighbour array can contain nulls, which are skipped below.
            neighbourCount = neighbours.Length;
            for(int i = 0; i < neighbourCount; i++){
                Tile neighbour = neighbours[i];
                
                if (neighbour == null)
                    continue;

                // dont build on tiles+areas with plans
                Structure plan = me.myPlans.GetPlansAt(neighbour.X, neighbour.Y);
                // Tiles under a plan for anything other than a road are excluded, so the route
                // avoids planned buildings.
                if (plan != null && plan.classification != BuildingClass.Road)
                    continue;
                
                // Existing road tiles are accepted as they are. Any other tile must allow a Trail
                // to be placed for this faction.
                if((neighbour.tilework == null || neighbour.tilework.classification != BuildingClass.Road) && roadPrototype.IsPlacementValid(neighbour, me) == false)
                    continue;
                
                // In manhattan mode only tiles adjacent to the current one count as steps.
                if (manhattanOnly && !neighbour.IsAdjacentTo(currentNode))
                    continue;

                // A building blocks a tile, except at the goal, so a route can end on a building's
                // tile.
                if (neighbour != goal && neighbour.building != null)
                    continue;

                if (plan != null && plan.classification != BuildingClass.Road)
                    continue;

                // Expanded tiles are final and are never reopened.
                if (closedSet.Contains(neighbour))
                    continue;

                if (neighbour != goal && neighbour.building != null)
                    continue;


                // Unseen tiles start at int.MaxValue, so any real tentative score compares lower.
                if(!f_score.ContainsKey(neighbour)){
                    f_score[neighbour] = int.MaxValue;
                    g_score[neighbour] = int.MaxValue;
                }

                // Each step costs the same function used as the heuristic, measured between the
                // two tiles.
                int tentative_gScore = g_score[currentNode] + heuristic_cost_estimate(currentNode, neighbour);
                // When the neighbour is not yet queued, it is always recorded. When it is already
                // queued, the new score must beat its old g score.
                bool better = openSet.Contains(neighbour);
                if(!better || tentative_gScore < g_score[neighbour]){
                    Came_From[neighbour] = currentNode;
                    g_score[neighbour] = tentative_gScore;
                    f_score[neighbour] = tentative_gScore + heuristic_cost_estimate(neighbour, goal);

                    // After the bonus, a goal with f of 25 is queued at 2.
                    if (neighbour == goal)
                        f_score[neighbour] /= 10; //give the goal a bonus so that it always russhes to that node first

                    if(!better){ //insert into open list
                        openSet.Enqueue(neighbour, f_score[neighbour]);
                    }
                    else{ //update old open entry
                        openSet.UpdatePriority(neighbour, f_score[neighbour]);
                    }
                }
            }
        }

    }

    private int heuristic_cost_estimate(Tile a, Tile b){
        return Misc.SquareRoot(a.DistanceTo(b));
    }

    private void reconstruct_path(Dictionary<Tile,Tile> Came_From,Tile current, Faction me, bool manhattanOnly){
        // Tiles are enqueued while walking Came_From backward from the goal, so the first dequeued
        // tile is the goal.
        path = new Queue<Tile>();
        path.Enqueue(current);
        Tile last = current;
        while (Came_From.ContainsKey(current))
        {
            current = Came_From[current];
            path.Enqueue(current);

            // When a step joins non-adjacent tiles, a tile neighbouring both is added so the road
            // has a connecting tile.
            if (!manhattanOnly && last != null && !current.IsAdjacentTo(last))
            {
                Tile[] neighbours = current.GetNeighbours(false, false).Intersect(last.GetNeighbours(false,false)).ToArray();

                var goodTileIsFree = false;
                // The first pass accepts only shared neighbours where a Trail can be placed. The
                // second accepts any shared neighbour not yet in the path.
                for (int depthSearch = 0; depthSearch < 2; depthSearch++)
                {
                    for (int i = 0; i < neighbours.Length; i++)
                    {
                        if (neighbours[i] == null || path.Contains(neighbours[i]))
                            continue;

                        //free tile (no building, are placementvalid, ...)
                        if (depthSearch == 0 && !Prototypes.tileworkPrototypes["Trail"].IsPlacementValid(neighbours[i], me))
                            continue;

                        // The connector is enqueued right after current, not between it and last.
                        path.Enqueue(neighbours[i]);
                        goodTileIsFree = true;
                        break;
                    }
                    if (goodTileIsFree)
                        break;
                }
            }
            last = current;
        }
    }
}
