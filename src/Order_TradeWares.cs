/// <summary>
/// On its tick, passes the ware, count, price and buy/sell flag to the world's market manager to
/// finish the trade for the ordering faction. The check adds nothing to the base one, which returns
/// true.
/// </summary>
public class Order_TradeWares : Order
{
    private Ware ware;
    private int count;
    private int price;
    private bool sell;

    public Order_TradeWares(int executionTick, int factionId, Ware ware, int count, int price, bool sell) : base(executionTick, factionId)
    {
        this.ware = ware;
        this.count = count;
        this.price = price;
        this.sell = sell;
    }

    protected override bool CanBeProcessed()
    {
        return base.CanBeProcessed();
    }

    protected override void Process()
    {
        World.me.marketManager.FinishTrade(Faction.AllFactions[factionId], ware, count, price, sell);
    }
}
