/*
 * Acts as the per-player lobby object in a Mirror networked game: each instance syncs a Steam id
 * and name, a ready flag and a faction slot, and its hooks raise the static OnReadyStatusUpdated
 * so lobby UI can refresh. The owning client binds the ready button to a server command that
 * toggles the flag. When the server announces a map, the owning client either selects its local
 * copy or requests it, then subscribes to the NetworkTransmitter's completion event to load the
 * bytes. Saved games arrive by a similar path. After a map or save is loaded, the client asks the
 * server to resend lobby data. The class also forwards synchronization responses and chunked debug
 * logs to NetworkSynchronizationSystem.
 */
using Steamworks;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Mirror;
using Newtonsoft.Json;

public class NetworkPlayerLOA : NetworkBehaviour
{
    // define events
    public static Action OnReadyStatusUpdated;

    // variables
    [SyncVar(hook = nameof(HandleSteamIdUpdated))]
    ulong SteamId;
    /// <summary>
    /// Filled on each client by HandleSteamIdUpdated from the Steam persona of the synced id.
    /// </summary>
    [SyncVar]
    public string SteamName;
    /// <summary>
    /// Changed only on the server by CmdReadyUp; the hook then raises OnReadyStatusUpdated on every
    /// client.
    /// </summary>
    [SyncVar(hook = nameof(HandleReadyStatusUpdated))]
    public bool IsReady = false;
    /// <summary>
    /// Index into the current map's factions array; the hook writes SteamName into that faction's
    /// name.
    /// </summary>
    [SyncVar(hook = nameof(HandleRecievedId))]
    public int FactionId;

    /// <summary>
    /// A plain field rather than a SyncVar, so each instance only knows it is the host if this is
    /// set locally.
    /// </summary>
    bool isHost = false;

    NetworkManagerLOA Room
    {
        get
        {
            return NetworkManagerLOA.Room;
        }
    }

    public bool IsHost
    {
        get
        {
            return isHost;
        }
        set
        {
            isHost = value;
            // Setting true enables the ready button and the forward button; setting false leaves
            // both as they were.
            if (value)
            {
                // These lookups are not null-checked, so MenuController and MapHandler must exist
                // when IsHost is set true.
                MenuController menuController = FindObjectOfType<MenuController>();
                FindObjectOfType<MapHandler>().readyBtn.interactable = true;
                menuController.forwardButton.gameObject.SetActive(true);
            }
        }
    }

    // Called when user has client authority over this object
    // Handles events where this client is changing something that will gets synchronized to server
    public override void OnStartAuthority()
    {
        MenuController menuController = FindObjectOfType<MenuController>();
        MapHandler map = FindObjectOfType<MapHandler>();
        if (menuController)
        {
            // Only the owning client binds the button, so a click sends a command for this
            // player's own object.
            map.readyBtn.onClick.AddListener(() =>
            {
                CmdReadyUp();
            });
            menuController.forwardButton.gameObject.SetActive(isHost);
        }
        // Takes the first Human faction, e.g. factions [AI, Human, Human] gives FactionId 1; the
        // return stops at that match.
        if(isHost)
        {
            MetaData meta = FindObjectOfType<MapHandler>().GetCurrentMap();
            for (int i = 0; i < meta.factions.Length; i++)
            {
                if(meta.factions[i].type == FactionType.Human)
                {
                    FactionId = i;
                    Faction.localFactionId = i;
                    return;
                }
            }
        }
    }

    public override void OnStopAuthority()
    {
        NetworkTransmitter transmitter = FindObjectOfType<NetworkTransmitter>();
        if (transmitter != null)
        {
            // Unsubscribes so a pending map download no longer calls into this object after
            // authority is lost.
            transmitter.OnDataCompletelyReceived -= OnRecievedMapData;
        }

        MapHandler map = FindObjectOfType<MapHandler>();
        if (map)
        {
            // Clears every listener on the button, not only the one added in OnStartAuthority.
            map.readyBtn.onClick.RemoveAllListeners();
        }
    }

    public override void OnStartClient()
    {
        // Runs for every player object on each client, so Room.Players holds all lobby players
        // locally.
        Room.Players.Add(this);
        // Keeps the player object alive when the scene changes.
        DontDestroyOnLoad(gameObject);

        // Raised after the list changes so listeners count the new player.
        OnReadyStatusUpdated?.Invoke();
    }

    public override void OnStopClient()
    {
        Room.Players.Remove(this);

        OnReadyStatusUpdated?.Invoke();
    }

    public void SetSteamId(ulong steamId)
    {
        SteamId = steamId;
    }

    /// <summary>
    /// Returns Steam Id value
    /// </summary>
    /// <returns></returns>
    public ulong GetSteamId()
    {
        return SteamId;
    }

    void HandleSteamIdUpdated(ulong oldId, ulong newId)
    {
        CSteamID cSteamId = new CSteamID(newId);
        // The persona lookup runs on each client, and the joined message is posted only if a
        // ChatBehavior exists.
        SteamName = SteamFriends.GetFriendPersonaName(cSteamId);

        ChatBehavior chat = FindObjectOfType<ChatBehavior>();
        if (chat)
            chat.CreateNewMessage("SERVER: " + SteamName + " has joined.");
    }

    void HandleRecievedId(int oldVal, int newVal)
    {
        // Only the owner's local faction follows this slot; for remote players the id only renames
        // the slot.
        if (hasAuthority)
        {
            Faction.localFactionId = newVal;
        }
        MapHandler map = FindObjectOfType<MapHandler>();
        if (map)
        {
            // With no map selected the name is not written; newVal must be a valid index into
            // factions.
            if (map.GetCurrentMap() != null)
            {
                map.GetCurrentMap().factions[newVal].name = SteamName;
            }
        }
        OnReadyStatusUpdated?.Invoke();
    }

    void HandleReadyStatusUpdated(bool oldVal, bool newVal)
    {
        OnReadyStatusUpdated?.Invoke();
    }

    public void HandleReadyToStart(bool readyToStart)
    {
        // Only the host's instance reacts; for others the call does nothing.
        if (!isHost)
            return;

        FindObjectOfType<MenuController>().forwardButton.gameObject.SetActive(readyToStart);
    }

    [Command]
    void CmdReadyUp()
    {
        // Toggling lets the same button both ready and unready the player.
        IsReady = !IsReady;

        Room.NotifyPlayersOfReadyState();
    }

    [Command]
    public void CmdOnPropertyChanged(string property, int index, int value)
    {
        NetworkLobbyController nlc = FindObjectOfType<NetworkLobbyController>();
        if(property != "SlotState" && FactionId == index)           // prevent player from changing their own slot state or change the state of the slot whose player they ar in
        {
            if (property == "Swap")
                index = FactionId;
            // Example: a player with FactionId 2 sending index 2 is forwarded, while index 3 is
            // dropped.
            nlc.OnPropertyChanged(property, index, value);
        }
    }

    [Command]
    public void CmdOnSwap(int index)
    {
        NetworkLobbyController nlc = FindObjectOfType<NetworkLobbyController>();
        // NetworkLobbyController decides whether the swap is allowed; if not, nothing changes.
        if (!nlc.CanSwap(FactionId, index))
            return;

        // Looked up before FactionId changes, otherwise the search for index could find this
        // player after the assignment.
        NetworkPlayerLOA swappedPlayer = Room.GetPlayerWithFactionId(index);
        nlc.Swap(FactionId, index);
        // Example: this player in slot 1 moves to slot 3 held by B, so B gets 1 and this gets 3;
        // if slot 3 is empty, only this player moves.
        if (swappedPlayer != null)
            swappedPlayer.FactionId = FactionId;
        FactionId = index;
    }

    [ClientRpc]
    public void RpcSearchForMap(int transmissionId, string mapId)
    {
        // The RPC runs on every client's copy of this object; only the owner's copy acts, so each
        // client handles it once.
        if (!hasAuthority)
            return;

        MapHandler map = FindObjectOfType<MapHandler>();
        MetaData localMeta = map.FindMap(mapId);
        // Ready stays disabled until the map exists locally.
        map.readyBtn.interactable = localMeta != null;

        if (localMeta == null)
        {
            CmdRequestMap(transmissionId);
            FindObjectOfType<MenuController>().ShowNotification("Downloading map...");
            // The handler is added only on the download path and removes itself after non-empty
            // data arrives.
            FindObjectOfType<NetworkTransmitter>().OnDataCompletelyReceived += OnRecievedMapData;
        }
        else
        {
            map.SelectMap(localMeta);
            FindObjectOfType<NetworkLobbyController>().OnStart();
            // On both paths, lobby data is requested only after the map is selected and the lobby
            // controller started.
            CmdRequestLobbyData();
            FindObjectOfType<MenuController>().HideNotification();
        }
    }

    [Command]
    void CmdRequestMap(int transmissionId)
    {
        byte[] bytes = null;
        MetaData map = FindObjectOfType<MapHandler>().GetCurrentMap();
        // The current map is packed into unified data and encrypted, then sent to all clients
        // under transmissionId, not only the requester.
        bytes = FileManager.Encrypt(FileManager.CreateUnifiedData(map));
        if (bytes != null)
        {
            Debug.Log("Sending map data from server to all clients");
            NetworkTransmitter transmitter = FindObjectOfType<NetworkTransmitter>();
            StartCoroutine(transmitter.SendBytesToClientsRoutine(transmissionId, bytes));
        }
    }

    void OnRecievedMapData(int transmissionId, byte[] data)
    {
        // Empty data is logged and ignored, and the handler stays subscribed for a later
        // transmission.
        if (data == null || data.Length == 0)
        {
            Debug.LogError("EXCEPTION: Client recieved empty map data from server.");
            return;
        }
        // Unsubscribing before parsing stops later transmissions from triggering this handler
        // again.
        FindObjectOfType<NetworkTransmitter>().OnDataCompletelyReceived -= OnRecievedMapData;
        UnifiedData gameData = FileManager.LoadFile<UnifiedData>(data);
        FileManager.SaveFile(gameData);
        if (gameData != null)
        {
            MapHandler map = FindObjectOfType<MapHandler>();
            map.readyBtn.interactable = true;
            map.SelectMap(gameData.metaData);    
            Debug.Log("Recieved map data");
            FindObjectOfType<NetworkLobbyController>().OnStart();
            FindObjectOfType<MenuController>().HideNotification();
            CmdRequestLobbyData();
        }
        else
        {
            Debug.LogError("EXCEPTION: Map data sent by server are unreadable");
            // Unreadable map data ends the application.
            Application.Quit();
        }
    }

    [Command]
    void CmdRequestLobbyData()
    {
        FindObjectOfType<NetworkLobbyController>().ResendData();
    }

    [Server]
    public void SendSaveFileData(int transmissionId)
    {
        // Reads the current save's .sav file, named by its metadata file name.
        byte[] bytes = FileManager.LoadBytes(FileManager.PathToSaveFiles, World.save.unifiedData.metaData.fileName, "sav");
        if (bytes != null)
        {
            Debug.Log("Sending save file data from server to all clients");
            NetworkTransmitter transmitter = FindObjectOfType<NetworkTransmitter>();
            StartCoroutine(transmitter.SendBytesToClientsRoutine(transmissionId, bytes));
            // The RPC tells each owning client to show the notice and subscribe for the incoming
            // save bytes.
            NotifyPlayer();
        }
    }

    [ClientRpc]
    void NotifyPlayer()
    {
        if (!hasAuthority)
            return;
        else
        {
            FindObjectOfType<MenuController>().ShowNotification("Downloading saved game data...");
            FindObjectOfType<NetworkTransmitter>().OnDataCompletelyReceived += OnRecievedSaveData;
        }
    }

    void OnRecievedSaveData(int transmissionId, byte[] data)
    {
        // Unlike the map path, empty save data quits the application.
        if (data == null || data.Length == 0)
        {
            Debug.LogError("EXCEPTION: Client recieved empty saved game data from server.");
            Application.Quit();
            return;
        }
        FindObjectOfType<NetworkTransmitter>().OnDataCompletelyReceived -= OnRecievedSaveData;
        SavedGame save = FileManager.LoadFile<SavedGame>(data);
        if (save != null)
        {
            MapHandler map = FindObjectOfType<MapHandler>();
            map.readyBtn.interactable = true;
            map.SelectMap(save.unifiedData.metaData);
            // Replaces the client's World.save with the one received from the server.
            World.save = save;
            Debug.LogError("Recieved map data");
            FindObjectOfType<NetworkLobbyController>().OnStart();
            FindObjectOfType<MenuController>().HideNotification();
            CmdRequestLobbyData();
        }
        else
        {
            Debug.LogError("EXCEPTION: Saved game data sent by server are unreadable");
            Application.Quit();
        }
    }

    #region Synchronization System

    /// <summary>
    /// Server-side buffers keyed by tick that collect partial debug log bytes from this player's
    /// connection.
    /// </summary>
    private Dictionary<int, List<byte>> logChunks = new Dictionary<int, List<byte>>();

    [Command]
    public void CmdSendClientResponse()
    {
        // connectionId tells the sync system which client responded.
        NetworkSynchronizationSystem.me.RecieveClientResponse(connectionToClient.connectionId);
    }

    [Command]
    public void CmdSendDebugLog(int tick, string log)
    {
        NetworkSynchronizationSystem.me.RecieveClientLog(connectionToClient.connectionId, tick, log);
    }

    [Command]
    public void CmdSendDebugLogChunk(int tick, byte[] bytes, bool finished)
    {
        // The first chunk for a tick creates its buffer, and chunks are appended in arrival order.
        if(!logChunks.ContainsKey(tick))
        {
            logChunks.Add(tick, new List<byte>());
        }
        logChunks[tick].AddRange(bytes);

        if(finished)
        {
            // Example: for tick 10, chunks of 3 and 2 bytes with the second marked finished pass 5
            // bytes on.
            NetworkSynchronizationSystem.me.RecieveClientLog(connectionToClient.connectionId, tick, logChunks[tick].ToArray());
            // Removing the entry frees the buffer, so the same tick starts empty if sent again.
            logChunks.Remove(tick);
        }
    }

    #endregion
}
