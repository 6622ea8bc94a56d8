# nullable enable

/// <summary>
/// Base class for requests concerning buildings.
/// </summary>
public abstract class BaseBuildingRequest : Request
{
    protected Building b;

    public BaseBuildingRequest(int executionTick, Building b) : base(executionTick)
    {
        this.b = b;
    }

    protected override bool CanBeProcessed()
    {
        // The building must still occupy its tile and be alive.
        return b.tile.building == b && b.Hitpoints > 0;
    }
}
