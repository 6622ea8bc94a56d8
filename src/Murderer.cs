/*
 * Sends a unit after the nearest AI-controlled, visible unit of a chosen faction. While the unit
 * is idle, a victim is picked again every 20 ticks. After five kills the unit walks to that
 * faction's signpost tile and is removed on arrival. Only the chosen faction is saved, as its Id
 * or -1.
 */
using UnityEngine;
using Newtonsoft.Json;
using System.Collections.Generic;

public class Murderer : u_Component {
	Faction targetFaction;
	byte killCount;

	public Murderer() {

	}

	// Copy
	public override u_Component Copy(Unit me, UnitPrototype proto) {
		return new Murderer(me);
	}

	private Murderer(Unit me) {
		me.cbOnKillUnit += OnKill;
	}

	public override void Die(Unit me) {
		me.cbOnKillUnit -= OnKill;
		me.cbOnEnterTile -= LeaveMap;
	}

	public override void Tick(Unit me, int tickCount) {
		if(tickCount % 20 == 0 && me.State == State.Idle && targetFaction != null) {
			SetTargetFaction(me, targetFaction);
		}
	}

	// public method
	public void SetTargetFaction(Unit me, Faction faction) {
		if(me.State != State.Fighting) {
			Unit victim = null;
			int bestDist = 0;

			faction.myUnits.Iterate((Unit u) => {
				if(u.IsAIControlled() && !u.IsHidden) {
					int dist = u.nextTile.DistanceTo(me.nextTile);
					// Keeps the strictly closest candidate by nextTile distance, so on a tie the
					// first unit iterated wins.
					if(victim == null || bestDist > dist) {
						victim = u;
						bestDist = dist;
					}
				}
			});
			
			if(victim != null) {
				me.SetTarget(victim);
				me.attackMode = AttackOrderMode.AttackMove;
			}
		}
		// Stored even while fighting, so Tick can retry the choice once the unit is idle again.
		targetFaction = faction;
	}

	private void OnKill(Unit me, Unit victim) {
		killCount++;
		// From the fifth kill on, each kill sends the unit to the signpost again. Nothing happens
		// if there is no target faction or it has no signpost.
		if(killCount >= 5 && targetFaction != null && targetFaction.signpost != null) {
			me.MoveTo(targetFaction.signpost.tile);
			me.cbOnEnterTile += LeaveMap;
		}
	}
	private void LeaveMap(Unit me, Tile lastTile) {
		// Removal waits until the entered tile is the move's destination, so tiles passed on the
		// way are ignored.
		if(me.tile == me.destTile) {
			me.Remove();
		}
	}

	public override void Load(Unit me, UnitData data, List<DeliveryData> loadedDeliveries, List<Widget> loadedWidgets, List<Tilework> loadedTileworks, List<Doodad> loadedDoodads) {
		// An index outside 0 to MaxFactionSlots-1, including the saved -1, leaves targetFaction
		// null.
		if(data.componentData.TryGetValue("Murderer", out int[] d) && d[0] >= 0 && d[0] < Faction.MaxFactionSlots) {
			targetFaction = Faction.AllFactions[d[0]];
		}
	}
	public override void Save(UnitData data) {
		data.componentData.Add("Murderer", new int[] {targetFaction != null ? targetFaction.Id : -1});
	}
}
