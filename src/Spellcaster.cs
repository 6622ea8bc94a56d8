/*
 * Gives a unit the spells named by its prototype's spell keys, with a per-spell cooldown counted
 * down each tick. If the caster is in range, CastSpell begins at once. Otherwise it walks toward
 * the target and leaves the spell pending in currSpell. OnEnterNewTile then starts the pending
 * spell once in range, or drops it if the target died or a fight began. StartCasting pays mana and
 * cooldown and enters Channel. Tick then drives UpdateCasting until the spell fires and the
 * pending state is cleared.
 */
using UnityEngine;
using Newtonsoft.Json;
using System.Collections.Generic;

public class Spellcaster : u_Component {
	Spell[] spells;

	Tile targetTile;
	Unit targetUnit;
	int currSpell = -1;
	short timer = 0;

	short[] cooldowns;

	public event System.Action<Unit, Spellcaster, short[]> cbTick;
	public event System.Action<Unit, Spellcaster, Spell> cbFinishCasting;

	public Spellcaster() {

	}

	// Copy
	public override u_Component Copy(Unit me, UnitPrototype proto) {
		return new Spellcaster(me, proto);
	}

	private Spellcaster(Unit me, UnitPrototype proto) {
		// A key missing from Prototypes.spells is logged and leaves a null slot, which TryGetSpell
		// and CanBeginCasting report as unavailable.
		spells = new Spell[proto.spellKeys.Count];
		cooldowns = new short[spells.Length];

		for(int i = 0; i < spells.Length; i++) {
			if(Prototypes.spells.TryGetValue(proto.spellKeys[i], out Spell s)) {
				spells[i] = s;
			} else {
				Debug.LogError(proto.spellKeys[i]);
			}
		}

		me.cbOnEnterTile += OnEnterNewTile;
	}

	// load
	public override void Load(Unit me, UnitData data, List<DeliveryData> loadedDeliveries, List<Widget> loadedWidgets, List<Tilework> loadedTileworks, List<Doodad> loadedDoodads) {
		int[] d = data.componentData["Spellcaster"];

		currSpell = d[0];
		targetTile = World.me.GetTile(d[1], d[2]);
		World.me.idManager.TryGet(d[3], out targetUnit);

		// Saved cooldowns begin at index 4; copying stops at whichever of the saved list or the
		// current spell list is shorter.
		for(int i = 4, j = 0; i < d.Length && j < cooldowns.Length; i++, j++) {
			cooldowns[j] = (short)d[i];
		}
	}

	public override void Die(Unit me) {
		me.cbOnEnterTile -= OnEnterNewTile;
		if(currSpell >= 0) {
			AbandonAction(me);
		}
		cbTick = null;
		cbFinishCasting = null;
	}

	// update
	public override void Tick(Unit me, int tickCount) {
		for(int i = 0; i < cooldowns.Length; i++) {
			if(cooldowns[i] > 0) {
				cooldowns[i]--;
			}
		}

		// handle casting
		if(me.State == State.Channel) {
			UpdateCasting(me);
		}

		// callback
		cbTick?.Invoke(me, this, cooldowns);
	}

	// Spell Methods
	public void CastSpell(Unit me, int i, Tile on, Unit target) {
		// A spell with positive castRange needs a tile or a unit. A range-0 spell is cast on the
		// caster and may be given neither.
		if(i < 0 || i >= spells.Length || (spells[i].castRange > 0 && on == null && target == null)) {
			Debug.LogError($"({me.Id}){me.Type}: Casting invalid ability({i})");
			return;
		}
		if(spells[i].IsCastable(me, on, target)) {
			// interrupt existing actions
			if(me.State == State.Fighting) {
				// A melee unit in a fight refuses the cast; any other fighting unit drops the
				// fight first.
				if(me.HasAttack() && !me.attack.isRanged) {
					return;
				} else {
					me.AbandonFight(false);
				}
			}

			// immediately start casting
			if((on != null && me.nextTile.DistanceTo(on) <= spells[i].castRange) 
			|| (target != null && me.nextTile.DistanceTo(target.nextTile) <= spells[i].castRange)) {
				currSpell = i;
				targetTile = on;
				targetUnit = target;
				// A moving unit only stops its movement here. The spell stays pending, and
				// OnEnterNewTile starts it when the unit enters its next tile.
				if(me.State != State.Moving) {
					StartCasting(me);
				} else {
					me.AbandonMovement();
				}
				return;
			}
			// move closer
			else {
				// first option is continue closing distance
				if(target != null) {
					me.MoveTo(target.nextTile);
					me.attackMode = AttackOrderMode.Default;

					currSpell = i;
					targetUnit = target;
				} else if(on != null) {
					// An unreachable tile is approached through a neighbouring tile, whichever is
					// closest to the unit. These come from the building's border, the doodad
					// tile's neighbours, or else any reachable tile within five.
					if(!me.CanMoveTo(on)) {
						Tile[] neighbours = null;
						if(on.building != null) {
							neighbours = on.building.border;
						} else if(on.doodad != null && on.doodad.collision == null) {
							neighbours = on.doodad.tile.GetNeighbours(true);
						} else {
							neighbours = World.me.GetCircle(on, 5, (Tile t) => {
								return me.CanMoveTo(t);
							});
						}
						me.MoveTo(Misc.GetClosestTile(me.tile, neighbours));
					} else {
						me.MoveTo(on);
					}
					me.attackMode = AttackOrderMode.Default;

					currSpell = i;
					targetTile = on;
				}
			}
		}
	}

	private void StartCasting(Unit me) {
		// Mana and cooldown are paid when channelling starts, not when the spell lands.
		me.Faction.Mana -= spells[currSpell].manaCost;
		me.TriggerUpdateStatus();
		cooldowns[currSpell] = spells[currSpell].cooldown;

		if(spells[currSpell].castRange != 0) {
			me.Direction = me.tile.DirectionTo(targetTile != null ? targetTile : targetUnit.nextTile);
		}

		me.State = State.Channel;
		// With castingTime 10 the timer is 34. The Channel animation plays for 10 ticks, the spell
		// animation for the last 24, and the spell fires when the timer reaches 0. With
		// castingTime 0 the spell animation is set here at once.
		timer = (short)(24 + spells[currSpell].castingTime);
		me.Animation = (spells[currSpell].castingTime > 0 ? "Channel" : spells[currSpell].animation);
	}

	private void UpdateCasting(Unit me) {
		timer--;

		if(timer == 24) {
			me.Animation = spells[currSpell].animation;
		}

		if(timer <= 0) {
			me.State = State.Idle;
			Spell s = spells[currSpell];
			s.Cast(me, targetTile, targetUnit);
			// Pending state is cleared before cbFinishCasting runs, so listeners get the spell
			// only through the argument.
			AbandonAction(me);
			cbFinishCasting?.Invoke(me, this, s);
		}
	}

	public override void AbandonAction(Unit me) {
		currSpell = -1;
		targetTile = null;
		targetUnit = null;
	}

	private void OnEnterNewTile(Unit me, Tile lastTile) {
		if(currSpell == -1) {
			return;
		}

		// Only a unit target is rechecked on each step; a tile target stays pending until it is
		// reached or replaced.
		if(targetUnit != null && (targetUnit.State == State.Dead || !spells[currSpell].IsCastable(me, null, targetUnit))) {
			AbandonAction(me);
			me.AbandonMovement();
			return;
		}

		if(me.State == State.Fighting) {
			AbandonAction(me);
			return;
		}

		// A range-0 spell begins on the first tile entered.
		if(spells[currSpell].castRange == 0) {
			StartCasting(me);
			return;
		}

		// Range is measured from the tile just entered, while CastSpell measures from nextTile.
		if((targetUnit != null && me.tile.DistanceTo(targetUnit.nextTile) <= spells[currSpell].castRange)
		|| (targetTile != null && me.tile.DistanceTo(targetTile) <= spells[currSpell].castRange)) {
			me.AbandonMovement();
			StartCasting(me);
		}
	}

	public bool TryGetSpell(int i, out Spell spell) {
		if(i < 0 || i >= spells.Length) {
			spell = null;
			return false;
		} else {
			spell = spells[i];
			return spell != null;
		}
	}

	/// <summary>
	/// Checks in order: a valid slot, no cooldown, enough Magic_Study research, then enough faction
	/// mana.
	/// </summary>
	public bool CanBeginCasting(Unit me, int i) {
		if(i < 0 || i >= spells.Length || spells[i] == null) {
			return false;
		}
		// Cooldown
		if(cooldowns[i] > 0) {
			return false;
		}		
		// Prereqs
		if(spells[i].level > me.Faction.GetResearchLevel(Research.Magic_Study)) {
			return false;
		}
		// Mana
		if(me.Faction.Mana < spells[i].manaCost) {
			return false;
		}

		return true;
	}

	public short GetCd(int i) {
		return cooldowns[i];
	}

	public string[] GetAbilityDescriptions() {
		string[] descriptions = new string[spells.Length];
		if(spells != null) {
			for(int i = 0; i < spells.Length; i++) {
				if(spells[i] != null) {
					// Builds rich text for the local faction: a grey notice when research is too
					// low. Otherwise it shows the localized name, the mana cost only when nonzero,
					// and the description. Null slots stay null.
					if(spells[i].level > Faction.LocalFaction.GetResearchLevel(Research.Magic_Study)) {
						descriptions[i] = $"<color=#808080>{TextTable.getValue("UnableToCastSpell")} {TextTable.getValue("research_Magic_Study")} ({spells[i].level}).</color>";
					} else if(spells[i].manaCost == 0) {
						descriptions[i] = $"<color=#ede1aa>{TextTable.getValue(spells[i].name)}</color>\n{spells[i].GetDescription()}";
					} else {
						descriptions[i] = $"<color=#ede1aa>{TextTable.getValue(spells[i].name)}</color> <color=#9dcdff>{spells[i].manaCost} {TextTable.getValue("Mana")}</color>\n{spells[i].GetDescription()}";
					}
				}
			}
		}
		return descriptions;
	}

	public override void Save(UnitData data) {
		List<int> d = new List<int>();
		// Layout is currSpell, target X, target Y and target unit Id, then one cooldown per spell;
		// -1 marks a missing target.
		d.Add(currSpell);
		d.Add((targetTile != null ? targetTile.X : -1));
		d.Add((targetTile != null ? targetTile.Y : -1));
		d.Add((targetUnit != null ? targetUnit.Id : -1));

		for(int i = 0; i < cooldowns.Length; i++) {
			d.Add(cooldowns[i]);
		}
		data.componentData.Add("Spellcaster", d.ToArray());
	}
}
