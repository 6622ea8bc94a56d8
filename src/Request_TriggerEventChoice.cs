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
    /// Only checks for defeat; CurrentEvent must be set and the choice index valid, or Process
    /// throws.
    /// </summary>
    protected override bool CanBeProcessed()
    {
        return !Faction.AllFactions[factionId].IsDefeated();
    }

    protected override void Process()
    {
        Faction.AllFactions[factionId].CurrentEvent.choices[choice].Trigger(Faction.AllFactions[factionId], tiles, stringValues, units);
        // Cleared after the choice runs so the same event cannot be answered twice.
        Faction.AllFactions[factionId].CurrentEvent = null;
    }
}
