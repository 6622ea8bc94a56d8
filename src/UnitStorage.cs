using System;
using System.Linq;
using System.Collections.Generic;

/// <summary>
/// Keeps the faction's living units. A unit leaves only through its death callback, so the list
/// follows cbOnDeath.
/// </summary>
public class UnitStorage
{
	private Faction faction;

	private List<Unit> units;

	public UnitStorage(Faction faction)
	{
		this.faction = faction;
		this.units = new List<Unit>();
		World.me.cbUnitCreated += this.OnUnitCreated;
	}

	private void OnUnitCreated(Unit u)
	{
		if (u.Faction == this.faction)
		{
			u.cbOnDeath += this.OnUnitDeath;
			this.units.Add(u);
		}
	}

	private void OnUnitDeath(Unit u)
	{
		this.units.Remove(u);
	}

	public int Count()
	{
		return this.units.Count;
	}

	public int Count(Func<Unit, bool> predicate)
	{
		return this.units.Count(predicate);
	}

	public Unit[] Where(Func<Unit, bool> predicate)
	{
		return this.units.Where(predicate).ToArray<Unit>();
	}

	public Unit FirstOrDefault(Func<Unit, bool> predicate)
	{
		return this.units.FirstOrDefault(predicate);
	}

	public void Iterate(Action<Unit> action)
	{
		foreach (Unit u in this.units.ToArray())
		{
			// Walks a copy of the list, so units created by the action are not visited, and units
			// that died meanwhile are skipped. Each living unit gets the action once.
			if (this.units.Contains(u))
			{
				action(u);
			}
		}
	}
}
