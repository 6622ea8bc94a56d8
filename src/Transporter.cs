/*
 * Holds the wares a unit carries and decides their fate when the unit enters a building tile.
 * Caravans deliver and vanish, and allied buildings receive the load. Enemy buildings are robbed,
 * simulated locally in single player or raised through requestSteal in multiplayer. A stealer
 * records the robbed building's Id and returns the loot there if it dies. Food is taken one item
 * at a time, rotating over ware types. The wares and stolenFrom are saved together as one flat int
 * array.
 */
using UnityEngine;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

public class Transporter : u_Component {
	Dictionary<Ware, int> wares;
	byte shuffleId1, shuffleId2;
	/// <summary>
	/// -2 marks a non-stealer and -1 a stealer that has stolen nothing yet; any other value is a
	/// building Id.
	/// </summary>
	public int stolenFrom = -2;

	public event System.Action<Transporter> cbOnWaresChanged;
	public event System.Action<Unit, Building> requestSteal;

	// Ctor
	public Transporter() {
		
	}

	// Copy
	public override u_Component Copy(Unit me, UnitPrototype proto) {
		return new Transporter(me);
	}

	private Transporter(Unit me) {
		// Units with an attack start with wares null; TransferWares, TakeStolenWares or Load set
		// it later.
		if(!me.HasAttack()) {
			wares = new Dictionary<Ware, int>();
		}

		if(me.HasClassification(UnitClass.Stealer)) {
			stolenFrom = -1;
		}

		me.cbOnEnterTile += EnterNewTile;
	}

	public override void Die(Unit me) {
		// Wares go back only if the robbed building can still be found by its Id.
		if(me.HasClassification(UnitClass.Stealer) && wares != null && World.me.idManager.TryGet(stolenFrom, out Building b)) {
			foreach(Ware w in wares.Keys) {
				b.AddWare(w, wares[w]);
			}
		}

		wares = null;
		requestSteal = null;
		me.cbOnEnterTile -= EnterNewTile;
	}

	private void EnterNewTile(Unit me, Tile lastPos) {
		// Attempt delivery
		if(me.tile.building != null && (byte)me.tile.building.classification <= 1) {
			if(me.HasClassification(UnitClass.Caravan)) {
				ExportWares(me.tile.building);
				me.Remove();
			}
			else if(!me.tile.building.Faction.IsAllyOf(me.Faction)) {
				// If we're in a SP world, simulate our steal attempt.
				if(!World.isMultiplayer) {
					TakeStolenWares(me, GetStolenWares(me.tile.building));
					me.MoveTo(me.tile.building.outsideTile);
				} else {
					requestSteal?.Invoke(me, me.tile.building);
				}
			}
			else {
				ExportWares(me.tile.building);
			}
		}

		// Crucible
		else if(wares != null && !me.HasClassification(UnitClass.Caravan) && me.tile == me.destTile && me.Faction.type == FactionType.Neutral) {
			wares = null;
			me.Remove();
		}
	}

	public void TransferWares(Dictionary<Ware, int> wares) {
		this.wares = wares;
	}

	public int TotalAmount() {
		int count = 0;
		foreach(int i in wares.Values) {
			count += i;
		}
		return count;
	}

	public int GetWareCount(Ware w) {
		if(wares != null && wares.TryGetValue(w, out int value)) {
			return value;
		}
		return 0;
	}

	public void ExportWares(Building b) {
		foreach(Ware w in wares.Keys) {
			if(w == Ware.Coins) {
				b.Faction.Coins += wares[w];
			} else {
				b.AddWare(w, wares[w]);
			}
		}
		wares.Clear();
	}

	/// <summary>
	/// Negative amounts remove stock. An existing entry that falls to zero or below is deleted, and
	/// an emptied Loot unit is removed. A ware not yet present is stored with the amount as given.
	/// </summary>
	public void AddWare(Unit me, Ware w, int amount) {
		if(!wares.ContainsKey(w)) {
			wares.Add(w, amount);
		} else {
			wares[w] += amount;
			if(wares[w] <= 0) {
				wares.Remove(w);
				if(me.Type == "Loot" && wares.Count == 0) {
					me.Remove();
				}
			}
		}
		cbOnWaresChanged?.Invoke(this);
	}

	/// <summary>
	/// Adds the item's satisfaction once per ware type in stock, whatever the quantity, and casts
	/// the sum to sbyte.
	/// </summary>
	public sbyte GetMealSatisfaction() {
		int satisfaction = 0;
		
		foreach(Ware w in wares.Keys) {
			if(wares[w] > 0) {
				satisfaction += Constants.GetSatisfactionFromItem(w);
			}
		}

		return (sbyte)satisfaction;
	}

	public bool HasMeal() {
		return wares.Keys.Any((Ware w) => wares[w] > 0 && (Constants.IsFoodWare(w) || Constants.IsDrinkWare(w)));
	}

	private bool TakeWare(Ware w) {
		// Leaves a zero entry in place rather than deleting it as AddWare does.
		if(wares.TryGetValue(w, out int count) && count > 0) {
			count--;
			wares[w] = count;
			return true;
		}
		return false;
    }

	public Ware GetFood() {
		int maxFoods = 6;
		for(int i = 0; i < maxFoods; i++) {
			// The offset advances before each try, so successive calls start on a different type.
			// Over six tries it covers ware values 14 to 19, the first call beginning at offset 1.
			shuffleId1++;
			if(shuffleId1 >= maxFoods) {
				shuffleId1 = 0;
			}

			Ware tryWare = (Ware)(14 + shuffleId1);
			if(TakeWare(tryWare)) {
				cbOnWaresChanged?.Invoke(this);
				return tryWare;
			}
		}
		return Ware.NONE;
	}
	public Ware GetDrink() {
		int maxDrinks = -1;
		for(int i = 0; i < maxDrinks; i++) {
			shuffleId2++;
			if(shuffleId2 >= maxDrinks) {
				shuffleId2 = 0;
			}

			Ware tryWare = (Ware)(14 + shuffleId2);
			if(TakeWare(tryWare)) {
				cbOnWaresChanged?.Invoke(this);
				return tryWare;
			}
		}
		return Ware.NONE;
	}

	public static Dictionary<Ware, int> GetStolenWares(Building b) {
		List<Ware> availableWares = new List<Ware>();

		b.IterateOverWares((Ware w, WareInfo info) => {
			if(info.available > 0) {
				availableWares.Add(w);
			}
		});

		if(availableWares.Count == 0) {
			return null;
		}

		int cargoSpace = 8;	// Limit cargo to prevent huge steals.

		// Random.Range with ints excludes its maximum. So three available wares always give 2
		// types, and ten give 2 to 4.
		int wareTypes = Random.Range(Mathf.Min(2, availableWares.Count), Mathf.Min(5, availableWares.Count));
		Dictionary<Ware, int> stealing = new Dictionary<Ware, int>();
		for(int i = 0; i < wareTypes; i++) {
			Ware theft = availableWares[Random.Range(0, availableWares.Count)];
			// Each pick takes 1 to 5 units, never more than the building holds.
			int amount = Random.Range(1, Mathf.Min(6, b.GetWareCount(theft) + 1));

			// Coins use cargo space by their picked count before it is multiplied by 50, and they
			// are not capped. For example, 3 uses 3 of the 8 slots and yields 150 coins. Other
			// wares are capped to the space left.
			if(theft == Ware.Coins) {
				cargoSpace -= amount;
				amount *= 50;
			} else {
				if(amount > cargoSpace) {
					amount = cargoSpace;
				}
				cargoSpace -= amount;
			}

			// Removing the pick keeps any ware type from being chosen twice.
			availableWares.Remove(theft);
			stealing.Add(theft, amount);

			// no cargo space
			if(cargoSpace <= 0) {
				break;
			}
		}
		return stealing;
	}

	public void TakeStolenWares(Unit me, Dictionary<Ware, int> wares) {
		if(me.tile.building == null) {
			return;
		}
		if(wares != null) {
			this.wares = wares;
			foreach(Ware w in wares.Keys) {
				me.tile.building.AddWare(w, -wares[w]);
			}
		}
		// Recorded even when nothing was stolen, so stolenFrom still points at the building.
		stolenFrom = me.tile.building.Id;
	}

	// Load
	public override void Load(Unit me, UnitData data, List<DeliveryData> loadedDeliveries, List<Widget> loadedWidgets, List<Tilework> loadedTileworks, List<Doodad> loadedDoodads) {
		if(data.componentData.TryGetValue("Transporter", out int[] t) && t.Length != 0) {
			if(t.Length > 1 && wares == null) {
				wares = new Dictionary<Ware, int>();
			}
			// Ware and amount pairs come before one trailing stolenFrom value. For [A, 3, B, 2,
			// -1] the loop reads indices 0 and 2 and leaves the last value.
			for(int i = 0; i < t.Length - 1; i+= 2) {
				wares.Add((Ware)t[i], t[i + 1]);
			}

			if(me.HasClassification(UnitClass.Stealer)) {
				stolenFrom = t[t.Length - 1];
			}
		}
	}

	public override void Save(UnitData data) {
		List<int> t = new List<int>();
		if(wares != null) {
			foreach(Ware w in wares.Keys) {
				t.Add((int)w);
				t.Add(wares[w]);
			}
		}

		// A non-stealer still writes -1, so the array always ends with one trailing value for Load
		// to skip.
		if(stolenFrom != -2) {
			t.Add(stolenFrom);
		} else {
			t.Add(-1);
		}

		data.componentData.Add("Transporter", t.ToArray());
	}
}
