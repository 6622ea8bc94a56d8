/*
 * Makes a unit wander near its starting tile. Every 100 ticks spent idle, and only while standing
 * on a tile with graph edges, it moves to a random tile within radius 8 of that tile that has
 * positive movement cost, no building and graph edges. In multiplayer the choice is handed to
 * subscribers of requestWander instead. Save stores the origin's coordinates and the timer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Critter : u_Component {
    Tile originalTile;
    int timer = 100;
    
    public Critter() {}

    public override u_Component Copy(Unit me, UnitPrototype proto) {
        return new Critter(me);
    }

    Critter(Unit me) {
        // The origin is the tile at copy time. Load replaces it with the saved coordinates.
        originalTile = me.tile;
    }

    public override void Die(Unit me) {
        requestWander = null;
    }

    public override void Tick(Unit me, int tickCount) {
        if (me.State == State.Idle) {
            timer--;

            // The timer is re-armed to 100 before wandering, so a new wander happens on every
            // hundredth idle tick.
            if (timer <= 0) {
                timer = 100;
                Wander(me);
            }
        }
    }

    void Wander(Unit me) {
        if (me.tile.edges != null) { // Is on solid ground?
            if (!World.isMultiplayer) {
                Tile[] tiles = World.me.GetCircle(originalTile, 8, t => t.MovementCost > 0 && t.building == null && t.edges != null && t.edges.Count > 0, false);
                
                me.MoveTo(tiles[UnityEngine.Random.Range(0, tiles.Length)], false, Constants.WalkAnimation);
            } else {
                // Nothing moves if no handler is subscribed.
                requestWander?.Invoke(me);
            }
        }
    }

    public override void Save(UnitData data) {
        data.componentData.Add("Critter", new int[] {
            originalTile.X,
            originalTile.Y,
            timer
        });
    }
    
    public override void Load(Unit me, UnitData data, List<DeliveryData> loadedDeliveries, List<Widget> loadedWidgets, List<Tilework> loadedTileworks, List<Doodad> loadedDoodads) {
        int[] args;
        if (data.componentData.TryGetValue("Critter", out args)) {
            originalTile = World.me.GetTile(args[0], args[1]);
            timer        = args[2];
        }
    }

    public event Action<Unit> requestWander;
}
