using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// A tiny define set in the column layout Prototypes.LoadPrototypes reads (CR LF line ends, as the exported
/// tables have), one pathmap sprite per footprint, and the text table; the world is made by World's own Awake.
static class Defines
{
    public static readonly List<string> Log = new List<string>();

    // Pixel colours of the pathmap code (Prototypes.cs).
    public static readonly Color32 Green = new Color32(0, 255, 0, 255), Red = new Color32(255, 0, 0, 255),
        Orange = new Color32(255, 128, 0, 255), Magenta = new Color32(255, 0, 255, 255), Cyan = new Color32(0, 255, 255, 255),
        Blue = new Color32(0, 0, 255, 255), White = new Color32(255, 255, 255, 255), Black = new Color32(0, 0, 0, 255),
        Yellow = new Color32(255, 255, 0, 255);

    static TextAsset Table(string name, params string[] rows)
        => new TextAsset(string.Join("\r\n", rows)) { name = name };

    static string Unit(string name, string classes, string cost, string spells)
    {
        string[] c = new string[31];
        for (int i = 0; i < c.Length; i++) c[i] = "";
        c[0] = name; c[1] = classes; c[3] = cost; c[4] = "10"; c[5] = "1";
        c[6] = "1"; c[7] = "1"; c[8] = "1"; c[9] = "0"; c[10] = "4"; c[11] = "1"; c[21] = spells; c[22] = name.ToLower();
        return string.Join(",", c);
    }

    public static Sprite Pathmap(string name, Color32[,] rowsFromBottom)
    {
        int h = rowsFromBottom.GetLength(0), w = rowsFromBottom.GetLength(1);
        Texture2D tex = new Texture2D(w, h) { name = name };
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                tex.SetPixel(x, y, rowsFromBottom[y, x]);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
    }

    /// The "Hut" footprint, rows from the bottom: entrance (green) at (1,1); a second green, an unlisted grey
    /// and a half transparent red add no entrance and no cell of their own kind.
    public static Sprite Hut() => Pathmap("Hut", new Color32[,]
    {
        { White, Black, Yellow, new Color32(128, 128, 128, 255) },
        { Blue, Green, Cyan, Green },
        { Red, Orange, Magenta, new Color32(255, 0, 0, 128) },
    });

    public static TextAsset[] Tables() => new[]
    {
        Table("BuffDefines", "Name,Graphics,Positive,Permanent,Description,Modifiers",
            "Strength,fx_strength,true,false,buff_strength,5;PhysicalAttack|-2;MovementSpeed|3;PhysicalAttack"),
        Table("UnitDefines", "Name,Class,Components,Cost,HP,Speed,B,S,P,Block,Work,Damage,Anim,Train,AtkSpeed,Heal,Proc,PerArea,PerMap,CanAttack,Projectile,Spells,Sprite,ProjGfx,ProjSnd,AtkSnd,Think,Scale,Flag,Variant,Spawner",
            Unit("Archer|Life", "Ranged+Mounted", "Timber 3+Stones 2", "Fireball;MagicImmunity"),
            Unit("Wolf", "Conqueror", "", "MagicImmunity")),
        Table("BuildingDefines", "Name,Class,Components,HP,Cost,Transform,Stored,Jobs,Beds,Trains,Pathmap,Sprite,Icon,Appeal,Anim,Hill,Custom,Garrison,Door",
            "HUMAN_Storehouse,Storehouse,,10,3 Timber+2 Stones,,,,,,Hut,store,store_icon,0,false,false,,,",
            "HUMAN_Ruin,None,,5,,,,,,,Broken,ruin,ruin_icon,0,false,false,,,"),
        Table("TileworkDefines", "Class,Name,Sprite,Cost,Workers,Anim",
            "Road,Paved,paved,Stones 2,1,true"),
        Table("SpellDefines", "Kind,Description,Icon,Cooldown,Range,Time,Mana,Cost,Conditions,Anim,A,B,C,D,E,F,Sfx",
            "ApplyBuff,Bless,bless_icon,1,3,2,10,1,0,bless_anim,Strength,Ally,false,Organic,4,3,bless_sfx"),
        Table("CharacterDefines", "Civ,Culture,Name,Bust,Traits,Food,Barn,Named",
            "Human,HUMAN,Knight,knight_bust,,Loaves|Fish,Sheep,true"),
    };

    public static SpriteDatabase Pathmaps(params Sprite[] sprites)
    {
        SpriteDatabase db = ScriptableObject.CreateInstance<SpriteDatabase>();
        db.sprites = sprites;
        return db;
    }

    /// Fresh tables: LoadPrototypes parses only while pathmaps is empty, so it is emptied first.
    public static void Load(params Sprite[] pathmaps)
    {
        Prototypes.pathmaps = null;
        Prototypes.LoadPrototypes(Tables(), Pathmaps(pathmaps.Length > 0 ? pathmaps : new[] { Hut() }));
    }

    /// Log lines go to Log; saved files and PlayerPrefs to a folder of this run.
    public static void Begin()
    {
        Log.Clear();
        Run.Fresh(Run.NewDataFolder());
        Debug.Sink = Log.Add;
        // Loaded once per run, as the menu does (keys used by the code under test, two languages).
        TextTable.LoadTexts(new TextAsset("KEY,English,Deutsch\r\nVariable,Var,Variable\r\nNewVar,New var,Neue Var") { name = "Texts" });
    }

    /// A 32 x 32 map made the way the game makes one with no map data: World's Awake on a new object.
    public static World MakeWorld()
    {
        Begin();
        Load();
        World.Width = 1; World.Height = 1;
        return new GameObject("World").AddComponent<World>();
    }
}
