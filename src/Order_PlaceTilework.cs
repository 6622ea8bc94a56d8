/// <summary>
/// Creates a tilework of the given type on a tile for the issuing faction through World.me when
/// processed.
/// </summary>
public class Order_PlaceTilework : Order
{
    string type;
    Tile tile;

    public Order_PlaceTilework(int executionTick, int factionId, string type, Tile tile) : base(executionTick, factionId)
    {
        this.type = type;
        this.tile = tile;
    }

    protected override void Process()
    {
        World.me.CreateTilework(Faction.AllFactions[factionId], type, tile);
    }
}
