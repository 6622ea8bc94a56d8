// Stand-in for Mirror.NetworkServer: the host's server inside this process. It keeps the spawned objects by
// netId and the one local connection, and runs the start/stop callbacks of what it spawns and destroys.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
	public static class NetworkServer
	{
		static uint nextNetId = 1;

		public static bool active { get; private set; }
		public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
		public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
		public static NetworkConnectionToClient localConnection { get; private set; }

		internal static void Listen() => active = true;

		/// The host's own client connects: connection id 0.
		internal static NetworkConnectionToClient ConnectLocalClient()
		{
			var conn = new NetworkConnectionToClient(0) { isConnected = true };
			connections[conn.connectionId] = conn;
			localConnection = conn;
			return conn;
		}

		/// The server forgets a dropped connection and tells the manager (OnServerDisconnect).
		internal static void RemoveConnection(NetworkConnection conn)
		{
			if (!active || !connections.TryGetValue(conn.connectionId, out var known) || known != conn) return;
			connections.Remove(conn.connectionId);
			if (localConnection == conn) localConnection = null;
			if (NetworkManager.singleton != null) NetworkManager.singleton.OnServerDisconnect(conn);
			else DestroyPlayerForConnection(conn);
		}

		/// Stops the server: every spawned object is stopped, and destroyed unless it belongs to the scene.
		internal static void Shutdown()
		{
			foreach (NetworkIdentity identity in spawned.Values.ToList())
			{
				if (identity == null) continue;
				bool sceneObject = identity.sceneObject;
				Unspawn(identity);
				if (!sceneObject) UnityEngine.Object.Destroy(identity.gameObject);
			}
			spawned.Clear();
			foreach (var conn in connections.Values) { conn.isConnected = false; conn.isReady = false; conn.identity = null; }
			connections.Clear();
			localConnection = null;
			active = false;
		}

		/// Makes obj a networked object: gives it a netId, then OnStartServer; on the host's client also
		/// OnStartClient, and OnStartAuthority/OnStartLocalPlayer when the local connection owns it.
		public static void Spawn(GameObject obj, NetworkConnection ownerConnection = null)
		{
			if (!active)
			{
				Debug.LogError("SpawnObject for " + obj + ", NetworkServer is not active. Cannot spawn objects without an active server.");
				return;
			}
			if (obj == null) { Debug.LogError("Spawn: the object is null."); return; }
			NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
			if (identity == null) identity = obj.AddComponent<NetworkIdentity>();
			if (identity.netId != 0) return;

			// A host runs a [SyncVar]'s hook as the value is set; what was set since the last look is seen before a spawn.
			SyncVarWatcher.Poll();
			identity.netId = nextNetId++;
			identity.connectionToClient = ownerConnection as NetworkConnectionToClient;
			identity.serverSide = true;
			spawned[identity.netId] = identity;
			NetworkBehaviour[] behaviours = identity.NetworkBehaviours;
			foreach (NetworkBehaviour b in behaviours) SyncVarWatcher.Snapshot(b);

			foreach (NetworkBehaviour b in behaviours) Run(b, b.OnStartServer);
			if (NetworkClient.active && NetworkClient.connection != null && identity != null && identity.netId != 0)
				StartOnClient(identity);
		}

		/// The host's client side of a spawned object.
		static void StartOnClient(NetworkIdentity identity)
		{
			identity.clientSide = true;
			identity.authority = identity.connectionToClient != null && identity.connectionToClient == NetworkClient.connection;
			NetworkBehaviour[] behaviours = identity.NetworkBehaviours;
			foreach (NetworkBehaviour b in behaviours) Run(b, b.OnStartClient);
			if (identity.authority) foreach (NetworkBehaviour b in behaviours) Run(b, b.OnStartAuthority);
			if (identity.isLocalPlayer) foreach (NetworkBehaviour b in behaviours) Run(b, b.OnStartLocalPlayer);
		}

		/// The host's client lets go of a spawned object: OnStopAuthority, OnStopClient.
		internal static void StopOnClient(NetworkIdentity identity)
		{
			if (!identity.clientSide) return;
			NetworkBehaviour[] behaviours = identity.NetworkBehaviours;
			if (identity.authority) foreach (NetworkBehaviour b in behaviours) Run(b, b.OnStopAuthority);
			identity.authority = false;
			foreach (NetworkBehaviour b in behaviours) Run(b, b.OnStopClient);
			identity.clientSide = false;
		}

		static void Unspawn(NetworkIdentity identity)
		{
			StopOnClient(identity);
			if (identity.serverSide) foreach (NetworkBehaviour b in identity.NetworkBehaviours) Run(b, b.OnStopServer);
			spawned.Remove(identity.netId);
			foreach (var conn in connections.Values) if (conn.identity == identity) conn.identity = null;
			if (NetworkClient.localPlayer == identity) NetworkClient.localPlayer = null;
			identity.ResetState();
		}

		/// Makes player the connection's player object and spawns it, owned by that connection.
		public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player)
		{
			if (conn == null || player == null) { Debug.LogError("AddPlayerForConnection: no connection or no player object."); return false; }
			NetworkIdentity identity = player.GetComponent<NetworkIdentity>();
			if (identity == null) identity = player.AddComponent<NetworkIdentity>();
			if (conn.identity != null) { Debug.LogError("AddPlayerForConnection: " + conn + " already has a player."); return false; }
			conn.identity = identity;
			if (conn == NetworkClient.connection) NetworkClient.localPlayer = identity;
			if (!conn.isReady) SetClientReady(conn);
			Spawn(player, conn);
			return true;
		}

		/// Unspawns obj and destroys it.
		public static void Destroy(GameObject obj)
		{
			if (obj == null) return;
			NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
			if (identity != null && identity.netId != 0) Unspawn(identity);
			UnityEngine.Object.Destroy(obj);
		}

		public static void SetClientReady(NetworkConnection conn) => conn.isReady = true;

		/// Before a scene change: no connection is ready until it has loaded the new scene.
		public static void SetAllClientsNotReady()
		{
			foreach (var conn in connections.Values) conn.isReady = false;
			if (NetworkClient.connection != null) NetworkClient.ready = false;
		}

		/// Destroys the connection's player and every object it owns.
		public static void DestroyPlayerForConnection(NetworkConnection conn)
		{
			foreach (NetworkIdentity identity in spawned.Values.ToList())
				if (identity != null && identity.connectionToClient == conn) Destroy(identity.gameObject);
			if (conn.identity != null) Destroy(conn.identity.gameObject);
			conn.identity = null;
		}

		/// Spawns the scene's networked objects that are not spawned yet.
		internal static void SpawnObjects()
		{
			if (!active) return;
			foreach (NetworkIdentity identity in UnityEngine.Object.FindObjectsOfType<NetworkIdentity>())
			{
				if (identity.netId != 0) continue;
				identity.sceneObject = true;
				Spawn(identity.gameObject);
			}
		}

		/// A callback's exception is logged and the others still run, as in a message handler.
		internal static void Run(NetworkBehaviour b, Action callback)
		{
			if (b == null) return;
			try { callback(); }
			catch (Exception e) { Debug.LogException(e); }
		}
	}
}
