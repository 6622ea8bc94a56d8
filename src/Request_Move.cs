/// <summary>
/// Sends a living unit to the given tile through MoveTo when processed.
/// </summary>
public class Request_Move : BaseUnitRequest
{
    Tile where;
    public Request_Move(int executionTick, Unit u, Tile where) : base(executionTick, u)
    {
        this.u = u;
        this.where = where;
    }

    protected override void Process()
    {
        u.MoveTo(where);
    }
}
