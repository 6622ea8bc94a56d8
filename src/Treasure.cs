/*
 * A chest doodad holding ware amounts. Outside edit mode it listens for units entering its tile.
 * Loading keeps only wares a storehouse can hold. The first unit of a faction with a nonnegative
 * orderedId triggers a breadth-first search for a free neighbouring tile, where a Loot unit is
 * spawned and given the wares. The chest then destroys itself.
 */
using System.Collections.Generic;

// Treasures are chests that contain wares, handed out as loot when a unit enters their tile.
public class Treasure : Doodad
{
	private Dictionary<Ware, int> wares;

	public Treasure(Tile on, int timer = 0) : base("Treasure", on, 0, 0, timer) {
		wares = new Dictionary<Ware, int>();
		if (!World.isEditMode) {
			tile.cbOnUnitEnter += TreasureActivate;
		}
	}

	public Treasure(TreasureData data) : base(new DoodadData(data.id, data.x, data.y, "Treasure", 0, 0, data.timer, 0, 0, data.timer != 0, Ware.NONE)) {
		wares = new Dictionary<Ware, int>();
		if (data.wares != null) {
			foreach (Ware w in data.wares.Keys) {
				if (Constants.IsWareContainedInStorehouse(w)) {
					wares.Add(w, data.wares[w]);
				}
			}
		}
		if (!World.isEditMode) {
			tile.cbOnUnitEnter += TreasureActivate;
		}
	}

	public override void Destroy() {
		base.Destroy();
		wares = null;
		tile.cbOnUnitEnter -= TreasureActivate;
	}

	public void ChangeWareAmount(Ware w, int amount) {
		if (!wares.ContainsKey(w)) {
			// A new ware is stored as given, even if zero or negative. An existing one is dropped
			// once its total falls to 0 or below.
			wares.Add(w, amount);
		}
		else {
			wares[w] += amount;
			if (wares[w] <= 0) {
				wares.Remove(w);
			}
		}
		cbOnChangeWares?.Invoke(this);
	}

	public int GetWareAmount(Ware w) {
		if (!wares.ContainsKey(w)) {
			return 0;
		}
		return wares[w];
	}

	// Spawn loot from the treasure
	private void TreasureActivate(Unit enteringUnit, Tile cameFrom) {
		// Factions with a negative orderedId leave the chest untouched.
		if (enteringUnit.Faction.orderedId < 0)
			return;
		if (wares.Count > 0) {
			Queue<Tile> q = new Queue<Tile>();
			q.Enqueue(tile);
			List<Tile> visited = new List<Tile>();
			// At most 100 tiles are dequeued. If no free tile turns up, the wares are lost and the
			// chest is still destroyed.
			int maxIterations = 100;
			Unit spawned = null;
			while (maxIterations-- > 0 && q.Count > 0 && spawned == null) {
				Tile t = q.Dequeue();
				for (int i = 0; i < t.edges.Count; i++) {
					if (t.edges[i].unit == null) {
						spawned = World.me.CreateUnit(enteringUnit.Faction, "Loot", t.edges[i]);
						break;
					}
					if (!visited.Contains(t.edges[i]) && !q.Contains(t.edges[i])) {
						q.Enqueue(t.edges[i]);
					}
				}
				visited.Add(t);
			}
			if (spawned != null) {
				spawned.GetComponent<Transporter>().TransferWares(wares);
			}
		}
		enteringUnit.SendGraphicsMessage("PlaySoundChest");
		wares = null;
		Destroy();
	}

	// CALLBACKS
	public event System.Action<Treasure> cbOnChangeWares;

	protected override void Save(UnifiedData data) {
		data.objectData.treasures.Add(new TreasureData(
			Id, tile.X, tile.Y, nextChunk, wares
		));
	}
}
