/*
 * Drives the book menu through a Run that takes typed lines (call, click, text, show) and keeps a
 * log, then checks what Show prints for named objects and the static state behind it: the
 * Prototypes tables, World flags, PlayerPrefs and Player.QuitRequested. Tests that need stored
 * settings or saved maps first make a data folder with Run.NewDataFolder and hand it to every Run
 * they start, so a later Run sees what an earlier one wrote.
 */
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

/// The book menu as the start brings it up, used by typed lines.
public class MenuTests
{
    [Fact]
    public void TheMenuComesUpWithItsDataLoaded()
    {
        var run = new Run();
        // Show prints a label's text in quotes, so the quotes pin the whole version text rather
        // than a fragment of it.
        Assert.Contains("\"v1.0\"", run.Show("GameVersion"));
        Assert.Contains("Restart", TextTable.getValue("RestartNotification"));
        Assert.NotNull(SpriteStore.getIcon("Default"));
        Assert.NotNull(SpriteStore.getPortrait("Unknown"));
        // Casting each table to the non-generic ICollection lets tables of different element types
        // share one non-empty check.
        foreach (System.Collections.ICollection table in new System.Collections.ICollection[] { Prototypes.buffs, Prototypes.unitPrototypes,
            Prototypes.buildingPrototypes, Prototypes.tileworkPrototypes, Prototypes.spells, Prototypes.characters, Prototypes.pathmaps })
            Assert.NotEmpty(table);
        Assert.True(Prototypes.buildingPrototypes.ContainsKey("STARTING_LOCATION"));
        // The NetworkManager prefab is instantiated once and outlives a return to the menu.
        Assert.Same(NetworkManagerLOA.Room, Object.FindObjectOfType<NetworkManager>());
        Player.LoadSceneNow(0);
        // Single fails on zero as well as on two, so the manager must both survive the reload and
        // not be instantiated again.
        Assert.Single(Object.FindObjectsOfType<NetworkManagerLOA>());
        // The whole log is scanned, so any line holding "Error" from the start or the reload fails
        // the test.
        Assert.DoesNotContain("Error", run.Log.ToString());
    }

    [Fact]
    public void SettingsAreKeptForTheNextStart()
    {
        string data = Run.NewDataFolder();
        var run = new Run(data).Do("call MenuController.TurnPage 3", "call MenuController.ChangeLanguage", "text SfxVolume 0.25",
            "text MusicVolume 0.75", "click Fullscreen", "call MenuController.ResetTutorial");
        Assert.Contains("active", run.Show("NotificationWindow"));
        run.Do("click NotificationButton");
        Assert.Contains("NotificationWindow inactive", run.Show("NotificationWindow"));
        Assert.False(Screen.fullScreen);
        Assert.Equal(0.25f, PlayerPrefs.GetFloat("SfxVolume"));
        // The default passed is 1, so reading 0 shows the reset really stored the key rather than
        // the key being absent.
        Assert.Equal(0, PlayerPrefs.GetInt("Tutorial", 1));

        // A new Run on the same folder starts from what the first one stored, so these reads check
        // persistence rather than in-memory values.
        run = new Run(data);
        Assert.Equal("English", PlayerPrefs.GetString("Language"));
        Assert.Contains("value 0.75", run.Show("MusicVolume"));
        Assert.Contains("Fullscreen active (0, 0) off", run.Show("Fullscreen"));
        run.Do("call MenuController.Exit", "show GameVersion");
        Assert.True(Player.QuitRequested);
        // This Run's log must hold no version text, so the show issued after Exit prints nothing.
        Assert.DoesNotContain("v1.0", run.Log.ToString());
    }

    [Fact]
    public void TheMapListHoldsBuiltInAndSavedMapsAndShowsTheChosenOne()
    {
        string data = Run.NewDataFolder();
        // A Run on the folder is started before the save, and the listing Run comes after it, so
        // the map list is built with the file already present.
        new Run(data);
        // A map saved under the user's Maps folder, as the game saves one.
        UnifiedData map = Run.MeadowAs("Hills");
        FileManager.SaveFile(map);

        var run = new Run(data).Do("call MenuController.TurnPage 0", "call MenuController.TurnPage 2");
        string list = run.Show("MapContainer");
        Assert.Contains("\"Meadow (2)\"", list);
        // Hills is Meadow's data under another name, so both entries carry the same bracketed
        // figure.
        Assert.Contains("\"Hills (2)\"", list);

        run.Do("click Meadow");
        string page = run.Show("LobbyRight");
        Assert.Contains("MapTitle active (0, 0) \"Meadow\"", page);
        Assert.Contains("\"Small\"", page);
        // Meadow offers two start positions; the third slot is hidden.
        Assert.Contains("Position1 active", page);
        Assert.Contains("Position2 active", page);
        Assert.Contains("Position3 inactive", page);
        Assert.Contains("Forward active", run.Show("Forward"));
        Assert.True(Object.FindObjectOfType<UnityEngine.UI.RawImage>().enabled);

        run.Do("click Back");
        // Going back resets the title to the placeholder "---".
        Assert.Contains("MapTitle active (0, 0) \"---\"", run.Show("LobbyRight"));
        // The list is the map page's own: it goes with the page.
        Assert.Contains("Singleplayer active", run.Show("Singleplayer"));
        // A null from FirstOrDefault means no map entry button is left in the scene.
        Assert.Null(Object.FindObjectsOfType<UnityEngine.UI.Button>().FirstOrDefault(b => b.name == "MapEntry(Clone)"));
    }

    [Fact]
    public void PagesTurnForwardAndBackSettingTheWorldFlags()
    {
        var run = new Run().Do("call MenuController.TurnPage 1");
        Assert.True(World.isMultiplayer);
        Assert.Contains("Multiplayer active", run.Show("Multiplayer"));
        // The multiplayer page's load page goes back to the multiplayer page.
        run.Do("call MenuController.TurnPage 2", "click Back");
        Assert.Contains("Multiplayer active", run.Show("Multiplayer"));
        // From the main page, page 2 sets edit mode and clears the multiplayer flag.
        run.Do("click Back", "call MenuController.TurnPage 2");
        Assert.True(World.isEditMode);
        Assert.False(World.isMultiplayer);
        run.Do("call MenuController.TurnPage 0");
        Assert.Contains("MapEdit active", run.Show("MapEdit"));
        Assert.Contains("Forward active", run.Show("Forward"));
        run.Do("click Back");
        Assert.Contains("Editor active", run.Show("Editor"));
        // Back to the main page, then page 0 and page 3, clears edit mode again and opens the load
        // page.
        run.Do("click Back", "call MenuController.TurnPage 0", "call MenuController.TurnPage 3");
        Assert.False(World.isEditMode);
        Assert.Contains("LoadGame active", run.Show("LoadGame"));
        // Two Backs close the book.
        run.Do("click Back", "click Back");
        Assert.Contains("ClosedBook active", run.Show("ClosedBook"));
        Assert.Contains("OpenBook inactive", run.Show("OpenBook"));
    }
}
