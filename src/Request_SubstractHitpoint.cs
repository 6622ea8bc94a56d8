using System;

/// <summary>
/// Object receiving damage. Bypasses projectile usage and is mostly intended for spells or other means of dealing damage.
/// </summary>
public class Request_SubstractHitpoint : BaseUnitRequest
{
    bool lethal;
    byte amount;

    public Request_SubstractHitpoint(int executionTick, Unit u, bool lethal, byte amount) : base(executionTick, u)
    {
        this.lethal = lethal;
        this.amount = amount;
    }

    protected override void Process()
    {
        // Non-lethal damage leaves at least 1 hitpoint; e.g. 10 damage at 7 hitpoints gives 1.
        if(!lethal && amount >= u.Hitpoints)
        {
            u.Hitpoints = 1;
        }

        else
        {
            u.Hitpoints -= amount;
        }
    }
}
