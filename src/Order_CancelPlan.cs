/// <summary>
/// Removes the issuing faction's plans at a tile; it runs only when that faction has plans at the
/// tile's coordinates, and destroys what GetPlansAt returns.
/// </summary>
public class Order_CancelPlan : Order
{
    Tile on;

    public Order_CancelPlan(int executionTick, int factionId, Tile on) : base(executionTick, factionId)
    {
        this.on = on;
    }

    protected override bool CanBeProcessed()
    {
        return Faction.AllFactions[factionId].myPlans.GetPlansAt(on.X, on.Y) != null;
    }

    protected override void Process()
    {
        Faction.AllFactions[factionId].myPlans.GetPlansAt(on.X, on.Y).Destroy();
    }
}
