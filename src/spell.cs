/*
 * Defines the spell hierarchy and the timed buffs that units carry. Spell.Cast runs a subclass's
 * IsCastable and calls its Effect only when that passes, so Effects such as those of ImproveWork
 * and Transmute rely on their own checks for a tile and a building. Summoning spells look their
 * type up in the Prototypes tables and create units, buildings or tilework through World.me, while
 * the corpse spells use up entries of the shared World.me.corpses list. A Buff holds Modifiers
 * and, on each Update, counts down an interval to apply them and a duration to expire. Dialogue is
 * a plain data record.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Linq;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;

//=====
public class SummonWidget : Spell
{
    /// <summary>
    /// Key looked up in the unit, tilework and building prototype tables; IsCastable checks it as a
    /// doodad type when none of them has it.
    /// </summary>
    protected string type;
    /// <summary>
    /// Number of copies Effect summons, all on the same tile.
    /// </summary>
    protected byte count;
    /// <summary>
    /// Passed as the life timer of every unit, building or tilework created.
    /// </summary>
    protected ushort timer;

    //---
    public SummonWidget(string name, string icon, byte level, byte areaOfEffect, short cooldown, short castingTime, short manaCost, byte castRange, string type, byte count, ushort timer) : base(name, icon, level, areaOfEffect, cooldown, castingTime, manaCost, castRange)
    {
        this.type = type;
        this.count = count;
        this.timer = timer;
    }

    //---
    public override bool IsCastable(Unit caster, Tile on, Unit target)
    {
        UnitPrototype unit;
        // The tables are tried in the order unit, tilework, building, and the first that holds the
        // type decides; only after all three miss is the type checked as a doodad.
        if (Prototypes.unitPrototypes.TryGetValue(type, out unit))
            return unit.IsPlacementValid(on, caster.Faction);

        TileworkPrototype tilework;
        if (Prototypes.tileworkPrototypes.TryGetValue(type, out tilework))
            return tilework.IsPlacementValid(on, caster.Faction);

        BuildingPrototype building;
        if (Prototypes.buildingPrototypes.TryGetValue(type, out building))
            return building.IsPlacementValid(on, caster.Faction, false); // casting non-constructed should ignore constructiontype check

        return Doodad.IsPlacementValid(type, on);
    }

    //---
    protected override void Effect(Unit caster, Tile on, Unit target)
    {
        if (castRange == -1)
            on = on.InDirection(caster.Direction);
        // Placement is checked once through IsCastable before the first copy, not again for each
        // copy.
        for (int i = 0; i < count; i++)
            Summon(caster.Faction, on);
    }

    //---
    protected Widget Summon(Faction f, Tile t)
    {
        // Returns the created widget, or null when the type is in none of the unit, building or
        // tilework tables.
        UnitPrototype unit;
        if (Prototypes.unitPrototypes.TryGetValue(type, out unit))
        {
            Unit u = World.me.CreateUnit(f, type, t, (int)timer);
            // Units whose prototype has a birth animation play Birth under a SummonSickness buff
            // lasting birthAnimLength and are marked Summoned; CreateUnit may return null, which
            // is passed back to the caller.
            if (u != null && unit.birthAnimLength > 0)
            {
                u.AddBuff("SummonSickness", unit.birthAnimLength);
                u.Animation = "Birth";
                u.AddClassification(UnitClass.Summoned);
            }
            return u;
        }
        if (Prototypes.buildingPrototypes.ContainsKey(type))
            return World.me.CreateBuilding(f, type, t, false, lifeTimer: timer);
        if (Prototypes.tileworkPrototypes.ContainsKey(type))
            return World.me.CreateTilework(f, type, t, lifeTimer: timer);
        return null;
    }
}

//=====
public class RaiseDead : SummonWidget
{
    /// <summary>
    /// Corpse limits for one cast and the hitpoint bonus each counted corpse gives; Effect counts
    /// cart corpses and ground corpses differently.
    /// </summary>
    private byte minCorpses, maxCorpses, hpPerCorpse;

    //---
    public RaiseDead(
        string name,
        string icon,
        byte level,
        byte areaOfEffect,
        short cooldown,
        short castingTime,
        short manaCost,
        byte castRange,
        string type,
        byte count,
        ushort timer,
        byte minCorpses,
        byte maxCorpses,
        byte hpPerCorpse
    )
    :
    base(name, icon, level, areaOfEffect, cooldown, castingTime, manaCost, castRange, type, count, timer)
    {
        this.minCorpses = minCorpses;
        this.maxCorpses = maxCorpses;
        this.hpPerCorpse = hpPerCorpse;
    }

    //---
    public override bool IsCastable(Unit caster, Tile on, Unit target)
    {
        // Corpse distances are compared with the square of areaOfEffect, the same squared form in
        // which castRange is stored.
        int aoe = areaOfEffect * areaOfEffect;
        CorpseCart cart;
        // A target cart holding any corpse is enough here, even below minCorpses; Effect uses
        // ground corpses instead when the cart holds fewer than minCorpses.
        if (target != null && target.TryGetComponent<CorpseCart>(out cart) && cart.corpses > 0)
            return true;
        for (int i = 0; i < World.me.corpses.Count; i++)
        {
            Unit corpse = World.me.corpses[i];
            if (on.DistanceTo(corpse.tile) <= aoe)
                return true;
        }
        return false;
    }

    //---
    protected override void Effect(Unit caster, Tile on, Unit target)
    {
        int hpBonus = 0;
        // This is the world's own list, not a copy, so removals below change World.me.corpses.
        List<Unit> tempCorpses = World.me.corpses;
        int aoe = areaOfEffect * areaOfEffect;
        int n = 0;
        int corpsesUsed = 0;
        Tile summonTile = null;

        CorpseCart cart;
        // Cart corpses are used first when the target carries at least minCorpses of them, and the
        // summons then appear on the cart's tile.
        if (target != null && target.TryGetComponent<CorpseCart>(out cart) && cart.corpses >= minCorpses)
        {
            // With equal limits the fixed amount is taken and no bonus is given. Otherwise the
            // whole cart counts toward the bonus: with min 2, max 5, 10 HP per corpse and 3 in the
            // cart, the bonus is +30 and the cart is emptied; with 7 in the cart, 2 remain and the
            // bonus is +50.
            if (minCorpses == maxCorpses)
                cart.corpses -= minCorpses;
            else if (cart.corpses < maxCorpses)
            {
                hpBonus = cart.corpses * hpPerCorpse;
                cart.corpses = 0;
            }
            else
            {
                cart.corpses -= maxCorpses;
                hpBonus = maxCorpses * hpPerCorpse;
            }

            summonTile = target.tile;
        }
        else
            while (n < tempCorpses.Count && corpsesUsed < maxCorpses)
            {
                summonTile = tempCorpses[n].tile;
                if (on.DistanceTo(tempCorpses[n].tile) <= aoe)
                {
                    tempCorpses[n].Remove();
                    // With min 2, max 5, 10 HP per corpse and four corpses in range, the third and
                    // fourth corpses add 10 each, +20 in all.
                    corpsesUsed += 1;
                    // Each corpse used beyond the minimum adds to the bonus.
                    if (corpsesUsed > minCorpses)
                        hpBonus += hpPerCorpse;
                }
                else
                    n++;
            }

        // When no corpse was examined, the summons fall back to the caster's tile and an error is
        // logged.
        if (summonTile == null)
        {
            summonTile = caster.tile;
            Debug.LogError("EXCEPTION: RaiseDead::failed to find summon tile");
        }
        for (int i = 0; i < count; i++)
        {
            Widget unit = Summon(caster.Faction, summonTile);
            if (unit != null)
            {
                // The bonus raises the maximum of every copy, and each copy starts at full health
                // with the bonus included.
                unit.MaxHitpoints += (short)hpBonus;
                unit.Hitpoints = unit.MaxHitpoints;
            }
        }
    }
}

//=====
public class SummonDemon : SummonWidget
{
    //---
    public SummonDemon(string name, string icon, byte level, byte areaOfEffect, short cooldown, short castingTime, short manaCost, byte castRange, string type, byte count, ushort timer) : base(name, icon, level, areaOfEffect, cooldown, castingTime, manaCost, castRange, type, count, timer)
    {
    }

    //---
    public override bool IsCastable(Unit caster, Tile on, Unit target)
    {
        // A caster at 1 HP or less has no hitpoint to pay. Unlike SummonWidget, only unit
        // prototypes are accepted.
        if (caster.Hitpoints <= 1)
            return false;
        UnitPrototype unit;
        return Prototypes.unitPrototypes.TryGetValue(type, out unit) && unit.IsPlacementValid(on, caster.Faction);
    }

    //---
    protected override void Effect(Unit caster, Tile on, Unit target)
    {
        // When castRange is zero, the demons appear on the caster's own tile rather than the
        // targeted one.
        if (castRange == -1)
            on = on.InDirection(caster.Direction);
        else if (castRange == 0)
            on = caster.tile;
        // Each demon costs one hitpoint, and the caster is never taken below 1. With 4 HP and
        // count 5, three demons are summoned.
        int available = caster.Hitpoints - 1;
        for (int i = 0; i < count && i < available; i++)
        {
            Summon(caster.Faction, on);
            caster.Hitpoints--;
        }
    }
}

//=====
public class SummonEffect : Spell
{
    /// <summary>
    /// Effect kind passed to CreateEffect; FireBig, Thunder, Downpour and Knowledge are also
    /// checked by name here.
    /// </summary>
    protected string behavior;
    /// <summary>
    /// Timer given to CreateEffect; for RaiseEffect's Knowledge it is the amount of knowledge added
    /// instead.
    /// </summary>
    protected ushort timer;

    //---
    public SummonEffect(string name, string icon, byte level, byte areaOfEffect, short cooldown, short castingTime, short manaCost, byte castRange, string behavior, ushort timer) : base(name, icon, level, areaOfEffect, cooldown, castingTime, manaCost, castRange)
    {
        this.behavior = behavior;
        this.timer = timer;
    }

    //---
    public override bool IsCastable(Unit caster, Tile on, Unit target)
    {
        // No target condition, so any tile may be chosen.
        return true;
    }

    //---
    protected override void Effect(Unit caster, Tile on, Unit target)
    {
        // Areas wider than one tile spread the effect over every tile of the circle, except
        // Thunder and Downpour, which are created once on the target tile whatever the area.
        if (areaOfEffect > 1 && behavior != "Thunder" && behavior != "Downpour")
        {
            Tile[] circle = World.me.GetCircle(on, areaOfEffect);
            for (int i = 0; i < circle.Length; i++)
            {
                // GetCircle may return null entries; they are skipped.
                if (circle[i] == null)
                    continue;
                // FireBig on a building raises the building's fire severity by 5 instead of
                // creating an effect on that tile.
                if (behavior == "FireBig" && circle[i].building != null)
                    circle[i].building.ChangeFireSeverity(5);
                else
                    World.me.CreateEffect(circle[i], timer, behavior);
            }
        }
        else
            World.me.CreateEffect(on, timer, behavior);
    }
}

//=====
public class RaiseEffect : SummonEffect
{
    //---
    public RaiseEffect(
        string name,
        string icon,
        byte level,
        byte areaOfEffect,
        short cooldown,
        short castingTime,
        short manaCost,
        byte castRange,
        string behavior,
        ushort timer
    )
    :
    base(name, icon, level, areaOfEffect, cooldown, castingTime, manaCost, castRange, behavior, timer)
    {

    }

    //---
    public override bool IsCastable(Unit caster, Tile on, Unit target)
    {
        // Castable only when a corpse lies within the squared area around the target tile.
        int aoe = areaOfEffect * areaOfEffect;
        for (int i = 0; i < World.me.corpses.Count; i++)
        {
            Unit corpse = World.me.corpses[i];
            if (on.DistanceTo(corpse.tile) <= aoe)
                return true;
        }
        return false;
    }

    //---
    protected override void Effect(Unit caster, Tile on, Unit target)
    {
        Unit bestCorpse = null;
        int bestDistance = 0;
        int aoe = areaOfEffect * areaOfEffect;

        // A corpse on the target tile is taken at once. Otherwise the nearest corpse in range is
        // kept, and on a tie the earlier one in the list stays because the comparison is strict.
        for (int i = 0; i < World.me.corpses.Count; i++)
        {
            Unit corpse = World.me.corpses[i];
            if (corpse.tile == on)
            {
                bestCorpse = corpse;
                break;
            }
            if (on.DistanceTo(corpse.tile) <= aoe)
            {
                int dist = on.DistanceTo(corpse.tile);
                if (bestCorpse == null || bestDistance > dist)
                {
                    bestCorpse = corpse;
                    bestDistance = dist;
                }
            }
        }

        if (bestCorpse != null)
        {
            // Knowledge adds timer to the caster's faction knowledge instead of creating an
            // effect; in both cases the chosen corpse is removed.
            if (behavior == "Knowledge")
                caster.Faction.Knowledge += timer;
            else
                World.me.CreateEffect(bestCorpse.tile, timer, behavior);
            bestCorpse.Remove();
        }
    }
}

//=====
public class ImproveWork : Spell
{
    /// <summary>
    /// Inhabitant types whose buildings this spell can target.
    /// </summary>
    private string[] affected;
    private ushort duration;

    //---
    public ImproveWork(string name, string icon, byte level, byte areaOfEffect, short cooldown, short castingTime, short manaCost, byte castRange, string[] affected, ushort duration) : base(name, icon, level, areaOfEffect, cooldown, castingTime, manaCost, castRange)
    {
        this.affected = affected;
        this.duration = duration;
    }

    //---
    public override bool IsCastable(Unit caster, Tile on, Unit target)
    {
        // Requires a building whose inhabitantType appears in affected; Effect dereferences
        // on.building directly and depends on this check having passed through Cast.
        return on != null && on.building != null && IsAffected(on.building.inhabitantType);
    }

    //---
    private bool IsAffected(string type)
    {
        for (int i = 0; i < affected.Length; i++)
            if (affected[i] == type)
                return true;
        return false;
    }

    //---
    protected override void Effect(Unit caster, Tile on, Unit target)
    {
        on.building.ImproveWork(duration);
    }
}

//=====
public class Inferno : Spell
{
    /// <summary>
    /// Lifetime of each FireBig effect created.
    /// </summary>
    private ushort duration;

    //---
    public Inferno(string name, string icon, byte level, byte areaOfEffect, short cooldown, short castingTime, short manaCost, byte castRange, ushort duration) : base(name, icon, level, areaOfEffect, cooldown, castingTime, manaCost, castRange)
    {
        this.duration = duration;
    }

    //---
    public override bool IsCastable(Unit caster, Tile on, Unit target)
    {
        // A caster at 1 HP or less cannot cast.
        return caster.Hitpoints > 1;
    }

    //---
    protected override void Effect(Unit caster, Tile on, Unit target)
    {
        // The radius grows with the caster's current hitpoints: at 5 HP, every tile within radius
        // 6 burns. Buildings get +200 fire severity; other tiles lose a growing doodad and receive
        // a FireBig effect.
        World.me.IterateCircle(on, caster.Hitpoints + 1, (t) =>
        {
            if (t.building != null)
                t.building.ChangeFireSeverity(200);
            else
            {
                if (t.doodad != null && Doodad.IsGrowing(t.doodad.Type))
                    t.doodad.Destroy();
                World.me.CreateEffect(t, duration, "FireBig");
            }
        }, false);
        // The caster is destroyed after the blaze, once its hitpoints have already set the radius.
        caster.Destroy();
    }
}

//=====
public class Transmute : Spell
{
    /// <summary>
    /// The spell consumes whatCount of whatWare and produces intoCount of intoWare in the targeted
    /// building.
    /// </summary>
    private Ware whatWare;
    private byte whatCount;
    private Ware intoWare;
    private byte intoCount;

    //---
    public Transmute(
        string name,
        string icon,
        byte level,
        byte areaOfEffect,
        short cooldown,
        short castingTime,
        short manaCost,
        byte castRange,
        Ware whatWare,
        byte whatCount,
        Ware intoWare,
        byte intoCount
    )
    :
    base(name, icon, level, areaOfEffect, cooldown, castingTime, manaCost, castRange)
    {
        this.whatWare = whatWare;
        this.whatCount = whatCount;
        this.intoWare = intoWare;
        this.intoCount = intoCount;
    }

    //---
    public override bool IsCastable(Unit caster, Tile on, Unit target)
    {
        // The building must pass ContainsWare for intoWare and hold at least whatCount of
        // whatWare.
        return on != null && on.building != null && on.building.ContainsWare(intoWare) && on.building.GetWareCount(whatWare) >= whatCount;
    }

    //---
    protected override void Effect(Unit caster, Tile on, Unit target)
    {
        // Removal goes through AddWare with a negative count, using the amount IsCastable already
        // checked.
        on.building.AddWare(whatWare, -whatCount);
        on.building.AddWare(intoWare, intoCount);
    }

    //---
    public override string GetDescription()
    {
        // Fills the <X> and <Y> placeholders of the spell text with the input and output counts.
        return base.GetDescription().Replace("<X>", whatCount.ToString()).Replace("<Y>", intoCount.ToString());
    }
}

//=====
public class InstantBuild : Spell
{
    /// <summary>
    /// Overrides neither IsCastable nor Effect, so Cast always passes and has no effect in this
    /// class.
    /// </summary>
    public InstantBuild(string name, string icon, byte level, byte areaOfEffect, short cooldown, short castingTime, short manaCost, byte castRange) : base(name, icon, level, areaOfEffect, cooldown, castingTime, manaCost, castRange)
    {
    }
}

//=====
[System.Serializable]
public class Modifier
{
    public short value; //+12..-12 (<0 = damage, >0 = healing)
    /// <summary>
    /// Selects what Interval does with value.
    /// </summary>
    public ModifierType type;

    //---
    [JsonConstructor]
    public Modifier(short value, ModifierType type)
    {
        this.value = value;
        this.type = type;
    }

    //---
    public Modifier(Modifier original)
    {
        // Used by Buff so that each buff built from a prototype owns separate Modifier objects.
        value = original.value;
        type = original.type;
    }

    /// <summary>
    /// Runs once per interval tick of the owning buff, against the affected unit.
    /// </summary>
    public void Interval(Unit affected)
    {
        switch (type)
        {
            case ModifierType.HPChangeLethal:
            case ModifierType.HPChangeNonLethal:
                // Healing applies only below maximum and is clamped, so 3 HP of healing at 9 of 10
                // ends at 10.
                if (value > 0)
                {
                    if (affected.Hitpoints < affected.MaxHitpoints)
                    {
                        affected.Hitpoints += value;
                        if (affected.Hitpoints > affected.MaxHitpoints)
                            affected.Hitpoints = affected.MaxHitpoints;
                    }
                }
                else
                {
                    // In multiplayer, damage is handed to TriggerModifierAction. In single play at
                    // most one hitpoint is lost per tick, with chance -value / armor.magic / 100;
                    // value -6 and magic armour 2 give 0.03. HPChangeNonLethal skips the roll at
                    // exactly 1 HP.
                    if (World.isMultiplayer)
                        affected.TriggerModifierAction(this);
                    else
                        if ((type != ModifierType.HPChangeNonLethal || affected.Hitpoints != 1) && UnityEngine.Random.value < -value / affected.armor.magic / 100f)
                        affected.Hitpoints--;
                }
                break;
            // These types have no per-tick action here; their values are read through
            // Buff.GetModifierValue.
            case ModifierType.ImproveWork:
            case ModifierType.DeliverMod:
            case ModifierType.DuraMod:
            case ModifierType.LifespanMod:
                break;
            // At exactly 1 HP the unit is destroyed with chance value / 1000, so value 50 gives 5%
            // per tick; multiplayer again hands this to TriggerModifierAction.
            case ModifierType.DieAt1Hitpoint:
                if (World.isMultiplayer)
                    affected.TriggerModifierAction(this);
                else
                    if (affected.Hitpoints == 1 && UnityEngine.Random.value < value / 1000.0f)
                    affected.Destroy();
                break;
            case ModifierType.MovementSpeed:
            case ModifierType.PhysicalAttack:
                break;
        }
    }
}

//=====
public class BuffPrototype : Buff
{
    /// <summary>
    /// Icon and graphics names kept only by prototypes; the Buff copy constructor does not carry
    /// them over.
    /// </summary>
    public string icon;
    public string graphics;

    //---
    public BuffPrototype(string name, bool positive, bool removable, List<Modifier> modifiers, string icon, string graphics) : base(name, positive, removable, modifiers)
    {
        this.icon = icon;
        this.graphics = graphics;
    }
}

//=====
[System.Serializable]
public class Buff
{
    public string name;
    [JsonProperty] private bool positive; // client doesn't need that
    [JsonProperty] private bool removable; // client doesn't need that
    [JsonProperty] private List<Modifier> modifiers; // client doesn't need that
    /// <summary>
    /// Ticks left; 0 marks a permanent buff.
    /// </summary>
    public ushort duration;
    /// <summary>
    /// Ticks between modifier applications; 0 disables them.
    /// </summary>
    public ushort interval;
    /// <summary>
    /// Countdown to the next application, reset to interval each time it reaches zero.
    /// </summary>
    public ushort nextInterval;

    //---
    [JsonConstructor]
    public Buff(string name, bool positive, bool removable, List<Modifier> modifiers, ushort duration, ushort interval, ushort nextInterval)
    {
        this.name = name;
        this.positive = positive;
        this.removable = removable;
        this.modifiers = modifiers;
        this.duration = duration;
        this.interval = interval;
        this.nextInterval = nextInterval;
    }

    //---
    public Buff(string name, bool positive, bool removable, List<Modifier> modifiers)
    {
        this.name = name;
        this.positive = positive;
        this.removable = removable;
        this.modifiers = modifiers;
    }

    //---
    public Buff(BuffPrototype original, ushort duration, ushort interval)
    {
        name = original.name;
        positive = original.positive;
        removable = original.removable;
        // Modifiers are copied one by one, so changing one buff's modifiers leaves the prototype
        // and other buffs unchanged. Setting nextInterval to interval makes the first application
        // come after a full interval.
        modifiers = new List<Modifier>();
        for (int i = 0; i < original.modifiers.Count; i++)
            modifiers.Add(new Modifier(original.modifiers[i]));
        this.duration = duration;
        this.interval = interval;
        nextInterval = interval;
    }

    //---
    public Buff(string name, List<Modifier> modifiers, ushort duration)
    {
        // Leaves positive and removable false and interval 0, so Matches always returns false and
        // Update never applies the modifiers.
        this.name = name;
        this.duration = duration;
        this.modifiers = modifiers;
    }

    //---
    public bool Update(Unit affected = null)
    {
        // With interval 3, the modifiers fire on every third call.
        if (interval != 0)
        {
            nextInterval--;
            if (nextInterval == 0)
            {
                nextInterval = interval;
                for (int i = 0; i < modifiers.Count; i++)
                    modifiers[i].Interval(affected);
            }
        }
        if (duration == 0) // permanent buff
            return true;
        // Returns false when the buff should be dropped: duration 3 yields true, true, then false.
        // A timed buff with no modifiers also ends on its first update.
        duration--;
        return modifiers.Count > 0 && duration > 0;
    }

    //---
    public int GetModifierValue(ModifierType modifier)
    {
        // Sums every modifier of the given type, so two +2 modifiers give 4; the result is 0 when
        // there is none.
        int val = 0;
        for (int i = 0; i < modifiers.Count; i++)
            if (modifiers[i].type == modifier)
                val += modifiers[i].value;
        return val;
    }

    //---
    public bool HasModifier(ModifierType modifier)
    {
        for (int i = 0; i < modifiers.Count; i++)
            if (modifiers[i].type == modifier)
                return true;
        return false;
    }

    //---
    public bool Matches(bool positive)
    {
        // Only removable buffs of the given polarity match.
        return removable && this.positive == positive;
    }

    //---
    public string GetDescription(Unit u)
    {
        // Counts the buffs with this name on the unit and appends the count when it is above one,
        // as in "name x2".
        int count = 0;
        u.IterateBuffs(b =>
        {
            if (b.name == name)
                count++;
        });
        if (count > 1)
            return String.Format("{0} x{1}", TextTable.getValue("buff_" + name), count);
        return TextTable.getValue("buff_" + name);
    }
}

//=====
public abstract class Spell
{
    public string name;
    public string icon;
    public byte level;
    public byte areaOfEffect; //radius
    public short cooldown; //turns
    public short castingTime; //turns
    public short manaCost;
    public short castRange; //squared, -1 self-directed, 0 self-targetted
    public string animation;
    public string sfx;

    //---
    public Spell(string name, string icon, byte level, byte areaOfEffect, short cooldown, short castingTime, short manaCost, byte castRange)
    {
        this.name = name;
        this.icon = icon;
        this.level = level;
        this.areaOfEffect = areaOfEffect;
        this.cooldown = cooldown;
        this.castingTime = castingTime;
        this.manaCost = manaCost;
        // Stored squared and capped at 255: a range of 10 becomes 100, and 16 or more becomes 255.
        this.castRange = (short)Mathf.Min((castRange * castRange), 255);
    }

    //---
    public virtual bool IsCastable(Unit caster, Tile on, Unit target)
    {
        return true;
    }

    //---
    public void Cast(Unit caster, Tile on, Unit target)
    {
        // Effect runs only when the subclass's IsCastable passes; several Effect overrides depend
        // on this for a non-null tile and building.
        if (IsCastable(caster, on, target))
            Effect(caster, on, target);
    }

    //---
    protected virtual void Effect(Unit caster, Tile on, Unit target)
    {

    }

    //---
    public virtual string GetDescription()
    {
        // The text key is desc_ followed by the spell name.
        return TextTable.getValue("desc_" + name);
    }
}

//=====
[System.Serializable]
public class Dialogue
{
    /// <summary>
    /// Plain record of who speaks, which portrait is shown and the line of text.
    /// </summary>
    public string narrator;
    public string portrait;
    public string text; //special keys to trigger events

    //---
    public Dialogue(string narrator, string portrait, string text)
    {
        this.narrator = narrator;
        this.portrait = portrait;
        this.text = text;
    }
}
