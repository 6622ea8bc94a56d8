/*
 * Builds and maintains the walkable-neighbour lists (Tile.edges) that pathfinding and adjacency
 * checks read. The constructor and RegenerateGraphAt both go through RegenerateEdges. It lists a
 * tile's neighbours that have positive movement cost and that IsConnectionAllowed permits. The
 * rules depend on both tiles and the travel direction, so an edge from A to B does not imply one
 * from B to A.
 */
using System.Collections.Generic;
using UnityEngine;

public class PathfindGraph
{
    /// <summary>
    /// Only tiles with positive movement cost get edges; the edges of other tiles are not touched.
    /// </summary>
    public PathfindGraph(Tile[] tiles)
    {
        for(int i = 0; i < tiles.Length; i++)
        {
            if(tiles[i].MovementCost > 0)
            {
                RegenerateEdges(tiles[i], tiles[i].GetNeighbours(true, false));
            }
        }
    }

    /// <summary> This determines whether or not a unit should be allowed to enter the neighbour tile. </summary>
    /// <param name="curr"> The tile that the method is checking </param>
    /// <param name="neigh"> Their potential next tile. </param>
    private bool IsConnectionAllowed(Tile curr, Tile neigh)
    {
        if(curr.building != null && !curr.building.complete)
        {
            return true;
        }
        Direction travelDirection = curr.DirectionTo(neigh);
        // A tile holding both a building and a unit when edges are built may be left NE, SE, SW or
        // NW onto any building-free neighbour.
        if(curr.building != null && curr.unit != null)
        {
            if(neigh.building == null && (travelDirection == Direction.NE || travelDirection == Direction.SE || travelDirection == Direction.SW || travelDirection == Direction.NW))
            {
                return true;
            }
        }
        //Second, a building's entrance can only be entered or left from the side it faces
        if (neigh.building != null && !neigh.building.IsCollisionWalkable(neigh) && neigh.building.tile == neigh && neigh.building.complete)
        {
            // Entering a complete, non-walkable building's anchor tile is allowed only moving NE,
            // or NW when rotated. Buildings that pass clipsCornersIntoEntrance also allow E or N,
            // or W or N when rotated. The result is returned here without the tree and corner
            // checks.
            return !neigh.building.rotated && (travelDirection == Direction.NE ||
                 clipsCornersIntoEntrance(neigh.building) && (travelDirection == Direction.E || travelDirection == Direction.N)) ||
                 neigh.building.rotated && (travelDirection == Direction.NW ||
                 clipsCornersIntoEntrance(neigh.building) && (travelDirection == Direction.W || travelDirection == Direction.N));
        }
        if (curr.building != null && !curr.building.IsCollisionWalkable(curr) && curr.building.tile == curr && curr.building.complete)
        {
            // Leaving an anchor tile mirrors the entry rule: SW, or SE when rotated, plus W or S,
            // or E or S, for the wider entrances.
            return !curr.building.rotated && (travelDirection == Direction.SW ||
                 clipsCornersIntoEntrance(curr.building) && (travelDirection == Direction.W || travelDirection == Direction.S)) ||
                 curr.building.rotated && (travelDirection == Direction.SE ||
                 clipsCornersIntoEntrance(curr.building) && (travelDirection == Direction.E || travelDirection == Direction.S));
        }

        // Third, anything going to or from a walkable tree is only valid going along a cardinal direction
        if (curr.doodad?.Type.EndsWith("Tree") == true && travelDirection == Direction.E) { return false; }
        if (neigh.doodad?.Type.EndsWith("Tree") == true && travelDirection == Direction.W) { return false; }
        // S and N moves are also refused when the tile south-west or north-west of curr holds a
        // tree.
        if (curr.SouthWest(0)?.doodad?.Type.EndsWith("Tree") == true && travelDirection == Direction.S) { return false; }
        if (curr.NorthWest(0)?.doodad?.Type.EndsWith("Tree") == true && travelDirection == Direction.N) { return false; }

        if(IsClippingCorner(curr, neigh))
        {
            return false;
        }
        return true;
    }

    private bool clipsCornersIntoEntrance(Building b)
    {
        // Relies on BuildingClass ordering: classes up to Storehouse, and any building with a
        // Garrison, get the wider entrance.
        return b.classification <= BuildingClass.Storehouse || b.HasComponent<Garrison>();
    }

    private bool IsClippingCorner(Tile curr, Tile neigh)
    {
        int dX = curr.X - neigh.X;
        int dY = curr.Y - neigh.Y;

        // Between adjacent tiles a sum of 2 means a diagonal step. tileA has neigh's X and curr's
        // Y, and tileB has curr's X and neigh's Y. For example, curr (5,5) to neigh (6,6) checks
        // (6,5) and (5,6). Dry, building-free ground with zero movement cost at either one blocks
        // the step, while water and buildings do not.
        if (Mathf.Abs(dX) + Mathf.Abs(dY) == 2)
        {
            Tile tileA = World.me.GetTile(curr.X - dX, curr.Y);
            // If tileA is off the map the step counts as not clipping, and tileB is not examined.
            if(tileA == null)
            {
                return false;
            }
            if(!tileA.IsWater() && !tileA.IsWaterEdge() && tileA.building == null && tileA.MovementCost == 0)
            {
                return true;
            }

            Tile tileB = World.me.GetTile(curr.X, curr.Y - dY);
            if (tileB == null)
            {
                return false;
            }
            if(!tileB.IsWater() && !tileB.IsWaterEdge() && tileB.building == null && tileB.MovementCost == 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Call this after a tile's walkability or contents change. The tile gets new edges, or null if
    /// it can no longer be walked. Each walkable neighbour is rebuilt too, because its connection
    /// into this tile may have changed.
    /// </summary>
    public void RegenerateGraphAt(Tile t)
    {
        if (t == null) { return; }
        Tile[] neighbours = t.GetNeighbours(true, false);
        if (t.MovementCost > 0)
        {
            RegenerateEdges(t, neighbours);
        }
        else
        {
            t.edges = null;
        }

        for (int i = 0; i < neighbours.Length; i++)
        {
            if (neighbours[i] != null && neighbours[i].MovementCost > 0)
            {
                RegenerateEdges(neighbours[i], neighbours[i].GetNeighbours(true, false));
            }
        }
    }

    private void RegenerateEdges(Tile t, Tile[] ns)
    {
        // A fresh list replaces the old one, so stale connections disappear.
        t.edges = new List<Tile>();
        // Reads ns[0] to ns[7], so ns needs at least 8 entries; null slots are skipped.
        for (int n = 0; n < 8; n++)
        {
            if (ns[n] != null && ns[n].MovementCost > 0)
            {
                if (IsConnectionAllowed(t, ns[n]))
                {
                    t.edges.Add(ns[n]);
                }
            }
        }
    }
}
