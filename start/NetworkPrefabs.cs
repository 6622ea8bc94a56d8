// The network prefabs that the "NetworkManager" prefab holds and that Resources' NetworkSpawnablePrefabs/ lists.
using System.Linq;
using Mirror;
using UnityEngine;
using static Ui;

public static class NetworkPrefabs
{
	/// Sets the NetworkManagerLOA's prefab fields as the saved prefab would, and lists the same prefabs under
	/// Resources/NetworkSpawnablePrefabs/ (what OnStartServer and OnStartClient load as the spawnable set).
	public static void Fill(GameObject networkManager)
	{
		var manager = networkManager.GetComponent<NetworkManagerLOA>();
		// One process holds one player (the host), so the saved prefab lets one ready player start.
		manager.minPlayers = 1;
		NetworkPlayerLOA player = Player.BuildAsset(NetworkPlayer);
		NetworkLobbyController lobby = Player.BuildAsset(NetworkLobby);
		GameObject start = Player.BuildAsset(StartHandler);
		GameObject sync = Player.BuildAsset(SynchronizationSystem);
		Set(manager, "roomPlayerPrefab", player);
		Set(manager, "networkLobbyCtrlPrefab", lobby);
		Set(manager, "networkStartHandlerPrefab", start);
		Set(manager, "networkSynchronizationSystemPrefab", sync);
		foreach (GameObject prefab in new[] { player.gameObject, lobby.gameObject, start, sync })
			Resources.Register("NetworkSpawnablePrefabs/" + prefab.name, () => prefab);
	}

	/// The room player: one per connection, kept across the scene change.
	static NetworkPlayerLOA NetworkPlayer()
	{
		GameObject go = Obj("NetworkPlayer");
		go.AddComponent<NetworkIdentity>();
		return go.AddComponent<NetworkPlayerLOA>();
	}

	/// The network lobby: the faction rows (LobbyPrefab's row; its last Image shows the ready state), the two ready
	/// sprites ([0] ready or open, [1] waiting), and the NetworkTransmitter that sends a joiner the chosen map.
	static NetworkLobbyController NetworkLobby()
	{
		GameObject row = LobbyPrefab.FactionRow();
		GameObject go = Obj("NetworkLobbyController");
		go.AddComponent<NetworkIdentity>();
		var lobby = go.AddComponent<NetworkLobbyController>();
		Set(lobby, "lobbyFactionPrefab", row);
		Set(lobby, "teamColors", LobbyPrefab.TeamColors());
		Set(lobby, "readySprite", new[] { Blank("Ready"), Blank("NotReady") });
		go.AddComponent<NetworkTransmitter>();
		return lobby;
	}

	/// The game's start gate, spawned by the server once the Game scene has loaded; it spawns a HandNetwork for each
	/// player whose client has loaded the scene.
	static GameObject StartHandler()
	{
		GameObject hand = Player.BuildAsset(HandNetwork);
		GameObject go = Obj("NetworkStartHandler");
		go.AddComponent<NetworkIdentity>();
		Set(go.AddComponent(typeof(World).Assembly.GetType("NetworkStartHandler")), "handPrefab", hand);
		return go;
	}

	/// A player's hand in a network game: the Hand's fields (direction sprites, cursors), its orders sent as commands.
	static GameObject HandNetwork()
	{
		GameObject go = Obj("HandNetwork");
		go.AddComponent<NetworkIdentity>();
		var hand = go.AddComponent<HandNetwork>();
		Set(hand, "directionSprites", Enumerable.Range(0, 9).Select(i => Blank("Direction_" + i)).ToArray());
		foreach (string c in new[] { "", "Inspect", "Select", "Attack", "SpellInvalid", "SpellValid", "GoInside" })
			Set(hand, "cursor" + c, new Texture2D(1, 1) { name = "Cursor" + c });
		return go;
	}

	/// The lockstep system, spawned by the server once the Game scene has loaded.
	static GameObject SynchronizationSystem()
	{
		GameObject go = Obj("NetworkSynchronizationSystem");
		go.AddComponent<NetworkIdentity>();
		go.AddComponent<NetworkSynchronizationSystem>();
		return go;
	}
}
