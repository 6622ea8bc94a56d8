/// <summary>
/// Order base for one building, processed only while the building is non-null, has hitpoints, and
/// either still occupies its tile or is unfinished.
/// </summary>
public class BaseBuildingOrder : Order
{
    protected Building building;

    public BaseBuildingOrder(int executionTick, int factionId, Building building) : base(executionTick, factionId)
    {
        this.building = building;
    }

    protected override bool CanBeProcessed()
    {
        return building != null && building.Hitpoints > 0 && (building.tile.building == building || !building.complete);
    }
}
