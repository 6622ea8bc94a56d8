/// <summary>
/// Toggles one ware on a building through ToggleWare after the base building checks pass.
/// </summary>
public class Order_ToggleWare : BaseBuildingOrder
{
    Ware ware;
    public Order_ToggleWare(int executionTick, int factionId, Building building, Ware ware) : base(executionTick, factionId, building)
    {
        this.ware = ware;
    }

    protected override void Process()
    {
        building.ToggleWare(ware);
    }
}
