/*
 * Produces creeps for the unit's faction, up to maxCount alive at a time. A countdown runs only
 * while below the cap. At zero it creates a creep, sends it to a reachable tile within 25 tiles of
 * the spawner and tracks it. The creep's death callback then removes it from the list.
 */
using UnityEngine;
using Newtonsoft.Json;
using System.Collections.Generic;

public class Spawner : u_Component {
    public string[] creepTypes;
    public int maxCount;

	List<Unit> spawnedCreeps;
	public int timeBetweenSpawns;
	int timer;

	public Spawner() {
	}

	// Copy
	public override u_Component Copy(Unit me, UnitPrototype proto) {
		return new Spawner(me, proto.GetComponent<Spawner>());
	}

	private Spawner(Unit me, Spawner proto) {
		spawnedCreeps = new List<Unit>(maxCount);
		creepTypes = proto.creepTypes;
		timeBetweenSpawns = timer = proto.timeBetweenSpawns;
		this.maxCount = proto.maxCount;
	}

	// die
	public override void Die(Unit me) {
		// UnregisterCreature removes index 0 on each pass, so the loop ends when the list is
		// empty.
		while(spawnedCreeps.Count > 0) {
			UnregisterCreature(spawnedCreeps[0]);
		}
	}

	// update
    public override void Tick(Unit me, int tickCount) {
		if(spawnedCreeps.Count < maxCount) {
			timer--;
			if(timer <= 0) {
				// The type cycles with the game tick: with three types, tick 7 picks index 1.
				Unit creature = World.me.CreateUnit(me.Faction, creepTypes[(World.me.gameTick) % creepTypes.Length], me.tile);
				if(creature == null) {
					Debug.LogError($"EXCEPTION: Creature failed to spawn at {me.tile}");
					return;
				}

				Tile[] nbs = World.me.GenericFloodfill(me.tile, (Tile t1, Tile t2) => {
				return (t1.edges != null 
    				&& t1.edges.Contains(t2)
    				&& t2 != me.tile
    				&& t2.DistanceTo(me.tile) <= 25
				);
				});

				// The timer stays at or below zero here, so the next tick tries again.
				if(nbs == null) {
					return;
				}

				
				// The destination is spread by tick and creature Id; with 10 tiles, tick 7 and Id
				// 5 pick tile 2.
				creature.MoveTo(nbs[(World.me.gameTick + creature.Id) % nbs.Length]);
				timer = timeBetweenSpawns;
				spawnedCreeps.Add(creature);
				creature.cbOnDeath += UnregisterCreature;
				creature.TriggerOrderCallback();
			}
		}
	}

	private void UnregisterCreature(Unit creautre) {
		creautre.cbOnDeath -= UnregisterCreature;
		spawnedCreeps.Remove(creautre);
	}
}
