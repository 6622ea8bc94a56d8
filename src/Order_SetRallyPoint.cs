/// <summary>
/// Sets a building's rally point to a tile once the base building checks pass.
/// </summary>
public class Order_SetRallyPoint : BaseBuildingOrder
{
    Tile to;

    public Order_SetRallyPoint(int executionTick, int factionId, Building building, Tile to) : base(executionTick, factionId, building)
    {
        this.to = to;
    }

    protected override void Process()
    {
        building.RallyPoint = to;
    }
}
