/*
 * Maps one faction's unfinished buildings and tileworks onto a world-sized grid, and keeps a list
 * of the unfinished buildings. Creation callbacks add this faction's plans and hook other
 * factions' structures. When a foreign building prepares a tile or a foreign tilework completes,
 * any of this faction's plans in those cells is destroyed. Plans leave the grid on completion or
 * destruction, and a building's cell is also cleared when its own tile is prepared.
 */
using System;
using System.Linq;
using UnityEngine;
using System.Collections.Generic;

public class PlanStorage
{
	private Faction faction;

	private Structure[,] grid;

	private List<Building> plans;

	public PlanStorage(Faction faction)
	{
		this.faction = faction;
		this.grid = new Structure[World.me.width, World.me.height];
		this.plans = new List<Building>();
		World.me.cbBuildingCreated += this.AddPlan;
		World.me.cbTileworkCreated += this.AddPlan;
	}

	public Building FirstOrDefault(Func<Building, bool> predicate)
	{
		return this.plans.FirstOrDefault(predicate);
	}

	public int Count()
	{
		return this.plans.Count;
	}

	public int Count(Func<Building, bool> predicate)
	{
		return this.plans.Count(predicate);
	}

	public void Iterate(Action<Building> iterator)
	{
		if (iterator != null)
		{
			for (int i = 0; i < this.plans.Count; i++)
			{
				iterator(this.plans[i]);
			}
		}
	}

	private void AddPlan(Building b)
	{
		if (b.Faction == this.faction && !b.complete)
		{
			this.plans.Add(b);
			// The main tile and every collision tile point to the same building, so a lookup at
			// any of them finds it.
			this.grid[b.tile.X, b.tile.Y] = b;
			for (int i = 0; i < b.collision.Length; i++)
			{
				this.grid[b.collision[i].X, b.collision[i].Y] = b;
			}
			b.cbOnTilePrepared += this.RemovePlanAt;
		}
		else
		{
			b.cbOnTilePrepared += this.RemoveCollidingPlan;
		}
		b.cbOnDestroy += this.RemovePlan;
		b.cbOnComplete += this.RemovePlan;
	}

	private void RemovePlan(Building b)
	{
		if (b.Faction == this.faction)
		{
			this.plans.Remove(b);
			this.grid[b.tile.X, b.tile.Y] = null;
			for (int i = 0; i < b.collision.Length; i++)
			{
				this.grid[b.collision[i].X, b.collision[i].Y] = null;
			}
		}
		b.cbOnDestroy -= this.RemovePlan;
		b.cbOnComplete -= this.RemovePlan;
		b.cbOnTilePrepared -= this.RemovePlanAt;
	}

	private void AddPlan(Tilework tw)
	{
		if (tw.complete)
		{
			return;
		}
		if (tw.Faction == this.faction)
		{
			this.grid[tw.tile.X, tw.tile.Y] = tw;
			if (tw.classification == BuildingClass.Orchard)
			{
				// An orchard covers the 2 by 2 block reaching to X+1 and Y+1 from its tile; other
				// tileworks cover one cell.
				this.grid[tw.tile.X + 1, tw.tile.Y] = tw;
				this.grid[tw.tile.X, tw.tile.Y + 1] = tw;
				this.grid[tw.tile.X + 1, tw.tile.Y + 1] = tw;
			}
		}
		else
		{
			tw.cbOnComplete += this.RemoveCollidingPlan;
		}
		tw.cbOnComplete += this.RemovePlan;
		tw.cbOnDestroy += this.RemovePlan;
	}

	private void RemovePlan(Tilework tw)
	{
		if (tw.Faction == this.faction)
		{
			this.grid[tw.tile.X, tw.tile.Y] = null;
			if (tw.classification == BuildingClass.Orchard)
			{
				this.grid[tw.tile.X + 1, tw.tile.Y] = null;
				this.grid[tw.tile.X, tw.tile.Y + 1] = null;
				this.grid[tw.tile.X + 1, tw.tile.Y + 1] = null;
			}
		}
		else
		{
			tw.cbOnComplete -= this.RemoveCollidingPlan;
		}
		tw.cbOnComplete -= this.RemovePlan;
		tw.cbOnDestroy -= this.RemovePlan;
	}

	private void RemoveCollidingPlan(Tilework tw)
	{
		// Checks the same 1 or 2 cell square the tilework covers and destroys any plan found
		// there.
		int size = (tw.classification == BuildingClass.Orchard) ? 2 : 1;
		for (int dx = 0; dx < size; dx++)
		{
			for (int dy = 0; dy < size; dy++)
			{
				Structure s = this.grid[tw.tile.X + dx, tw.tile.Y + dy];
				if (s != null)
				{
					s.Destroy();
				}
			}
		}
	}

	private void RemovePlanAt(Tile t)
	{
		// Clears only the prepared cell, so the other cells of a larger building stay mapped until
		// it completes or is destroyed.
		this.grid[t.X, t.Y] = null;
	}

	private void RemoveCollidingPlan(Tile t)
	{
		if (this.grid[t.X, t.Y] != null)
		{
			this.grid[t.X, t.Y].Destroy();
		}
	}

	public bool TryGetPlans(int x, int y, out Structure s)
	{
		s = this.grid[x, y];
		return s != null;
	}

	public Structure GetPlansAt(int x, int y)
	{
		return this.grid[x, y];
	}
}
