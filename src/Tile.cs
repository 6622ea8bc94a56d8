/*
 * Holds the state of one map cell: grid coordinates, world position, terrain type, the building,
 * tilework, doodad and unit on it, appeal and ownership. Setting Type notifies the world,
 * revalidates doodads around the cell, may replant trees in edit mode, and destroys any building
 * or unit once the cell becomes unwalkable. MovementCost turns those occupants into a path weight
 * where 0 means impassable. The direction helpers map compass steps to X/Y offsets through
 * World.me.GetTile, and neighbour arrays can hold nulls, so callers check each entry.
 */
using System.Collections.Generic;
using UnityEngine;

public class Tile
{
	public int X;
	public int Y;

	public float PosX;
	public float PosY;

	private TileType _type;
	public byte variation;

	public List<Tile> edges;
	public RoadNetwork roadNetwork;
	public Building building;
	public Tilework tilework;
	public Doodad doodad;
	public Unit unit;

	public short appeal;
	public byte ownerId = 255;
	public int ownerScore;

	#region Navmesh datas
	public Valritec.Navmesh.Cell cell;

	public bool reservedWork;
	#endregion

	public Tile(TileType type, int x, int y, float posX, float posY) {
		_type = type;
		X = x;
		Y = y;
		PosX = posX;
		PosY = posY;
	}

	//----------------------------------------
	// Isometric Coordinate
	public Vector3Int IsometricCoordinates() {
		return new Vector3Int(X, Y, 0);
	}

	public override string ToString() {
		return string.Format("[{0}, {1}]", X, Y);
	}

	//----------------------------------------
	// tiletype
	public TileType Type {
		get {
			return _type;
		}
		set {
			// Assigning the current type again does nothing and raises no event.
			if (value != _type) {
				TileType oldType = _type;
				_type = value;
				World.me.TriggerTileTypeChanged(this);
				if (doodad != null) {
					// ValidateDoodad may destroy this tile's doodad, which is why doodad is tested
					// again before the tree check.
					ValidateDoodad();

					Tile[] nei = GetNeighbours(true);
					for (int i = 0; i < nei.Length; i++) {
						if (nei[i]?.doodad != null) {
							nei[i].ValidateDoodad();
						}
					}
					if (doodad != null && World.isEditMode && doodad.Type == "Tree") {
						bool replant;
						// Trees are replanted when either the old type or the new type is one of
						// these four. For example, Marshland to grass replants and grass to
						// PineNeedles replants, while a swap between two other types does not. The
						// growth stage is kept, and GetTreeVariation reads the new type because
						// _type is already set.
						switch (oldType) {
						case TileType.SnowyDirt:
						case TileType.Marshland:
						case TileType.PineNeedles:
						case TileType.SandyGrass:
							replant = true;
							break;
						default:
							switch (_type) {
							case TileType.SnowyDirt:
							case TileType.Marshland:
							case TileType.PineNeedles:
							case TileType.SandyGrass:
								replant = true;
								break;
							default:
								replant = false;
								break;
							}
							break;
						}
						if (replant) {
							byte stage = doodad.stage;
							doodad.Destroy();
							World.me.CreateDoodad("Tree", this, GetTreeVariation(), stage);
						}
					}
				}
				if (PermanentlyUnwalkable) {
					building?.Destroy();
					unit?.Destroy();
				}
			}
		}
	}

	// Test if a doodad is (still) compatible with the tile where it is placed. If not, destroy it.
	private void ValidateDoodad() {
		// The doodad is detached from its tile and collision tiles so the placement test sees
		// those tiles empty. It is then either destroyed or linked back to exactly the same tiles.
		Doodad doo = doodad;
		doo.tile.doodad = null;
		if (doo.collision != null) {
			for (int i = 0; i < doo.collision.Length; i++) {
				doo.collision[i].doodad = null;
			}
		}
		if (!Doodad.IsPlacementValid(doo.Type, doo.tile)) {
			doo.Destroy();
			return;
		}
		doo.tile.doodad = doo;
		if (doo.collision != null) {
			for (int i = 0; i < doo.collision.Length; i++) {
				doo.collision[i].doodad = doo;
			}
		}
	}

	/// <summary>
	/// The first matching case wins. Unwalkable terrain or a blocking doodad gives 0. A building
	/// tile gives 1 if its collision is walkable or it is a completed building's main tile,
	/// otherwise 0, and unit costs are never added there. A fighting or working unit costs 20, a
	/// protesting one 5, one waiting for a path 1, one still moving into a tile it has not claimed
	/// 5, and an idle one 2.
	/// </summary>
	public int MovementCost {
		get {
			if (PermanentlyUnwalkable) {
				return 0;
			}
			if (doodad != null && !doodad.IsWalkable()) {
				return 0;
			}
			if (building != null) {
				if (building.IsCollisionWalkable(this)) {
					return 1;
				} else {
					if (building.complete && building.tile == this) {
						return 1;
					} else {
						return 0;
					}
				}
			}
			if (unit != null) {
				if (unit.State == State.Fighting || unit.State == State.Working) {
					return 20;
				}
				else if (unit.State == State.Protesting) {
					return 5;
				}
				else if (unit.isWaitingForPath) {
					return 1;
				}
				if (unit.tile != unit.nextTile && unit.nextTile.unit != unit ) {
					return 5;
				}
				if (unit.State == State.Idle) {
					return 2;
				}
			}
			return 1;
		}
	}

	public int PathfinderMovementCost(Faction faction) {
		// Destructible gates are not a path in improvement mode
		if (faction != null && building != null && building.classification == BuildingClass.Gate && !building.Faction.IsAllyOf(faction) && building.customValue == 0) {
			return 0;
		}
		return MovementCost;
	}

	public bool PermanentlyUnwalkable {
		get {
			// This depends on the doodad and on neighbouring water, not only on the terrain type.
			return _type == TileType.Empty || _type == TileType.Lava || (doodad != null && (doodad.IsMountain() || doodad.Type == "PathBlocker")) || IsWater() || IsWaterEdge();
		}
	}

	// Tests if the tile can have a field/orchard/vineyard/... on it (the tile is fertile and at most one direct neighbour is not)
	public bool IsFertileSoil {
		get {
			if (!_isFertile) {
				return false;
			}
			// Only the four side neighbours are checked, and missing ones are ignored. For
			// example, a fertile tile with one sand side neighbour passes, but with two it fails.
			Tile[] nei = GetNeighbours(false);
			int invalidCount = 0;
			for (int i = 0; i < nei.Length; i++) {
				if (nei[i] != null && !nei[i]._isFertile) {
					invalidCount++;
					if (invalidCount > 1) {
						return false;
					}
				}
			}
			return true;
		}
	}

	// A tile "is fertile" unless it is cracked dirt, sand or snow
	private bool _isFertile {
		get {
			return _type != TileType.CrackedDirt && _type != TileType.Sand && _type != TileType.Snow;
		}
	}

	//--------------------------------------------
	// Water
	public bool IsWater() {
		// Relies on every water type lying between ShallowWater and DeepWater in the TileType enum
		// order.
		return _type >= TileType.ShallowWater && _type <= TileType.DeepWater;
	}

	public bool IsWaterEdge() {
		Tile[] nei = GetNeighbours(false);
		// Two adjacent sides must both be water, as in NE+SE or NW+NE. Water on opposite sides
		// such as NE and SW alone does not count.
		if (nei[0]?.IsWater() == true && nei[1]?.IsWater() == true)
			return true;
		if (nei[1]?.IsWater() == true && nei[2]?.IsWater() == true)
			return true;
		if (nei[2]?.IsWater() == true && nei[3]?.IsWater() == true)
			return true;
		if (nei[3]?.IsWater() == true && nei[0]?.IsWater() == true)
			return true;
		return false;
	}

	public bool IsRoad() {
		// Relies on every road tile type (the bridges) coming at or after Wooden_Bridge_1 in TileType.
		return Type >= TileType.Wooden_Bridge_1 || (tilework != null && tilework.complete && tilework.classification == BuildingClass.Road);
	}

	//--------------------------------------------

	public short MoveDistanceTo(Tile t) {
		// Side steps (odd direction) cost 2000 and diagonal steps cost 2828, about 2000·√2. A tile
		// that is not adjacent gives -1, and -1 % 2 is -1 in C#, so it falls through to 9999.
		int d = direction(t) % 2;
		if (d == 1) {
			return 2000;
		}
		if (d == 0) {
			return 2828;
		}
		return 9999;
	}

	public bool RequiresUnitRegistration() {
		return (building == null || building.IsCollisionWalkable(this) || building.classification == BuildingClass.Gate);
	}

	/// <summary>
	/// Returns 0–7 clockwise from North at (+1,-1): 1 NorthEast (+1,0), 2 East (+1,+1), 3 SouthEast
	/// (0,+1), and so on to 7 NorthWest (0,-1). It returns -1 for any tile that is not adjacent.
	/// DirectionTo casts this index directly, so the Direction enum must use that order.
	/// </summary>
	private int direction(Tile t) {
		int tileX = t.X - X;
		int tileY = t.Y - Y;
		if (tileX == 1 && tileY == -1) {
			return 0;
		}
		if (tileX == 1 && tileY == 0) {
			return 1;
		}
		if (tileX == 1 && tileY == 1) {
			return 2;
		}
		if (tileX == 0 && tileY == 1) {
			return 3;
		}
		if (tileX == -1 && tileY == 1) {
			return 4;
		}
		if (tileX == -1 && tileY == 0) {
			return 5;
		}
		if (tileX == -1 && tileY == -1) {
			return 6;
		}
		if (tileX == 0 && tileY == -1) {
			return 7;
		}
		return -1;
	}

	public bool IsAdjacentTo(Tile t, bool diag = false) {
		int d = direction(t) % 2;
		// Side neighbours always count. Diagonals count only when diag is set, and -1 never
		// matches.
		return d == 1 || (diag && d == 0);
	}

	/// <summary>
	/// Indices 0–3 are the sides (NE, SE, SW, NW) and 4–7 the diagonals (N, E, S, W). IsWaterEdge
	/// and the orchard code depend on these positions. spacedOut moves every lookup one tile
	/// farther out.
	/// </summary>
	public Tile[] GetNeighbours(bool diagonal = true, bool spacedOut = false) {
		int offSet = spacedOut ? 1 : 0;
		if (!diagonal) {
			return new Tile[] {
					NorthEast(offSet),
					SouthEast(offSet),
					SouthWest(offSet),
					NorthWest(offSet),
			};
		}
		return new Tile[] {
				NorthEast(offSet),
				SouthEast(offSet),
				SouthWest(offSet),
				NorthWest(offSet),
				North(offSet),
				East(offSet),
				South(offSet),
				West(offSet),
		};
	}

	/// <summary>
	/// Twelve entries: the eight adjacent tiles, then the four tiles two steps away along the
	/// sides.
	/// </summary>
	public Tile[] GetSuperNeighbours() {
		return new Tile[]{
				NorthEast(),
				SouthEast(),
				SouthWest(),
				NorthWest(),
				North(),
				East(),
				South(),
				West(),
				NorthEast(1),
				SouthEast(1),
				SouthWest(1),
				NorthWest(1)
		};
	}

	/// <summary>
	/// Twenty entries: the twelve super neighbours, then the two tiles beside each two-step side
	/// tile. These come out null when that two-step tile is missing.
	/// </summary>
	public Tile[] GetMegaNeighbours() {
		return new Tile[]{
				NorthEast(),
				SouthEast(),
				SouthWest(),
				NorthWest(),
				North(),
				East(),
				South(),
				West(),
				NorthEast(1),
				SouthEast(1),
				SouthWest(1),
				NorthWest(1),
				NorthEast(1)?.NorthWest(),
				NorthEast(1)?.SouthEast(),
				SouthEast(1)?.NorthEast(),
				SouthEast(1)?.SouthWest(),
				SouthWest(1)?.SouthEast(),
				SouthWest(1)?.NorthWest(),
				NorthWest(1)?.NorthEast(),
				NorthWest(1)?.SouthWest()
		};
	}

	public Tile NorthEast(int offset = 0) {
		return World.me.GetTile(X + 1 + offset, Y);
	}

	public Tile SouthEast(int offset = 0) {
		return World.me.GetTile(X, Y + 1 + offset);
	}

	public Tile SouthWest(int offset = 0) {
		return World.me.GetTile(X - 1 - offset, Y);
	}

	public Tile NorthWest(int offset = 0) {
		return World.me.GetTile(X, Y - 1 - offset);
	}

	public Tile North(int offset = 0) {
		return World.me.GetTile(X + 1 + offset, Y - 1 - offset);
	}

	public Tile East(int offset = 0) {
		return World.me.GetTile(X + 1 + offset, Y + 1 + offset);
	}

	public Tile South(int offset = 0) {
		return World.me.GetTile(X - 1 - offset, Y + 1 + offset);
	}

	public Tile West(int offset = 0) {
		return World.me.GetTile(X - 1 - offset, Y - 1 - offset);
	}

	public Direction DirectionTo(Tile n) {
		int d = direction(n);
		if (d >= 0) {
			return (Direction)d;
		}
		// Fallback for tiles that are not adjacent, using the angle of (dy, dx) in degrees. For
		// example, (+3,0) gives 0° and NE, and (0,+3) gives 90° and SE, matching the adjacent
		// offsets.
		float angle = Mathf.Atan2(n.Y - Y, n.X - X) * 180 / Mathf.PI;
		Direction ret;
		if (angle <= 157.5f && angle > 112.5f) {
			ret = Direction.S;
		}
		else if (angle <= 112.5f && angle > 77.5f) {
			ret = Direction.SE;
		}
		else if (angle <= 77.5f && angle > 22.5f) {
			ret = Direction.E;
		}
		else if (angle <= 22.5f && angle > -22.5f) {
			ret = Direction.NE;
		}
		else if (angle <= -22.5f && angle > -77.5f) {
			ret = Direction.N;
		}
		else if (angle <= -77.5f && angle > -112.5f) {
			ret = Direction.NW;
		}
		else if (angle <= -112.5f && angle > -157.5f) {
			ret = Direction.W;
		}
		else {
			ret = Direction.SW;
		}
		return ret;
	}

	public Tile InDirection(Direction f) {
		switch (f) {
		case Direction.N: return North();
		case Direction.NE: return NorthEast();
		case Direction.E: return East();
		case Direction.SE: return SouthEast();
		case Direction.S: return South();
		case Direction.SW: return SouthWest();
		case Direction.W: return West();
		default: return NorthWest();
		}
	}

	public int DistanceTo(Tile t) {
		int x = t.X - X;
		int y = t.Y - Y;
		// Squared distance with no root: an offset of (3,4) gives 25. It is only fit for
		// comparisons.
		return x * x + y * y;
	}

	/// <summary>
	/// Random.Range on ints excludes its upper bound. For example, PineNeedles returns 7 with
	/// chance 1 in 9, otherwise 4–6, and SandyGrass returns 16 with chance 1 in 6, otherwise 14–15.
	/// </summary>
	public byte GetTreeVariation() {
		switch (_type) {
		case TileType.PineNeedles:
			if (Random.Range(0, 9) == 0) {
				return 7;
			}
			return (byte)Random.Range(4, 7);
		case TileType.Marshland:
			return (byte)Random.Range(8, 10);
		case TileType.SnowyDirt:
			if (Random.Range(0, 9) == 0) {
				return 13;
			}
			return (byte)Random.Range(10, 13);
		case TileType.SandyGrass:
			if (Random.Range(0, 6) == 0) {
				return 16;
			}
			return (byte)Random.Range(14, 16);
		default:
			if (Random.Range(0, 9) == 0) {
				return 3;
			}
			return (byte)Random.Range(0, 3);
		}
	}

	// CALLBACKS
	public event System.Action<Unit, Tile> cbOnUnitEnter;

	public void TriggerUnitEnter(Unit u, Tile lastTile) {
		cbOnUnitEnter?.Invoke(u, lastTile);
	}
}
