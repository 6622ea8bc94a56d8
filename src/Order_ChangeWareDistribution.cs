/// <summary>
/// On its tick, stores the byte value in the ordering faction's wareDistribution table, indexed
/// first by the ware and then by the type key.
/// </summary>
public class Order_ChangeWareDistribution : Order
{
    private string type;
    private Ware ware;
    private byte value;

    public Order_ChangeWareDistribution(int executionTick, int factionId, string type, Ware ware, byte value) : base(executionTick, factionId)
    {
        this.type = type;
        this.ware = ware;
        this.value = value;
    }

    protected override void Process()
    {
        Faction.AllFactions[factionId].wareDistribution[ware][type] = value;
    }
}
