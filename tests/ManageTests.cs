using System.Globalization;
using System.Linq;
using UnityEngine;
using Valritec.Triggers;
using Xunit;
using Action = Valritec.Triggers.Action;
using String = Valritec.Triggers.String;

/// The player manages a running skirmish through the Game scene's own controls (UIController, DiplomacyProfile,
/// MarketplaceBtnHandler, WareButtonHandler, ChatBehavior) and the Hand's mouse and keys: buildings, the
/// administration, research, the market, diplomacy and events, the game's pace and the chat.
public class ManageTests
{
    public ManageTests()
    {
        // Statics the game keeps between scenes start as in a new process.
        Campaign.currChapterIndex = -1;
        Faction.localFactionId = 0;
    }

    static readonly string[] ToLobby = { "call MenuController.TurnPage 0", "call MenuController.TurnPage 2", "click Meadow", "call MapHandler.Forward" };
    static readonly string[] Skirmish = ToLobby.Concat(new[] { "click Forward", "wait 2" }).ToArray();

    /// The player's keep (HUMAN_T3_Main) on Meadow, under the pointer and clicked.
    static readonly string[] SelectKeep = { "mouse 19.56 -0.42", "press left" };

    /// Opens the chat with Return, types the line and sends it with Return.
    static string[] Say(string line) => new[] { "key Return", "text ChatInput " + line, "key Return", "wait 1" };

    /// What `show` prints for that name, each line without its indent.
    static string Seen(Run run, string name) => string.Join("\n", run.Show(name).Split('\n').Select(l => l.Trim()));

    static Faction Me => Faction.LocalFaction;
    static Building Keep => Me.myBuildings.Capitol;
    static string At(Tile t) => string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}", t.PosX, t.PosY);

    // ---- a building ----

    [Fact]
    public void TheKeepIsManagedFromItsPanel()
    {
        var run = new Run().Do(Skirmish).Do(SelectKeep);
        Assert.Contains("WidgetType active (0, 0) \"Town hall 3\"", Seen(run, "WidgetView"));
        Assert.Contains("StorageSpace active (0, 0) \"220/1000\"", Seen(run, "Storage"));

        // Closing the keep, and one ware (the first button, Timber) no longer taken in.
        run.Do("click DisableHouse", "click WareButton(Clone)");
        Assert.True(Keep.disabled);
        Assert.Contains("\"Open house\"", Seen(run, "DisableHouseText"));
        Assert.True(Keep.IsWareDisabled(Ware.Timber));
        Assert.False(Keep.IsWareDisabled(Ware.Stones));
        // "All wares": one is still taken in, so every ware is closed.
        run.Do("click ToggleAllWares");
        Assert.True(Keep.IsWareDisabled(Ware.Stones));

        // One of the four garrisoned infantry is let out.
        Assert.Contains("Melee3 active (0, 0)\n", Seen(run, "TowerSubview"));
        run.Do("click Melee0", "wait 2");
        Assert.Contains("Melee3 active (0, 0) not interactable", Seen(run, "TowerSubview"));

        // The caravan: its panel, the ware picked with the ware button, ten loaded from the keep.
        Unit caravan = Keep.Inhabitant(0);
        run.Do("click Caravan", "click WareButton(Clone)", "click CaravanWare3");
        Assert.Contains("CaravanAmounts active (0, 0) \"In the building: 90\nOn the caravan: 10\"", Seen(run, "CaravanAmounts"));
        // Sent off with no destination it stays; with the rival keep as rally point (right click) it leaves and a new one waits.
        run.Do("click ReleaseCaravan");
        Assert.Same(caravan, Keep.Inhabitant(0));
        run.Do("mouse 58.67 -0.42", "press right", "click ReleaseCaravan", "wait 2");
        Assert.Equal(Faction.AllFactions[1].myBuildings.Capitol, Keep.RallyPoint.building);
        Assert.NotSame(caravan, Keep.Inhabitant(0));
        Assert.Equal(10, caravan.GetComponent<Transporter>().GetWareCount(Ware.Timber));
        Assert.Equal(2, Me.myUnits.Count(u => u.Type == "HUMAN_Caravan"));
        Assert.DoesNotContain("Exception", run.Log.ToString());
    }

    [Fact]
    public void ACaravanSentToAStorehouseDeliversItsWaresThere()
    {
        var run = new Run().Do(Skirmish);
        Building storehouse = World.me.CreateBuilding(Me, "HUMAN_Storehouse", World.me.GetTile(19, 14), false, true);
        Unit caravan = Keep.Inhabitant(0);
        run.Do(SelectKeep).Do("click Caravan", "click WareButton(Clone)", "click CaravanWare3", At(storehouse.tile), "press right", "click ReleaseCaravan", "wait 1200");
        Assert.Equal(10, storehouse.GetWareCount(Ware.Timber));
        Assert.Equal(State.Dead, caravan.State);
    }

    [Fact]
    public void AShopsStockIsSetWithinItsRoom()
    {
        new Run().Do(Skirmish);
        Building shop = World.me.CreateBuilding(Me, "HUMAN_Food_Shop", World.me.GetTile(19, 14), false, true);
        shop.AddWare(Ware.Loaves, 5);
        shop.SetWareCount(Ware.Loaves, 18);
        Assert.Equal(18, shop.GetWareCount(Ware.Loaves));
        shop.SetWareCount(Ware.Loaves, 30);
        Assert.Equal(20, shop.GetWareCount(Ware.Loaves));
    }

    [Fact]
    public void WorkerSlotsOpenAndCloseAWorkplaceAndClosingItSendsTheWorkersAway()
    {
        // A farm beside the keep, joined to it by a trail; the carriers bring its timber and stones.
        var run = new Run().Do(Skirmish).Do("call UIController.PlaceBuilding HUMAN_Crop_Farm", "mouse 20.78 2.08", "wait 1", "press left", "press right",
            "call UIController.PlaceTilework Trail", "mouse 20.17 1.67", "wait 1", "hold Mouse0", "wait 1", "mouse 18.94 -1.67", "wait 2", "release Mouse0", "wait 1", "press right", "wait 5400");
        Building farm = Me.myBuildings.FirstOrDefault(b => b.Type == "HUMAN_Crop_Farm");
        Assert.True(farm.complete);
        run.Do(At(farm.center), "press left");
        // Two places, one open: one farmer works there.
        string slots = Seen(run, "InhabitantSlots");
        Assert.Contains("InhabitantSlot0 active (0, 0) sprite InhabitantSlot_0", slots);
        Assert.Contains("InhabitantSlot1 active (0, 0) sprite InhabitantSlot_1", slots);
        Assert.Contains("Inhabitant1 active (0, 0) sprite Farmer not interactable", Seen(run, "Inhabitants"));
        Assert.Equal(1, farm.HowManyInhabitants());
        // The worker's portrait shows the worker.
        run.Do("click Inhabitant0");
        Assert.Contains("WidgetPortrait active (0, 0) sprite Farmer", Seen(run, "WidgetView"));
        run.Do(At(farm.center), "press left");

        // The second place opened: a second farmer comes.
        run.Do("click InhabitantSlot1", "wait 100");
        Assert.Equal(2, farm.maxWorkerSlots);
        Assert.Equal(2, farm.HowManyInhabitants());
        Assert.Contains("Inhabitant1 active (0, 0) sprite Farmer\n", Seen(run, "Inhabitants"));
        // Back to one place (the first slot clicked): the farmer in the second leaves at once.
        run.Do("click InhabitantSlot0");
        Assert.Equal(1, farm.maxWorkerSlots);
        Assert.Equal(1, farm.HowManyInhabitants());
        Assert.Contains("InhabitantSlot0 active (0, 0) sprite InhabitantSlot_0\nInhabitantSlot1 active (0, 0) sprite InhabitantSlot_1", Seen(run, "InhabitantSlots"));
        // A closed workplace keeps no workers.
        run.Do("click DisableHouse");
        Assert.True(farm.disabled);
        Assert.Equal(0, farm.HowManyInhabitants());
        Assert.Contains("\"Open house\"", Seen(run, "DisableHouseText"));
    }

    // ---- taxes, rations, ware distribution ----

    [Fact]
    public void TaxesRationsAndTheWareDistributionAreSetInTheAdministration()
    {
        var run = new Run().Do(Skirmish).Do("click AdministrationTab");
        string view = Seen(run, "AdministrationView");
        Assert.Contains("TaxText active (0, 0) \"Taxes: Low (+2)\"", view);
        Assert.Contains("RationText active (0, 0) \"Rations: Normal\"", view);

        run.Do("text Taxes 4", "text Rations -1");
        Assert.Equal((4, -1), (Me.taxRate, Me.rations));
        view = Seen(run, "AdministrationView");
        Assert.Contains("TaxText active (0, 0) \"Taxes: High (-6)\"", view);
        Assert.Contains("TaxesImage active (0, 0) sprite Satisfaction_2", view);
        Assert.Contains("RationText active (0, 0) \"Rations: Small\"", view);
        run.Do("text Rations 1");
        Assert.Equal(1, Me.rations);
        Assert.Contains("\"Rations: Large\"", Seen(run, "RationText"));

        // Timber's share: the second of its three workshops gets 2 instead of 5.
        run.Do("click DistributionCategory(Clone)", "text Distribution1 2");
        string shares = Seen(run, "Distribution");
        Assert.Contains("CurrentWare active (0, 0) sprite Timber", shares);
        Assert.Contains("Icon active (0, 0) sprite HUMAN_T1_Gear_Creator\nValue active (0, 0) \"2\"", shares);
        Assert.Equal(2, Me.wareDistribution[Ware.Timber]["HUMAN_T1_Gear_Creator"]);
        Assert.Equal(5, Me.wareDistribution[Ware.Timber]["HUMAN_Furniture_Creator"]);
    }

    [Fact]
    public void ALeaderWithATaxMinimumCannotLowerTaxesBelowIt()
    {
        // Vladan (Tax_minimum 3), the third leader after "---".
        var run = new Run().Do(ToLobby).Do("click Character", "click Character", "click Character");
        Assert.Contains("\"Vladan\"", Seen(run, "LobbyFactions"));
        run.Do("click Forward", "wait 2", "click AdministrationTab", "text Taxes 0");
        Assert.Equal(3, Me.taxRate);
        Assert.Contains("Taxes active (0, 0) value 3", Seen(run, "Taxes"));
        run.Do("text Taxes 5");
        Assert.Equal(5, Me.taxRate);
    }

    // ---- research ----

    [Fact]
    public void ResearchIsPaidInKnowledgeAndCoinsAndRefusedWhenTheyRunShort()
    {
        var run = new Run().Do(Skirmish).Do("click LibraryTab");
        Assert.Contains("Name active (0, 0) \"Storage room\"\nKnowledge active (0, 0)\nKnowledgeCost active (0, 0) \"100\"\nCoins active (0, 0)\nCoinCost active (0, 0) \"350\"", Seen(run, "Researches"));

        // Storage room: 100 knowledge and 350 coins, and every storage holds more.
        run.Do("click Storage room");
        Assert.Equal((150, 150), (Me.Knowledge, Me.Coins));
        Assert.Equal(1, Me.GetResearchLevel(Research.Storage_Room));
        Assert.Contains("Knowledge active (0, 0) \"150\"\nCoins active (0, 0) \"150\"", Seen(run, "TopPanel"));
        Assert.Contains("KnowledgeCost active (0, 0) \"200\"", Seen(run, "Researches"));
        run.Do(SelectKeep);
        Assert.True(Keep.customValue > 1000);
        Assert.Contains($"\"220/{Keep.customValue}\"", Seen(run, "StorageSpace"));

        // Philosophy costs 500 coins: refused, nothing is taken.
        run.Do("click LibraryTab", "click Philosophy");
        Assert.Equal((150, 150), (Me.Knowledge, Me.Coins));
        Assert.Equal(0, Me.GetResearchLevel(Research.Philosophy));
    }

    // ---- the market ----

    [Fact]
    public void WaresAreBoughtAndSoldAtTheMarketOnceItIsResearched()
    {
        var run = new Run().Do(Skirmish);
        Assert.Contains("TradeTab active (0, 0) not interactable", Seen(run, "ViewTabs"));
        run.Do(Say("imnotthesharpesttool 500")).Do("click LibraryTab", "click Market");
        Assert.Contains("TradeTab active (0, 0)\n", Seen(run, "ViewTabs"));
        run.Do("click TradeTab", "wait 130");
        Assert.Contains("Icon active (0, 0) sprite Timber\nPrice active (0, 0) \"14\n23\"\nFrame active (0, 0)\nStock active (0, 0) \"100\"", Seen(run, "MarketItems"));
        int coins = Me.Coins;

        // A click buys one timber (the first item); with Shift held, ten.
        run.Do("click MarketItem(Clone)");
        Assert.Equal(101, Keep.GetWareCount(Ware.Timber));
        Assert.Equal(coins - 23, Me.Coins);
        run.Do("hold LeftShift", "click MarketItem(Clone)", "release LeftShift");
        Assert.Equal(111, Keep.GetWareCount(Ware.Timber));
        // The right button sells: ten timber.
        coins = Me.Coins;
        run.Do("hold LeftShift", "click MarketItem(Clone) right", "release LeftShift", "wait 130");
        Assert.Equal(101, Keep.GetWareCount(Ware.Timber));
        Assert.True(Me.Coins > coins);
        Assert.Contains("Stock active (0, 0) \"101\"", Seen(run, "MarketItems"));

        // Selling grain that the storages don't hold does nothing.
        coins = Me.Coins;
        run.Do("hold LeftShift", "click MarketItem(Clone) #3 right", "release LeftShift");
        Assert.Equal(coins, Me.Coins);
        Assert.DoesNotContain("Exception", run.Log.ToString());
    }

    // ---- diplomacy, events, pings ----

    [Fact]
    public void DiplomaticOffersCostKnowledgeAndTheAiAcceptsThem()
    {
        var run = new Run().Do(Skirmish).Do("click DiplomacyButton", "wait 1");
        // No pact yet: peace (1) and ending an alliance (4) can be offered; Shift shows the prices.
        string profile = Seen(run, "DiplomacyProfile(Clone)");
        Assert.Contains("Title active (0, 0) \"Faction 1\"", profile);
        Assert.Contains("Interaction1 active (0, 0)\n", profile);
        Assert.Contains("Interaction2 active (0, 0) not interactable", profile);
        run.Do("hold LeftShift", "wait 1");
        Assert.Contains("Cost2 active (0, 0)\nCost active (0, 0) \"500\"", Seen(run, "DiplomacyProfile(Clone)"));
        run.Do("release LeftShift");

        // Peace for 100 knowledge, taken by the AI at once.
        run.Do("click Interaction1", "wait 1");
        Faction ai = Faction.AllFactions[1];
        Assert.Equal(150, Me.Knowledge);
        Assert.True(Me.IsAllyOf(ai) && ai.IsAllyOf(Me));
        Assert.Contains("\"Faction 1 and Faction 0 are now at peace.\"", Seen(run, "Messages"));
        // An alliance costs 500: more than the player has, so its button stays off until the knowledge is there.
        profile = Seen(run, "DiplomacyProfile(Clone)");
        Assert.Contains("Interaction2 active (0, 0) not interactable", profile);
        run.Do(Say("imnotthesharpesttool 500")).Do("wait 50");
        Assert.Contains("Interaction2 active (0, 0)\n", Seen(run, "DiplomacyProfile(Clone)"));
        run.Do("click Interaction2", "wait 1");
        Assert.True(Me.SharesVisionWith(ai));
        Assert.Equal(150, Me.Knowledge);
        Assert.Contains("\"Faction 1 and Faction 0 are now allies.\"", Seen(run, "Messages"));
        // The fog takes in the ally's vision: its units are tracked as they move.
        run.Do("wait 300");
        Assert.DoesNotContain("Error:", run.Log.ToString());
    }

    [Fact]
    public void AltClickOnTheMapPingsTheMinimap()
    {
        var run = new Run().Do(Skirmish);
        Assert.DoesNotContain("Ping", Seen(run, "Minimap"));
        run.Do("mouse 25 3", "hold LeftAlt", "press left", "release LeftAlt");
        Assert.Contains("Ping(Clone) active", Seen(run, "Minimap"));
        // Without Alt the click only selects (nothing there): no second ping.
        run.Do("mouse 30 3", "press left");
        Assert.Single(run.Show("Minimap").Split('\n'), l => l.Contains("Ping(Clone)"));
        // It pulses for four seconds, then goes.
        run.Do("wait 240");
        Assert.Contains("Ping(Clone) inactive", Seen(run, "Minimap"));
    }

    [Fact]
    public void AnEventWaitsForThePlayersChoice()
    {
        // Alone on the map (the AI slot kicked), on Peaceful (no disease or fire), at speed 3: the first faction event comes after 17.5 minutes.
        var run = new Run().Do(ToLobby).Do("call LobbyController.OnKick 1", "click Peaceful", "click Forward", "wait 2", "text GameSpeed 3", "wait 21100");
        string view = Seen(run, "EventView");
        Assert.Contains("EventView active", view);
        Assert.Contains("EventName active (0, 0) \"Refugees\"", view);
        Assert.Contains("Choice0Text active (0, 0) \"Take them in\"", view);
        Assert.Contains("Choice2 inactive", view);

        run.Do("click Take them in");
        Assert.Contains("EventView inactive", Seen(run, "EventView"));
        Assert.Null(Me.CurrentEvent);
        Assert.Equal(100, Me.GetModifierValue(ModifierType.Refugees));
    }

    // ---- pause, speed, dialogue, leaving; victory and defeat ----

    [Fact]
    public void TheGameIsPausedSpedUpLeftAndQuit()
    {
        var run = new Run().Do(Skirmish).Do("text GameSpeed 2");
        Assert.Equal(2, World.me.localSpeed);
        Assert.Contains("\"Game speed changed to 2x...\"", Seen(run, "Messages"));
        // Period and Comma step the dropdown once its one-second cooldown is over; below its first option (0.5) Comma does nothing.
        run.Do("key Period");
        Assert.Equal(2, World.me.localSpeed);
        run.Do("wait 60", "key Period");
        Assert.Equal(3, World.me.localSpeed);
        Assert.Contains("GameSpeed active (0, 0) option 3 \"3\"", Seen(run, "GameSpeed"));
        run.Do("wait 60", "key Comma", "wait 60", "key Comma", "wait 60", "key Comma", "wait 60", "key Comma");
        Assert.Equal(0.5f, World.me.localSpeed);
        Assert.Contains("GameSpeed active (0, 0) option 0 \"0.5\"", Seen(run, "GameSpeed"));

        run.Do("click Pause");
        int tick = World.me.gameTick;
        run.Do("wait 30");
        Assert.Equal(tick, World.me.gameTick);
        run.Do("click Pause", "wait 30");
        Assert.True(World.me.gameTick > tick);

        run.Do("click OptionsButton", "click BackToMenu", "wait 2");
        Assert.Equal("Menu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        run.Do(Skirmish).Do("call UIController.QuitGame", "show TopPanel");
        Assert.True(Player.QuitRequested);
        Assert.DoesNotContain("TopPanel active", run.Log.ToString());
    }

    /// A map of the player's (Meadow with a trigger that greets the player in two lines), saved as the editor saves maps.
    static void SaveStoryMap()
    {
        UnifiedData map = Run.MeadowAs("Story");
        Trigger greeting = new Trigger("Greeting");
        foreach (var (key, text) in new[] { ("Guide", "Old Marta"), ("Line 1", "Welcome to the valley."), ("Line 2", "Build well.") })
        {
            String s = new String(key);
            s.setValue(0, text);
            map.objectData.strings.Add(s);
        }
        foreach (string line in new[] { "Line 1", "Line 2" })
        {
            Action say = new Action();
            say.ChangeFunction(ActFunc.Create_dialogue);
            say.s[0] = "Guide"; say.s[1] = line; say.s[2] = "Unknown";
            greeting.actions.Add(say);
        }
        map.objectData.triggers.Add(greeting);
        FileManager.SaveFile(map);
    }

    [Fact]
    public void ADialogueHoldsTheGameUntilThePlayerReadsItThrough()
    {
        string data = Run.NewDataFolder();
        new Run(data);
        SaveStoryMap();
        var run = new Run(data).Do("call MenuController.TurnPage 0", "call MenuController.TurnPage 2", "click Story", "call MapHandler.Forward", "click Forward", "wait 2");
        Assert.Contains("DialogueText active (0, 0) \"<color=#ede1aa>Old Marta</color>\nWelcome to the valley.\"", Seen(run, "DialogueWindow"));
        Assert.True(World.me.paused);
        // Pause does nothing while a dialogue is open.
        run.Do("click Pause");
        Assert.True(World.me.paused);

        run.Do("click Continue");
        Assert.Contains("\nBuild well.\"", Seen(run, "DialogueWindow"));
        run.Do("key Space");
        Assert.Contains("DialogueWindow inactive", Seen(run, "DialogueWindow"));
        Assert.False(World.me.paused);
    }

    [Fact]
    public void DemolishingTheOwnKeepLosesTheChapterWhichIsThenPlayedAgain()
    {
        // The tutorial's second chapter (the first one won before), whose trigger "Own keep" ends it when the keep falls.
        string data = Run.NewDataFolder();
        new Run(data);
        PlayerPrefs.SetInt("Tutorial", 1);
        var run = new Run(data).Do("call MenuController.TurnPage 0", "call CampaignEditor.StartTutorial", "click Begin", "wait 2");
        Building keep = Keep;
        run.Do("click Demolish", At(keep.center), "wait 1", "press left", "wait 1");
        Assert.Contains("DemolishConfirm active (0, 0) \"Demolish the Town hall 3?\"", Seen(run, "DemolishConfirm"));
        run.Do("click Yes", "wait 2");
        string end = Seen(run, "EndScreen");
        Assert.Contains("EndScreen active", end);
        Assert.Contains("Result active (0, 0) \"Defeat\"", end);
        Assert.Contains("Message active (0, 0) \"Your keep has fallen.\"", end);

        run.Do("click OptionsButton", "click RestartMission", "wait 3");
        Assert.Contains("EndScreen inactive", Seen(run, "EndScreen"));
        Assert.NotNull(Keep);
        Assert.NotSame(keep, Keep);
    }

    // ---- chat ----

    [Fact]
    public void ChatLinesEchoAndTheCheatLinesChangeResources()
    {
        var run = new Run().Do(Skirmish).Do(Say("hello there"));
        Assert.Contains("Message(Clone) active (0, 0) \"<color=\"#E51200\">Faction 0:</color> hello there\"", Seen(run, "Messages"));
        Assert.Contains("ChatInput inactive", Seen(run, "Chat"));

        run.Do(Say("thisistoohardsorry 250")).Do(Say("IMNOTTHESHARPESTTOOL 50")).Do(Say("meamwizurd 7"));
        Assert.Equal((750, 300, 7), (Me.Coins, Me.Knowledge, Me.Mana));
        Assert.Contains("Coins active (0, 0) \"750\"", Seen(run, "TopPanel"));
        Assert.Contains("Mana active (0, 0) \"7\"", Seen(run, "TopPanel"));
        Assert.Equal(3, Seen(run, "Messages").Split("< Cheat activated >").Length - 1);
        // A cheat line without a number is taken (and announced) but changes nothing.
        run.Do(Say("thisistoohardsorry lots"));
        Assert.Equal(750, Me.Coins);
        run.Do(Say("iknowitall"));
        Assert.Equal(Constants.GetResearchMaxLevel(Research.Bureocracy), Me.GetResearchLevel(Research.Bureocracy));
        Assert.Contains("TradeTab active (0, 0)\n", Seen(run, "ViewTabs"));
        Assert.Equal(5, Seen(run, "Messages").Split("< Cheat activated >").Length - 1);
    }

    [Fact]
    public void AnOfferFromAnotherFactionIsAnsweredAndAWarDeclarationDelayed()
    {
        // What another player's order does on arrival: the AI itself never makes an offer.
        var run = new Run().Do(Skirmish).Do("click Character", "wait 1");
        Faction me = Faction.LocalFaction, other = Faction.AllFactions[1];
        other.Knowledge = 1000;
        new Order_InteractWith(World.me.gameTick, 1, 0, InteractionType.Ally).TryProcess();
        run.Do("wait 1");
        Assert.Contains("InteractionDialogue active", run.Show("InteractionDialogue"));
        run.Do("click Accept", "wait 1");
        Assert.True(me.IsAllyOf(other) && other.IsAllyOf(me));
        Assert.Contains("InteractionDialogue inactive", run.Show("InteractionDialogue"));

        // Breaking the alliance comes with no prompt and leaves a declaration of war to delay.
        new Order_InteractWith(World.me.gameTick, 1, 0, InteractionType.Unally).TryProcess();
        run.Do("wait 1");
        Assert.False(other.IsAllyOf(me));
        Assert.Contains("Declaration0 active", run.Show("Declarations"));
        string before = run.Show("Declarations");
        run.Do("call UIController.DelayDeclaration 0", "wait 1");
        Assert.NotEqual(before, run.Show("Declarations"));
    }
}
