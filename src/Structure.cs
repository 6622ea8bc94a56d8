/*
 * Widget subtype adding a classification, a completion flag and adjacency hooks that allow any
 * neighbour by default.
 */
using UnityEngine;

public class Structure : Widget
{
    
    public BuildingClass classification;
    public bool complete;
    
    //Some structures have special building adjacency restrictions. By default, there are none.
    public virtual bool AllowsBuildAdjacency(Tilework tw)
    {
        return true;
    }

    public virtual bool AllowsBuildAdjacency(Building b)
    {
        return true;
    }

    protected Structure(int id, int maxHitpoints, int hitpoints, int lifeTimer) : base(id, maxHitpoints, hitpoints, lifeTimer)
    {

    }

    /// <summary>
    /// Uses Widget's hitpoints-only constructor, which assigns no id and skips the widget registry
    /// and lifetime ticking.
    /// </summary>
    protected Structure(int hitpoints) : base(hitpoints)
    {
                    
    }

    public bool IsRoad()
    {
        return classification == BuildingClass.Road;
    }
}
