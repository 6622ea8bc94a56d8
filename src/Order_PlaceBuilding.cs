/// <summary>
/// Order class used for placing buildings.
/// </summary>
public class Order_PlaceBuilding : Order
{
    string type;
    Tile tile;
    bool rotated;
    /// <summary>
    /// Copied onto the building after it is created; 0 by default.
    /// </summary>
    byte mode;

    public Order_PlaceBuilding(int executionTick, int factionId, string type, Tile tile, bool rotated, byte mode = 0) : base(executionTick, factionId)
    {
        this.type = type;
        this.tile = tile;
        this.rotated = rotated;
        this.mode = mode;
    }

    protected override void Process()
    {
        Building b = World.me.CreateBuilding(Faction.AllFactions[factionId], type, tile, rotated);

        // CreateBuilding can return null, so the mode is set only on a building that was created.
        if(b != null)
        {
            b.mode = mode;
        }

        // Non-human factions are cast to AIFaction so that the mayor, when present, can check the
        // placement, including a null result.
        if(Faction.AllFactions[factionId].type != FactionType.Human)
        {
            (Faction.AllFactions[factionId] as AIFaction).mayor?.validateBuildingPlacement(b);
        }
    }
}
