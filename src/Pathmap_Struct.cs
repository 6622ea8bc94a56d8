/*
 * Describes a building footprint as tile offsets from its origin. Collision entries flag footprint
 * tiles as walkable or central, Border entries mark surrounding tiles with placement requirements,
 * and Pathmap bundles both arrays for a prototype.
 */
using Newtonsoft.Json;
using UnityEngine;

public struct Collision
{
    [System.Flags]
    public enum Type { None = 0, Walkable = 1, Center = 2 }

    //Positions, relative to the (0, 0) origin.
    public int x;
    public int y;
    public Type type;

    public Tile tile(int a, int b, bool rotated = false)
    {
        // Unrotated adds the offset; rotated swaps the axes and negates them. For example, offset
        // (2,1) at (10,10) gives (12,11) unrotated and (9,8) rotated.
        if (rotated) return World.me.GetTile(a - this.y, b - this.x);
        else return World.me.GetTile(a + this.x, b + this.y);
    }

    public Collision(int x, int y, Type type)
    {
        this.x = x;
        this.y = y;
        this.type = type;
    }
}

public struct Border
{
    [System.Flags]
    public enum Type { None = 0, BuilderSlot = 1, SeaRequired = 2, MountainRequired = 3, TowerArea = 4 }

    //Positions, relative to the (0, 0) origin.
    public int x;
    public int y;
    public Type type;

    public Tile tile(int a, int b, bool rotated = false)
    {
        // Uses the same rotation rule as Collision.tile.
        if (rotated) return World.me.GetTile(a - this.y, b - this.x);
        else return World.me.GetTile(a + this.x, b + this.y);
    }

    public Border(int x, int y, Type type)
    {
        this.x = x;
        this.y = y;
        this.type = type;
    }
}

public struct Pathmap
{
    public Collision[] collision;
    public Border[] border;

    public Pathmap(Collision[] collision, Border[] border)
    {
        this.collision = collision;
        this.border = border;
    }
}
