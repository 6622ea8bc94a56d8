/*
 * On its tick, sets the ordering faction's tax rate to the rate the order carries.
 */
using UnityEngine;

public class Order_ChangeTaxRate : Order
{
    private int newRate;

    public Order_ChangeTaxRate(int executionTick, int factionId, int newRate) : base(executionTick, factionId)
    {
        this.newRate = newRate;
    }

    protected override void Process()
    {
        Faction.AllFactions[factionId].taxRate = newRate;
    }
}
