/*
 * Loads prototype tables through the Defines helper and checks the static Prototypes dictionaries
 * it fills: costs, pathmaps, buffs, tileworks, spells, characters and unit classes. Each test
 * either loads the default define set or passes its own definitions (Defines.Hut,
 * Defines.Pathmap), and loader errors are read back from Defines.Log.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class PrototypesTests
{
    /// <summary>
    /// xUnit creates one instance per test, so Begin runs before every test, ahead of any Load.
    /// </summary>
    public PrototypesTests() => Defines.Begin();

    [Fact]
    public void LoadsTheDefineTables()
    {
        Defines.Load();

        BuildingPrototype store = Prototypes.buildingPrototypes["HUMAN_Storehouse"];
        // Costs are compared as ordered key-value pairs; building amounts are bytes, while unit
        // amounts below are ushorts.
        Assert.Equal(new[] { (Ware.Timber, (byte)3), (Ware.Stones, (byte)2) }, store.cost.Select(c => (c.Key, c.Value)));
        // The storehouse takes its footprint from the Hut pathmap, so their collision cells match
        // element by element.
        Assert.Equal(Prototypes.pathmaps["Hut"].collision, store.pathmap.collision);
        UnitPrototype archer = Prototypes.unitPrototypes["Archer"];
        Assert.Equal(MagicSchool.Life, archer.magicSchool);
        Assert.Equal(new[] { (Ware.Timber, (ushort)3), (Ware.Stones, (ushort)2) }, archer.cost.Select(c => (c.Key, c.Value)));
        // One buff can carry both a raised and a lowered modifier.
        Assert.Equal(8, Prototypes.buffs["Strength"].GetModifierValue(ModifierType.PhysicalAttack));
        Assert.Equal(-2, Prototypes.buffs["Strength"].GetModifierValue(ModifierType.MovementSpeed));
        Assert.Equal(Ware.Stones, Prototypes.tileworkPrototypes["Paved"].costWare);
        Assert.Equal("bless_sfx", Prototypes.spells["Bless"].sfx);
        Assert.Equal(new[] { Ware.Loaves, Ware.Fish }, Prototypes.characters["Knight"].foodTypes);
    }

    [Fact]
    public void PathmapColoursBecomeCellsAtTheirOffsetFromTheEntrance()
    {
        Defines.Load();

        Pathmap hut = Prototypes.pathmaps["Hut"];
        // Cells are sorted by (x, y, type) so the check does not depend on the order in which the
        // loader emits them.
        Assert.Equal(new[] { (-1, 1, Collision.Type.Walkable), (0, 0, Collision.Type.None), (0, 1, Collision.Type.Center),
                             (1, 1, Collision.Type.None), (2, 0, Collision.Type.None) },
            hut.collision.Select(c => (c.x, c.y, c.type)).OrderBy(c => c));
        Assert.Equal(new[] { (-1, -1, Border.Type.SeaRequired), (-1, 0, Border.Type.None), (0, -1, Border.Type.MountainRequired),
                             (1, -1, Border.Type.TowerArea), (1, 0, Border.Type.BuilderSlot) },
            hut.border.Select(b => (b.x, b.y, b.type)).OrderBy(b => b));
    }

    [Fact]
    public void AFootprintWithoutEntranceIsLeftOutWithTheBuildingsNamingIt()
    {
        Color32 red = Defines.Red;
        // A one-by-two pathmap of two red pixels and no green, loaded beside the Hut pathmap.
        Defines.Load(Defines.Hut(), Defines.Pathmap("Broken", new Color32[,] { { red, red } }));

        Assert.False(Prototypes.pathmaps.ContainsKey("Broken"));
        // The building naming Broken is dropped, while the storehouse, which uses Hut, still
        // loads.
        Assert.False(Prototypes.buildingPrototypes.ContainsKey("HUMAN_Ruin"));
        Assert.True(Prototypes.buildingPrototypes.ContainsKey("HUMAN_Storehouse"));
        Assert.Contains("Error: Broken is invalid; it does not contain a green pixel for an entrance.", Defines.Log);
        // Two errors are logged: one for the pathmap itself and one naming it for the building
        // that refers to it.
        Assert.Contains("Error: 'Broken'", Defines.Log);
    }

    [Fact]
    public void UnitClassesCombineAndSpellColumnSplitsIntoSpellsAndMoods()
    {
        Defines.Load();

        UnitPrototype archer = Prototypes.unitPrototypes["Archer"], wolf = Prototypes.unitPrototypes["Wolf"];
        // The archer passes the query on combined Ranged and Mounted flags yet is not a Conqueror;
        // the wolf is the reverse.
        Assert.True(archer.HasClassification(UnitClass.Ranged | UnitClass.Mounted));
        Assert.False(archer.HasClassification(UnitClass.Conqueror));
        Assert.True(wolf.HasClassification(UnitClass.Conqueror));
        Assert.False(wolf.HasClassification(UnitClass.Ranged));

        // The archer gets Fireball as a spell key and a Spellcaster component; the wolf gets the
        // same MagicImmunity modifier with no spell keys and no Spellcaster.
        Assert.Equal(new[] { "Fireball" }, archer.spellKeys);
        Assert.True(archer.HasModifier(ModifierType.MagicImmunity));
        Assert.True(archer.TryGetComponent(out Spellcaster _));
        Assert.Null(wolf.spellKeys);
        Assert.True(wolf.HasModifier(ModifierType.MagicImmunity));
        Assert.False(wolf.TryGetComponent(out Spellcaster _));
        // A unit with no cost gets an empty cost table, not null.
        Assert.Empty(wolf.cost);
    }

    [Fact]
    public void LoadsOnlyOnce()
    {
        Defines.Load();
        var units = Prototypes.unitPrototypes;

        // As the menu does on each visit; the tables already loaded stay (an empty define set would not parse).
        Prototypes.LoadPrototypes(new TextAsset[0], Defines.Pathmaps());

        // Same checks reference identity: the dictionary object itself was not replaced by the
        // second load.
        Assert.Same(units, Prototypes.unitPrototypes);
    }
}
