// Scene 1, "Game", and the prefabs it and the lobby use, built as the saved scene and prefabs would hold them.
using UnityEngine;

public static class GameScene
{
	public static void Register()
	{
	}

	/// The lobby that MapHandler instantiates for a single-player game (LobbyController and its faction rows).
	public static LobbyController LobbyControllerPrefab() => null;
}
