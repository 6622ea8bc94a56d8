/// <summary>
/// Passes the declaration id to the issuing faction's DelayDeclaration when processed.
/// </summary>
public class Order_DelayDeclaration : Order
{
    int id;
    public Order_DelayDeclaration(int executionTick, int factionId, int id) : base(executionTick, factionId)
    {
        this.id = id;
    }

    protected override void Process()
    {
        Faction.AllFactions[factionId].DelayDeclaration(id);
    }
}
