using System.Globalization;
using System.Linq;
using UnityEngine;
using Valritec.Triggers;
using Xunit;

/// The map editor: the menu's editor page opens the Game scene in edit mode, where the player makes or changes a map
/// and saves it, all by typed lines.
public class EditorTests
{
    /// A new 64 x 64 map of grass (TileType 30); the camera looks at its middle tile (32, 32).
    static readonly string[] NewMap = { "call MenuController.TurnPage 2", "call MenuController.TurnPage 0", "text MapSizeChoice 0",
        "text DefaultTile 30", "call MapHandler.Forward", "wait 2" };

    /// Opens a map of the editor page's list in the editor.
    static string[] Open(string map) => new[] { "call MenuController.TurnPage 2", "call MenuController.TurnPage 0", "call MapHandler.TurnPage",
        "click " + map, "call MapHandler.Forward", "wait 2" };

    static string At(int x, int y) => string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}", Geometry.TilePosX(x, y), Geometry.TilePosY(x, y));
    static string[] Click(int x, int y) => new[] { At(x, y), "press left", "wait 1" };
    static string[] RightClick(int x, int y) => new[] { At(x, y), "press right", "wait 1" };
    static string[] Save(string name) => new[] { "call UIController.ToggleGameObject Options", "text SaveName " + name, "click Save", "click BackToMenu", "wait 2" };
    static Tile T(int x, int y) => World.me.GetTile(x, y);
    static int Count(TileType type) { int n = 0; World.me.IterateTiles(t => { if (t.Type == type) n++; }); return n; }
    static MetaData Saved(string name) => FileManager.LoadFiles<MetaData>(FileManager.PathToCustomMaps, "meta").Single(m => m.fileName == name);

    [Fact]
    public void ANewMapTakesTheChosenSizeAndTileAndAListedMapOpens()
    {
        var run = new Run().Do("call MenuController.TurnPage 2", "call MenuController.TurnPage 0", "text MapSizeChoice 1", "text DefaultTile 40");
        Assert.Contains("option 1 \"96\"", run.Show("MapSizeChoice"));
        Assert.Contains("option 40 \"Sand\"", run.Show("DefaultTile"));
        run.Do("call MapHandler.Forward", "wait 2");
        Assert.True(World.isEditMode);
        Assert.Equal(96, World.me.width);
        Assert.Equal(96 * 96, Count(TileType.Sand));
        Assert.NotNull(Object.FindObjectOfType<HandEditor>());
        Assert.Contains("input \"New map\"", run.Show("SaveName"));

        run = new Run().Do(Open("Meadow"));
        Assert.Contains("input \"Meadow\"", run.Show("SaveName"));
        // The editor keeps the start locations as they are; a game makes them into bases.
        Assert.Equal(2, Faction.AllFactions.Sum(f => f.myBuildings.Count(b => b.Type == "STARTING_LOCATION")));
        string rows = run.Show("FactionRows");
        Assert.Contains("TypeIcon active (0, 0) sprite Human", rows);
        Assert.Contains("TypeIcon active (0, 0) sprite AI_Normal", rows);
    }

    [Fact]
    public void TerrainIsPaintedByTheBrushAndTheBucketFillsWhatTouches()
    {
        var run = new Run().Do(NewMap).Do("click Sand", "text BrushSize 3").Do(Click(32, 32));
        Assert.All(World.me.GetRect(T(32, 32), 3, 3), t => Assert.Equal(TileType.Sand, t.Type));
        Assert.Equal(9, Count(TileType.Sand));

        // A held button paints every tile the pointer crosses.
        run.Do("click Snow", "text BrushSize 1", At(36, 28), "hold Mouse0", At(37, 28), "wait 1", At(38, 28), "wait 1", "release Mouse0", "wait 1");
        Assert.Equal(new[] { TileType.Snow, TileType.Snow, TileType.Snow }, new[] { T(36, 28).Type, T(37, 28).Type, T(38, 28).Type });

        // The bucket fills the grass reached from the clicked tile; the sand and snow stay.
        run.Do("click Lava", "click PaintBucket").Do(Click(26, 38)).Do("wait 10");
        Assert.Equal((9, 3, 64 * 64 - 12), (Count(TileType.Sand), Count(TileType.Snow), Count(TileType.Lava)));
        Assert.DoesNotContain("Infinite loop", run.Log.ToString());
    }

    [Fact]
    public void ObjectsArePlacedMovedAndRemoved()
    {
        var run = new Run().Do(NewMap)
            .Do("click Tree").Do(Click(30, 36))
            .Do("click Stone").Do(Click(29, 38))
            .Do("call UIController.PlaceUnit HUMAN_T1_Infantry").Do(Click(33, 33))
            .Do("call UIController.PlaceBuilding STARTING_LOCATION").Do(Click(27, 27))
            .Do("call UIController.PlaceBuilding HUMAN_Storehouse").Do(Click(36, 30))
            .Do("call UIController.PlaceTilework Road", At(30, 31), "hold Mouse0", At(32, 31), "wait 1", "release Mouse0", "wait 1")
            .Do("click Signpost").Do(Click(22, 34))
            .Do("click Treasure").Do(Click(38, 35));
        Assert.Equal("Tree", T(30, 36).doodad?.Type);
        Assert.Equal("Stone", T(29, 38).doodad?.Type);
        Assert.Equal("HUMAN_T1_Infantry", T(33, 33).unit?.Type);
        Assert.Equal("STARTING_LOCATION", T(27, 27).building?.Type);
        Assert.Equal("Road", T(31, 31).tilework?.Type);
        Assert.IsType<Signpost>(T(22, 34).tilework);
        Assert.IsType<Treasure>(T(38, 35).doodad);
        Building store = T(36, 30).building;
        Assert.Equal("HUMAN_Storehouse", store.Type);
        Assert.True(store.complete);

        // Selected, the storehouse moves to where the player right-clicks; onto the start location it can't.
        run.Do("press right", "wait 1").Do(Click(36, 30)).Do(RightClick(40, 26));
        Assert.Same(store, T(40, 26).building);
        Assert.Null(T(36, 30).building);
        run.Do(RightClick(28, 28));
        Assert.Same(store, T(40, 26).building);

        run.Do("click Remove").Do(Click(33, 33)).Do(Click(30, 36));
        Assert.Null(T(33, 33).unit);
        Assert.Null(T(30, 36).doodad);
        Assert.NotNull(T(27, 27).building);
    }

    [Fact]
    public void StoredWaresAndMountainOreAreEdited()
    {
        var run = new Run().Do(NewMap)
            .Do("call UIController.PlaceBuilding HUMAN_Storehouse").Do(Click(36, 30))
            .Do("click Treasure").Do(Click(30, 36))
            .Do("click Mountain_4x4").Do(Click(28, 30))
            .Do("press right", "wait 1").Do(Click(36, 30));
        // One per click, ten with Shift, a hundred with Ctrl; pointer -2 takes away.
        run.Do("click WareButton(Clone)", "hold LeftShift", "click WareButton(Clone) #2", "release LeftShift", "hold LeftControl",
            "click WareButton(Clone) #2", "click WareButton(Clone) right", "release LeftControl");
        Building store = T(36, 30).building;
        Assert.Equal((0, 110), (store.GetWareCount(Ware.Timber), store.GetWareCount(Ware.Stones)));

        // A treasure's coins go by fifty; its wares are in its panel (Fish the 15th).
        run.Do(Click(30, 36)).Do("call UIController.OnWareButtonClicked -1 Coins", "click WareButton(Clone) #15");
        var treasure = (Treasure)T(30, 36).doodad;
        Assert.Equal((50, 1), (treasure.GetWareAmount(Ware.Coins), treasure.GetWareAmount(Ware.Fish)));

        // A mountain takes an ore and its amount; no ore means nothing to mine, and an ore on an empty mountain gives one.
        run.Do(Click(28, 30)).Do("text OreType 2", "text OreAmountInput 40", "click SetOreAmount");
        Doodad mountain = T(28, 30).doodad;
        Assert.Equal((Ware.Iron_Ore, 40), (mountain.ore, (int)mountain.available));
        Assert.Contains("OreIcon active (0, 0) sprite Iron_Ore", run.Show("Mountain"));
        run.Do("text OreType 0");
        Assert.Equal((Ware.NONE, 0), (mountain.ore, (int)mountain.available));
        run.Do("text OreType 3");
        Assert.Equal((Ware.Crystals, 1), (mountain.ore, (int)mountain.available));
    }

    [Fact]
    public void FourSmallMountainsMakeABigOne()
    {
        new Run().Do(NewMap).Do("click Mountain_1x1").Do(Click(30, 30)).Do(Click(31, 30)).Do(Click(30, 31));
        Assert.Equal("Mountain_1x1", T(30, 31).doodad?.Type);
        new Run().Do(NewMap).Do("click Mountain_1x1").Do(Click(30, 30)).Do(Click(31, 30)).Do(Click(30, 31)).Do(Click(31, 31));
        Assert.Equal("Mountain_2x2", T(30, 30).doodad?.Type);
        Assert.Same(T(30, 30).doodad, T(31, 31).doodad);
    }

    [Fact]
    public void AMapWhoseObjectsCannotBeReadIsNotOpened()
    {
        string data = Run.NewDataFolder();
        new Run(data);
        UnifiedData map = Run.MeadowAs("Broken");
        FileManager.SaveFile(map);
        System.IO.File.WriteAllBytes(System.IO.Path.Combine(FileManager.PathToCustomMaps, "Broken.object"), new byte[0]);

        var run = new Run(data).Do(Open("Broken"));
        Assert.Contains("\"Could not load: Broken.\"", run.Show("NotificationWindow"));
        Assert.Equal("Menu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void FactionsAndMapOptionsAreSavedWithTheMap()
    {
        var run = new Run().Do(Open("Meadow"))
            // Slot 1 is the only human: it stays human. Slot 2 goes from normal AI to hard; slot 3 from none to human.
            .Do("click Type", "call EditorController.ChangeFactionType 1", "call EditorController.ChangeFactionType 2")
            .Do("call EditorController.ChangeFactionCharacter 1")
            .Do(Enumerable.Repeat("call EditorController.ChangeFactionTeam 1", 2).ToArray())
            .Do(Enumerable.Repeat("call EditorController.ChangeFactionTeam 0", Faction.MaxFactionSlots / 2 + 1).ToArray())
            .Do(Enumerable.Repeat("call EditorController.ChangeFactionColor 2", 16).ToArray())
            .Do("click LockFactionSettings", "click BattleOnly");
        // Slot 0's school steps through the four and wraps past Death to Arcane; it is saved at Death.
        string[] schools = { "Arcane", "Eldritch", "Life", "Death", "Arcane" };
        for (int n = 0; n < schools.Length; n++)
            Assert.Contains("sprite " + schools[n] + "\n", (n == 0 ? run : run.Do("click Magic")).Show("MagicIcon"));
        run.Do("click Magic", "click Magic", "click Magic");
        string rows = run.Show("FactionRows");
        Assert.Contains("sprite AI_Hard", rows);
        Assert.Contains("Team active (0, 0) \"2\"", rows);
        run.Do(Save("Valley"));

        MetaData map = Saved("Valley");
        Assert.Equal(new[] { FactionType.Human, FactionType.AI_Hard, FactionType.Human }, map.factions.Take(3).Select(f => f.type));
        Assert.Equal(Prototypes.characters.Keys.First(), map.factions[1].character);
        Assert.Equal(MagicSchool.Death, map.factions[0].magic);
        Assert.Equal(new[] { 0, 2, 0 }, map.teams.Take(3));
        Assert.Equal(2, map.factions[2].color);
        Assert.True(map.lockFactionSettings && map.battleOnly);
        // Locked settings leave only the human slots to players.
        Assert.Equal(2, map.PlayableFactionCount());
        // The single-player lobby offers slot 0 that school; the saved map keeps Meadow's title, after Meadow itself.
        run.Do("call MenuController.TurnPage 0", "call MenuController.TurnPage 2", "click Meadow #2", "call MapHandler.Forward");
        Assert.Contains("sprite Death\n", run.Show("Magic"));
    }

    [Fact]
    public void TriggersAreMadeEditedAndSaved()
    {
        var run = new Run().Do(NewMap).Do("call UIController.PlaceUnit HUMAN_T1_Infantry").Do(Click(33, 33)).Do("press right", "wait 1")
            .Do("click TriggerEditorTab", "click NewTrigger", "text TriggerName Intro", "click SetTrigger", "click TriggerLooping")
            // Condition: a timer of 2.5 s, kept in ticks.
            .Do("click NewCondition", "text FunctionChoice 10", "text PropertyInput1 2.5", "click SetProperties")
            // Action: create a storehouse in an area picked on the map.
            .Do("click NewAction", "text FunctionChoice 10", "text PropertyChoice4 65", "click PickArea", At(30, 30), "hold Mouse0", At(31, 32),
                "wait 1", "release Mouse0", "wait 1")
            // Action: remove an object picked on the map; the object replaces any area.
            .Do("click NewAction", "text FunctionChoice 25", "click PickArea", At(30, 30), "hold Mouse0", "wait 1", "release Mouse0", "wait 1",
                "click PickObject").Do(Click(33, 33));
        Trigger intro = World.me.FindTrigger("Intro");
        Assert.True(intro.looping);
        Assert.Equal(CondFunc.Timer, intro.conditions[0].function);
        Assert.Equal(50, intro.conditions[0].i[0]);
        Action create = intro.actions[0], remove = intro.actions[1];
        Assert.Equal((ActFunc.Create_object, "HUMAN_Storehouse"), (create.function, create.s[0]));
        Assert.Equal(new[] { 30, 30, 31, 32 }, create.i.Take(4));
        Assert.Equal(ActFunc.Remove_object, remove.function);
        Assert.Equal(T(33, 33).unit.Id, remove.i[4]);
        Assert.Equal(new[] { -1, -1, -1, -1 }, remove.i.Take(4));

        // A copy, moved before the original; a rename onto a taken name is refused; a function and a trigger deleted.
        run.Do("click CopyTrigger", "click TriggerUp", "text TriggerName Intro", "click SetTrigger");
        Assert.Equal(new[] { "Intro Copy", "Intro" }, new[] { World.me.GetTrigger(0).name, World.me.GetTrigger(1).name });
        run.Do("click DeleteFunction", "click DeleteTrigger", "click NewTrigger", "click DeleteFunction");
        Assert.Equal(new[] { "Intro", "Trigger 1" }, new[] { World.me.GetTrigger(0).name, World.me.GetTrigger(1).name });

        // A variable and a string.
        run.Do("click NewVariable", "text PropertyInput1 Gold", "text PropertyInput2 5", "click SetProperties")
            .Do("click NewString", "text StringKey GREETING", "text StringValue Welcome", "click SetString");
        Assert.Equal(5, World.me.FindVariable("Gold").value);
        Assert.Equal("Welcome", World.me.FindString("GREETING").getValue(0));
        Assert.Contains("\"Gold\"", run.Show("Variables"));

        // A name of only the characters a file name can't hold saves nothing.
        run.Do("call UIController.ToggleGameObject Options", "text SaveName :*?", "click Save");
        Assert.Empty(System.IO.Directory.GetFiles(FileManager.PathToCustomMaps));
        run.Do("text SaveName Plot", "click Save", "click BackToMenu", "wait 2");
        UnifiedData saved = FileManager.CreateUnifiedData(Saved("Plot"));
        Assert.Equal(new[] { "Intro", "Trigger 1" }, saved.objectData.triggers.Select(t => t.name));
        Assert.Equal(50, saved.objectData.triggers[0].conditions[0].i[0]);
        Assert.Equal("Gold", saved.objectData.variables.Single().name);
        Assert.Equal("GREETING", saved.objectData.strings.Single().key);
    }

    [Fact]
    public void AFunctionSelectedAgainShowsAndKeepsItsChoices()
    {
        // Two variables (the list holds "No variable" and the two map text keys before them); a condition comparing the
        // first with the second, an action removing objects of a type and an order to objects of a type, each chosen.
        var run = new Run().Do(NewMap).Do("click TriggerEditorTab", "click NewVariable", "click NewVariable", "click NewTrigger",
            "click NewCondition", "text FunctionChoice 2", "text PropertyChoice6 4",
            "click NewAction", "text FunctionChoice 25", "text PropertyChoice4 3",
            "click NewAction", "text FunctionChoice 21", "text PropertyChoice4 3");
        foreach (var (entry, row, option) in new[] { ("Condition(Clone)", "Property6", 4), ("Action(Clone)", "Property4", 3), ("Action(Clone) #2", "Property4", 3) })
            Assert.Contains("option " + option + " ", run.Do("click " + entry, "click SetProperties").Show(row));
        Trigger trig = World.me.GetTrigger(0);
        Assert.Equal("New variable 2", trig.conditions[0].s[1]);
        Assert.All(trig.actions, a => Assert.Equal("Blueberry_Bush", a.s[0]));
    }

    [Fact]
    public void ANewMapMadeInOneSittingIsListedAndItsTriggerFiresInPlay()
    {
        // Slot 2 to a normal AI; in the trigger editor the title and description (the string list keeps its order: none,
        // MAP_NAME, MAP_DESCRIPTION), a variable, then a trigger: after a second the first faction wins. The start locations
        // are placed with the trigger editor still open.
        var run = new Run().Do(NewMap).Do(Enumerable.Repeat("call EditorController.ChangeFactionType 1", 3).ToArray())
            .Do("click TriggerEditorTab", "text StringList 1", "text StringValue Tiny Isle", "click SetString",
                "text StringList 2", "text StringValue A small island", "click SetString")
            .Do("click NewVariable", "text PropertyInput1 Gold", "text PropertyInput2 5", "click SetProperties")
            .Do("click NewTrigger", "click NewCondition", "text FunctionChoice 10", "text PropertyInput1 1", "click SetProperties",
                "click NewAction", "text FunctionChoice 20", "click SetProperties")
            .Do("call UIController.PlaceBuilding STARTING_LOCATION").Do(Click(28, 28))
            .Do("text SelectedFaction 1", "call UIController.PlaceBuilding STARTING_LOCATION").Do(Click(36, 36))
            .Do(Save("Tiny"))
            .Do("call MenuController.TurnPage 0", "call MenuController.TurnPage 2");
        Assert.DoesNotContain("Exception", run.Log.ToString());
        Assert.Contains("\"Tiny Isle (2)\"", run.Show("MapContainer"));

        // The lobby's page shows the description and marks the two start locations and no unplayed slot.
        run.Do("click Tiny Isle");
        string page = run.Show("LobbyRight");
        Assert.Contains("MapDescription active (0, 0) \"A small island\"", page);
        Assert.Contains("Position2 active", page);
        Assert.Contains("Position3 inactive", page);
        run.Do("call MapHandler.Forward");
        Assert.Contains("\"Normal AI\"", run.Show("LobbyFactions"));
        run.Do("click Forward", "wait 2");
        Assert.False(World.isEditMode);
        Assert.Equal(2, Faction.UsedFactions.Count);
        Assert.All(Faction.UsedFactions, f => Assert.Equal(1, f.myBuildings.Count(b => b.Type == "HUMAN_T3_Main")));
        Assert.Equal(5, World.me.FindVariable("Gold").value);
        Assert.Contains("EndScreen inactive", run.Show("EndScreen"));
        run.Do("wait 90");
        Assert.Contains("Result active (0, 0) \"Victory\"", run.Show("EndScreen"));
    }
}
