using UnityEngine;

// Certain units have auras, which are a buff applied to non-AI-controlled units of the same faction within a tile-range distance.
// The aura stops following the unit once it dies
public class Aura : u_Component
{
	private Tile[] affectedTiles;
	private string buff;

	public Aura() { }

	public override u_Component Copy(Unit me, UnitPrototype proto) {
		return new Aura(me);
	}

	private Aura(Unit me) {
		if (!World.isEditMode) {
			buff = "Aura_" + me.Type;
			me.cbOnEnterTile += OnEnterNewTile;
			OnEnterNewTile(me, me.tile);
		}
	}

	public override void Die(Unit me) {
		me.cbOnEnterTile -= OnEnterNewTile;
	}

	public override void Tick(Unit me, int tickCount) {
		// Buffs last 50 ticks and are reapplied every 50 ticks, so a unit staying in range keeps
		// the buff continuously.
		if (tickCount % 50 == 0) { // Apply the aura every 50 ticks
			ApplyAura(me);
		}
	}

	private void ApplyAura(Unit me) {
		for (int i = 0; i < affectedTiles.Length; i++) {
			if (affectedTiles[i] != null) {
				Unit u = affectedTiles[i].unit;
				if (u != null && u.Faction == me.Faction && !u.HasBuff(buff) && !u.IsAIControlled()) {
					u.AddBuff(buff, 50);
				}
			}
		}
	}

	private void OnEnterNewTile(Unit me, Tile lastTile) {
		// The affected area is radius 9 around the unit, recomputed on each move and excluding
		// permanently unwalkable tiles.
		affectedTiles = World.me.GetCircle(me.tile, 9, (Tile t) => !t.PermanentlyUnwalkable);
		ApplyAura(me); // If the unit has been displaced, update affected units
	}
}
