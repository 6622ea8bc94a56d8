/// <summary>
/// Destroys a unit that is not yet dead when processed.
/// </summary>
public class Request_KillUnit : BaseUnitRequest
{
    public Request_KillUnit(int executionTick, Unit u) : base(executionTick, u)
    {
    }

    protected override void Process()
    {
        u.Destroy();
    }
}
