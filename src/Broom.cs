/*
 * Sends a unit around its faction's housing buildings, cleaning each one it stops in. Every tenth
 * tick, an idle unit picks the housing building with the lowest distance weighted by its mode. If
 * no house qualifies, it leaves the building it stands in. When the unit arrives on the
 * destination tile of a housing building, the building is cleaned and the next house is chosen
 * straight away.
 */
using UnityEngine;

public class Broom : u_Component {
    public Broom() {}

    public override u_Component Copy(Unit me, UnitPrototype proto) {
        return new Broom(me);
    }

    /// <summary>
    /// The tile-entry callback is subscribed only outside edit mode. Die removes it in either case,
    /// and removing a delegate that was never added does nothing in C#.
    /// </summary>
    Broom(Unit me) {
        if (!World.isEditMode) {
            me.cbOnEnterTile += OnEnterNewTile;
        }
    }

    public override void Die(Unit me) {
        me.cbOnEnterTile -=    OnEnterNewTile;
    }

    public override void Tick(Unit me, int tickCount)
    {
        // The idle check runs only when tickCount is a multiple of 10, e.g. 20 passes and 21 does
        // not.
        if (tickCount % 10 == 0) { 
            if (me.State == State.Idle) {
                if (!FindNewHouse(me)) {
                    if (me.tile.building != null) {
                        me.MoveTo(me.tile.building.outsideTile, false, Constants.WalkAnimation);
                    }
                }
            }
        }
    }

    bool FindNewHouse(Unit me) {
        Building currHouse = null;
        int      currDist  = 0;
        
        me.Faction.myBuildings.Iterate(b => {
            // Candidates must be housing, must not be on the unit's current tile, and must have a
            // mode below 32.
            if (b.IsHousing() && b.tile != me.tile && b.mode < 32) {
                // Higher modes push a house further away. For example, distance 4 with mode 2
                // scores 12, so it loses to distance 10 with mode 0, which scores 10.
                var dist = me.tile.DistanceTo(b.tile) * (b.mode + 1);
                if (currHouse == null) {
                    currDist  = dist;
                    currHouse = b;
                } else if (dist < currDist) {
                    currDist  = dist;
                    currHouse = b;
                }
            }
        });

        if (currHouse != null) {
            me.MoveTo(currHouse.tile, false, Constants.WalkAnimation);
            return true;
        }

        return false;
    }

    void OnEnterNewTile(Unit me, Tile lastTile) {
        // Cleaning happens only when this tile is the move's destination, so passing through a
        // house does not clean it.
        if (me.tile.building != null && me.tile.building.IsHousing() && me.tile == me.destTile) {
            var house = me.tile.building;
            
            house.CleanHouse();
            
            if (!FindNewHouse(me)) {
                me.MoveTo(house.outsideTile, false, Constants.WalkAnimation);
            }
        }
    }
}
