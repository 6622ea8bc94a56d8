/// <summary>
/// Damages a structure from a living unit, passing on the unit's ranged attack value.
/// </summary>
public class Request_UnitDamageStructure : BaseUnitRequest
{
    Structure str;
    public Request_UnitDamageStructure(int executionTick, Unit u, Structure str) : base(executionTick, u)
    {
        this.str = str;
    }

    protected override void Process()
    {
        str.TakeDamageFrom(u, u.attack.ranged);
    }
}
