/*
 * Spawns a client-owned hand object on the server as each client readies, and syncs the world to
 * non-host clients. Once every player's connection is ready, it sets the synced CanStart flag,
 * which unpauses the world on clients, and messages each AI faction.
 */
using UnityEngine;
using Mirror;
using System.Linq;

class NetworkStartHandler : NetworkBehaviour
{

	[SerializeField]
	private GameObject handPrefab;

	/// <summary>
	/// Assigning this on the server runs HandleStart on clients with the old and new values.
	/// </summary>
	[SyncVar(hook = "HandleStart")]
	public bool CanStart;
	private NetworkManagerLOA Room
	{
		get
		{
			return NetworkManagerLOA.Room;
		}
	}

	void HandleStart(bool oldVal, bool newVal)
	{
		Destroy(GameObject.Find("WAITING_0"));
		World.me.paused = !newVal;
		World.me.camCtrl.enabled = true;
	}

	public override void OnStartServer()
	{
		NetworkManagerLOA.OnServerStopped += CleanUpServer;
		NetworkManagerLOA.OnServerReadied += OnPlayerLoaded;
	}

	[ServerCallback]
	void OnDestroy() {
		CleanUpServer(); }

	[Server]
	void CleanUpServer() {
		NetworkManagerLOA.OnServerStopped -= CleanUpServer;
		NetworkManagerLOA.OnServerReadied -= OnPlayerLoaded;
	}

	[Server]
	void OnPlayerLoaded(NetworkConnection conn) {
		// send the hand the client so they can open menus
		NetworkServer.Spawn(Instantiate(handPrefab), conn);

		// sync world only if the player isn't the host
		if(Room.Players.FirstOrDefault(x => x.connectionToClient == conn && x.IsHost) == null)
		{
			NetworkSynchronizationSystem.me.RecieveClientResponse(conn.connectionId);
		}

		// Returns until every player is ready, so the last client to load triggers the start.
		if (Room.Players.Count == 0 || Room.Players.Count(x => x.connectionToClient.isReady) != Room.Players.Count)
		{
			return;
		}

		CanStart = true;

		// tell the AI to start moving
		for (int i = 0; i < Faction.MaxFactionSlots; i++)
		{
			// Relies on enum order, so every type from AI_Easy upward counts as AI.
			if (Faction.AllFactions[i].type >= FactionType.AI_Easy)
			{
				Faction.AllFactions[i].SendMessage("BeginThoughts");
			}
		}
	}
}
