/// <summary>
/// On its tick, delivers a diplomatic message of the given interaction type from the ordering
/// faction to the faction at targetId. Nothing is sent if the target is already defeated at that
/// point.
/// </summary>
public class Order_InteractWith : Order
{
    private int targetId;
    private InteractionType type;

    public Order_InteractWith(int executionTick, int factionId, int targetId, InteractionType type) : base(executionTick, factionId)
    {
        this.targetId = targetId;
        this.type = type;
    }

    protected override bool CanBeProcessed()
    {
        return base.CanBeProcessed() && !Faction.AllFactions[targetId].IsDefeated();
    }

    protected override void Process()
    {
        Faction.AllFactions[targetId].RecieveDiplomaticMessage(Faction.AllFactions[factionId], type);
    }
}
