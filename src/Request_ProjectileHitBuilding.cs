/// <summary>
/// Applies the stored damage from a projectile to a building, then destroys the projectile.
/// </summary>
public class Request_ProjectileHitBuilding : BaseProjectileRequest
{
    Building b;
    public Request_ProjectileHitBuilding(int executionTick, Projectile p, Building b, byte damageTaken) : base(executionTick, p, damageTaken)
    {
        this.b = b;
    }

    protected override void Process()
    {
        b.TakeDamageFrom(p, damageTaken);
        p.Destroy();
    }
}
