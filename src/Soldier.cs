/*
 * Holds a melee unit near a post tile. Once it stands at its destination and is not fighting, it
 * subscribes to every passable tile within five tiles and attacks units that enter or already
 * stand there. It counts the tiles it enters away from the post and is pulled back after nine. It
 * also walks back every 20 idle ticks if displaced. Each new order makes its destination the post,
 * and the counter and post are saved as three ints.
 */
using UnityEngine;
using Newtonsoft.Json;
using System.Collections.Generic;

public class Soldier : u_Component {
	Unit me;
	Tile ogTile;
	int tileCounter;
	Tile[] registeredTiles;
	public Direction orderedDirection;

	public Soldier() {

	}

	// Copy
	public override u_Component Copy(Unit me, UnitPrototype proto) {
		return new Soldier(me);
	}

	private Soldier(Unit me) {
		this.me = me;
		ogTile = me.tile;
		orderedDirection = me.Direction;
		me.cbOnOrdered += OnOrdered;
		me.cbOnEnterTile += OnEnterNewTile;

		// Runs both handlers once, so a fresh copy adopts its current destination as the post and
		// scans its surroundings at once.
		OnOrdered(me);
		OnEnterNewTile(me, me.tile);
	}

	// Die
	public override void Die(Unit me) {
		// Aggro treats a null me as a signal to drop its tile subscriptions and do nothing.
		this.me = null;
		me.cbOnOrdered -= OnOrdered;
		me.cbOnEnterTile -= OnEnterNewTile;
		UnregisterTiles();
	}

	// on ordered
	private void OnOrdered(Unit me) {
		ogTile = me.destTile;
	}

	private void OnEnterNewTile(Unit me, Tile lastTile) {
		// Ranged units skip the scan and the leash but still turn back to the ordered facing
		// below.
		if(!me.HasClassification(UnitClass.Ranged)) {
			if(me.State != State.Fighting && me.tile == me.destTile) {
				RegisterTiles(me);
				for(int i = 0; i < registeredTiles.Length; i++) {
					if(registeredTiles[i] != null) {
						Aggro(registeredTiles[i].unit, null);
						if(me.HasEnemy()) {
							break;
						}
					}
				}
			}

			// Counts tiles entered while the destination is not the post. For example, if the unit
			// chases an enemy off the post, the ninth step triggers the return, provided it is
			// moving or idle. The counter resets only on that return.
			if(me.destTile != ogTile) {
				tileCounter++;
				if(tileCounter >= 9) {
					if(me.State == State.Moving || me.State == State.Idle) {
						me.AbandonFight(true);
						me.MoveTo(ogTile);
						tileCounter = 0;
					}
				}
			}
		}

		if(me.tile == me.destTile && me.State != State.Fighting && !me.HasEnemy()) {
			me.Direction = orderedDirection;
		}
	}

	private void RegisterTiles(Unit me) {
		// Dropping the previous subscriptions first keeps each tile at one Aggro handler from this
		// soldier.
		UnregisterTiles();
		
		registeredTiles = World.me.GetCircle(me.tile, 5, (Tile t) => {
			return t.edges != null && t.edges.Count > 0 && t.MovementCost > 0;
		});

		for(int i = 0; i < registeredTiles.Length; i++) {
			if(registeredTiles[i] != null) {
				registeredTiles[i].cbOnUnitEnter += Aggro;
			}
		}
	}

	private void UnregisterTiles() {
		if(registeredTiles != null) {
			for(int i = 0; i < registeredTiles.Length; i++) {
				if(registeredTiles[i] != null) {
					registeredTiles[i].cbOnUnitEnter -= Aggro;
				}
			}
			registeredTiles = null;
		}
	}

	private void Aggro(Unit enemy, Tile lastTile) {
		if(me == null) {
			UnregisterTiles();
			return;
		}
		
		if(enemy == null 
		|| me.IsHidden 
		|| me.HasEnemy() 
		|| enemy.State == State.Dead
		|| enemy.IsHidden == true
		|| enemy.CanBeAttackedBy(me) == false
		|| me.tile != me.destTile
		|| (me.IsHidden && !me.attack.isRanged)
		|| me.HasModifier(ModifierType.Paused)) {
			return;
		}

		// Only idle or moving units take a new target, so a channelling unit is left alone.
		if(me.State == State.Idle || me.State == State.Moving) {
			me.SetTarget(enemy);
		}
	}

	// Update
	public override void Tick(Unit me, int tickCount) {
		if(me.tile != ogTile && me.State == State.Idle && tickCount % 20 == 0) {
			me.MoveTo(ogTile);
		}
	}

	public override void Load(Unit me, UnitData data, List<DeliveryData> loadedDeliveries, List<Widget> loadedWidgets, List<Tilework> loadedTileworks, List<Doodad> loadedDoodads) {
		int[] d = data.componentData["Soldier"];

		tileCounter = d[0];
		ogTile = World.me.GetTile(d[1], d[2]);
	}
	public override void Save(UnitData data) {
		data.componentData.Add("Soldier", new int[] {tileCounter, ogTile.X, ogTile.Y});
	}
}
