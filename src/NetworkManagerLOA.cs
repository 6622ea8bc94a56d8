/*
 * Extends Mirror's NetworkManager to run a lobby in the "Menu" scene, then a match in the "Game"
 * scene, over either Steam lobbies or LAN. The server accepts a connection only while the menu is
 * active, capacity remains and, for remote peers, the lobby controller has a free slot. Each added
 * connection gets a persistent room player: the first becomes host and spawns the lobby
 * controller, and later ones get a faction slot plus either the current map id or save data. When
 * every player is ready, ServerStartLobby switches scenes, destroying the lobby controller and
 * spawning the game-start objects. Static events relay connection lifecycle changes to other
 * listeners.
 */
using Steamworks;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using System;

public class NetworkManagerLOA : NetworkManager
{
    /// <summary>
    /// Static access point, assigned in Awake after base.Awake, so it holds the most recently
    /// awakened manager.
    /// </summary>
    public static NetworkManagerLOA Room;

    private SteamLobby steamLobby;
    public bool Lan;

    /// <summary>
    /// Only read and cleared in this class; IsReadyToStart, the lookups and ready-state broadcasts
    /// depend on its contents.
    /// </summary>
    public List<NetworkPlayerLOA> Players { get; } = new List<NetworkPlayerLOA>();

    private const string menuScene = "Menu";
    private const string gameScene = "Game";

    [SerializeField] private NetworkPlayerLOA roomPlayerPrefab = null;
    [SerializeField] private GameObject networkStartHandlerPrefab = null;
    [SerializeField] private GameObject networkSynchronizationSystemPrefab = null;

    [SerializeField] private NetworkLobbyController networkLobbyCtrlPrefab = null;

    public int minPlayers = 2;

    public static event Action OnClientConnected;
    public static event Action OnClientDisconnected;
    public static event Action<NetworkConnection> OnServerDisconnected;
    public static event Action<NetworkConnection> OnServerReadied;
    public static event Action OnServerStopped;

    public override void Awake()
    {
        steamLobby = GetComponent<SteamLobby>();

        base.Awake();
        Room = this;
    }

    public override void OnDestroy()
    {
        steamLobby = null;
        base.OnDestroy();
    }

    public override void OnStartServer()
    {
        spawnPrefabs.Clear();
        // The server's spawn list is replaced by every prefab in the Resources folder
        // "NetworkSpawnablePrefabs".
        spawnPrefabs = Resources.LoadAll<GameObject>("NetworkSpawnablePrefabs").ToList();
    }

    public override void OnStartClient()
    {
        spawnPrefabs.Clear();
        var spawnablePrefabs = Resources.LoadAll<GameObject>("NetworkSpawnablePrefabs");

        // Existing spawners are cleared first so the client registers exactly the prefabs the
        // server loads from the same folder.
        NetworkClient.ClearSpawners();
        foreach (var prefab in spawnablePrefabs)
            NetworkClient.RegisterPrefab(prefab);
    }

    public override void OnClientConnect(NetworkConnection conn)
    {
        // Mirror needs the client to be ready before AddPlayer can request a player object.
        NetworkClient.Ready();
        NetworkClient.AddPlayer();

        OnClientConnected?.Invoke();
    }

    public override void OnServerConnect(NetworkConnection conn)
    {
        if (numPlayers >= maxConnections)
        {
            conn.Disconnect();
            return;
        }

        if (SceneManager.GetActiveScene().name != menuScene)
        {
            conn.Disconnect();
            return;
        }

        // In Mirror, connectionId 0 is the host's local connection, so only remote peers need a
        // lobby slot; -1 means none is free.
        if (conn.connectionId > 0 && FindObjectOfType<NetworkLobbyController>().GetFreeSlot(conn.connectionId) == -1)
        {
            conn.Disconnect();
            return;
        }
    }

    public override void OnServerAddPlayer(NetworkConnection conn)
    {
        if (SceneManager.GetActiveScene().name == menuScene)
        {
            // The first player added while Players is empty becomes the host and receives no
            // faction slot.
            var isLeader = Players.Count == 0;
            int factionId = -1;
            if (!isLeader)
            {
                factionId = FindObjectOfType<NetworkLobbyController>().GetFreeSlot(conn.connectionId);
                if (factionId == -1)
                {
                    Debug.LogError("???");
                }
            }
            NetworkPlayerLOA roomPlayerInstance = Instantiate(roomPlayerPrefab);
            roomPlayerInstance.IsHost = isLeader;

            NetworkServer.AddPlayerForConnection(conn, roomPlayerInstance.gameObject);
            DontDestroyOnLoad(roomPlayerInstance.gameObject);

            if (!Lan)
            {
                // The new member is taken at index numPlayers - 1. For example, when the second
                // player joins, numPlayers is 2 after AddPlayerForConnection, so lobby member
                // index 1 is read.
                var lobbyMemberId = SteamMatchmaking.GetLobbyMemberByIndex(SteamLobby.MyLobbyId, numPlayers - 1);
                roomPlayerInstance.SetSteamId(lobbyMemberId.m_SteamID);
            }

            if (isLeader == false)
            {
                roomPlayerInstance.FactionId = factionId;
                // A null save means a fresh game, so the joiner is told the current map id;
                // otherwise the save file data is sent.
                if (World.save == null)
                {
                    var mapHandler = GameObject.FindObjectOfType<MapHandler>();
                    roomPlayerInstance.RpcSearchForMap(conn.connectionId, mapHandler.GetCurrentMap().id);
                }
                else
                    roomPlayerInstance.SendSaveFileData(conn.connectionId);
            }
            else
            {
                // Spawned once, under this manager, with the host's connection as owner.
                NetworkServer.Spawn(Instantiate(networkLobbyCtrlPrefab, transform).gameObject, conn);
            }
        }
    }

    /// <summary>
    /// Compares the raw 64-bit Steam id and returns the first match.
    /// </summary>
    public bool TryGetPlayerWithSteamID(CSteamID id, out NetworkPlayerLOA player)
    {
        for (int i = 0; i < Players.Count; i++)
        {
            if (Players[i].GetSteamId() == id.m_SteamID)
            {
                player = Players[i];
                return true;
            }
        }

        player = null;
        return false;
    }

    /// <summary>
    /// Returns the first player with this faction, or null.
    /// </summary>
    public NetworkPlayerLOA GetPlayerWithFactionId(int id)
    {
        for (int i = 0; i < Players.Count; i++)
        {
            if (Players[i].FactionId == id)
                return Players[i];
        }

        return null;
    }

    public override void OnServerDisconnect(NetworkConnection conn)
    {
        if (SceneManager.GetActiveScene().name == menuScene)
        {
            // Readiness is re-broadcast before base.OnServerDisconnect destroys the connection's
            // player objects.
            NotifyPlayersOfReadyState();
        }

        OnServerDisconnected?.Invoke(conn);
        base.OnServerDisconnect(conn);
    }

    public override void OnStopServer()
    {
        OnServerStopped?.Invoke();

        Players.Clear();
    }

    public override void OnStopClient()
    {
        OnClientDisconnected?.Invoke();

        Players.Clear();
    }

    public override void OnStopHost()
    {
        StopAllCoroutines();
        Players.Clear();
    }

    public void NotifyPlayersOfReadyState()
    {
        // Readiness is computed once, then pushed to every player.
        bool isReady = IsReadyToStart();

        for (int i = 0; i < Players.Count; i++)
        {
            Players[i].HandleReadyToStart(isReady);
        }
    }

    public bool IsReadyToStart()
    {
        if (SceneManager.GetActiveScene().name != menuScene)
        {
            return false;
        }

        // numPlayers counts connections that have a player, compared against minPlayers, which
        // defaults to 2.
        if (numPlayers < minPlayers)
        {
            return false;
        }

        for (int i = 0; i < Players.Count; i++)
        {
            if (!Players[i].IsReady)
            {
                return false;
            }
        }

        return true;
    }

    public void ServerStartLobby()
    {
        if (IsReadyToStart())
        {
            // ServerChangeScene calls OnServerChangeScene first, then OnServerSceneChanged once
            // loading finishes.
            ServerChangeScene(gameScene);
        }
    }

    public override void OnServerChangeScene(string newSceneName)
    {
        // Requires a lobby controller to exist when the scene change starts.
        NetworkServer.Destroy(FindObjectOfType<NetworkLobbyController>().gameObject);

        base.OnServerChangeScene(newSceneName);
    }

    public override void OnServerSceneChanged(string sceneName)
    {
        if (sceneName == gameScene)
        {
            // Passing a null connection spawns these objects without a client owner.
            NetworkServer.Spawn(Instantiate(networkStartHandlerPrefab), null);
            NetworkServer.Spawn(Instantiate(networkSynchronizationSystemPrefab), null);
        }
    }

    public override void OnServerReady(NetworkConnection conn)
    {
        // The base call runs first so the connection is marked ready before listeners react.
        base.OnServerReady(conn);
        OnServerReadied?.Invoke(conn);
    }
}
