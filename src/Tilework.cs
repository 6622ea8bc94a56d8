/*
 * Ground pieces that belong to a faction. Prototypes carry cost and appeal settings, and
 * CreateCopy checks placement before building an instance. Until it is complete, an instance
 * listens to its faction messenger to win a carrier and, when it has a cost ware, to answer ware
 * requests. Complete links it onto its tiles, clears doodads, adds crop doodads, spreads appeal
 * and arms spike pits. Unmake undoes these steps, or drops the messenger subscriptions if the
 * piece was never completed. Remove and Destroy both go through Unmake.
 */
using System.Collections.Generic;
using UnityEngine;

// Tileworks are pieces of street, fields/orchards/vineyards, traps, decorations and signposts.
// They are placed on the ground once their construction wares have been delivered.
public class Tilework : Structure
{
	private Unit carrier;
	private byte timer = 0;

	public Tilework(BuildingClass cls, string type, short hitpoints) : base(hitpoints) {
		classification = cls;
		Type = type;
	}

	/// <summary>
	/// A fresh piece takes a new id and full hitpoints. A loaded one keeps its saved id and
	/// hitpoints.
	/// </summary>
	private Tilework(Tile tile, Tilework proto, TileworkData data, Faction faction, int lifeTimer)
		: base(data == null ? World.me.idManager.GetNewObjectId() : data.id, proto.MaxHitpoints, data == null ? proto.MaxHitpoints : data.hitpoints, lifeTimer) {
		classification = proto.classification;
		Type = proto.Type;
		_faction = faction;
		this.tile = tile;
		Faction.messenger.requestDelivery += AssignCarrier;

		// Complete and Unmake unsubscribe under this same cost-ware test, so the three places must
		// stay in step.
		if (Prototypes.tileworkPrototypes[Type].costWare != Ware.NONE) {
			faction.messenger.requestWare += AnswerRequest;
		}

		World.me.cbSave += Save;
	}

	protected Tilework Copy(TileworkPrototype proto, Tile tile, TileworkData data, Faction faction, int lifeTimer) {
		return new Tilework(tile, proto, data, faction, lifeTimer);
	}

	private void ClearDoodad(Tile t) {
		if (t != null && t.doodad != null) {
			t.doodad.Destroy();
		}
	}

	// Tilework has finished being built and is now on the ground.
	public void Complete(TileworkData data = null) {
		complete = true;
		carrier = null;
		Faction.messenger.requestDelivery -= AssignCarrier;

		if (Prototypes.tileworkPrototypes[Type].costWare != Ware.NONE) {
			Faction.messenger.requestWare -= AnswerRequest;
		}

		Tilework oldWork = tile.tilework;
		// An enemy trap already on the tile wins. This piece is marked complete but never linked,
		// stops saving and reports itself destroyed.
		if (oldWork != null && oldWork.Faction != Faction && oldWork.classification == BuildingClass.Trap) {
			World.me.cbSave -= Save;
			cbOnDestroy?.Invoke(this);
			return;
		}
		// Any other existing tilework, even a foreign non-trap, is destroyed and replaced.
		if (oldWork != null) {
			oldWork.Destroy();
		}
		tile.tilework = this;
		if (classification == BuildingClass.Orchard) {
			// An orchard covers four tiles: the main tile, NorthEast, East and SouthEast. These
			// are GetNeighbours indices 0, 1 and 5 used below.
			tile.NorthEast().tilework = this;
			tile.East().tilework = this;
			tile.SouthEast().tilework = this;
		}
		// Do not clear doodads when loading saved data
		if (classification != BuildingClass.Trap && data == null) {
			ClearDoodad(tile);
			if (classification == BuildingClass.Orchard) {
				Tile[] nei = tile.GetNeighbours(true);
				ClearDoodad(nei[0]);
				ClearDoodad(nei[1]);
				ClearDoodad(nei[5]);
			}
		}

		if (Type == "Vineyard") {
			World.me.CreateDoodad("Wine", tile, 0, 0);
		}
		else if (Type == "Hop_Field") {
			World.me.CreateDoodad("Hops", tile, 0, 0);
		}
		else if (Type == "Chestnut_Orchard") {
			World.me.CreateDoodad("Chestnut Tree", tile, 0, 0);
		}
		else if (Type == "Apple_Orchard") {
			World.me.CreateDoodad("Apple Tree", tile, 0, 0);
		}

		TileworkPrototype proto = Prototypes.tileworkPrototypes[Type];

		if (proto.appealRadius > 0) {
			Queue<Tile> q = new Queue<Tile>();
			q.Enqueue(tile);
			if (classification == BuildingClass.Orchard) {
				q.Enqueue(tile.NorthEast());
				q.Enqueue(tile.East());
				q.Enqueue(tile.SouthEast());
			}
			// Appeal is spread around every tile the tilework covers; Unmake reverses it from the
			// same tiles.
			Misc.SpreadAppeal(proto.appealRadius, proto.positiveAppeal, q);
		}
		if (Type == "Spike_Pit") {
			tile.cbOnUnitEnter += OnUnitEnterSpikePit;
		}
		cbOnComplete?.Invoke(this);
		World.me.TriggerTileworkCompleted(this);
	}

	/// <summary>
	/// Completed pieces are unlinked from the same tiles Complete used. They split any road network
	/// on the main tile, lose the crop doodad on the main tile for fields and orchards, and take
	/// back their appeal with the sign flipped. An unfinished piece only drops its messenger
	/// subscriptions. In both cases the carrier's action is abandoned.
	/// </summary>
	protected virtual void Unmake() {
		base.Destroy();
		if (complete == true) {
			tile.tilework = null;
			if (classification == BuildingClass.Orchard) {
				Tile[] nei = tile.GetNeighbours(true);
				nei[0].tilework = null;
				nei[1].tilework = null;
				nei[5].tilework = null;
			}
			if (tile.roadNetwork != null) {
				tile.roadNetwork.SplitAt(tile);
			}
			if (tile.doodad != null && (classification == BuildingClass.Field || classification == BuildingClass.Orchard)) {
				tile.doodad.Destroy();
			}

			TileworkPrototype proto = Prototypes.tileworkPrototypes[Type];

			if (proto.appealRadius > 0) {
				Queue<Tile> q = new Queue<Tile>();
				q.Enqueue(tile);
				if (classification == BuildingClass.Orchard) {
					q.Enqueue(tile.NorthEast());
					q.Enqueue(tile.East());
					q.Enqueue(tile.SouthEast());
				}
				Misc.SpreadAppeal(proto.appealRadius, !proto.positiveAppeal, q);
			}
		}
		else {
			Faction.messenger.requestDelivery -= AssignCarrier;
			if (Prototypes.tileworkPrototypes[Type].costWare != Ware.NONE) {
				Faction.messenger.requestWare -= AnswerRequest;
			}
		}
		carrier?.AbandonAction();
		if (Type == "Spike_Pit") {
			tile.cbOnUnitEnter -= OnUnitEnterSpikePit;
		}
		World.me.cbSave -= Save;
		cbOnDestroy?.Invoke(this);
	}

	public override void Remove() { Unmake(); }
	public override void Destroy() { Unmake(); }
	
	public virtual bool IsPlacementValid(Tile on, Faction faction) {
		// The && binds tighter than ||, so ownership is enforced only once gameTick is above 0.
		// Fog is checked only for human factions.
		if (on == null || on.MovementCost == 0 || on.ownerId != faction.Id && World.me.gameTick > 0 || on.building != null || faction?.myPlans.GetPlansAt(on.X, on.Y) != null || (faction != null && faction.type == FactionType.Human && World.me.fogManager.IsMasked(on.X, on.Y, faction.Id))) {
			return false;
		}
		if ((on.Type == TileType.Marshland || on.Type == TileType.Shallows) && Type != "Trail") {
			return false;
		}
		// Bridge types sit at or after Wooden_Bridge_1, so they are rejected here.
		if (on.Type >= TileType.Wooden_Bridge_1) {
			return false;
		}
		Tile[] nei = on.GetNeighbours(true);
		if (classification == BuildingClass.Orchard) {
			// orchardPlacement returns true when a tile is blocked, so any one of the four covered
			// tiles blocks the orchard. Orchards return before the water check below.
			if (orchardPlacement(on, faction) || orchardPlacement(nei[0], faction) || orchardPlacement(nei[1], faction) || orchardPlacement(nei[5], faction)) {
				return false;
			}
			return true;
		}
		// Stay away from water
		for (int i = 0; i < 4; i++) {
			if (nei[i]?.IsWater() == true) {
				return false;
			}
		}

		switch (classification) {
		case BuildingClass.Road:
			// A trail may not go on any road, but a Road may go on a trail. A field may replace a
			// different field type but not its own.
			if (Type == "Trail") {
				if (on.tilework?.classification == BuildingClass.Road) {
					return false;
				}
			}
			if (Type == "Road") {
				if (on.tilework?.Type == "Road") {
					return false;
				}
			}
			return true;
		case BuildingClass.Field:
			return on.IsFertileSoil && (on.tilework == null || on.tilework.classification == BuildingClass.Field && on.tilework.Type != Type);
		case BuildingClass.Trap:
		case BuildingClass.Decoration:
			return on.tilework == null;
		default:
			return true;
		}
	}

	private bool orchardPlacement(Tile on, Faction f) {
		return on == null || f.myPlans.GetPlansAt(on.X, on.Y) != null || !on.IsFertileSoil || on.tilework != null || on.MovementCost == 0 || on.building != null;
	}

	// Trap activation
	private void OnUnitEnterSpikePit(Unit enteringUnit, Tile cameFrom) {
		if (!enteringUnit.Faction.IsAllyOf(Faction) && enteringUnit.State != global::State.Dead && enteringUnit.IsOrganic) {
			if (enteringUnit.IsAIControlled()) {
				enteringUnit.Destroy();
			}
			else {
				UnitPrototype proto = Prototypes.unitPrototypes[enteringUnit.Type];
				// For example, MaxHitpoints 10 gives (10+1)/3 = 3 damage, or 4 if the unit's cost
				// includes heavy armour or horses. AI-controlled units are destroyed outright
				// instead. Either way the effect and trap callback fire.
				int hurtDamage = (enteringUnit.MaxHitpoints + 1) / 3;
				if (proto.cost.ContainsKey(Ware.Heavy_Armor) || proto.cost.ContainsKey(Ware.Horses)) {
					hurtDamage++;
				}
				enteringUnit.Hitpoints -= hurtDamage;
				if (enteringUnit.State != global::State.Dead) {
					enteringUnit.Cower();
				}
			}
			World.me.CreateEffect(tile, 16, "Spikes");
			cbOnTrapTrigger?.Invoke(this);
		}
	}

	// DELIVERY PLANS
	// <<<<<<<<<<<<<<<<<<<<<<<<<<<<<<

	private void AssignCarrier(Delivery del) {
		// The first carrier won is kept, and later offers are ignored until RemoveDelivery.
		if (carrier != null)
			return;
		int dist = tile.DistanceTo(del.carrier.tile);
		int priority = DeliveryPriority();
		// A higher priority number wins, and a tie goes to the closer requester. If a cost ware is
		// needed, the delivery is taken only when one provider covers the full amount. Otherwise
		// it is left untouched.
		if (del.priority < priority || (del.priority == priority && del.distance > dist)) {
			Ware constructWare = Prototypes.tileworkPrototypes[Type].costWare;
			byte constructWareAmount = Prototypes.tileworkPrototypes[Type].costAmount;
			byte claimedAmount = 0;
			if (constructWare != Ware.NONE) {
				WareRequest req = new WareRequest(tile, constructWare, constructWareAmount, true, false);
				Faction.messenger.SendRequestWare(req);
				if (req.provider == null || req.finalAmount < constructWareAmount) {
					return;
				}
				del.Clear();
				claimedAmount = constructWareAmount;
				del.provider = req.provider;
			}
			else {
				del.Clear();
			}
			del.priority = priority;
			del.distance = dist;
			del.ware = constructWare;
			del.wareAmount = claimedAmount;
			del.tilework = this;
		}
	}

	private int DeliveryPriority() {
		// Trails, and roads on tiles that are not yet road, get 4 and beat every other tilework's
		// 3.
		if (Type == "Trail" || (classification == BuildingClass.Road && !tile.IsRoad()))
			return 4;
		return 3;
	}

	private void AnswerRequest(WareRequest req) {
		Ware constructWare = Prototypes.tileworkPrototypes[Type].costWare;
		byte constructWareAmount = Prototypes.tileworkPrototypes[Type].costAmount;
		// Only offers for this piece's own ware, for requests not marked isNeeded that ask for at
		// least the full cost amount. Winning sets provider2 to this piece and clears provider.
		if (carrier != null || req.ware != constructWare || req.isNeeded || req.wareAmount < constructWareAmount)
			return;
		int priority = DeliveryPriority();
		int distance = tile.DistanceTo(req.source);
		if (priority > req.priority || (priority == req.priority && distance < req.distance)) {
			req.provider2 = this;
			req.provider = null;
			req.priority = priority;
			req.distance = distance;
			req.ware = constructWare;
			req.finalAmount = constructWareAmount;
		}
	}

	public void AddDelivery(Delivery d) {
		carrier = d.carrier;
	}

	public void RemoveDelivery(Delivery d) {
		// Only the matching carrier is cleared, so an outdated removal cannot drop a newer
		// carrier.
		if (d.carrier == carrier) {
			carrier = null;
		}
	}

	public bool IsDemolishable(Faction f) {
		// The owner may demolish, and so may anyone once the owner has no influence on the tile.
		// Signposts never.
		return (Faction == f || World.me.influenceMap.getInfluenceOf(tile, Faction) == 0) && classification != BuildingClass.Signpost;
	}

	// CALLBACKS
	public event System.Action<Tilework> cbOnDestroy;
	public event System.Action<Tilework> cbOnComplete;
	public event System.Action<Tilework> cbOnTrapTrigger;

	protected void TriggerOnDestroy() {
		cbOnDestroy?.Invoke(this);
	}

	protected virtual void Save(UnifiedData data) {
		data.objectData.tileworks.Add(new TileworkData(
			Id, Faction.Id,
			tile.X, tile.Y,
			Type, lifeTimer,
			MaxHitpoints, Hitpoints, complete
		));
	}
}

public class TileworkPrototype : Tilework
{
	public Ware costWare;
	public byte costAmount;
	// Tile appeal aura
	public byte appealRadius;
	public bool positiveAppeal;
	public string sprite;

	public TileworkPrototype(BuildingClass cls, string type, short hitpoints, Ware costWare, int costAmount, byte appealRadius, bool positiveAppeal, string sprite) 
		: base(cls, type, hitpoints) {
		this.costWare = costWare;
		// The cast keeps only the low 8 bits, so costs must lie within 0–255.
		this.costAmount = (byte)costAmount;
		this.appealRadius = appealRadius;
		this.positiveAppeal = positiveAppeal;
		this.sprite = sprite;
	}

	public Tilework CreateCopy(Tile tile, Faction faction, int lifeTimer, TileworkData data) {
		// Saved data skips the placement test, so loading restores pieces that would fail it now.
		if (IsPlacementValid(tile, faction) || data != null) {
			return Copy(this, tile, data, faction, lifeTimer);
		}
		return null;
	}
}
