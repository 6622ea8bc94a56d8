/*
 * On its tick, sets the ordering faction's rations to the rate the order carries.
 */
using UnityEngine;

public class Order_ChangeRations : Order
{
    private int newRate;

    public Order_ChangeRations(int executionTick, int factionId, int newRate) : base(executionTick, factionId)
    {
        this.newRate = newRate;
    }

    protected override void Process()
    {
        Faction.AllFactions[factionId].rations = newRate;
    }
}
