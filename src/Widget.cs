/*
 * Common base for game objects with an id, faction, tile, hitpoints and an optional lifetime.
 * Hitpoints falling to zero or below calls Destroy. Destroy zeroes them and detaches the lifetime
 * countdown from the world tick. The remaining virtual members give neutral defaults for combat,
 * modifiers and movement that subclasses override.
 */
using UnityEngine;
using System;

public class Widget
{
    public Color colorId;
    public int Id { get; set; }
    protected Faction _faction;
    public virtual Faction Faction { get { return _faction; } set { _faction = value; } }
    public Tile tile;
    /// <summary>
    /// Derived from hitpoints alone, and assignments are ignored.
    /// </summary>
    public virtual State State {
        get
        {
            if (Hitpoints <= 0)
            {
                return State.Dead;
            }
            return State.Idle;
        }
        set { }
    }
    private int _maxHitpoints;
    /// <summary>
    /// Lowering the maximum below current hitpoints clamps them through the Hitpoints setter. For
    /// example, 50 hitpoints with a new maximum of 30 become 30, and a maximum of 0 or less calls
    /// Destroy.
    /// </summary>
    public virtual int MaxHitpoints { get { return _maxHitpoints; } set { _maxHitpoints = value; if (_hitpoints > value) { Hitpoints = MaxHitpoints; } } }
    private int _hitpoints;
    /// <summary>
    /// A value of zero or less is stored and then Destroy runs, which resets the stored value to 0
    /// in this class. For example, 3 hitpoints taking 5 damage go to -2 and then to 0.
    /// </summary>
    public virtual int Hitpoints { get { return _hitpoints; } set { if (value <= 0) { _hitpoints = value; Destroy(); } else { _hitpoints = value; } } }
    public string Type { get; protected set; }
    public virtual string Animation { set { } }

    public int lifeTimer;

    public override string ToString()
    {
        return (string.Format("{0}({1}){2}", this.Type, this.Id, tile));
    }

    public virtual void Destroy()
    {
        _hitpoints = 0;
        if (World.me != null)
        {
            World.me.cbTick -= LifeTick;
        }
    }

    public virtual void Remove()
    {

    }

    /// <summary>
    /// Constructor for objects that get eliminated on finishing their lifetime timer
    /// </summary>
    protected Widget(int id, int maxHitpoints, int hitpoints, int lifeTimer)
    {
        // Registered through a WeakReference, so the world list does not keep the widget alive.
        World.allWidgets.Add(new WeakReference(this));

        Id = id;
        colorId = new Color(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value);
        _maxHitpoints = maxHitpoints;
        _hitpoints = hitpoints;
        // A lifeTimer of 0 means no expiry; any other value subscribes LifeTick to
        // World.me.cbTick, which requires World.me to exist.
        if (lifeTimer != 0)
        {
            this.lifeTimer = lifeTimer;
            World.me.cbTick += LifeTick;
        }
    }

    /// <summary>
    /// Sets no id and neither registers nor ticks. Non-positive hitpoints are logged and replaced
    /// by 1.
    /// </summary>
    protected Widget(int hitpoints)
    {
        if (hitpoints <= 0)
        {
            UnityEngine.Debug.LogError("Max hitpoints should not be 0 or below!");
            _maxHitpoints = 1;
            _hitpoints = 1;
        }
        else
        {
            _maxHitpoints = hitpoints;
            _hitpoints = hitpoints;
        }
    }

    /// <summary>
    /// Counts down once per world tick and destroys on reaching exactly 0; for example, a timer of
    /// 3 expires on the third tick.
    /// </summary>
    protected void LifeTick(int tickCount)
    {
        lifeTimer--;
        if (lifeTimer == 0)
        {
            Destroy();
        }
    }

    public virtual bool CanBeAttackedBy(Unit u)
    {
        return false;
    }

    public virtual Tile GetFightInitiationTile()
    {
        return tile;
    }

    /// <summary>
    /// Goes through the Hitpoints setter, so lethal damage triggers Destroy.
    /// </summary>
    public virtual void TakeDamageFrom(Unit source, byte damageTaken)
    {
        Hitpoints -= damageTaken;
    }

    public virtual void TakeDamageFrom(Projectile source, byte damageTaken)
    {
        Hitpoints -= damageTaken;
    }

    public virtual byte CalculateMoraleReductionFrom(Unit source)
    {
        return 0;
    }

    public virtual byte CalculateMoraleReductionFrom(Projectile source)
    {
        return 0;
    }

    public virtual bool CalculateCowerChanceFrom(Projectile source)
    {
        return false;
    }

    public virtual byte CalculateDamageTakenFrom(Unit source)
    {
        return 1;
    }

    public virtual byte CalculateDamageTakenFrom(Projectile source)
    {
        return 1;
    }

    public virtual bool HasModifier(ModifierType modifier)
    {
        return false;
    }

    public virtual bool HasMovement()
    {
        return false;
    }

    public virtual bool IsAdjacentTo(Unit u)
    {
        // Uses pathfinding edges when the tile has them, so blocked connections do not count.
        // Otherwise it falls back to plain tile adjacency.
        if (tile.edges != null)
        {
            return tile.edges.Contains(u.tile);
        }
        else
        {
            return tile.IsAdjacentTo(u.tile, true);
        }
    }

    public virtual void AddBuff(string name, ushort duration, ushort interval)
    {
    }

    ///<summary>This is meant to be overriden in subclasses.</summary>
    public virtual void Cower()
    {
        return;
    }
}
