/// <summary>
/// Runs the DrainLife effect from the caster to the target for dmg points while the target is
/// alive; the caster is stored as the base request's unit.
/// </summary>
public class Request_DrainLife : BaseUnitRequest
{
    Unit target;
    byte dmg;

    public Request_DrainLife(int executionTick, Unit caster, Unit target, byte dmg) : base(executionTick, caster)
    {
        this.target = target;
        this.dmg = dmg;
    }

    protected override bool CanBeProcessed()
    {
        return target.State != State.Dead;
    }

    protected override void Process()
    {
        global::DrainLife.Effect(u, target, dmg);
    }
}
