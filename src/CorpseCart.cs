/*
 * Moves corpses from the map into a building. On every tile it enters without a building, the cart
 * picks up all corpses on that tile and its 8 neighbours. Entering a building tile adds the
 * carried count to that building as Corpses and sends the cart back to the tile it came from.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CorpseCart : u_Component {
    public int corpses = 0;
    int timer = 100;
    
    public CorpseCart() {}

    public override u_Component Copy(Unit me, UnitPrototype proto) {
        return new CorpseCart(me);
    }

    CorpseCart(Unit me) {
        me.cbOnEnterTile += OnEnterNewTile;
    }

    public override void Die(Unit me) {
        me.cbOnEnterTile -= OnEnterNewTile;
    }

    void OnEnterNewTile(Unit me, Tile lastTile) {
        if (me.tile.building != null) {
            // The full carried count is handed over and reset to 0.
            me.tile.building.AddWare(Ware.Corpses, corpses);

            corpses = 0;

            me.MoveTo(lastTile, false, Constants.WalkAnimation);
        } else {
            // Pick all corpses from 1 tile radius.

            int i = 0;
            // i advances only on a miss, so after a pickup the same index is checked again.
            while (i < World.me.corpses.Count) {
                var corpse = World.me.corpses[i];

                if (corpse.tile == me.tile || corpse.tile.IsAdjacentTo(me.tile, true)) {
                    corpse.Remove();
                    corpses++;
                } else {
                    i++;
                }
            }
        }
    }

    public override void Save(UnitData data) {
        data.componentData.Add("CorpseCart", new int[] {
            timer,
            corpses
        });
    }

    public override void Load(Unit me, UnitData data, List<DeliveryData> loadedDeliveries, List<Widget> loadedWidgets, List<Tilework> loadedTileworks, List<Doodad> loadedDoodads) {
        int[] args;
        if (data.componentData.TryGetValue("CorpseCart", out args)) {
            timer   = args[0];
            corpses = args[1];
        }
    }
}
