/// <summary>
/// Ends the match on behalf of a player.
/// </summary>
public class ChangeFactionState : Order
{
    bool victorious;

    public ChangeFactionState(int executionTick, int factionId, bool victorious) : base(executionTick, factionId)
    {
        this.victorious = victorious;
    }

    protected override void Process()
    {
        // The reason text is fixed English, chosen by the outcome.
        Faction.AllFactions[factionId].ChangeState(victorious: victorious, message: victorious ? "You are victorious." : "You have been defeated.");
    }
}
