/// <summary>
/// On its tick, asks the ordering faction to conduct the given research.
/// </summary>
public class Order_ConductResearch : Order
{
    private Research research;
    
    public Order_ConductResearch(int executionTick, int factionId, Research research) : base(executionTick, factionId)
    {
        this.research = research;
    }

    protected override void Process()
    {
        Faction.AllFactions[factionId].ConductResearch(research);
    }
}
