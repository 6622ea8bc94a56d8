/// <summary>
/// Applies the projectile's stored damage to a unit, then destroys the projectile.
/// </summary>
public class Request_ProjectileHitUnit : BaseProjectileRequest
{
    Unit u;
    public Request_ProjectileHitUnit(int executionTick, Projectile p, Unit u, byte damageTaken) : base(executionTick, p, damageTaken)
    {
        this.u = u;
    }

    protected override void Process()
    {
        u.TakeDamageFrom(p, damageTaken);
        p.Destroy();
    }
}
