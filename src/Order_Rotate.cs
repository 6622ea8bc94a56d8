/*
 * Turns idle units one direction step together; every unit takes the same new facing, derived from
 * the first unit.
 */
using System.Collections.Generic;

public class Order_Rotate : Order_Stop
{
    int val;

    public Order_Rotate(int executionTick, int factionId, List<Unit> units, int val) : base(executionTick, factionId, units)
    {
        this.val = val;
    }

    protected override bool CanBeProcessed()
    {
        Misc.TrimList(units, u => u.State != State.Idle);

        return units.Count > 0;
    }

    protected override void Process()
    {
        // The eight directions, 0 to 7, wrap around: facing 7 with val 1 gives 8, which becomes 0.
        int val = (int)units[0].Direction + this.val;

        if (val > 7)
            val = 0;
        else if (val < 0)
            val = 7;

        Direction dir = (Direction)val;

        for (int i = 0; i < units.Count; i++)
        {
            units[i].Direction = dir;
            units[i].TriggerOrderCallback();
        }
    }
}
