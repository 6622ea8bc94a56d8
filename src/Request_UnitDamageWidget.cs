/*
 * Deals a fixed amount of damage from a living unit to a widget that still has hitpoints.
 */
# nullable enable
public class Request_UnitDamageWidget : BaseUnitRequest
{
    Widget? widget;
    byte damageTaken;

    public Request_UnitDamageWidget(int executionTick, Unit u, Widget? widget, byte damageTaken) : base(executionTick, u)
    {
        this.widget = widget;
        this.damageTaken = damageTaken;
    }

    protected override bool CanBeProcessed()
    {
        return base.CanBeProcessed() && widget != null && widget.Hitpoints > 0;
    }

    protected override void Process()
    {
        // widget! relies on CanBeProcessed having rejected a null widget.
        widget!.TakeDamageFrom(u, damageTaken);
    }
}
