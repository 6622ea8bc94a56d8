// Stand-in for Mirror.NetworkManager: starts and stops the in-process host (server plus its own client), changes
// scenes for the server through SceneManager, and calls the OnServer*/OnClient*/OnStart*/OnStop* callbacks.
// Once a frame (LateUpdate) it also has the [SyncVar] hooks called for values that changed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror
{
	public class NetworkManager : MonoBehaviour
	{
		public static NetworkManager singleton { get; private set; }
		/// The scene the server last switched to.
		public static string networkSceneName { get; private set; } = "";

		public bool dontDestroyOnLoad = true;
		public string networkAddress = "localhost";
		public int maxConnections = 100;
		public List<GameObject> spawnPrefabs = new List<GameObject>();

		[NonSerialized] AsyncOperation loadingScene;
		[NonSerialized] bool connectPending;
		[NonSerialized] bool stoppingHost;
		/// What the host's client sent its server (ready, add player), handled in order at the next LateUpdate.
		[NonSerialized] Queue<Action> toServer;

		/// Connections that have a player object.
		public int numPlayers => NetworkServer.connections.Values.Count(c => c.identity != null);
		public bool isNetworkActive => NetworkServer.active || NetworkClient.active;

		public virtual void Awake()
		{
			singleton = this;
			if (dontDestroyOnLoad) DontDestroyOnLoad(gameObject);
		}

		public virtual void OnDestroy()
		{
			if (singleton == this) singleton = null;
		}

		void LateUpdate()
		{
			if (singleton != this) return;
			if (toServer != null)
				for (int n = toServer.Count; n > 0 && toServer.Count > 0; n--) toServer.Dequeue()();
			if (connectPending)
			{
				connectPending = false;
				ConnectClient();
			}
			if (loadingScene != null && loadingScene.isDone)
			{
				loadingScene = null;
				FinishLoadScene();
			}
			SyncVarWatcher.Poll();
		}

		// ---- starting and stopping ----

		public void StartServer()
		{
			if (NetworkServer.active) { Debug.LogWarning("Server already started."); return; }
			SetupServer();
		}

		/// Server and client at once: the client connects to the server through the local connection at the end of
		/// this frame (as Mirror's host client handles its connect message in its late update).
		public void StartHost()
		{
			if (NetworkServer.active || NetworkClient.active) { Debug.LogWarning("Server or Client already started."); return; }
			SetupServer();
			NetworkClient.Start();
			OnStartClient();
			OnStartHost();
			connectPending = true;
		}

		/// A client alone; it can only reach a server running in this process, and finds out next frame.
		public void StartClient()
		{
			if (NetworkClient.active) { Debug.LogWarning("Client already started."); return; }
			NetworkClient.Start();
			OnStartClient();
			connectPending = true;
		}

		public void StopHost()
		{
			OnStopHost();
			stoppingHost = true;
			try
			{
				StopClient();
				StopServer();
			}
			finally { stoppingHost = false; }
		}

		public void StopServer()
		{
			if (!NetworkServer.active) return;
			OnStopServer();
			NetworkServer.Shutdown();
		}

		public void StopClient()
		{
			if (!NetworkClient.active) return;
			connectPending = false;
			toServer?.Clear();
			OnStopClient();
			NetworkClient.Shutdown(!stoppingHost);
		}

		void SetupServer()
		{
			networkSceneName = SceneManager.GetActiveScene().name;
			NetworkServer.Listen();
			OnStartServer();
			NetworkServer.SpawnObjects();
		}

		void ConnectClient()
		{
			if (!NetworkClient.active) return;
			if (!NetworkServer.active)
			{
				Debug.Log("Client could not connect to " + networkAddress + ": no server runs in this process.");
				var failed = new NetworkConnectionToClient(0);
				NetworkClient.Connected(failed);
				OnClientDisconnect(failed);
				return;
			}
			NetworkConnectionToClient conn = NetworkServer.ConnectLocalClient();
			NetworkClient.Connected(conn);
			OnServerConnect(conn);
			if (conn.isConnected) OnClientConnect(conn);
		}

		/// A message from the host's client to its server: it arrives at the next network update (LateUpdate),
		/// if the connection still stands then.
		internal void SendToServer(NetworkConnection conn, Action<NetworkConnection> handle)
		{
			(toServer ??= new Queue<Action>()).Enqueue(() => { if (conn.isConnected) handle(conn); });
		}

		// ---- scenes ----

		/// Loads newSceneName for the server and its client; OnServerSceneChanged and OnClientSceneChanged follow
		/// once it has loaded.
		public virtual void ServerChangeScene(string newSceneName)
		{
			if (string.IsNullOrWhiteSpace(newSceneName)) { Debug.LogError("ServerChangeScene empty scene name"); return; }
			OnServerChangeScene(newSceneName);
			NetworkServer.SetAllClientsNotReady();
			networkSceneName = newSceneName;
			loadingScene = SceneManager.LoadSceneAsync(newSceneName);
		}

		void FinishLoadScene()
		{
			NetworkServer.SpawnObjects();
			if (NetworkServer.active) OnServerSceneChanged(networkSceneName);
			if (NetworkClient.isConnected) OnClientSceneChanged(NetworkClient.connection);
		}

		// ---- server callbacks ----
		public virtual void OnServerConnect(NetworkConnection conn) { }
		public virtual void OnServerDisconnect(NetworkConnection conn) => NetworkServer.DestroyPlayerForConnection(conn);
		public virtual void OnServerReady(NetworkConnection conn) => NetworkServer.SetClientReady(conn);
		public virtual void OnServerAddPlayer(NetworkConnection conn) { }
		public virtual void OnServerChangeScene(string newSceneName) { }
		public virtual void OnServerSceneChanged(string sceneName) { }

		// ---- client callbacks ----
		public virtual void OnClientConnect(NetworkConnection conn)
		{
			if (!NetworkClient.ready) NetworkClient.Ready();
			NetworkClient.AddPlayer();
		}

		public virtual void OnClientDisconnect(NetworkConnection conn) => StopClient();

		public virtual void OnClientSceneChanged(NetworkConnection conn)
		{
			if (!NetworkClient.ready) NetworkClient.Ready();
		}

		// ---- start and stop ----
		public virtual void OnStartServer() { }
		public virtual void OnStartClient() { }
		public virtual void OnStartHost() { }
		public virtual void OnStopServer() { }
		public virtual void OnStopClient() { }
		public virtual void OnStopHost() { }
	}
}
