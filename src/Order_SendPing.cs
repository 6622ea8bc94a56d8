/*
 * Sends a generic notification with a null message, the issuing faction and the tile.
 */
using UnityEngine;

public class Order_SendPing : Order
{
    Tile tile;
    public Order_SendPing(int executionTick, int factionId, Tile tile) : base(executionTick, factionId)
    {
        this.tile = tile;
    }

    protected override void Process()
    {
        World.me.SendGenericNotification(null, Faction.AllFactions[factionId], tile);
    }
}
