/*
 * Implements the map editor's hand, which edits the world directly for the local faction instead
 * of issuing gameplay orders. The mode switch sends each update to one preview routine. A preview
 * routine clears stale highlights and returns early over UI or off the map. It then marks target
 * tiles valid or invalid, and places or removes things while the left button is held. Spell,
 * training, command-button and left-click order hooks are overridden to do nothing. UI callbacks
 * edit wares and mountain ore, and three trigger modes pick an object, area or location for
 * EditorController before returning to NOTHING.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Tilemaps;
using Newtonsoft.Json;
using UnityEngine.EventSystems;

public class HandEditor : Hand
{
    // Mode
    [HideInInspector] public int brushSize = 1;
    [HideInInspector] public int tileOrientation = 0;

    /// <summary>
    /// Looked up once in Start; only the trigger-picking modes use it.
    /// </summary>
    private EditorController editCtrl;
    /// <summary>
    /// Looked up once in Start; supplies the terrain preview tiles.
    /// </summary>
    private TileController tileCtrl;
    /// <summary>
    /// Anchor corner of a trigger area, stored on the press and kept across frames until the
    /// release commits the area.
    /// </summary>
    private Tile startingTile;

    protected override void Start()
    {
        // base.Start runs first, so anything the base class sets up exists before the controllers
        // are looked up.
        base.Start();

        editCtrl = (EditorController)GameObject.FindObjectOfType(typeof(EditorController));
        tileCtrl = (TileController)GameObject.FindObjectOfType(typeof(TileController));
    }

    protected override void Update()
    {
        base.Update();

        if(Input.GetKeyDown(KeyCode.Delete)) {
            // The loop ends only if Remove takes the unit out of selectedUnits; each pass removes
            // the current first entry.
            while(selectedUnits.Count > 0) {
                selectedUnits[0].Remove();
            }
            selectedBuilding?.Remove();
            selectedDoodad?.Destroy();
        }
    }

    protected override void RegisterInteractionCallbacks() {
        base.RegisterInteractionCallbacks();
        // Each handler added here is removed in UnregisterInteractionCallbacks, so repeated
        // register and unregister cycles don't stack duplicate handlers on uiCtrl.
        uiCtrl.cbSetMountainOreAmount += SetMountainOreAmount;
        uiCtrl.cbSetMountainOreType += SetMountainOreType;
    }

    protected override void UnregisterInteractionCallbacks() {
        base.UnregisterInteractionCallbacks();
        uiCtrl.cbSetMountainOreAmount -= SetMountainOreAmount;
        uiCtrl.cbSetMountainOreType -= SetMountainOreType;
    }

    protected override void HandleHandMode() {
        // Sends the frame to exactly one handler for the current mode; any mode not listed here
        // does nothing in the editor.
        switch(mode) {
            case HandMode.NOTHING: DetectSelectionInput(); break;
            case HandMode.SELECTING: UpdateSelection(); break;
            case HandMode.DEMOLISH: UpdateDemolishPreview(); break;
            case HandMode.BUILDING: UpdateBuildingPreview(); break;
            case HandMode.TILEWORK: UpdateTileworkPreview(); break;
            case HandMode.TERRAIN: UpdateTerrainPreview(); break;
            case HandMode.DOODAD: UpdateDoodadPreview(); break;
            case HandMode.UNIT: UpdateUnitPreview(); break;
            case HandMode.CHOOSING_DIRECTION: UpdateDirection(); break;
            case HandMode.LMB_ORDER: UpdateLMBOrder(); break;

            case HandMode.SET_OBJECT: UpdateSetTriggerObject(); break;
            case HandMode.SET_AREA: UpdateSetTriggerArea(); break;
            case HandMode.SET_LOCATION: UpdateSetTriggerLocation(); break;
        }
    }

    protected override void UpdateLMBOrder() {
        // Do nothing. There are no orders in the editor
    }

    protected override void UpdateDemolishPreview() {  
        // The whole highlight map is cleared every frame and redrawn below, so a moving or
        // resizing brush leaves no stale marks.
        uiCtrl.ClearTilemap();
        if(isMouseOverUI) return;
        if(currTile == null) return;

        void Demolish(Tile t)
        {
            // A tile is highlighted as removable if it holds a local-faction building, a
            // local-faction plan, a unit or tilework.
            if((t.building != null && t.building.Faction == Faction.LocalFaction) || Faction.LocalFaction.myPlans.GetPlansAt(t.X, t.Y) != null || t?.unit != null || t.tilework != null) {
                uiCtrl.PreviewTile(t, TileID.Select); 
            } else {
                uiCtrl.PreviewTile(t, TileID.SelectInvalid);
            }

            // Removes one thing per tile per frame in priority order: unit, then doodad, then
            // building, then tilework; holding the button peels the layers off over successive
            // frames.
            if(leftMouseHold) {
                uiCtrl.ClearTilemap();
                if(t?.unit != null) t.unit.Remove();
                else if(t?.doodad != null) t.doodad.Destroy();
                else if(t.building != null) t.building.Remove();
                else if(t.tilework != null) t.tilework.Remove();
            }
        }

        if(brushSize > 1) {
            Tile[] tiles = World.me.GetRect(currTile, brushSize, brushSize);

            foreach(Tile t in tiles) {
                // GetRect can return null entries, which are skipped so a brush at the map edge
                // still works on the tiles that exist.
                if(t == null) continue;
                Demolish(t);
            }
        } else {
            Demolish(currTile);
        }
    }

    protected override void PlaceBuilding()
    {
        // Trees under the building's collision footprint are destroyed before creating it. The
        // same holdingShift flag is passed here and to CreateBuilding, so the cleared tiles match
        // the footprint that gets created.
        Collision[] coll = Prototypes.buildingPrototypes[uiCtrl.placingBuilding].pathmap.collision;
        for(int i = 0; i < coll.Length; ++i) {
            Tile t = coll[i].tile(currTile.X, currTile.Y, holdingShift);
            if(t is not null && t.doodad is not null && t.doodad.Type == "Tree") {
                t.doodad.Destroy();
            }
            if(t is not null) {
                // The south-west neighbour of each footprint tile is cleared of trees as well.
                Tile s = t.SouthWest();
                if(s is not null && s.doodad is not null && s.doodad.Type == "Tree") {
                    s.doodad.Destroy();
                }
            }
        }

        World.me.CreateBuilding(Faction.LocalFaction, uiCtrl.placingBuilding, currTile, holdingShift, true);
    }

    protected override void UpdateTileworkPreview()
    {
        // Signposts need their own multi-tile validity preview; every other tilework uses the base
        // preview and then PlaceTilework.
        if(uiCtrl.placingTilework == "Signpost") {
            UpdateSignpostPreview();
            return;
        }
        base.UpdateTileworkPreview();
    }

    protected override void PlaceTilework(Tile at)
    {
        World.me.CreateTilework(Faction.LocalFaction, uiCtrl.placingTilework, at, true);
    }

    private void UpdateSignpostPreview() {
        uiCtrl.ClearTilemap();
        if(isMouseOverUI) return;
        if(currTile == null) return;
        
        Tile[] tiles = Signpost.GetCollision(currTile);
        // Placement is allowed only if every non-null collision tile and the current tile pass the
        // check; null collision tiles are skipped rather than counted as invalid.
        bool valid = true;

        for(int i = 0; i < tiles.Length; ++i) {
            if(tiles[i] == null) continue;

            if(Signpost.IsPlacementValid(tiles[i], false)) {
                uiCtrl.PreviewTile(tiles[i], TileID.Select);
            } else {
                valid = false;
                uiCtrl.PreviewTile(tiles[i], TileID.SelectInvalid);
            }
        }

        // The current tile is checked separately, with true as the second argument, unlike the
        // collision tiles above.
        if(Signpost.IsPlacementValid(currTile, true)) {
            uiCtrl.PreviewTile(currTile, TileID.Select);
        } else {
            valid = false;
            uiCtrl.PreviewTile(currTile, TileID.SelectInvalid);
        }

        // Runs every frame the button is held, so a signpost is created whenever the combined
        // check passes.
        if(valid && leftMouseHold) {
            World.me.CreateTilework(Faction.LocalFaction, uiCtrl.placingTilework, currTile);
        }
    }

    private void UpdateUnitPreview()
    {
        // Only the previously highlighted tile is cleared, since this preview marks a single tile.
        if(lastTile is not null) uiCtrl.ClearTile(lastTile);

        if(isMouseOverUI) return;
        if(currTile == null) return;

        UnitPrototype prototype = Prototypes.unitPrototypes[uiCtrl.placingUnit];

        if(prototype.IsPlacementValid(currTile, Faction.LocalFaction)) {
            uiCtrl.PreviewTile(currTile, TileID.Select);
        } else {
            uiCtrl.PreviewTile(currTile, TileID.SelectInvalid);
        }

        if(leftMouseHold && !isMouseOverUI) {
            // On an empty tile a unit is created every frame the button is held.
            if(currTile.building == null) {
                World.me.CreateUnit(Faction.LocalFaction, uiCtrl.placingUnit, currTile);
            } else {
                // Garrisoning needs a single click, a building with a Garrison component and a
                // unit prototype classified as Conqueror. The single click keeps holding the
                // button from adding one unit per frame.
                if(leftMouseClick && currTile.building.TryGetComponent<Garrison>(out Garrison garrison)
                    && prototype.HasClassification(UnitClass.Conqueror)) {
                    // Ranged prototypes need a free ranged slot and all others a free melee slot;
                    // when the needed slot is full, nothing is created.
                    if(prototype.HasClassification(UnitClass.Ranged) && garrison.SpaceForRanged > 0
                        || !prototype.HasClassification(UnitClass.Ranged) && garrison.SpaceForMelee > 0) {
                        
                        // The unit is created on the building's anchor tile and then registered as
                        // ranged or melee to match its own classification.
                        Unit u = World.me.CreateUnit(Faction.LocalFaction, uiCtrl.placingUnit, currTile.building.tile);
                        if(u.HasClassification(UnitClass.Ranged)) {
                            garrison.RegisterRanged(u, false);
                        } else {
                            garrison.RegisterMelee(u, false);
                        }
                        u.Animation = "";
                    }
                }
            }
        }
    }

    private void UpdateDoodadPreview()
    {
        if(lastTile != null) uiCtrl.ClearTile(lastTile);

        if(isMouseOverUI) return;
        if(currTile == null) return;

        // When the doodad has a pathmap, every collision tile is marked valid or invalid. Border
        // tiles are marked only when they fail the check with its third argument true.
        string pathmapName = Doodad.Pathmap(uiCtrl.placingDoodad);
        if(pathmapName != null) {
            uiCtrl.ClearTilemap();
            Collision[] pathmapCollision = Prototypes.pathmaps[pathmapName].collision;
            for(int i = 0; i < pathmapCollision.Length; ++i) {
                Tile t = pathmapCollision[i].tile(currTile.X, currTile.Y, false);
                if(t == null) continue;

                if(Doodad.IsPlacementValid(uiCtrl.placingDoodad, t)) {
                    uiCtrl.PreviewTile(t, TileID.Select);
                } else {
                    uiCtrl.PreviewTile(t, TileID.SelectInvalid);
                }
            }

            Border[] pathmapBorder = Prototypes.pathmaps[pathmapName].border;
            for(int i = 0; i < pathmapBorder.Length; ++i) {
                Tile t = pathmapBorder[i].tile(currTile.X, currTile.Y, false);
                if(!Doodad.IsPlacementValid(uiCtrl.placingDoodad, t, true)) {
                    uiCtrl.PreviewTile(t, TileID.SelectInvalid);
                }
            }
        }
        
        Tile[] rect = null;
        // The brush fills a rect only for doodads with no pathmap or a single collision tile;
        // larger doodads always place one at the current tile.
        if(brushSize > 1 && (pathmapName == null || Prototypes.pathmaps[pathmapName].collision.Length <= 1)) {
            rect = World.me.GetRect(currTile, brushSize, brushSize);

            uiCtrl.ClearTilemap();
            foreach(Tile t in rect) {
                if(t == null) continue;

                if(Doodad.IsPlacementValid(uiCtrl.placingDoodad, t)) {
                    uiCtrl.PreviewTile(t, TileID.Select);
                } else {
                    uiCtrl.PreviewTile(t, TileID.SelectInvalid);
                }
            }
        } else {
            if(Doodad.IsPlacementValid(uiCtrl.placingDoodad, currTile)) {
                uiCtrl.PreviewTile(currTile, TileID.Select);
            } else {
                uiCtrl.PreviewTile(currTile, TileID.SelectInvalid);
            }
        }

        if(leftMouseHold) {
            // Trees take their variation from the tile; other doodads pick a random one in 0 to
            // numOfVariations minus 1, because the integer Random.Range excludes its upper bound.
            byte variation = (byte)(uiCtrl.placingDoodad == "Tree" ?
                currTile.GetTreeVariation() : UnityEngine.Random.Range(0, uiCtrl.numOfVariations));

            if(brushSize > 1 && (pathmapName == null || Prototypes.pathmaps[pathmapName].collision.Length <= 1)) {
                for(int i = 0; i < rect.Length; ++i) {
                    if(rect[i] == null) continue;

                    // For Mountain_1x1, a successful merge has already created the larger
                    // mountain, so the single doodad is not created on that tile.
                    if(uiCtrl.placingDoodad == "Mountain_1x1" && CombineDoodads(uiCtrl.placingDoodad, rect[i], variation)) {
                        continue;
                    }
                    World.me.CreateDoodad(uiCtrl.placingDoodad, rect[i], variation, uiCtrl.currentStage);
                    // The variation is re-rolled after each placement so a brush stroke does not
                    // place identical doodads.
                    variation = (byte)(uiCtrl.placingDoodad == "Tree" ? rect[i].GetTreeVariation() : UnityEngine.Random.Range(0, uiCtrl.numOfVariations));
                }
            } else {
                if(!(uiCtrl.placingDoodad == "Mountain_1x1" && CombineDoodads(uiCtrl.placingDoodad, currTile, variation))) {
                    World.me.CreateDoodad(uiCtrl.placingDoodad, currTile, variation, uiCtrl.currentStage, 0);
                }
            }
        }
    }

    // Combine 4 identical doodads into a bigger one
    bool CombineDoodads(string type, Tile t, byte variation) {
        // Nothing merges unless a doodad of this type could be placed on t. The caller has not
        // created the new doodad yet, so t itself is never destroyed here; it simply becomes part
        // of the merged result.
        if(!Doodad.IsPlacementValid(type, t)) return false;

        if(type == "Mountain_1x1") {
            // Each branch below tests a different trio of neighbour slots. The first trio whose
            // doodads all have this type is destroyed and one Mountain_2x2 is created at a slot
            // chosen by that branch. The loop variable r is not read, so every pass repeats the
            // same tests.
            Tile[] neighbours = t.GetNeighbours(true, false);
            for(int r = 0; r < 4; ++r) {
                if(neighbours[0]?.doodad?.Type == type && neighbours[1]?.doodad?.Type == type && neighbours[5]?.doodad?.Type == type) {
                    neighbours[0].doodad.Destroy();
                    neighbours[1].doodad.Destroy();
                    neighbours[5].doodad.Destroy();
                    // The new 2x2 first tries to merge with three neighbouring 2x2 mountains into
                    // a 4x4. The 2x2 itself is created only when that fails, and the random value
                    // 0 to 4 is its variation when it is absorbed into a merge.
                    if(!CombineDoodads("Mountain_2x2", neighbours[1], (byte)UnityEngine.Random.Range(0, 5))) {
                        World.me.CreateDoodad("Mountain_2x2", neighbours[1], variation);
                    }
                    return true;
                } else if(neighbours[1]?.doodad?.Type == type && neighbours[2]?.doodad?.Type == type && neighbours[6]?.doodad?.Type == type) {
                    neighbours[1].doodad.Destroy();
                    neighbours[2].doodad.Destroy();
                    neighbours[6].doodad.Destroy();
                    if(!CombineDoodads("Mountain_2x2", neighbours[6], (byte)UnityEngine.Random.Range(0, 5))) {
                        World.me.CreateDoodad("Mountain_2x2", neighbours[6], variation);
                    }
                    return true;
                } else if(neighbours[2]?.doodad?.Type == type && neighbours[3]?.doodad?.Type == type && neighbours[7]?.doodad?.Type == type) {
                    neighbours[2].doodad.Destroy();
                    neighbours[3].doodad.Destroy();
                    neighbours[7].doodad.Destroy();
                    if(!CombineDoodads("Mountain_2x2", neighbours[2], (byte)UnityEngine.Random.Range(0, 5))) {
                        World.me.CreateDoodad("Mountain_2x2", neighbours[2], variation);
                    }
                    return true;
                } else if(neighbours[3]?.doodad?.Type == type && neighbours[0]?.doodad?.Type == type && neighbours[4]?.doodad?.Type == type) {
                    neighbours[3].doodad.Destroy();
                    neighbours[0].doodad.Destroy();
                    neighbours[4].doodad.Destroy();
                    if(!CombineDoodads("Mountain_2x2", t, (byte)UnityEngine.Random.Range(0, 5))) {
                        World.me.CreateDoodad("Mountain_2x2", t, variation);
                    }
                    return true;
                }
            }
        } else if(type == "Mountain_2x2") {
            // The same four trio tests for 2x2 mountains. The extra doodad.tile checks require
            // each neighbour to be the anchor tile of its mountain, not just any tile the mountain
            // covers.
            Tile[] neighbours = t.GetNeighbours(true, true);
            for(int r = 0; r < 4; ++r) {
                if(neighbours[0]?.doodad?.Type == type && neighbours[1]?.doodad?.Type == type && neighbours[5]?.doodad?.Type == type && neighbours[0].doodad.tile == neighbours[0] && neighbours[1].doodad.tile == neighbours[1] && neighbours[5].doodad.tile == neighbours[5]) {
                    neighbours[0].doodad.Destroy();
                    neighbours[1].doodad.Destroy();
                    neighbours[5].doodad.Destroy();
                    World.me.CreateDoodad("Mountain_4x4", neighbours[1], variation);
                    return true;
                } else if(neighbours[1]?.doodad?.Type == type && neighbours[2]?.doodad?.Type == type && neighbours[6]?.doodad?.Type == type && neighbours[1].doodad.tile == neighbours[1] && neighbours[2].doodad.tile == neighbours[2] && neighbours[6].doodad.tile == neighbours[6] ) {
                    neighbours[1].doodad.Destroy();
                    neighbours[2].doodad.Destroy();
                    neighbours[6].doodad.Destroy();
                    World.me.CreateDoodad("Mountain_4x4", neighbours[6], variation);
                    return true;
                } else if(neighbours[2]?.doodad?.Type == type && neighbours[3]?.doodad?.Type == type && neighbours[7]?.doodad?.Type == type && neighbours[2].doodad.tile == neighbours[2] && neighbours[3].doodad.tile == neighbours[3] && neighbours[7].doodad.tile == neighbours[7]) {
                    neighbours[2].doodad.Destroy();
                    neighbours[3].doodad.Destroy();
                    neighbours[7].doodad.Destroy();
                    World.me.CreateDoodad("Mountain_4x4", neighbours[2], variation);
                    return true;
                } else if(neighbours[3]?.doodad?.Type == type && neighbours[0]?.doodad?.Type == type && neighbours[4]?.doodad?.Type == type && neighbours[3].doodad.tile == neighbours[3] && neighbours[0].doodad.tile == neighbours[0] && neighbours[4].doodad.tile == neighbours[4]) {
                    neighbours[3].doodad.Destroy();
                    neighbours[0].doodad.Destroy();
                    neighbours[4].doodad.Destroy();
                    World.me.CreateDoodad("Mountain_4x4", t, variation);
                    return true;
                }
            }
        }
        // Also reached for any other type, so the caller goes on to create the doodad normally.
        return false;
    }

    private void UpdateTerrainPreview()
    {
        // Stale highlights are cleared only when the cursor has moved. A single-tile brush clears
        // just the old tile, while a larger brush clears the whole map because its old rect isn't
        // tracked.
        if(currTile != lastTile && lastTile != null) {
            if(brushSize == 1) {
                uiCtrl.ClearTile(lastTile);
            } else {
                uiCtrl.ClearTilemap();
            }
        }
        if(isMouseOverUI) return;
        if(currTile == null) return;

        if(uiCtrl.paintBucket) {
            // The fill starts only on a click whose tile type differs from the brush. The flood
            // fill relies on painted tiles no longer matching the original type, so each tile is
            // painted once.
            if(leftMouseClick && currTile.Type != uiCtrl.placingTile) {
                StartCoroutine("PaintBucket", currTile);
            }
        } else {
            if(brushSize == 1) {
                if(leftMouseHold) PaintTile(currTile);
                // Types numbered 81 and above preview with the plain select marker instead of
                // their own "_0" tile.
                if((int)uiCtrl.placingTile >= 81) {
                    uiCtrl.PreviewTile(currTile, TileID.Select);
                } else {
                    uiCtrl.PreviewTile(currTile, tileCtrl.getTile($"{uiCtrl.placingTile}_0"));
                }
            } else {
                Tile[] rect = World.me.GetRect(currTile, brushSize, brushSize);
                foreach(Tile t in rect) {
                    if(t == null) continue;
                    if(leftMouseHold) {
                        // Same painting as PaintTile: 65% chance of variation 0, otherwise 1 to 3,
                        // because Random.Range(1, 4) excludes 4.
                        t.variation = (Random.value <= 0.65f ? (byte)0 : (byte)Random.Range(1, 4));
                        t.Type = uiCtrl.placingTile;
                    }
                    if((int)uiCtrl.placingTile >= 81) {
                        uiCtrl.PreviewTile(t, TileID.Select);
                    } else {
                        uiCtrl.PreviewTile(t, tileCtrl.getTile($"{uiCtrl.placingTile}_0"));
                    }
                }
            }
        }
    }

    IEnumerator PaintBucket() {
        // Reads currTile on its first step, which runs inside the StartCoroutine call, so the fill
        // starts at the clicked tile.
        Tile start = currTile;
        int safety = 0;
        Queue<Tile> uncheckedTiles = new Queue<Tile>();
        uncheckedTiles.Enqueue(start);
        TileType ogType = start.Type;
        while(uncheckedTiles.Count > 0) {
            Tile curr = uncheckedTiles.Dequeue();
            // Painting changes the tile's type, so the ogType test below stops painted tiles from
            // being queued again. The Contains test prevents the same unpainted tile from being
            // queued twice.
            PaintTile(curr);

            Tile[] neighbours = curr.GetNeighbours();
            for(int i = 0; i < neighbours.Length; ++i) {
                if(neighbours[i] == null) continue;
                if(neighbours[i].Type != ogType) continue;
                if(uncheckedTiles.Contains(neighbours[i])) continue;
                uncheckedTiles.Enqueue(neighbours[i]);
            }

            // The fill yields one frame after every 500 tiles so the editor stays responsive. It
            // gives up with an error after 99999 tiles, which stops the loop if painting ever
            // fails to change a tile's type.
            if(++safety >= 99999) {
                Debug.LogError("Infinite loop");
                break;
            } else if(safety % 500 == 0) {
                yield return null;
            }
        }
    }

    void PaintTile(Tile t) {
        t.variation = (Random.value <= 0.65f ? (byte)0 : (byte)Random.Range(1, 4));
        t.Type = uiCtrl.placingTile;
    }

    protected override void DoSpellOrder(int abilityIndex)
    {
        // Do nothing. There are no spells in the editor.
    }

    /// <summary>
    /// Moves selectedBuilding to currTile when the new position is valid; the tile parameter is not
    /// read. The building's references are first removed from its anchor and collision tiles and
    /// the graph there is regenerated, so the validity check does not see the building's own
    /// footprint as blocking.
    /// </summary>
    protected override void SetRallyPoint(Tile tile) {
        // Temporarily invalidate the old building position
        selectedBuilding.tile.building = null;
        int oldCollLength = selectedBuilding.collision.Length;
        for(int i = 0; i < oldCollLength; ++i) {
            selectedBuilding.collision[i].building = null;
        }
        World.me.graph.RegenerateGraphAt(selectedBuilding.tile);
        for(int i = 0; i < oldCollLength; ++i) {
            World.me.graph.RegenerateGraphAt(selectedBuilding.collision[i]);
        }

        if(selectedBuilding.IsPlacementValid(currTile, selectedBuilding.Faction, selectedBuilding.rotated)) {
            selectedBuilding.tile = currTile;
            Pathmap pathmap = Prototypes.buildingPrototypes[selectedBuilding.Type].pathmap;
            // The collision tiles are rebuilt from the prototype pathmap at the new position. Only
            // BuilderSlot border tiles are kept, replacing the array sized on the next line.
            selectedBuilding.collision = new Tile[pathmap.collision.Length];
            selectedBuilding.border = new Tile[pathmap.border.Length];
            for(int i = 0; i < pathmap.collision.Length; ++i) {
                selectedBuilding.collision[i] = pathmap.collision[i].tile(currTile.X, currTile.Y, selectedBuilding.rotated);
            }
            List<Tile> termpBorderList = new List<Tile>();
            for(int i = 0; i < pathmap.border.Length; ++i) {
                if(pathmap.border[i].type == Border.Type.BuilderSlot) {
                    termpBorderList.Add(pathmap.border[i].tile(currTile.X, currTile.Y, selectedBuilding.rotated));
                }
            }
            selectedBuilding.border = termpBorderList.ToArray();
            selectedBuilding.Animation = "ResetPosition";
        } 
        // Restore the pathmap's validity
        selectedBuilding.tile.building = selectedBuilding;
        for(int i = 0; i < selectedBuilding.collision.Length; ++i) {
            selectedBuilding.collision[i].building = selectedBuilding;
        }
        World.me.graph.RegenerateGraphAt(selectedBuilding.tile);
        for(int i = 0; i < oldCollLength; ++i) {
            World.me.graph.RegenerateGraphAt(selectedBuilding.collision[i]);
        }
    }

    protected override void OnTrainUnit(string ut) {
        // Do nothing. There are no units to train
    }

    protected override void ToggleCommandButtons(byte whichButton) {
        // Do nothing. There are no buttons in the editor
    }

    protected override void ToggleWare(int pointerId, Ware ware) {
        // Step size: Ctrl gives 100, otherwise Shift gives 10, otherwise 1. Coins are multiplied
        // by 50, and pointer id -2, the right button in Unity's event system, makes the change
        // negative. For example, Shift with a right click on Coins gives 10 × 50 = 500, negated to
        // -500.
        short amount = (short)(
            Input.GetKey(KeyCode.LeftControl) ? 100 :
            holdingShift ? 10 : 1
        );
        if(ware == Ware.Coins) amount *= 50;
        if(pointerId == -2) amount *= -1;

        // Comparing null with the lifted <= operator yields false, so with no building selected
        // the checks fall through to a Treasure doodad and then to the viewed unit's Transporter.
        if(selectedBuilding?.classification <= BuildingClass.Fleshworks) { // Not doodads, not resources
            selectedBuilding.AddWare(ware, amount);
        } else if(selectedDoodad?.Type == "Treasure") {
            (selectedDoodad as Treasure).ChangeWareAmount(ware, amount);
        } else if(viewedUnit != null && viewedUnit.TryGetComponent<Transporter>(out Transporter transporter)) {
            transporter.AddWare(viewedUnit,ware, amount);
        }
    }

    private void SetMountainOreAmount(int amount) {
        // The requested amount is clamped into the byte range, so 300 becomes 255 and -5 becomes
        // 0.
        selectedDoodad.available = (byte)Mathf.Clamp(amount, 0, 255);
        selectedDoodad.TriggerOnDamaged();
    }

    private void SetMountainOreType(Ware type) {
        // Ore type and amount are kept consistent: NONE forces the amount to 0, and a real ore
        // with 0 left is raised to 1. TriggerOnDamaged is called after each change.
        selectedDoodad.ore = type;
        if(type == Ware.NONE) {
            selectedDoodad.available = 0;
        } else if(selectedDoodad.available == 0) {
            selectedDoodad.available = 1;
        }
        selectedDoodad.TriggerOnDamaged();
    }

    // Debug Triggers
    private void UpdateSetTriggerObject() {
        // Picking order: a selectable unit under the cursor first, then a building on the tile.
        // Clicking empty ground passes null, which clears the trigger's object; all three click
        // outcomes return to NOTHING mode.
        if(currTile != null && !isMouseOverUI) {
            if(DetectSelectableObject(currPos, out GameObject go)) {
                editCtrl.debugMap.ClearAllTiles();
                if(leftMouseClick) {
                    // For units the selected GameObject's UnitGraphics.Data is passed, not the
                    // GameObject.
                    editCtrl.SetFunctionWidget(go.GetComponent<UnitGraphics>().Data);
                    mode = HandMode.NOTHING;
                } else {
                    editCtrl.DrawDebugTile(currTile, Constants.pointerColor);
                }
            } else if(currTile.building != null) {
                editCtrl.debugMap.ClearAllTiles();
                if(leftMouseClick) {
                    editCtrl.SetFunctionWidget(currTile.building);
                    mode = HandMode.NOTHING;
                } else {
                    editCtrl.DrawDebugTile(currTile, Constants.pointerColor);
                }
            } else if(leftMouseClick) {
                editCtrl.debugMap.ClearAllTiles();
                editCtrl.SetFunctionWidget(null);
                mode = HandMode.NOTHING;
            }
        }
    }

    private void UpdateSetTriggerArea() {
        if(currTile != null && !isMouseOverUI) {
            // Press stores the start corner, holding repaints the area up to the cursor, and
            // releasing commits it. A release over UI or off the map is ignored and the mode stays
            // SET_AREA.
            if(leftMouseClick) {
                startingTile = currTile;
            } else if(leftMouseHold) {
                editCtrl.PaintFunctionArea(startingTile, currTile);
            } else if(leftMouseRelease) {
                editCtrl.debugMap.ClearAllTiles();
                editCtrl.SetFunctionArea(startingTile, currTile);
                mode = HandMode.NOTHING;
            }
        }
    }
    private void UpdateSetTriggerLocation() {
        if(currTile != null && !isMouseOverUI) {
            if(leftMouseClick) {
                // The pointer marker is erased before committing the location and leaving the
                // mode.
                editCtrl.debugMap.SetTile(currTile.IsometricCoordinates(), null);
                editCtrl.SetFunctionLocation(currTile);
                mode = HandMode.NOTHING;
            } else if(lastTile != currTile) {
                if(lastTile != null) {
                    editCtrl.debugMap.SetTile(lastTile.IsometricCoordinates(), null);
                }
            } else {
                editCtrl.DrawDebugTile(currTile, Constants.pointerColor);
            }
        }
    }
}
