/*
 * Keeps one pending Pathfinder per unit id and runs them in slices on the main thread, firing each
 * finished path's callback.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;

public class PathfindManager
{
    private const int maxThreads = 10;
    private Dictionary<int, Pathfinder> todoPaths;    

    public PathfindManager()
    {
        todoPaths = new Dictionary<int, Pathfinder>();
    }

    public void CalculatePathsOnMainThread()
    {
        // The 1000-expansion budget is passed by ref and shared across entries within one call. A
        // path that finishes leaves its remainder to the next entry.
        int processed = 1000;
        while(processed > 0 && todoPaths.Count > 0)
        {
            int firstKey = todoPaths.Keys.First();
            Pathfinder path = todoPaths[firstKey];
            if (path.jobDone || path.CreatePath(ref processed))
            {
                path.Complete();
                todoPaths.Remove(firstKey);
            }
        }
    }

    public bool RequestPathTo(Tile start, Tile target, Unit forUnit, PathingMode mode, Action<Queue<Tile>> onComplete, Location[] formationEdges = null)
    {
        // A new request for the same unit replaces its pending one. A false result means the
        // Pathfinder gave up in its constructor.
        todoPaths[forUnit.Id] = new Pathfinder(start, target, mode, onComplete, forUnit.Faction, formationEdges);
        return !todoPaths[forUnit.Id].jobDone;
    }

    public void TryRemovePath(int id)
    {
        if (todoPaths.ContainsKey(id))
        {
            todoPaths.Remove(id);
        }
    }
}
