/*
 * Runs a lockstep turn loop over Mirror. The server opens a turn with RpcNextTurn, which gives
 * every machine a budget of four ticks of 0.05 seconds each. Each machine runs those ticks in
 * Update, and clients report back through their player object so the server can open the next turn
 * once all non-host players have answered. Player orders and server-side random outcomes (hits,
 * morale, wandering, events, weather, stealing) arrive as ClientRpcs stamped with an execution
 * tick and are queued as Request objects, which ProcessTick drains before each World.Tick. Each
 * tick's processed actions also form a text log; clients send theirs to the server, which compares
 * them tick by tick against its own and drops the faction of any client whose log differs.
 */
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;
using System.Text;
using UnityEngine.UI;

public class NetworkSynchronizationSystem : NetworkBehaviour {
    /// <summary>
    /// Set in Awake and cleared in OnDestroy, so other code reaches the live instance through it
    /// and sees null once it is gone.
    /// </summary>
    public static NetworkSynchronizationSystem me;

    private NetworkStartHandler startHandler;
    /// <summary>
    /// The player object this machine has authority over, found in Awake; every command to the
    /// server (turn responses, tick logs) is sent through it.
    /// </summary>
    private NetworkPlayerLOA localPlayer;

    private NetworkManagerLOA Room {
        get {
            return NetworkManagerLOA.Room;
        }
    }

    /// <summary>
    /// Found by name in Awake and hidden; RpcUpdateSlowPlayerList shows it with the names of
    /// players the server is waiting on, and RpcNextTurn hides it again.
    /// </summary>
    private GameObject slowPlayerList;

    private float tickModifier = 1.0f; //How quickly we should tick until we recieve a new tick modifier from the host
    private float speedModifier = 1.0f; //Modifier from game speed.

    private const int TurnLength = 4; //How many ticks a turn should last (should be the same as host's)
    /// <summary>
    /// Matches TurnLength ticks of 0.05 s each at unit speed: 4 × 0.05 = 0.2 s. NextTurn never
    /// spaces turns closer than this.
    /// </summary>
    private const float TurnTime = 0.2f; //How many seconds is a turn
    /// <summary>
    /// Server-side countdown. Update lowers it every frame and tries NextTurn only once it is at or
    /// below zero and the host has no ticks left.
    /// </summary>
    private float timeUntilNextTurn = 0.0f;

    /// <summary>
    /// Pending requests in arrival order. ProcessActions removes those whose TryProcess returns
    /// true and keeps the rest, so a request not yet accepted is retried on every later tick.
    /// </summary>
    private List<Request> actions = new List<Request>();
    /// <summary>
    /// Maps a client id to the Time.time its response arrived during the current turn. NextTurn
    /// reads and clears it, and HandleTimeout and GetTimeoutMsg use its keys to find the players
    /// still missing.
    /// </summary>
    private Dictionary<int, float> clientResponses = new Dictionary<int, float>();

    /// <summary>
    /// Scaled time carried between frames; each whole 0.05 consumed in Update is one tick, and the
    /// remainder stays for the next frame.
    /// </summary>
    private float currTickTime = 0.0f;

    private int doTicks = 0; //How many ticks we need to do (not sync'd)

    /// <summary>
    /// Seconds of waiting allowed before silent clients are disconnected. Time is only counted on
    /// frames where NextTurn could not start a turn.
    /// </summary>
    private const float timeout = 60.0f;
    private float currTimeout = timeout;

    /// <summary>
    /// The host's own log for each tick, kept until enough client logs for the same tick have been
    /// compared against it.
    /// </summary>
    private List<SyncLog> syncLogs = new List<SyncLog>();
    /// <summary>
    /// Received client logs, keyed by connection id. Entries exist only for non-host players
    /// present when Start ran; once an entry is removed (disconnect or desync), RecieveClientLog
    /// drops further logs from that player.
    /// </summary>
    private Dictionary<int, List<SyncLog>> clientSyncLogs = new Dictionary<int, List<SyncLog>>();

    /// <summary>
    /// One tick's action log. The host's copy may also carry a version with stack traces for desync
    /// reports; client copies hold only the plain text.
    /// </summary>
    private class SyncLog {
        string log;
        int tick;
        string log_with_stacktrace;

        /// <summary>
        /// How many client logs have been compared against this host log so far; CompareSyncLogs
        /// deletes the entry once it reaches the number of non-host players.
        /// </summary>
        public byte counter;

        public SyncLog(string log, int tick, string log_with_stacktrace = null) {
            this.log = log;
            this.tick = tick;
            this.log_with_stacktrace = log_with_stacktrace;
        }

        /// <summary>
        /// Compares ticks only, so CompareSyncLogs finds the client entry for the same tick
        /// regardless of its text. This is an overload, not an override of object.Equals.
        /// </summary>
        public bool Equals(SyncLog other) {
            return tick == other.tick;
        }

        /// <summary>
        /// Only the plain log text is compared. On a mismatch the error shows the host side with
        /// stack traces when it has them, next to the client's plain text.
        /// </summary>
        public bool Match(SyncLog other, int clientId) {
            if (log != other.log) {
                Debug.LogError(String.Format("DESYNC({0}):\nServer:\n{1}\nClient({2}):\n{3}", tick, GetLog(), clientId, other.GetLog()));
                return false;
            }
            return true;
        }

        public string GetLog() {
            return log_with_stacktrace != null ? log_with_stacktrace : log;
        }
    }
    /// <summary>
    /// Entries for the tick currently being processed, written by AddLog and reset at the end of
    /// ProcessTick.
    /// </summary>
    private string currLog = "";
    private string currLog_with_stacktrace = "";

    /// <summary>
    /// Server-issued requests are stamped this many ticks ahead, one full turn, so they can reach
    /// every client before that tick runs. For example, at gameTick 100 a hit is scheduled for tick
    /// 104.
    /// </summary>
    public int NextExecutionTick {
        get {
            return World.me.gameTick + TurnLength;
        }
    }

    /// <summary>
    /// Countdown before the waiting list is broadcast: NextTurn sets it to 5 s, and HandleTimeout
    /// then refreshes the list every 0.5 s while the wait goes on.
    /// </summary>
    private float updateSlowPlayerList = 0.0f;

    /// <summary>
    /// Time.time when the last turn was broadcast (or when Start ran). Response delays in NextTurn
    /// are measured from it.
    /// </summary>
    private float pingedAt = 0.0f;
    private float previousWorstPing = 0.0f;


    /// <summary>
    /// Runs on every machine, server or client, so each one has the instance, its own player object
    /// and the hidden waiting list ready before any RPC arrives.
    /// </summary>
    private void Awake() {
        me = this;

        startHandler = UnityEngine.Object.FindObjectOfType<NetworkStartHandler>();

        // Takes the first player object with authority; later commands from this machine all go
        // through it.
        for(int i = 0; i < Room.Players.Count; i++) {
            if(Room.Players[i].hasAuthority) {
                localPlayer = Room.Players[i];
                break;
            }
        }

        // The scene must contain an object with this exact name, because SetActive is called on
        // the result without a null check.
        slowPlayerList = GameObject.Find("WAITING_1");
        slowPlayerList.SetActive(false);
    }

    /// <summary>
    /// Only non-host players count. With 4 players 3 responses are needed; with a single player 0
    /// &gt;= 0 holds, so every turn is ready at once.
    /// </summary>
    private bool IsReadyForNextTurn {
        get {
            return clientResponses.Count >= Room.numPlayers - 1;
        }
    }

    /// <summary>
    /// Start runs on every instance, but the guard below returns early where no server is active,
    /// so all subscriptions and log lists exist on the host only.
    /// </summary>
    [Server]
    private void Start() {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::Start()' called when server was not active");
            return;
        }

        pingedAt = Time.time;

        // Entities that already exist are registered here; the creation callbacks subscribed below
        // cover the ones made later.
        World.me.idManager.IterateUnits((Unit u) => {
            RegisterUnit(u);
        });

        World.me.idManager.IterateBuildings((Building b) => {
            RegisterBuilding(b);
        });

        World.me.idManager.IterateProjectiles((Projectile p) => {
            RegisterProjectile(p);
        });

        // Factions whose type is at or after AI_Easy in the enum order get this instance through
        // Unity's SendMessage, which calls a method named AddSyncSystem on the faction's
        // components.
        for(int i = 0; i < Faction.MaxFactionSlots; i++) {
            if(Faction.AllFactions[i].type >= FactionType.AI_Easy) {
                Faction.AllFactions[i].SendMessage("AddSyncSystem", this);
            }
        }
        World.me.eventManager.requestCreateNewEvent += CreateNewEvent;
        World.me.eventManager.requestMadeChoice += HandleChoiceMade;
        World.me.eventManager.requestChangeWeather += HandleChangeWeather;
        World.me.marketManager.requestTradeWares += RequestTradeWares;

        World.me.cbUnitCreated += RegisterUnit;
        World.me.cbBuildingCreated += RegisterBuilding;
        World.me.cbProjectileCreated += RegisterProjectile;
        World.me.cbEffectCreated += RegisterEffect;

        Conjure.requestCast += ConjureCast;
        DrainLife.requestCast += DrainLifeCast;

        NetworkManagerLOA.OnServerDisconnected += RemovePlayerLogs;
        NetworkManagerLOA.OnServerDisconnected += OnPlayerDisconnected;

        // An empty list for each non-host connection; CompareSyncLogs and RecieveClientLog ignore
        // any connection without one.
        for(int i = 0; i < Room.Players.Count; i++) {
            if(!Room.Players[i].IsHost) {
                clientSyncLogs.Add(Room.Players[i].connectionToClient.connectionId, new List<SyncLog>());
            }
        }
    }

    /// <summary>
    /// Undoes the static, world and disconnect subscriptions so callbacks stop reaching a destroyed
    /// instance. Per-unit and per-building handlers are not touched here.
    /// </summary>
    private void OnDestroy() {
        me = null;
        NetworkManagerLOA.OnServerDisconnected -= RemovePlayerLogs;
        NetworkManagerLOA.OnServerDisconnected -= OnPlayerDisconnected;

        Conjure.requestCast -= ConjureCast;
        DrainLife.requestCast -= DrainLifeCast;

        // World.me may already be gone during teardown, so its events are only unsubscribed while
        // it still exists.
        if(World.me != null) {
            World.me.eventManager.requestCreateNewEvent -= CreateNewEvent;
            World.me.eventManager.requestMadeChoice -= HandleChoiceMade;
            World.me.eventManager.requestChangeWeather -= HandleChangeWeather;
            World.me.marketManager.requestTradeWares -= RequestTradeWares;

            World.me.cbUnitCreated -= RegisterUnit;
            World.me.cbBuildingCreated -= RegisterBuilding;
            World.me.cbProjectileCreated -= RegisterProjectile;
            World.me.cbEffectCreated -= RegisterEffect;
        }
    }

    /// <summary>
    /// Runs ticks on every machine first; only the server then goes on to drive turns and timeouts.
    /// </summary>
    private void Update() {
        // No tick runs once the client has stopped (the game was left): Mirror refuses commands without an active client.
        if(!startHandler.CanStart || World.me.paused || !NetworkClient.active) {
            return;
        }

        if(doTicks > 0) { //Do the actual processing of ticks like this...
            // Adds real frame time, scaled by the world speed and the turn's tick modifier. At a
            // product of 1, a 0.12 s frame adds 0.12, enough for two ticks with 0.02 carried over.
            currTickTime += Time.deltaTime * World.me.localSpeed * tickModifier;
            // Several ticks can run in one frame, but never more than the remaining budget, so a
            // machine cannot get ahead of the turns it was given.
            while(currTickTime >= 0.05f && doTicks > 0) {
                ProcessTick();
                currTickTime -= 0.05f;
                doTicks--;

                // Reaching exactly TurnLength left means every tick of the older turn is done and
                // only the newest turn remains. Falling to this value requires a budget above
                // TurnLength, which RpcNextTurn only creates when ticks were still pending.
                if(doTicks == TurnLength) { //Tell the host we've finished our processing
                    localPlayer.CmdSendClientResponse();
                }
            }
        }

        if(!isServer) {
            return;
        }

        timeUntilNextTurn -= Time.deltaTime;
        // Requiring doTicks == 0 means the host only opens a new turn after running all of its own
        // ticks, so it holds at most one turn of ticks at a time.
        if(timeUntilNextTurn <= 0 && doTicks == 0) {
            // HandleTimeout runs on each frame where this returns false, so its countdowns advance
            // only while the server is waiting.
            if(!NextTurn()) { //If we don't receive turns from all players in time, we have to timeout someone
                HandleTimeout();
            }
        }
    }
    [Server]
    public bool NextTurn() {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Boolean NetworkSynchronizationSystem::NextTurn()' called when server was not active");
            return default(bool);
        }

        if(IsReadyForNextTurn) {
            currTimeout = timeout; //Reset the timeout
            updateSlowPlayerList = 5.0f;

            float worstPing = 0.0f;
            int i = 1;
            string serverMsg = "";
            foreach(float responseTime in clientResponses.Values) {
                // Delay from the last broadcast to this response, which includes the client's tick
                // processing. For a turn sent at 10.00 with replies at 10.12 and 10.31, the pings
                // are 0.12 and 0.31.
                float ping = (responseTime - pingedAt);
                serverMsg += String.Format("Player({0}) took {1} ms to respond.\n", i, Mathf.Round(ping * 1000.0f));
                if(ping > worstPing) {
                    worstPing = ping;
                }
                i++;
            }

            clientResponses.Clear();
            // Clamps the wait between turns to 0.2–10 s. A worst ping of 0.31 gives 0.31; 0.05
            // gives 0.2; 14 gives 10.
            timeUntilNextTurn = Mathf.Min(Mathf.Max(TurnTime, worstPing), 10.0f);
            // This local hides the field of the same name. The ratio is 0.31 / 0.2 = 1.55 in the
            // example above; the field itself is set on each machine, host included, when
            // RpcNextTurn runs.
            float tickModifier = timeUntilNextTurn / TurnTime;
            RpcNextTurn(tickModifier);

            // The next round of responses is measured from this broadcast.
            pingedAt = Time.time;
            previousWorstPing = worstPing;
            // Client logs for the ticks just finished have arrived by now, so each turn also
            // settles the pending log comparisons.
            CompareSyncLogs();
            return true;
        }
        return false;
    }
    [ClientRpc]
    private void RpcNextTurn(float tickModifier) {
        this.tickModifier = tickModifier;
        // With speedModifier 1 and tickModifier 1.55, localSpeed becomes about 0.65.
        World.me.localSpeed = speedModifier / tickModifier;

        slowPlayerList.SetActive(false);

        // A client with no ticks left never passes through the response check in Update for this
        // turn (its budget goes from 4 straight to 3), so it answers at once. The host is excluded
        // here.
        if(!isServer && doTicks == 0) {
            localPlayer.CmdSendClientResponse();
        }

        // Adding rather than setting keeps unfinished ticks: a slow client with 4 left goes to 8
        // and answers when it gets back down to 4.
        doTicks += TurnLength;
    }
    [Server]
    public void RecieveClientResponse(int playerId) {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::RecieveClientResponse(System.Int32)' called when server was not active");
            return;
        }

        clientResponses.Add(playerId, Time.time);
    }

    /// <summary>
    /// Actions go before World.Tick so requests accepted on this tick act within it. The resulting
    /// log is sent to the server by clients and kept locally by the host.
    /// </summary>
    private void ProcessTick() {
        ProcessActions();
        World.me.Tick();
        if(!isServer) {
            // Logs of 255 characters or more go as ASCII byte chunks; characters outside ASCII
            // become '?' under that encoding. A 300-character log still goes as a single chunk,
            // flagged as the last.
            if(currLog.Length >= 255) {
                byte[] log = UnicodeEncoding.ASCII.GetBytes(currLog);

                List<byte> sendBytes = new List<byte>();

                for(int i = 0; i < log.Length; i++) {
                    sendBytes.Add(log[i]);
                    // A chunk is flushed at 1024 bytes or at the final byte. A 2500-byte log is
                    // sent as 1024, 1024 and 452 bytes, with only the last flagged true.
                    if(sendBytes.Count >= 1024 || i >= log.Length - 1) {
                        localPlayer.CmdSendDebugLogChunk(World.me.gameTick, sendBytes.ToArray(), i >= log.Length - 1);
                        sendBytes.Clear();
                    }
                }
            }
            else {
                localPlayer.CmdSendDebugLog(World.me.gameTick, currLog);
            }
            
        }
        else {
            // The host keeps its log together with stack traces so a later desync report can show
            // where each entry came from.
            syncLogs.Add(new SyncLog(currLog, World.me.gameTick, currLog_with_stacktrace));
        }
        // Cleared so the next tick's log starts empty on every machine.
        currLog = "";
        currLog_with_stacktrace = "";
    }

    [Server]
    private void HandleTimeout() {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::HandleTimeout()' called when server was not active");
            return;
        }

        // Only the frames spent waiting are counted; NextTurn sets currTimeout back to 60 when a
        // turn finally opens.
        currTimeout -= Time.deltaTime;

        //After the timeout, kick everyone who hasn't reported in
        if(currTimeout <= 0) {
            for(int i = 0; i < Room.Players.Count; i++) {
                if(!Room.Players[i].IsHost && !clientResponses.ContainsKey(Room.Players[i].connectionToClient.connectionId)) {
                    Debug.Log(String.Format("Player({0}) timed out.", Room.Players[i].connectionToClient.connectionId));
                    Room.Players[i].connectionToClient.Disconnect();
                }
            }
        }

        // The waiting list first appears 5 s after a turn opens, then refreshes every 0.5 s;
        // RpcNextTurn hides it.
        updateSlowPlayerList -= Time.deltaTime;
        if(updateSlowPlayerList <= 0.0f) {
            updateSlowPlayerList = 0.5f;
            RpcUpdateSlowPlayerList(GetTimeoutMsg());
        }
    }
    [ClientRpc]
    private void RpcUpdateSlowPlayerList(string msg) {
        if(!slowPlayerList.activeSelf) {
            slowPlayerList.SetActive(true);
        }
        slowPlayerList.GetComponentInChildren<Text>().text = msg;
    }
    [Server]
    private string GetTimeoutMsg() {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.String NetworkSynchronizationSystem::GetTimeoutMsg()' called when server was not active");
            return default(string);
        }

        string msg = "";
        for(int i = 0; i < Room.Players.Count; i++) {
            if(!Room.Players[i].IsHost && !clientResponses.ContainsKey(Room.Players[i].connectionToClient.connectionId)) {
                msg += "<color=#" + Faction.GetTeamColorHexCode(Faction.AllFactions[Room.Players[i].FactionId].color) + ">" + Room.Players[i].SteamName + "</color>\n";
            }
        }
        return msg;
    }

    /// <summary>
    /// The index only advances when an action is kept, because RemoveAt shifts the later actions
    /// down into the current slot.
    /// </summary>
    private void ProcessActions() {
        int i = 0;
        while(i < actions.Count) {
            if(actions[i].TryProcess()) {
                // The logged index is the action's position in the queue at the moment it runs, so
                // logs only match when every machine's queue holds the same actions in the same
                // order.
                AddLog(String.Format("{0}.{1}", actions[i].ToString(), i));
                actions.RemoveAt(i);
            }
            else {
                i++;
            }
        }
    }

    /// <summary>
    /// Each request carries its own execution tick; it stays queued until its TryProcess accepts it
    /// in ProcessActions.
    /// </summary>
    public void EnqueueAction(Request action) {
        actions.Add(action);
    }

    /// <summary>
    /// Entries are separated by '|'. In the stack-trace version, the trace follows the entry after
    /// a newline, and an entry without a trace is written the same as in the plain log.
    /// </summary>
    public void AddLog(string s, string stackTrace = null) {
        currLog += s + "|";
        currLog_with_stacktrace += stackTrace != null ? s + "\n" + stackTrace + "|" : s + "|";
    }


    [ServerCallback]
    private void RemovePlayerLogs(NetworkConnection conn) {
        if(!NetworkServer.active)
            return;

        clientSyncLogs.Remove(conn.connectionId);
    }

    [Server]
    private void CompareSyncLogs() {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::CompareSyncLogs()' called when server was not active");
            return;
        }

        int i = 0;
        while(i < syncLogs.Count) {
            for(int j = 0; j < Room.Players.Count; j++) {
                NetworkPlayerLOA player = Room.Players[j];
                if(player.IsHost)
                    continue;

                if(clientSyncLogs.TryGetValue(player.connectionToClient.connectionId, out List<SyncLog> logs)) {
                    // Picks the client's entry for the same tick as the host log, via the
                    // tick-only Equals.
                    SyncLog foundLog = logs.FirstOrDefault(s => syncLogs[i].Equals(s));
                    if(foundLog != null) {
                        // SyncLog does not implement IEquatable, so List.Remove uses reference
                        // equality here and removes exactly the entry just found.
                        logs.Remove(foundLog);
                        syncLogs[i].counter++;
                        // On mismatch, the player's log list is removed so no more logs are taken
                        // from them, and every machine is told to treat that faction as
                        // disconnected from the next execution tick.
                        if(!syncLogs[i].Match(foundLog, player.connectionToClient.connectionId)) {
                            clientSyncLogs.Remove(player.connectionToClient.connectionId);
                            RpcOnPlayerDisconnected(NextExecutionTick, player.FactionId);
                        }
                    }
                }
            }

            // With 3 players, 2 comparisons are needed. A host log for a tick that some client has
            // not reported yet stays for a later call.
            if(syncLogs[i].counter >= Room.numPlayers - 1) {
                syncLogs.RemoveAt(i);
            }
            else
                i++;
        }
    }

    [Server]
    public void RecieveClientLog(int playerId, int tick, string log) {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::RecieveClientLog(System.Int32,System.Int32,System.String)' called when server was not active");
            return;
        }

        if(clientSyncLogs.TryGetValue(playerId, out List<SyncLog> val)) {
            val.Add(new SyncLog(log, tick));
        }
    }

    [Server]
    public void RecieveClientLog(int playerId, int tick, byte[] bytes) {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::RecieveClientLog(System.Int32,System.Int32,System.Byte[])' called when server was not active");
            return;
        }

        if(clientSyncLogs.ContainsKey(playerId)) {
            RecieveClientLog(playerId, tick, UnicodeEncoding.ASCII.GetString(bytes));
        }
    }

    #region Unit

    [Server]
    private void RegisterUnit(Unit u) {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::RegisterUnit(Unit)' called when server was not active");
            return;
        }

        // UnregisterUnit removes these same four handlers when the unit dies.
        u.cbOnDeath += UnregisterUnit;

        u.requestModifierAction += HandleModifierAction;

        // A transform can change which components the unit has, so component handlers are removed
        // before it and added again after it.
        u.cbOnBeforeTransform += OnUnitBeforeTransform;
        u.cbOnAfterTransform += OnUnitAfterTransform;

        RegisterComponents(u);
    }

    [Server]
    private void UnregisterUnit(Unit u) {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::UnregisterUnit(Unit)' called when server was not active");
            return;
        }

        u.cbOnDeath -= UnregisterUnit;

        u.requestModifierAction -= HandleModifierAction;

        u.cbOnBeforeTransform -= OnUnitBeforeTransform;
        u.cbOnAfterTransform -= OnUnitAfterTransform;
    }

    [Server]
    private void OnUnitBeforeTransform(Unit u, string oldType) {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::OnUnitBeforeTransform(Unit,System.String)' called when server was not active");
            return;
        }

        UnregisterComponents(u);
    }

    [Server]
    private void OnUnitAfterTransform(Unit u, string oldType) {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::OnUnitAfterTransform(Unit,System.String)' called when server was not active");
            return;
        }

        RegisterComponents(u);
    }

    [Server]
    private void RegisterComponents(Unit u) {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::RegisterComponents(Unit)' called when server was not active");
            return;
        }

        if(u.HasAttack()) {
            u.requestHitChance += HandleHitRequest;
        }

        if(!u.HasClassification(UnitClass.Caravan)) {
            if(u.TryGetComponent(out Transporter transporter)) {
                transporter.requestSteal += HandleStealRequest;
            }
        }

        if(u.TryGetComponent(out Critter c)) {
            c.requestWander += RequestWander;
        }
    }

    [Server]
    private void UnregisterComponents(Unit u) {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::UnregisterComponents(Unit)' called when server was not active");
            return;
        }

        // Uses the same conditions as RegisterComponents, so each handler added there is removed
        // here as long as the unit has not changed in between.
        if(u.HasAttack()) {
            u.requestHitChance -= HandleHitRequest;
        }

        if(!u.HasClassification(UnitClass.Caravan)) {
            if(u.TryGetComponent(out Transporter transporter)) {
                transporter.requestSteal -= HandleStealRequest;
            }
        }

        if(u.TryGetComponent(out Critter c)) {
            c.requestWander -= RequestWander;
        }
    }

    #endregion
    #region Building

    [Server]
    private void RegisterBuilding(Building b) {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::RegisterBuilding(Building)' called when server was not active");
            return;
        }

        if(b.complete)
            OnBuildingCompleted(b);
        else
            b.cbOnComplete += OnBuildingCompleted;
        b.cbOnDestroy += UnregisterBuilding;
    }

    [Server]
    private void UnregisterBuilding(Building b) {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::UnregisterBuilding(Building)' called when server was not active");
            return;
        }

        if(b.complete) {
            b.requestWhichAnimalToTakeCareOf -= HandleWhichAnimalToTakeCareOfRequest;
            b.requestWorkerRecieveJob -= HandleWorkerRecieveJobRequest;
            UnregisterComponents(b);
        }
        else {
            b.cbOnComplete -= OnBuildingCompleted;
        }
        b.cbOnDestroy -= UnregisterBuilding;
    }

    [Server]
    private void OnBuildingCompleted(Building b) {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::OnBuildingCompleted(Building)' called when server was not active");
            return;
        }

        b.requestWhichAnimalToTakeCareOf += HandleWhichAnimalToTakeCareOfRequest;
        b.requestWorkerRecieveJob += HandleWorkerRecieveJobRequest;

        RegisterComponents(b);
    }

    [Server]
    private void RegisterComponents(Building b) {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::RegisterComponents(Building)' called when server was not active");
            return;
        }

    }

    [Server]
    private void UnregisterComponents(Building b) {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::UnregisterComponents(Building)' called when server was not active");
            return;
        }

    }

    #endregion
    #region Projectile

    [Server]
    private void RegisterProjectile(Projectile p) {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::RegisterProjectile(Projectile)' called when server was not active");
            return;
        }

        p.requestProjectileHit += HandleProjectileHit;
    }

    [Server]
    private void RegisterEffect(Effect e) {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::RegisterEffect(Effect)' called when server was not active");
            return;
        }

        e.requestDamage += EffectDealDamage;
        e.cbOnDestroyed += UnregisterEffect;
    }

    [Server]
    private void UnregisterEffect(Effect e) {
        if(!NetworkServer.active) {
            Debug.LogWarning("[Server] function 'System.Void NetworkSynchronizationSystem::UnregisterEffect(Effect)' called when server was not active");
            return;
        }

        e.requestDamage -= EffectDealDamage;
        e.cbOnDestroyed -= UnregisterEffect;
    }

    #endregion

    #region Building RPCs

    [ClientRpc]
    public void RpcPlaceBuilding(int execTick, int playerId, string type, int x, int y, bool rotated) {
        EnqueueAction(new Order_PlaceBuilding(execTick, playerId, type, World.me.GetTile(x, y), rotated));
    }

    [ClientRpc]
    public void RpcPlaceBuildingModed(int execTick, int playerId, string type, int x, int y, bool rotated, byte mode) {
        EnqueueAction(new Order_PlaceBuilding(execTick, playerId, type, World.me.GetTile(x, y), rotated, mode));
    }

    [ClientRpc]
    public void RpcPlaceTilework(int execTick, int playerId, string type, int x, int y) {
        EnqueueAction(new Order_PlaceTilework(execTick, playerId, type, World.me.GetTile(x, y)));
    }

    [ClientRpc]
    public void RpcCancelPlanAt(int execTick, int playerId, int x, int y) {
        EnqueueAction(new Order_CancelPlan(execTick, playerId, World.me.GetTile(x, y)));
    }

    [ClientRpc]
    public void RpcDestroyBuildingAt(int execTick, int playerId, int x, int y) {
        // The building is read from the tile when the RPC arrives, not at the execution tick.
        EnqueueAction(new Order_DestroyBuilding(execTick, playerId, World.me.GetTile(x, y).building));
    }

    [ClientRpc]
    public void RpcDestroyTileworkAt(int execTick, int playerId, int x, int y) {
        EnqueueAction(new Order_DestroyTilework(execTick, playerId, World.me.GetTile(x, y).tilework));
    }

    #endregion
    #region Unit RPCs

    [ClientRpc]
    public void RpcIssueMoveOrder(int execTick, int playerId, int[] unitIndexes, int x, int y, bool attackMove, string formationShape, int dir) {
        // The direction is sent as an int and cast back to Direction on the receiving side.
        EnqueueAction(new Order_Move(execTick, playerId, Misc.ConvertIndexesToUnits(unitIndexes), World.me.GetTile(x, y), attackMove, formationShape, (Direction)dir));
    }

    [ClientRpc]
    public void RpcIssueMoveSingleUnitOrder(int execTick, int playerId, int unitIndex, int x, int y, bool attackMove) {
        // If the unit id no longer resolves on this machine, the order is dropped there without
        // any message.
        if(World.me.idManager.TryGet(unitIndex, out Unit u)) {
            EnqueueAction(new Order_MoveSingleUnit(execTick, playerId, u, World.me.GetTile(x, y), attackMove));
        }
    }

    [ClientRpc]
    public void RpcIssueAttackOrder(int execTick, int playerId, int[] unitIndexes, int wId) {
        if(World.me.idManager.TryGet(wId, out Widget w)) {
            EnqueueAction(new Order_Attack(execTick, playerId, Misc.ConvertIndexesToUnits(unitIndexes), w));
        }
    }

    [ClientRpc]
    public void RpcFacingOrder(int execTick, int playerId, int[] unitIndexes, int facing) {
        EnqueueAction(new Order_Rotate(execTick, playerId, Misc.ConvertIndexesToUnits(unitIndexes), facing));
    }

    [ClientRpc]
    public void RpcStopOrder(int execTick, int playerId, int[] unitIndexes) {
        EnqueueAction(new Order_Stop(execTick, playerId, Misc.ConvertIndexesToUnits(unitIndexes)));
    }

    [ClientRpc]
    public void RpcCastAbility(int execTick, int playerId, int casterIndex, int abilityIndex, int x, int y, int targetIndex) {
        Unit target = null;
        if(World.me.idManager.TryGet(casterIndex, out Unit caster)) {
            // A target index of -1 means the spell has no unit target, and it is queued with a
            // null target.
            if(targetIndex == -1 ||
                World.me.idManager.TryGet(targetIndex, out target)) {
                EnqueueAction(new Order_CastSpell(execTick, playerId, caster, abilityIndex, World.me.GetTile(x, y), target));
            }
        }
    }

    #endregion
    #region Building RPCs

    [ClientRpc]
    public void RpcTrainUnit(int execTick, int playerId, string ut, int buildingIndex, bool heldShift) {
        // Orders aimed at a building that no longer resolves by id are dropped on that machine.
        if(World.me.idManager.TryGet(buildingIndex, out Building b)) {
            EnqueueAction(new Order_TrainUnit(execTick, playerId, b, ut, heldShift));
	    }
    }

    [ClientRpc]
    public void RpcTrainUnitCancel(int execTick, int playerId, int buildingIndex, int queuePosition) {
        if(World.me.idManager.TryGet(buildingIndex, out Building b)) {
            EnqueueAction(new Order_CancelTraining(execTick, playerId, b, queuePosition));
        }
    }

    [ClientRpc]
    public void RpcReleaseCaravan(int execTick, int playerId, int buildingIndex) {
        if(World.me.idManager.TryGet(buildingIndex, out Building b)) {
            EnqueueAction(new Order_ReleaseCaravan(execTick, playerId, b));
        }
    }

    [ClientRpc]
    public void RpcTransferCaravanWare(int execTick, int playerId, int buildingIndex, int val, int ware) {
        if(World.me.idManager.TryGet(buildingIndex, out Building b)) {
            // The RPC carries the amount before the ware, while the order takes the ware first.
            EnqueueAction(new Order_TransferCaravanWare(execTick, playerId, b, (Ware)ware, val));
        }
    }

    [ClientRpc]
    public void RpcToggleCommandButton(int execTick, int playerId, int buildingIndex, byte whichButton) {
        if(World.me.idManager.TryGet(buildingIndex, out Building b)) {
            EnqueueAction(new Order_ToggleBuildingButton(execTick, playerId, b, whichButton));
        }
    }

    [ClientRpc]
    public void RpcToggleWare(int execTick, int playerId, int buildingIndex, int wareIndex) {
        if(World.me.idManager.TryGet(buildingIndex, out Building b)) {
            EnqueueAction(new Order_ToggleWare(execTick, playerId, b, (Ware)wareIndex));
        }
    }

    [ClientRpc]
    public void RpcSetRallyPoint(int execTick, int playerId, int buildingIndex, int x, int y) {
        if(World.me.idManager.TryGet(buildingIndex, out Building b)) {
            EnqueueAction(new Order_SetRallyPoint(execTick, playerId, b, World.me.GetTile(x, y)));
        }
    }

    [ServerCallback]
    private void RequestTradeWares(Faction f, Ware w, int count, int price, bool sell) {
        if(!NetworkServer.active)
            return;

        RpcTradeWares(NextExecutionTick, f.Id, (int)w, count, price, sell);
    }

    [ClientRpc]
    public void RpcTradeWares(int execTick, int playerId, int w, int count, int price, bool sell) {
        EnqueueAction(new Order_TradeWares(execTick, playerId, (Ware)w, count, price, sell));
    }

    [ClientRpc]
    public void RpcWareDistributionChange(int execTick, int playerId, string type, int ware, byte value) {
        EnqueueAction(new Order_ChangeWareDistribution(execTick, playerId, type, (Ware)ware, value));
    }

    [ClientRpc]
    public void RpcTaxesChange(int execTick, int playerId, int newRate) {
        EnqueueAction(new Order_ChangeTaxRate(execTick, playerId, newRate));
    }

    [ClientRpc]
    public void RpcRationsChange(int execTick, int playerId, int newRate) {
        EnqueueAction(new Order_ChangeRations(execTick, playerId, newRate));
    }

    [ClientRpc]
    public void RpcConductResearch(int execTick, int playerId, int research) {
        EnqueueAction(new Order_ConductResearch(execTick, playerId, (Research)research));
    }

    [ClientRpc]
    public void RpcSetWorkerSlots(int execTick, int playerId, int buildingIndex, int val) {
        if(World.me.idManager.TryGet(buildingIndex, out Building b)) {
            EnqueueAction(new Order_SetWorkerSlots(execTick, playerId, b, val));
        }
    }

    [ClientRpc]
    public void RpcReleaseSoldier(int execTick, int playerId, int buildingIndex, bool isRanged) {
        if(World.me.idManager.TryGet(buildingIndex, out Building b)) {
            EnqueueAction(new Order_ReleaseSoldier(execTick, playerId, b, isRanged));
        }
    }
    #endregion
    #region SocialTree RPCs

    [ClientRpc]
    public void RpcInteractWith(int execTick, int playerId, int targetId, int type) {
        EnqueueAction(new Order_InteractWith(execTick, playerId, targetId, (InteractionType)type));
    }

    [ClientRpc]
    public void RpcFinishInteraction(int execTick, int playerId, bool accept) {
        EnqueueAction(new Order_FinishInteraction(execTick, playerId, accept));
    }
    #endregion
    #region Event RPCs

    [ClientRpc]
    public void RpcDelayDeclaration(int execTick, int playerId, int id) {
        EnqueueAction(new Order_DelayDeclaration(execTick, playerId, id));
    }
    #endregion
    #region Ping RPCs

    [ClientRpc]
    public void RpcSendPing(int execTick, int playerId, int x, int y) {
        EnqueueAction(new Order_SendPing(execTick, playerId, World.me.GetTile(x, y)));
    }
    #endregion

    #region Unit Requests

    [ServerCallback]
    private void HandleHitRequest(Unit u, Widget enemy) {
        if(!NetworkServer.active)
            return;

        if(!u.HasAttack()) {
            Debug.LogError($"{u.Id} requested hit chance without having any attack");
            return;
        }
        if(u.attack.isRanged) {
            // Ranged units fire a projectile when hidden or not adjacent to the enemy; otherwise
            // they fall through to direct damage like melee units.
            if(u.IsHidden || !enemy.IsAdjacentTo(u)) {
                Tile shootAt = enemy.GetFightInitiationTile();
                // On a miss, the aim is replaced by a random tile chosen from the attacker's
                // maximum range, its tile, the original aim and the enemy.
                if(Random.value <= Constants.GetProjectileMissChance(u))
                    shootAt = Misc.RandomProjectileTarget(u.attack.max_range, u.tile, shootAt, enemy);

                // The last flag is true when the enemy has no movement.
                RpcCreateProjectileAt(NextExecutionTick, u.Id, shootAt.X, shootAt.Y, !enemy.HasMovement());
                return;
            }
        }

        // Morale loss is computed and sent before the damage, and only when it is above zero.
        byte lostMorale = enemy.CalculateMoraleReductionFrom(u);
        if(lostMorale > 0)
            RpcDecreaseMorale(NextExecutionTick, enemy.Id, lostMorale);

        RpcUnitDamageWidget(NextExecutionTick, u.Id, enemy.Id, enemy.CalculateDamageTakenFrom(u));
    }

    [ClientRpc]
    private void RpcUnitDamageWidget(int execTick, int attackerId, int defenderId, byte damageTaken) {
        if(World.me.idManager.TryGet(attackerId, out Unit attacker) && World.me.idManager.TryGet(defenderId, out Widget defender)) {
            EnqueueAction(new Request_UnitDamageWidget(execTick, attacker, defender, damageTaken));
        }
    }

    [ClientRpc]
    private void RpcDecreaseMorale(int execTick, int unitIndex, byte lostMorale) {
        if(World.me.idManager.TryGet(unitIndex, out Unit u)) {
            // Morale loss is applied as a Demoralize buff, with lostMorale passed as its final
            // argument.
            EnqueueAction(new Request_AddBuff(execTick, u, "Demoralize", 2400, 0, lostMorale));
        }
    }

    [ClientRpc]
    private void RpcCower(int execTick, int unitIndex) {
        if(World.me.idManager.TryGet(unitIndex, out Unit u)) {
            EnqueueAction(new Request_Cower(execTick, u));
        }
    }

    [ClientRpc]
    private void RpcUnitDamageStructure(int execTick, int attackerId, int defenderId, int x, int y) {
        Tile t = World.me.GetTile(x, y);
        Structure struc = null;
        if(t.tilework?.Id == defenderId) {
            struc = t.tilework;
        }
        else if(t.building?.Id == defenderId) {
            struc = t.building;
        }
        if(struc != null && World.me.idManager.TryGet(attackerId, out Unit u)) {
            EnqueueAction(new Request_UnitDamageStructure(execTick, u, struc));
        }
    }

    [ClientRpc]
    private void RpcCreateProjectileAt(int execTick, int sourceId, int x, int y, bool fireArrow) {
        if(World.me.idManager.TryGet(sourceId, out Unit u)) {
            EnqueueAction(new Request_CreateProjectile(execTick, World.me.GetTile(x, y), u, fireArrow));
        }
    }

    [ServerCallback]
    private void HandleProjectileHit(Projectile p) {
        if(!NetworkServer.active)
            return;

        p.requestProjectileHit -= HandleProjectileHit;
        if(p.TryGetTarget(out Widget target)) {
            // The target counts as a building only when it is the building standing on its own
            // tile; then the projectile's ranged attack value is sent as the damage.
            if(target.tile.building == target) {
                RpcProjectileHitBuilding(NextExecutionTick, p.Id, target.Id, p.attack.ranged);
            }
            else {
                byte lostMorale = target.CalculateMoraleReductionFrom(p);
                if(lostMorale > 0)
                    RpcDecreaseMorale(NextExecutionTick, target.Id, lostMorale);

                RpcProjectileHitUnit(NextExecutionTick, p.Id, target.Id, target.CalculateDamageTakenFrom(p));
                // Whether the target cowers is decided here on the server, and only a positive
                // result is broadcast.
                if(target.CalculateCowerChanceFrom(p)) {
                    RpcCower(NextExecutionTick, target.Id);
                }
            }
        }
    }

    [ClientRpc]
    private void RpcProjectileHitUnit(int execTick, int projectileId, int unitId, byte damageTaken) {
        if(World.me.idManager.TryGet(projectileId, out Projectile p)) {
            if(World.me.idManager.TryGet(unitId, out Unit u)) {
                EnqueueAction(new Request_ProjectileHitUnit(execTick, p, u, damageTaken));
            }
            else {
                Debug.LogError($"Unit {unitId} not found");
            }
        }
        else {
            Debug.LogError($"Projectile {projectileId} not found");
        }
    }

    [ClientRpc]
    private void RpcProjectileHitBuilding(int execTick, int projectileId, int buildingId, byte damageTaken) {
        if(World.me.idManager.TryGet(projectileId, out Projectile p)) {
            if(World.me.idManager.TryGet(buildingId, out Building b)) {
                EnqueueAction(new Request_ProjectileHitBuilding(execTick, p, b, damageTaken));
            }
            else {
                Debug.LogError($"Building {buildingId} not found");
            }
        }
        else {
            Debug.LogError($"Projectile {projectileId} not found");
        }
    }

    [ServerCallback]
    private void EffectDealDamage(Unit u, int damage) {
        if(!NetworkServer.active)
            return;

        RpcEffectDealDamage(NextExecutionTick, u.Id, u.CalculateDamageTakenFrom(damage, true));
    }

    [ClientRpc]
    private void RpcEffectDealDamage(int execTick, int unitIndex, byte damageTaken) {
        if(World.me.idManager.TryGet(unitIndex, out Unit u)) {
            EnqueueAction(new Request_SubstractHitpoint(execTick, u, true, damageTaken));
        }
    }

    [ServerCallback]
    private void OnPlayerDisconnected(NetworkConnection conn) {
        if(!NetworkServer.active)
            return;

        for(int i = 0; i < Room.Players.Count; i++) {
            if(Room.Players[i].connectionToClient == conn) {
                RpcOnPlayerDisconnected(NextExecutionTick, Room.Players[i].FactionId);
                return;
            }
        }
    }

    [ClientRpc]
    private void RpcOnPlayerDisconnected(int execTick, int playerId) {
        if(Faction.localFactionId == playerId) {
            FindObjectOfType<UIController>().desyncNotification.SetActive(true);
            Instantiate(Resources.Load("HandPrefabs/HandPrefab"), transform.parent);
        }
        else {
            EnqueueAction(new ChangeFactionState(execTick, playerId, false));
        }
    }

    [ServerCallback]
    public void SetGameSpeed(float gameSpeed) {
        if(!NetworkServer.active)
            return;

        RpcSetGameSpeed(gameSpeed);
    }

    [ClientRpc]
    public void RpcSetGameSpeed(float gameSpeed) {
        speedModifier = gameSpeed;
        World.me.SendGenericNotification($"Game speed changed to {gameSpeed}x...");
    }

    [ServerCallback]
    private void HandleModifierAction(Unit affected, Modifier modifier) {
        if(!NetworkServer.active)
            return;

        switch(modifier.type) {
            case ModifierType.HPChangeLethal:
            case ModifierType.HPChangeNonLethal:
                // Non-lethal damage is skipped once the unit is at 1 hitpoint; lethal damage
                // always goes through.
                if(modifier.type == ModifierType.HPChangeNonLethal && affected.Hitpoints == 1)
                    break;

                RpcSubstractHitpoint(NextExecutionTick, affected.Id, modifier.type == ModifierType.HPChangeLethal, affected.CalculateDamageTakenFrom((int)modifier.value, true));
                break;
            case ModifierType.Disease:
                // A unit that already has a disease, or whose computed damage would be zero, does
                // not spread the disease further.
                if(affected.HasModifier(ModifierType.Disease))
                    break;
                if(affected.CalculateDamageTakenFrom((int)modifier.value, true) <= 0)
                    break;

                RpcSpreadDisease(NextExecutionTick, affected.Id, affected.GetBuffWithModifier(ModifierType.Disease));
                break;
            case ModifierType.DieAt1Hitpoint:
                if(affected.Hitpoints == 1) {
                    // The modifier value is read per thousand: a value of 250 gives a 25% chance
                    // to kill a unit at 1 hitpoint.
                    if(Random.value < modifier.value / 1000.0f) {
                        RpcKillUnit(NextExecutionTick, affected.Id);
                    }
                }
                break;
        }
    }

    [ClientRpc]
    private void RpcSubstractHitpoint(int execTick, int unitIndex, bool lethal, byte amount) {
        if(World.me.idManager.TryGet(unitIndex, out Unit u)) {
            EnqueueAction(new Request_SubstractHitpoint(execTick, u, lethal, amount));
        }
    }

    [ClientRpc]
    private void RpcKillUnit(int execTick, int unitIndex) {
        if(World.me.idManager.TryGet(unitIndex, out Unit u)) {
            EnqueueAction(new Request_KillUnit(execTick, u));
        }
    }

    [ClientRpc]
    private void RpcSpreadDisease(int execTick, int unitIndex, string buff) {
        if(World.me.idManager.TryGet(unitIndex, out Unit u)) {
            EnqueueAction(new Request_AddBuff(execTick, u, buff, 4800, 60, 1));
        }
    }

    [ServerCallback]
    private void HandleWorkerRecieveJobRequest(Building b, Unit u, Job job, int jobIndex) {
        if(!NetworkServer.active)
            return;

        if(job == null) {
            Debug.LogError("HandleWorkerRecieveJobRequest: job is null.");
            return;
        }

        if(job.type == JobType.Tree_Plant) {
            // Tree planting needs all of its work tiles, sent as two parallel coordinate arrays.
            int[] workTilesX = new int[job.workTiles.Count];
            int[] workTilesY = new int[job.workTiles.Count];
            for(int i = 0; i < workTilesX.Length; i++) {
                workTilesX[i] = job.workTiles[i].X;
                workTilesY[i] = job.workTiles[i].Y;
            }
            // jobIndex goes through a byte cast, so only values 0–255 arrive unchanged.
            RpcWorkerRecieveJobRequest2(NextExecutionTick, u.Id, (byte)jobIndex, workTilesX, workTilesY);
        }
        else {
            // A missing work tile or doodad tile is sent as -1, -1.
            RpcWorkerRecieveJobRequest(NextExecutionTick, u.Id, (byte)jobIndex, job.workTile != null ? job.workTile.X : -1, job.workTile != null ? job.workTile.Y : -1, job.targetDoodad != null ? job.targetDoodad.tile != null ? job.targetDoodad.tile.X : -1 : -1, job.targetDoodad != null ? job.targetDoodad.tile != null ? job.targetDoodad.tile.Y : -1 : -1);
        }
    }

    [ClientRpc]
    private void RpcWorkerRecieveJobRequest(int execTick, int unitIndex, byte jobIndex, int workTileX, int workTileY, int doodadX, int doodadY) {
        if(World.me.idManager.TryGet(unitIndex, out Unit u)) {
            // The doodad is only looked up when its x is non-negative, and then read from its tile
            // on this machine.
            EnqueueAction(new Request_NewJob(execTick, u, jobIndex, World.me.GetTile(workTileX, workTileY), doodadX >= 0 ? World.me.GetTile(doodadX, doodadY).doodad : null, null));
        }
    }

    [ClientRpc]
    private void RpcWorkerRecieveJobRequest2(int execTick, int unitIndex, byte jobIndex, int[] workTilesX, int[] workTilesY) {
        if(World.me.idManager.TryGet(unitIndex, out Unit u)) {
            List<Tile> workTiles = new List<Tile>();
            for(int i = 0; i < workTilesX.Length; i++) {
                workTiles.Add(World.me.GetTile(workTilesX[i], workTilesY[i]));
            }
            EnqueueAction(new Request_NewJob(execTick, u, jobIndex, null, null, workTiles));
        }
    }

    [ServerCallback]
    private void HandleWhichAnimalToTakeCareOfRequest(Building b, Unit u, List<byte> whichAnimalsToTakeCareOf) {
        if(!NetworkServer.active)
            return;

        if(whichAnimalsToTakeCareOf == null || whichAnimalsToTakeCareOf.Count == 0) {
            Debug.LogError("HandleWhichAnimalToFeedRequest: whichAnimalsToFeed is null or empty.");
            return;
        }

        // The integer Random.Range excludes its upper bound, so each list index from 0 to Count-1
        // is equally likely.
        byte whichCategory = whichAnimalsToTakeCareOf[Random.Range(0, whichAnimalsToTakeCareOf.Count)];
        RpcWhichAnimalToTakeCareOf(NextExecutionTick, u.Id, whichCategory);
    }

    [ClientRpc]
    private void RpcWhichAnimalToTakeCareOf(int execTick, int unitIndex, byte whichAnimal) {
        if(World.me.idManager.TryGet(unitIndex, out Unit u)) {
            EnqueueAction(new Request_AnimalCare(execTick, u, whichAnimal));
        }
    }

    [ServerCallback]
    private void HandleStealRequest(Unit u, Building b) {
        if(!NetworkServer.active)
            return;

        Dictionary<Ware, int> stolenWares = Transporter.GetStolenWares(b);

        int[] wareKeys = null, wareAmounts = null;
        if(stolenWares != null && stolenWares.Count > 0) {
            wareKeys = new int[stolenWares.Count];
            wareAmounts = new int[stolenWares.Count];

            int i = 0;
            foreach(Ware w in stolenWares.Keys) {
                wareKeys[i] = (int)w;
                wareAmounts[i] = stolenWares[w];

                i++;
            }
        }

        RpcSteal(NextExecutionTick, u.Id, b.Id, wareKeys, wareAmounts);
    }

    [ClientRpc]
    private void RpcSteal(int execTick, int unitIndex, int buildingIndex, int[] wareKeys, int[] wareAmounts) {
        if(World.me.idManager.TryGet(buildingIndex, out Building b) && World.me.idManager.TryGet(unitIndex, out Unit u)) {
            Dictionary<Ware, int> stolenWares = new Dictionary<Ware, int>();
            if(wareKeys != null && wareAmounts != null) {
                for(int i = 0; i < wareKeys.Length; i++) {
                    // Keys and amounts pair up by position. Null arrays become an empty
                    // dictionary, so the steal request is queued either way.
                    stolenWares.Add((Ware)wareKeys[i], wareAmounts[i]);
                }
            }
            EnqueueAction(new Request_StealWares(execTick, u, b, stolenWares));
        }
    }

    [ServerCallback]
    private void ConjureCast(Tile on, Ware ware, short min, short max) {
        if(!NetworkServer.active)
            return;

        // Random.Range with these shorts uses the integer overload, so the maximum is excluded:
        // min 5 and max 10 give 5 to 9.
        RpcConjureCast(NextExecutionTick, on.building.Id, (int)ware, Random.Range(min, max));
    }

    [ClientRpc]
    private void RpcConjureCast(int execTick, int buildingIndex, int ware, int value) {
        if(World.me.idManager.TryGet(buildingIndex, out Building b)) {
            EnqueueAction(new Request_CreateWare(execTick, b, (Ware)ware, (short)value));
        }
    }

    [ServerCallback]
    private void DrainLifeCast(Unit caster, Unit target, int amount) {
        if(!NetworkServer.active)
            return;

        RpcDrainLifeCast(NextExecutionTick, caster.Id, target.Id, target.CalculateDamageTakenFrom(amount, true));
    }

    [ClientRpc]
    private void RpcDrainLifeCast(int execTick, int casterIndex, int targetIndex, byte dmg) {
        if(World.me.idManager.TryGet(casterIndex, out Unit caster) && World.me.idManager.TryGet(targetIndex, out Unit target)) {
            EnqueueAction(new Request_DrainLife(execTick, caster, target, dmg));
        }
    }

    [ServerCallback]
    private void RequestWander(Unit u) {
        if(!NetworkServer.active)
            return;

        // Candidates lie within radius 4 of the unit and must have a positive movement cost and at
        // least one edge; null entries are dropped.
        Tile[] possibilities = World.me.GetCircle(u.tile, 4, (t) => {
            return t.MovementCost > 0 && t.edges != null && t.edges.Count > 0;
        }).Where(t => t != null).ToArray();

        if(possibilities.Length > 0) {
            //Get a random index from possible options
            Tile randomTarget = possibilities[Random.Range(0, possibilities.Length)];
            RpcWander(NextExecutionTick, u.Id, randomTarget.X, randomTarget.Y);
        }
    }

    [ClientRpc]
    private void RpcWander(int execTick, int uIndex, int x, int y) {
        if(World.me.idManager.TryGet(uIndex, out Unit u)) {
            EnqueueAction(new Request_Move(execTick, u, World.me.GetTile(x, y)));
        }
    }

    [ServerCallback]
    private void CreateNewEvent(Faction faction, Event newEvent) {
        if(!NetworkServer.active)
            return;

        // The choice is initialised here so any random picks it makes are taken once and shipped
        // to every machine.
        if(newEvent.choices.Count == 1) {
            Event.Choice c = newEvent.choices[0];
            c.Initiliaze(faction, out var locations, out var stringValues, out var units);

            int[] xCoords = null;
            int[] yCoords = null;
            if(locations != null) {
                xCoords = new int[locations.Count];
                yCoords = new int[locations.Count];

                for(int i = 0; i < yCoords.Length; i++) {
                    xCoords[i] = locations[i].X;
                    yCoords[i] = locations[i].Y;
                }
            }

            int[] unitIds = null;
            if(units != null) {
                unitIds = new int[units.Length];
                for(int i = 0; i < units.Length; i++) {
                    unitIds[i] = units[i].Id;
                }
            }

            RpcTriggerEvent(NextExecutionTick, faction.Id, newEvent.name, xCoords, yCoords, stringValues, unitIds);
	    }
        else if(newEvent.choices.Count > 1) {
            RpcCreateNewEvent(NextExecutionTick, faction.Id, newEvent.name);
	    }
    }

    [ClientRpc]
    private void RpcCreateNewEvent(int execTick, int factionId, string eventName) {
        EnqueueAction(new Request_NewEvent(execTick, Faction.AllFactions[factionId], World.me.eventManager.GetEvent(eventName)));
    }

    [ClientRpc]
    private void RpcTriggerEvent(int execTick, int factionId, string eventName, int[] xCoords, int[] yCoords, string[] stringValues, int[] unitIds) {
        List<Tile> locations = null;
        if(xCoords != null && yCoords != null) {
            locations = new List<Tile>();
            for(int i = 0; i < xCoords.Length; i++) {
                locations.Add(World.me.GetTile(xCoords[i], yCoords[i]));
            }
        }

        Unit[] units = null;
        if(unitIds != null) {
            units = new Unit[unitIds.Length];
            for(int i = 0; i < units.Length; i++) {
                // An id that does not resolve leaves null in its slot; the array keeps its length
                // so unit positions stay aligned.
                World.me.idManager.TryGet(unitIds[i], out units[i]);
            }
        }

        EnqueueAction(new Request_TriggerEvent(execTick, factionId, World.me.eventManager.GetEvent(eventName), locations, stringValues, units));
    }

    [ServerCallback]
    private void HandleChoiceMade(Faction faction, int i) {
        if(!NetworkServer.active)
            return;

        if(faction.CurrentEvent == null)
            return;

        faction.CurrentEvent.choices[i].Initiliaze(faction, out var locations, out var stringValues, out var units);

        int[] xCoords = null;
        int[] yCoords = null;
        if(locations != null) {
            xCoords = new int[locations.Count];
            yCoords = new int[locations.Count];

            for(int j = 0; j < yCoords.Length; j++) {
                xCoords[j] = locations[j].X;
                yCoords[j] = locations[j].Y;
            }
        }

        int[] unitIds = null;
        if(units != null) {
            unitIds = new int[units.Length];
            for(int j = 0; j < units.Length; j++) {
                unitIds[j] = units[j].Id;
            }
        }

        RpcTriggerChoice(NextExecutionTick, faction.Id, i, xCoords, yCoords, stringValues, unitIds);
    }

    [ClientRpc]
    private void RpcTriggerChoice(int execTick, int factionId, int choice, int[] xCoords, int[] yCoords, string[] stringValues, int[] unitIds) {
        List<Tile> locations = null;
        if(xCoords != null) {
            locations = new List<Tile>();

            for(int i = 0; i < xCoords.Length; i++) {
                locations.Add(World.me.GetTile(xCoords[i], yCoords[i]));
            }
        }

        Unit[] units = null;
        if(unitIds != null) {
            units = new Unit[unitIds.Length];
            for(int i = 0; i < units.Length; i++) {
                World.me.idManager.TryGet(unitIds[i], out units[i]);
            }
        }

        EnqueueAction(new Request_TriggerEventChoice(execTick, factionId, choice, locations, stringValues, units));
    }

    [ServerCallback]
    private void HandleChangeWeather() {
        if(!NetworkServer.active)
            return;

        Weather w = WeightedProbability.GetRandomItem(World.me.eventManager.weatherProbabilities);
        if(World.me.Weather != w) {
            RpcChangeWeather(NextExecutionTick, (int)w);
        }
    }

    [ClientRpc]
    private void RpcChangeWeather(int execTick, int weather) {
        EnqueueAction(new Request_ChangeWeather(execTick, (Weather)weather));
    }
    #endregion
}
