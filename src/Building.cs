/*
 * Models a placed building on the tile grid through its whole life: construction site, working
 * building, and removal. The private constructor works out the footprint from the prototype's
 * pathmap, stocks the construction cost as input wares and restores saved state. `Complete` then
 * swaps in production wares, jobs and components and subscribes to the faction messenger. Through
 * the messenger, carriers, homes, workplaces and ware requests are matched by bidding: every
 * subscribed building may overwrite the request when it offers a higher priority, or an equal
 * priority at a shorter distance. Each ware tracks separate available, reserved and ordered
 * counts, and world tick callbacks drive the timed mechanics. `Unmake` undoes the subscriptions
 * and tile claims, and `Save` writes state back to `BuildingData`.
 */
using System.Linq;
using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// building class.
/// </summary>
public class Building : Structure
{
	/// <summary>
	/// `GetComponent` searches this list linearly. `Complete` fills it from the prototype, `Unmake`
	/// destroys each entry, and `Save` writes the entries only for complete buildings.
	/// </summary>
	private List<b_Component> components = new List<b_Component>();

	public Tile	outsideTile;		// where citizens go when they are going to work, where go when deliveries are being made
	public Tile center;				// this should be a main tile or a tile that should be considered the center of a given building, for example: where gallows are set
	/// <summary>
	/// Entries are filled in pathmap order, so index i here matches `proto.pathmap.collision[i]`.
	/// `IsCollisionWalkable` relies on that alignment.
	/// </summary>
	public Tile[] collision;		// all the tiles where this building is going to be placed
	public Tile[] border;			// list of tiles outside of the building 
	/// <summary>
	/// Chooses which neighbour of the anchor tile becomes `outsideTile`, and which offset the
	/// `Lake` property probes.
	/// </summary>
	public bool rotated;

	// wares
	Dictionary<Ware, WareInfo> wares;
	/// <summary>
	/// Deliveries currently aimed at this building. `AssignCarrier` limits construction sites by
	/// this count. `Unmake` sets it to null, and `RemoveDelivery` only logs an error after that.
	/// </summary>
	List<Delivery> deliveries;

	// housing and workplaces
	public string inhabitantType;
	/// <summary>
	/// The list's Capacity acts as the slot count. `IsThereSpace`, `AddInhabitant`,
	/// `MaxInhabitants` and `Transform` all read Capacity, not a separate field.
	/// </summary>
	List<Unit> inhabitants;
	/// <summary>
	/// When `inhabitantType` is set and there is more than one slot, `IsThereSpace` also stops
	/// accepting occupants at this count.
	/// </summary>
	public byte maxWorkerSlots;
	public Job[] jobs;
	/// <summary>
	/// A single rotating cursor shared by `TryGetFood`, `TryGetDrink`, `GetJob` and `ShuffleJobId`,
	/// so a food lookup also shifts the next job's starting index. It is saved and reloaded through
	/// `jobShuffleId`.
	/// </summary>
	byte shuffleId = 0;
	/// <summary>
	/// One byte per animal slot on animal farms, holding that animal's growth count. `GrowAnimal`
	/// increments it and `CullAnimal` resets it to 0. The array length comes from
	/// `Constants.animalCount`.
	/// </summary>
	byte[] animals;

	// state
	List<Buff> buffs = null;           // buffs currently applied to building
	public int customValue;            // generic value for all sorts of mechanics (fishing lodge size, lumberjack's hut mode, cattle farm grain stockpile, gate opening time, well water counter, etc...)
	public bool disabled;
	public bool priority;
	/// <summary>
	/// Also serves as the `CleanHouse` countdown (255 down to 0). Woodcutters in mode 1 skip job
	/// index 1.
	/// </summary>
	public byte mode;
	/// <summary>
	/// `GetJob` sends the empty-mine notification only while this is at or below zero, then sets it
	/// to 120.
	/// </summary>
	float notificationTimer;
	/// <summary>
	/// Kept within 0 to 200 by `ChangeFireSeverity`; 0 means not burning.
	/// </summary>
	byte fireSeverity;
	/// <summary>
	/// Counts down once per tick in `TickFire`. A fire step happens when it drops to the current
	/// severity or below.
	/// </summary>
	byte fireTimer;

	/// <summary>
	/// A new building gets a fresh id and full hitpoints; a loaded one takes its saved id and
	/// hitpoints.
	/// </summary>
	private Building(BuildingPrototype proto, Tile tile, Faction faction, bool rotated, BuildingData data, int lifeTimer)
		: base((data == null) ? World.me.idManager.GetNewObjectId() : data.id, (short)proto.MaxHitpoints, (data == null) ? (short)proto.MaxHitpoints : data.hitpoints, lifeTimer)
	{
		this.classification = proto.classification;
		this.Type = proto.Type;
		this.rotated = rotated;

		this.inhabitantType = proto.inhabitantType;
		this.customValue = proto.customValue;
		// `ImproveWorkTick` counts `customValue` down to zero once per tick and then unsubscribes.
		if (customValue > 0 && inhabitantType != null && !IsCultural())
			World.me.cbTick += ImproveWorkTick;
		this._faction = faction;

		// Every new building, complete or not, bids on carrier requests, so construction sites can
		// receive materials. `Complete` and the `Faction` setter later remove or move this
		// subscription.
		faction.messenger.requestDelivery += AssignCarrier;

		// setup tile fields
		this.tile = tile;
		this.outsideTile = (rotated == false) ? tile.SouthWest(0) : tile.SouthEast(0);

		Pathmap mapData = Prototypes.buildingPrototypes[this.Type].pathmap;
		List<Tile> temp = new List<Tile>();
		// Only `BuilderSlot` border entries become delivery and adjacency tiles. Other border
		// types exist only for placement checks.
		for (int i = 0; i < mapData.border.Length; i++)
		{
			if (mapData.border[i].type == Border.Type.BuilderSlot)
				temp.Add(mapData.border[i].tile(tile.X, tile.Y, rotated));
		}

		// Buildings without an entrance also get `outsideTile` in `border`, so `IsAdjacentTo` and
		// the road checks always have it available.
		if (!HasEnrance())
			temp.Add(outsideTile);
		this.border = temp.ToArray();
		// Defaults to the anchor tile. If several collision entries carry the Center flag, the
		// last one wins.
		this.center = tile;

		collision = new Tile[mapData.collision.Length];
		for (int i = 0; i < collision.Length; i++)
		{
			collision[i] = mapData.collision[i].tile(tile.X, tile.Y, rotated);
			if ((mapData.collision[i].type & Collision.Type.Center) == Collision.Type.Center)
				center = collision[i];
		}

		// initialize wares
		Dictionary<Ware, byte> costOfBuilding = Prototypes.buildingPrototypes[Type].cost;
		// During construction, each cost ware is an input whose max equals its cost. `DropWare`
		// completes the building once every available count reaches its max.
		if (costOfBuilding != null)
		{
			wares = new Dictionary<Ware, WareInfo>();
			foreach (Ware w in costOfBuilding.Keys)
			{
				WareInfo info = new WareInfo(costOfBuilding[w], true);
				wares.Add(w, info);
			}
		}

		deliveries = new List<Delivery>();

		if (data != null)
		{
			// Saved `customValue` is restored only above `Storehouse`. For storehouse-class
			// buildings, `Complete` adds the research bonus on top of the prototype value.
			if (this.classification > BuildingClass.Storehouse)
				customValue = data.customValue;
			disabled = data.disabled;
			mode = data.mode;
			// Tiles already claimed by an unfinished site are reclaimed, so `AreAllTilesPrepared`
			// and `GetUnpreparedTile` resume where the save left off.
			if (!data.complete && data.tilesX != null)
			{
				for (int i = 0; i < data.tilesX.Length; i++)
				{
					World.me.GetTile(data.tilesX[i], data.tilesY[i]).building = this;
				} 
			}

			// Saved ware counts are copied only into wares this building already lists; unknown
			// saved wares are ignored.
			if (data.wares != null)
			{
				if (this.wares != null)
				{
					foreach (Ware w in data.wares.Keys)
					{
						if (this.wares.TryGetValue(w, out WareInfo info))
							info.Copy(data.wares[w]);
					}
				}
			}
		}
		else
	    {
			// New housing outside edit mode starts with this `customValue`. `Complete` repeats the
			// assignment for new housing.
			if (!World.isEditMode && IsHousing())
				customValue = 11760;
		}

	    // `Save` runs for every world save until `Unmake` unsubscribes it.
	    World.me.cbSave += Save;
	}

	/// <summary>
	/// Lets a prototype instance create a live building from itself. The same path is used for new
	/// placement (`data` null) and for loading (`data` given).
	/// </summary>
	protected Building Copy(BuildingPrototype proto, Tile tile, BuildingData data, Faction faction, bool rotated, int lifeTimer)
	{
		return new Building(proto, tile, faction, rotated, data, lifeTimer);
	}

	/// <summary>
	/// The prototype-side constructor. Here `beds` means storage capacity for storehouse-class
	/// buildings (kept in `customValue`). For other classes it means the inhabitant list's
	/// Capacity, plus one worker slot when an `inhabitantType` is set.
	/// </summary>
	protected Building(BuildingClass cls, string type, short hitpoints, Dictionary<Ware, WareInfo> wares, string inhabitantType, Job[] jobs, int beds)
		: base(hitpoints)
	{
		this.classification = cls;
		this.Type = type;
		this.wares = wares;
		this.inhabitantType = inhabitantType;
		this.jobs = jobs;

		if (beds > 0)
		{
			if (cls <= BuildingClass.Storehouse)
				this.customValue = beds;
			else
		    {
				this.inhabitants = new List<Unit>(beds);
				if (this.inhabitantType != null)
				    this.maxWorkerSlots = 1;
			}
		}

		// Cultural buildings start with `customValue` equal to their max hitpoints.
		if (IsCultural())
			this.customValue = MaxHitpoints;
	}
	#region COMPONENTS

	/// <summary>
	/// Uses `as`, so it returns the first component of type T or any subclass of T, and null when
	/// none matches.
	/// </summary>
	public T GetComponent<T>() where T : b_Component
	{
		for (int i = 0; i < components.Count; i++)
		{
			T t = components[i] as T;
			if (t != null)
				return t;
		}

		return default(T);
	}

	public bool TryGetComponent<T>(out T match) where T : b_Component
	{
		for (int i = 0; i < components.Count; i++)
		{
			match = components[i] as T;
			if (match != null)
				return true;
		}

		match = default(T);
		return false;
	}

	public void AddComponent(b_Component component)
	{
		if (component == null)
		{
			Debug.LogError(string.Format("{0} {1} tried adding a null component", Id, Type));
			return;
		}
		components.Add(component);
	}

	/// <summary>
	/// Matches by comparing each component's `ToString()` with T's type name, not by type
	/// compatibility. A derived component can therefore be found by `GetComponent&lt;T&gt;` but not
	/// reported here.
	/// </summary>
	public bool HasComponent<T>() where T : b_Component
	{
		for (int i = 0; i < components.Count; i++)
		{
			if (components[i].ToString() == typeof(T).ToString())
				return true;
		}

		return false;
	}
	#endregion COMPONENTS



	#region EVENTS
	public event Action<Building> cbOnComplete;
	public event Action<Building> cbOnStateChange;
	public event Action<Building, Faction> cbOnFactionChange;
	public event Action<Building> cbOnDestroy;

	public event Action<Building, Ware> cbOnWaresChange;
	public event Action<Building> cbOnProgressUpdate;
	public event Action<Tile> cbOnTilePrepared;

	public event Action<Building, Unit> cbDamageTaken;
	public event Action<Building, int, int> cbAnimalChange;
	public event Action<Building, byte, int> cbFireSeverityChange;
	public event Action<Building, string> cbSendGraphicsMessage;

	/// <summary>
	/// Lets outside code announce that a construction tile has been claimed.
	/// </summary>
	public void TriggerOnTilePrepared(Tile t)
	{
		if (cbOnTilePrepared != null)
			cbOnTilePrepared(t);
	}
	#endregion EVENTS

	#region GENERAL FUNCTIONS

    /// <summary>
    /// Turns a construction site into a working building, both for new completion and when loading
    /// (`data` non-null). Order matters: wares and jobs are rebuilt before components copy state
    /// from them, tiles are claimed before graph regeneration, and messenger subscriptions depend
    /// on the finished classification.
    /// </summary>
    public void Complete(BuildingData data = null)
    {
        complete = true;
        BuildingPrototype proto = Prototypes.buildingPrototypes[Type];
        // Civilization prefix taken from the type name. For example, "A_House" gives "A". Only a
        // faction of that civilization lets the building join its messenger requests.
        string civ = Type.Split('_')[0];

        rallyPoint = outsideTile;

		if (proto.jobs != null)
		{
			jobs = new Job[proto.jobs.Length];
			for (int i = 0; i < jobs.Length; i++)
			{
				jobs[i] = new Job(proto.jobs[i]);
			}

			if (data != null) shuffleId = data.jobShuffleId;
		}

		// Construction-cost wares are discarded here and replaced by the prototype's production
		// wares, with saved counts copied back in.
		if (proto.wares != null)
		{
			wares = new Dictionary<Ware, WareInfo>();
			foreach (Ware w in proto.wares.Keys)
			{
				WareInfo wi = new WareInfo(proto.wares[w].max, proto.wares[w].isInput);
				wares.Add(w, wi);
			}

			if (data != null && data.wares != null)
			{
				foreach (Ware w in data.wares.Keys)
				{
					if (wares.TryGetValue(w, out WareInfo info))
						info.Copy(data.wares[w]);
				}
			}
		}
		else wares = null;

		// setupping collision
		for (int i = 0; i < collision.Length; i++)
		{
			Tile t = collision[i];
			t.building = this;
			
			if (t.doodad != null && t.doodad.Type == "Tree")
				t.doodad.Destroy();

			Tile tree = t.SouthWest(0);
			if (tree != null && tree.doodad != null && tree.doodad.Type == "Tree")
				tree.doodad.Destroy();
		}

		// add components
		for (int i = 0; i < proto.components.Count; i++)
		{
			// Components are copied only after jobs and wares exist, and they receive the save
			// data for their own state.
			AddComponent(proto.components[i].Copy(this, proto, data));
		}

		//Updating different registers
		for (int i = 0; i < collision.Length; i++)
			World.me.graph.RegenerateGraphAt(collision[i]);
			
		// A building of another civilization gets no home, workplace or ware subscriptions. It
		// also stops bidding on carrier requests.
		if (this.Faction.civilization == civ)
	    {
			if (IsHousing())
			{
				// New housing resets `customValue`; loaded housing keeps its saved value.
				Faction.beds += Prototypes.buildingPrototypes[Type].inhabitants.Capacity;
				if (data == null) customValue = 11760;
				Faction.messenger.requestHome += AssignInhabitant;
			}
			else if (HasComponent<UnitTrainer>())
				Faction.messenger.requestHome += AssignInhabitant;
			else if (inhabitantType != null)
				Faction.messenger.requestWorkplace += AssignWorker;

			if (proto.wares != null)
				Faction.messenger.requestWare += AnswerRequest;
		}
		else
			Faction.messenger.requestDelivery -= AssignCarrier;

		if (proto.appealRadius > 0)
		{
			Queue<Tile> spread = new Queue<Tile>();
			for (int i = 0; i < collision.Length; i++)
			{
				spread.Enqueue(collision[i]);
			}
			Misc.SpreadAppeal(proto.appealRadius, proto.positiveAppeal, spread);
		}

		if (proto.inhabitants != null)
			inhabitants = new List<Unit>(proto.inhabitants.Capacity);
		else if (classification <= BuildingClass.Storehouse)
		{
			inhabitants = new List<Unit>();
			if (data == null)
				AddInhabitant(World.me.CreateUnit(Faction, Faction.civilization + "_Caravan", tile, 0));

			int lvl = Faction.GetResearchLevel(Research.Storage_Room);
			customValue += lvl * Constants.GetResearchValue(Research.Storage_Room);
		}
		else if (classification == BuildingClass.Well)
		{
			World.me.cbTick += GenerateWater;
			Faction.messenger.requestDelivery -= AssignCarrier;
		}
		else if (classification == BuildingClass.Decoration)
			Faction.messenger.requestDelivery -= AssignCarrier;

		// Slot count comes from the first job's first product, then the second job's, and falls
		// back to 4 slots with an error log.
		if (classification == BuildingClass.AnimalFarm)
		{
			if (jobs[0].products != null && Constants.animalCount.TryGetValue(jobs[0].products[0], out byte amount))
				animals = new byte[amount];
			else if (jobs.Length > 1 && jobs[1].products != null && Constants.animalCount.TryGetValue(jobs[1].products[0], out amount))
				animals = new byte[amount];
			else
			{
				Debug.LogError(ToString());
				animals = new byte[4];
			}
		}

		// A shop registers with nearby housing now, and again whenever another building completes.
		if (classification == BuildingClass.Shop)
		{
			RegisterShop();

			World.me.cbBuildingCompleted += RegisterShop;
		}
		else if (IsCultural())
			customValue = proto.customValue;

		if (cbOnComplete != null)
			cbOnComplete(this);

		if (!World.isEditMode)
			World.me.TriggerBuildingCompleted(this);

		// Score rises by one ware price per cost entry, not per unit. `Unmake` subtracts the same
		// sum. Only new buildings add it, so loading does not count it twice.
		if (proto.cost != null && data == null)
		{
			float cost = 0f;
			foreach (Ware w in proto.cost.Keys)
			{
				cost += Constants.WarePrice(w);
			}

			this.Faction.Score += cost;
		}

		// Fire state is restored through `ChangeFireSeverity` so the fire tick is re-subscribed.
		if (data != null)
	    {
			fireTimer = data.fireTimer;
			ChangeFireSeverity(data.fireSeverity);
			maxWorkerSlots = data.maxWorkerSlots;
		}
		else maxWorkerSlots = proto.maxWorkerSlots;

	}

	/// <summary>
	/// Shared teardown for `Remove` and `Destroy`. It releases tiles, evicts inhabitants, reverses
	/// the bookkeeping from `Complete`, cancels deliveries, destroys components and drops every
	/// event subscription.
	/// </summary>
	void Unmake()
	{
		base.Destroy ();
	
		// A tile is released only if it still points at this building, so a tile already reused by
		// another structure is left alone.
		if (tile.building == this)
		{
			tile.building = null;

			if (IsCollisionWalkable(tile) == false && tile.unit != null)
				tile.unit.IsHidden = false;	
		}
		for (int i = 0; i < collision.Length; i++)
		{
			if (collision[i].building == this)
				collision[i].building = null;

			if (collision[i].unit != null && IsCollisionWalkable(collision[i]) == false)
				collision[i].unit.IsHidden = false;	
		}

		if (inhabitants != null)
		{
			// The loop ends only if each branch removes `inhabitants[0]` from the list. Caravans
			// are removed directly here; the other calls are expected to take the unit out.
			while (inhabitants.Count > 0)
			{
				Unit u = inhabitants[0];
				if (u.HasClassification(UnitClass.Caravan))
				{
					inhabitants.RemoveAt(0);
					u.Remove();
				}
				else if (World.isEditMode)
					u.Remove();
				else if (u.workplace == this)
					u.AbandonWorkplace();
				else if (u.home == this)
					u.AbandonHome();
				else
					u.Remove();
			}
		}

		//Updating different registers
		World.me.graph.RegenerateGraphAt(tile);
		for (int i = 0; i < collision.Length; i++)
			World.me.graph.RegenerateGraphAt(collision[i]);

		// Beds, appeal, score and tick subscriptions were set up only by `Complete`, so they are
		// undone only for complete buildings. Appeal is reversed by spreading the opposite sign.
		if (complete)
		{
			BuildingPrototype proto = Prototypes.buildingPrototypes[Type];
			if (IsHousing())
				Faction.beds -= proto.inhabitants.Capacity;
			if (proto.appealRadius > 0)
			{
				Queue<Tile> spread = new Queue<Tile>();
				for (int i = 0; i < collision.Length; i++)
				{
					spread.Enqueue(collision[i]);
				}
				Misc.SpreadAppeal(proto.appealRadius, !proto.positiveAppeal, spread);
			}

			if (proto.cost != null)
			{
				float cost = 0f;
				foreach (Ware w in proto.cost.Keys)
				{
					cost += Constants.WarePrice(w);
				}

				this.Faction.Score -= cost;
			}

			if (classification == BuildingClass.Well)
				World.me.cbTick -= GenerateWater;
			else if (classification == BuildingClass.Shop)
				World.me.cbBuildingCompleted -= RegisterShop;
		}

		if (deliveries != null)
		    {
			// Each carrier abandoning its action is expected to remove its delivery through
			// `RemoveDelivery`.
			while (deliveries.Count > 0)
			    {
				if (deliveries[0].carrier != null)
				    deliveries[0].carrier.AbandonAction();

				// abandoning the action may destroy the delivery list
				if (deliveries == null)
				break;
			    }
			}

		for (int i = 0; i < components.Count; i++)
		{
			components[i].Destroy();
		}
		
		deliveries = null;
		wares = null;

		// Removing a handler that was never added does nothing, so all four are removed whatever
		// the classification.
		Faction.messenger.requestDelivery -= AssignCarrier;
		Faction.messenger.requestHome -= AssignInhabitant;
		Faction.messenger.requestWare -= AnswerRequest;
		Faction.messenger.requestWorkplace -= AssignWorker;

	    World.me.cbSave -= Save;
		World.me.cbTick -= TickFire;
		World.me.cbTick -= ImproveWorkTick;

		if (cbOnDestroy != null)
			cbOnDestroy(this);
	}

	/// <summary>
	/// Removal without death effects: no building-death trigger and no rubble. `customValue` is set
	/// to `int.MaxValue` first.
	/// </summary>
	public override void Remove()
	{
		customValue = int.MaxValue;
        Unmake();
    }

	/// <summary>
	/// Destroyes this building.
	/// </summary>
    public override void Destroy()
    {
        // Rubble appears only where a finished building stood. `Random.Range(0, 4)` picks one of
        // four variants, 0 to 3.
        Unmake();
		World.me.TriggerBuildingDeath(this);

		if (complete)
		{
			World.me.CreateDoodad("Rubble", tile, (byte)UnityEngine.Random.Range(0, 4));
			for (int i = 0; i < collision.Length; i++)
			{
				World.me.CreateDoodad("Rubble", collision[i], (byte)UnityEngine.Random.Range(0, 4));
			}
		}
	}

	/// <summary>
	/// Transforms this building (when it's a house) into given building.
	/// </summary>
	/// <param name="into">New type of the building.</param>
	public void Transform(string into)
	{
		// Only housing can transform. Ware requests stop, beds are moved from the old capacity to
		// the new, and occupants beyond the new capacity abandon their home.
		if (IsHousing() == false)
			return;

		if (Prototypes.buildingPrototypes.TryGetValue(into, out BuildingPrototype proto) == false)
		{
			Debug.LogError(String.Format("Failed to transform {0} into {1}", this, into));
			return;
		}

		wares = null;
		Faction.messenger.requestWare -= AnswerRequest;
	    
		Faction.beds -= inhabitants.Capacity;
		List<Unit> firstList = inhabitants;
		inhabitants = new List<Unit>(proto.inhabitants.Capacity);
		Faction.beds += proto.inhabitants.Capacity;

		for (int i = 0; i < firstList.Count; i++)
	    {
			if (i < inhabitants.Capacity)
				inhabitants.Add(firstList[i]);
			else
				firstList[i].AbandonHome();
	    }

		// Keeps the damage taken and adds the change in max. For example, 40/50 hitpoints
		// transformed to a max of 80 gives 70/80, never less than 1.
		Hitpoints = Mathf.Max(Hitpoints + proto.MaxHitpoints - MaxHitpoints, 1);
		MaxHitpoints = proto.MaxHitpoints;

		Type = proto.Type;
		classification = proto.classification;

		if (cbOnProgressUpdate != null)
			cbOnProgressUpdate(this);
	}

	/// <summary>
	/// Determines whether the specified unit is adjacent of this building.
	/// </summary>
	/// <returns><c>true</c> if the specified unit is adjacent this building; otherwise, <c>false</c>.</returns>
	/// <param name="u">The unit to be checked.</param>
	public override bool IsAdjacentTo(Unit u)
	{
		// A unit counts as adjacent only when standing on `outsideTile` or one of the `border`
		// tiles.
		if (outsideTile.unit == u)
			return true;

		for (int i = 0; i < border.Length; i++)
		{
			if (border[i].unit == u)
				return true;
		}

		return false;
	}

	/// <summary>
	/// Returns the first of `outsideTile`, then the border tiles, that is empty or holds a unit not
	/// already fighting. Falls back to `outsideTile` when every one is busy.
	/// </summary>
	public override Tile GetFightInitiationTile()
	{
		if (outsideTile.unit == null || outsideTile.unit.State != State.Fighting)
			return outsideTile;
		for (int i = 0; i < border.Length; i++)
		{
			if (border[i].unit == null || border[i].unit.State != State.Fighting)
				return border[i];
		}

		return outsideTile;
	}

	/// <summary>
	/// Requires a non-allied faction and an attack whose allowed targets include buildings.
	/// </summary>
	public override bool CanBeAttackedBy(Unit u)
	{
		return u.Faction.IsAllyOf(this.Faction) == false && ((u.attack.allowedTargets & CanAttack.Building) == CanAttack.Building);
	}

	public override void TakeDamageFrom(Unit source, byte damageTaken)
	{
		// Any hit on an unfinished building destroys it outright. A finished one loses hitpoints
		// and reports the attacker once hitpoints reach zero or below.
		if (complete)
		{
			Hitpoints = (short)(Hitpoints - damageTaken);
			if (Hitpoints <= 0)
				World.me.TriggerObjectDestroysObject(source, this);
		
			if (cbDamageTaken != null)
				cbDamageTaken(this, source);
		}
		else
			Destroy();
	}

    public override void TakeDamageFrom(Projectile source, byte damageTaken)
    {
		if (complete)
        {
			// Same as the unit overload, but the shooter is credited.
			Hitpoints = (short)(Hitpoints - damageTaken);
			if (Hitpoints <= 0)
				World.me.TriggerObjectDestroysObject(source.shooter, this);

			if (cbDamageTaken != null)
				cbDamageTaken(this, source.shooter);
		}
		else
			Destroy();
	}
	
	public override bool HasModifier(ModifierType modifier)
	{
		// "Guard Tower" is the only type with a modifier.
		if (modifier == ModifierType.IgnoreArmor && Type == "Guard Tower")
			return true;
		// building can't then have buffs
		// if they start having buffs, fix this to loop throe the buffs and their modifiers
		return false;
	}

	/// <summary>
	/// Sums appeal over the anchor tile and every footprint tile.
	/// </summary>
	public int GetAppeal()
	{
		int appeal = tile.appeal;
		for (int i = 0; i < collision.Length; i++)
		{
			appeal += collision[i].appeal;
		}

		return appeal;
	}

	#endregion GENERAL FUNCTIONS

	#region BASIC STATS
	/// <summary>
	/// Changing owner moves beds, evicts residents, and moves each messenger subscription to the
	/// new faction. A subscription is moved only when the new faction matches the type's
	/// civilization prefix.
	/// </summary>
	public override Faction Faction
	{
		get { return _faction; }
        set
        {
            if (value != null && _faction != value)
            {
                if (complete && IsHousing())
                {
					value.beds += Prototypes.buildingPrototypes[this.Type].inhabitants.Capacity;
                    _faction.beds -= Prototypes.buildingPrototypes[this.Type].inhabitants.Capacity;

                    while (inhabitants.Count > 0)
                        inhabitants[0].AbandonHome();
                }

                if (complete)
                {
					string civ = Type.Split('_')[0];
                    if (classification != BuildingClass.Well && classification != BuildingClass.Decoration)
                    {
                        _faction.messenger.requestDelivery -= AssignCarrier;
                        if (value.civilization == civ)
                            value.messenger.requestDelivery += AssignCarrier;
                    }

                    if (IsHousing() || HasComponent<UnitTrainer>())
                    {
                        _faction.messenger.requestHome -= AssignInhabitant;
                        if (value.civilization == civ)
                            value.messenger.requestHome += AssignInhabitant;
                    }
                    else if (inhabitantType != null)
                    {
                        _faction.messenger.requestWorkplace -= AssignWorker;
                        if (value.civilization == civ)
                            value.messenger.requestWorkplace += AssignWorker;

                        // Converts workers into carriers, checking up to 100 times, and relies on
                        // `Transform` removing them from `inhabitants`. `Faction` still returns
                        // the previous owner here, so the carrier type uses the old civilization.
                        for (int i = 100; inhabitants.Count > 0 && i > 0; i--)
                        {
                            if (inhabitants[0].TryGetComponent<Worker>(out Worker worker) && worker.isFemale)
                                inhabitants[0].Transform(Faction.civilization + "_Carrier-F");
                            else
                                inhabitants[0].Transform(Faction.civilization + "_Carrier");
                        }
                    }

                    if (wares != null)
                    {
                        _faction.messenger.requestWare -= AnswerRequest;
                        if (value.civilization == civ)
                            value.messenger.requestWare += AnswerRequest;
                    }
                }
                else
                {
                    // An unfinished site always moves its carrier subscription, whatever the
                    // civilization.
                    _faction.messenger.requestDelivery -= AssignCarrier;
                    value.messenger.requestDelivery += AssignCarrier;
                }

                // Listeners receive the previous faction, since `_faction` already holds the new
                // one.
                Faction prev = _faction;
                _faction = value;
                if (cbOnFactionChange != null)
                    cbOnFactionChange(this, prev);
            }
        }
	}

	public override int Hitpoints
	{ 
		get { return base.Hitpoints; }
		// Every hitpoint change, including fire and damage, raises `cbOnStateChange`.
		set
        {
			base.Hitpoints = value;
			if (cbOnStateChange != null)
				cbOnStateChange (this);

		} 
	}
	
	public override int MaxHitpoints
	{ 
		get { return base.MaxHitpoints; }
		set { base.MaxHitpoints = value; if (cbOnStateChange != null) cbOnStateChange (this);} 
	}
	#endregion BASIC STATS

	#region ANIMATION/GRAPHICS

	/// <summary>
	/// Set to `outsideTile` by `Complete`. Changed only through the `RallyPoint` setter.
	/// </summary>
	private Tile rallyPoint;
	public Tile RallyPoint 
	{
		get { return rallyPoint; }
		// A tile of this building resets the point to `outsideTile`. Storehouse-class buildings
		// accept only another storehouse-class building, stored as its anchor tile. Others accept
		// walkable tiles with no building. Rejected values keep the old point but still raise
		// `cbOnStateChange`.
		set
		{
			if (value.building == this)
				rallyPoint = outsideTile;
			else if (classification <= BuildingClass.Storehouse)
			{
				if (value.building != null && value.building.classification <= BuildingClass.Storehouse)
					rallyPoint = value.building.tile;
			}
			else
			{
				if (value.MovementCost > 0 && value.building == null)
					rallyPoint = value;
			}

			if (cbOnStateChange != null)
				cbOnStateChange (this);
		}
	}
	
	public override string Animation 
	{
		// Forwards the animation name to graphics listeners; nothing is stored.
		set 
		{ 
			if (cbSendGraphicsMessage != null)
				cbSendGraphicsMessage (this, value);
		}
	}
	
	#endregion

	#region WATERWAY
	public Lake Lake {
		// Looks up the lake two tiles from the anchor: X+2 when unrotated, Y−2 when rotated.
		get { return World.me.GetLakeAtTile(!rotated ? World.me.GetTile(tile.X + 2, tile.Y) : World.me.GetTile(tile.X, tile.Y - 2)); }
	}
	#endregion

	#region CLEAN_HOUSE

		/// <summary>
		/// Cleans the house. Calling this function will make the house cleaner with every passing second.
		/// </summary>
	public void CleanHouse()
	{
		// Applies to housing, and to non-housing buildings whose `inhabitantType` is "Recruit".
		if (IsHousing() == false && inhabitantType != "Recruit")
			return;

		// Subscribes only when no countdown is running, so repeated calls restart the countdown
		// without adding a second handler.
		if (mode == 0)
			World.me.cbTick += CleanHouseTick;
		mode = 255;
	}

	void CleanHouseTick(int tickCount)
	{
		// Counts down on every fourth tick, so 255 steps take about 1020 ticks.
		if (tickCount % 4 == 0)
		{
			mode--;
			if (mode == 0)
				World.me.cbTick -= CleanHouseTick;
		}
	}
	#endregion CLEAN_HOUSE

	#region WARES_&_RESOURCES

	/// <summary>
	/// Free space for one ware, which can be negative. A faction allocation for this type takes
	/// precedence. Complete storehouse-class buildings share `customValue` across all wares.
	/// Otherwise the per-ware max is used. For example, max 10 with 4 available, 1 reserved and 2
	/// ordered leaves 3.
	/// </summary>
	private int GetSpaceForWare(Ware w, WareInfo info)
	{
		if (complete && Faction.wareDistribution.TryGetValue(w, out Dictionary<string, byte> allocation))
		{
			if (allocation.TryGetValue(Type, out byte amount))
				return amount - info.available - info.reserved - info.ordered;
		}

		if (complete && classification <= BuildingClass.Storehouse)
			return customValue - TotalAmountOfWares(false);

		return info.max - info.available - info.reserved - info.ordered;

	}

	/// <summary>
	/// Bids for a Civilian carrier to repair or extinguish, with at most one maintenance delivery
	/// per building. `DeliveryPriority` with `Ware.NONE` gives 5. A burning building also needs a
	/// water provider found through the messenger, or it does not bid.
	/// </summary>
	private bool HandleMaintenanceDelivery(Delivery del)
	{
		if (del.carrier.HasComponent<Civilian>() == false)
			return false;

		bool alreadyExist = false;
		for (int i = 0; i < deliveries.Count; i++)
		{
			if (deliveries[i].maintenance == true)
			{
				alreadyExist = true;
				break;
			}
		}

		if (alreadyExist == false)
		{
			int dist = this.tile.DistanceTo(del.carrier.tile);
			int priority = DeliveryPriority(Ware.NONE, null, 0, dist);
			if (priority > del.priority || (priority == del.priority && dist < del.distance))
			{
				if (fireSeverity > 0)
				{
					WareRequest waterRequest = new WareRequest(this.tile, Ware.Water, 1, true, false);
					Faction.messenger.SendRequestWare(waterRequest);
					if (waterRequest.provider == null)
						return false;

					// The delivery is cleared before being filled, so nothing from a previous
					// bidder remains.
					del.Clear();
					del.ware = Ware.Water;
					del.wareAmount = 1;
					del.provider = waterRequest.provider;
				}
				else
					del.Clear();
				del.priority = priority;
				del.distance = dist;
				del.maintenance = true;
				del.creator = this;

				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Bids a carrier for each ware: inputs want their free space, outputs offer their stock,
	/// capped at 5 units per trip. The trip length compared is carrier-to-building plus the
	/// provider's distance. A bid wins if no building has claimed the delivery yet or the trip is
	/// not longer.
	/// </summary>
	private void HandleDefaultDelivery(Delivery del)
	{
		foreach (Ware w in wares.Keys)
		{
			WareInfo info = wares[w];
			if (info.isDisabled == true && info.isInput == true)
				continue;

			int max = (classification <= BuildingClass.Storehouse && complete == true) ? customValue : info.max;
			bool isNeeded = info.isInput;

			// For an unlimited (255) input, once this building already holds the delivery, a ware
			// is skipped unless it is less stocked than the ware already chosen. This steers the
			// carrier to the lowest stock.
			if (max == 255 && isNeeded == true && del.creator == this &&
				info.available + info.ordered >= wares[del.ware].available + wares[del.ware].ordered)
				continue;

			int space = GetSpaceForWare(w, info);

			bool needsNewWare = max == 255 || space > 0;
			if ((isNeeded == true && needsNewWare == true) || (isNeeded == false && info.available > 0))
			{
				int amountWant;
				if (isNeeded)
					amountWant = space;
				else
					amountWant = info.available;

				if (amountWant == 0)
					continue;

				if (amountWant > 5)
					amountWant = 5;

				int dist = tile.DistanceTo(del.carrier.tile);
				int priority = DeliveryPriority(w, info, space, dist);

				if (priority > del.priority || (priority == del.priority && dist < del.distance))
				{
					WareRequest req = new WareRequest(tile, w, amountWant, isNeeded, true);
					Faction.messenger.SendRequestWare(req);
					if (req.provider != null)
					{
						dist += req.distance;
						if (del.creator == null || dist <= del.distance)
						{
							del.Clear();
							del.priority = priority;
							del.distance = dist;
							del.provider = req.provider;
							del.ware = w;
							del.wareAmount = (short)req.finalAmount;
							del.isNeeded = isNeeded;
							del.creator = this;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// A Civilian carrier on an unfinished site with no other deliveries can be claimed to claim
	/// footprint tiles. The delivery carries no ware, only the creator.
	/// </summary>
	private void HandleBuildingPreparation(Delivery del)
	{
		if (del.carrier.HasComponent<Civilian>() == false)
			return;
		
		if (deliveries.Count > 0)
			return;

		int dist = tile.DistanceTo(del.carrier.tile);
		int priority = DeliveryPriority(Ware.NONE, null, 0, dist);

		if (priority > del.priority || (priority == del.priority && dist < del.distance))
		{
			if (AreAllTilesPrepared() == false)
			{
				del.Clear();
				del.priority = priority;
				del.distance = dist;
				del.creator = this;
			}
		}
	}

	/// <summary>
	/// The carrier-bidding entry point. Carriers go to site preparation first, then road-connected
	/// maintenance, then ware deliveries. Construction sites stop bidding once they have two
	/// deliveries. Complete storehouse-class buildings never start default deliveries; they act
	/// only as providers.
	/// </summary>
	void AssignCarrier(Delivery del)
    {
		if (disabled || (complete == false && deliveries.Count > 1))
			return;

		if (AreAllTilesPrepared() == false)
        {
			if (deliveries.Count == 0)
				HandleBuildingPreparation(del);

			return;
		}

		if (IsConnectedByRoad() == false)
			return;

		if (complete)
        {
			if (Hitpoints < MaxHitpoints || fireSeverity > 0)
            {
				if (HandleMaintenanceDelivery(del))
					return;
            }
		}

		if (complete == false || (IsHousing() && wares != null) || (classification > BuildingClass.Storehouse && wares != null))
			HandleDefaultDelivery(del);
	}

	/// <summary>
	/// Answers another building's ware request by bidding as provider (`isNeeded`: the requester
	/// wants the ware) or as receiver (the requester offers it). The request keeps the best bid.
	/// </summary>
	void AnswerRequest(WareRequest req)
    {
        if (req.source == this.tile)
            return;

		if (wares == null)
			return;

		if (req.requiresRoadConnection)
        {
			if (IsConnectedByRoad() == false || IsConnectedByRoad(req.source.building) == false)
				return;
        }

		if (wares.TryGetValue(req.ware, out WareInfo wareInfo))
		{
			if (req.isNeeded == false && wareInfo.isDisabled)
				return;

			// A disabled building treats its inputs as outputs, so they can be taken away.
			// Production inputs are never given away, and outputs are never accepted.
			bool isInput = !disabled && wareInfo.isInput;
			if ((req.isNeeded && isInput && classification > BuildingClass.Storehouse) || (!req.isNeeded && !isInput))
				return;

			int space = GetSpaceForWare(req.ware, wareInfo);
			bool needsNewWare = (wareInfo.max == 255 && classification > BuildingClass.Storehouse) || space > 0;
			if ((req.isNeeded && wareInfo.available > 0) || (!req.isNeeded && needsNewWare))
			{
				int distance = this.tile.DistanceTo(req.source);
				int priority = DeliveryPriority(req.ware, wareInfo, space, distance);
				int amount = req.wareAmount;

				// Shortfall lowers the bid. For example, a request for 5 with only 2 available
				// scores 3 lower and offers 2.
				if (req.isNeeded && req.wareAmount > wareInfo.available)
				{
					int deletedAmount = req.wareAmount - wareInfo.available;
					priority -= deletedAmount;
					amount = wareInfo.available;
				}
				else if (!req.isNeeded && req.wareAmount > space)
				{
					int deletedAmount = req.wareAmount - space;
					priority -= deletedAmount;
					amount = space;
				}

				if (amount > 5)
					amount = 5;

				if (priority > req.priority || (priority == req.priority && distance < req.distance))
				{
					req.provider = this;
					req.provider2 = null;
					req.priority = priority;
					req.distance = distance;
					req.finalAmount = amount;
				}
			}
		}
	}

	/// <summary>
	/// Construction with priority set, or ware-less jobs (maintenance, preparation), score 5. Other
	/// construction scores 4. Storehouse-class buildings score 0 and very distant targets 1.
	/// Otherwise the score is (amount + 1) / 5 + 1 using integer division: 9 units give 3, 0 units
	/// give 1.
	/// </summary>
	private int DeliveryPriority(Ware w, WareInfo info, int space, int distance)
	{
		if (complete == false && priority == true || w == Ware.NONE)
			return 5;
		else if (complete == false)
			return 4;
		else
	    {
			if (classification <= BuildingClass.Storehouse)
				return 0;

			if (distance >= 64 * 64)
				return 1;

			int amount;
			if (info.isInput == true)
				amount = space;
			else
				amount = info.available;

			int finalDistance = ((amount + 1) / 5) + 1;

			return finalDistance;
		}
	}

	public void AddDelivery(Delivery d)
	{
		deliveries.Add(d);
	}

	public void RemoveDelivery(Delivery d)
	{
		if (deliveries == null)
        {
			Debug.LogError(string.Format("Exception: {0} tried to remove delivery from a destroyed {1}", d.carrier.Id, Type));
			return;
        }

		deliveries.Remove(d);
	}

	/// <summary>
	/// Determines if the building is completed.
	/// </summary>
	/// <returns><c>true</c> if this instance is completed; otherwise, <c>false</c>.</returns>
	public bool AreAllTilesPrepared()
    {
		if (tile.building != this)
			return false;
		for (int i = 0; i < collision.Length; i++)
        {
			if (collision[i].building != this)
				return false;
        }

		return true;
    }

	/// <summary>
	/// Determines whether there is any tile prepared already.
	/// </summary>
	/// <returns><c>true</c> if there is any tiles prepared; otherwise, <c>false</c>.</returns>
	public bool AreAnyTilesPrepared()
    {
		if (tile.building == this)
			return true;
		for (int i = 0; i < collision.Length; i++)
        {
			if (collision[i].building == this)
				return true;
        }

		return false;
    }

	/// <summary>
	/// Returns the sprite stage as text. It returns null while any tile is unclaimed or no material
	/// has arrived. A sprite named in more than one group is handled by the first matching group.
	/// </summary>
	public string GetBuildStage()
    {
		if (AreAllTilesPrepared() == false)
			return null;

		string proto = Prototypes.buildingPrototypes[Type].sprite;

		#region TWO
		if (proto == "Mine" || proto == "StonecuttersHut")
		{
			if (complete)
				return "1";
			else
				return "0";
		}
		#endregion TWO

		#region SINGLES
		if (IsHousing() && wares != null && complete)
			return "3";
		#endregion SINGLES

		float howManyStages = 4f;

        #region THREE

        if (proto == "Aviary" || proto == "Gallows" || proto == "JesterFestival" || proto == "Fleshworks")
        {
            if (complete)
                return "3";
            else
                howManyStages = 3f;
        }
        #endregion THREE

        #region TWO
        else if (proto == "FishingLodge" || proto == "JesterFestival" ||  proto == "Gallows" || proto == "MagicTent" ||
                 proto == "JewelryShop" || proto == "Stocks" || proto == "Gibbet")
        {
            if (complete)
                return "2";
            else
                howManyStages = 2f;
        }
        #endregion TWO

        #region ONE

        else if (proto == "FoodShop" || proto == "ClothingShop" || proto == "FurnitureShop" ||
			classification == BuildingClass.Well)
		{
			if (complete)
				return "1";
			else
				howManyStages = 1f;
		}
		#endregion ONE

		if (complete)
		{
			if (classification == BuildingClass.Storehouse)
				return Mathf.Min(4 + ((TotalAmountOfWares(false) + 89) / 90), 8).ToString();
			else
				return howManyStages.ToString();
		}
		else
	    {
			float capacity = 0;
			float current = 0;

			foreach (Ware w in wares.Keys)
			{
				WareInfo info = wares[w];
				capacity += info.max;
				current += info.available;
			}

			if (current <= 0)
				return null;

			// Construction progress maps delivered material onto the stages. For example, 11 of 20
			// units with 4 stages gives floor(2.2) = "2".
			return Mathf.Clamp(Mathf.FloorToInt((current / capacity) * howManyStages), 0, 4).ToString();
		}

    }

    #endregion WARES_&_RESOURCES

    #region SPECIALSTUFF
    /// <summary>
    /// Determines whether this instance has road path (from kings castle) using the roadnetwork previous generated.
    /// Network is generated everytime a new road is setup.
    /// </summary>
    /// <returns><c>true</c> if this instance is connected by road path; otherwise, <c>false</c>.</returns>
    public bool IsConnectedByRoad()
    {
		// Decorations never need roads. Buildings without an entrance need any border tile on a
		// road network; others need `outsideTile` on one.
		if (RequiresRoadConnection() == false)
			return true;

		if (HasEnrance() == false)
        {
			// setting true right away since we assume that all edges of the building as short as possible
			for (int i = 0; i < border.Length; i++)
			{
				if (border[i].roadNetwork != null)
					return true;
			}

			return false;
        }

		return outsideTile.roadNetwork != null;
    }

	/// <summary>
	/// Both buildings must touch the same road network. Each side uses its border tiles if it has
	/// no entrance, otherwise its `outsideTile`.
	/// </summary>
	private bool IsConnectedByRoad(Building with)
	{
		if (RequiresRoadConnection() == false || with.RequiresRoadConnection() == false)
			return true;

		if (HasEnrance() == false && with.HasEnrance() == false)
        {
			// setting true right away since we assume that all edges of the building as short as possible
			for (int i = 0; i < border.Length; i++)
			{
				for (int j = 0; j < with.border.Length; j++)
				{
					if (border[i].roadNetwork != null && border[i].roadNetwork == with.border[j].roadNetwork)
						return true;
				}
			}

			return false;
		}

		if (with.HasEnrance() == false)
        {
			if (outsideTile.roadNetwork != null)
			{
				for (int i = 0; i < with.border.Length; i++)
				{
					if (with.border[i].roadNetwork == outsideTile.roadNetwork)
						return true;
				}
			}

			return false;
        }

		if (HasEnrance() == false)
        {
			if (with.outsideTile.roadNetwork != null)
			{
				for (int i = 0; i < border.Length; i++)
				{
					if (border[i].roadNetwork == with.outsideTile.roadNetwork)
						return true;
				}
			}

			return false;
        }

		return outsideTile.roadNetwork != null && with.outsideTile.roadNetwork == outsideTile.roadNetwork;
    }

	public bool RequiresRoadConnection()
    {
		return classification != BuildingClass.Decoration;
    }

	/// <summary>
	/// Gets the delivery tile, this tile is dynamic, since a building can have multiple entrace points (border).
	/// </summary>
	/// <returns>The delivery tile.</returns>
	/// <param name="u">Unit that will do the delivery.</param>
	public Tile GetDeliveryTile(Unit u)
	{
		// A finished entrance building takes deliveries at its anchor tile. A site prefers the
		// closest border tile on the carrier's road network, then any closest border tile, then
		// `outsideTile`.
		if (HasEnrance())
        {
			if (complete)
				return tile;

			Tile retValue = Misc.GetClosestTileWithRoadwork(u.tile, border, u.tile.roadNetwork, true, true);
			if (retValue == null)
				retValue = Misc.GetClosestTile(u.tile, border, true, false);
			if (retValue == null)
				retValue = outsideTile;
			return retValue;
        }


		if (RequiresRoadConnection() == false)
			return Misc.GetClosestTile(u.tile, border, true, true);

		return Misc.GetClosestTileWithRoadwork(u.tile, border, u.tile.roadNetwork, true, true);
	}

	public Tile GetQuitDeliveryTile(Unit u)
	{
		return outsideTile;
	}

	/// <summary>
	/// Returns the anchor first, then footprint tiles in order, picking the first not yet claimed;
	/// returns null when all are claimed.
	/// </summary>
	public Tile GetUnpreparedTile()
    {
		if (tile.building != this)
			return tile;

		for (int i = 0; i < collision.Length; i++)
        {
			if (collision[i].building != this)
				return collision[i];
        }

		return null;
    }
	#endregion SPECIALSTUFF

	#region CITIZENS

	/// <summary>
	/// Goes through the seven food wares (ids 14 to 20) starting after the shared cursor, and takes
	/// one unit from the first in stock. With `reserveOnly`, the unit moves to reserved instead of
	/// being consumed. For example, a cursor of 6 wraps to 0, so ware 14 is checked first.
	/// </summary>
	public bool TryGetFood(out Ware food, bool reserveOnly = false)
    {
		// 14 - 20
		int howManyFoodProducts = 7;

		for (int i = 0; i < howManyFoodProducts; i++)
        {
			shuffleId++;

			if (shuffleId >= howManyFoodProducts)
				shuffleId = 0;

			Ware w = (Ware)(14 + shuffleId);

			if (wares.TryGetValue(w, out WareInfo wareInfo) && wareInfo.available > 0)
			{
				wareInfo.available--;
				if (reserveOnly)
					wareInfo.reserved++;

				if (cbOnWaresChange != null)
					cbOnWaresChange(this, w);

				food = w;
				return true;
			}
		}

		food = Ware.NONE;
		return false;
    }
    
	/// <summary>
	/// The same rotation over the three drink wares (ids 21 to 23). A cursor left at 6 by food
	/// lookups wraps to 0 on its first step.
	/// </summary>
	public bool TryGetDrink(out Ware drink, bool reserveOnly = false)
    {
		// 21 - 23
		int howManyFoodProducts = 3;

		for (int i = 0; i < howManyFoodProducts; i++)
        {
			shuffleId++;

			if (shuffleId >= howManyFoodProducts)
				shuffleId = 0;

			Ware w = (Ware)(21 + shuffleId);

			if (wares.TryGetValue(w, out WareInfo wareInfo) && wareInfo.available > 0)
			{
				wareInfo.available--;
				if (reserveOnly)
					wareInfo.reserved++;

				if (cbOnWaresChange != null)
					cbOnWaresChange(this, w);

				drink = w;
				return true;
			}
		}

		drink = Ware.NONE;
		return false;
    }

    /// <summary>
    /// Seeks a home for request's unit to live in.
    /// </summary>
    /// <param name="req">Request.</param>
    void AssignInhabitant(HomeRequest req)
    {
		// AI-controlled units are offered only housing; other units only non-housing buildings
		// (such as those with a `UnitTrainer`). Among buildings with space, the least occupied
		// wins, and ties keep the earlier candidate.
		if (IsThereSpace() == false)
			return;
		if (req.inhabitant.IsAIControlled())
		{
			if (IsHousing() == false)
				return;
		}
		else
	    {
			if (IsHousing() == true)
				return;
	    }

		if (req.potentialHabitat == null || req.potentialHabitat.inhabitants.Count > this.inhabitants.Count)
			req.potentialHabitat = this;
	}

	/// <summary>
	/// Gets the first inhabitant.
	/// </summary>
	/// <returns>The first inhabitant.</returns>
	public Unit Inhabitant(int index = 0)
	{
		if (inhabitants == null || inhabitants.Count == 0)
			return null;

		if (index < 0 || index >= inhabitants.Count)
			return null;

		return inhabitants[index];
	}

	public bool TryGetInhabitant(int index, out Unit u)
	{
		if (inhabitants == null || inhabitants.Count == 0 || index < 0 || index >= inhabitants.Count)
		{
			u = null;
			return false;
		}

		u = inhabitants[index];
		return true;
	}

	public int GetIndexOfInhabitant(Unit u)
	{
		return inhabitants.IndexOf(u);
	}

	/// <summary>
	/// Adds an inhabitant to this instance.
	/// </summary>
	/// <param name="u">Unit to add inside.</param>
	public void AddInhabitant(Unit u)
	{
		// Capacity limits every class except storehouse-class, whose list starts with capacity 0
		// and grows as caravans are added.
		if (u != null && (inhabitants.Count < inhabitants.Capacity || classification <= BuildingClass.Storehouse))
		{
			inhabitants.Add(u);
			if (cbOnStateChange != null)
				cbOnStateChange(this);
		}
	}

	/// <summary>
	/// Removes already existing inhabitant.
	/// </summary>
	/// <param name="u">Unit to remove.</param>
	public void RemoveInhabitant(Unit u)
	{
		if (inhabitants.Contains(u))
		{
			inhabitants.Remove(u);
			if (cbOnStateChange != null)
				cbOnStateChange (this);
		}
	}

	/// <summary>
	/// Determines whether inside of this instance there's this unit.
	/// </summary>
	/// <returns><c>true</c> if this instance has inhabitant the specified u; otherwise, <c>false</c>.</returns>
	/// <param name="u">Unit to check.</param>
	public bool HasInhabitant(Unit u)
	{
		return inhabitants.Contains(u);
	}

	/// <summary>
	/// For example, with 4 slots, `maxWorkerSlots` 2 and an `inhabitantType`, a building with 2
	/// occupants is full. Single-slot buildings ignore `maxWorkerSlots`.
	/// </summary>
	bool IsThereSpace()
	{
		if (inhabitants != null)
			return inhabitants.Count < inhabitants.Capacity && (inhabitantType == null || (inhabitants.Capacity == 1 || inhabitants.Count < maxWorkerSlots));

		return false;
	}

	/// <summary>
	/// Gets the max amount of inhabitants for this house.
	/// </summary>
	/// <returns>The max amount of inhabitants for this house.</returns>
	public int MaxInhabitants()
	{
		if (inhabitants == null)
			return 0;

		return inhabitants.Capacity;
	}

	/// <summary>
	/// Returns how many inhabitants this house has.
	/// </summary>
	/// <returns>Amount of inhabitants this house has.</returns>
	public int HowManyInhabitants()
	{
		if (inhabitants == null)
			return 0;
	    
		return inhabitants.Count;
	}

    public Unit GetFirstInhabitantAtHome()
    {
        for (int i = 0; i < inhabitants.Count; i++)
		{
            // Returns the first occupant that is slacking and standing on the anchor tile.
            if (inhabitants[i].State == State.Slacking && inhabitants[i].tile == tile)
                return inhabitants[i];
        }

		return null;
    }

	public void IterateInhabitants(Action<Unit> action)
	{
		if (inhabitants != null)
		{
			for (int i = 0; i < inhabitants.Count; i++)
			{
				if (action != null)
					action(inhabitants[i]);
			}
		}
	}
	#endregion CITIZENS

	#region JOBS

	void AssignWorker(WorkplaceRequest req)
	{
		if (disabled)
			return;

		if (IsThereSpace() == false)
			return;

		// Accepts a request for this exact worker type, or an untyped request if this building
		// hires at all. It replaces the current candidate if closer or less staffed, so the result
		// can depend on the order buildings are asked.
		if ((req.inhabitant != null && req.inhabitant.Type == inhabitantType) || (req.inhabitant == null && inhabitantType != null))
		{
			int dist = tile.DistanceTo(req.source);
			if (req.potentialHabitat == null || dist < req.distance || req.potentialHabitat.HowManyInhabitants() > HowManyInhabitants())
			{
				req.potentialHabitat = this;
				req.distance = dist;
			}
		}
	}

	void ShuffleJobId()
	{
		shuffleId++;
		if (shuffleId >= jobs.Length)
			shuffleId = 0;
	}

	/// <summary>
	/// Gets a job.
	/// </summary>
	/// <returns>The job.</returns>
	public Job GetJob(Unit worker)
	{
		if (jobs == null || jobs.Length == 0)
			return null;

		if (jobs[0].type == JobType.Inside_Feed_Cattle || jobs[0].type == JobType.Inside_Cull_Cattle)
		{
			// Both recipe wares of the feeding job must be in stock.
			if (jobs[0].recipe == null || jobs[0].recipe.Length == 0 || GetWareCount(jobs[0].recipe[0]) <= 0 || GetWareCount(jobs[0].recipe[1]) <= 0)
				return null;

			if (TryGetAnimalType(out Ware result) == false)
				return null;

			bool isFull = true;
			bool isEmpty = false;


			byte randomId = 0;
			List<byte> animalsToBeCulled = new List<byte>();

			// `isEmpty` becomes true when any product of the cull job is already full (available +
			// reserved reaching max).
			for (int i = 0; i < jobs[1].products.Length; i++)
			{
				if (wares.TryGetValue(jobs[1].products[i], out WareInfo info))
				{
					if (info.available + info.reserved >= info.max)
						isEmpty = true;
				}
				else
				{
					Debug.LogError(string.Format("{0} does not contain {1}", Type, jobs[1].products[i]));
					return null;
				}
			}
			int value = Constants.animalGrainRequirements[result];
			for (int i = 0; i < animals.Length; i++)
			{
				if (animals[i] < value)
				{
					isFull = true;
				}
			}

			if (isFull == false && isEmpty == true)
				return null;

			// With no full cull product, every slot is a candidate. Otherwise only slots still
			// below the grain requirement are, so grown animals are not culled into a full store.
			for (int i = 0; i < animals.Length; i++)
			{
				if (isEmpty == false)
				{
					animalsToBeCulled.Add((byte)i);
				}
				else if (isFull == true && isEmpty == true)
				{
					if (animals[i] < value)
					{
						animalsToBeCulled.Add((byte)i);
					}
				}
			}

			if (animalsToBeCulled.Count > 0)
			{
				if (World.isMultiplayer)
				{
					if (requestWhichAnimalToTakeCareOf != null)
						requestWhichAnimalToTakeCareOf(this, worker, animalsToBeCulled);
					return null;
				}

				
				randomId = animalsToBeCulled[UnityEngine.Random.Range(0, animalsToBeCulled.Count)];
				Job theAnimalToBeCulled;
				// A chosen animal at or above the requirement is culled and gets the cull job.
				// Otherwise it grows and gets the feed job.
				if (animals[randomId] >= value)
				{
					CullAnimal(randomId);
					theAnimalToBeCulled = new Job(jobs[1]);
				}
				else
				{
					GrowAnimal(randomId);
					theAnimalToBeCulled = new Job(jobs[0]);
				}
				theAnimalToBeCulled.Initiliaze(this);
				return theAnimalToBeCulled;
				

			}
			else
				return null;
		}

		else
		{
			// Wraps around the job list starting at the cursor. For example, with 3 jobs and a
			// cursor of 2, the order is 2, 0, 1. The cursor can be as high as 6 after food
			// lookups, so one subtraction can leave the index out of range; such indices are
			// logged and skipped.
			for (int i = shuffleId; i < jobs.Length + shuffleId; i++)
			{
				//check if we can produce something
				int index = i;
				if (index >= jobs.Length)
					index -= jobs.Length;

				if (classification == BuildingClass.Woodcutters && mode == 1)
				{
					if (index == 1)
						continue;
				}

				if (index < 0 || index >= jobs.Length)
				{
					Debug.LogError(string.Format("{0} trying to iterate through job {1}", this, index));
					continue;
				}

				if (jobs[index].HasSpaceForProducts(wares) == false)
					continue;

				//check if we have anything to produce the products
				if (jobs[index].HasWaresForRecipe(wares) == false)
					continue;

				// Advances the cursor by one, not to this index, before returning.
				ShuffleJobId();

				// RETURN A COPY
				Job job = new Job(jobs[index]);
				if (jobs[index].RequiresRandomness() && World.isMultiplayer)
				{
					if (job.Initiliaze(this) == false)
						return null;
					if (requestWorkerRecieveJob != null)
						requestWorkerRecieveJob(this, worker, job, index);
					return null;
				}

				if (job.Initiliaze(this) == true)
					return job;
                else
                {
					// Shows the empty-mine notice only to the local faction, at most once per
					// timer period.
					if (Faction == Faction.LocalFaction)
					{
						if (notificationTimer <= 0f && classification == BuildingClass.Mine)
						{
							World.me.SendGenericNotification(TextTable.getValue("EmptyMineNotification"), null, tile);
							notificationTimer = 120f;
						}
					}
					return null;
                }
						
			}

			ShuffleJobId();
			return null;
		}
	}

	/// <summary>
	/// Returns false when there are no jobs at all.
	/// </summary>
	public bool AllJobsAreInside()
    {
		if (jobs == null || jobs.Length == 0)
			return false;

		for (int i = 0; i < jobs.Length; i++)
        {
			if (jobs[i].IsInside() == false)
				return false;
        }

		return true;
    }
    #endregion JOBS

    #region WARES/RESOURCES
    public bool ContainsWare(Ware w)
	{ return wares != null && wares.ContainsKey(w); }

	/// <summary>
	/// Housing never displays its wares.
	/// </summary>
	public bool ShowsWares()
	{ return wares != null && wares.Count > 0 && IsHousing() == false; }
	
	/// <summary>
	/// Sets the ware count of a building (amount of wares currently inside).
	/// </summary>
	/// <param name="w">W.</param>
	/// <param name="amount">Amount.</param>
	public void SetWareCount(Ware w, int amount)
	{
		if (amount < 0)
			return;

		if (wares.TryGetValue(w, out WareInfo info))
		{
			// Unlimited (255) wares are set directly. Others are capped so that the new available
			// plus reserved plus ordered never exceeds max.
			if (info.max == 255)
				info.available = amount;
			else
			{
				int result = info.reserved + info.ordered;
				info.available = Mathf.Min(amount, Mathf.Max(info.max - result, 0));
			}
			
			if (cbOnWaresChange != null)
				cbOnWaresChange(this, w);
		}
	}
	
	/// <summary>
	/// Adds the ware to the building.
	/// </summary>
	/// <param name="w">W.</param>
	/// <param name="amount">Amount.</param>
	public void AddWare(Ware w, int amount)
	{
		// Coins, knowledge and mana go straight to the faction 1:1 and never enter the building.
		if (w == Ware.Coins)
		{
			Faction.Coins += amount;
			return;
		}
		else if (w == Ware.Knowledge)
		{
			Faction.Knowledge += amount;
			return;
		}
		else if (w == Ware.Mana)
		{
			Faction.Mana += amount;
			return;
		}

		if (wares.TryGetValue(w, out WareInfo info))
		{
			if (classification <= BuildingClass.Storehouse && w != Ware.Coins)
				amount = Mathf.Min(amount, customValue - TotalAmountOfWares(false));
			if (info.max == 255) // should only be used for coins / infinite stock items
				info.available = Mathf.Max(info.available + amount, 0);
			else
				info.available = Mathf.Clamp(info.available + amount, 0, info.max);
			if (cbOnWaresChange != null)
				cbOnWaresChange(this, w);
		}
    }

    /// <summary>
    /// The production path. Knowledge counts 10 per unit and mana 50, and each stored unit adds its
    /// price to the faction score. Unlike `AddWare`, there is no cap at max.
    /// </summary>
    public void CreateWare(Ware w, int amount)
    {
        if (w == Ware.Coins)
        {
            Faction.Coins += amount;
            return;
        }
        else if (w == Ware.Knowledge)
        {
            Faction.Knowledge += amount * 10;
            return;
        }
        else if (w == Ware.Mana)
        {
            Faction.Mana += amount * 50;
            return;
        }

        if (wares != null && wares.TryGetValue(w, out WareInfo info))
        {
			this.Faction.Score += Constants.WarePrice(w) * amount;
            info.available += amount;

            if (cbOnWaresChange != null)
                cbOnWaresChange(this, w);
        }
    }

	/// <summary>
	/// Uses a ware instantlly (like feeding a mine).
	/// </summary>
	/// <returns><c>true</c>, if ware was used, <c>false</c> if building didn't have that amount of resources.</returns>
	/// <param name="w">Ware to be used.</param>
	/// <param name="amount">Amount to use.</param>
	public bool UseWare(Ware w, int amount)
	{
		// Coins are deducted from the faction, yet the method reports false.
		if (w == Ware.Coins)
        {
			Faction.Coins -= amount;
			return false;
        }

		if (wares != null && wares.TryGetValue(w, out WareInfo info))
		{
			// All or nothing: nothing is used when stock is short.
			if (info.available < amount)
				return false;

			info.available -= amount;

			if (cbOnWaresChange != null)
				cbOnWaresChange(this, w);

			return true;
		}

		return false;
	}
	
	/// <summary>
	/// Drops a ware that was ordered.
	/// </summary>
	/// <param name="w">Ware to be dropped.</param>
	/// <param name="amount">Amount to drop.</param>
	public void DropWare(Ware w, int amount)
	{
		// Turns an incoming order into stock, clamped to what was ordered.
		if (wares != null && wares.TryGetValue(w, out WareInfo info))
		{
			if (info.ordered < amount)
			{
				Debug.LogError(string.Format("EXCEPTION: Trying to drop more ({0} {1}) into {2} than ordered ({3})", amount, w, this, info.ordered));
				amount = info.ordered;
			}

			info.ordered -= amount;

			info.available += amount;

			if (cbOnWaresChange != null)
				cbOnWaresChange(this, w);

			// On an unfinished site, the wares are its construction costs, so reaching max on all
			// of them completes the building with no save data.
			if (complete == false)
			{
				bool readyToComplete = true;
				foreach (Ware key in wares.Keys)
				{
					if (wares[key].available < wares[key].max)
						readyToComplete = false;
				}

				if (readyToComplete == true)
					Complete();
				else
					if (cbOnProgressUpdate != null)
					cbOnProgressUpdate(this);
			}
		}
	}

	/// <summary>
	/// Takes a ware from a building (carrier job).
	/// </summary>
	/// <returns>The ware.</returns>
	/// <param name="w">Ware to be taken.</param>
	/// <param name="amount">Amount of ware to be taken.</param>
	public Ware TakeWare(Ware w, int amount)
	{

		// Carriers take only from reserved stock, so `ReserveWare` must come first. The ware is
		// returned even when the take fails.
		if (wares != null && wares.TryGetValue(w, out WareInfo info))
		{
			if (info.reserved < amount)
			{
				Debug.LogError(string.Format("EXCEPTION: {0}: tried to take {1} {2} when has only {3}", this, amount, w, info.reserved));
				return w;
			}


			info.reserved -= amount;

			if (cbOnWaresChange != null)
				cbOnWaresChange(this, w);
		}

		return w;
	}

	/// <summary>
	/// Moves stock from available to reserved for a pending pickup. For coins it deducts from the
	/// faction.
	/// </summary>
	public void ReserveWare(Ware w, int amount)
	{
		if (w == Ware.Coins)
        {
			Faction.Coins -= amount;
			return;
        }

		if (wares != null && wares.TryGetValue(w, out WareInfo info))
		{
			if (info.available < amount)
            {
				Debug.LogError(string.Format("EXCEPTION: {0}: tried to reserve {1} {2} when has only {3}", Type, amount, w, info.available));
				return;
            }

			info.available -= amount;
			info.reserved += amount;
		}
	}

	/// <summary>
	/// The reverse of `ReserveWare`, without any checks.
	/// </summary>
	public void UnreserveWare(Ware w, int amount)
	{
		if (w == Ware.Coins)
        {
			Faction.Coins += amount;
			return;
        }

		if (wares != null && wares.TryGetValue(w, out WareInfo info))
		{
			info.available += amount;
			info.reserved -= amount;
		}
	}
	
	/// <summary>
	/// Ordered units count against free space in `GetSpaceForWare` until `DropWare` turns them into
	/// stock.
	/// </summary>
	public void OrderWare(Ware w, int amount)
	{
		if (w == Ware.Coins)
        {
			Faction.Coins -= amount;
			return;
        }

		if (wares != null && wares.TryGetValue(w, out WareInfo info))
			info.ordered += amount;
	}

	public void UnorderWare(Ware w, int amount)
	{
		if (w == Ware.Coins)
        {
			Faction.Coins += amount;
			return;
        }

		if (wares != null && wares.TryGetValue(w, out WareInfo info))
			info.ordered -= amount;
	}

	public int GetWareCount(Ware w)
	{
		if (w == Ware.Coins)
			return Faction.Coins;
	    
		if (wares != null && wares.TryGetValue(w, out WareInfo info))
		{
			return info.available;
		}
		return 0;
	}

	public int GetReservedCount(Ware w)
	{
		if (wares != null && wares.TryGetValue(w, out WareInfo info))
		{
			return info.reserved;
		}
		return 0;
	}

	public int GetWareMaxCount(Ware w)
	{
		if (wares != null && wares.TryGetValue(w, out WareInfo info))
		{
			return info.max;
		}
		return 0;
	}

	public bool HasAnyWares()
	{
		if (wares != null)
		{
			foreach (WareInfo ware in wares.Values)
			{
				if (ware.available > 0)
					return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Storehouse-class buildings report shared free space whatever the ware, even one they do not
	/// list.
	/// </summary>
	public int GetWareSpace(Ware w)
	{
		if (classification <= BuildingClass.Storehouse)
			return customValue - TotalAmountOfWares(false);

		if (wares != null && wares.TryGetValue(w, out WareInfo info))
		{
			return info.max - info.available - info.reserved - info.ordered;
		}
		return 0;
	}

	public bool IsWareAnInput(Ware w)
	{
		return wares != null && wares.TryGetValue(w, out WareInfo info) && info.isInput;
	}

	public bool IsWareDisabled(Ware w)
	{
		return wares != null && wares.TryGetValue(w, out WareInfo info) && info.isDisabled;
	}

	public void ToggleWare(Ware w)
	{
		if (wares != null && wares.TryGetValue(w, out WareInfo info))
			info.isDisabled = !info.isDisabled;
	}

	public void IterateOverWares(Action<Ware, WareInfo> iterator)
	{
		if (wares != null)
		{
			foreach (Ware w in wares.Keys)
			{
				iterator(w, wares[w]);
			}
		}
	}
	
	public int GetWareTypesCount()
	{
		if (wares != null)
			return wares.Count;
		return 0;
	}

	/// <summary>
	/// Position in the dictionary's enumeration order, or -1.
	/// </summary>
	public int IndexOfWare(Ware w)
	{
		if (wares != null)
		{
			int i = 0;
			foreach (Ware have in wares.Keys)
			{
				if (have == w)
					return i;
				i++;
			}
		}

		return -1;
	}
	
	/// <summary>
	/// Moves wares between a storehouse-class building and its first inhabitant's `Transporter`. A
	/// negative amount unloads the caravan, limited by what it carries and the free building
	/// capacity. A positive amount loads the caravan, up to 100 units in total. For example, a
	/// caravan holding 90 can take at most 10.
	/// </summary>
	public void TransferCaravanWares(Ware w, int amount)
	{
		if (wares == null || classification > BuildingClass.Storehouse || (w == Ware.Coins && classification == BuildingClass.Storehouse))
			return;

		Transporter caravan = Inhabitant()?.GetComponent<Transporter>();

		if (caravan != null && wares.TryGetValue(w, out WareInfo info))
		{
			if (amount < 0)
			{
				amount = Mathf.Min(caravan.GetWareCount(w), -amount);
				if (amount == 0)
					return;

				int space = TotalAmountOfWares(false);
				int st =  customValue - space;
				if (st == 0)
					return;

				if (st < amount)
				{
					info.available += st;
					caravan.AddWare(Inhabitant(), w, -st);
				}
				else
				{
					info.available += amount;
					caravan.AddWare(Inhabitant(), w, -amount);
				}
			}
			else if (amount > 0 && info.available > 0)
			{
				if (info.available == 0)
					return;

				amount = Mathf.Min(info.available, amount);
				if (amount == 0)
					return;

				int space = caravan.TotalAmount();
				int st = 100 - space;
				if (st == 0)
					return;

				if (st < amount)
				{
					caravan.AddWare(Inhabitant(), w, st);
					info.available -= st;
				}
				else
				{
					caravan.AddWare(Inhabitant(), w, amount);
					info.available -= amount;
				}
			}

			if (cbOnWaresChange != null)
				cbOnWaresChange(this, w);
		}
	}

	/// <summary>
	/// Each stocked ware type adds its satisfaction once, however many units are stored.
	/// </summary>
	public sbyte GetMealSatisfaction()
	{
		int satisfaction = 0;
		foreach (Ware w in wares.Keys)
		{
			if (wares[w].available > 0)
				satisfaction += Constants.GetSatisfactionFromItem(w);
		}

		return (sbyte)satisfaction;
	}

	public bool HasMeal()
	{
		if (wares == null)
			return false;

		return wares.Keys.Any(w => (Constants.IsFoodWare(w) || Constants.IsDrinkWare(w)) && wares[w].available > 0);
	}
	
	/// <summary>
	/// By default counts reserved and ordered units too, which is how storehouse capacity is
	/// measured.
	/// </summary>
	public int TotalAmountOfWares(bool availableOnly = false)
	{
		if (wares == null)
			return 0;
	    
		int retValue = 0;

		foreach (WareInfo w in wares.Values)
		{
			if (availableOnly)
				retValue += w.available;
			else
				retValue += w.available + w.reserved + w.ordered;
		}

		return retValue;
	}
	
	/// <summary>
	/// Ordered units are not counted. A building without wares counts as full.
	/// </summary>
	public bool IsFull()
	{
		if (wares != null)
		{
			foreach (Ware w in wares.Keys)
			{
				if (wares[w].available + wares[w].reserved < wares[w].max)
					return false;
			}
		}
		
		return true;
	}
	#endregion WARES/RESOURCES

	#region ANIMALS

	/// <summary>
	/// Tries to return the animal type from job list.
	/// </summary>
	/// <returns><c>true</c>, if get animal type was successful, <c>false</c> otherwise.</returns>
	/// <param name="animalType">Animal type.</param>
	public bool TryGetAnimalType(out Ware animalType)
    {
		if (jobs != null)
		{
			if(jobs.Length > 0)
			{		
				if(jobs[0].products != null && jobs[0].products.Length > 0)
				{
					animalType = jobs[0].products[0];
					return true;
				}
				else if (jobs.Length > 1)
                {
					if (jobs[1].products != null && jobs[1].products.Length > 0)
					{
						animalType = jobs[1].products[0];
						return true;
					}
				}
			}
		}

		Debug.LogError(string.Format("EXCEPTION: {0} has no valid animal type", this));
		animalType = Ware.NONE;
		return false;
	}

	public void GrowAnimal(int id)
	{
		// Only the upper bound is checked.
		if (id >= animals.Length)
		{
			Debug.LogError("Id(" + id + ") is greater than 4");
			return;
		}
	
		if (TryGetAnimalType(out Ware animalType))
		{
			// Milk or egg yield is looked up by the animal's growth count before it is
			// incremented.
			if (animalType == Ware.Cows)
			{
				CreateWare(Ware.Milk, Constants.cowMilkValues[animals[id]]);
			}
			else if (animalType == Ware.Chickens)
			{
				CreateWare(Ware.Eggs, Constants.chickenEggValues[animals[id]]);
			}

			animals[id]++;
			if (cbAnimalChange != null)
				cbAnimalChange(this, id, animals[id]);

		}
	}

	public void CullAnimal(int id)
	{
		if (id >= animals.Length)
		{
			Debug.LogError("Id(" + id + ") is greater than 4");
			return;
		}

		if (TryGetAnimalType(out Ware animalType))
		{
			animals[id] = 0;

			if (cbAnimalChange != null)
				cbAnimalChange(this, id, animals[id]);
		}
	}

	/// <summary>
	/// in case of server trigger for client
	/// </summary>
	/// <param name="id"></param>
	/// <returns></returns>
	public int GetAnimalVal(int id)
	{
		if (id >= animals.Length)
		{
			Debug.LogError("Id(" + id + ") is greater than 4");
			return 0;
		}
		
		return animals[id];
	}

	public int GetMaxAmountOfAnimals()
	{
		if (animals == null)
			return 0;

		return animals.Length;
	}

	/// <summary>
	/// Counts slots whose growth value is above zero.
	/// </summary>
	public int GetCurrAmountOfAnimals()
	{
		if (animals == null)
			return 0;

		int res = 0;

		for (int i = 0; i < animals.Length; i++)
		{
			if (animals[i] > 0)
				res++;
		}

		return res;
	}

	public string GetTypeOfAnimal()
	{
		if (jobs[0].products != null)
			return jobs[0].products[0].ToString();
		else if (jobs[1].products != null)
			return jobs[1].products[0].ToString();

		Debug.LogError("Unknown type of animal");
		return "unknown";
	}

	#endregion ANIMALS
	
	#region GATE

	/// <summary>
	/// Opens the gate.
	/// </summary>
	public void OpenGate()
	{
		// `customValue` becomes a 30-tick open timer. The tick handler is added only when the gate
		// was closed; otherwise the timer is simply restarted.
		if (customValue <= 0)
		{
			customValue = 30;
			if (cbOnStateChange != null)
				cbOnStateChange(this);
			World.me.cbTick += GateTick;
		}
		else
			customValue = 30;
	}

	void GateTick(int tickCount)
	{
		// Counts down to 1 and then waits until the anchor tile, the first footprint tile and
		// border entries 2 to 5 hold no unit standing inside this building. Only then does the
		// gate close and the tick handler stop.
		if (customValue == 1)
		{
			if (tile.unit != null || collision[0].unit != null)
				return;
			for (int i = 2; i <= 5; i++)
			{
				if (border[i].unit?.tile.building == this)
					return;
			}
			customValue = 0;
			if (cbOnStateChange != null)
				cbOnStateChange(this);
			World.me.cbTick -= GateTick;

		}
		else
			customValue--;
	}
	#endregion GATE
	
	#region EDITOR

	/// <summary>
	/// Determines whenever placement on tile when rotated or not is valid. It goes through collision and border and checks if the tiles have any conflits, such as whether 
	/// a building is already placed on the tile or whether the tile can be possibly walked (doodad such as Mountains or Trees are unwalkable). 
	/// </summary>
	/// <returns><c>true</c> if this instance is placement valid; otherwise, <c>false</c>.</returns>
	/// <param name="on">Tile where the building is trying to be placed.</param>
	/// <param name="faction">Faction that is trying to place the building.</param>
	/// <param name="rotated">If set to <c>true</c> the building will be placed rotated 90 degrees clock-wise.</param>
	public bool IsPlacementValid(Tile on, Faction faction, bool rotated)
	{
		if (on == null)
			return false;

		// Every collision and border entry of the prototype's pathmap must pass the prototype's
		// per-tile check at the rotated offset.
		BuildingPrototype proto = Prototypes.buildingPrototypes[Type];
		for (int i = 0; i < proto.pathmap.collision.Length; i++)
		{
			if (proto.IsPlacementValid(proto.pathmap.collision[i], proto.pathmap.collision[i].tile(on.X, on.Y, rotated), faction, rotated) == false)
				return false;
		}

		for (int i = 0; i < proto.pathmap.border.Length; i++)
		{
			if (proto.IsPlacementValid(proto.pathmap.border[i], proto.pathmap.border[i].tile(on.X, on.Y, rotated), faction, rotated) == false)
				return false;
		}
		return true;
	}

	public virtual bool IsPlacementValid(Collision col, Tile on, Faction faction, bool rotated)
	{
		// Rejects unclaimed or unwalkable tiles, tiles with tilework, buildings or plans, and
		// blocking doodads (mines are exempt from doodads). It also rejects tiles fogged for
		// humans after tick 0. Marshland is rejected except for decorations; shallows, deeper
		// water and water edges are always rejected.
		if (on == null || on.tilework != null || on.building != null || on.MovementCost == 0 ||
			(faction != null && faction.myPlans.GetPlansAt(on.X, on.Y) != null) ||
			(on.doodad != null && on.doodad.IsWalkable() == false && classification != BuildingClass.Mine) ||
			(faction != null && World.me.gameTick > 0 && faction.type == FactionType.Human && World.me.fogManager.IsMasked(on.X, on.Y, faction.Id)) ||
            (classification != BuildingClass.Decoration && on.Type == TileType.Marshland || on.Type == TileType.Shallows || on.Type >= TileType.ShallowWater || on.IsWaterEdge()))
			return false;

		return true;
	}

	public bool IsPlacementValid(Border bor, Tile on, Faction faction, bool rotated)
	{
		// Tower areas may fall off the map but must not overlap a garrison, or a class-None
		// building or plan.
		if (bor.type == Border.Type.TowerArea)
		{
			if (on == null)
				return true;

			if ((on.building != null && (on.building.classification == BuildingClass.BuildableGarrison || on.building.classification == BuildingClass.None)) || 
				(faction.myPlans.TryGetPlans(on.X, on.Y, out Structure s) && (s.classification == BuildingClass.BuildableGarrison || s.classification == BuildingClass.None)))
				return false;
			else
				return true;
		}
		else if (bor.type == Border.Type.SeaRequired)
		{
			if (on == null) return false;
			Lake lake = World.me.GetLakeAtTile(on);
			if (lake == null) return false;
			return lake.IsSea();
		}

		// When `World.data` is null, an entrance building's border tile at (-1, 0) must be a road,
		// accept a Trail, or already hold plans.
		if (on == null || (World.data == null && bor.x == -1 && HasEnrance() && bor.y == 0 &&
			!on.IsRoad() && !Prototypes.tileworkPrototypes["Trail"].IsPlacementValid(on, faction) &&
			faction.myPlans.GetPlansAt(on.X, on.Y) == null))
			return false;

		switch (bor.type)
		{
		case Border.Type.SeaRequired:
			return on.IsWater();
		case Border.Type.MountainRequired:
			return on.doodad != null && on.doodad.Type == "Mountain_4x4";
		default:
			// Base buildings refuse adjacency, so any neighbouring building or plan blocks
			// placement unless its type overrides `AllowsBuildAdjacency`.
			if ((on.building != null && !on.building.AllowsBuildAdjacency(this)) || (faction != null && faction.myPlans.TryGetPlans(on.X, on.Y, out Structure s) && !s.AllowsBuildAdjacency(this)))
				return false;
			break;
		}
		return true;
	}

	public override bool AllowsBuildAdjacency(Building b)
	{
		return false;
	}
	#endregion EDITOR

	#region OTHER

	/// <summary>
	/// Wells accumulate 3 per tick in rain, 2 otherwise, and nothing in drought. Each 800 becomes
	/// one water when there is room. At 2 per tick that is one unit per 400 ticks. When full, the
	/// counter keeps rising.
	/// </summary>
	void GenerateWater(int tickCount)
	{
		if (World.me.Weather != Weather.Drought)
		{
			if (World.me.Weather == Weather.Raining)
				customValue += 3;
			else
				customValue += 2;

			if (customValue >= 800)
			{
				if ((wares[Ware.Water].available + wares[Ware.Water].reserved < wares[Ware.Water].max))
				{
					CreateWare(Ware.Water, 1);
					customValue -= 800;
				}
			}
		}
	}

	/// <summary>
	/// `Complete` calls this with no argument. `World.me.cbBuildingCompleted` calls it with each
	/// completed building.
	/// </summary>
	void RegisterShop(Building b = null)
	{
		// register if the completed building is housing that belongs to the same faction as this
		// if the building is null this method was called when just now being placed
		if (b == null || (b.Faction == Faction && b.HasComponent<Housing>()))
		{
			// optimization: no justification to search the entire faction's buildings since only those within range can be affected
			World.me.IterateCircle(center, Constants.GetShopRadius(Prototypes.buildingPrototypes[Type]),
				(Tile t) => { if (t.building != null && t.building.complete == true && t.building.TryGetComponent<Housing>(out Housing h)) h.RegisterShop(this); }, false);
		}
	}
	#endregion OTHER

	#region FIRE
	
	/// <summary>
	/// Clamps the change so severity stays within 0 to 200. For example, 190 plus 20 applies +10.
	/// Ignition sets `fireTimer` to 1 so the first tick already steps the fire. Reaching 0 stops
	/// the tick handler.
	/// </summary>
	public void ChangeFireSeverity(int value)
    {
		if (value < 0 && -value > fireSeverity)
			value = -fireSeverity;
		else if (value > 0 && value + fireSeverity > 200)
			value = 200 - fireSeverity;

		if (value == 0)
			return;

		if (fireSeverity == 0 && value > 0)
        {
			fireTimer = 1;
			World.me.cbTick += TickFire;
		}
		fireSeverity = (byte)(fireSeverity + value);

		if (fireSeverity == 0)
			World.me.cbTick -= TickFire;

		if (cbFireSeverityChange != null)
			cbFireSeverityChange(this, fireSeverity, value);
	}
	
	public bool IsOnFire()
	{
		return fireSeverity > 0;
	}

	/// <summary>
	/// After each step the timer restarts at 255, so the next step comes after 255 minus severity
	/// ticks. For example, severity 55 steps every 200 ticks. Each step costs 5 hitpoints. Rain
	/// lowers severity by 25; otherwise fires at 100 or more grow by 2 and at 50 or more by 1.
	/// </summary>
	void TickFire(int tickCount)
    {
		fireTimer--;
		if (fireTimer <= fireSeverity)
        {
			if(World.me.Weather == Weather.Raining)
				ChangeFireSeverity(-25);
			else if (fireSeverity >= 100)
				ChangeFireSeverity(2);
			else if (fireSeverity >= 50)
				ChangeFireSeverity(1);
			fireTimer = 255;
			Hitpoints -= 5;
		}
    }

	#endregion FIRE

	void ImproveWorkTick(int tickCount)
    {
		customValue--;
		if (customValue <= 0)
			World.me.cbTick -= ImproveWorkTick;
	}

	/// <summary>
	/// Relies on `House1` to `House4` being consecutive enum values.
	/// </summary>
	public bool IsHousing()
	{ return classification >= BuildingClass.House1 && classification <= BuildingClass.House4; }

	public bool IsCultural()
	{ return classification == BuildingClass.Entertainer || classification == BuildingClass.Opressor; }

	public bool IsSelectable()
	{ return classification != BuildingClass.Decoration; }

	/// <summary>
	/// Reads the Walkable flag from the pathmap entry at the same index as the tile. Tiles outside
	/// the footprint return false.
	/// </summary>
	public bool IsCollisionWalkable(Tile t)
	{
		BuildingPrototype proto = Prototypes.buildingPrototypes[this.Type];
		for (int i = 0; i < collision.Length; i++)
		{
			if (collision[i] == t)
				return (proto.pathmap.collision[i].type & Collision.Type.Walkable) == Collision.Type.Walkable;
		}
		return false;
	}

	/// <summary>
	/// Unlike `IsCollisionWalkable`, this needs the type to equal Walkable exactly, with no other
	/// flags.
	/// </summary>
	public bool IsRoad(int index)
	{ return Prototypes.buildingPrototypes.TryGetValue(Type, out BuildingPrototype proto) && index < proto.pathmap.collision.Length && proto.pathmap.collision[index].type == Collision.Type.Walkable; }

	public virtual bool HasEnrance()
	{ return Prototypes.buildingPrototypes[Type].hasEntrance; }

    #region RESEARCH
    /// <summary>
    /// Sets a tick countdown that `ImproveWorkTick` decrements to zero.
    /// </summary>
    public void ImproveWork(ushort duration)
    {
        customValue = duration;
        World.me.cbTick += ImproveWorkTick;
    }

	#endregion

	#region NETWORK
	/// <summary>
	/// Raised by `GetJob` in multiplayer instead of choosing an animal locally.
	/// </summary>
	public  event Action<Building, Unit, List<byte>> requestWhichAnimalToTakeCareOf;
	public event Action<Building, Unit, Job, int> requestWorkerRecieveJob;
	public void TriggerStateChange()
    {
		if (cbOnStateChange != null)
			cbOnStateChange(this);
    }
	#endregion NETWORK

	/// <summary>
	/// Writes this building into the save. Unfinished buildings record exactly which tiles they
	/// have claimed; complete ones let each component add its own data.
	/// </summary>
	protected virtual void Save(UnifiedData data)
    {
		BuildingData newData = new BuildingData(Id, this.Faction.Id, tile.X, tile.Y, Type, lifeTimer, rotated, Hitpoints,
			complete, wares, disabled, mode, shuffleId, customValue, fireSeverity, fireTimer, maxWorkerSlots);

        if (animals != null)
            newData.animals = animals;

        if (complete == false)
        {
            List<int> tilesX = new List<int>();
            List<int> tilesY = new List<int>();

            if (tile.building == this)
            {
                tilesX.Add(tile.X);
                tilesY.Add(tile.Y);
            }

            for (int i = 0; i < collision.Length; i++)
            {
                if (collision[i].building == this)
                {
                    tilesX.Add(collision[i].X);
                    tilesY.Add(collision[i].Y);
                }
            }

            newData.tilesX = tilesX.ToArray();
            newData.tilesY = tilesY.ToArray();
        }
		else // only complete buildings can have components
        {
			for (int i = 0; i < components.Count; i++)
			{
				components[i].Save(newData);
			}
        }

		data.objectData.buildings.Add(newData);
    }
}
