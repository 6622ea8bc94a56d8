/*
 * Base class for per-unit behaviour components. Every hook is virtual with an empty or neutral
 * default, so a component overrides only the calls it needs, and the Query values are answered
 * through CustomQuery.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public abstract class u_Component
{
    public enum Query
    {
        /* Housing */
        IsWaitingForWorkplace,
        IsPreparingBuilding,

        /* Worker */
        IsDoingMaintenanceWork,
        IsHomeless,
        IsGoingHome,
        IsDoingDelivery,
        IsDoingJob
    }

    /// <summary>
    /// The default returns null instead of a new component.
    /// </summary>
    public virtual u_Component Copy(Unit me, UnitPrototype proto)
    {
        return null;
    }

    public virtual void Tick(Unit me, int tickCount)
    {
    }

    public virtual void Die(Unit me)
    {
    }

    public virtual void Load(Unit me, UnitData data, List<DeliveryData> loadedDeliveries, List<Widget> loadedWidgets,
        List<Tilework> loadedTileworks, List<Doodad> loadedDoodads)
    {
    }

    public virtual void Save(UnitData data)
    {
    }

    public virtual void AbandonAction(Unit me)
    {
    }

    public virtual int GetSatisfactionMod(Unit me)
    {
        return 0;
    }

    public virtual string GetActionDescription(Unit me)
    {
        return null;
    }

    /// <summary>
    /// Answers no query by default; Worker checks this first and then adds IsDoingJob.
    /// </summary>
    public virtual bool CustomQuery(Unit me, Query q)
    {
        return false;
    }
}
