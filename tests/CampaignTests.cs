using System.IO;
using UnityEngine;
using Xunit;

/// The tutorial campaign (Assets/Resources/Campaigns/Tutorial.bytes) played from the menu, and the campaign editor page.
public class CampaignTests
{
    // Statics the game keeps between scenes start as in a new process.
    public CampaignTests()
    {
        Campaign.currChapterIndex = -1;
        Faction.localFactionId = 0;
    }

    /// The player starts the tutorial from the single-player page and begins the chapter the narrator tells.
    static Run Tutorial(string data = null) =>
        new Run(data).Do("call MenuController.TurnPage 0", "call CampaignEditor.StartTutorial", "click Begin", "wait 2");

    /// Chapter 1's task: a trail on the field west of the keep (tile 11,17), which the carriers build.
    static readonly string[] LayTrail = { "call UIController.PlaceTilework Trail", "mouse 17.72 -2.5", "press left", "wait 360" };

    // ---- starting the tutorial ----

    [Fact]
    public void StartingTheTutorialNarratesTheFirstChapterThenPlaysIt()
    {
        var run = new Run().Do("call MenuController.TurnPage 0", "call CampaignEditor.StartTutorial", "wait 90");
        string narrator = run.Show("CampaignNarrator");
        Assert.Contains("CampaignNarrator active", narrator);
        Assert.Contains("ChapterName active (0, 0) \"First Steps\"", narrator);
        // The text appears a letter at a time; the rest waits, transparent.
        Assert.Contains("Narration active (0, 0) \"Your people", narrator);
        Assert.Contains("<color=#00000000>", narrator);
        Assert.Contains("OpenBook inactive", run.Show("OpenBook"));

        run.Do("click Begin", "wait 2");
        Assert.Contains("Objective(Clone) active (0, 0) \"Lay a trail on the field west of your keep (0/1).\"", run.Show("Objectives"));
        Assert.Single(Faction.UsedFactions);
        Assert.Equal("Tutorial", Campaign.currCampaign.GetFileName());
        Assert.DoesNotContain("Error", run.Log.ToString());
    }

    // ---- winning a chapter ----

    [Fact]
    public void WinningAChapterContinuesWithTheNextAndKeepsIt()
    {
        var run = Tutorial().Do(LayTrail);
        Assert.Contains("\"(Finished)\nLay a trail on the field west of your keep (1/1).\"", run.Show("Objectives"));
        string end = run.Show("EndScreen");
        Assert.Contains("EndScreen active", end);
        Assert.Contains("Result active (0, 0) \"Victory\"", end);
        Assert.Contains("Message active (0, 0) \"The first trail is laid.\"", end);

        run.Do("click Continue", "wait 3");
        Assert.Contains("\"Destroy the rival keep.\"", run.Show("Objectives"));
        Assert.Equal(2, Faction.UsedFactions.Count);
        Assert.Equal(1, Campaign.currChapterIndex);
        Assert.Equal(1, PlayerPrefs.GetInt("Tutorial"));
        // Still the campaign: its restart button stays.
        Assert.Contains("RestartMission active", run.Show("RestartMission"));
    }

    [Fact]
    public void TheChapterReachedIsKeptForTheNextStartUntilTheTutorialIsReset()
    {
        string data = Run.NewDataFolder();
        new Run(data);
        PlayerPrefs.SetInt("Tutorial", 1);

        var run = new Run(data).Do("call MenuController.TurnPage 0", "call CampaignEditor.StartTutorial");
        Assert.Contains("ChapterName active (0, 0) \"The Rival\"", run.Show("CampaignNarrator"));

        run = new Run(data).Do("call MenuController.TurnPage 3", "call MenuController.ResetTutorial", "click Back",
            "call MenuController.TurnPage 0", "call CampaignEditor.StartTutorial");
        Assert.Contains("ChapterName active (0, 0) \"First Steps\"", run.Show("CampaignNarrator"));
        Assert.Equal(0, PlayerPrefs.GetInt("Tutorial", 1));
    }

    [Fact]
    public void ALostChapterIsPlayedAgainAndTheLastOneWonReturnsToTheMenu()
    {
        string data = Run.NewDataFolder();
        new Run(data);
        PlayerPrefs.SetInt("Tutorial", 1);
        var run = Tutorial(data);
        // The player's keep falls: the defeat action of chapter 2's trigger.
        World.me.FindTrigger("Own keep").actions[0].Invoke();
        string end = run.Show("EndScreen");
        Assert.Contains("Result active (0, 0) \"Defeat\"", end);
        Assert.Contains("Message active (0, 0) \"Your keep has fallen.\"", end);

        run.Do("click OptionsButton", "click RestartMission", "wait 3");
        Assert.Contains("EndScreen inactive", run.Show("EndScreen"));
        Assert.Contains("\"Destroy the rival keep.\"", run.Show("Objectives"));

        // The rival keep falls: the objective's victory action. There is no chapter after this one.
        World.me.FindTrigger("Rival keep").actions[0].Invoke();
        Assert.Contains("Result active (0, 0) \"Victory\"", run.Show("EndScreen"));
        run.Do("click Continue", "wait 2");
        Assert.Contains("ClosedBook active", run.Show("ClosedBook"));
        Assert.Contains("CampaignNarrator inactive", run.Show("CampaignNarrator"));
        Assert.Equal(1, PlayerPrefs.GetInt("Tutorial"));
    }

    [Fact]
    public void LeavingTheNarrationCancelsTheCampaign()
    {
        var run = new Run().Do("call MenuController.TurnPage 0", "call CampaignEditor.StartTutorial", "click Leave");
        Assert.Null(Campaign.currCampaign);
        Assert.Equal(-1, Campaign.currChapterIndex);
        Assert.Contains("ClosedBook active", run.Show("ClosedBook"));
        Assert.Contains("CampaignNarrator inactive", run.Show("CampaignNarrator"));
    }

    // ---- the campaign editor page ----

    /// The editor page of the book, then its campaign page.
    static Run CampaignPage(string data = null) => new Run(data).Do("call MenuController.TurnPage 2", "call MenuController.TurnPage 1");

    [Fact]
    public void ACampaignIsCreatedEditedGivenVariablesAndSaved()
    {
        string data = Run.NewDataFolder();
        var run = CampaignPage(data).Do("call CampaignEditor.CreateCampaign");
        Assert.Contains("CampaignName active (0, 0) input \"New Campaign\"", run.Show("CmpEditRight"));

        run.Do("text CampaignName My Tale", "text CampaignDescription A short tale.", "call CampaignEditor.EditCampaign",
            "call CampaignEditor.CreateVariable", "text VariableName Gold", "text VariableValue 5", "call CampaignEditor.EditVariable",
            "call CampaignEditor.CreateVariable", "call CampaignEditor.DeleteVariable", "call CampaignEditor.SaveCampaign");
        Assert.Contains("Text0 active (0, 0) \"Gold\"", run.Show("VariableContainer"));

        Campaign saved = FileManager.LoadFile<Campaign>(Path.Combine(data, "Campaigns", "My Tale.bytes"));
        Assert.Equal("My Tale", saved.GetFileName());
        Assert.Equal("A short tale.", saved.description.getValue(0));
        Assert.Equal(5, Assert.Single(saved.variables).value);

        run.Do("call CampaignEditor.Back");
        Assert.Null(Campaign.currCampaign);
        Assert.Contains("OpenCampaign active", run.Show("OpenCampaign"));
        Assert.DoesNotContain("VariableEntry", run.Show("VariableContainer"));
    }

    [Fact]
    public void ACampaignWithTwoMapsSavedAsChaptersIsListedAndOpensAfterARestart()
    {
        string data = Run.NewDataFolder();
        string[] ToTheEditor = { "click Forward", "wait 2", "call UIController.ToggleGameObject Options" };
        var run = CampaignPage(data).Do("call CampaignEditor.CreateCampaign");
        Assert.Contains("Text0 active (0, 0) \"New Campaign\"", run.Show("CampaignContainer"));

        // Forward opens a new map; with no chapters yet, Back to Menu returns to the campaign's page.
        run.Do("text CampaignName My Tale", "call CampaignEditor.EditCampaign", "call CampaignEditor.CreateVariable", "text VariableName Gold",
            "text VariableValue 5", "call CampaignEditor.EditVariable").Do(ToTheEditor).Do("click BackToMenu", "wait 2");
        Assert.Contains("CmpEditRight active", run.Show("CmpEditRight"));

        // Each map saved in the editor becomes a chapter, and the campaign file is written again.
        foreach (string map in new[] { "Hills", "Vale" })
            run.Do(ToTheEditor).Do("text SaveName " + map, "click Save", "click BackToMenu", "wait 2");
        Assert.Contains("CmpEditRight active", run.Show("CmpEditRight"));

        run = CampaignPage(data).Do("click My Tale");
        Assert.Equal(new[] { "Hills", "Vale" }, Campaign.currCampaign.chapters.ConvertAll(c => c.metaData.fileName));
        Assert.Equal(5, Assert.Single(Campaign.currCampaign.variables).value);
        Assert.Equal(2, run.Show("ChapterContainer").Split("ChapterEntry(Clone) active").Length - 1);
    }

    [Fact]
    public void EditsThatWouldClashOrMeanNothingAreRefused()
    {
        var run = CampaignPage().Do("call CampaignEditor.CreateCampaign",
            // A built-in campaign's name is refused (the description still changes); a blank name is ignored.
            "text CampaignName Tutorial", "text CampaignDescription Mine.", "call CampaignEditor.EditCampaign",
            "text CampaignName  ", "call CampaignEditor.EditCampaign");
        Assert.Equal("New Campaign", Campaign.currCampaign.GetFileName());
        Assert.Equal("Mine.", Campaign.currCampaign.description.getValue(0));

        // A variable keeps its name when the new one is taken, and its value when the text is no number.
        run.Do("call CampaignEditor.CreateVariable", "call CampaignEditor.CreateVariable");
        run.Do("text VariableName " + Campaign.currCampaign.variables[0].name, "text VariableValue many", "call CampaignEditor.EditVariable");
        string name = TextTable.getValue("Variable");
        Assert.Equal(new[] { name + " 1", name + " 2" }, Campaign.currCampaign.variables.ConvertAll(v => v.name));
        Assert.Equal(0, Campaign.currCampaign.variables[1].value);
    }

    [Fact]
    public void BackFromTheMapEditorTheCampaignsChaptersAreListedCopiedAndDeleted()
    {
        // The state the map editor leaves on its way back to the menu: edit mode, with the campaign open.
        var run = new Run();
        Campaign.currCampaign = FileManager.LoadFile<Campaign>(Resources.Load<TextAsset>("Campaigns/Tutorial"));
        World.isEditMode = true;
        Player.LoadSceneNow(0);
        run.Do("wait 1");
        string chapters = run.Show("ChapterContainer");
        Assert.Contains("\"First Steps\"", chapters);
        Assert.Contains("\"The Rival\"", chapters);
        Assert.Contains("CmpEditRight active", run.Show("CmpEditRight"));

        run.Do("click First Steps");
        Assert.Same(Campaign.currCampaign.chapters[0], World.data);
        run.Do("call CampaignEditor.CopyChapter");
        Assert.Equal(3, Campaign.currCampaign.chapters.Count);
        Assert.Null(World.data);
        Assert.Equal(3, run.Show("ChapterContainer").Split("ChapterEntry(Clone) active").Length - 1);

        run.Do("click The Rival", "call CampaignEditor.DeleteChapter", "wait 1");
        Assert.Equal(new[] { "First Steps", "First Steps" }, Campaign.currCampaign.chapters.ConvertAll(c => c.metaData.displayName.getValue(0)));
        Assert.DoesNotContain("The Rival", run.Show("ChapterContainer"));

        // A chapter deleted before others: none is selected, and the next button selects the chapter now at its place.
        run.Do("click First Steps", "call CampaignEditor.CopyChapter", "click First Steps", "call CampaignEditor.DeleteChapter", "wait 1");
        Assert.Null(World.data);
        run.Do("click First Steps #2");
        Assert.Same(Campaign.currCampaign.chapters[1], World.data);
    }
}
