using System.Collections.Generic;

#nullable enable
/// <summary>
/// Processes an event on behalf of a player. This is specifically for the player initiated events, meaning you are reacting to a premade event, NOT picking a choice.
/// </summary>
public class Request_TriggerEvent : Order
{
    Event whichEvent;
    List<Tile>? tiles;
    string[]? stringValues;
    Unit[]? units;
    public Request_TriggerEvent(int executionTick, int factionId, Event whichEvent, List<Tile>? tiles, string[]? stringValues, Unit[]? units) : base(executionTick, factionId)
    {
        this.whichEvent = whichEvent;
        this.tiles = tiles;
        this.stringValues = stringValues;
        this.units = units;
    }

    protected override bool CanBeProcessed()
    {
        // Requires at least one choice, because only the first one is ever triggered.
        return !Faction.AllFactions[factionId].IsDefeated() && whichEvent != null && whichEvent.choices != null && whichEvent.choices.Count > 0;
    }

    protected override void Process()
    {
        whichEvent.choices[0].Trigger(Faction.AllFactions[factionId], tiles, stringValues, units);
        // Listeners are notified only after the effect has been applied.
        World.me.eventManager.cbNotify?.Invoke(Faction.AllFactions[factionId], whichEvent);
    }
}
