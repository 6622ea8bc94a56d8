/// <summary>
/// Base class for requests concerning units.
/// </summary>
public abstract class BaseUnitRequest : Request
{
    protected Unit u;

    public BaseUnitRequest(int executionTick, Unit u) : base(executionTick)
    {
        this.u = u;
    }

    /// <summary>
    /// Every unit request is skipped once its unit is dead.
    /// </summary>
    protected override bool CanBeProcessed()
    {
        return u.State != State.Dead;
    }
}
