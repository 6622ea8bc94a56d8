using System;
using System.IO;
using System.Reflection;
using UnityEngine;

/// The program as start/Program.cs runs it: the start's own scene builders, Player.Boot, and the player's typed lines
/// through the start's Hands; what it prints is kept in Log.
sealed class Run
{
    public readonly StringWriter Log = new StringWriter();
    readonly Hands hands;

    /// A new start: the game's load-once stores are empty again, as in a new process; `data` is the user's folder.
    public Run(string data = null)
    {
        Fresh(data ?? NewDataFolder());
        Debug.Sink = Log.WriteLine;
        Builders.RegisterAll();
        Player.Boot(typeof(World).Assembly);
        Player.Frame();
        hands = new Hands(Log);
    }

    public static string NewDataFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N"))).FullName;

    /// What a new process starts with: no objects, and the static stores that load once empty.
    public static void Fresh(string data)
    {
        Environment.SetEnvironmentVariable("PROGRAM_DATA", data);
        Player.Reset();
        // A new process's generator starts from seed 0, so a run repeats whatever ran before it.
        UnityEngine.Random.InitState(0);
        Prototypes.pathmaps = null;
        foreach (var (type, fields) in new[] { (typeof(TextTable), new[] { "table" }), (typeof(SpriteStore), new[] { "sprites", "icons", "portraits" }), (typeof(AnimationStore), new[] { "animations" }) })
            foreach (string f in fields) type.GetField(f, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        World.save = null; World.data = null; World.isEditMode = false; World.isMultiplayer = false;
        World.Width = World.Height = 2; World.defaultTile = TileType.GrassyDirt;
        Campaign.currCampaign = null;
    }

    /// The built-in map Meadow as a user's map named `name` (not yet saved).
    public static UnifiedData MeadowAs(string name)
    {
        UnifiedData map = FileManager.CreateUnifiedData(FileManager.LoadFile<MetaData>(Resources.Load<TextAsset>(FileManager.PathToMetaData("Meadow"))));
        map.metaData.fileName = name;
        map.metaData.isCustom = true;
        map.metaData.displayName.setValue(0, name);
        return map;
    }

    public Run Do(params string[] lines)
    {
        // As the start's loop: the run ends at Application.Quit.
        foreach (string line in lines)
            if (!Player.QuitRequested) hands.Do(line);
        return this;
    }

    /// What `show` prints for that name.
    public string Show(string name)
    {
        var seen = new StringWriter();
        new Hands(seen).Do("show " + name);
        return seen.ToString();
    }
}
