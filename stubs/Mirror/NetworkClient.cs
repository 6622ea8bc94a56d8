// Stand-in for Mirror.NetworkClient: the host's own client. Its connection is the server's local connection,
// so Ready and AddPlayer reach the NetworkManager's OnServerReady and OnServerAddPlayer (at its next LateUpdate).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
	public static class NetworkClient
	{
		static readonly List<GameObject> prefabs = new List<GameObject>();

		public static bool active { get; private set; }
		public static bool isConnected => connection != null && connection.isConnected;
		public static bool ready { get; internal set; }
		public static NetworkConnection connection { get; private set; }
		public static NetworkIdentity localPlayer { get; internal set; }

		public static void ClearSpawners() => prefabs.Clear();

		public static void RegisterPrefab(GameObject prefab)
		{
			if (prefab == null) { Debug.LogError("Could not register prefab because it was null"); return; }
			if (!prefabs.Contains(prefab)) prefabs.Add(prefab);
		}

		/// Tells the server this client has loaded its scene and can receive objects.
		public static bool Ready()
		{
			if (!isConnected) { Debug.LogError("Ready() called with no connection to a server."); return false; }
			if (ready) { Debug.LogError("A connection has already been set as ready. There can only be one."); return false; }
			ready = true;
			if (NetworkManager.singleton != null) NetworkManager.singleton.SendToServer(connection, c => NetworkManager.singleton.OnServerReady(c));
			else NetworkServer.SetClientReady(connection);
			return true;
		}

		/// Asks the server for this client's player object.
		public static bool AddPlayer()
		{
			if (!isConnected) { Debug.LogError("AddPlayer() called with no connection to a server."); return false; }
			if (!ready) { Debug.LogError("AddPlayer() needs a ready client: call Ready() first."); return false; }
			if (localPlayer != null) { Debug.LogError("AddPlayer(): this client already has a player."); return false; }
			if (NetworkManager.singleton != null) NetworkManager.singleton.SendToServer(connection, c => NetworkManager.singleton.OnServerAddPlayer(c));
			return true;
		}

		internal static void Start() => active = true;
		internal static void Connected(NetworkConnection conn) => connection = conn;

		/// The connection dropped: the manager hears of it (OnClientDisconnect, which stops the client).
		internal static void Disconnected()
		{
			if (NetworkManager.singleton != null) NetworkManager.singleton.OnClientDisconnect(connection);
			else Shutdown(false);
		}

		/// Stops the client: its side of every spawned object stops, and the server drops its connection
		/// (telling the manager unless the whole host is stopping).
		internal static void Shutdown(bool tellServer)
		{
			foreach (NetworkIdentity identity in NetworkServer.spawned.Values.ToList())
				if (identity != null) NetworkServer.StopOnClient(identity);
			NetworkConnection conn = connection;
			connection = null;
			ready = false;
			localPlayer = null;
			active = false;
			if (conn != null && conn.isConnected)
			{
				conn.isConnected = false;
				conn.isReady = false;
				if (tellServer) NetworkServer.RemoveConnection(conn);
			}
		}
	}
}
