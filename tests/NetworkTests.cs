/*
 * Drives the game's menus and scenes through scripted Run steps ("call", "click", "text", "key",
 * "wait") and checks the network, the Steam lobby, the UI text from run.Show and the log in
 * run.Log. xUnit builds a new instance for each test, and Stop runs both as it is built and as it
 * is disposed, so no host or lobby carries over between tests. Most tests start from Host, which
 * names a lobby and hosts Meadow. Started carries a hosted run on into the Game scene. LobbyData,
 * Me and Lobby read back what the host published.
 */
using System;
using System.IO;
using System.Linq;
using Mirror;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// Multiplayer on the Mirror stand-in (this process is the host: server and local client) and the Steam
/// stand-in (lobbies in memory), through the menu's own buttons.
public class NetworkTests : IDisposable
{
    /// <summary>
    /// Running Stop here as well as in Dispose resets the statics even when an earlier test ended
    /// without disposing.
    /// </summary>
    public NetworkTests() => Stop();
    public void Dispose() => Stop();

    /// What a new process starts with: no host running and no lobbies (the stand-ins keep these in statics).
    static void Stop()
    {
        // The singleton can be null when no run has yet built a network manager, so StopHost is
        // only called when one exists.
        if (NetworkManager.singleton != null) NetworkManager.singleton.StopHost();
        Player.Reset();
        SteamAPI.Shutdown();
    }

    /// The player hosts Meadow from the multiplayer page: over Steam (a lobby) by default, or over LAN.
    static Run Host(bool lan = false)
    {
        // The "Test Lobby" typed here is what the Steam hosting test reads back from the lobby's
        // LobbyName data.
        var run = new Run().Do("call MenuController.TurnPage 1", "call MenuController.TurnPage 1", "text LobbyName Test Lobby", "click Meadow");
        // Lan is set after the page steps and before MapHandler.Forward, which does the hosting;
        // "wait 3" gives the host frames to start.
        NetworkManagerLOA.Room.Lan = lan;
        return run.Do("call MapHandler.Forward", "wait 3");
    }

    /// <summary>
    /// Values come back as text, for example LobbyNumPlayers as "1/2".
    /// </summary>
    static string LobbyData(string key) => SteamMatchmaking.GetLobbyData(SteamLobby.MyLobbyId, key);
    /// <summary>
    /// Single throws unless exactly one player is in the room, so any test that reads Me also
    /// requires that only the host is connected.
    /// </summary>
    static NetworkPlayerLOA Me => NetworkManagerLOA.Room.Players.Single();
    /// <summary>
    /// Once the Game scene has loaded this finds no controller and yields null, as the start test
    /// checks.
    /// </summary>
    static NetworkLobbyController Lobby => UnityEngine.Object.FindObjectOfType<NetworkLobbyController>();

    // ---- hosting ----

    [Fact]
    public void HostingASteamLobbyStartsTheHostAndPublishesTheLobby()
    {
        var run = Host();
        Assert.True(NetworkServer.active && NetworkClient.isConnected);
        Assert.True(Me.IsHost && Me.isLocalPlayer && Me.hasAuthority);
        Assert.Equal(0, Me.FactionId);
        Assert.Equal(SteamUser.GetSteamID().m_SteamID, Me.GetSteamId());
        Assert.True(SteamLobby.MyLobbyId.IsLobby());
        Assert.Equal(SteamUser.GetSteamID(), SteamMatchmaking.GetLobbyOwner(SteamLobby.MyLobbyId));
        // Over Steam, the address a joiner is given is the host's Steam id written as text.
        Assert.Equal(("Test Lobby", SteamUser.GetSteamID().ToString()), (LobbyData("LobbyName"), LobbyData("HostAddress")));
        // One of Meadow's two slots is held by a player.
        Assert.Equal("1/2", LobbyData("LobbyNumPlayers"));
        // The host's own slot names it as the slot appears (Mirror runs the hook as the Steam id is set).
        Assert.Contains("PlayerName active (0, 0) \"Player\"", run.Show("LobbyFactions"));
        Assert.Contains("LobbyLeft active", run.Show("LobbyLeft"));
        Assert.NotNull(Lobby.GetComponent<NetworkTransmitter>());
        // A logged exception does not stop a Run step, so the log text is searched for one.
        Assert.DoesNotContain("Exception", run.Log.ToString());
    }

    [Fact]
    public void HostingOverLanStartsTheHostWithoutASteamLobby()
    {
        var run = Host(lan: true);
        Assert.True(NetworkServer.active && NetworkClient.isConnected);
        Assert.True(Me.IsHost);
        // Without Steam, the player's Steam id stays 0.
        Assert.Equal(0UL, Me.GetSteamId());
        SteamMatchmaking.RequestLobbyList();
        // An invalid id at index 0 means the lobby list is empty.
        Assert.False(SteamMatchmaking.GetLobbyByIndex(0).IsValid());
        // Split gives one more piece than there are separators, so two faction rows give 3 pieces
        // and the count is 3 - 1 = 2.
        Assert.Equal(2, run.Show("LobbyFactions").Split("LobbyFaction(Clone) active").Length - 1);
        Assert.DoesNotContain("Exception", run.Log.ToString());
    }

    [Fact]
    public void TheHostLeavingTheLobbyStopsTheHostAndClosesTheSteamLobby()
    {
        var run = Host();
        // The id is kept so that members can still be counted in the lobby that was left.
        CSteamID lobby = SteamLobby.MyLobbyId;
        run.Do("click Back", "wait 1");
        Assert.False(NetworkServer.active || NetworkClient.active);
        Assert.Equal(0, SteamMatchmaking.GetNumLobbyMembers(lobby));
        Assert.Contains("Multiplayer active", run.Show("Multiplayer"));
        Assert.Contains("LobbyLeft inactive", run.Show("LobbyLeft"));
        Assert.DoesNotContain("Exception", run.Log.ToString());
        Assert.DoesNotContain("! click", run.Log.ToString());
    }

    // ---- finding and joining ----

    /// A lobby that another game's host opened: its data as SteamLobby.OnLobbyCreated writes it.
    static void LobbyElsewhere(string players)
    {
        // RunCallbacks delivers the creation result, so the lobby exists before it is listed.
        SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePublic, 2);
        SteamAPI.RunCallbacks();
        SteamMatchmaking.RequestLobbyList();
        // Index 0 is this lobby because Stop cleared every other one.
        CSteamID id = SteamMatchmaking.GetLobbyByIndex(0);
        SteamMatchmaking.SetLobbyData(id, "HostAddress", "elsewhere");
        SteamMatchmaking.SetLobbyData(id, "LobbyName", "Far Away");
        // The count is written as "players/max"; "2/2" makes the lobby full for the test that is
        // refused.
        SteamMatchmaking.SetLobbyData(id, "LobbyNumPlayers", players);
        // A second RunCallbacks delivers the data updates to listeners.
        SteamAPI.RunCallbacks();
    }

    [Fact]
    public void TheJoinPageListsTheLobbiesAndJoiningOneStartsTheClient()
    {
        LobbyElsewhere("1/2");
        // Turning to page 1 and then page 0 reaches the join page; "wait 2" gives the list time to
        // fill.
        var run = new Run().Do("call MenuController.TurnPage 1", "call MenuController.TurnPage 0", "wait 2");
        string list = run.Show("LobbyContainer");
        Assert.Contains("\"Far Away\"", list);
        Assert.Contains("\"1/2\"", list);
        Assert.Contains("Refresh active (0, 0) not interactable", run.Show("NetworkJoinLobby"));

        // Entries are clicked by the lobby name they show.
        run.Do("click Far Away");
        // A selected entry shows as not interactable.
        Assert.Contains("LobbyEntry(Clone) active (0, 0) not interactable", run.Show("LobbyContainer"));
        Assert.Contains("Forward active", run.Show("Forward"));
        run.Do("click Forward");
        Assert.Contains("\"Attempting to join lobby...\"", run.Show("NotificationWindow"));
        // Three frames cover the join, the client's start and its failed connection.
        run.Do("wait 3");
        // Entered: the client starts towards the lobby's host address, which no server in this process answers;
        // the dropped connection leaves the Steam lobby and turns back to the multiplayer page.
        Assert.Equal("elsewhere", NetworkManagerLOA.Room.networkAddress);
        Assert.Contains("Client could not connect to elsewhere", run.Log.ToString());
        Assert.False(NetworkClient.active);
        Assert.Contains("Multiplayer active", run.Show("Multiplayer"));
        // Zero members means the failed join left the Steam lobby as well.
        Assert.Equal(0, SteamMatchmaking.GetNumLobbyMembers(SteamLobby.MyLobbyId));
    }

    [Fact]
    public void AFullLobbyIsNotJoined()
    {
        LobbyElsewhere("2/2");
        var run = new Run().Do("call MenuController.TurnPage 1", "call MenuController.TurnPage 0", "wait 2", "click Far Away", "click Forward", "wait 3");
        // The full count is read from the lobby data, so the client never starts.
        Assert.Contains("\"Lobby is full!\"", run.Show("NotificationWindow"));
        Assert.False(NetworkClient.active);
    }

    [Fact]
    public void TheServerHasNoSlotForAJoinerUnlessAHumanSlotIsOpen()
    {
        var run = Host();
        // Meadow's second slot is an AI: a joining connection (id 1) gets no slot, and the lobby reads full.
        Assert.Equal(-1, Lobby.GetFreeSlot(1));
        // One step turns slot 1 into Hard AI (the next test shows its label). That is still an AI,
        // so there is still no free slot, and the published count counts the AI as a player: 2/2.
        run.Do("call NetworkLobbyController.OnPropertyChanged SlotState 1 1");
        Assert.Equal(-1, Lobby.GetFreeSlot(1));
        Assert.Equal("2/2", LobbyData("LobbyNumPlayers"));
        // The host steps that slot's type on from AI_Hard to an open Human slot.
        run.Do("call NetworkLobbyController.OnPropertyChanged SlotState 1 1");
        Assert.Equal(1, Lobby.GetFreeSlot(1));
        // An open Human slot does not count as a player, so the count drops back to 1/2.
        Assert.Equal("1/2", LobbyData("LobbyNumPlayers"));
        Assert.Contains("\"<Open>\"", run.Show("LobbyFactions"));
        run.Do("click Invite");
        // Invite asks the Steam overlay to invite friends to this lobby, and the log names it by
        // its numeric id.
        Assert.Contains("Steam overlay: invite friends to lobby " + SteamLobby.MyLobbyId.m_SteamID, run.Log.ToString());
        Assert.DoesNotContain("Exception", run.Log.ToString());
    }

    // ---- slots, ready, start ----

    [Fact]
    public void TheHostConfiguresSlotsSwapsReadiesAndStarts()
    {
        // The second argument is the slot and the third the value: slot 1 becomes Hard AI and its
        // team becomes 1.
        var run = Host().Do("call NetworkLobbyController.OnPropertyChanged SlotState 1 1", "call NetworkLobbyController.OnPropertyChanged Team 1 1");
        string rows = run.Show("LobbyFactions");
        Assert.Contains("\"Hard AI\"", rows);
        Assert.Contains("TeamNumber active (0, 0) \"1\"", rows);

        // Swapping to slot 1 moves the host there, so its faction id and the local faction id both
        // become 1, and its row now follows the AI's.
        run.Do("call NetworkLobbyController.OnSwap 1", "wait 1");
        Assert.Equal((1, 1), (Me.FactionId, Faction.localFactionId));
        rows = run.Show("LobbyFactions");
        Assert.True(rows.IndexOf("\"Hard AI\"") < rows.IndexOf("\"Player\""));

        // Forward stays hidden until the host is ready.
        Assert.Contains("Forward inactive", run.Show("Forward"));
        run.Do("click Ready", "wait 1");
        Assert.True(Me.IsReady);
        Assert.Contains("Forward active", run.Show("Forward"));
        // At 60 frames a second, 70 frames are about 1.17 s, long enough for the first two counts,
        // 5 and 4.
        run.Do("click Forward", "wait 70");
        string chat = run.Show("Messages");
        Assert.Contains("\"Game starting in 5...\"", chat);
        Assert.Contains("\"Game starting in 4...\"", chat);
        // The lobby is locked as the countdown begins, and the settings no longer change.
        SteamMatchmaking.RequestLobbyList();
        // A locked lobby no longer shows up in the list.
        Assert.False(SteamMatchmaking.GetLobbyByIndex(0).IsValid());
        rows = run.Show("LobbyFactions");
        run.Do("call NetworkLobbyController.OnPropertyChanged Team 0 1", "call NetworkLobbyController.OnPropertyChanged Magic 1 1");
        // Unchanged rows show that both property changes were ignored once the countdown began.
        Assert.Equal(rows, run.Show("LobbyFactions"));

        // 330 more frames (5.5 s), 400 in all, let the countdown end and the Game scene load;
        // Started waits the same 400.
        run.Do("wait 330");
        Assert.Equal("Game", NetworkManager.networkSceneName);
        Assert.Equal("Game", SceneManager.GetActiveScene().name);
        Assert.Null(UnityEngine.Object.FindObjectOfType<NetworkLobbyController>());
        // Faction order follows the slots after the swap: slot 0 is the AI and slot 1 the human
        // host.
        Assert.Equal((FactionType.AI_Hard, FactionType.Human), (Faction.AllFactions[0].type, Faction.AllFactions[1].type));
        Assert.Equal(1, Faction.LocalFaction.Id);
        Assert.DoesNotContain("Exception", run.Log.ToString());
    }

    [Fact]
    public void OneReadyPlayerCannotStartWhereTheGameWantsTwo()
    {
        var run = Host();
        // The minimum is raised after hosting, so only readiness is tested against it.
        NetworkManagerLOA.Room.minPlayers = 2;
        run.Do("click Ready", "wait 1");
        Assert.True(Me.IsReady);
        Assert.False(NetworkManagerLOA.Room.IsReadyToStart());
        Assert.Contains("Forward inactive", run.Show("Forward"));
    }

    [Fact]
    public void APlayerMayChangeOnlyItsOwnSlotAndNeverItsSlotState()
    {
        var run = Host();
        // The host is refused a SlotState change even on its own slot 0, so the row keeps its
        // Human sprite.
        Me.CmdOnPropertyChanged("SlotState", 0, 1);
        // Slot 1 is not the host's, so this team change is refused too.
        Me.CmdOnPropertyChanged("Team", 1, 1);
        string rows = run.Show("LobbyFactions");
        Assert.DoesNotContain("TeamNumber active (0, 0) \"1\"", rows);
        Assert.Contains("sprite Human", rows);
        // Its own slot's team can change, and the row shows team 1.
        Me.CmdOnPropertyChanged("Team", 0, 1);
        Assert.Contains("TeamNumber active (0, 0) \"1\"", run.Show("LobbyFactions"));
    }

    // ---- the game in lockstep ----

    /// The host readies and starts; the Game scene loads and the countdown's lobby is gone.
    static Run Started(Run run) => run.Do("click Ready", "click Forward", "wait 400");

    /// <summary>
    /// The type is looked up by name in the assembly that holds World, and its field is then read
    /// through reflection.
    /// </summary>
    static Type StartHandlerType => typeof(World).Assembly.GetType("NetworkStartHandler");

    [Fact]
    public void TheGameStartsOnceEveryPlayerHasLoadedAndRunsInLockstepWithTheAIOnTheHost()
    {
        var run = Started(Host().Do("call NetworkLobbyController.OnPropertyChanged SlotState 1 1"));
        // The start handler gave the loaded player a hand it owns, and let the world run.
        UnityEngine.Object handler = UnityEngine.Object.FindObjectOfType(StartHandlerType);
        // CanStart is read as a public instance field of the handler found in the scene.
        Assert.True((bool)StartHandlerType.GetField("CanStart").GetValue(handler));
        HandNetwork hand = UnityEngine.Object.FindObjectOfType<HandNetwork>();
        Assert.True(hand.hasAuthority && hand.isServer);
        Assert.False(World.me.paused);
        Assert.Contains("WAITING_0: not there", run.Show("WAITING_0"));
        Assert.NotNull(NetworkSynchronizationSystem.me);

        int Buildings(int faction) { int n = 0; World.me.idManager.IterateBuildings(b => { if (b.Faction.Id == faction) n++; }); return n; }
        // Tick and AI building count are taken before the wait so that only growth during the wait
        // is measured.
        int tick = World.me.gameTick, aiBuildings = Buildings(1);
        run.Do("wait 500");
        // 500 frames are 8.3 s: the host grants a turn of 4 ticks every 0.2 s, 20 ticks a second.
        Assert.InRange(World.me.gameTick - tick, 150, 170);
        // The AI (Hard) thinks on the host: its plans go out as rpcs and are placed on their tick.
        Assert.True(Buildings(1) > aiBuildings);
        Assert.DoesNotContain("Exception", run.Log.ToString());
    }

    [Fact]
    public void LeavingTheGameStopsTheHostAndItsTicks()
    {
        // The player leaves through the options menu; two frames let the host stop and the Menu
        // scene load.
        var run = Started(Host().Do("call NetworkLobbyController.OnPropertyChanged SlotState 1 1")).Do("wait 1", "click OptionsButton", "click BackToMenu", "wait 2");
        Assert.False(NetworkServer.active || NetworkClient.active);
        Assert.Equal("Menu", SceneManager.GetActiveScene().name);
        Assert.DoesNotContain("Exception", run.Log.ToString());
    }

    [Fact]
    public void ThePlayersOrderGoesThroughTheHostAndIsAppliedOnItsTick()
    {
        var run = Started(Host()).Do("click AdministrationTab");
        Faction me = Faction.LocalFaction;
        // The tax rate starts at 2.
        Assert.Equal(2, me.taxRate);
        run.Do("text Taxes 4");
        // Sent as a command, broadcast by the synchronization system for a tick one turn ahead: not yet applied.
        Assert.Equal(2, me.taxRate);
        // The label already shows the new rate, while the faction's value waits for its tick.
        Assert.Contains("\"Taxes: High (-6)\"", run.Show("TaxText"));
        // 20 frames are about 0.33 s, more than one 0.2 s turn, so the order's tick has passed.
        run.Do("wait 20");
        Assert.Equal(4, me.taxRate);
    }

    [Fact]
    public void ACorpseExplosionsDamageGoesThroughTheHostAndIsThatOfSinglePlayer()
    {
        var run = Started(Host());
        // The unit stands on the same tile as the effect, so it takes the blast.
        Unit near = World.me.CreateUnit(Faction.NeutralHostile, "HUMAN_T1_Infantry", World.me.GetTile(9, 11));
        World.me.CreateEffect(World.me.GetTile(9, 11), 10, "CorpseExplosion");
        run.Do("wait 60");
        // One second later its damage must fall within 1 to 2 hitpoints, the range the test name
        // ties to single player.
        Assert.InRange(near.MaxHitpoints - near.Hitpoints, 1, 2);
    }

    [Fact]
    public void AHandCannotGiveOrdersForAnotherFaction()
    {
        var run = Started(Host());
        HandNetwork hand = UnityEngine.Object.FindObjectOfType<HandNetwork>();
        // The private command is called with faction 1 and rate 5, while this hand's player is
        // faction 0.
        typeof(HandNetwork).GetMethod("CmdTaxesChange", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(hand, new object[] { 1, 5 });
        run.Do("wait 20");
        Assert.Contains("Error: Player 0 is trying to issue commands as player 1", run.Log.ToString());
        Assert.NotEqual(5, Faction.AllFactions[1].taxRate);
    }

    // ---- chat ----

    [Fact]
    public void LobbyChatGoesThroughTheSteamLobby()
    {
        var run = Host().Do("text ChatInput hello all", "key Return", "wait 1");
        // Carriage returns are removed so that the line ending compares the same on every
        // platform.
        Assert.Contains("Message(Clone) active (0, 0) \"<color=\"#E51200\">Player:</color> hello all\"\n", run.Show("Messages").Replace("\r", ""));
    }

    [Fact]
    public void GameChatGoesThroughTheSteamLobbyOneMessageASecond()
    {
        // Return opens the chat input and Return again sends. "too soon" follows one frame after
        // "gg all" and is dropped. After 60 more frames, one second, "good luck" gets through,
        // sent with LeftShift held as Return opens the input.
        var run = Started(Host()).Do("key Return", "text ChatInput gg all", "key Return", "wait 1",
            "key Return", "text ChatInput too soon", "key Return", "wait 60",
            "hold LeftShift", "key Return", "release LeftShift", "text ChatInput good luck", "key Return", "wait 1");
        string chat = run.Show("Messages");
        Assert.Contains("Player:</color> gg all\"", chat);
        Assert.DoesNotContain("too soon", chat);
        Assert.Contains("Player:</color> good luck\"", chat);
        // A message that was sent is also kept in the message history.
        Assert.Contains("Player:</color> good luck\"", run.Show("MessageHistory"));
    }

    // ---- map transfer ----

    [Fact]
    public void AMapSentByTheHostIsWhatTheClientReads()
    {
        // Creating a Run sets up the game's environment, although this test uses no steps.
        new Run();
        MetaData meadow = FileManager.LoadFile<MetaData>(Resources.Load<TextAsset>(FileManager.PathToMetaData("Meadow")));
        // The map is packed, encrypted and read back, the round trip a sent map goes through.
        UnifiedData sent = FileManager.LoadFile<UnifiedData>(FileManager.Encrypt(FileManager.CreateUnifiedData(meadow)));
        Assert.Equal((meadow.id, meadow.width), (sent.metaData.id, sent.metaData.width));
        Assert.NotNull(sent.objectData);
    }

    [Fact]
    public void AClientWithoutTheMapDownloadsAndSavesIt()
    {
        var run = Host();
        // The id is taken from the bundled Meadow metadata, or is null if that asset cannot be
        // loaded.
        string id = Resources.Load<TextAsset>(FileManager.PathToMetaData("Meadow")) is TextAsset t ? FileManager.LoadFile<MetaData>(t).id : null;
        // The server tells a joiner which map to look for; this client knows no map of that id.
        run.Do("call NetworkPlayerLOA.RpcSearchForMap 1 some-other-map");
        Assert.Contains("\"Downloading map...\"", run.Show("NotificationWindow"));
        Assert.Contains("Sending map data from server to all clients", run.Log.ToString());
        run.Do("wait 20");
        Assert.Contains("Recieved map data", run.Log.ToString());
        Assert.Contains("NotificationWindow inactive", run.Show("NotificationWindow"));
        // The received map is saved among the custom maps as Meadow's "meta" and "object" files.
        MetaData saved = FileManager.LoadFile<MetaData>(FileManager.PathToCustomMaps, "Meadow", "meta");
        Assert.Equal(id, saved.id);
        Assert.NotNull(FileManager.LoadFile<ObjectData>(FileManager.PathToCustomMaps, "Meadow", "object"));
        // Once the map is saved, the Ready button can be used again.
        Assert.True(UnityEngine.Object.FindObjectOfType<MapHandler>().readyBtn.interactable);
        Assert.DoesNotContain("Exception", run.Log.ToString());
    }

    [Fact]
    public void AClientThatHasTheMapDownloadsNothing()
    {
        var run = Host();
        string id = FileManager.LoadFile<MetaData>(Resources.Load<TextAsset>(FileManager.PathToMetaData("Meadow"))).id;
        // The id sent matches the bundled Meadow, so the map is found locally.
        run.Do("call NetworkPlayerLOA.RpcSearchForMap 1 " + id, "wait 20");
        Assert.DoesNotContain("Sending map data", run.Log.ToString());
        // No copy is written to the custom maps folder when the map was already there.
        Assert.False(File.Exists(Path.Combine(FileManager.PathToCustomMaps, "Meadow.meta")));
        Assert.True(UnityEngine.Object.FindObjectOfType<MapHandler>().readyBtn.interactable);
    }
}
