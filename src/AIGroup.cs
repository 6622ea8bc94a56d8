/*
 * AIGroup keeps a set of an AI faction's units together so they can be positioned and weighed as
 * one. AddUnit subscribes to each unit's death and faction-change callbacks, and RemoveUnit undoes
 * both. When the last unit leaves, cbOnDestroy is raised so the owner can discard the group. Type
 * and dir read units[0], so they need at least one unit. ReturnToPositon sends the whole group
 * back to its assigned edge through the faction's MoveUnits.
 */
using System.Collections.Generic;
using UnityEngine;

public class AIGroup
{
    public AIFaction faction;
    public List<Unit> units;
    public CellEdge assignedPosition;
    public AIGroupPurpose purpose;
    public bool hasTask;
    public bool defenders;

    public System.Action<AIGroup> cbOnDestroy;

    /// <summary>
    /// Taken from the first unit; on an empty group the List indexer throws.
    /// </summary>
    public string Type
    {
        get { return this.units[0].Type; }
    }
    public Direction dir
    {
        get
        {
            // Without an assigned edge, the group faces the way its first unit faces.
            if (this.assignedPosition == null)
                return this.units[0].Direction;
            else
                return this.assignedPosition.dir;
        }
    }

    public AIGroup(AIFaction me, Unit u)
    {
        this.faction = me;
        this.units = new List<Unit>();
        this.AddUnit(u);
    }

    /// <summary>
    /// The centre is computed from the units' tile X and Y, with Z left at 0.
    /// </summary>
    public Vector3 GetPosition()
    {
        Vector3[] posits = new Vector3[units.Count];
        for (int i = 0; i < units.Count; i++)
            posits[i] = new Vector3(units[i].X, units[i].Y);
        return Geometry.GetCenterOfVectors(posits);
    }

    public void AddUnit(Unit u)
    {
        this.units.Add(u);
        u.cbOnDeath += this.RemoveUnit;
        u.cbOnFactionChange += this.RemoveUnit;
    }

    /// <summary>
    /// Adapter that matches the faction-change callback signature and ignores the previous faction.
    /// </summary>
    void RemoveUnit(Unit u, Faction prevFaction)
    {
        RemoveUnit(u);
    }

    public void RemoveUnit(Unit u)
    {
        // Both handlers are removed before the unit leaves the list, so a removed unit cannot call
        // back into this group.
        u.cbOnDeath -= this.RemoveUnit;
        u.cbOnFactionChange -= this.RemoveUnit;
        this.units.Remove(u);

        // Fires once the last unit is gone; the group object remains, but its Type and dir can no
        // longer be read.
        if (units.Count == 0)
        {
            cbOnDestroy?.Invoke(this);
        }
    }


    public float getStrength()
    {
        float score = 0;
        for (int i = 0; i < units.Count; i++)
        {
            // The score is a plain sum, so two units of strength 3 score 6.
            score += AIGeneral.GetUnitStrength(this.units[i]);
        }

        return score;
    }

    public void ReturnToPositon()
    {
        // Moves to the middle tile of the assigned edge: with 5 tiles, index 5/2 = 2.
        if (assignedPosition != null)
            this.faction.MoveUnits(this.units, assignedPosition.tiles[assignedPosition.tiles.Count / 2], assignedPosition.dir);
    }
}
