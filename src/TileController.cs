/*
 * Draws the world's terrain, fog edges, ownership borders, tilework and construction sites onto
 * several Tilemaps and per-object SpriteRenderers, and keeps them current through World and
 * FogManager callbacks. Awake builds a name-to-tile lookup, paints explored tiles when World.save
 * is set, then attaches the handlers. Terrain goes through UpdateTile, which chooses a base tile,
 * bridge piece or transition overlay from the tile and its neighbours, then calls UpdateFog for
 * the fog edge. Tilework and buildings show construction-site tiles until complete; completed
 * tilework is drawn on tilemaps or as an animated GameObject. Neighbour-dependent choices encode
 * matching neighbour indices as an ascending digit string that is mapped to a sprite index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

public class TileController : MonoBehaviour
{	
	/// <summary>
	/// Read only in Awake, which copies its tiles into the lookup and then drops this reference.
	/// </summary>
	[SerializeField] private TileDatabase tilebases;
	[SerializeField] private Tilemap tileMap;
	[SerializeField] private Tilemap tileTransitionMap;
	[SerializeField] private Tilemap tileworkMap;
	[SerializeField] private Tilemap tilework3Dpt1;
	[SerializeField] private Tilemap tilework3Dpt2;
	[SerializeField] private Tilemap fogMap;
	[SerializeField] private Tilemap constructionSiteMap;
	
	/// <summary>
	/// UpdateFog indexes this from 0 to 29; an index past its end is logged and the fog cell is
	/// cleared.
	/// </summary>
	[SerializeField] private TileBase[] fogTiles;
	/// <summary>
	/// SetConstructionTile uses indexes 0 to 9 for edge shapes, and 10 is the plain site tile used
	/// for tilework and as a fallback, so at least 11 entries are needed.
	/// </summary>
	[SerializeField] private TileBase[] constructionTiles;
	/// <summary>
	/// UpdateBorderTile indexes this from 0 to 13.
	/// </summary>
	[SerializeField] private Sprite[] borderSprites;
	
	/// <summary>
	/// Keyed by asset name. Bridge pieces and the two-part " Front" sprites are read with the
	/// indexer, so a missing key there throws instead of logging.
	/// </summary>
	private Dictionary<string, TileBase> tiles;
	/// <summary>
	/// Holds only tilework drawn as an animated GameObject; an entry means that tilework is not on
	/// a tilemap.
	/// </summary>
	private Dictionary<Tilework, SpriteRenderer> tileworkGameobjects = new Dictionary<Tilework, SpriteRenderer>();
	/// <summary>
	/// One border renderer per owned tile, created in OnTileOwnershipChanged and removed when the
	/// tile becomes unowned or needs no edge.
	/// </summary>
	private Dictionary<Tile, SpriteRenderer> borderGameobjects = new Dictionary<Tile, SpriteRenderer>();
	
	/// <summary>
	/// Returns null for an unknown name; the lookup exists only after Awake has run.
	/// </summary>
	public TileBase getTile(string name) {
		TileBase temp;
		if(tiles.TryGetValue(name, out temp)) {
			return temp;
		}
		return null;
	}
		
	void Awake() {
		
		// ----- Add tiles in dictionary -----
		tiles = new Dictionary<string, TileBase>();
		
		for(int i = 0; i < tilebases.tiles.Length; i++) {
			// Dictionary.Add throws if two assets in the database share a name.
			tiles.Add(tilebases.tiles[i].name, tilebases.tiles[i]);
		}
		
		tilebases = null;
		// ---------------------
		
		// Only show the tiles that we have already explored.
		if(World.save != null) {
			FogManager fogMgr = World.me.fogManager;
			// Explored tiles are drawn; partially revealed ones are drawn and then tinted grey by
			// OnTileHidden.
			World.me.IterateTiles(t => {
				if(!fogMgr.IsMasked(t.X, t.Y)) {
					OnTileUnmasked(t);
					
					if(fogMgr.IsPartiallyRevealed(t.X, t.Y)) {
						OnTileHidden(t);
					}
				}
			});
		}
		// Handlers are attached after the initial paint, so the loop above draws the saved state
		// once without them.
		World.me.cbTileTypeChanged += OnTileTypeChanged;
		World.me.cbTileOwnershipChanged += OnTileOwnershipChanged;
		
		World.me.cbTileworkCreated += OnTileworkCreated;
		World.me.cbBuildingCreated += OnBuildingCreated;
		World.me.fogManager.cbOnTileUnmasked += OnTileUnmasked;
		World.me.fogManager.cbOnTileRevealed += OnTileRevealed;
		World.me.fogManager.cbOnTileHidden += OnTileHidden;
	}
	
	/// <summary>
	/// Draws the tile and redraws the fog of each neighbour, because a neighbour's fog edge depends
	/// on whether this tile is masked.
	/// </summary>
	private void OnTileUnmasked(Tile tile) {
		Tile[] ns = tile.GetNeighbours();
		UpdateTile(tile, ns);
		for(int i = 0; i < ns.Length; i++) {
			if(ns[i] != null)
				UpdateFog(ns[i], ns[i].GetNeighbours());
		}
		Vector3Int isoCoords = tile.IsometricCoordinates();
		
		// Tiles carrying TileFlags.LockColor ignore SetColor, so the flag is cleared here for the
		// reveal and hide handlers to tint these layers.
		tileMap.RemoveTileFlags(isoCoords, TileFlags.LockColor);
		tileTransitionMap.RemoveTileFlags(isoCoords, TileFlags.LockColor);

		if(tile.tilework != null) {
			UpdateTilework(tile.tilework, tile);
		}
		
		SpriteRenderer sr;
		if(borderGameobjects.TryGetValue(tile, out sr)) {
			sr.enabled = true;
		}
	}
	
	/// <summary>
	/// Restores full colour on every layer, then asks any unit that is not moving to recheck its
	/// visibility.
	/// </summary>
	private void OnTileRevealed(Tile tile) {
		Vector3Int isoCoords = tile.IsometricCoordinates();
		
		tileMap.SetColor(isoCoords, Color.white);
		tileTransitionMap.SetColor(isoCoords, Color.white);
		tileworkMap.SetColor(isoCoords, Color.white);
		tilework3Dpt1.SetColor(isoCoords, Color.white);
		tilework3Dpt2.SetColor(isoCoords, Color.white);
		
		if(tile.tilework != null) {
			SpriteRenderer sr;
			if(tileworkGameobjects.TryGetValue(tile.tilework, out sr)) {
				sr.color = Color.white;
			} else {
				// UpdateTilework returns early on masked tiles, so tilework created while this
				// tile was masked is first drawn here.
				UpdateTilework(tile.tilework, tile);
			}
		}

		if(tile.unit != null && tile.unit.State != State.Moving) {
			tile.unit.SendGraphicsMessage("DetermineVisibility");
		}
		
		SpriteRenderer sr2;
		if(borderGameobjects.TryGetValue(tile, out sr2)) {
			Misc.DarkenMaterial(sr2.material, false);
			sr2.enabled = true;
		}
	}
	
	/// <summary>
	/// Greys the tile on every layer. A border renderer is darkened but its enabled state is left
	/// as it is.
	/// </summary>
	private void OnTileHidden(Tile tile) {
		Vector3Int isoCoords = tile.IsometricCoordinates();
		
		tileMap.SetColor(isoCoords, Color.gray);
		// The transition layer's lock flag is cleared here before tinting.
		tileTransitionMap.RemoveTileFlags(isoCoords, TileFlags.LockColor);
		tileTransitionMap.SetColor(isoCoords, Color.gray);
		tileworkMap.SetColor(isoCoords, Color.gray);
		tilework3Dpt1.SetColor(isoCoords, Color.gray);
		tilework3Dpt2.SetColor(isoCoords, Color.gray);
		
		SpriteRenderer sr;
		if(tile.tilework != null && tileworkGameobjects.TryGetValue(tile.tilework, out sr)) {
			sr.color = Color.gray;
		}
		
		if(tile.unit != null && tile.unit.State != State.Moving) {
			tile.unit.SendGraphicsMessage("DetermineVisibility");
		}
		
		SpriteRenderer sr2;
		if(borderGameobjects.TryGetValue(tile, out sr2)) {
			Misc.DarkenMaterial(sr2.material, true);
		}
	}
	
	/// <summary>
	/// Neighbours are redrawn as well, because their bridge pieces and transition overlays depend
	/// on this tile's type.
	/// </summary>
	private void OnTileTypeChanged(Tile tile) {
		Tile[] ns = tile.GetNeighbours();
		UpdateTile(tile, ns);
		for(int i = 0; i < ns.Length; i++) {
			if(ns[i] != null)
			UpdateTile(ns[i], ns[i].GetNeighbours());
		}
	}
	
	/// <summary>
	/// Expects ns to hold N, E, S, W at indexes 0 to 3; UpdateFog also reads diagonals 4 to 7.
	/// Masked tiles are left untouched.
	/// </summary>
	public void UpdateTile(Tile tile, Tile[] ns) {
		if(World.me.fogManager.IsMasked(tile.X, tile.Y)) {
			return;
		}

		Vector3Int isoCoords = tile.IsometricCoordinates();

		if(tile.Type == TileType.Empty) {
			tileMap.SetTile(isoCoords, null);
			tileTransitionMap.SetTile(isoCoords, null);
			return;
		}
		
		// Relies on enum order: every type from Wooden_Bridge_1 upward is a bridge, and from
		// Stone_Bridge_1 upward a stone one.
		if(tile.Type >= TileType.Wooden_Bridge_1) {
			string prefix = "Wooden_Bridge_";
			
			if(tile.Type >= TileType.Stone_Bridge_1) {
				prefix = "Stone_Bridge_";
			}
			
			// The first bridge orientation looks at N and S (ns[0], ns[2]), the second at E and W
			// (ns[1], ns[3]); only a bridge of the same orientation counts. Example: a
			// Wooden_Bridge_1 with a matching bridge to the north only gives n0 true, n1 false and
			// the tile "Wooden_Bridge_2"; both sides give "_3", neither "_0". The second
			// orientation swaps suffixes 1 and 2.
			bool bridge2 = tile.Type == TileType.Wooden_Bridge_2 || tile.Type == TileType.Stone_Bridge_2;
			
			Tile t0 = bridge2 ? ns[1] : ns[0];
			Tile t1 = bridge2 ? ns[3] : ns[2];
			
			bool n0 = t0 != null && (!bridge2 && (t0.Type == TileType.Wooden_Bridge_1 || t0.Type == TileType.Stone_Bridge_1)
				|| bridge2 && (t0.Type == TileType.Wooden_Bridge_2 || t0.Type == TileType.Stone_Bridge_2));
			
			bool n1 = t1 != null && (!bridge2 && (t1.Type == TileType.Wooden_Bridge_1 || t1.Type == TileType.Stone_Bridge_1)
				|| bridge2 && (t1.Type == TileType.Wooden_Bridge_2 || t1.Type == TileType.Stone_Bridge_2));
			
			if(!n0 && !n1) {
				prefix += "0";
			} else if(!n0 && n1) {
				prefix += bridge2 ? "2" : "1";
			} else if(n0 && !n1) {
				prefix += bridge2 ? "1" : "2";
			} else if(n0 && n1) {
				prefix += "3";
			}
			
			tileMap.SetTile(isoCoords, tiles[prefix]);
			tileTransitionMap.SetTile(isoCoords, null);
			if(tile.Type == TileType.Wooden_Bridge_2 || tile.Type == TileType.Stone_Bridge_2) {
				// A 180-degree turn about Y mirrors the sprite horizontally for the second
				// orientation.
				tileMap.SetTransformMatrix(isoCoords, Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, 180, 0), Vector3.one));
			} else {
				tileMap.SetTransformMatrix(isoCoords, Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one));
			}
		
			return;
		}
		
		// For example a Sand tile with variation 3 looks up "Sand_3".
		String name = String.Format("{0}_{1}", tile.Type, tile.variation);
		
		TileBase tileBase;
		if(tiles.TryGetValue(name, out tileBase)) {
			// Random.Range(0, 2) returns 0 or 1, so non-water tiles are mirrored about half the
			// time; water is never mirrored.
			Quaternion rotation = tile.IsWater() || UnityEngine.Random.Range(0, 2) == 1
				? Quaternion.identity : Quaternion.Euler(0, 180, 0);
			tileMap.SetTile(isoCoords, tileBase);
			tileMap.SetTransformMatrix(isoCoords, Matrix4x4.TRS(Vector3.zero, rotation, Vector3.one));
		} else {
			Debug.LogWarning(name + " is an invalid tile.");
			tileMap.SetTile(isoCoords, null);
		}

		// Finds the highest type among the cardinal neighbours, skipping missing, empty and bridge
		// tiles. An overlay is drawn only when that type is above this tile's, so higher enum
		// values always overlap lower ones.
		TileType maxTransitionTT = TileType.Empty;
		for(int i = 0; i < 4; i++) {
			if(ns[i] == null || ns[i].Type == TileType.Empty || ns[i].Type >= TileType.Wooden_Bridge_1)
				continue;
			if(ns[i].Type > maxTransitionTT)
				maxTransitionTT = ns[i].Type;
		}

		if(maxTransitionTT != tile.Type && maxTransitionTT > tile.Type) {
			name = maxTransitionTT.ToString();
		
			// Lists, in ascending order, the cardinal neighbours that have exactly the overlaying
			// type.
			String dirs = "";
			//0-3 = NESW.
			if(ns[0] != null && ns[0].Type == maxTransitionTT) {
				dirs += "0";
			}
			if(ns[1] != null && ns[1].Type == maxTransitionTT) {
				dirs += "1";
			}
			if(ns[2] != null && ns[2].Type == maxTransitionTT) {
				dirs += "2";
			}
			if(ns[3] != null && ns[3].Type == maxTransitionTT) {
				dirs += "3";
			}
			
			int offset = 0;
			// Water-to-water and shore-to-water transitions use a second sprite set 15 indexes
			// higher. Example: on a Sand tile whose E and S neighbours hold the highest type,
			// DeepWater, and DeepWater is above Sand, dirs is "12" and the name is "DeepWater_24"
			// instead of "DeepWater_9".
			if(tile.Type >= TileType.Shallows && tile.Type < TileType.DeepWater || tile.Type == TileType.Marshland || tile.Type == TileType.Shallows || tile.Type == TileType.Sand || tile.Type == TileType.SandyGrass) {
				if(maxTransitionTT >= TileType.Shallows && maxTransitionTT <= TileType.DeepWater || maxTransitionTT == TileType.Shallows) {
					offset = 15;
				}
			}
			
			// The 15 branches cover every non-empty subset of the four sides, mapped to suffixes 4
			// to 18. Since this tile is not Empty, the overlaying type came from at least one
			// neighbour, so dirs is never empty here.
			if(dirs == "0") {
				name += "_" + (4 + offset);
			} else if(dirs == "1") {
				name += "_" + (5 + offset);
			} else if(dirs == "2") {
				name += "_" + (6 + offset);
			} else if(dirs == "3") {
				name += "_" + (7 + offset);
			} else if(dirs == "01") {
				name += "_" + (8 + offset);
			} else if(dirs == "12") {
				name += "_" + (9 + offset);
			} else if(dirs == "23") {
				name += "_" + (10 + offset);
			} else if(dirs == "03") {
				name += "_" + (11 + offset);
			} else if(dirs == "02") {
				name += "_" + (12 + offset);
			} else if(dirs == "13") {
				name += "_" + (13 + offset);
			} else if(dirs == "123") {
				name += "_" + (14 + offset);
			} else if(dirs == "023") {
				name += "_" + (15 + offset);
			} else if(dirs == "013") {
				name += "_" + (16 + offset);
			} else if(dirs == "012") {
				name += "_" + (17 + offset);
			} else if(dirs == "0123") {
				name += "_" + (18 + offset);
			}
			
			
			if(tiles.TryGetValue(name, out tileBase)) {
				tileTransitionMap.SetTile(isoCoords, tileBase);
			} else {
				Debug.LogWarning(name + " is an invalid tile transition.");
				tileTransitionMap.SetTile(isoCoords, null);
			}
		} else {
			tileTransitionMap.SetTile(isoCoords, null);
		}
		
		// Runs last, after both terrain layers are set.
		UpdateFog(tile, ns);
	}
	
	/// <summary>
	/// Picks a fog edge from the masked or missing neighbours. Masked tiles get no fog overlay.
	/// Edges on the four sides take priority; diagonal corners are considered only when no side is
	/// masked.
	/// </summary>
	private void UpdateFog(Tile tile, Tile[] ns) {
		FogManager fm = World.me.fogManager;

		if(fm.IsMasked(tile.X, tile.Y)) {
			fogMap.SetTile(tile.IsometricCoordinates(), null);
			return;
		}

		//N, E, S, W & NE, SE, SW, NW respectively. (if missing or masked, then put in)
		string dirs = "";
		for(int i = 0; i < 4; i++) {
			if(ns[i] == null || fm.IsMasked(ns[i].X, ns[i].Y)) {
				dirs += i;
			}
		}
		
		if(dirs == "") {
			for(int i = 4; i < 8; i++) {
				if(ns[i] == null || fm.IsMasked(ns[i].X, ns[i].Y)) {
					dirs += i;
				}
			}
		}

		if(dirs == "") {
			fogMap.SetTile(tile.IsometricCoordinates(), null);
			return;
		}
		
		int name = -1;
		
		//gen tiles
		if(dirs == "0") {
			name = 0;
		} else if(dirs == "1") {
			name = 1;
		} else if(dirs == "2") {
			name = 2;
		} else if(dirs == "3") {
			name = 3;
		} else if(dirs == "01") {
			name = 4;
		} else if(dirs == "12") {
			name = 5;
		} else if(dirs == "23") {
			name = 6;
		} else if(dirs == "03") {
			name = 7;
		} else if(dirs == "02") {
			name = 8;
		} else if(dirs == "13") {
			name = 9;
		} else if(dirs == "123") {
			name = 10;
		} else if(dirs == "023") {
			name = 11;
		} else if(dirs == "013") {
			name = 12;
		} else if(dirs == "012") {
			name = 13;
		} else if(dirs == "0123") {
			name = 14;
		}
		
		//fog border tiles
		else if(dirs == "4") {
			name = 15;
		} else if(dirs == "5") {
			name = 16;
		} else if(dirs == "6") {
			name = 17;
		} else if(dirs == "7") {
			name = 18;
		} else if(dirs == "45") {
			name = 19;
		} else if(dirs == "56") {
			name = 20;
		} else if(dirs == "67") {
			name = 21;
		} else if(dirs == "47") {
			name = 22;
		} else if(dirs == "46") {
			name = 23;
		} else if(dirs == "57") {
			name = 24;
		} else if(dirs == "456") {
			name = 25;
		} else if(dirs == "567") {
			name = 26;
		} else if(dirs == "467") {
			name = 27;
		} else if(dirs == "457") {
			name = 28;
		} else if(dirs == "4567") {
			name = 29;
		}

		// Every non-empty side or diagonal combination has a mapping, so this check mainly catches
		// a fogTiles array shorter than 30.
		if(name < 0 || name >= fogTiles.Length) {
			Debug.LogWarning(String.Format("Fog tile ({0}) is an invalid fog tile.", name));
			fogMap.SetTile(tile.IsometricCoordinates(), null);
			return;
		}
		
		fogMap.SetTile(tile.IsometricCoordinates(), fogTiles[name]);
	}
	
	private void OnTileOwnershipChanged(Tile tile) {
		// An ownerId of 255 is handled as no owner: the border renderer is removed.
		if(tile.ownerId == 255) {
			SpriteRenderer sr;
			if(borderGameobjects.TryGetValue(tile, out sr)) {
				GameObject.Destroy(sr.gameObject);
				borderGameobjects.Remove(tile);
			}
		} else {
			if(!borderGameobjects.ContainsKey(tile)) {
				// The border renderer sits at the tile's world position, drawn at order 4 in the
				// Background sorting layer.
				GameObject go = new GameObject("border");
				go.transform.SetParent(transform);
				go.transform.position = new Vector3(tile.PosX, tile.PosY);
				
				SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
				sr.sortingOrder = 4;
				sr.sortingLayerName = "Background";
				
				borderGameobjects.Add(tile, sr);
			}
			UpdateBorderTile(tile, tile.GetNeighbours(false, false), false);
		}
	}
	
	/// <summary>
	/// Chooses a border sprite from the neighbour indexes whose owner differs and which are not
	/// permanently unwalkable. A call with updatingOutsideBorder false also refreshes each
	/// neighbour with it set to true, so recursion stops after one level. Neighbours are refreshed
	/// inside the loop, before this tile's own sprite is chosen.
	/// </summary>
	private void UpdateBorderTile(Tile tile, Tile[] ns, bool updatingOutsideBorder) {
		
		// An unowned tile that still has a renderer loses it and stops. Without a renderer it
		// falls through, and nothing is drawn for it.
		if(tile.ownerId == 255) {
			SpriteRenderer sr2;
			if(borderGameobjects.TryGetValue(tile, out sr2)) {
				GameObject.Destroy(sr2.gameObject);
				borderGameobjects.Remove(tile);
				return;
			}
		}
		
		string dirs = "";
		for(int i = 0; i < ns.Length; i++) {
			if(ns[i] != null) {
				if(ns[i].ownerId != tile.ownerId && !ns[i].PermanentlyUnwalkable) {
					dirs += i;
				}

				if(!updatingOutsideBorder) {
					UpdateBorderTile(ns[i], ns[i].GetNeighbours(false, false), true);
				}
			}
		}

		// The 14 edge shapes map to sprites 0 to 13. "0123" (no neighbour shares the owner) and ""
		// (all share it) both give -2, which removes the renderer silently; any other string stays
		// -1 and is logged.
		int name = -1;
		
		//gen tiles
		if(dirs == "0") {
			name = 0;
		}
		if(dirs == "1") {
			name = 1;
		}
		if(dirs == "2") {
			name = 2;
		}
		if(dirs == "3") {
			name = 3;
		}
		if(dirs == "01") {
			name = 4;
		}
		if(dirs == "12") {
			name = 5;
		}
		if(dirs == "23") {
			name = 6;
		}
		if(dirs == "03") {
			name = 7;
		}
		if(dirs == "012") {
			name = 8;
		}
		if(dirs == "123") {
			name = 9;
		}
		if(dirs == "023") {
			name = 10;
		}
		if(dirs == "013") {
			name = 11;
		}
		if(dirs == "02") {
			name = 12;
		}
		if(dirs == "13") {
			name = 13;
		}
		if(dirs == "0123" || dirs == "") {
			name = -2;
		}

		if(name == -2 || name == -1) {
			SpriteRenderer sr;
			if(borderGameobjects.TryGetValue(tile, out sr)) {
				GameObject.Destroy(sr.gameObject);
				borderGameobjects.Remove(tile);
			}
			
			if(name == -1) {
				Debug.LogWarning(String.Format("Invalid border tile{0} (dir={1})", tile, dirs));
				return;
			}
		} else {
			// A tile with no renderer, such as an unowned neighbour reached by recursion, gets no
			// sprite.
			SpriteRenderer sr;
			if(borderGameobjects.TryGetValue(tile, out sr)) {
				sr.sprite = borderSprites[name];
				
				// Uses the owner faction's team-colour material, then applies fog state: 0 hides
				// the border, 1 darkens it, and any other state leaves it unchanged.
				sr.material = GameObjectController._teamColors[Faction.AllFactions[tile.ownerId].color];
				ushort tileState = World.me.fogManager.GetState(tile.X, tile.Y);
				if(tileState == 0) {
					sr.enabled = false;
				} else if(tileState == 1) {
					Misc.DarkenMaterial(sr.material, true);
				}
			}
		}
	}
	
	private void OnTileworkCreated(Tilework tw) {
		// Outside edit mode, signposts belonging to another faction are never drawn.
		if(tw.classification == BuildingClass.Signpost && !World.isEditMode && tw.Faction != Faction.LocalFaction) {
			return;
		}
		
		
		if(!tw.complete) {
			if(tw.Faction.SharesVisionWith(Faction.LocalFaction)) {
				// Unfinished tilework is shown as the plain site tile, but only to factions
				// sharing vision with the local one.
				constructionSiteMap.SetTile(tw.tile.IsometricCoordinates(), constructionTiles[10]);

				// Orchards also cover neighbours 0, 1 and 5, which are expected to be non-null.
				if(tw.classification == BuildingClass.Orchard) {
					Tile[] ts = tw.tile.GetNeighbours();
					
					constructionSiteMap.SetTile(ts[0].IsometricCoordinates(), constructionTiles[10]);
					constructionSiteMap.SetTile(ts[1].IsometricCoordinates(), constructionTiles[10]);
					constructionSiteMap.SetTile(ts[5].IsometricCoordinates(), constructionTiles[10]);
				}
			}
			
			// Completion is handled later through the callback; OnTileworkComplete removes itself
			// after running.
			tw.cbOnComplete += OnTileworkComplete;
		} else {
			OnTileworkComplete(tw);
		}
		
		tw.cbOnDestroy += OnTileworkDestroy;
	}
	
	/// <summary>
	/// Handles three cases: animated tilework loses its GameObject; completed tilemap tilework is
	/// cleared from all three layers and its neighbours are redrawn, since their connections
	/// change; unfinished tilework loses its site tiles and its completion handler.
	/// </summary>
	private void OnTileworkDestroy(Tilework tw) {
		SpriteRenderer sr;
		if(tileworkGameobjects.TryGetValue(tw, out sr)) {
			Destroy(sr.gameObject);
			tileworkGameobjects.Remove(tw);
		} else if(tw.complete) {
			
			Vector3Int isoCoords = tw.tile.IsometricCoordinates();
			tileworkMap.SetTile(isoCoords, null);
			tilework3Dpt1.SetTile(isoCoords, null);
			tilework3Dpt2.SetTile(isoCoords, null);

			Tile[] ns = tw.tile.GetNeighbours();
			for(int i = 0; i < ns.Length; i++) {
				if(ns[i] != null && ns[i].tilework != null && ns[i].tilework.complete) {
					UpdateTilework(ns[i].tilework, ns[i]);
				}
			}
		} else {
			constructionSiteMap.SetTile(tw.tile.IsometricCoordinates(), null);

			if(tw.classification == BuildingClass.Orchard) {
				Tile[] ts = tw.tile.GetNeighbours();
				
				constructionSiteMap.SetTile(ts[0].IsometricCoordinates(), null);
				constructionSiteMap.SetTile(ts[1].IsometricCoordinates(), null);
				constructionSiteMap.SetTile(ts[5].IsometricCoordinates(), null);
			}
			
			tw.cbOnComplete -= OnTileworkComplete;
		}
		
		tw.cbOnDestroy -= OnTileworkDestroy;
	}
	
	/// <summary>
	/// Removes the site tile and unsubscribes, so completion is handled once, and replaces any
	/// earlier animated object for this tilework.
	/// </summary>
	private void OnTileworkComplete(Tilework tw) {
		constructionSiteMap.SetTile(tw.tile.IsometricCoordinates(), null);
		
		tw.cbOnComplete -= OnTileworkComplete;
		
		SpriteRenderer sr;
		if(tileworkGameobjects.TryGetValue(tw, out sr)) {
			Destroy(sr.gameObject);
			tileworkGameobjects.Remove(tw);
		}
		
		TileworkPrototype p;
		SpriteAnimator.Animation[] animation;
		// Tilework whose prototype sprite has an animation becomes a GameObject with a
		// SpriteAnimator and never reaches UpdateTilework; UpdateTilework also skips animated
		// names itself.
		if(Prototypes.tileworkPrototypes.TryGetValue(tw.Type, out p) && AnimationStore.tryGetAnimation(p.sprite, out animation)) {
			GameObject go3 = new GameObject(tw.Type);
			SpriteRenderer sr2 = go3.AddComponent<SpriteRenderer>();
			
			go3.transform.position = new Vector3(tw.tile.PosX, tw.tile.PosY);
			go3.transform.SetParent(transform);
			
			sr2.sortingLayerName = "Detail";
			sr2.spriteSortPoint = SpriteSortPoint.Pivot;
			
			SpriteAnimator animator = go3.AddComponent<SpriteAnimator>();
			animator.animations = animation;
			animator.Play("default");
			
			// Fog state is applied when the object is created; the reveal and hide handlers later
			// only recolour or redraw it.
			if(World.me.fogManager.IsMasked(tw.tile.X, tw.tile.Y)) {
				sr2.enabled = false;
			} else if(World.me.fogManager.IsPartiallyRevealed(tw.tile.X, tw.tile.Y)) {
				sr2.color = Color.gray;
			}
			
			// The indexer overwrites any earlier entry for this tilework.
			tileworkGameobjects[tw] = sr2;
			return;
		}
		
		if(tw.Type == "Spike_Pit") {
			// Spike pits redraw when triggered, with revealTrap set so even traps hidden from the
			// local faction become visible.
			tw.cbOnTrapTrigger += OnTrapTrigger;
		}
		UpdateTilework(tw, tw.tile);
			
		Tile[] ns = tw.tile.GetNeighbours();
		
		// Clears the extra orchard site tiles set in OnTileworkCreated.
		if(tw.classification == BuildingClass.Orchard) {
			constructionSiteMap.SetTile(ns[0].IsometricCoordinates(), null);
			constructionSiteMap.SetTile(ns[1].IsometricCoordinates(), null);
			constructionSiteMap.SetTile(ns[5].IsometricCoordinates(), null);
		}
		
		// Completed neighbours are redrawn so roads and fields can join up with this tilework.
		for(int i = 0; i < ns.Length; i++) {
			if(ns[i] != null && ns[i].tilework != null && ns[i].tilework.complete) {
				UpdateTilework(ns[i].tilework, ns[i]);
			}
		}
		
		if(World.me.fogManager.IsPartiallyRevealed(tw.tile.X, tw.tile.Y)) {
			Vector3Int offsetTile = new Vector3Int(tw.tile.X, tw.tile.Y, 0);
			tileworkMap.SetColor(offsetTile, Color.gray);
			tilework3Dpt1.SetColor(offsetTile, Color.gray);
			tilework3Dpt2.SetColor(offsetTile, Color.gray);
		}
	}
	
	private void OnTrapTrigger(Tilework tw) {
		// revealTrap skips only the rule that hides another faction's traps; masked tiles still
		// return early.
		UpdateTilework(tw, tw.tile, true);
	}
	
	/// <summary>
	/// Returns without drawing for another faction's signposts outside edit mode, for a signpost
	/// drawn at a tile other than its own, for traps of factions not sharing vision unless
	/// revealTrap is set or edit mode is on, and for masked tiles.
	/// </summary>
	private void UpdateTilework(Tilework tw, Tile t, bool revealTrap = false) {
		if(tw.classification == BuildingClass.Signpost && (!World.isEditMode && tw.Faction != Faction.LocalFaction || tw.tile != t)
			|| !revealTrap && (!World.isEditMode && tw.classification == BuildingClass.Trap && !tw.Faction.SharesVisionWith(Faction.LocalFaction))
			|| World.me.fogManager.IsMasked(t.X, t.Y)) {
			
			return;
		}
		
		string name;
		TileworkPrototype p;
		// The sprite name comes from the prototype when one exists, otherwise from the type string
		// itself.
		if(Prototypes.tileworkPrototypes.TryGetValue(tw.Type, out p)) {
			name = p.sprite;
		} else {
			name = tw.Type;
		}
		
		if(AnimationStore.animationExists(name))
		{
			return;
		}
		
		// Every type ending in "Orchard", and "Hop Field", share one "Orchard" sprite set.
		if(name.EndsWith("Orchard") || name == "Hop Field") {
			name = "Orchard";
		}
		
		String dirs = "";

		// Roads and the three field types pick a connected variant: "_" plus the ascending indexes
		// of connected cardinal neighbours.
		if(tw.classification == BuildingClass.Road || tw.Type == "Grain_Field" || tw.Type == "Flax_Field" || tw.Type == "Cabbage_Field") {
			name += "_";
			Tile[] ns = t.GetNeighbours(tw.classification == BuildingClass.Road);
			for(int i = 0; i < 4; i++) {
				if(IsTileworkConnectedTo(tw, ns[i])) {
					dirs += i;
				}
			}
			
			
			//Roads have additional corner pieces.
			if(tw.classification == BuildingClass.Road) {
				// Roads with no links or only N/S links use the "0" piece, and E/W-only links use
				// "1". Example: a road connected only to the south, "2", becomes "0"; one
				// connected east and west, "13", becomes "1".
				if(dirs == "02" || dirs == "" || dirs == "2") {
					dirs = "0";
				}
				if(dirs == "13" || dirs == "3") {
					dirs = "1";
				}
				
				// A diagonal counts only when it and both of its adjacent sides are connected:
				// diagonal 4 with sides 0 and 3, 5 with 0 and 1, 6 with 1 and 2, 7 with 2 and 3. A
				// road connected on every side and diagonal ends in "_0123_0123".
				String dirs2 = "_";
				if(IsTileworkConnectedTo(tw, ns[4]) && IsTileworkConnectedTo(tw, ns[0]) && IsTileworkConnectedTo(tw, ns[3])) {
					dirs2 += "0";
				}
				if(IsTileworkConnectedTo(tw, ns[5]) && IsTileworkConnectedTo(tw, ns[0]) && IsTileworkConnectedTo(tw, ns[1])) {
					dirs2 += "1";
				}
				if(IsTileworkConnectedTo(tw, ns[6]) && IsTileworkConnectedTo(tw, ns[1]) && IsTileworkConnectedTo(tw, ns[2])) {
					dirs2 += "2";
				}
				if(IsTileworkConnectedTo(tw, ns[7]) && IsTileworkConnectedTo(tw, ns[2]) && IsTileworkConnectedTo(tw, ns[3])) {
					dirs2 += "3";
				}

				if(dirs2 != "_") {
					dirs += dirs2;
				}
			}

			name += dirs;
			
			if(!tiles.ContainsKey(name)) {
				Debug.LogError(name + " is an invalid tilework sprite.");
				return;
			}
		}
		
		Vector3Int isoCoords = t.IsometricCoordinates();
		
		Quaternion rotation;
		// Only the fully surrounded road pattern and the types matched by Rotates are mirrored at
		// random.
		if(dirs == "0123_0123" || Rotates(tw.Type)) {
			rotation = UnityEngine.Random.Range(0, 2) == 1
				? Quaternion.Euler(0, 180, 0) : Quaternion.identity;
		} else {
			rotation = Quaternion.identity;
		}
		
		if(!tiles.ContainsKey(name)) {
			Debug.LogWarning(name + " is an invalid tilework sprite.");
			return;
		}
		
		// 3D items go on the first 3D layer; two-part items also put "<name> Front" on the second
		// layer. Each layer is unlocked and then tinted white if the tile is revealed, grey
		// otherwise.
		if(Is3D(tw)) {
			if(Has2Parts(tw.Type)) {
				tilework3Dpt1.SetTile(isoCoords, tiles[name]);
				tilework3Dpt1.RemoveTileFlags(isoCoords, TileFlags.LockColor);
				tilework3Dpt1.SetColor(isoCoords, World.me.fogManager.IsRevealed(t.X, t.Y) ? Color.white : Color.gray);
				tilework3Dpt1.SetTransformMatrix(isoCoords, Matrix4x4.TRS(Vector3.zero, rotation, Vector3.one));

				tilework3Dpt2.SetTile(isoCoords, tiles[name + " Front"]);
				tilework3Dpt2.RemoveTileFlags(isoCoords, TileFlags.LockColor);
				tilework3Dpt2.SetColor(isoCoords, World.me.fogManager.IsRevealed(t.X, t.Y) ? Color.white : Color.gray);
				tilework3Dpt2.SetTransformMatrix(isoCoords, Matrix4x4.TRS(Vector3.zero, rotation, Vector3.one));
			} else {
				tilework3Dpt1.SetTile(isoCoords, tiles[name]);
				tilework3Dpt1.RemoveTileFlags(isoCoords, TileFlags.LockColor);
				tilework3Dpt1.SetColor(isoCoords, World.me.fogManager.IsRevealed(t.X, t.Y) ? Color.white : Color.gray);
				tilework3Dpt1.SetTransformMatrix(isoCoords, Matrix4x4.TRS(Vector3.zero, rotation, Vector3.one));
			}
		} else {
			tileworkMap.SetTile(isoCoords, tiles[name]);
			tileworkMap.RemoveTileFlags(isoCoords, TileFlags.LockColor);
			tileworkMap.SetColor(isoCoords, World.me.fogManager.IsRevealed(t.X, t.Y) ? Color.white : Color.gray);
			tileworkMap.SetTransformMatrix(isoCoords, Matrix4x4.TRS(Vector3.zero, rotation, Vector3.one));
		}
	}
	
	/// <summary>
	/// Same-type tilework always connects, and any two roads connect. A road also connects to a
	/// building without an entrance, to a building's own tile when the road sits on that building's
	/// outsideTile, and to any bridge tile.
	/// </summary>
	private bool IsTileworkConnectedTo(Tilework tw, Tile n) {
		if(n == null) {
			return false;
		}

		if(n.tilework != null) {
			if(tw.Type == n.tilework.Type || tw.classification == BuildingClass.Road && n.tilework.classification == BuildingClass.Road) {
				return true;
			}
		}
		
		if(tw.classification == BuildingClass.Road) {
			if(n.building != null) {
				return !n.building.HasEnrance() || n.building != null && n.building.tile == n && tw.tile == n.building.outsideTile;
			}
			if(n.Type >= TileType.Wooden_Bridge_1)
				return true;
		}

		return false;
	}
	
	/// <summary>
	/// Signposts, graves, scarecrows and two-part items are drawn on the 3D layers instead of
	/// tileworkMap.
	/// </summary>
	private bool Is3D(Tilework tw) {
		return tw.classification == BuildingClass.Signpost || tw.Type.StartsWith("Grave") || Has2Parts(tw.Type) || tw.Type == "Scarecrow";
	}
	
	private bool Rotates(string type) {
		return type.Contains("Flower") || type == "Pitch_Cache";
	}
	
	private bool Has2Parts(string type) {
		return type.Contains("Flower") || type.Contains("Bush");
	}
	
	/// <summary>
	/// A completed building goes straight to OnBuildingComplete. For vision-sharing factions, site
	/// tiles cover the main tile and every collision tile until destruction, completion or any
	/// wares change. OnBuildingComplete is attached to both destroy and complete and unsubscribes
	/// itself, so it runs once, on whichever fires first.
	/// </summary>
	private void OnBuildingCreated(Building b) {
		if(b.complete) {
			OnBuildingComplete(b);
			return;
		}
		
		if(b.Faction.SharesVisionWith(Faction.LocalFaction)) {
			//Put down construction land tiles
			SetConstructionTile(b, b.tile);
			
			for (int i = 0; i < b.collision.Length; i++) {
				SetConstructionTile(b, b.collision[i]);
			}
			
			b.cbOnDestroy += DestroyConstructionTiles;
			b.cbOnComplete += DestroyConstructionTiles;
			b.cbOnWaresChange += DestroyConstructionTiles;
		}
		
		b.cbOnDestroy += OnBuildingComplete;
		b.cbOnComplete += OnBuildingComplete;
	}
	
	/// <summary>
	/// Chooses the site-tile edge from the neighbour indexes that are not planned for this
	/// building. The mapping is not in index order: "1" gives 3 and "3" gives 1. A combination with
	/// no mapping, such as "02" or "123", is logged and drawn as the plain tile 10.
	/// </summary>
	private void SetConstructionTile(Building b, Tile tile) {
		Tile[] ns = tile.GetNeighbours(false, false);
		
		string dirs = "";
		for(int i = 0; i < ns.Length; i++) {
			if(ns[i] != null && b.Faction.myPlans.GetPlansAt(ns[i].X, ns[i].Y) != b) {
				dirs += i;
			}
		}
		
		int variation = -1;
		if(dirs == "0") {
			variation = 0;
		}
		if(dirs == "1") {
			variation = 3;
		}
		if(dirs == "2") {
			variation = 2;
		}
		if(dirs == "3") {
			variation = 1;
		}
		if(dirs == "01") {
			variation = 6;
		}
		if(dirs == "12") {
			variation = 5;
		}
		if(dirs == "23") {
			variation = 7;
		}
		if(dirs == "03") {
			variation = 4;
		}
		if(dirs == "0123") {
			variation = 8;
		}
		if(dirs == "") {
			variation = 9;
		}
		
		if(variation != -1) {
			constructionSiteMap.SetTile(tile.IsometricCoordinates(), constructionTiles[variation]);
		} else {
			Debug.LogWarning("Invalid construction tile (dir=" + dirs + ")");
			constructionSiteMap.SetTile(tile.IsometricCoordinates(), constructionTiles[10]);
		}
	}
	
	/// <summary>
	/// Matches the wares-change callback's signature, so any wares change clears the site tiles.
	/// </summary>
	private void DestroyConstructionTiles(Building b, Ware w) {
		DestroyConstructionTiles(b);
	}
	
	private void DestroyConstructionTiles(Building b) {
		constructionSiteMap.SetTile(b.tile.IsometricCoordinates(), null);
		
		for (int i = 0; i < b.collision.Length; i++) {
			constructionSiteMap.SetTile(b.collision[i].IsometricCoordinates(), null);
		}
		
		// All three handlers are removed, so the clearing happens only once.
		b.cbOnDestroy -= DestroyConstructionTiles;
		b.cbOnComplete -= DestroyConstructionTiles;
		b.cbOnWaresChange -= DestroyConstructionTiles;
	}
	
	/// <summary>
	/// Redraws tilework next to the building so roads can pick up the connection rules in
	/// IsTileworkConnectedTo. For a building without an entrance, completed tilework on each of its
	/// border tiles is redrawn too. Also runs on destruction.
	/// </summary>
	private void OnBuildingComplete(Building b) {
		b.cbOnDestroy -= OnBuildingComplete;
		b.cbOnComplete -= OnBuildingComplete;
		
		// Null-conditional access: no tilework, or unfinished tilework, counts as false.
		if(b.outsideTile.tilework?.complete ?? false) {
			UpdateTilework(b.outsideTile.tilework, b.outsideTile);
		}
		
		if(!b.HasEnrance())
		for(int i = 0; i < b.border.Length; i++) {
			if(b.border[i].tilework?.complete ?? false) {
				UpdateTilework(b.border[i].tilework, b.border[i]);
			}
		}
	}
}
