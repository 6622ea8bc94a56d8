/*
 * Sets or clears a faction's current event, and is skipped once the faction is defeated; a null
 * event clears it.
 */
# nullable enable
public class Request_NewEvent : Request
{
    Faction faction;
    Event? newEvent;
    public Request_NewEvent(int executionTick, Faction faction, Event? newEvent) : base(executionTick)
    {
        this.faction = faction;
        this.newEvent = newEvent;
    }

    protected override bool CanBeProcessed()
    {
        return !faction.IsDefeated();
    }

    protected override void Process()
    {
        faction.CurrentEvent = newEvent;
    }
}
