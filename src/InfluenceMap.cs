/*
 * Keeps per-tile byte counters that record how many nearby sources affect each tile. These cover
 * faction influence from buildings, housing appeal from shops, tiles that building should avoid,
 * and closeness to trees and stones. The constructor sizes every grid to the world and seeds the
 * avoid grid from mine spots. It then replays the doodads and buildings passed in, and subscribes
 * to the world's creation events so later objects go through the same handlers. Each handled
 * object also subscribes to its own destroy event, and buildings to their faction-change event.
 * Those handlers subtract what creation added, so a count falls back as its sources go away.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class InfluenceMap {
    /// <summary>
    /// Indexed by tile X, tile Y and a faction's orderedId, holding one layer per used faction.
    /// </summary>
    private byte[,,] influence;
    public byte[,] housingArea;
    public byte[,] avoidBuilding;
    public byte[,] forests;
    public byte[,] stones;

    public InfluenceMap(World world, List<Doodad> doodads, List<Building> buildings) {
        int worldWidth = world.width;
        int worldHeight = world.height;
        // The faction dimension is fixed at construction, so factions added to UsedFactions later
        // have no layer.
        influence = new byte[worldWidth, worldHeight, Faction.UsedFactions.Count];
        housingArea = new byte[worldWidth, worldHeight];
        avoidBuilding = new byte[worldWidth, worldHeight];
        forests = new byte[worldWidth, worldHeight];
        stones = new byte[worldWidth, worldHeight];

        BuildSpots bS = new BuildSpots();
        world.buildSpots = bS; //Save for AI
        for (int i = 0; i < bS.mineSpots.Count; i++) {
            // Mine spots set their tile at X-1 to exactly 1 rather than incrementing it. Any later
            // building increments or decrements that value on top.
            avoidBuilding[bS.mineSpots[i].X - 1, bS.mineSpots[i].Y] = 1;
        }
        for (int i = 0; i < bS.mineSpotsRot.Count; i++) {
            // Rotated mine spots mark their tile at Y+1 in the same way.
            avoidBuilding[bS.mineSpotsRot[i].X + 0, bS.mineSpotsRot[i].Y + 1] = 1;
        }

        // Existing objects are counted before subscribing to the creation events.
        for (int i = 0; i < doodads.Count; i++) {
            OnDoodadCreated(doodads[i]);
        }
        for (int i = 0; i < buildings.Count; i++) {
            OnBuildingCreated(buildings[i]);
        }

        world.cbDoodadCreated += OnDoodadCreated;
        world.cbBuildingCreated += OnBuildingCreated;
    }

    public void Debug() {
        var width = World.me.width;
        var height = World.me.height;
        for (int x = 0; x < width; x++)
            for (int y = 0; y < height; y++) {
                // Tiles are tinted black at an alpha of count/10, so ten overlapping shops give
                // full black.
                if(housingArea[x, y] > 0)
                EditorController.me.DrawDebugTile(x,y,Color.black * housingArea[x, y] / 10f);
            }
    }

    private void OnDoodadCreated(Doodad d) {
        switch (d.Type) {
            case "Tree":
                // Every tile in the radius-6 flood fill gains one per tree. Tiles near several
                // trees therefore reach higher counts, and a byte wraps past 255.
                Tile[] neighbours = World.me.FloodFillCircle_IgnoreTemporaryObstacles(d.tile, 6);
                for (int i = 0; i < neighbours.Length; i++) {
                    ++forests[neighbours[i].X, neighbours[i].Y];
                }
                break;
            case "Stone":
                Tile[] neighbours2 = World.me.FloodFillCircle_IgnoreTemporaryObstacles(d.tile, 5);
                for (int i = 0; i < neighbours2.Length; i++) {
                    ++stones[neighbours2[i].X, neighbours2[i].Y];
                }
                break;
        }
        // Doodads of any type subscribe, and the destroy handler unsubscribes them whatever their
        // type.
        d.cbOnDestroyed += OnDoodadDestroyed;
    }

    private void OnDoodadDestroyed(Doodad d) {
        switch (d.Type) {
            case "Tree":
                Tile[] neighbours = World.me.FloodFillCircle_IgnoreTemporaryObstacles(d.tile, 6);
                for (int i = 0; i < neighbours.Length; i++) {
                    --forests[neighbours[i].X, neighbours[i].Y];
                }
                break;
            case "Stone":
                Tile[] neighbours2 = World.me.FloodFillCircle_IgnoreTemporaryObstacles(d.tile, 5);
                for (int i = 0; i < neighbours2.Length; i++) {
                    --stones[neighbours2[i].X, neighbours2[i].Y];
                }
                break;
        }
        d.cbOnDestroyed -= OnDoodadDestroyed;
    }

    private bool FactionHasInfluence(Faction f) {
        // Rejects factions whose orderedId falls outside the layers allocated in the constructor.
        return f.orderedId >= 0 && f.orderedId < influence.GetLength(2);
    }

    // Influence Builders
    private void OnBuildingCreated(Building b) {
        // Decorations and wells are skipped entirely. They are never subscribed, so their
        // destruction changes nothing here.
        if (b.classification == BuildingClass.Decoration || b.classification == BuildingClass.Well)
            return;

        b.cbOnDestroy += OnBuildingDestroy;
        b.cbOnFactionChange += OnBuildingFactionChange;

        int radius;
        // Garrison-type buildings use half their prototype's ownership radius, with integer
        // division, so 25 becomes 12. Buildings covering more than five collision tiles use 16,
        // and all others use 10.
        if (b.classification == BuildingClass.Capitol || b.classification == BuildingClass.BuildableGarrison)
            radius = Prototypes.buildingPrototypes[b.Type].GetComponent<Garrison>().ownershipRadius / 2;
        else if (b.collision.Length > 5) radius = 16;
        else radius = 10;
        Tile[] neighbours = World.me.FloodFillCircle_IgnoreTemporaryObstacles(b.tile, radius);
        // Buildings whose faction has no layer still get their shop and avoidance effects below.
        if (FactionHasInfluence(b.Faction)) {
            for (int i = 0; i < neighbours.Length; i++) {
                ++influence[neighbours[i].X, neighbours[i].Y, b.Faction.orderedId];
            }
        }

        // A shop adds one to tiles within appeal distance 2 of its footprint and another to tiles
        // within its shop radius of its centre. A tile in both areas gains 2.
        if(b.classification == BuildingClass.Shop){
            Queue<Tile> t = new Queue<Tile>();
            for (int i = 0; i < b.collision.Length; i++)
                t.Enqueue(b.collision[i]);
            var appealRadius = Misc.GetAppealRadius(2, t);
            for (int i = 0; i < appealRadius.Count; i++) {
                ++housingArea[appealRadius[i].X, appealRadius[i].Y];
            }

            World.me.IterateCircle(b.center, Constants.GetShopRadius(Prototypes.buildingPrototypes[b.Type]), t2 => {
                ++housingArea[t2.X, t2.Y];
            }, false);
        }

        // Only housing and woodcutters mark surrounding tiles as places to avoid.
        if (doAvoidBuilding(b))
            setupAvoidance(b, false);
    }

    private void OnBuildingFactionChange(Building b, Faction prevFaction) {
        // Radius is chosen as in OnBuildingCreated and OnBuildingDestroy, so the same tiles move.
        int radius;
        if (b.classification == BuildingClass.Capitol || b.classification == BuildingClass.BuildableGarrison)
            radius = Prototypes.buildingPrototypes[b.Type].GetComponent<Garrison>().ownershipRadius / 2;
        else if (b.collision.Length > 5) radius = 16;
        else radius = 10;
        // Only the influence grid depends on faction, so housing and avoidance counts stay
        // untouched when ownership changes.
        Tile[] neighbours = World.me.FloodFillCircle_IgnoreTemporaryObstacles(b.tile, radius);
        // A tile loses one from the previous owner's layer and gains one in the new owner's.
        // Either step is skipped when that faction has no layer.
        var prevFactionInf = FactionHasInfluence(prevFaction);
        var newFactionInf = FactionHasInfluence(b.Faction);
        for (int i = 0; i < neighbours.Length; i++) {
            if (prevFactionInf) {
                --influence[neighbours[i].X, neighbours[i].Y, prevFaction.orderedId];
            }
            if (newFactionInf) {
                ++influence[neighbours[i].X, neighbours[i].Y, b.Faction.orderedId];
            }
        }
    }

    private void OnBuildingDestroy(Building b) {
        // Unsubscribing first keeps a later destroy or faction change from subtracting a second
        // time.
        b.cbOnDestroy -= OnBuildingDestroy;
        b.cbOnFactionChange -= OnBuildingFactionChange;
        int radius;
        if (b.classification == BuildingClass.Capitol || b.classification == BuildingClass.BuildableGarrison)
            radius = Prototypes.buildingPrototypes[b.Type].GetComponent<Garrison>().ownershipRadius / 2;
        else if (b.collision.Length > 5) radius = 16;
        else radius = 10;
        Tile[] neighbours = World.me.FloodFillCircle_IgnoreTemporaryObstacles(b.tile, radius);
        if (FactionHasInfluence(b.Faction)) {
            for (int i = 0; i < neighbours.Length; i++) {
                --influence[neighbours[i].X, neighbours[i].Y, b.Faction.orderedId];
            }
        }

        // Repeats the shop's creation steps with decrements, so the same tiles fall back by the
        // same amounts.
        if (b.classification == BuildingClass.Shop) {
            Queue<Tile> t = new Queue<Tile>();
            for (int i = 0; i < b.collision.Length; i++)
                t.Enqueue(b.collision[i]);
            var appealRadius = Misc.GetAppealRadius(2, t);
            for (int i = 0; i < appealRadius.Count; i++) {
                --housingArea[appealRadius[i].X, appealRadius[i].Y];
            }

            World.me.IterateCircle(b.center, Constants.GetShopRadius(Prototypes.buildingPrototypes[b.Type]), t2 => {
                --housingArea[t2.X, t2.Y];
            }, false);
        }

        if(doAvoidBuilding(b))
            setupAvoidance(b, true);
    }

    private void setupAvoidance(Building b, bool remove){
        // For most buildings the avoided area is one ring of tiles from GetNeighbours(true) around
        // the border tiles.
        if (b.classification != BuildingClass.Woodcutters) {
            var borderNeighbours = new List<Tile>();
            for (int i = 0; i < b.border.Length; i++) {
                var neighbours = b.border[i].GetNeighbours(true);
                for (int n = 0; n < neighbours.Length; n++) {
                    if (neighbours[n] == null) UnityEngine.Debug.LogError(b);
                    // The list keeps each tile once, so a tile next to several border tiles
                    // changes by only 1 per building.
                    if (neighbours[n] != null && !borderNeighbours.Contains(neighbours[n]))
                        borderNeighbours.Add(neighbours[n]);
                }
            }
            for (int i = 0; i < borderNeighbours.Count; i++) {
                if(remove)
                    --avoidBuilding[borderNeighbours[i].X, borderNeighbours[i].Y];
                else
                    ++avoidBuilding[borderNeighbours[i].X, borderNeighbours[i].Y];
            }
        }
        else {
            // Woodcutters instead affect a radius-8 flood fill around their tile.
            Tile[] neighbours = World.me.FloodFillCircle_IgnoreTemporaryObstacles(b.tile, 8);
            for (int i = 0; i < neighbours.Length; i++) {
                if (remove)
                    --avoidBuilding[neighbours[i].X, neighbours[i].Y];
                else
                    ++avoidBuilding[neighbours[i].X, neighbours[i].Y];
            }
        }
    }

    private bool doAvoidBuilding(Building b) {
        // The same test is used on creation and on destroy, so the added and removed avoidance
        // match.
        return b.IsHousing() || b.classification == BuildingClass.Woodcutters;
    }

    // Getter
    public byte getInfluenceOf(Tile t, Faction f) {
        // Neutral factions always read 0, and so does any faction without a layer.
        if (f.type == FactionType.Neutral)
            return 0;
        if (f.orderedId >= 0 && f.orderedId < influence.GetLength(2))
            return influence[t.X, t.Y, f.orderedId];
        return 0;
    }
}
