using System.Collections.Generic;

/// <summary>
/// Processes an event on behalf of a player. This is specifically for the player initiated events, meaning you are picking a choice of an event.
/// </summary>
public class Request_TriggerEventChoice : Order
{
    int choice;
    List<Tile>? tiles;
    string[]? stringValues;
    Unit[]? units;
    public Request_TriggerEventChoice(int executionTick, int factionId, int choice, List<Tile>? tiles, string[]? stringValues, Unit[]? units) : base(executionTick, factionId)
    {
        this.choice = choice;
        this.tiles = tiles;
        this.stringValues = stringValues;
        this.units = units;
    }

    /// <summary>
    /// Checks for defeat, that CurrentEvent is set and that the choice index is valid.
    /// </summary>
    protected override bool CanBeProcessed()
    {
        var currentEvent = Faction.AllFactions[factionId].CurrentEvent;
        return !Faction.AllFactions[factionId].IsDefeated()
            && currentEvent != null
            && choice >= 0
            && choice < currentEvent.choices.Count;
    }

    protected override void Process()
    {
        Faction.AllFactions[factionId].CurrentEvent.choices[choice].Trigger(Faction.AllFactions[factionId], tiles, stringValues, units);
        // Cleared after the choice runs so the same event cannot be answered twice.
        Faction.AllFactions[factionId].CurrentEvent = null;
    }
}
