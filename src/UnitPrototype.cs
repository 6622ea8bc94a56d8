/*
 * Template unit that carries what is needed to spawn units of one type: sprite, ware cost, spells,
 * magic school, naming category, sounds, birth animation length, selection radius and variation
 * count. Combat stats are passed to the Unit base. CreateCopy produces a live unit from it through
 * Copy.
 */
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;

public class UnitPrototype : Unit
{
    public string sprite;
    public Dictionary<Ware, ushort> cost;
    public string projectileGraphics;
    public float projectileSpeed;
    public List<string> spellKeys;
    public MagicSchool magicSchool;
    public string nameCategory;
    public string deathSfx;
    public string responseSfx;
    public ushort birthAnimLength;
    public float selectionCircleRadius;
    public bool placeableInEditor;
    public byte variations;

    public UnitPrototype(string sprite, UnitClass classification, string type, short speed, byte sight, short hitpoints,
        Armor armor, Dictionary<Ware, ushort> cost, List<string> spellKeys, ModifierType[] abilities, MagicSchool magicSchool, string nameCategory,
        string deathSfx, string responseSfx, ushort birthAnimLength, float selectionCircleRadius, bool placeableInEditor, byte variations): base(classification, type, speed, sight, hitpoints, armor, abilities)
    {
        this.sprite = sprite;
        this.cost = cost;
        this.spellKeys = spellKeys;
        this.magicSchool = magicSchool;

        this.nameCategory = nameCategory;
        this.deathSfx = deathSfx;
        this.responseSfx = responseSfx;
        this.birthAnimLength = birthAnimLength;
        this.selectionCircleRadius = selectionCircleRadius;
        this.placeableInEditor = placeableInEditor;
        this.variations = variations;
    }

    /// <summary>
    /// Copies only when the tile is valid for the faction, unless data is supplied, which skips the
    /// placement check. Otherwise returns null.
    /// </summary>
    public Unit CreateCopy(Tile tile, Faction faction, int lifeTimer, UnitData data)
    {
        if(IsPlacementValid(tile, faction) || data != null)
        {
            return Copy(this, tile, data, faction, lifeTimer);
        }
        return null;
    }
}
