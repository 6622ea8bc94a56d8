/*
 * Launches a projectile from a unit toward a tile, optionally as a fire arrow, and only while that
 * unit exists and is alive.
 */
using UnityEngine;

# nullable enable
/// <summary>
/// Creates a projectile to travel towards the target tile.
/// </summary>
public class Request_CreateProjectile : Request
{
    Unit? u;
    Tile t;
    bool fireArrow;
    public Request_CreateProjectile(int executionTick, Tile t, Unit? u, bool fireArrow) : base(executionTick)
    {
        this.t = t;
        this.u = u;
        this.fireArrow = fireArrow;
    }

    protected override bool CanBeProcessed()
    {
        return u != null && u.State != State.Dead;
    }

    protected override void Process()
    {
        // The null-forgiving u! relies on CanBeProcessed having rejected a null unit.
        World.me.CreateProjectile(u!, t, fireArrow);
    }
}
