/// <summary>
/// Makes a living unit cower when processed.
/// </summary>
public class Request_Cower : BaseUnitRequest
{
    public Request_Cower(int executionTick, Unit u) : base (executionTick, u) {}

    protected override void Process()
    {
        u.Cower();
    }
}
