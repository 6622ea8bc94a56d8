/// <summary>
/// Demolishes a building or cancels its plan; demolishing a completed building costs 30 coins.
/// </summary>
public class Order_DestroyBuilding : Order
{
    protected Building building;

    public Order_DestroyBuilding(int executionTick, int factionId, Building building) : base(executionTick, factionId)
    {
        this.building = building;
    }

    protected override bool CanBeProcessed()
    {
        // The tile still points at this building, so it is really placed.
        if (building.tile.building == building)
        {

            // Unfinished buildings can always be removed; finished ones must be alive and the
            // faction must afford the 30 coin fee.
            return !building.complete || (building.Hitpoints > 0 && Faction.AllFactions[factionId].Coins >= 30);
        }

        else
        {
            // Otherwise only a plan remains at that spot; it is accepted when its class ranks
            // below Road (a building plan, not a tilework).
            var plans = Faction.AllFactions[factionId].myPlans.GetPlansAt(building.tile.X, building.tile.Y);

            return plans != null && plans.classification < BuildingClass.Road;
        }
    }

    protected override void Process()
    {
        // The fee is charged only for completed buildings, matching the check above.
        if (building.complete)
            Faction.AllFactions[factionId].Coins -= 30;

        building.Destroy();
        building = null;
    }
}
