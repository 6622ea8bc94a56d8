/*
 * Tests that play the whole program through Run to save a Meadow skirmish from its options window
 * and to load it back from the menu's load page. Each test gets a new data folder, so its saves go
 * into that folder's Save subfolder. The saves are read with FileManager.LoadFile. When a game is
 * loaded, it is saved again right away and compared with the first file. Held turns each save into
 * a set of path-and-value lines, leaving out the parts that change on their own.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// Saving a running skirmish from its options window, and loading it from the menu's load page.
public class SaveTests
{
    /// <summary>
    /// Menu page 0, then page 2, then the map Meadow, then Forward to the lobby, then Forward again
    /// to start the game.
    /// </summary>
    static readonly string[] ToGame = { "call MenuController.TurnPage 0", "call MenuController.TurnPage 2", "click Meadow", "call MapHandler.Forward", "click Forward", "wait 2" };
    static readonly string[] ToLoadPage = { "call MenuController.TurnPage 0", "call MenuController.TurnPage 3" };

    static string SaveFolder(string data) => Path.Combine(data, "Save");

    [Fact]
    public void TheRunningSkirmishIsSavedUnderTheTypedName()
    {
        string data = Run.NewDataFolder();
        // The typed name becomes the file name: "my save" is written as "my save.sav".
        new Run(data).Do(ToGame).Do("wait 60", "click OptionsButton", "text SaveName my save", "click Save");

        SavedGame save = FileManager.LoadFile<SavedGame>(Path.Combine(SaveFolder(data), "my save.sav"));
        // One tuple compares the display name, the width and the height in a single assert.
        Assert.Equal(("Meadow", 64, 64), (save.unifiedData.metaData.displayName.getValue(0), save.unifiedData.metaData.width, save.unifiedData.metaData.height));
        Assert.Equal(Faction.localFactionId, save.localFactionId);
        Assert.Equal(64 * 64, save.unifiedData.objectData.tiles.Count);
        // Buildings are counted over every used faction, so the save must hold all factions'
        // buildings and not only the player's.
        Assert.Equal(Faction.UsedFactions.Sum(f => f.myBuildings.Count()), save.unifiedData.objectData.buildings.Count);
        Assert.Equal(Faction.UsedFactions.Sum(f => f.myUnits.Count()), save.unifiedData.objectData.units.Count);
        Assert.Equal(Faction.AllFactions[0].Coins, save.factionData[0].coins);
    }

    [Fact]
    public void ANameThatIsEmptyOrOnlyForbiddenCharactersIsRefusedAndForbiddenCharactersAreDropped()
    {
        string data = Run.NewDataFolder();
        // The first Save is clicked with the name field untouched. The second is clicked after
        // typing only forbidden characters. Neither click may write a file.
        var run = new Run(data).Do(ToGame).Do("click OptionsButton", "click Save", "text SaveName <>:|?*\"/\\", "click Save");
        Assert.Empty(Directory.GetFiles(SaveFolder(data)));

        run.Do("text SaveName a/b:c", "click Save");
        // The forbidden characters are dropped and the rest is kept: "a/b:c" becomes "abc.sav".
        Assert.Equal("abc.sav", Path.GetFileName(Assert.Single(Directory.GetFiles(SaveFolder(data)))));
    }

    /// <summary>
    /// A JObject lets two saves be compared value by value through their JSON paths.
    /// </summary>
    static JObject Saved(string data, string name) => JObject.FromObject(FileManager.LoadFile<SavedGame>(Path.Combine(SaveFolder(data), name + ".sav")));

    /// What a save holds, one "path: value" line each, leaving out what is the file's own (id, name), the event timers
    /// (they run each frame), and what the AI changes in its first step after the load: its taxes and rations, and
    /// the orders of its soldiers.
    static HashSet<string> Held(JObject save)
    {
        // The JObject is cloned so that the removals below leave the caller's copy as it was.
        save = (JObject)save.DeepClone();
        var meta = (JObject)save["unifiedData"]["metaData"];
        meta.Remove("id");
        meta.Remove("fileName");
        // Faction 1 is treated as the AI, both in factionData and in the units' factionId.
        var ai = (JObject)save["factionData"][1];
        ai.Remove("taxRate");
        ai.Remove("rations");
        foreach (JObject unit in save["unifiedData"]["objectData"]["units"].Where(u => (int)u["factionId"] == 1 && u["componentData"]["Soldier"] != null))
            foreach (string order in new[] { "state", "animation", "currentAnimFrame", "facing", "moveStep", "x1", "y1", "x2", "y2", "pathX", "pathY", "attackMode", "componentData" })
                unit.Remove(order);
        // Each leaf value becomes "path: json". Comparing the sets in both directions proves them
        // equal whatever order the values come in.
        return save.Descendants().OfType<JValue>().Where(v => !v.Path.EndsWith(".nextTimer")).Select(v => v.Path + ": " + v.ToString(Formatting.None)).ToHashSet();
    }

    [Fact]
    public void ASaveLoadsFromTheLoadPageWithTheGameAsItWasAndTheGameGoesOn()
    {
        string data = Run.NewDataFolder();
        // Long enough for the AI to have a house counting down its taxes and carriers out on deliveries.
        var run = new Run(data).Do(ToGame).Do("wait 4500");
        // A finished house with people in it and customValue below its starting count has already
        // begun counting down its taxes.
        Building house = Faction.AllFactions[1].myBuildings.FirstOrDefault(b => b.complete && b.IsHousing() && b.HowManyInhabitants() > 0);
        Assert.True(house != null && house.customValue < 11760, "no house counting down its taxes yet");
        // The coins shown now are compared after the load.
        string coins = run.Show("Coins");
        run.Do("click OptionsButton", "text SaveName my save", "click Save", "click BackToMenu");
        SavedGame saved = FileManager.LoadFile<SavedGame>(Path.Combine(SaveFolder(data), "my save.sav"));
        // A non-empty deliveries list means carriers were out on deliveries when the game was
        // saved.
        Assert.NotEmpty(saved.deliveries);

        run.Do(ToLoadPage);
        // The load page lists the save by its name, in quotes.
        Assert.Contains("\"my save\"", run.Show("SavesContainer"));
        run.Do("click my save", "call MapHandler.Forward", "wait 1");
        Assert.Equal("Game", SceneManager.GetActiveScene().name);

        // What the loaded game holds, written as the game saves it, before its first tick.
        Assert.Equal(0, World.me.gameTick);
        // Saving again at tick 0 writes the loaded state before any game logic has run on it.
        FileManager.SaveFile("again");
        JObject before = Saved(data, "my save"), after = Saved(data, "again");
        Assert.Empty(Held(before).Except(Held(after)));
        Assert.Empty(Held(after).Except(Held(before)));
        // The event timers went on from where they were, by the one frame since.
        foreach (string counter in new[] { "weatherCounter", "factionEventCounter" })
            Assert.Equal((float)before[counter]["nextTimer"] - Time.deltaTime, (float)after[counter]["nextTimer"], 3);
        // The camera is put back where the save recorded it.
        Assert.Equal(new Vector2(saved.cameraX, saved.cameraY), (Vector2)Camera.main.transform.position);
        Assert.Equal(coins, run.Show("Coins"));
        // Each storehouse has its caravan waiting inside again.
        foreach (Faction f in Faction.UsedFactions)
            Assert.True(f.myBuildings.Capitol.TryGetInhabitant(0, out Unit caravan) && caravan.HasClassification(UnitClass.Caravan) && caravan.IsHidden);

        run.Do("wait 120");
        // A range of one tick either way allows for timing slack.
        Assert.InRange(World.me.gameTick, 39, 41);
        // The log from the whole run, load included, must hold no exception and no error line.
        Assert.DoesNotContain("Exception", run.Log.ToString());
        Assert.DoesNotContain("Error:", run.Log.ToString());
    }

    [Fact]
    public void ASaveWrittenUnderAnotherKeyIsListedButDoesNotLoad()
    {
        string data = Run.NewDataFolder();
        new Run(data).Do(ToGame).Do("click OptionsButton", "text SaveName mine", "click Save");
        string json = JsonConvert.SerializeObject(FileManager.LoadFile<SavedGame>(Path.Combine(SaveFolder(data), "mine.sav")));
        // The same save data is encrypted again under a different key and written as a second
        // file.
        File.WriteAllBytes(Path.Combine(SaveFolder(data), "theirs.sav"), Encryption.Encrypt(json, "another key"));

        var run = new Run(data).Do(ToLoadPage);
        Assert.Contains("\"theirs\"", run.Show("SavesContainer"));
        run.Do("click theirs", "call MapHandler.Forward", "wait 2");
        // Choosing that file shows a notification that starts "Could not load: ".
        Assert.Contains("\"Could not load: ", run.Show("NotificationWindow"));
        Assert.Equal("Menu", SceneManager.GetActiveScene().name);
        // The failed load leaves the menu open and sets no World.save.
        Assert.Null(World.save);

        // The same game under the game's key loads.
        run.Do("click mine", "call MapHandler.Forward", "wait 2");
        // A good save still loads in the same run after the failed one.
        Assert.Equal("Game", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void AnEventChoiceLeftOpenIsAskedAgainAfterTheLoad()
    {
        string data = Run.NewDataFolder();
        var run = new Run(data).Do(ToGame);
        // The event is set directly and no choice is made, so it is still open when the game is
        // saved.
        Faction.LocalFaction.CurrentEvent = World.me.eventManager.GetEvent("Refugees");
        run.Do("click OptionsButton", "text SaveName asked", "click Save", "click BackToMenu").Do(ToLoadPage).Do("click asked", "call MapHandler.Forward", "wait 2");
        Assert.Equal("Refugees", Faction.LocalFaction.CurrentEvent?.name);
        // After the load the event window is showing, with the event's name in it.
        Assert.Contains("EventView active (0, 0)\n  EventName active (0, 0) \"Refugees\"", run.Show("EventView"));
    }
}
