// The lobby prefab that MapHandler instantiates for a single-player game: LobbyController with its faction row,
// built with just the children the code looks up (see the row layout below).
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using static Ui;

public static class LobbyPrefab
{
	/// The prefab root "LobbyController": LobbyController (a NetworkBehaviour, so with its NetworkIdentity).
	public static LobbyController Build()
	{
		GameObject row = FactionRow();
		return Player.BuildAsset(() =>
		{
			GameObject go = Obj("LobbyController");
			go.AddComponent<NetworkIdentity>();
			var lobby = go.AddComponent<LobbyController>();
			Set(lobby, "lobbyFactionPrefab", row);
			Set(lobby, "teamColors", TeamColors());
			return lobby;
		});
	}

	/// One material per faction colour (Faction.MinimapColors), indexed by FactionData.color.
	public static Material[] TeamColors()
	{
		var materials = new Material[Faction.MinimapColors.Length];
		for (int i = 0; i < materials.Length; i++)
			materials[i] = new Material((Shader)null) { name = "TeamColor" + i, color = Faction.MinimapColors[i] };
		return materials;
	}

	/// A faction row, as LobbyController and NetworkLobbyController read it:
	///  0 Player     never hidden; its Text is the row's first (the name), then Swap and Kick, the first two Buttons
	///  1 Character  CharChooser: hidden for an empty slot (its Text shows the character)
	///  2 SlotState  SlotState: always shown; Images [0] itself, [1] Icon (the slot type)
	///  3 Team       TeamChooser: always shown (its Text shows the team)
	///  4 Magic      MagicChooser: hidden for an empty slot; Images [0] itself, [1] Icon (the school)
	///  5 TeamColor  the second-to-last Image: the team colour material
	///  6 ReadyImage the last Image: ready state (network lobby)
	/// Every child gets SendMessage("Initialize", slot); the choosers are Buttons whose clicks step their property.
	/// NetworkLobbyController reads the same row (its ready image is the last Image), so its prefab can use this too.
	public static GameObject FactionRow() => Player.BuildAsset(() =>
	{
		GameObject row = Obj("LobbyFaction");

		Transform player = Obj("Player", row.transform).transform;
		Text("PlayerName", player);
		IconButton("Swap", player);
		IconButton("Kick", player);

		Chooser<CharChooser>("Character", row.transform);
		Text("CharacterName", row.transform.GetChild(1));
		Chooser<SlotState>("SlotState", row.transform);
		Add<Image>("Icon", row.transform.GetChild(2));
		Chooser<TeamChooser>("Team", row.transform);
		Text("TeamNumber", row.transform.GetChild(3));
		Chooser<MagicChooser>("Magic", row.transform);
		Add<Image>("Icon", row.transform.GetChild(4));

		Add<Image>("TeamColor", row.transform);
		Add<Image>("ReadyImage", row.transform);
		return row;
	});

	static Button IconButton(string name, Transform parent)
	{
		var b = Add<Button>(name, parent);
		b.gameObject.AddComponent<Image>();
		return b;
	}

	static T Chooser<T>(string name, Transform parent) where T : Component
	{
		Button b = IconButton(name, parent);
		return b.gameObject.AddComponent<T>();
	}
}
