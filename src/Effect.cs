/*
 * Runs a timed effect on one tile, counting its timer down once per world tick and firing a
 * behaviour-specific action when the timer reaches chosen values. Only one action branch can fire
 * per tick. At zero the effect removes its tick subscription and raises cbOnDestroyed. In
 * multiplayer, unit damage is raised through requestDamage instead of being applied here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Effect
{
	[NonSerialized]
	public Tile tile;
	/// <summary>
	/// Coordinates are kept because tile is not serialized; the copy constructor resolves the tile
	/// again from them.
	/// </summary>
	private int x;
	private int y;

	private ushort timer;
	public string behavior;

	public Effect(Tile tile, ushort duration, string behavior)
	{
		this.tile = tile;
		this.x = tile.X;
		this.y = tile.Y;
		timer = duration;
		this.behavior = behavior;

		World.me.cbTick += Tick;
	}

	public Effect(Effect original)
	{
		x = original.x;
		y = original.y;
		tile = World.me.GetTile(x, y);
		timer = original.timer;
		behavior = original.behavior;
		World.me.cbTick += Tick;
	}

	private void Tick(int tickCount)
	{
		timer -= 1;

		// Burns a unit on the tile every 20 ticks; MaxHitpoints 5 gives 10 + 50 = 60 raw damage
		// before CalculateDamageTakenFrom.
		if (behavior == "FireBig" && tile.unit != null && timer % 20 == 0)
		{
			int damage = 10 + (tile.unit.MaxHitpoints * 10);

			if (World.isMultiplayer)
			{
				requestDamage?.Invoke(tile.unit, damage);
			}
			else
			{
				tile.unit.Hitpoints -= tile.unit.CalculateDamageTakenFrom(damage);
			}
		}
		else if (timer == 16 && behavior == "Thunder")
		{
			// Holds the buildings already struck, so a building spanning several tiles of the
			// circle is damaged once.
			List<Building> dealtDamageTo = new List<Building>();

			World.me.IterateCircle(tile, Prototypes.spells["Thunder"].areaOfEffect, t =>
			{
				if (t.unit != null)
				{
					int damage = 200 + (t.unit.MaxHitpoints * 50);
					if (World.isMultiplayer)
					{
						requestDamage?.Invoke(t.unit, damage);
					}
					else
					{
						t.unit.Hitpoints -= t.unit.CalculateDamageTakenFrom(damage);
					}
				}

				if (t.building != null && dealtDamageTo.Contains(t.building) == false)
				{
					dealtDamageTo.Add(t.building);
					// Deals a quarter of maximum hitpoints, capped at 50; a maximum of 120 gives
					// 30. Fire is added only if the building survives.
					t.building.Hitpoints -= Mathf.Min(t.building.MaxHitpoints / 4, 50);

					if (t.building.Hitpoints > 0)
					{
						t.building.ChangeFireSeverity(15);
					}
				}
			});
		}else if(timer == 20 && behavior == "Downpour")
		{
			World.me.IterateCircle(tile, Prototypes.spells["Downpour"].areaOfEffect, t =>
			{
				if(t.building != null)
				{
					t.building.ChangeFireSeverity(-255);
				}
			});

			// Also removes FireBig effects around the tile.
			World.me.DestroyEffects(tile, 5, "FireBig");
        }
		else if(timer == 2 && behavior == "CorpseExplosion")
		{
			World.me.IterateCircle(tile, Prototypes.spells["CorpseExplosion"].areaOfEffect, t =>
			{
				if (t.unit != null)
				{
					if (World.isMultiplayer)
					{
						requestDamage?.Invoke(t.unit, 150);
					}
					else
					{
						t.unit.Hitpoints -= t.unit.CalculateDamageTakenFrom(150, false);
					}
				}
			});
		}else if(timer % 20 == 0 && behavior == "DiseaseCloud")
		{
			World.me.IterateCircle(tile, Prototypes.spells["SummonPlagueCloud"].areaOfEffect, t =>
			{
				if (t.unit != null && t.unit.IsOrganic && t.unit.HasModifier(ModifierType.Disease) == false)
				{
					t.unit.AddBuff("Severe_Disease", 4800, 60);
				}
			});
        }

        if (timer <= 0)
        {
            // An expiring spike effect also removes its spike pit tilework.
            if (behavior == "Spikes")
            {
                if (tile.tilework?.Type == "Spike_Pit")
                {
                    tile.tilework.Destroy();
                }
            }
            Destroy();
        }
	}

    public void Destroy()
    {
		World.me.cbTick -= Tick;
		cbOnDestroyed?.Invoke(this);
    }

	public event Action<Unit, int> requestDamage;
	public event Action<Effect> cbOnDestroyed;
}
