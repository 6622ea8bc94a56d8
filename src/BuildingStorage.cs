/*
 * Keeps a list of one faction's completed buildings, kept current by world and building callbacks
 * rather than by scanning. Buildings of this faction join the list on completion and leave it on
 * destruction or capture; a capturing faction's storage adds a captured building in its own
 * handler. Queries such as the capitol and the usable storehouses read this list.
 */
using System;
using System.Linq;
using System.Collections.Generic;

public class BuildingStorage
{
	private Faction faction;

	private List<Building> buildings;

	public Building Capitol
	{
		get
		{
			// Linear scan that returns the first capitol in insertion order, or null when the
			// faction has none completed.
			return this.FirstOrDefault((Building b) => b.classification == BuildingClass.Capitol);
		}
	}

	public BuildingStorage(Faction faction)
	{
		this.faction = faction;
		this.buildings = new List<Building>();
		World.me.cbBuildingCreated += this.OnBuildingCreated;
	}

	private void OnBuildingCreated(Building b)
	{
		if (b.Faction == this.faction)
		{
			if (b.complete)
			{
				this.OnBuildingCompleted(b);
			}
			else
			{
				b.cbOnComplete += this.OnBuildingCompleted;
			}
		}
		// These two hooks go on every building, whatever its owner, so that this storage notices
		// when a foreign building is captured into the faction.
		b.cbOnFactionChange += this.OnFactionChanged;
		b.cbOnDestroy += this.OnBuildingDestroyed;
	}

	private void OnBuildingCompleted(Building b)
	{
		this.buildings.Add(b);
		// Detached after the first call, so a building is added only once on completion.
		b.cbOnComplete -= this.OnBuildingCompleted;
	}

	private void OnBuildingDestroyed(Building b)
	{
		// A completed building is in the list. Remove runs before the Capitol lookup in the
		// condition below, so that lookup finds only another capitol, if there is one.
		if (b.complete)
		{
			// A faction that loses its last capitol on a map with the Military condition is defeated.
			if (this.buildings.Remove(b) && b.classification == BuildingClass.Capitol && this.Capitol == null && World.me.HasWinCondition(WinCondition.Military))
			{
				this.faction.ChangeState(false, "You have been defeated.");
			}
		}
		else
		{
			// An unfinished building was never listed, so only its pending completion hook is
			// dropped.
			b.cbOnComplete -= this.OnBuildingCompleted;
		}
		b.cbOnFactionChange -= this.OnFactionChanged;
		b.cbOnDestroy -= this.OnBuildingDestroyed;
	}

	/// <summary>
	/// On a capture, the building is first dropped from the old owner as on its destruction, with the
	/// hooks attached again, and then added for the new owner.
	/// </summary>
	private void OnFactionChanged(Building b, Faction prevFaction)
	{
		if (prevFaction == this.faction)
		{
			this.OnBuildingDestroyed(b);
			b.cbOnFactionChange += this.OnFactionChanged;
			b.cbOnDestroy += this.OnBuildingDestroyed;
		}
		if (b.Faction == this.faction)
		{
			if (b.complete)
			{
				this.OnBuildingCompleted(b);
			}
			else
			{
				b.cbOnComplete += this.OnBuildingCompleted;
			}
		}
	}

	public Building[] GetAvailableStorages()
	{
		// Capitols always qualify. A storehouse qualifies when the faction has no capitol, or when
		// its outside tile is on a non-null road network shared with the capitol's outside tile.
		return (from b in this.buildings
		where b.classification == BuildingClass.Capitol || (b.classification == BuildingClass.Storehouse && (this.Capitol == null || (b.outsideTile.roadNetwork != null && b.outsideTile.roadNetwork == this.Capitol.outsideTile.roadNetwork)))
		select b).ToArray<Building>();
	}

	public Building[] Where(Func<Building, bool> predicate)
	{
		return this.buildings.Where(predicate).ToArray<Building>();
	}

	public Building FirstOrDefault(Func<Building, bool> predicate)
	{
		for (int i = 0; i < this.buildings.Count; i++)
		{
			if (predicate(this.buildings[i]))
			{
				return this.buildings[i];
			}
		}
		return null;
	}

	public int Count()
	{
		return this.buildings.Count;
	}

	public int Count(Func<Building, bool> predicate)
	{
		return this.buildings.Count(predicate);
	}

	public void Iterate(Action<Building> action)
	{
		for (int i = 0; i < this.buildings.Count; i++)
		{
			action(this.buildings[i]);
		}
	}
}
