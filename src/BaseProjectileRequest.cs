/*
 * Base for projectile hit requests: it stores the projectile and the damage byte that the hit
 * requests pass on.
 */
# nullable enable

public abstract class BaseProjectileRequest : Request
{
    protected Projectile p;
    protected byte damageTaken;

    public BaseProjectileRequest(int executionTick, Projectile p, byte damageTaken) : base(executionTick)
    {
        this.p = p;
        this.damageTaken = damageTaken;
    }
}
