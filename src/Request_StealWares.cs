/*
 * Has a living unit's Transporter take the given ware amounts as stolen goods, then sends the unit
 * to the building's outside tile.
 */
using System.Collections.Generic;

/// <summary>
/// Requests a unit to steal the appointed wares.
/// </summary>
public class Request_StealWares : BaseUnitRequest
{
    Building b;
    Dictionary<Ware, int> wares;
    public Request_StealWares(int executionTick, Unit u, Building b, Dictionary<Ware,int> wares) : base(executionTick, u)
    {
        this.b = b;
        this.wares = wares;
    }

    protected override bool CanBeProcessed()
    {
        // Also requires the building to still occupy its tile with hitpoints left.
        return base.CanBeProcessed() && b.tile.building == b && b.Hitpoints > 0;
    }

    protected override void Process()
    {
        u.GetComponent<Transporter>().TakeStolenWares(u, wares);
        u.MoveTo(b.outsideTile);
    }
}
