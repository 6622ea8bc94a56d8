/// <summary>
/// Moves an amount of one ware through the building's TransferCaravanWares; the int amount is
/// narrowed to short on the way.
/// </summary>
public class Order_TransferCaravanWare : BaseBuildingOrder
{
    Ware ware;
    int val;
    public Order_TransferCaravanWare(int executionTick, int factionId, Building building, Ware ware, int val) : base(executionTick, factionId, building)
    {
        this.ware = ware;
        this.val = val;
    }

    protected override void Process()
    {
        building.TransferCaravanWares(ware, (short)val);
    }
}
