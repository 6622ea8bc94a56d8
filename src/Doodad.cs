/*
 * Represents an object placed on a tile, such as a crop, tree, fish shoal, mountain or decoration,
 * and drives its lifetime through the world's tick and save events. A constructor claims the tile
 * and any collision tiles from the type's pathmap. It then subscribes growth, fish regeneration or
 * expiry countdowns depending on the type, and Destroy releases the tiles and drops those
 * subscriptions. The available and reserved counters hold work units that workers claim with
 * ReserveWork and consume with Damage. The static checks classify types by name and decide whether
 * a type may be placed on a tile.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public class Doodad
{
	public Tile tile;
	public Tile[] collision;
	/// <summary>
	/// Work units that can still be reserved by a worker.
	/// </summary>
	public byte available;
	/// <summary>
	/// Units claimed by workers but not yet consumed by Damage.
	/// </summary>
	public byte reserved;
	public byte variation;
	/// <summary>
	/// Growth stage; growing types become harvestable on reaching 3.
	/// </summary>
	public byte stage;
	public int Id { get; protected set; }
	public string Type { get; protected set; }
	/// <summary>
	/// Countdown shared by the growth, fish regeneration and expiry handlers; a doodad that is both
	/// growing and temporary decrements this one counter from two handlers.
	/// </summary>
	protected int nextChunk;
	/// <summary>
	/// Length of one growth stage, a quarter of the type's growth timer; copied back into nextChunk
	/// each time a stage completes.
	/// </summary>
	private int chunk;
	public byte growthRate = 1;
	/// <summary>
	/// Saved so that the expiry countdown resumes after loading.
	/// </summary>
	private bool temporary;
	public Ware ore;

	public event Action<Doodad> cbOnDestroyed;
	public event Action<Doodad> cbOnDamaged;
	public event Action<Doodad> cbOnStageChange;
	public event Action<Doodad, string> cbSendGraphicsMessage;

	/// <summary>
	/// Write-only: each assignment is forwarded to the graphics listener as an animation name, and
	/// nothing is stored.
	/// </summary>
	public string Animation
	{
		set
		{
			cbSendGraphicsMessage?.Invoke(this, value);
		}
	}

	public override string ToString()
	{
		return string.Format("{0}({1})", Type, Id);
	}

	/// <summary>
	/// Creates a doodad with a fresh id. A positive timer makes it temporary, destroying it after
	/// that many ticks. For other types the passed stage doubles as the initial available count.
	/// </summary>
	public Doodad(string type, Tile t, byte variation, byte currentStage, int timer)
	{
		Id = World.me.idManager.GetNewObjectId();
		Type = type;
		this.variation = variation;
		stage = currentStage;
        tile = t;

        // Runes never take tile.doodad, so placing one leaves any existing doodad in place; other
        // types destroy the previous owner first.
        if (type != "Rune")
        {
            if (t.doodad != null)
            {
                t.doodad.Destroy();
            }
            t.doodad = this;
        }

        // Multi-tile types mark every tile of their pathmap collision footprint, offset from the
        // anchor tile, as owned by this doodad.
        if (Pathmap(type) != null)
		{
			Collision[] collisionPrototype = Prototypes.pathmaps[Pathmap(type)].collision;
			if (collisionPrototype.Length > 0)
			{
				collision = new Tile[collisionPrototype.Length];

				for(int i = 0; i < collision.Length; i++)
				{
					collision[i] = collisionPrototype[i].tile(tile.X, tile.Y);
					collision[i].doodad = this;
				}
			}
		}

		if (IsGrowing(type))
		{
			InitializeGrowingDoodad();
		}
		else if (type == "Fish")
		{
			World.me.cbTick += RegenerationTick;
			available = 3;
		}
		else
		{
			available = currentStage;
		}

		if (timer > 0)
		{
			temporary = true;
			nextChunk = timer;
			World.me.cbTick += TimerTick;
		}

		World.me.cbSave += Save;
	}

	/// <summary>
	/// Rebuilds a doodad from saved data, keeping the saved id and counters. It claims collision
	/// tiles but does not itself assign tile.doodad for the anchor tile.
	/// </summary>
	public Doodad(DoodadData data)
	{
		Id = data.id;
		Type = data.type;
		variation = data.variation;
		tile = World.me.GetTile(data.x, data.y);
		available = data.available;
		reserved = data.reserved;
		stage = data.stage;

        if (Pathmap(Type) != null)
        {
            Collision[] collisionPrototype = Prototypes.pathmaps[Pathmap(Type)].collision;
            if (collisionPrototype.Length > 0)
            {
                collision = new Tile[collisionPrototype.Length];

                for (int i = 0; i < collision.Length; i++)
                {
                    collision[i] = collisionPrototype[i].tile(tile.X, tile.Y);
                    collision[i].doodad = this;
                }
            }
        }

        if (IsGrowing(data.type))
		{
			InitializeGrowingDoodad();
		}
		else if(data.type== "Fish")
		{
			World.me.cbTick += RegenerationTick;
			available = 3;
		}

		if (data.temporary)
		{
			temporary = true;
			World.me.cbTick += TimerTick;
		}

		// Restored after InitializeGrowingDoodad has reset nextChunk, so a growing crop resumes
		// its partial stage countdown instead of starting it over.
		nextChunk = data.chunk;

		if (data.ore != Ware.NONE)
		{
			ore = data.ore;
		}

		World.me.cbSave += Save;
	}

	/// <summary>
	/// Subscribes GrowthTick and sets the stage length; a growth timer of 400 gives chunk = 100. No
	/// handler can be attached during a constructor, so the stage notification only reaches
	/// listeners when called through ResetGrowth.
	/// </summary>
	private void InitializeGrowingDoodad()
	{
		World.me.cbTick += GrowthTick;
		chunk = Constants.DoodadGrowthTimer[Type] / 4;
		nextChunk = chunk;

		cbOnStageChange?.Invoke(this);
	}

	/// <summary>
	/// Returns a harvested crop to stage 0 with nothing available and restarts growth.
	/// </summary>
	public void ResetGrowth()
	{
		available = 0;
		stage = 0;
		growthRate = 1;
		InitializeGrowingDoodad();
	}

	/// <summary>
	/// Releases the anchor tile only if this doodad still owns it, since a newer doodad may already
	/// have replaced it there.
	/// </summary>
	public virtual void Destroy()
	{
        if (tile.doodad == this)
		{
            tile.doodad = null;
		}

		if (collision != null)
		{
			for(int i = 0; i < collision.Length; i++)
			{
				collision[i].doodad = null;
			}
		}

		// Blocking doodads and trees affect pathing, so the navigation graph around the anchor is
		// rebuilt.
		if (!IsWalkable() || Type == "Tree")
		{
			World.me.graph.RegenerateGraphAt(tile);
		}

		if(Type== "Fish")
		{
			World.me.cbTick -= RegenerationTick;
		}

		// Removing a mountain also removes the buildings standing on its border tiles.
		if (IsMountain())
		{
			Border[] borderPrototype = Prototypes.pathmaps[Pathmap(Type)].border;
			for(int i = 0; i < borderPrototype.Length; i++)
			{
				Tile t = borderPrototype[i].tile(tile.X, tile.Y);
				if (t?.building != null)
				{
					t.building.Remove();
				}
			}
		}


		cbOnDestroyed?.Invoke(this);

		World.me.cbSave -= Save;
		// Removing a handler that was never added has no effect, so this runs for every doodad.
		World.me.cbTick -= TimerTick;

		// GrowthTick unsubscribes itself on reaching stage 3, so only immature doodads still need
		// removing here.
		if (stage < 3)
		{
			World.me.cbTick -= GrowthTick;
		}
	}

	/// <summary>
	/// In a drought, ticks that are multiples of 4 are skipped, giving three-quarter speed; in
	/// rain, ticks that are multiples of 7 count twice. With chunk 100, growthRate 1 and clear
	/// weather, the stage rises every 100 ticks and reaches 3 after 300 ticks from stage 0.
	/// </summary>
	private void GrowthTick(int tickCount)
	{
		if (World.me.Weather != Weather.Drought || tickCount % 4 > 0)
		{
			nextChunk -= growthRate;
		}


		if (World.me.Weather == Weather.Raining && tickCount % 7 == 0)
		{
			nextChunk -= growthRate;
		}


		if (nextChunk <= 0)
		{
			nextChunk = chunk;
            stage += 1;
			cbOnStageChange?.Invoke(this);
		}

		// This check is independent of the increment, so it also catches a doodad that was created
		// already at stage 3.
		if (stage == 3)
		{
			available = 1;
			World.me.cbTick -= GrowthTick;
		}
	}

	/// <summary>
	/// Expiry countdown for temporary doodads: one step per tick, whatever the weather.
	/// </summary>
	private void TimerTick(int tickCount)
	{
		nextChunk -= 1;

		if (nextChunk <= 0)
		{
			Destroy();
		}
	}

	/// <summary>
	/// Refills a shoal one unit at a time up to 3; in a drought only even ticks count. Adding the
	/// timer, instead of assigning it, keeps any overshoot below zero.
	/// </summary>
	private void RegenerationTick(int tickCount)
	{
		if (available >= 3)
		{
			return;
		}

		if (World.me.Weather != Weather.Drought || tickCount % 2 == 0)
		{
			nextChunk -= 1;
		}
		
		if (nextChunk <= 0)
		{
			available += 1;
			nextChunk += Constants.DoodadGrowthTimer[Type];
		}
	}

	public bool IsWalkable()
	{
		return IsWalkable(Type);
	}

	public bool IsDestructible()
	{
		return IsWalkable(Type) == false && IsMountain() == false;
	}

	/// <summary>
	/// Every growing type is walkable; names containing Flower or Remains match as whole families.
	/// </summary>
	public static bool IsWalkable(string type)
	{
		return IsGrowing(type) || type == "Fish" || type == "Ducks" || type == "Stump" || type.Contains("Flower") || type == "Rubble" || type == "Treasure" || type=="Boletus" || type == "Amanita" || type == "Reeds" || type.Contains("Remains") || type == "Lilypads" || type == "Rocks" || type == "Rune";
	}

	/// <summary>
	/// Any name ending in Tree grows, which covers the orchard trees as well as plain trees.
	/// </summary>
	public static bool IsGrowing(string type)
	{
		return type != null && (type.EndsWith("Tree") || type == "Grain" || type== "Flax" || type == "Cabbage" || type=="Wine" || type=="Hops");
	}

	public bool IsMountain()
	{
		return Type== "Mountain_4x4" || Type== "Mountain_2x2" || Type== "Mountain_1x1";
	}

	public bool IsSelectable()
	{
		if(Type == "Mountain_4x4" && (ore != Ware.NONE || World.isEditMode))
		{
			return true;
        }
        if (World.isEditMode && Type == "Treasure")
        {
            return true;
        }
		return false;
	}

	/// <summary>
	/// Consumes one reserved unit. Fish only lose the reservation. Other doodads are destroyed once
	/// both counters reach zero, except mountains, which stay but lose their ore. Example:
	/// available 0 and reserved 1 leaves 0 + 0, so a tree is destroyed. Called with nothing
	/// reserved, it logs an error and destroys the doodad.
	/// </summary>
	public void Damage()
	{
		if (reserved <= 0)
		{
			Debug.LogError("Damaging a doodad without reserved wares");
			Destroy();
			return;
		}

		reserved -= 1;
		if(Type== "Fish")
		{ 
			return;
		}

		if ((reserved + available) <= 0)
		{
			if (IsMountain())
			{
				ore = Ware.NONE;
				cbOnDamaged?.Invoke(this);
			}
			else
			{
				Destroy();
			}
		}
		else
		{
			cbOnDamaged?.Invoke(this);
		}
		
	}

	public void TriggerOnDamaged()
	{
		cbOnDamaged?.Invoke(this);
	}

	/// <summary>
	/// Subscribed in both constructors and removed in Destroy, so only live doodads are written.
	/// </summary>
	protected virtual void Save(UnifiedData data)
	{
        data.objectData.doodads.Add(new DoodadData(Id, tile.X, tile.Y, Type, variation, stage, nextChunk, available, reserved, temporary,ore));
	}

	/// <summary>
	/// Callers need available above zero, since byte arithmetic would wrap 0 to 255.
	/// </summary>
	public void ReserveWork()
	{
		available -= 1;
		reserved += 1;
	}

	public void UnreserveWork()
	{
		available += 1;
		reserved -= 1;
	}
		
	/// <summary>
	/// Maps a type to the pathmap key used for collision and border offsets; Ducks reuse the 2x2
	/// mountain footprint. Null means a single-tile doodad.
	/// </summary>
	public static string Pathmap(string type)
	{
		if (type == "Mountain_4x4")
		{
			return "4x4_0";

		}
		
		if(type== "Mountain_2x2")
		{
			return "2x2_0";
		}
		
		if(type== "Mountain_1x1")
		{
			return "1x1";
		}	

		if(type== "Ducks")
		{
			return "2x2_0";
		}

		return null;
	}

	/// <summary>
	/// Runs the general checks first: a building-free tile whose type is below 81, no unit and no
	/// tree or stump at neighbours 2, 3 and 7 for blocking types, fertile soil for growing types,
	/// and passing pathmap tiles. The per-type switch then decides, and unknown types are rejected.
	/// </summary>
	public static bool IsPlacementValid(string type, Tile on)
	{
		if(on == null || on.building != null || (byte)on.Type >= 81)
		{
			return false;
		}

        Tile[] neighbours = null;

		if (!IsWalkable(type))
		{
            if(on.unit != null)
            {
                return false;
            }

			neighbours = on.GetNeighbours();
			if(neighbours[2]?.doodad?.Type == "Tree" || neighbours[2]?.doodad?.Type == "Stump" ||
			neighbours[3]?.doodad?.Type == "Tree" || neighbours[3]?.doodad?.Type == "Stump" ||
			neighbours[7]?.doodad?.Type == "Tree" || neighbours[7]?.doodad?.Type == "Stump")
			{
				return false;
			}
		}

		if (IsGrowing(type) && !on.IsFertileSoil)
		{
			return false;
		}

		if (Pathmap(type) != null)
		{
			Collision[] collisionPrototype = Prototypes.pathmaps[Pathmap(type)].collision;
			for(int i = 0; i < collisionPrototype.Length; i++)
			{
				Tile t = collisionPrototype[i].tile(on.X, on.Y);
				// Footprint tiles are checked with the strict rules and border tiles with the
				// looser border rules.
				if (!IsPlacementValid(type, t, false))
				{
					return false;
				}
			}

			Border[] borderPrototype = Prototypes.pathmaps[Pathmap(type)].border;
			for (int i = 0; i < borderPrototype.Length; i++)
			{
				Tile t = borderPrototype[i].tile(on.X, on.Y);
				if (!IsPlacementValid(type, t, true))
				{
					return false;
				}
			}
		}

		switch (type)
		{
			case "Tree":
			case "Stump":
				// Trees and stumps need a suitable tile without tilework, plus suitable neighbours
				// 5, 0 and 1; in edit mode the tile must also be empty.
				if (!treePlacement(on) || on.tilework != null || (World.isEditMode && on.doodad != null))
				{
					return false;
				}

				if(neighbours == null)
				{
					neighbours = on.GetNeighbours();
				}

				if(!treePlacement(neighbours[5]) || !treePlacement(neighbours[0]) || !treePlacement(neighbours[1]))
				{
					return false;
				}

                // A stump may not touch a tree or a stump on the tile or in any of the eight
                // neighbours, while a tree only rejects nearby trees.
                if(type == "Stump")
                {
                    if (on.doodad != null && (on.doodad.Type == "Tree" || on.doodad.Type == "Stump") ||
                        neighbours[0]?.doodad != null && (neighbours[0].doodad.Type == "Tree" || neighbours[0].doodad.Type == "Stump") ||
                        neighbours[1]?.doodad != null && (neighbours[1].doodad.Type == "Tree" || neighbours[1].doodad.Type == "Stump") ||
                        neighbours[2]?.doodad != null && (neighbours[2].doodad.Type == "Tree" || neighbours[2].doodad.Type == "Stump") ||
                        neighbours[3]?.doodad != null && (neighbours[3].doodad.Type == "Tree" || neighbours[3].doodad.Type == "Stump") ||
                        neighbours[4]?.doodad != null && (neighbours[4].doodad.Type == "Tree" || neighbours[4].doodad.Type == "Stump") ||
                        neighbours[5]?.doodad != null && (neighbours[5].doodad.Type == "Tree" || neighbours[5].doodad.Type == "Stump") ||
                        neighbours[6]?.doodad != null && (neighbours[6].doodad.Type == "Tree" || neighbours[6].doodad.Type == "Stump") ||
                        neighbours[7]?.doodad != null && (neighbours[7].doodad.Type == "Tree" || neighbours[7].doodad.Type == "Stump"))
                    {
                        return false;
                    }
				}
				else
				{
                    if (on.doodad != null && on.doodad?.Type == "Tree" ||
                        neighbours[0]?.doodad?.Type == "Tree" ||
                        neighbours[1]?.doodad?.Type == "Tree" ||
                        neighbours[2]?.doodad?.Type == "Tree" ||
                        neighbours[3]?.doodad?.Type == "Tree" ||
                        neighbours[4]?.doodad?.Type == "Tree" ||
                        neighbours[5]?.doodad?.Type == "Tree" ||
                        neighbours[6]?.doodad?.Type == "Tree" ||
                        neighbours[7]?.doodad?.Type == "Tree")
                    {
                        return false;
                    }
                }


                return true;

			case "Stone":
				if (neighbours == null)
				{
					neighbours = on.GetNeighbours();
				}

				for (int i = 0; i < neighbours.Length; i++)
				{
					if (neighbours[i] != null && neighbours[i].building != null)
					{
						return false;
					}
				}
				return on.MovementCost > 0 && on.doodad == null;

			case "Grain":
            case "Grain_Remains":
				// Crops need their matching field; the tile must be empty or hold the crop's own
				// remains.
				return on.tilework?.Type == "Grain_Field" && (on.doodad == null || on.doodad.Type=="Grain_Remains");

			case "Flax":
            case "Flax_Remains":
				return on.tilework?.Type == "Flax_Field" && (on.doodad == null || on.doodad.Type == "Flax_Remains");

			case "Cabbage":
			case "Cabbage_Remains":
				return on.tilework?.Type == "Cabbage_Field" && (on.doodad == null || on.doodad.Type == "Cabbage_Remains");

			case "Wine":
				return on.tilework?.Type == "Vineyard" && on.doodad == null;

			case "Hops":
				return on.tilework?.Type == "Hop_Field" && on.doodad == null;

			case "Chestnut Tree":
				return on.tilework?.Type == "Chestnut_Orchard" && on.doodad == null;

			case "Apple Tree":
				return on.tilework?.Type == "Apple_Orchard" && on.doodad == null;

			case "Fish":
			case "Ducks":
				return on.IsWater() && on.doodad == null;

			case "PathBlocker":
				return on.doodad == null;

			case "Rubble":
            case "Ruins":
			case "Rocks":
				return on.MovementCost > 0 && on.doodad == null;

			case "Flowers_Yellow":
			case "Flowers_Red":
			case "Flowers_Blue":
			case "Boletus":
			case "Amanita":
				return on.MovementCost > 0 && on.doodad == null && on.IsFertileSoil;

			case "Reeds":
				if (on.MovementCost == 0 || on.doodad != null)
				{
					return false;
				}

				if(neighbours== null)
				{
					neighbours = on.GetNeighbours();
				}

				if(neighbours[0] == null || neighbours[0].MovementCost == 0 ||
				neighbours[1] == null || neighbours[1].MovementCost == 0 ||
				neighbours[5] == null || neighbours[5].MovementCost == 0)
				{
					return false;
				}

				// Counts marshland among the tile and neighbours 0, 1 and 5, needing 3 of these 4.
				// Example: the tile, 0 and 5 are marsh and 1 is grass, giving 3, so reeds fit.
				byte swampCount = 0;
				if (on.Type == TileType.Marshland)
				{
					swampCount += 1;
				}

				if (neighbours[0]?.Type == TileType.Marshland)
				{
					swampCount += 1;
				}

				if (neighbours[1]?.Type == TileType.Marshland)
				{
					swampCount += 1;
				}

				if (neighbours[5]?.Type == TileType.Marshland)
				{
					swampCount += 1;
				}

				return swampCount >= 3;

			case "Lilypads":
				return on.Type == TileType.ShallowWater && on.doodad == null;

			case "Rune":
				return on.MovementCost > 0;

			case "Mountain_4x4":
			case "Mountain_2x2":
			case "Mountain_1x1":
				// The anchor is also checked with the footprint rules, in addition to the pathmap
				// tiles above.
				return IsPlacementValid(type, on, false);

			case "Treasure":
				return on.MovementCost > 0 && on.doodad == null;
		}

		return false;
	}

	/// <summary>
	/// Footprint tiles must exist, while border tiles may lie off the map and still pass for
	/// mountains and ducks. Duck footprints need water with no doodad. Mountains may cover a mine,
	/// or otherwise need a passable tile free of units and doodads, and their border tiles must
	/// hold no building.
	/// </summary>
	public static bool IsPlacementValid(string type, Tile on, bool border)
	{
		if (border == false && on == null)
		{
			return false;
		}

		switch (type)
		{
			case "Ducks":
				return border == false && on.IsWater() && on.doodad == null || border;

			case "Mountain_4x4":
			case "Mountain_2x2":
			case "Mountain_1x1":
				if (border)
				{
					return on?.building == null;
				}
				else
				{
					return on.building?.classification == BuildingClass.Mine || 
						on.MovementCost != 0 && on.unit == null && on.doodad == null;
				}
		}
		return false;
	}

	/// <summary>
	/// Accepts a tree or stump spot only if it is on the map, passable, without a building and not
	/// Shallows.
	/// </summary>
	private static bool treePlacement(Tile t)
	{
		return t != null && t.MovementCost > 0 && t.building == null && t.Type != TileType.Shallows;
	}
}
