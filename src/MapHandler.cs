/*
 * Runs the map and saved-game menu pages: it lists built-in and custom map metadata and the saved
 * games as buttons, and shows the chosen map's title, description, preview and player start
 * markers. Selection lives in currentMap and selectedSave. Forward then turns the selection into
 * World.data, World.save, a local lobby or a network host, depending on World.isEditMode and
 * World.isMultiplayer. mapGos and maps are kept in the same order, so TurnPage and SelectMap can
 * pair them by index.
 */
using Valritec;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class MapHandler : MonoBehaviour {

	MenuController menuCtrl;
	[SerializeField] LobbyController lobbyControllerPrefab;

	[SerializeField] Transform mapContainer;
	[SerializeField] GameObject mapPrefab;

	[SerializeField] Transform savesContainer;
	[SerializeField] GameObject savesPrefab;

	[SerializeField] Transform editorMapContainer;
	[SerializeField] Text mapTitle;
	[SerializeField] Text mapDescription;
	[SerializeField] Text mapSize;
	[Header("Lobby")]
	public Transform lobbyFactionContainer;

	[SerializeField] RawImage mapPreview;
	public Text[] playerPositions;
	public Toggle[] mapDifficulty;
	public Toggle startAsNeutral;
	public Button readyBtn;
	[SerializeField] Button inviteBtn;

	/// <summary>
	/// Null means no map is chosen; a client disconnect also clears it.
	/// </summary>
	MetaData currentMap;
	MetaData[] maps;
	GameObject[] mapGos;

	string[]savedGames;

	/// <summary>
	/// -1 means no saved game is chosen.
	/// </summary>
	int selectedSave = -1;

	public MetaData GetCurrentMap() {
		return currentMap;
	}

	public MetaData FindMap(string id) {
		// Returns the default value when no map has that id.
		return maps.FirstOrDefault(map => map.id == id);
	}

	void Start() {

		menuCtrl = FindObjectOfType<MenuController>();
		ReadMetaData();
		ReadSavedGames();

		// The event is static, so OnDestroy unsubscribes and a destroyed handler is not left
		// attached to it.
		NetworkManagerLOA.OnClientDisconnected += OnDisconnected;

		// When World.data is still the current campaign chapter, the game scene is loaded again at
		// once.
		if (Campaign.currCampaign != null && World.data != null && World.data == Campaign.currCampaign.GetCurrentChapter()) {

			StartCoroutine(menuCtrl.LoadScene(1));
		}
	}

	private void OnDestroy() {
		NetworkManagerLOA.OnClientDisconnected -= OnDisconnected;
	}

	private void OnDisconnected() {
		currentMap = null;
	}

	public void TurnPage() {
		
		// Ready and invite are shown only in multiplayer with a map chosen.
		readyBtn.gameObject.SetActive(World.isMultiplayer && currentMap != null);
		inviteBtn.gameObject.SetActive(World.isMultiplayer && currentMap != null);

		for (int i = 0; i < mapGos.Length; i++) {

			// Each map is reparented through this object first, so it is moved anew into the
			// target container even when it is already there.
			mapGos[i].transform.SetParent(transform);
			mapGos[i].transform.SetParent(World.isEditMode ? editorMapContainer.transform : mapContainer.transform);
			// In multiplayer, a map is shown only if it has more than one playable faction.
			mapGos[i].SetActive(!World.isMultiplayer || maps[i].PlayableFactionCount() > 1);
		}

	}

	public void Back() {

		readyBtn.gameObject.SetActive(false);
		readyBtn.interactable = false;
		inviteBtn.gameObject.SetActive(false);

		for (int i = 0; i < savesContainer.childCount; i++) {
			savesContainer.GetChild (i).GetComponent<Button> ().interactable = true;
		}

		selectedSave = -1;

		UnselectMap();
	}

	public void Forward() {

		readyBtn.gameObject.SetActive(World.isMultiplayer);
		inviteBtn.gameObject.SetActive(World.isMultiplayer);

		if (World.isEditMode) {

			// In edit mode a chosen map is loaded into World.data; with no map chosen, the scene
			// opens with World.data left as it is.
			if (currentMap != null) {

				World.data = FileManager.CreateUnifiedData(currentMap);
				if (World.data == null) {
					menuCtrl.ShowNotification(TextTable.getValue("LoadingError") + ": " + currentMap.displayName.getValue() + ".", "OK");
					return;
				}

			}

			StartCoroutine(menuCtrl.LoadScene(1));

		} else if (selectedSave >= 0) {

			try {
				SavedGame save = FileManager.LoadFile<SavedGame>(savedGames[selectedSave]);

				Faction.localFactionId = save.localFactionId;
				World.save = save;

				//start single or coop map
				if (!World.isMultiplayer) {

					StartCoroutine(menuCtrl.LoadScene(1));

				} else {

					// A co-op save hosts with its stored map; faction settings are locked, and the
					// connection limit is set to the map's playable faction count.
					currentMap = save.unifiedData.metaData;
					currentMap.lockFactionSettings = true;

					//request passed factions
					NetworkManagerLOA.Room.maxConnections = currentMap.PlayableFactionCount();
					if (NetworkManagerLOA.Room.Lan) {
						NetworkManagerLOA.Room.StartHost();
					} else {
						FindObjectOfType<SteamLobby>().CreateLobby();
					}
				}
			} catch {
				menuCtrl.ShowNotification(TextTable.getValue("LoadingError") + ": " + savedGames[selectedSave] + ".", "OK");
				throw;
			}

		} else if (currentMap != null && menuCtrl.chooseMap.activeSelf) {

			if (!World.isMultiplayer) {

				if (!World.isMultiplayer) {

					Instantiate (lobbyControllerPrefab);
					return;
				}

			} else {

				NetworkManagerLOA.Room.maxConnections = currentMap.PlayableFactionCount();
				if (NetworkManagerLOA.Room.Lan) {
					NetworkManagerLOA.Room.StartHost ();
				} else {
					FindObjectOfType<SteamLobby> ().CreateLobby ();
				}
			}
		}
	}

	void ReadMetaData() {

		TextAsset[] metaDefaults = Resources.LoadAll<TextAsset>("Maps/MetaData/");
		List<MetaData> maps = new List<MetaData>();
		for (int i = 0; i < metaDefaults.Length; i++) {

			MetaData m = FileManager.LoadFile<MetaData>(metaDefaults[i]);
			if (m != null) {

				maps.Add(m);
			} else {
				Debug.LogError("Failed to load meta data " + metaDefaults[i].name);
			}
		}

		MetaData[] metaCustom = FileManager.LoadFiles<MetaData>(FileManager.PathToCustomMaps, "meta");
		if (metaCustom != null) {
			maps.AddRange(metaCustom);
		}

		// The array is sized before sorting, which does not change the count.
		mapGos = new GameObject[maps.Count];
		// Sorted by playable faction count, lowest first; OrderBy keeps load order for ties, so
		// built-in maps stay ahead of custom maps with the same count.
		maps = maps.OrderBy(m => m.PlayableFactionCount()).ToList();

		for (int i = 0; i < maps.Count; i++) {

			int index = i;
			MetaData map = maps[index];

			GameObject go = Instantiate(mapPrefab, mapContainer.transform);

			string name = map.displayName.getValue();
			if (name == null) name = map.displayName.getValue(0);

			// A map named "Isle" with 3 playable factions is labelled "Isle (3)".
			go.GetComponentInChildren<Text>(true).text = string.Format("{0} ({1})", name, map.PlayableFactionCount());

			Button btn = go.GetComponent<Button>();
			// SelectMap re-enables every map button first, so the clicked button must be disabled
			// after it.
			btn.onClick.AddListener(() => { menuCtrl.uiAudioSource.PlayOneShot(menuCtrl.clickSfx); SelectMap(map); btn.interactable = false; });

			mapGos[i] = go;

		}

		// The local list hides this field until here, where the sorted maps are stored so
		// this.maps[i] matches mapGos[i].
		this.maps = maps.ToArray();
	}

	void ReadSavedGames() {

		savedGames = Directory.GetFiles(FileManager.PathToSaveFiles).Where(s => s.EndsWith(".sav")).ToArray();
		// Oldest first by last write time; button i's index refers to this order.
		savedGames = savedGames.OrderBy(s => File.GetLastWriteTime(s)).ToArray();

		for (int i = 0; i < savedGames.Length; i++) {

			DateTime saveTime = File.GetLastWriteTime(savedGames[i]);

			GameObject go = Instantiate(savesPrefab, savesContainer.transform);
			Text[] texts = go.GetComponentsInChildren<Text>(true);

			string[] split = savedGames[i].Split(Path.DirectorySeparatorChar);
			string name = split[split.Length - 1];
			// The last 4 characters, ".sav", are cut off, so "slot1.sav" shows as "slot1".
			texts[0].text = name.Substring(0, name.Length - 4);
			texts[1].text = string.Format("{0}:{1} {2}", saveTime.Hour, saveTime.Minute, saveTime);

			int index = i;
			// Buttons are added in savedGames order, and SelectSavedGame relies on that when it
			// compares child index with index.
			go.GetComponent<Button>().onClick.AddListener(() => { menuCtrl.uiAudioSource.PlayOneShot(menuCtrl.clickSfx); SelectSavedGame(index); });
		}
	}

	public void SelectMap(MetaData map) {

		for (int i = 0; i < maps.Length; i++) {
			mapGos[i].GetComponent<Button>().interactable = true;
		}

		currentMap = map;

		// The title falls back to entry 0 when getValue() gives null; the description does the
		// same below.
		string description = map.displayName.getValue();
		if (description == null) description = map.displayName.getValue(0);
		mapTitle.text = description;

		description = map.description.getValue();
		if (description == null) description = map.description.getValue(0);

		//enable lobby items
		mapDifficulty[0].transform.parent.gameObject.SetActive (true);
		playerPositions[0].transform.parent.gameObject.SetActive(true);

		//preview
		if (map.preview != null) {

			mapPreview.enabled = true;

			// The preview's raw bytes are loaded into a texture the size of the map in tiles.
			Texture2D tex = new Texture2D(map.width, map.height);
			tex.LoadRawTextureData(map.preview);
			mapPreview.texture = tex;
			tex.Apply();

			//show player positions
			RectTransform rect = playerPositions[0].transform.parent.GetComponent<RectTransform>();

			int playerIndex = 1;
			float minX = Geometry.TilePosX(0, 0);
			float maxX = Geometry.TilePosX(map.width - 1, map.height - 1);
			float minY = Geometry.TilePosY(map.width - 1, 0);
			float maxY = Geometry.TilePosY(0, map.height - 1);

			// Per axis, the marker panel's size is divided by the span between the tile positions
			// of the map's corners, and each faction's x and y are multiplied by that factor.
			Vector2 factor = new Vector2(rect.sizeDelta.x / (maxX - minX), rect.sizeDelta.y / (minY - maxY));

			for (int i = 0; i < map.factions.Length; i++) {

				// Slots no one plays (None) and factions without a start position (x < 0) get no marker.
				// The shown numbers count only the placed players, starting at 1.
				if (map.factions[i].type != FactionType.None && map.factions[i].x >= 0) {

					playerPositions[i].gameObject.SetActive(true);
					playerPositions[i].text = playerIndex.ToString();
					// playerPositions is indexed by faction slot, so it needs at least as many
					// entries as map.factions.
					playerPositions[i].color = Faction.MinimapColors[map.factions[i].color];
					playerPositions[i].rectTransform.localPosition = new Vector2(
						map.factions[i].x * factor.x , map.factions[i].y * factor.y
					);

					playerIndex++;
				} else {

					playerPositions[i].gameObject.SetActive(false);
				}

			}

		} else {
			mapPreview.enabled = false;
		}

		mapDescription.text = description;
		mapSize.text = Misc.GetMapSizeInWord(map.width, map.height);

		menuCtrl.forwardButton.gameObject.SetActive(true);
	}

	public void UnselectMap() {

		if (currentMap != null) {

			//enable buttons again
			for (int i = 0; i < maps.Length; i++) {
				mapGos[i].GetComponent<Button>().interactable = true;
			}
		}

		currentMap = null;
		if (!World.isEditMode) {

			mapTitle.text = "---";
			mapDescription.text = "";

			// Outside edit mode, clearing the map also resets the title to "---" and switches
			// difficulty back to the toggle at index 2.
			mapDifficulty[2].isOn = true;
		}

		// Forward stays visible in edit mode, because there it also works with no map chosen.
		menuCtrl.forwardButton.gameObject.SetActive(World.isEditMode);

		mapPreview.enabled = false;
		mapDifficulty[0].transform.parent.gameObject.SetActive(false);
		playerPositions[0].transform.parent.gameObject.SetActive(false);

		for (int i = 0; i < playerPositions.Length; i++) {
			playerPositions[i].gameObject.SetActive(false);
		}
	}

	public void SetMapSize(Dropdown dropdown) {
		// Width and height get the same value, the dropdown index plus 2: option 0 gives 2, and
		// option 3 gives 5.
		World.Width = World.Height = (byte)(dropdown.value + 2);
	}

	public void SetDefaultTile(Dropdown dropdown) {
		// The dropdown index is cast straight to TileType, so the options must follow the enum's
		// order.
		World.defaultTile = (TileType)dropdown.value;
	}

	void SelectSavedGame(int index) {

		for (int i = 0; i < savesContainer.childCount; i++) {
			// Every saved-game button but the chosen one is enabled again.
			savesContainer.GetChild(i).GetComponent<Button>().interactable = i != index;
		}
		selectedSave = index;

		menuCtrl.forwardButton.gameObject.SetActive(true);
	}
}
