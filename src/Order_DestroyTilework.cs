/// <summary>
/// Order class for destroying tileworks.
/// </summary>
public class Order_DestroyTilework : Order
{
    Tilework tilework;

    public Order_DestroyTilework(int executionTick, int factionId, Tilework tilework) : base(executionTick, factionId)
    {
        this.tilework = tilework;
    }

    protected override bool CanBeProcessed()
    {
        // Needs 5 coins, and the tilework must still be the one on its tile; a replaced or already
        // removed tilework is skipped.
        return Faction.AllFactions[factionId].Coins >= 5 && tilework != null && tilework.tile != null && tilework.tile.tilework == tilework;
    }

    protected override void Process()
    {
        // The 5 coins are deducted before destruction, which matches the check above.
        Faction.AllFactions[factionId].Coins -= 5;
        tilework.Destroy();
        tilework = null;
    }
}
