/*
 * Defines a building template that adds build cost, footprint, sprite, icon, appeal settings and
 * an entrance flag to the base Building data. It stamps placed buildings out of itself through
 * Copy. Its placement check adds a territory rule on top of the base rules. The civilization name
 * is read from the prefix of the type string.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

public class BuildingPrototype : Building
{
    public string civilization
    {
        get
        {
            // For example, "HUMAN_T1_Tower" splits into three parts and yields "HUMAN"; a type
            // with no underscore yields null.
            string[] split = Type.Split('_');
            if (split.Length > 1) return split[0];
            else return null;
        }
    }

    public Dictionary<Ware, byte> cost;
    public Pathmap pathmap;
    public string sprite;
    public string icon;
    public byte appealRadius;
    public bool positiveAppeal;
    public bool hasEntrance;

    public BuildingPrototype(BuildingClass cls, string type, short hitpoints, Dictionary<Ware, WareInfo> wares, string inhabitantType, Job[] jobs, int beds,
        Dictionary<Ware, byte> cost, Pathmap pathmap, string sprite, string icon, byte appealRadius, bool positiveAppeal, bool hasEntrance)
        : base(cls, type, hitpoints, wares, inhabitantType, jobs, beds)
    {
        this.cost = cost;
        this.pathmap = pathmap;
        this.sprite = sprite;
        this.icon = icon;
        this.appealRadius = appealRadius;
        this.positiveAppeal = positiveAppeal;
        this.hasEntrance = hasEntrance;
    }

    #region Placement
    public Building CreateCopy(Tile tile, Faction faction, bool rotated, int lifeTimer, BuildingData data)
    {
        // Passing saved data bypasses the placement check, so a building restored from a save is
        // rebuilt even where placement would now fail.
        if (IsPlacementValid(tile, faction, rotated) || data != null)
        {
            return Copy(this, tile, data, faction, rotated, lifeTimer);
        }
        else
        {
            return null;
        }
    }


    public override bool IsPlacementValid(Collision col, Tile on, Faction faction, bool rotated)
    {
        if(!base.IsPlacementValid(col,on,faction,rotated)) return false;

        // Without a faction only the base rules apply; otherwise the tile must be owned by that
        // faction, except on tick 0, when any owner is accepted.
        if (faction == null) return true;

        return (on.ownerId == faction.Id || World.me.gameTick == 0);
    }
    #endregion

    public override bool HasEnrance()
    {
        return hasEntrance;
    }
}
