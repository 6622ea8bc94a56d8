/*
 * Keeps one ground marker per faction. The constructor destroys the faction's previous signpost,
 * claims the centre tile and the non-null tiles of a radius-4 circle as its tilework, and
 * subscribes to world saving. Destroy clears the tiles recorded at build time, then Remove leads
 * to Unmake, which recomputes the circle, clears it, unsubscribes from saving and fires the
 * destroy callback. SpawnUnits places units on given tiles in one of three modes.
 */
using System.Collections.Generic;
using UnityEngine;

public class Signpost : Tilework
{
	private List<Tile> collision;

	public Signpost(Faction faction, Tile tile) : base(BuildingClass.Signpost, "Signpost", 1) {
		Faction = faction;
		// The old signpost is destroyed before any tile is claimed, so its cleanup cannot null
		// tiles that this one is about to take.
		faction.signpost?.Destroy();
		faction.signpost = this;
		this.tile = tile;
		complete = true;
		collision = new List<Tile>();

		tile.tilework = this;
		Tile[] circle = GetCollision(tile);
		for (int i = 0; i < circle.Length; i++) {
			if (circle[i] != null) {
				collision.Add(circle[i]);
				circle[i].tilework = this;
			}
		}
		World.me.cbSave += Save;
	}

	public override void Destroy() {
		for (int i = 0; i < collision.Count; i++) {
			collision[i].tilework = null;
		}
		Remove();
	}

	protected override void Unmake() {
		tile.tilework = null;
		Tile[] circle = GetCollision(tile);
		for (int i = 0; i < circle.Length; i++) {
			if (circle[i] != null) {
				circle[i].tilework = null;
			}
		}
		World.me.cbSave -= Save;
		TriggerOnDestroy();
	}

	public static Tile[] GetCollision(Tile tile) {
		return World.me.GetCircle(tile, 4, null);
	}

	/// <summary>
	/// unitTypes is read in step with tiles, so it must be at least as long. A negative faction
	/// means this signpost's own faction; otherwise it indexes AllFactions. Any unit already on a
	/// target tile is removed whatever the mode. Mode 0 walks to the starting location, mode 1
	/// sends attack-moving militia to a garrison, and mode 2 creates Murderer units aimed at this
	/// faction.
	/// </summary>
	public void SpawnUnits(List<Tile> tiles, string[] unitTypes, int faction, int mode) {
		if (tiles == null) {
			return;
		}
		Building tower = null;
		if (mode == 1) {
			// The tower == null test makes the first garrison win whatever bestDist holds. Later
			// garrisons replace it only when their squared distance is strictly smaller.
			int bestDist = 0;
			Faction.myBuildings.Iterate((Building b) => {
				if (b.classification == BuildingClass.BuildableGarrison) {
					int dist = b.center.DistanceTo(this.tile);
					if (tower == null || dist < bestDist) {
						tower = b;
						bestDist = dist;
					}
				}
			});
			// In mode 1 nothing is spawned, and no occupant is removed, when the faction has no
			// garrison.
			if (tower == null) {
				return;
			}
		}
		for (int i = 0; i < tiles.Count; i++) {
			if (tiles[i].unit != null) {
				tiles[i].unit.Remove();
			}
			if (mode == 0) {
				Unit u = World.me.CreateUnit(faction < 0 ? Faction : Faction.AllFactions[faction], unitTypes[i], tiles[i]);
				if (u != null) {
					u.MoveTo(Faction.startingLocation);
				}
			}
			else if (mode == 1) {
				Unit u = World.me.CreateUnit(faction < 0 ? Faction : Faction.AllFactions[faction], unitTypes[i], tiles[i]);
				if (u != null) {
					// Non-ranged conquerors head for the tower's own tile. All other units stop at
					// its outside tile.
					u.MoveTo(u.HasClassification(UnitClass.Conqueror) && !u.HasClassification(UnitClass.Ranged) ? tower.tile : tower.outsideTile);
					u.attackMode = AttackOrderMode.AttackMove;
					u.AddClassification(UnitClass.Militia);
				}
			}
			else if (mode == 2) {
				Unit u = World.me.CreateUnit<Murderer>(faction < 0 ? Faction : Faction.AllFactions[faction], unitTypes[i], tiles[i]);
				if (u != null && u.TryGetComponent(out Murderer murder)) {
					murder.SetTargetFaction(u, Faction);
				}
			}
		}
	}

	//--------------------------------------
	// Validation when buying
	public static bool IsPlacementValid(Tile t, bool isMainTile) {
		// A null tile passes, and an unwalkable tile passes unless it is the centre. Any other
		// tile needs a nonzero movement cost and no building, so a walkable tile holding a
		// building fails.
		return t == null || (t.PermanentlyUnwalkable && !isMainTile) || (t.MovementCost > 0 && t.building == null);
	}

	//--------------------------------------
	// Saving
	protected override void Save(UnifiedData data) {
		data.objectData.signposts.Add(new SignpostData(
			Faction.Id,
			tile.X, tile.Y
		));
	}
}
