/*
 * Moves a projectile from its origin to a target tile and resolves what it hits on arrival. Update
 * advances pathProgress each frame by velocity divided by distance, X and Y interpolate the
 * position from it, and Tick calls Hit once progress reaches 1. In single player Hit applies
 * damage or fire and destroys the projectile; in multiplayer it only raises requestProjectileHit.
 * Destroy detaches the projectile from the tick, update and save events.
 */
using System;
using UnityEngine;

public class Projectile
{
    public int Id { get; private set; }
    public string sprite;
    public Vector2 v1;
    public Vector2 v2;

    private float velocity;
    public Faction faction;
    public Tile target;
    public Direction direction;
    public Attack attack;
    public Unit shooter;
    public bool fireArrow;
    public bool straightPath;

    /// <summary>
    /// Fraction of the path covered, from 0 at the origin up to 1 or more on arrival.
    /// </summary>
    public float pathProgress;
    private float distance;

    public float X
    {
        get
        {
            return Mathf.Lerp(v1.x, v2.x, pathProgress);
        }
    }

    public float Y
    {
        get
        {
            return Mathf.Lerp(v1.y, v2.y, pathProgress);
        }
    }

    public event Action<Projectile> requestProjectileHit;
    public event Action<Projectile, int> cbOnTick;
    public event Action<Projectile> cbOnDestroy;

    /// <summary>
    /// Takes its sprite from the shooter's prototype, and graphics ending in Bolt fly straight. The
    /// projectile launches half a tile above the shooter.
    /// </summary>
    public Projectile(Unit shooter, Tile target, float velocity, bool fireArrow)
    {
        Id = World.me.idManager.GetNewObjectId();
        UnitPrototype proto;
        if(Prototypes.unitPrototypes.TryGetValue(shooter.Type, out proto))
        {
            this.sprite = proto .projectileGraphics;
            this.straightPath = proto.projectileGraphics != null && proto.projectileGraphics.EndsWith("Bolt");
        }
        this.fireArrow = fireArrow;
        Init(target, velocity, shooter.Faction, shooter.Direction, shooter, shooter.attack, new Vector2(shooter.X, shooter.Y + 0.5f));
    }

    /// <summary>
    /// Restores a saved projectile; the saved target and origin rebuild the path, and progress
    /// resumes where it stopped.
    /// </summary>
    public Projectile(ProjectileData data, Unit shooter)
    {
        Id = data.id;
        Init(World.me.GetTile(data.x, data.y), data.velocity, Faction.AllFactions[data.factionId], data.direction, shooter, data.attack, new Vector2(data.originX, data.originY));
        this.sprite = data.sprite;
        pathProgress = data.pathProgress;
        fireArrow = data.fireArrow;
    }

    private void Init(Tile target, float velocity, Faction faction, Direction direction, Unit shooter, Attack attack, Vector2 origin)
    {
        // Registered only through a weak reference, so this list does not keep the projectile
        // alive.
        World.allProjectiles.Add(new WeakReference(this));
        this.target = target;
        this.velocity = velocity;
        this.faction = faction;
        this.direction = direction;
        this.shooter = shooter;
        this.attack = attack;
        v1 = origin;
        v2 = new Vector2(target.PosX, target.PosY);
        // Euclidean path length, used to turn velocity into progress per frame.
        distance = Mathf.Sqrt(Mathf.Pow(v1.x - v2.x, 2) + Mathf.Pow(v1.y - v2.y, 2));
        World.me.cbTick += Tick;
        World.me.cbUpdate += Update;
        World.me.cbOnGameSaved += Save;
    }

    private void Hit()
    {
        if (World.isMultiplayer == false)
        {
            if (TryGetTarget(out Widget hit))
            {
                // Fire arrows set buildings on fire instead of dealing damage; otherwise each
                // point of morale reduction adds one Demoralize buff.
                if (fireArrow && hit is Building)
                {
                    ((Building)hit).ChangeFireSeverity(4);
                }
                else
                {
                    hit.TakeDamageFrom(this, hit.CalculateDamageTakenFrom(this));
                    byte moraleReduction = hit.CalculateMoraleReductionFrom(this);
                    for (int i = 0; i < moraleReduction; i++)
                    {
                        hit.AddBuff("Demoralize", 2400, 0);
                    }
                }
            }

            Destroy();
        }
        // Raised in both modes, after Destroy in single player.
        requestProjectileHit?.Invoke(this);
    }

    public void Destroy()
    {
        cbOnDestroy?.Invoke(this);
        faction = null;
        target = null;

        World.me.cbTick -= Tick;
        World.me.cbUpdate -= Update;
        World.me.cbOnGameSaved -= Save;
    }
    /// <summary>
    /// Fire arrows only hit buildings. A living unit on the target counts if it stands still, does
    /// not hold its next tile, faces a direction 4 away from the projectile's, or is at least
    /// halfway to its next tile. Otherwise a neighbouring unit whose tile is still the target and
    /// is less than halfway out is taken. Units are returned only if the attack allows them;
    /// failing that, a living building on the tile is returned if buildings are allowed.
    /// </summary>
    public bool TryGetTarget(out Widget hit)
    {

        if (fireArrow)
        {
            hit = target.building;
            return hit != null;
        }
        Unit potentialHit = null;
        if (target.unit != null && target.unit.State != State.Dead)
        {
            if (target.unit.tile == target.unit.nextTile || target.unit.nextTile.unit != target.unit || Mathf.Abs(target.unit.Direction - direction) == 4 || target.unit.NextTileProgress >= 0.5f) //This monstrosity is once again for sideways arrows
            {
                potentialHit = target.unit;
            }
        }

        if (potentialHit == null)
        {
            Tile[] nghb = target.GetNeighbours();
            for (int i = 0; i < nghb.Length; i++)
            {
                if (nghb[i]?.unit?.tile == target && nghb[i].unit.State != State.Dead && nghb[i].unit.NextTileProgress < 0.5f)
                {
                    potentialHit = nghb[i].unit;
                    break;
                }
            }
        }

        if (potentialHit != null && potentialHit.State == State.Dead)
        {
            Debug.LogError("Tried to hit an already dead unit???");
            hit = null;
            return false;
        }

        if (potentialHit != null && (attack.allowedTargets & CanAttack.Unit) == CanAttack.Unit)
        {
            hit = potentialHit;
            return true;
        }
        else
        {
            if ((attack.allowedTargets & CanAttack.Building) == CanAttack.Building && target.building != null && target.building.State != State.Dead)
            {
                hit = target.building;
                return true;
            }
        }
        hit = null;
        return false;
    }

    private void Tick(int tickCount)
    {
        // Hit runs on the first tick after arrival and this handler then removes itself, which
        // also covers multiplayer, where Hit does not call Destroy.
        if (pathProgress >= 1)
        {
            Hit();
            World.me.cbTick -= Tick;
            return;
        }
        cbOnTick?.Invoke(this, tickCount);
    }

    private void Update(float deltaTime)
    {
        if (pathProgress < 1)
        {
            // Example: distance 5, velocity 10 and delta 0.1 s add 0.2, so arrival takes five
            // frames.
            pathProgress += (velocity * deltaTime) / distance;
        }
    }

    private void Save(SavedGame data)
    {
        data.projectiles.Add(new ProjectileData(Id, faction.Id, target.X, target.Y, shooter.Id, velocity, pathProgress, fireArrow, direction, attack, v1.x, v1.y, sprite));
    }
}
