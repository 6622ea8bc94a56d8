// The scenes and prefabs the game loads, built in code as the saved scenes and prefabs would hold them:
// the game's own components with the fields a scene sets, and the children the code looks up.
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Ui;

public static class Builders
{
	/// <summary>
	/// Hands each builder to Player or Resources under the scene index or resource name that the
	/// game loads by. The Game scene and the editor's hand prefab register themselves through their
	/// own classes.
	/// </summary>
	public static void RegisterAll()
	{
		Player.RegisterScene(0, "Menu", Menu);
		Resources.Register("NetworkManager", NetworkManagerPrefab);
		GameScene.Register();
		EditorPrefab.Register();
	}

	/// <summary>
	/// Sets up an orthographic camera of size 5 at z -10, in front of anything drawn at z 0. The
	/// MainCamera tag lets Camera.main find it. The EventSystem is what lets the canvas buttons,
	/// toggles and sliders receive input.
	/// </summary>
	static void Camera()
	{
		GameObject cam = Obj("Main Camera");
		cam.tag = "MainCamera";
		cam.AddComponent<Camera>().orthographic = true;
		cam.GetComponent<Camera>().orthographicSize = 5;
		cam.transform.position = new Vector3(0, 0, -10);
		cam.AddComponent<AudioSource>();
		Obj("EventSystem").AddComponent<EventSystem>();
	}

	/// Scene 0: the book menu.
	static void Menu()
	{
		// The camera and event system come first, so the menu's UI has input from the moment it is
		// built.
		Camera();
		Obj("SteamManager").AddComponent<SteamManager>();
		Transform canvas = Add<Canvas>("Canvas").transform;

		GameObject closedBook = Obj("ClosedBook", canvas);
		GameObject links = Obj("Links", closedBook.transform);
		GameObject openBook = Obj("OpenBook", canvas, false);
		Button back = Button("Back", openBook.transform);
		Button forward = Button("Forward", openBook.transform);
		// Only Back shows at first; Forward starts hidden.
		forward.gameObject.SetActive(false);
		// Every page is a child of the open book, and each one is made with Obj's third argument
		// false, like the windows and the chat.
		GameObject Page(string name) => Obj(name, openBook.transform, false);

		GameObject notification = Obj("NotificationWindow", canvas, false);
		Text("Message", notification.transform);
		Button notificationOk = Button("NotificationButton", notification.transform);
		GameObject questionare = Obj("QuestionareWindow", canvas, false);
		Button("Yes", questionare.transform);
		Button("No", questionare.transform);
		GameObject loading = Obj("Loading", canvas, false);
		// The cast only works if Obj gives this child of the canvas a RectTransform.
		// MenuController receives it as loadingProgress.
		var progress = (RectTransform)Obj("LoadingProgress", loading.transform).transform;

		// Page 1
		GameObject singleplayer = Page("Singleplayer"), multiplayer = Page("Multiplayer"), editor = Page("Editor");
		GameObject preferences = Page("Preferences"), creditsLeft = Page("CreditsLeft"), creditsRight = Page("CreditsRight");
		// Page 2
		GameObject lobbyLeft = Page("LobbyLeft"), lobbyRight = Page("LobbyRight"), chooseMap = Page("ChooseMap");
		GameObject loadGame = Page("LoadGame"), joinLobby = Page("NetworkJoinLobby"), mapEdit = Page("MapEdit");
		GameObject cmpEditLeft = Page("CmpEditLeft"), cmpEditRight = Page("CmpEditRight");

		GameObject chatGo = Obj("Chat", openBook.transform, false);
		var chat = chatGo.AddComponent<ChatBehavior>();
		chatGo.AddComponent<SteamChat>();
		// The strings given to Set are the components' field names, so they have to follow any
		// renaming of those fields.
		Set(chat, "messageContainer", Add<VerticalLayoutGroup>("Messages", chatGo.transform).transform);
		Set(chat, "messageHistory", Obj("MessageHistory", chatGo.transform).transform);
		Set(chat, "messagePrefab", MessagePrefab());
		Set(chat, "input", Input("ChatInput", chatGo.transform));

		var menu = Add<MenuController>("MenuController");
		Set(menu, "allIcons", BlankSprites("Icons.txt"));
		Set(menu, "allPortraits", BlankSprites("Portraits.txt"));
		Set(menu, "pathmaps", Sprites("Pathmaps"));
		Set(menu, "textTable", TextFile("Texts.csv"));
		Set(menu, "defines", TextFiles("Defines"));
		Set(menu, "loadingProgress", progress);
		Set(menu, "uiAudioSource", Add<AudioSource>("UiAudio", canvas));
		Set(menu, "gameVersion", Text("GameVersion", canvas));
		Set(menu, "notificationWindow", notification);
		Set(menu, "questionareWindow", questionare);
		Dropdown language = Dropdown("Language", preferences.transform);
		// The listener ignores the new value and calls ChangeLanguage with no argument. The same
		// dropdown goes to the menu as languageOptions.
		language.onValueChanged.AddListener(_ => menu.ChangeLanguage());
		Set(menu, "languageOptions", language);
		Set(menu, "lobbyContainer", Obj("LobbyContainer", joinLobby.transform).transform);
		Set(menu, "refreshButton", Button("Refresh", joinLobby.transform));
		InputField lobbyName = Input("LobbyName", chooseMap.transform);
		Set(menu, "lobbyName", lobbyName);
		Set(menu, "links", links);
		Set(menu, "closedBook", closedBook);
		Set(menu, "openBook", openBook);
		Set(menu, "backButton", back);
		Set(menu, "forwardButton", forward);
		Set(menu, "singleplayer", singleplayer);
		Set(menu, "multiplayer", multiplayer);
		Set(menu, "editor", editor);
		Set(menu, "preferences", preferences);
		Set(menu, "creditsLeft", creditsLeft);
		Set(menu, "creditsRight", creditsRight);
		Set(menu, "lobbyLeft", lobbyLeft);
		Set(menu, "lobbyRight", lobbyRight);
		Set(menu, "chat", chat);
		Set(menu, "chooseMap", chooseMap);
		Set(menu, "loadGame", loadGame);
		Set(menu, "networkJoinLobby", joinLobby);
		Set(menu, "mapEdit", mapEdit);
		Set(menu, "cmpEditLeft", cmpEditLeft);
		Set(menu, "cmpEditRight", cmpEditRight);

		// The toggle starts at the screen's current fullscreen state, and the toggle itself is
		// passed to the menu on each change.
		Toggle fullscreen = Toggle("Fullscreen", preferences.transform, UnityEngine.Screen.fullScreen);
		fullscreen.onValueChanged.AddListener(_ => menu.ToggleFullscreenMode(fullscreen));

		var sound = Add<SoundController>("SoundController");
		Set(sound, "allSounds", BlankSounds("Sounds.txt"));
		Slider sfx = Slider("SfxVolume", preferences.transform), music = Slider("MusicVolume", preferences.transform);
		sfx.onValueChanged.AddListener(_ => sound.OnSfxVolChange(sfx));
		music.onValueChanged.AddListener(_ => sound.OnMusicVolChange(music));
		// These two sliders are set directly rather than through Set, because they are plain
		// fields here.
		sound.sfxVolSlider = sfx;
		sound.musicVolSlider = music;

		var maps = Add<MapHandler>("MapHandler");
		Set(maps, "lobbyControllerPrefab", LobbyPrefab.Build());
		Set(maps, "mapContainer", Obj("MapContainer", chooseMap.transform).transform);
		// A map entry is a button with one Text; a save entry has two.
		Set(maps, "mapPrefab", EntryPrefab("MapEntry", 1));
		Set(maps, "savesContainer", Obj("SavesContainer", loadGame.transform).transform);
		Set(maps, "savesPrefab", EntryPrefab("SaveEntry", 2));
		Set(maps, "editorMapContainer", Obj("EditorMapContainer", mapEdit.transform).transform);
		Set(maps, "mapTitle", Text("MapTitle", lobbyRight.transform));
		Set(maps, "mapDescription", Text("MapDescription", lobbyRight.transform));
		Set(maps, "mapSize", Text("MapSize", lobbyRight.transform));
		maps.lobbyFactionContainer = Obj("LobbyFactions", lobbyLeft.transform).transform;
		Set(maps, "mapPreview", Add<RawImage>("MapPreview", lobbyRight.transform));
		var positions = (RectTransform)Obj("PlayerPositions", lobbyRight.transform, false).transform;
		positions.sizeDelta = new Vector2(200, 200);
		// Creates one Text per faction slot, named Position1 and upward, all under the 200 by 200
		// positions panel.
		maps.playerPositions = Enumerable.Range(1, Faction.MaxFactionSlots).Select(i => Text("Position" + i, positions)).ToArray();
		Transform difficulty = Obj("Difficulty", lobbyRight.transform, false).transform;
		ToggleGroup group = difficulty.gameObject.AddComponent<ToggleGroup>();
		// Creates one toggle per Difficulty name, in a single ToggleGroup so that at most one is
		// on. Only "Normal" starts checked.
		maps.mapDifficulty = System.Enum.GetNames(typeof(Difficulty)).Select(d => Toggle(d, difficulty, d == "Normal", group)).ToArray();
		maps.startAsNeutral = Toggle("StartAsNeutral", lobbyRight.transform);
		maps.readyBtn = Button("Ready", lobbyRight.transform);
		// The invite button calls the network manager prefab's SteamLobby (it reads the lobby id, a static).
		Set(maps, "inviteBtn", Button("Invite", lobbyRight.transform, null, Resources.Load<GameObject>("NetworkManager").GetComponent<SteamLobby>().InviteFriend));
		// Range(2, 9) gives 2 to 10, so the nine choices run "64", "96" and so on up to "320".
		// Option 0 means 64.
		Dropdown size = Dropdown("MapSizeChoice", mapEdit.transform, Enumerable.Range(2, 9).Select(n => (n * 32).ToString()).ToArray());
		size.onValueChanged.AddListener(_ => maps.SetMapSize(size));
		// Casts 0 to 84 to TileType, so an option's index equals its tile value. Any value with no
		// named member shows as its number.
		Dropdown tile = Dropdown("DefaultTile", mapEdit.transform, Enumerable.Range(0, 85).Select(i => ((TileType)i).ToString()).ToArray());
		tile.onValueChanged.AddListener(_ => maps.SetDefaultTile(tile));

		// The narrator sits on the canvas with Obj's third argument false. Begin loads scene 1,
		// and Leave only deactivates the narrator again.
		GameObject narratorGo = Obj("CampaignNarrator", canvas, false);
		var narrator = narratorGo.AddComponent<CampaignNarrator>();
		narrator.background = Add<Image>("Background", narratorGo.transform);
		narrator.chapterName = Text("ChapterName", narratorGo.transform);
		narrator.narrationText = Text("Narration", narratorGo.transform);
		Button("Begin", narratorGo.transform, null, () => narrator.LoadScene(1));
		Button("Leave", narratorGo.transform, null, () => narratorGo.SetActive(false));

		var campaigns = Add<CampaignEditor>("CampaignEditor");
		// The campaign editor gets the narrator's GameObject, which is the same one whose buttons
		// are wired above.
		Set(campaigns, "campaignNarrator", narratorGo);
		Set(campaigns, "openCampaign", Obj("OpenCampaign", cmpEditRight.transform, false));
		Set(campaigns, "newChapterSettings", Obj("NewChapterSettings", cmpEditRight.transform, false));
		Set(campaigns, "campaignPrefab", EntryPrefab("CampaignEntry", 1));
		Set(campaigns, "campaignContainer", Obj("CampaignContainer", cmpEditLeft.transform).transform);
		Set(campaigns, "campaignName", Input("CampaignName", cmpEditRight.transform));
		Set(campaigns, "campaignDesc", Input("CampaignDescription", cmpEditRight.transform));
		Set(campaigns, "variablePrefab", EntryPrefab("VariableEntry", 1));
		Set(campaigns, "variableContainer", Obj("VariableContainer", cmpEditRight.transform).transform);
		Set(campaigns, "variableName", Input("VariableName", cmpEditRight.transform));
		Set(campaigns, "variableValue", Input("VariableValue", cmpEditRight.transform));
		Set(campaigns, "chapterPrefab", EntryPrefab("ChapterEntry", 1));
		Set(campaigns, "chapterContainer", Obj("ChapterContainer", cmpEditRight.transform).transform);

		var enabler = Add<LobbySettingsEnabler>("LobbySettingsEnabler", lobbyRight.transform);
		// Both the start-as-neutral toggle and the difficulty group go to the enabler as its
		// gameOnly objects.
		Set(enabler, "gameOnly", new[] { maps.startAsNeutral.gameObject, difficulty.gameObject });

		// The book's page buttons serve the menu, the map chooser and the campaign editor.
		notificationOk.onClick.AddListener(menu.HideNotification);
		// A UnityEvent runs its listeners in the order they were added. On each press,
		// MenuController handles Back or Forward before MapHandler, and MapHandler before
		// CampaignEditor.
		back.onClick.AddListener(menu.Back);
		back.onClick.AddListener(maps.Back);
		back.onClick.AddListener(campaigns.Back);
		forward.onClick.AddListener(menu.Forward);
		forward.onClick.AddListener(maps.Forward);
		forward.onClick.AddListener(campaigns.Forward);
	}

	/// A list entry: a button with `texts` Texts under it.
	public static GameObject EntryPrefab(string name, int texts) => Player.BuildAsset(() =>
	{
		// The texts are named Text0 to Text{texts-1}. For example, LobbyEntry with 3 gets Text0,
		// Text1 and Text2. Player.BuildAsset receives the builder as a function and decides when
		// to run it.
		GameObject go = Obj(name);
		go.AddComponent<Button>();
		for (int i = 0; i < texts; i++) Text("Text" + i, go.transform);
		return go;
	});

	/// <summary>
	/// A message is a single Text object.
	/// </summary>
	static GameObject MessagePrefab() => Player.BuildAsset(() => Add<Text>("Message").gameObject);

	/// The "NetworkManager" prefab: NetworkManagerLOA with SteamLobby, kept across scenes.
	static Object NetworkManagerPrefab()
	{
		// NetworkManagerLOA and SteamLobby share this object. SteamLobby's lobby entries carry
		// three Texts each, and NetworkPrefabs.Fill is given the object last, once both components
		// are on it.
		GameObject go = Obj("NetworkManager");
		go.AddComponent<NetworkManagerLOA>();
		Set(go.AddComponent<SteamLobby>(), "lobbyPrefab", EntryPrefab("LobbyEntry", 3));
		NetworkPrefabs.Fill(go);
		return go;
	}
}
