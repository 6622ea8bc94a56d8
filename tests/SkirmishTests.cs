using System.Linq;
using Xunit;

/// A single-player skirmish from the menu: the lobby, the Game scene on the chosen map, and the game running.
public class SkirmishTests
{
    static readonly string[] ToLobby = { "call MenuController.TurnPage 0", "call MenuController.TurnPage 2", "click Meadow", "call MapHandler.Forward" };

    [Fact]
    public void TheLobbySetsUpTheSlotsAndStartsTheGame()
    {
        // The neutral start, ticked in an earlier visit to the lobby, stays on when the lobby opens again.
        var run = new Run().Do(ToLobby).Do("click StartAsNeutral", "click Back", "click Meadow", "call MapHandler.Forward");
        string rows = run.Show("LobbyFactions");
        Assert.Contains("\"Me\"", rows);
        Assert.Contains("\"Normal AI\"", rows);

        // The player's own slot type is not the player's to change, and only an AI can be kicked.
        run.Do("click SlotState", "call LobbyController.OnKick 0");
        Assert.Equal(rows, run.Show("LobbyFactions"));

        run.Do("click Character", "call LobbyController.OnPropertyChanged SlotState 1 1", "call LobbyController.OnPropertyChanged Team 1 1",
            "click Swap", "click Hard");
        rows = run.Show("LobbyFactions");
        Assert.Contains("\"Hard AI\"", rows);
        Assert.Contains("\"Roran\"", rows);
        run.Do("click Kick");
        Assert.Contains("\"<Empty>\"", run.Show("LobbyFactions"));
        Assert.Contains("Hard active (0, 0) on", run.Show("Difficulty"));
        run.Do("click SlotState", "click Forward");
        Assert.True(World.data.metaData.startAsNeutral);
        Assert.Equal(Difficulty.Hard, World.data.metaData.difficulty);

        run.Do("wait 2");
        Assert.Equal("Game", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.Equal(1, Faction.localFactionId);
        Assert.Equal(FactionType.AI_Easy, Faction.AllFactions[0].type); // kicked, then set again
    }

    [Fact]
    public void ASlotsMagicStepsThroughEverySchoolAndWrapsAtBothEnds()
    {
        var run = new Run().Do(ToLobby);
        Assert.Contains("sprite Arcane", run.Show("Magic"));
        // Left clicks step forward, from Death to Random and on to Arcane; the right button steps back.
        foreach (string school in new[] { "Eldritch", "Life", "Death", "Random", "Arcane" })
            Assert.Contains("sprite " + school + "\n", run.Do("click Magic").Show("Magic"));
        foreach (string school in new[] { "Random", "Death" })
            Assert.Contains("sprite " + school + "\n", run.Do("click Magic right").Show("Magic"));
    }

    [Fact]
    public void TheAiMeetsARaidOnItsKeepBeforeItHoldsADefensePosition()
    {
        // At speed 3 the horseman reaches the rival keep within the AI's first 25 s, while its groups have no position yet.
        var run = new Run().Do(ToLobby).Do("click Forward", "text GameSpeed 3", "wait 2", "mouse 17.722 -0.833", "press left", "mouse 58.67 -1.25", "press right", "wait 1400");
        Assert.DoesNotContain("Exception", run.Log.ToString());
    }

    [Fact]
    public void TheGameSceneComesUpForTheMapAndRunsFiveMinutesWithTheAi()
    {
        var run = new Run().Do(ToLobby).Do("click Forward", "wait 2");
        World world = World.me;
        Assert.Equal(64, world.width);
        // Each start location became its faction's main building, with carriers, garrison and escorts.
        foreach (Faction f in Faction.UsedFactions)
        {
            Assert.Equal(1, f.myBuildings.Count(b => b.Type == "HUMAN_T3_Main"));
            Assert.True(f.myUnits.Count(u => u.Type.StartsWith("HUMAN_Carrier")) >= 2);
            Assert.True(f.myUnits.Count(u => !u.Type.StartsWith("HUMAN_Carrier")) >= 3);
        }
        Assert.Contains("Coins active (0, 0) \"500\"", run.Show("TopPanel"));

        Faction ai = Faction.UsedFactions.Single(f => f is AIFaction);
        int aiBuildings = ai.myBuildings.Count();
        int tick = world.gameTick;
        run.Do("wait 18000");
        // Twenty ticks a second of game time.
        Assert.InRange(world.gameTick - tick, 5990, 6010);
        Assert.True(ai.myBuildings.Count() > aiBuildings);
        Assert.DoesNotContain("Exception", run.Log.ToString());
        Assert.DoesNotContain("Error:", run.Log.ToString());
    }
}
