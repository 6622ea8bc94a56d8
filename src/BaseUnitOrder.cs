/*
 * Base for orders given to a group of units; before processing it drops units that left the
 * ordering faction or became uncontrollable, and skips the order if none remain.
 */
using System.Collections.Generic;

public abstract class BaseUnitOrder : Order
{
    protected List<Unit> units;
    public BaseUnitOrder(int executionTick, int factionId, List<Unit> units) : base(executionTick, factionId)
    {
        // The list is copied, so trimming never alters the caller's list.
        this.units = new List<Unit>(units);
    }

    protected override bool CanBeProcessed()
    {
        Misc.TrimList(units, u => u.Faction != Faction.AllFactions[factionId] || u.IsUncontrollable());

        // ignore requests if no units are stored
        return units.Count > 0;
    }
}
