using System.Linq;
using Xunit;

/// The game running on its own: workers and carriers move wares, weather and events come, and the AI trains soldiers.
/// One skirmish on Meadow (the player idle, a Normal AI) at the highest game speed, 3, serves the three tests: it runs until
/// each of the three has been seen once, and no longer. The end of a game (the Military win condition) and leaving one take runs of their own.
public class GameLoopTests : IClassFixture<GameLoopTests.Skirmish>
{
    public sealed class Skirmish
    {
        // Wares: the AI's first woodcutter's hut, and the ticks at which its worker first put timber in and a carrier took it out.
        public Building Hut;
        public int HutFilled = -1, HutEmptied = -1;
        // Weather and events: the top panel's weather icon at the start and when the weather first changed; the first disease.
        public string WeatherBefore, WeatherAfter, DiseaseNotice;
        public Weather NewWeather;
        public int WeatherChanged = -1, DiseaseCame = -1;
        // The AI: its barracks, once finished, and the first soldier it did not have then.
        public Building Barracks;
        public Unit Trained;

        public Skirmish()
        {
            // A weather roll is clear nine times in ten. The game's draws start from seed 3, which brings rain within the run.
            var run = new Run();
            UnityEngine.Random.InitState(3);
            run.Do("call MenuController.TurnPage 0", "call MenuController.TurnPage 2", "click Meadow", "call MapHandler.Forward",
                "click Forward", "wait 2", "text GameSpeed 3");
            World world = World.me;
            Faction me = Faction.LocalFaction, ai = Faction.UsedFactions.Single(f => f is AIFaction);
            WeatherBefore = run.Show("Weather");
            int start = world.gameTick;
            Unit[] soldiers = null;
            while (world.gameTick - start < 40000 && (HutEmptied < 0 || WeatherChanged < 0 || DiseaseCame < 0 || Trained == null))
            {
                run.Do(HutEmptied < 0 ? "wait 20" : "wait 100");
                int tick = world.gameTick - start;
                Hut ??= ai.myBuildings.Where(b => b.Type == "HUMAN_Timber_Creator" && b.complete).FirstOrDefault();
                if (Hut != null && HutFilled < 0 && Hut.GetWareCount(Ware.Timber) > 0) HutFilled = tick;
                if (HutFilled >= 0 && HutEmptied < 0 && Hut.GetWareCount(Ware.Timber) == 0) HutEmptied = tick;
                if (WeatherChanged < 0 && world.Weather != Weather.Clear)
                {
                    (WeatherChanged, NewWeather, WeatherAfter) = (tick, world.Weather, run.Show("Weather"));
                }
                if (DiseaseCame < 0 && me.myUnits.Count(u => u.HasModifier(ModifierType.Disease)) > 0) (DiseaseCame, DiseaseNotice) = (tick, run.Show("EventView"));
                if (Barracks == null && (Barracks = ai.myBuildings.Where(b => b.Type == "HUMAN_Soldier_Unit_Trainer" && b.complete).FirstOrDefault()) != null)
                    soldiers = ai.myUnits.Where(u => u.HasComponent<Soldier>());
                if (Barracks != null) Trained ??= ai.myUnits.Where(u => u.HasComponent<Soldier>() && !soldiers.Contains(u)).FirstOrDefault();
            }
        }
    }

    static readonly string[] ToGame = { "call MenuController.TurnPage 0", "call MenuController.TurnPage 2", "click Meadow", "call MapHandler.Forward", "click Forward", "wait 2" };

    readonly Skirmish game;
    public GameLoopTests(Skirmish game) => this.game = game;

    [Fact]
    public void WorkersMakeWaresAndCarriersTakeThemAway()
    {
        // The AI's woodcutter cuts a tree into its hut, and a carrier takes the timber out again.
        Assert.NotNull(game.Hut);
        Assert.True(game.HutFilled > 0);
        Assert.True(game.HutEmptied > game.HutFilled);
    }

    [Fact]
    public void WeatherChangesAndDiseaseComes()
    {
        // The first weather roll comes after eight minutes of game time (9600 ticks); the top panel shows the new weather.
        Assert.Contains("sprite WeatherForecastBorder_0", game.WeatherBefore);
        Assert.True(game.WeatherChanged >= 9600);
        Assert.Contains($"sprite WeatherForecastBorder_{(int)game.NewWeather}", game.WeatherAfter);
        // The first event: on the map's Normal difficulty disease comes after six minutes (7200 ticks) and makes some of the
        // player's people sick, and the player is told of it.
        Assert.True(game.DiseaseCame >= 7200);
        Assert.Contains("EventView active (0, 0)\n  EventName active (0, 0) \"Disease\"", game.DiseaseNotice);
    }

    [Fact]
    public void TheAiBuildsABarracksAndTrainsASoldier()
    {
        // The barracks comes some 45 buildings into the AI mayor's order; the general then trains what the wares allow.
        Assert.NotNull(game.Barracks);
        Assert.NotNull(game.Trained);
        Assert.StartsWith("HUMAN_T1_", game.Trained.Type);
        Assert.Equal(game.Barracks.Faction, game.Trained.Faction);
    }

    [Fact]
    public void LosingTheLastKeepDefeatsAFactionAndTheLastOneStandingWins()
    {
        // Meadow has the Military win condition: the player who pulls down their own keep is defeated.
        var run = new Run().Do(ToGame).Do("click Demolish", "mouse 19.555 -1.25", "hold Mouse0", "release Mouse0", "click Yes");
        Assert.True(Faction.LocalFaction.IsDefeated());
        Assert.Contains("Result active (0, 0) \"Defeat\"", run.Show("EndScreen"));
        // The AI's keep lost leaves the player the last one standing.
        run = new Run().Do(ToGame);
        Faction.AllFactions[1].myBuildings.Capitol.Destroy();
        run.Do("wait 1");
        Assert.True(Faction.AllFactions[1].IsDefeated());
        Assert.Contains("Result active (0, 0) \"Victory\"", run.Show("EndScreen"));
    }

    [Fact]
    public void BackToMenuLeavesTheCampaign()
    {
        // A skirmish after the tutorial is no campaign mission: it has no restart button.
        var run = new Run().Do("call MenuController.TurnPage 0", "call CampaignEditor.StartTutorial", "wait 90", "click Begin", "wait 2",
            "click OptionsButton", "click BackToMenu", "wait 3").Do(ToGame);
        Assert.Contains("RestartMission: not there", run.Show("RestartMission"));
    }
}
