/*
 * Tracks fog of war as a counter per tile and per faction, and turns changes in it into tile
 * events for the local player's view. Units and buildings add one to each tile in their sight area
 * when they appear or move in, and subtract one when they leave, die or are destroyed, all through
 * RevealTile. The local view of a tile is the highest counter among factions sharing vision with
 * the local faction. Callbacks registered in the constructor drive these updates, and the query
 * methods read the same array. In edit mode nothing is tracked and tiles count as visible.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class FogManager
{
    /// <summary>
    /// Indexed [x, y, faction id]: 0 means never seen, 1 means seen before but not in sight now,
    /// and 2 or more means in sight, with each extra sight source adding one; e.g. two units
    /// watching a tile give 3.
    /// </summary>
    ushort[,,] fogStates;
    /// <summary>
    /// Holds the sight area last applied for each unit whose faction shares vision with the local
    /// faction; moving and dying subtract exactly this array, so it must match what was added.
    /// </summary>
    Dictionary<Unit, Tile[]> unitVisionAreas;

    int myId;

    /// <summary>
    /// Outside edit mode, counters come from the save when one exists, so they already include the
    /// sight of saved units and buildings; in edit mode the fields stay null and every query
    /// returns before reading them.
    /// </summary>
    public FogManager()
    {
        if (!World.isEditMode)
        {
            unitVisionAreas = new Dictionary<Unit, Tile[]>();
            
            Faction.LocalFaction.cbDiplomaticRelationChanged += OnDiplomaticRelationChanged;

            World.me.cbUnitCreated += OnUnitCreated;
            World.me.cbBuildingCreated += OnBuildingCreated;
            World.me.cbSave += OnSave;

            if (World.save != null) fogStates = World.save.unifiedData.objectData.fogStates;
            else fogStates = new ushort[World.me.width, World.me.height, Faction.AllFactions.Length];
        }
    }
    public void Refresh()
    {
        // Edit mode has no counters, so every tile is simply announced as unmasked.
        if (World.isEditMode) World.me.IterateTiles(t => cbOnTileUnmasked?.Invoke(t));
    }

    public bool IsRevealed(int x, int y)
    {
        if (World.isEditMode) return true;

        int val;
        for (int i = 0; i < Faction.AllFactions.Length; i++)
        {
            if (Faction.AllFactions[i].SharesVisionWith(Faction.LocalFaction))
            {
                val = fogStates[x, y, i];
                if (val > 1) return true;
            }
        }

        return false;
    }
    public bool IsRevealed(int x, int y, int id)
    {
        // An id past the end of the faction list counts as revealed instead of failing the lookup.
        if (World.isEditMode || id >= Faction.AllFactions.Length) return true;

        int val;
        Faction p = Faction.AllFactions[id];
        for (int i = 0; i < Faction.AllFactions.Length; i++)
        {
            if (Faction.AllFactions[i].SharesVisionWith(p))
            {
                val = fogStates[x, y, i];
                if (val > 1) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the highest counter among factions sharing vision with the local one; e.g. own layer
    /// 1 and an ally at 3 gives 3.
    /// </summary>
    public ushort GetState(int x, int y)
    {
        if (World.isEditMode) return 2;

        ushort rValue = 0;
        ushort val;
        for (int i = 0; i < Faction.AllFactions.Length; i++)
        {
            val = fogStates[x, y, i];
            if (Faction.AllFactions[i].SharesVisionWith(Faction.LocalFaction) && val > rValue) rValue = val;
        }

        return rValue;
    }

    /// <summary>
    /// Returns true as soon as any sharing layer is exactly 1, even if another sharing layer has
    /// the tile in sight.
    /// </summary>
    public bool IsPartiallyRevealed(int x, int y)
    {
        if (World.isEditMode) return false;

        int val;
        for (int i = 0; i < Faction.AllFactions.Length; i++)
        {
            if (Faction.AllFactions[i].SharesVisionWith(Faction.LocalFaction))
            {
                val = fogStates[x, y, i];
                if (val == 1) return true;
            }
        }

        return false;
    }
    public bool IsMasked(int x, int y)
    {
        return IsMasked(x, y, Faction.localFactionId);
    }
    /// <summary>
    /// Masked only if every faction sharing vision with playerId has a 0 counter; playerId must be
    /// a valid index into AllFactions.
    /// </summary>
    public bool IsMasked(int x, int y, int playerId)
    {
        if (World.isEditMode) return false;

        int val;
        for (int i = 0; i < Faction.AllFactions.Length; i++)
        {
            if (Faction.AllFactions[i].SharesVisionWith(Faction.AllFactions[playerId]))
            {
                val = fogStates[x, y, i];
                if (val > 0) return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Tiles only in the old area lose one, tiles only in the new area gain one, and tiles in both
    /// are left alone, so they fire no hidden-then-revealed pair; the search costs old size times
    /// new size comparisons.
    /// </summary>
    void ExclusionReveal(Faction p, Tile[] prevArea, Tile[] nextArea)
    {
        bool b;
        for (int i = 0; i < prevArea.Length; i++)
        {
            if (prevArea[i] != null)
            {
                b = false;
                for (int j = 0; j < nextArea.Length; j++)
                {
                    if (prevArea[i] == nextArea[j])
                    {
                        b = true;
                        break;
                    }
                }
                if (!b) RevealTile(p, prevArea[i], -1);
            }
        }

        for (int i = 0; i < nextArea.Length; i++)
        {
            if (nextArea[i] != null)
            {
                b = false;
                for (int j = 0; j < prevArea.Length; j++)
                {
                    if (nextArea[i] == prevArea[j])
                    {
                        b = true;
                        break;
                    }
                }

                if (!b) RevealTile(p, nextArea[i], 1);
            }
        }
    }

    void RevealArea(Faction f, Tile[] area, int val)
    {
        for (int i = 0; i < area.Length; i++)
        {
            RevealTile(f, area[i], val);
        }
    }

    public event Action<Tile> cbOnTileUnmasked;
    /// <summary>
    /// Marks a never-seen tile as explored (0 to 1) without putting it in sight, and leaves tiles
    /// at 1 or more untouched. For factions in the local view it fires unmasked, then hidden if no
    /// allied layer has the tile in sight.
    /// </summary>
    public void UnmaskTile(Faction f, Tile t)
    {
        if (t == null) return;

        int x = t.X;
        int y = t.Y;
        int id = f.Id;
        ushort oValue = fogStates[x, y, id];
        ushort pastValue = 1;
        if (oValue == 0)
        {
            fogStates[x, y, id] = pastValue;

            if (f.SharesVisionWith(Faction.LocalFaction))
            {
                ushort nValue;
                for (int i = 0; i < Faction.AllFactions.Length; i++)
                {
                    nValue = fogStates[x, y, i];
                    if (Faction.AllFactions[i].SharesVisionWith(f) && nValue > pastValue) pastValue = nValue;
                }

                if (oValue == 0 && pastValue >= 1)
                {
                    cbOnTileUnmasked?.Invoke(t);

                    if (pastValue == 1) cbOnTileHidden?.Invoke(t);
                }
            }
        }
    }

    public event Action<Tile> cbOnTileRevealed;
    public event Action<Tile> cbOnTileHidden;

    /// <summary>
    /// Moves one faction's counter by val: +1 from 0 jumps straight to 2, because in sight means at
    /// least 2, and -1 only applies above 0. The old own value is then compared with the combined
    /// value to choose the events: 1 to 2 or more fires revealed, 2 or more to 1 fires hidden, and
    /// 0 fires unmasked followed by hidden or revealed.
    /// </summary>
    public void RevealTile(Faction f, Tile t, int val)
    {
        if (t == null) return;

        int x = t.X, y = t.Y, id = f.Id;
        ushort oValue = fogStates[x, y, id];
        // A -1 on a 0 counter is dropped, so the ushort cannot wrap below zero.
        if ((val == -1 && oValue > 0) || val == 1)
        {
            ushort pastValue = (ushort)(val == 1 && oValue == 0 ? 2 : oValue + val);
            fogStates[x, y, id] = pastValue;

            if (f.SharesVisionWith(Faction.LocalFaction))
            {
                ushort nValue;
                for (int i = 0; i < Faction.AllFactions.Length; i++)
                {
                    nValue = fogStates[x, y, i];
                    // Builds the combined view; e.g. own layer falls to 1 while an ally sits at 2,
                    // so pastValue is 2 and no hidden event fires.
                    if (Faction.AllFactions[i].SharesVisionWith(f) && nValue > pastValue) pastValue = nValue;
                }

                if (oValue == 1 && pastValue >= 2) cbOnTileRevealed?.Invoke(t);
                else if (oValue >= 2 && pastValue == 1) cbOnTileHidden?.Invoke(t);
                else if (oValue == 0 && pastValue >= 1)
                {
                    cbOnTileUnmasked?.Invoke(t);
                    if (pastValue == 1) cbOnTileHidden?.Invoke(t);
                    else cbOnTileRevealed?.Invoke(t);
                }
            }
        }
    }

    /// <summary>
    /// Reacts only when vision sharing between f and the local faction changed. Every tile f has
    /// ever seen is announced as unmasked, plus hidden if it was only explored. The areas of f's
    /// units and buildings are then re-evaluated so the local events match the new combined
    /// counters.
    /// </summary>
    void OnDiplomaticRelationChanged(Faction f, bool changedVision)
    {
        if (f != Faction.LocalFaction && changedVision)
        {
            bool sharesVision = f.SharesVisionWith(Faction.LocalFaction);
            World.me.IterateTiles(t =>
            {
                ushort val = fogStates[t.X, t.Y, f.Id];
                if (val >= 1)
                {
                    cbOnTileUnmasked?.Invoke(t);
                    if (val == 1) cbOnTileHidden?.Invoke(t);
                }
            });

            // Shared by all unit and building areas so each tile fires its recomputed event once.
            HashSet<Tile> processedTiles = new HashSet<Tile>();
            f.myUnits.Iterate(u =>
            {
                // Because only sharing units are registered, a stored area means f stopped
                // sharing, so the unit leaves tracking; without one, the unit starts being tracked
                // if f now shares.
                if (unitVisionAreas.TryGetValue(u, out var area))
                {
                    UpdateArea(area, processedTiles);
                    unitVisionAreas.Remove(u);
                }
                else if (sharesVision)
                {
                    area = GetCircle(u);
                    unitVisionAreas.Add(u, area);
                    UpdateArea(area, processedTiles);
                }
                else UnityEngine.Debug.LogError($"{u} was not registered in vision areas");
            });
            f.myBuildings.Iterate(b =>
            {
                UpdateArea(World.me.GetCircle(b.center, buildingVision(b)), processedTiles);
            });
        }
    }
    /// <summary>
    /// Recomputes each tile's local view and fires hidden for 1 or less, never-seen tiles included,
    /// and revealed otherwise; a null set turns off the de-duplication.
    /// </summary>
    void UpdateArea(Tile[] area, HashSet<Tile> processedTiles)
    {
        for (int j = 0; j < area.Length; j++)
        {
            Tile t = area[j];
            if (t != null && (processedTiles == null || !processedTiles.Contains(t)))
            {
                ushort val = fogStates[t.X, t.Y, Faction.localFactionId];
                for (int i = 0; i < Faction.AllFactions.Length; i++)
                {
                    ushort rVal = fogStates[t.X, t.Y, i];
                    if (Faction.AllFactions[i].SharesVisionWith(Faction.LocalFaction) && rVal > val) val = rVal;
                }

                if (val <= 1) cbOnTileHidden?.Invoke(t);
                else cbOnTileRevealed?.Invoke(t);
                processedTiles?.Add(t);
            }
        }
    }

    /// <summary>
    /// Blinded units see only the tiles next to their own; others see a circle of radius sight.
    /// </summary>
    Tile[] GetCircle(Unit u)
    {
        return u.HasModifier(ModifierType.Blinded) ? u.tile.GetNeighbours(true, false) : World.me.GetCircle(u.tile, u.sight);
    }

    void OnUnitCreated(Unit u)
    {
        Tile[] area = GetCircle(u);
        if (u.Faction.SharesVisionWith(Faction.LocalFaction)) unitVisionAreas[u] = area;
        // On tick 0 of a loaded game the saved counters already hold this unit's sight, and adding
        // it again would count it twice.
        if (World.me.gameTick != 0 || World.save == null) RevealArea(u.Faction, area, 1);

        u.cbOnDeath += OnUnitDeath;
        u.cbOnEnterTile += OnUnitEnterNewTile;
        u.cbOnFactionChange += OnUnitFactionChange;
        u.cbOnUnitBuffsChange += OnUnitBlinded;
    }

    /// <summary>
    /// Tracked units shift their sight with ExclusionReveal; untracked units have no stored area,
    /// so only the new area is added.
    /// </summary>
    void OnUnitEnterNewTile(Unit u, Tile lastTile)
    {
        if (u.State != State.Dead)
        {
            Tile[] nextArea = GetCircle(u);
            if (u.Faction.SharesVisionWith(Faction.LocalFaction))
            {
                if (unitVisionAreas.TryGetValue(u, out var prevArea))
                {
                    ExclusionReveal(u.Faction, prevArea, nextArea);
                    unitVisionAreas[u] = nextArea;
                }
                else UnityEngine.Debug.LogError(u);
            }
            else RevealArea(u.Faction, nextArea, 1);
        }
    }

    /// <summary>
    /// Removes exactly the stored area, then drops the four handlers added in OnUnitCreated.
    /// </summary>
    void OnUnitDeath(Unit u)
    {
        if (u.Faction.SharesVisionWith(Faction.LocalFaction))
        {
            RevealArea(u.Faction, unitVisionAreas[u], -1);
            unitVisionAreas.Remove(u);
        }

        u.cbOnEnterTile -= OnUnitEnterNewTile;
        u.cbOnDeath -= OnUnitDeath;
        u.cbOnFactionChange -= OnUnitFactionChange;
        u.cbOnUnitBuffsChange -= OnUnitBlinded;
    }
    /// <summary>
    /// Handles only a change in whether the owner shares vision with the local faction: losing it
    /// subtracts the stored area from the old layer, and gaining it adds a fresh circle to the new
    /// layer and stores it.
    /// </summary>
    void OnUnitFactionChange(Unit u, Faction prevFaction)
    {
        if (prevFaction != null && u.Faction != prevFaction)
        {
            bool prevFactionSharesVision = prevFaction.SharesVisionWith(Faction.LocalFaction);
            bool newFactionShareVision = u.Faction.SharesVisionWith(Faction.LocalFaction);
            if (prevFactionSharesVision && !newFactionShareVision)
            {
                RevealArea(prevFaction, unitVisionAreas[u], -1);
                unitVisionAreas.Remove(u);
            }
            else if (!prevFactionSharesVision && newFactionShareVision)
            {
                Tile[] area = World.me.GetCircle(u.tile, u.sight);
                if (u.Faction.SharesVisionWith(Faction.LocalFaction)) unitVisionAreas[u] = area;
                RevealArea(u.Faction, area, 1);
            }
        }
    }
    /// <summary>
    /// Unlike movement, the whole old area is removed before the new one is added, so tiles in both
    /// may fire hidden and then revealed.
    /// </summary>
    void OnUnitBlinded(Unit u, Buff buff, bool isNew)
    {
        if (buff.HasModifier(ModifierType.Blinded) && u.Faction.SharesVisionWith(Faction.LocalFaction))
        {
            Tile[] area = u.HasModifier(ModifierType.Blinded) ? u.tile.GetNeighbours(true, false) : World.me.GetCircle(u.tile, u.sight);
            RevealArea(u.Faction, unitVisionAreas[u], -1);
            RevealArea(u.Faction, area, 1);
            unitVisionAreas[u] = area;
        }
    }

    /// <summary>
    /// Sight is added only once the building is complete; unfinished buildings wait on
    /// cbOnComplete.
    /// </summary>
    void OnBuildingCreated(Building b)
    {
        if (b.complete) OnBuildingCompleted(b);
        else b.cbOnComplete += OnBuildingCompleted;
        b.cbOnDestroy += OnBuildingDestroy;
    }
    /// <summary>
    /// Garrisons use their ownership radius; other buildings use collision size plus one, clamped
    /// to 5..10, so 3 collision tiles give 5 and 12 give 10.
    /// </summary>
    int buildingVision(Building b)
    {
        if (b.TryGetComponent<Garrison>(out var garrison)) return garrison.ownershipRadius;
        return Mathf.Clamp(b.collision.Length + 1, 5, 10);
    }
    void OnBuildingCompleted(Building b)
    {
        // Uses the same loaded-save rule as units: on tick 0 the saved counters already include
        // this sight.
        if ((World.me.gameTick != 0 || World.save == null))
            RevealArea(b.Faction, World.me.GetCircle(b.center, buildingVision(b)), 1);
        // Removing a handler that was never added does nothing on a C# event, so buildings
        // completed at creation pass through here too.
        b.cbOnComplete -= OnBuildingCompleted;
        b.cbOnFactionChange += OnBuildingFactionChange;
    }
    /// <summary>
    /// Only complete buildings added sight, so only they subtract it; the radius is recomputed and
    /// must give the circle that was added.
    /// </summary>
    void OnBuildingDestroy(Building b)
    {
        if (b.complete)
        {
            RevealArea(b.Faction, World.me.GetCircle(b.center, buildingVision(b)), -1);
            b.cbOnFactionChange -= OnBuildingFactionChange;
        }
        else b.cbOnComplete -= OnBuildingCompleted;
        b.cbOnDestroy -= OnBuildingDestroy;
    }
    void OnBuildingFactionChange(Building b, Faction prevFaction)
    {
        if (prevFaction != null && b.Faction != prevFaction)
        {
            bool prevFactionSharesVision = prevFaction.SharesVisionWith(Faction.LocalFaction);
            bool newFactionShareVision = b.Faction.SharesVisionWith(Faction.LocalFaction);
            // b.Faction is already the new owner here. The sight moves from prevFaction's layer,
            // where it was added, to the new owner's, where OnBuildingDestroy removes it.
            Tile[] area = World.me.GetCircle(b.center, buildingVision(b));
            RevealArea(b.Faction, area, 1);
            RevealArea(prevFaction, area, -1);
            // When only one owner shares vision with the local faction, the local view of the
            // whole area may have changed, so events are fired again for every tile.
            if (prevFactionSharesVision != newFactionShareVision)
            {
                UpdateArea(area, null);
            }
        }
    }
    /// <summary>
    /// Masked only when the anchor tile and every collision tile are masked.
    /// </summary>
    public bool IsBuildingMasked(Building b)
    {
        if (!IsMasked(b.tile.X, b.tile.Y)) return false;
        for (int k = 0; k < b.collision.Length; k++)
        {
            if (!IsMasked(b.collision[k].X, b.collision[k].Y)) return false;
        }
        return true;
    }
    public bool IsBuildingRevealed(Building b)
    {
        if (b == null) return false;
        if (IsRevealed(b.tile.X, b.tile.Y)) return true;
        for (int k = 0; k < b.collision.Length; k++)
        {
            if (IsRevealed(b.collision[k].X, b.collision[k].Y)) return true;
        }
        return false;
    }
    /// <summary>
    /// Opposite of IsBuildingRevealed for a real building, but null also gives false here.
    /// </summary>
    public bool IsBuildingHidden(Building b)
    {
        if (b == null) return false;
        if (IsRevealed(b.tile.X, b.tile.Y)) return false;
        for (int k = 0; k < b.collision.Length; k++)
        {
            if (IsRevealed(b.collision[k].X, b.collision[k].Y)) return false;
        }
        return true;
    }

    /// <summary>
    /// Hands over the live array, not a copy, so the save data and this manager share one array.
    /// </summary>
    void OnSave(UnifiedData data)
    {
        data.objectData.fogStates = fogStates;
    }
}
