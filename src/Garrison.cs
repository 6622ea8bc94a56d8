/*
 * Runs a building's garrison: melee and ranged unit slots, a door hit-point pool, and a circle of
 * claimed territory. The capacities of the two lists serve as slot limits. The first unit
 * registered activates the garrison and claims the tiles within ownershipRadius. Destruction or a
 * faction change releases them through per-tile ownerScore counts, so overlapping garrisons of one
 * faction can share tiles. Units drop out automatically through cbOnDeath, and listeners are told
 * of roster changes through cbOnStateChanged and of door changes through cbDoorDamaged. Save and
 * the private constructor carry door hp and activation through BuildingData.
 */
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting;

public class Garrison : b_Component
{
    public int SpaceForRanged
    {
        // Capacity is fixed when the list is created, and Remove never lowers it, so Capacity
        // minus Count is the number of free slots.
        get { return ranged.Capacity - ranged.Count; }
    }
    public int SpaceForMelee
    {
        get { return melee.Capacity - melee.Count; }
    }
    public int MaxMelee
    {
        get { return melee.Capacity; }
    }
    public int MaxRanged
    {
        get { return ranged.Capacity; }
    }

    public bool IsEmpty
    {
        get { return melee.Count == 0 && ranged.Count == 0; }
    }

    public int currDoorHp;
    public int maxDoorHp;
    public int ownershipRadius;

    /// <summary>
    /// True while this garrison holds a border claim; it keeps ClaimBorders and UnclaimBorders
    /// paired.
    /// </summary>
    private bool activated;
    private List<Unit> melee;
    private List<Unit> ranged;

    public Action<Building, Garrison> cbOnStateChanged;
    public Action<Building, Garrison> cbDoorDamaged;

    [Preserve]
    public Garrison()
    {
        //Emtpy constructor for deep copy.
    }

    public override b_Component Copy(Building me, BuildingPrototype proto, BuildingData data)
    {
        // The prototype's own Garrison supplies the radius, the slot capacities and the base door
        // hp.
        return new Garrison(me, proto, data, proto.GetComponent<Garrison>());
    }

    private Garrison(Building me, BuildingPrototype proto, BuildingData data, Garrison protoComponent)
    {
        this.me = me;

        ownershipRadius = protoComponent.ownershipRadius;
        melee = new List<Unit>(protoComponent.melee.Capacity);
        ranged = new List<Unit>(protoComponent.ranged.Capacity);
        // Door hp is the prototype maximum plus research level times the per-level value; for
        // example, base 100 at level 2 with value 25 gives 150.
        currDoorHp = maxDoorHp = protoComponent.maxDoorHp + me.Faction.GetResearchLevel(Research.ImprovedDoors) * Constants.GetResearchValue(Research.ImprovedDoors);


        // Saved activation re-claims the borders directly, because activation is otherwise
        // triggered only by a first registration; the saved door hp then replaces the freshly
        // computed full value.
        if (data != null)
        {
            if (data.garrisonActivated)
            {
                ClaimBorders(me.Faction);
                activated = true;
            }

            currDoorHp = data.doorHp;
        }

        // These subscriptions are removed in Destroy and moved to the new faction in
        // OnFactionChanged.
        me.cbOnFactionChange += OnFactionChanged;
        me.Faction.cbResearchConducted += OnImprovedDoorHp;

        if(me.classification == BuildingClass.BuildableGarrison)
        {
            me.Faction.messenger.RegisterToMessageTypeOf<CulturalRequest>(AnswerCulturalRequest);
        }
    }

    public override void Destroy()
    {
        // Each unregister call removes the unit from the list, so the loop ends; it also detaches
        // the death handler and moves the unit out.
        while (melee.Count > 0)
        {
            UnregisterMelee(melee[0]);
        }
        while (ranged.Count > 0)
        {
            UnregisterRanged(ranged[0]);
        }
        melee.Clear();
        ranged.Clear();


        // Borders are released under the current faction before the faction handlers are detached.
        if (activated)
        {
            UnclaimBorders(me.Faction);
        }

        me.cbOnFactionChange -= OnFactionChanged;
        me.Faction.cbResearchConducted -= OnImprovedDoorHp;

        if (me.classification == BuildingClass.BuildableGarrison)
        {
            me.Faction.messenger.UnregisterToMessageTypeOf<CulturalRequest>(AnswerCulturalRequest);
        }
        me = null;
    }

    private void OnFactionChanged(Building me, Faction prevFaction)
    {
        // The research subscription follows the building to its new owner, so door upgrades come
        // from the captor's research.
        prevFaction.cbResearchConducted -= OnImprovedDoorHp;
        me.Faction.cbResearchConducted += OnImprovedDoorHp;

        for (int i = 0; i < melee.Count; i++)
        {
            melee[i].Faction = me.Faction;
        }
        for (int i = 0; i < ranged.Count; i++)
        {
            ranged[i].Faction = me.Faction;
        }

        // The old claim is released and a fresh one is made for the new owner; when the new owner
        // is an ally of the previous one, widgets on freed tiles keep their faction.
        if (activated)
        {
            UnclaimBorders(prevFaction, me.Faction.IsAllyOf(prevFaction));
            ClaimBorders(me.Faction);
        }
        // A captured garrison gets a full door at the new owner's maximum.
        Regenerate();

        if (me.classification == BuildingClass.BuildableGarrison)
        {
            prevFaction?.messenger.UnregisterToMessageTypeOf<CulturalRequest>(AnswerCulturalRequest);
            me.Faction.messenger.RegisterToMessageTypeOf<CulturalRequest>(AnswerCulturalRequest);
        }
    }

    private void OnImprovedDoorHp(Faction faction, Research research, int level)
    {
        if(research == Research.ImprovedDoors)
        {
            // The new maximum is recomputed from the prototype base rather than added on, so
            // repeated events do not stack. A full door rises with it, while a damaged door keeps
            // its current hp.
            int newMax = Prototypes.buildingPrototypes[me.Type].GetComponent<Garrison>().maxDoorHp + Constants.GetResearchValue(research) * level;
            if(currDoorHp == maxDoorHp)
            {
                currDoorHp = maxDoorHp = newMax;
            }
            else
            {
                maxDoorHp = newMax;
            }
        }
    }

    public void Damage()
    {
        // Each hit lowers the door by exactly one point.
        currDoorHp--;
        cbDoorDamaged?.Invoke(me, this);
    }
    public void Regenerate()
    {
        currDoorHp = maxDoorHp;
        cbDoorDamaged?.Invoke(me, this);
    }

    private void AnswerCulturalRequest(CulturalRequest req)
    {
        // Only Human factions are affected, and integer division applies: a radius of 12 gives
        // 12/5=2, times 3, so 6 is added; a radius under 5 adds nothing.
        if(me.Faction.type == FactionType.Human) req.garrisonPenalty += (ownershipRadius / 5) * 3;
    }

    #region Border Management
    /// <summary>
    /// ownerId 255 is the unowned marker used here. ownerScore counts how many of the owner's
    /// active claims cover a tile, so two overlapping garrisons give a score of 2. Tiles owned by
    /// other factions are left untouched.
    /// </summary>
    private void ClaimBorders(Faction faction)
    {
        Tile[] border = World.me.FloodFillCircle_IgnoreTemporaryObstacles(me.center, ownershipRadius);
        for (int i = 0; i < border.Length; i++)
        {
            if (border[i].ownerId == 255)
            {
                border[i].ownerId = (byte)faction.Id;
                border[i].ownerScore = 1;
                faction.ownedTiles.Add(border[i]);
            }
            else if (border[i].ownerId == faction.Id)
            {
                border[i].ownerScore++;
            }
        }

        // Ownership events fire only after every tile has been updated.
        for (int i = 0; i < border.Length; i++) World.me.TriggerTileOwnershipChanged(border[i]);
    }
    /// <summary>
    /// Decrements the claim count on this faction's tiles. A tile returns to unowned only when its
    /// last claim (score 1) is released. Tilework and buildings on freed tiles are collected for
    /// neutralising unless the change is to an ally.
    /// </summary>
    private void UnclaimBorders(Faction faction, bool changingToAlly = false)
    {
        Tile[] border = World.me.FloodFillCircle_IgnoreTemporaryObstacles(me.center, ownershipRadius);
        List<Widget> widgets = new List<Widget>();
        for (int i = 0; i < border.Length; i++)
        {
            if (border[i].ownerId == faction.Id)
            {
                if (border[i].ownerScore == 1)
                {
                    border[i].ownerId = 255;
                    border[i].ownerScore = 0;

                    if (!changingToAlly)
                    {
                        if (border[i].tilework != null)
                        {
                            widgets.Add(border[i].tilework);
                        }
                        // A building is collected only from its anchor tile, so a building with a
                        // multi-tile footprint is added once.
                        if (border[i].building != null && border[i] == border[i].building.tile)
                        {
                            widgets.Add(border[i].building);
                        }
                    }

                    faction.ownedTiles.Remove(border[i]);
                }
                else if (border[i].ownerScore > 1)
                {
                    border[i].ownerScore--;
                }
            }
        }

        for (int i = 0; i < border.Length; i++) World.me.TriggerTileOwnershipChanged(border[i]);

        // Widgets are cleared after the ownership events, so listeners see the new owners first.
        ClearWidgets(widgets);
    }

    private void ClearWidgets(List<Widget> widgets)
    {
        // In edit mode, widgets on freed ground are left as they are.
        if (World.isEditMode) return;

        for (int i = 0; i < widgets.Count; i++)
        {
            var b = widgets[i].tile.building;
            if (b != null)
            {
                // Garrisons and unclassified buildings are skipped entirely, including the faction
                // change below. Wells and decorations skip only the fire severity change.
                if (b.classification == BuildingClass.BuildableGarrison || b.classification == BuildingClass.None) continue;

                if (b.classification != BuildingClass.Well && b.classification != BuildingClass.Decoration)
                {
                    b.ChangeFireSeverity(255);
                }
            }
            var w = widgets[i].tile.tilework;
            // A trap that is itself the tile's tilework keeps its faction; every other collected
            // widget goes to NeutralPassive.
            if (w == null || w.Id != widgets[i].Id || w.classification != BuildingClass.Trap)
            {
                widgets[i].Faction = Faction.NeutralPassive;
            }
        }
    }
    #endregion

    public void SetSlotCounts(int meleeSlots, int rangedSlots)
    {
        // The capacities given here become the slot limits; the copy constructor reads them from
        // the prototype's lists.
        melee = new List<Unit>(meleeSlots);
        ranged = new List<Unit>(rangedSlots);
    }

    public int GetIndexOf(Unit u)
    {
        // The index is within the unit's own list, or -1 if the unit is absent.
        if (u.HasClassification(UnitClass.Ranged)) return ranged.IndexOf(u);
        else return melee.IndexOf(u);
    }

    public Tile GetShootingPositionOf(Unit u)
    {
        // Slot 0 and any unmapped slot shoot from the building tile. For the three named types,
        // some slots map to a fixed collision tile by index.
        int pos = ranged.IndexOf(u);
        if (me.Type == "HUMAN_T1_Tower")
        {
            if (pos == 1) return me.collision[2];
        }
        else if (me.Type == "HUMAN_T2_Tower")
        {
            switch (pos)
            {
                case 1: return me.collision[7];
                case 2: return me.collision[1];
                case 3: return me.collision[5];
            }
        }
        else if (me.Type == "HUMAN_T3_Main")
        {
            switch (pos)
            {
                case 1: return me.collision[0];
                case 2: return me.collision[4];
                case 3: return me.collision[14];
                case 4: return me.collision[1];
            }
        }

        return me.tile;
    }

    public bool TryGetDefender(out Unit u)
    {
        // Returns the first unit standing on the building tile, checking melee before ranged.
        for (int i = 0; i < melee.Count; i++)
        {
            if (melee[i].tile == me.tile)
            {
                u = melee[i];
                return true;
            }
        }
        for (int i = 0; i < ranged.Count; i++)
        {
            if (ranged[i].tile == me.tile)
            {
                u = ranged[i];
                return true;
            }
        }

        u = null;
        return false;
    }

    public void IterateMelee(Action<Unit, int> iterator)
    {
        // Walks up to Capacity and passes null for empty slots; for example, a capacity of 3 with
        // one unit gives (u,0), (null,1), (null,2).
        for (int i = 0; i < melee.Capacity; i++)
        {
            if(i < melee.Count)
            {
                iterator(melee[i], i);
            }
            else
            {
                iterator(null, i);
            }
        }
    }
    public void IterateRanged(Action<Unit, int> iterator)
    {
        for (int i = 0; i < ranged.Capacity; i++)
        {
            if (i < ranged.Count)
            {
                iterator(ranged[i], i);
            }
            else
            {
                iterator(null, i);
            }
        }
    }


    #region Loading and registration
    public void RegisterMelee(Unit u, bool loading = false)
    {
        // A melee unit must be a Conqueror and must not be Ranged.
        if (!u.HasClassification(UnitClass.Conqueror) || u.HasClassification(UnitClass.Ranged))
        {
            Debug.LogError($"Cannot register {u} to {me} as a melee unit");
            return;
        }
        // A full garrison silently ignores the request.
        if (SpaceForMelee <= 0) return;

        // Only the first unit into an empty, inactive garrison claims borders. Emptying the
        // garrison later does not clear activated.
        if (!activated && melee.Count == 0 && ranged.Count == 0)
        {
            ClaimBorders(me.Faction);
            activated = true;
        }

        u.workplace = me;
        melee.Add(u);
        u.cbOnDeath += UnregisterMelee;
        // When loading, the walk order and attack-mode reset are skipped so the restored unit
        // stays as saved.
        if (!loading)
        {
            u.MoveTo(me.tile, false, "Walk");
            u.attackMode = AttackOrderMode.Default;
        }
        cbOnStateChanged?.Invoke(me, this);
    }
    public void UnregisterMelee()
    {
        // Refuses to remove the garrison's last remaining unit. Otherwise it releases the most
        // recently added melee unit.
        if (melee.Count == 1 && ranged.Count == 0) return;
        if (melee.Count > 0)
        {
            UnregisterMelee(melee[melee.Count - 1]);
        }
    }
    private void UnregisterMelee(Unit u)
    {
        if (!melee.Contains(u))
        {
            Debug.LogError($"Trying to unregister {u} from {me} which it is not part of");
            return;
        }
        melee.Remove(u);
        u.cbOnDeath -= UnregisterMelee;
        OnUnitUnregistered(u);
    }

    public void RegisterRanged(Unit u, bool loading = false)
    {
        if (!u.HasClassification(UnitClass.Conqueror) || !u.HasClassification(UnitClass.Ranged))
        {
            Debug.LogError($"Cannot register {u} to {me} as a ranged unit");
            return;
        }
        if (SpaceForRanged <= 0) return;

        if (!activated && melee.Count == 0 && ranged.Count == 0)
        {
            ClaimBorders(me.Faction);
            activated = true;
        }

        u.workplace = me;
        ranged.Add(u);
        u.cbOnDeath += UnregisterRanged;
        if (!loading)
        {
            u.MoveTo(me.tile, false, "Walk");
            u.attackMode = AttackOrderMode.Default;
        }
        cbOnStateChanged?.Invoke(me, this);
    }
    public void UnregisterRanged()
    {
        // Uses the same last-unit rule as the melee version.
        if (melee.Count == 0 && ranged.Count == 1) return;
        if (ranged.Count > 0)
        {
            UnregisterRanged(ranged[ranged.Count - 1]);
        }
    }
    private void UnregisterRanged(Unit u)
    {
        if (!ranged.Contains(u))
        {
            Debug.LogError($"Trying to unregister {u} from {me} which it is not part of");
            return;
        }
        ranged.Remove(u);
        u.cbOnDeath -= UnregisterRanged;
        OnUnitUnregistered(u);
    }

    private void OnUnitUnregistered(Unit u)
    {
        // In edit mode the unit is deleted outright. Otherwise a living unit heading into the
        // building walks to the outside tile, or is placed on the tile if the building is dead; a
        // unit moving elsewhere stops.
        if(World.isEditMode)
        {
            u.Remove();
        }
        else
        {
            u.workplace = null;

            if (u.State != State.Dead)
            {
                if (u.nextTile == me.tile)
                {
                    if (me.State == State.Dead) u.SetPosition(me.tile, true);
                    else u.MoveTo(me.outsideTile, false, "Walk");
                }
                else
                {
                    u.AbandonMovement();
                }
            }
        }
        cbOnStateChanged?.Invoke(me, this);
    }
    #endregion



    public override void Save(BuildingData data)
    {
        // Only door hp and activation are stored here; the unit lists are not part of this save.
        data.doorHp = currDoorHp;
        data.garrisonActivated = activated;
    }
}
