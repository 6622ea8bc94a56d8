/// <summary>
/// Has a living caster cast the ability at abilityIndex at an optional tile and an optional unit
/// target, then fire its order callback; casters without a Spellcaster component do nothing.
/// </summary>
public class Order_CastSpell : Order
{
    Unit caster;
    int abilityIndex;
    Tile? on;
    Unit? target;

    public Order_CastSpell(int executionTick, int factionId, Unit caster, int abilityIndex, Tile? on, Unit? target) : base(executionTick, factionId)
    {
        this.caster = caster;
        this.abilityIndex = abilityIndex;
        this.on = on;
        this.target = target;
    }

    protected override bool CanBeProcessed()
    {
        return caster.State != State.Dead;
    }

    protected override void Process()
    {
        if (caster.TryGetComponent(out Spellcaster spellcaster))
        {
            spellcaster.CastSpell(caster, abilityIndex, on, target);

            caster.TriggerOrderCallback();
        }
    }
}
