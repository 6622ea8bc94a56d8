/*
 * Concrete spells derived from Spell, each configured through the shared base constructor
 * parameters plus its own settings. IsCastable, where overridden, gates a cast on the caster,
 * target tile and target unit, and Effect applies the result: buffs, terrain changes, conjured
 * wares, dispels, life drain, knowledge for hitpoints and plant growth. Area effects go through
 * World.me.GetCircle or IterateCircle around the target tile, passing areaOfEffect. Conjure and
 * DrainLife skip their local effect in multiplayer and raise a static requestCast event instead.
 */
using System;
using UnityEngine;

public class ApplyBuff : Spell
{
    /// <summary>
    /// Key into Prototypes.buffs; an unknown key makes CanModify refuse every target.
    /// </summary>
    private string buff;
    private ushort duration;
    private ushort interval;
    private byte castOnAlly; // 0 = both, 1 = Ally, 2 = Enemy
    private bool stackable;
    private byte affectOrganic; // 0 = both, 1 = Organic, 2 = Inorganic

    public ApplyBuff(string name, string icon, byte level, byte areaOfEffect, short cooldown, short castingTime, short manaCost, byte castRange, string buff, ushort duration, ushort interval, byte castOnAlly, bool stackable, byte affectOrganic) : base(name, icon, level, areaOfEffect, cooldown, castingTime, manaCost, castRange)
    {
        this.buff = buff;
        this.duration = duration;
        this.interval = interval;
        this.castOnAlly = castOnAlly;
        this.stackable = stackable;
        this.affectOrganic = affectOrganic;
    }

    /// <summary>
    /// Area casts only need a tile, because each unit in the circle is filtered later by Modify;
    /// single-target casts run the full CanModify check up front.
    /// </summary>
    public override bool IsCastable(Unit caster, Tile on, Unit target)
    {
        if (areaOfEffect > 0) return on != null;
        return CanModify(caster.Faction, target);
    }

    /// <summary>
    /// Rejects a target that already carries a non-stackable copy of the buff or has MagicImmunity,
    /// then requires both the alliance filter and the organic filter to pass. For example,
    /// castOnAlly 2 with affectOrganic 1 accepts only organic units of non-allied factions.
    /// </summary>
    private bool CanModify(Faction faction, Unit target)
    {
        if (faction == null || target == null) return false;

        if (Prototypes.buffs.TryGetValue(buff, out _))
        {
            if ((!stackable && target.HasBuff(buff)) ||
                target.HasModifier(ModifierType.MagicImmunity))
            {
                return false;
            }

            if (castOnAlly == 0 || (castOnAlly == 1 && target.Faction.IsAllyOf(faction)) || (castOnAlly == 2 && !target.Faction.IsAllyOf(faction)))
            {
                if (affectOrganic == 0 || (affectOrganic == 1 && target.IsOrganic) || (affectOrganic == 2 && !target.IsOrganic))
                {
                    return true;
                }
            }
        }

        return false;
    }

    protected override void Effect(Unit caster, Tile on, Unit target)
    {
        if (areaOfEffect == 0)
        {
            Modify(caster.Faction, target);
        }
        else
        {
            // Null tiles and empty tiles in the circle are skipped; every remaining unit,
            // including the caster's own if it stands there, gets the same CanModify check.
            Tile[] circle = World.me.GetCircle(on, areaOfEffect);
            for (int i = 0; i < circle.Length; i++)
            {
                if (circle[i] == null || circle[i].unit == null) continue;
                Modify(caster.Faction, circle[i].unit);
            }
        }
    }

    /// <summary>
    /// Rechecking here lets an area cast skip individual units that fail the filters without
    /// stopping the rest.
    /// </summary>
    private void Modify(Faction faction, Unit target)
    {
        if (CanModify(faction, target))
        {
            target.AddBuff(buff, duration, interval);
        }
    }
}

public class ChangeTerrainFertility : Spell
{
    private bool positive;

    public ChangeTerrainFertility(string name, string icon, byte level, byte areaOfEffect, short cooldown, short castingTime, short manaCost, byte castRange, bool positive) : base(name, icon, level, areaOfEffect, cooldown, castingTime, manaCost, castRange)
    {
        this.positive = positive;
    }

    /// <summary>
    /// Each tile moves at most one step per cast, because each switch changes Type once. Positive
    /// casts turn CrackedDirt into Dirt, and a second cast turns that Dirt into Grass; negative
    /// casts walk Grass to GrassyDirt to Dirt to CrackedDirt. Types without a case are left
    /// unchanged.
    /// </summary>
    protected override void Effect(Unit caster, Tile on, Unit target)
    {
        World.me.IterateCircle(on, areaOfEffect, t =>
        {
            if (positive)
            {
                switch (t.Type)
                {
                    case TileType.Dirt:
                        t.Type = TileType.Grass;
                        break;
                    case TileType.GrassyDirt:
                        t.Type = TileType.Grass;
                        break;
                    case TileType.Marshland:
                        t.Type = TileType.Grass;
                        break;
                    case TileType.CrackedDirt:
                        t.Type = TileType.Dirt;
                        break;
                    case TileType.Sand:
                        t.Type = TileType.SandyGrass;
                        break;
                    case TileType.Snow:
                        t.Type = TileType.SnowyDirt;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch (t.Type)
                {
                    case TileType.Dirt:
                        t.Type = TileType.CrackedDirt;
                        break;
                    case TileType.GrassyDirt:
                        t.Type = TileType.Dirt;
                        break;
                    case TileType.Grass:
                        t.Type = TileType.GrassyDirt;
                        break;
                    case TileType.Marshland:
                        t.Type = TileType.Grass;
                        break;
                    case TileType.PineNeedles:
                        t.Type = TileType.GrassyDirt;
                        break;
                    case TileType.SandyGrass:
                        t.Type = TileType.Sand;
                        break;
                    case TileType.SnowyDirt:
                        t.Type = TileType.Snow;
                        break;
                    default:
                        break;
                }
            }
        });
    }
}

public class Conjure : Spell
{
    private Ware ware;
    private short min, max;

    public Conjure(string name, string icon, byte level, byte areaOfEffect, short cooldown, short castingTime, short manaCost, byte castRange, Ware ware, short min, short max) : base(name, icon, level, areaOfEffect, cooldown, castingTime, manaCost, castRange)
    {
        this.ware = ware;
        this.min = min;
        this.max = max;
    }

    /// <summary>
    /// Needs a building on the tile that already holds this ware and has room for at least min
    /// units; min 3 fails when GetWareSpace returns 2.
    /// </summary>
    public override bool IsCastable(Unit caster, Tile on, Unit target)
    {
        return on?.building != null && on.building.ContainsWare(ware) && !(on.building.GetWareSpace(ware) < min);
    }

    protected override void Effect(Unit caster, Tile on, Unit target)
    {
        // Falls back to the caster faction's Capitol when the tile has no building, and does
        // nothing if neither exists.
        Building building = on.building;

        if (building == null)
        {
            building = caster.Faction.myBuildings.Capitol;
        }

        if (building == null) return;

        // Only a real range is rolled; when min is equal to or above max, the fixed amount max is
        // added with no random draw.
        if (min < max)
        {
            if (World.isMultiplayer)
            {
                // In multiplayer the roll is left to requestCast subscribers, and nothing is added
                // locally.
                requestCast?.Invoke(building.tile, ware, min, max);
                return;
            }

            // The int overload of Random.Range excludes its upper bound, hence max + 1: min 2 and
            // max 5 give 2, 3, 4 or 5.
            building.AddWare(ware, UnityEngine.Random.Range(min, max + 1));
        }
        else
        {
            building.AddWare(ware, max);
        }
    }

    /// <summary>
    /// Shows a single number for a fixed amount and a "min-max" range otherwise, e.g. "2-5".
    /// </summary>
    public override string GetDescription()
    {
        if (min == max)
        {
            return base.GetDescription().Replace("<X>", min.ToString());
        }

        return base.GetDescription().Replace("<X>", $"{min}-{max}");
    }

    public static event Action<Tile, Ware, short, short> requestCast;
}

public class Dispel : Spell
{
    private MagicSchool school;

    public Dispel(string name, string icon, byte level, byte areaOfEffect, short cooldown, short castingTime, short manaCost, byte castRange, MagicSchool school) : base(name, icon, level, areaOfEffect, cooldown, castingTime, manaCost, castRange)
    {
        this.school = school;
    }

    protected override void Effect(Unit caster, Tile on, Unit target)
    {
        // An areaOfEffect of 0 or 1 affects only the unit standing on the target tile; larger
        // values reach every unit in the circle.
        if (areaOfEffect <= 1)
        {
            if (on.unit != null)
            {
                Modify(caster, on.unit);
            }  
        }
        else
        {
            Tile[] circle = World.me.GetCircle(on, areaOfEffect);
            foreach (Tile tile in circle)
            {
                if (tile == null || tile.unit == null) continue;
                Modify(caster, tile.unit);
            }
        }
    }

    /// <summary>
    /// Applies the school's side effect first, then removes buffs, passing true to RemoveBuffs only
    /// for Death and Eldritch. Arcane deals 3 damage only to Summoned units; Life, Death and
    /// Eldritch each cast a named spell from Prototypes.spells on the target; Random adds nothing.
    /// </summary>
    private void Modify(Unit caster, Unit target)
    {
        switch (school)
        {
            case MagicSchool.Arcane:
                if (target.HasClassification(UnitClass.Summoned))
                {
                    target.TakeDamageFrom(caster, 3);
                }
                break;
            case MagicSchool.Life:
                Prototypes.spells["Remedy_Buff"].Cast(caster, null, target);
                break;
            case MagicSchool.Death:
                Prototypes.spells["Break_Buff"].Cast(caster, null, target);
                break;
            case MagicSchool.Eldritch:
                Prototypes.spells["Curse_Buff"].Cast(caster, null, target);
                break;
            case MagicSchool.Random:
                break;
        }

        target.RemoveBuffs(school == MagicSchool.Death || school == MagicSchool.Eldritch);
    }
}

public class DrainLife : Spell
{
    private int amount;

    public DrainLife(string name, string icon, byte level, byte areaOfEffect, short cooldown, short castingTime, short manaCost, byte castRange, int amount) : base(name, icon, level, areaOfEffect, cooldown, castingTime, manaCost, castRange)
    {
        this.amount = amount;
    }

    /// <summary>
    /// Needs a living target whose faction is not allied with the caster's.
    /// </summary>
    public override bool IsCastable(Unit caster, Tile on, Unit target)
    {
        return target != null && target.State != State.Dead && !target.Faction.IsAllyOf(caster.Faction);
    }

    protected override void Effect(Unit caster, Tile on, Unit target)
    {
        // In multiplayer only the raw amount is sent to requestCast subscribers; no damage
        // calculation or healing happens here.
        if (World.isMultiplayer)
        {
            requestCast?.Invoke(caster, target, amount);
            return;
        }

        // The target's CalculateDamageTakenFrom turns amount into actual damage before the static
        // overload applies it.
        Effect(caster, target, target.CalculateDamageTakenFrom(amount, true));
    }

    /// <summary>
    /// The heal is half of the damage the target can actually lose, computed before the damage
    /// lands: 30 damage against 20 hitpoints heals 10, and 30 against 80 heals 15. A caster that is
    /// dead after the damage is not healed.
    /// </summary>
    public static void Effect(Unit caster, Unit target, byte dmg)
    {
        // Limit life drain
        int drainHP = Mathf.Min(dmg, target.Hitpoints) / 2;

        // Deal damage
        target.TakeDamageFrom(caster, dmg);

        // Apply healing
        if (caster.State != State.Dead)
        {
            caster.Hitpoints += drainHP;
        }
    }

    public static event Action<Unit, Unit, int> requestCast;

    public override string GetDescription()
    {
        // amount is shown divided by 100, so 150 reads as 1.5.
        return base.GetDescription().Replace("<X>", (amount / 100.0f).ToString());
    }
}

public class ForbiddenKnowledge : Spell
{
    private int knowledgePerHP;

    public ForbiddenKnowledge(string name, string icon, byte level, byte areaOfEffect, short cooldown, short castingTime, short manaCost, byte castRange, int knowledgePerHP) : base(name, icon, level, areaOfEffect, cooldown, castingTime, manaCost, castRange)
    {
        this.knowledgePerHP = knowledgePerHP;
    }

    public override bool IsCastable(Unit caster, Tile on, Unit target)
    {
        // Requires at least 2 hitpoints so the sacrifice in Effect converts at least one point.
        return caster.Hitpoints > 1;
    }

    protected override void Effect(Unit caster, Tile on, Unit target)
    {
        // Every hitpoint above 1 is converted: 25 hitpoints with knowledgePerHP 3 leave the caster
        // at 1 and add 72 knowledge.
        int result = caster.Hitpoints - 1;
        caster.Hitpoints = 1;

        caster.Faction.Knowledge += (result * knowledgePerHP);
    }

    public override string GetDescription()
    {
        return base.GetDescription().Replace("<X>", knowledgePerHP.ToString());
    }
}

public class Growth : Spell
{
    private bool positive; // if !positive == deadly growth

    public Growth(string name, string icon, byte level, byte areaOfEffect, short cooldown, short castingTime, short manaCost, byte castRange, bool positive) : base(name, icon, level, areaOfEffect, cooldown, castingTime, manaCost, castRange)
    {
        this.positive = positive;
    }

    public override bool IsCastable(Unit caster, Tile on, Unit target)
    {
        // Only a target tile is required.
        return on != null;
    }

    /// <summary>
    /// A positive cast raises growthRate by one on each growing doodad in the circle, while a
    /// negative cast destroys them. In both modes, any plant unit in the circle loses
    /// SummonSickness.
    /// </summary>
    protected override void Effect(Unit caster, Tile on, Unit target)
    {
        Tile[] circle = World.me.GetCircle(on, areaOfEffect);
        foreach (Tile tile in circle)
        {
            if (tile == null) continue;

            if (tile.doodad != null && Doodad.IsGrowing(tile.doodad.Type))
            {
                if (positive)
                {
                    tile.doodad.growthRate++;
                }
                else
                {
                    tile.doodad.Destroy();
                }
            }

            if (tile.unit != null && tile.unit.HasClassification(UnitClass.Plant))
            {
                tile.unit.RemoveBuff("SummonSickness");
            }
        }
    }
}
