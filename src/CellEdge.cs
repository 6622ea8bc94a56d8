/*
 * Describes one side of a cell for the AI: its end points, the tiles along it, its direction, its
 * chokepoint count, and a list of the AI groups on it.
 */
using System.Collections.Generic;
using UnityEngine;

public class CellEdge {
    public Vector2 start;
    public Vector2 end;
    public List<Tile> tiles;
    public Direction dir;
    public List<AIGroup> groups;
    public byte chokepoints;

    public CellEdge(Vector2 start, Vector2 end, List<Tile> tiles, Direction dir, byte chokepoints) {
        this.start = start;
        this.end = end;
        this.tiles = tiles;
        this.dir = dir;
        this.chokepoints = chokepoints;
        // Only the starting capacity depends on the edge: 3 when there are 2 chokepoints and at
        // least 8 tiles, otherwise 2. The list can still grow, and tiles must not be null because
        // its Count is read here.
        this.groups = new List<AIGroup>(chokepoints == (byte) 2 && tiles.Count >= 8 ? 3 : 2);
    }
}
