/*
 * Stops a group of units. After the base faction and control filter, units are filtered by
 * fighting state. Each remaining unit abandons movement and fighting and fires its order callback.
 */
using System.Collections.Generic;

public class Order_Stop : BaseUnitOrder
{
    public Order_Stop(int executionTick, int factionId, List<Unit> units) : base(executionTick, factionId, units) {}

    protected override bool CanBeProcessed()
    {
        if(!base.CanBeProcessed())
        {
            return false;
        }
        
        Misc.TrimList(units, u => u.State == State.Fighting);

        // ignore requests if no units are in the right state.
        return units.Count > 0;
    }

    protected override void Process()
    {
        for (int i = 0; i < units.Count; i++)
        {
            units[i].AbandonMovement();
            units[i].AbandonFight();
            units[i].TriggerOrderCallback();
        }
    }
}
