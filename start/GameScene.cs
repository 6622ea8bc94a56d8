// Scene 1, "Game", and the prefabs it and the lobby use, built as the saved scene and prefabs would hold them.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Tilemaps;
using UnityEngine.UI;
using static Ui;

/// <summary>
/// Builds the "Game" scene and the hand prefab in code. The names passed to Set are plain strings,
/// so the compiler does not check them against any member, and a renamed field must be renamed here
/// too.
/// </summary>
public static class GameScene
{
	/// <summary>
	/// Game and HandPrefab are passed as method groups, so nothing is built while Register runs;
	/// each builder runs only when it is invoked through the registration.
	/// </summary>
	public static void Register()
	{
		Player.RegisterScene(1, "Game", Game);
		Resources.Register("HandPrefabs/HandPrefab", HandPrefab);
	}

	/// Scene 1: the map, its controllers and the game's UI. World comes first: the others read World.me in Awake.
	static void Game()
	{
		var world = Add<World>("World");
		GameObject cam = Obj("Main Camera");
		cam.tag = "MainCamera";
		Camera camera = cam.AddComponent<Camera>();
		camera.orthographic = true;
		// An orthographic size of 8 is half the view's height, so the camera shows 16 world units
		// from top to bottom. At z = -10 it sits in front of the map's z = 0 plane.
		camera.orthographicSize = 8;
		cam.transform.position = new Vector3(0, 0, -10);
		// Enabled in the scene (World.Start enables it again): Minimap.Init finds it with FindObjectOfType.
		var camCtrl = cam.AddComponent<CameraController>();
		// Each of the eight directions fills the field "cursorPan" + name with a texture named
		// "CursorPan" + name. For example, "UpRight" sets cursorPanUpRight to a texture named
		// CursorPanUpRight.
		foreach (string c in new[] { "Right", "Left", "Up", "Down", "UpRight", "UpLeft", "DownRight", "DownLeft" })
			Set(camCtrl, "cursorPan" + c, Cursor("CursorPan" + c));
		// The Buttons, Sliders and EventTriggers built below rely on an EventSystem in the scene
		// to receive pointer events.
		Obj("EventSystem").AddComponent<EventSystem>();

		// The isometric grid: tile (x, y) has its centre at Geometry.TilePosX/Y, x + y across and x - y up.
		var grid = Add<Grid>("Grid");
		grid.cellLayout = GridLayout.CellLayout.Isometric;
		// The YXZ swizzle swaps a cell's x and y before layout, and the cell size below lists
		// twice Geometry.constY first and twice Geometry.constX second.
		grid.cellSwizzle = GridLayout.CellSwizzle.YXZ;
		grid.cellSize = new Vector3(Geometry.constY * 2, Geometry.constX * 2, 1);
		// Every tilemap made through Map is a new child of the grid, so all of them share its
		// isometric layout. They are stacked in the order they are created.
		Tilemap Map(string name) => Add<Tilemap>(name, grid.transform);
		Set(world, "grid", grid);
		Set(world, "eventDefines", TextFile("EventDefines.csv"));
		world.camCtrl = camCtrl;

		TileDatabase tiles = Tiles("Tiles.txt");
		// Named looks up prefix + 0 up to prefix + (count - 1) by exact name, taking the first
		// match when names repeat. For example, Named("Fog_", 30) needs Fog_0 to Fog_29 in
		// Tiles.txt. First throws if any of them is absent, and it also throws when the list file
		// gave no tiles at all.
		TileBase[] Named(string prefix, int count) => Enumerable.Range(0, count).Select(i => tiles.tiles.First(t => t.name == prefix + i)).ToArray();

		var objects = Add<GameObjectController>("GameObjectController");
		Set(objects, "allSprites", BlankSprites("Sprites.txt"));
		Set(objects, "unitAnimations", BlankSprites("Animations.txt"));
		// Builds one Sprites/Default material per line of TeamColors.txt. Line i takes its name
		// from the file and its colour from Faction.MinimapColors[i], so the file's lines and the
		// colour table must line up by index.
		Set(objects, "teamColors", Lines("TeamColors.txt").Select((n, i) => new Material(Shader.Find("Sprites/Default")) { name = n, color = Faction.MinimapColors[i] }).ToArray());
		Set(objects, "iconPrefab", Player.BuildAsset(() => Add<SpriteRenderer>("PlanIcon").gameObject));

		var tileCtrl = Add<TileController>("TileController");
		Set(tileCtrl, "tilebases", tiles);
		Set(tileCtrl, "tileMap", Map("Tiles"));
		Set(tileCtrl, "tileTransitionMap", Map("TileTransitions"));
		Set(tileCtrl, "tileworkMap", Map("Tilework"));
		Set(tileCtrl, "tilework3Dpt1", Map("Tilework3D_1"));
		Set(tileCtrl, "tilework3Dpt2", Map("Tilework3D_2"));
		Set(tileCtrl, "fogMap", Map("Fog"));
		Set(tileCtrl, "constructionSiteMap", Map("ConstructionSites"));
		// The fog needs thirty consecutive tiles and the construction sites need eleven, all
		// looked up by name from the same database the TileController receives.
		Set(tileCtrl, "fogTiles", Named("Fog_", 30));
		Set(tileCtrl, "constructionTiles", Named("Construction_", 11));
		// Builds fourteen blank border sprites, Border_0 to Border_13, by index.
		Set(tileCtrl, "borderSprites", Enumerable.Range(0, 14).Select(i => Blank("Border_" + i)).ToArray());

		Transform canvas = Add<Canvas>("Canvas").transform;
		var weather = Add<WeatherController>("WeatherController");
		Set(weather, "weatherOverlay", Add<Image>("WeatherOverlay", canvas, false));

		// No reference is kept to these three objects; only their names and the EditorItem tag
		// identify them.
		Obj("WAITING_0", canvas);
		Obj("WAITING_1", canvas);
		Obj("EditorPanel", canvas).tag = "EditorItem";
		GameObject windows = Obj("Windows", canvas);

		var ui = Add<UIController>("UIController");
		// Scene creates the Options window under Windows. The Find below only succeeds after this
		// call, so the call must stay above it.
		Scene(ui, canvas, windows.transform, Map("UI"), Map("Appeal"), tiles);

		var sound = Add<SoundController>("SoundController");
		Set(sound, "allSounds", BlankSounds("Sounds.txt"));
		// Music plays from an AudioSource on the controller itself and ambience from a second one
		// on a child, so the two have separate sources.
		sound.musicSource = sound.gameObject.AddComponent<AudioSource>();
		sound.ambienceSource = Add<AudioSource>("Ambience", sound.transform);
		Transform options = windows.transform.Find("Options");
		Slider sfx = Slider("SfxVolume", options), music = Slider("MusicVolume", options);
		// The listeners ignore the float value they receive and pass the slider itself, so the
		// handler reads the value from the slider.
		sfx.onValueChanged.AddListener(_ => sound.OnSfxVolChange(sfx));
		music.onValueChanged.AddListener(_ => sound.OnMusicVolChange(music));
		sound.sfxVolSlider = sfx;
		sound.musicVolSlider = music;

		GameObject minimapGo = Obj("Minimap", canvas);
		var minimap = minimapGo.AddComponent<Minimap>();
		var clicker = (RectTransform)Obj("MinimapClicker", minimapGo.transform).transform;
		// The clicker is 200 by 200 units. The camera pointer and the minimap image are built as
		// its children.
		clicker.sizeDelta = new Vector2(200, 200);
		Set(minimap, "minimapClicker", clicker);
		// The minimap reads the pointer while it is over the clicker.
		var hover = clicker.gameObject.AddComponent<EventTrigger>();
		// Each Trigger entry turns a pointer event into a plain call, so entering the clicker
		// calls MinimapToggle(true) and leaving it calls MinimapToggle(false).
		hover.triggers.Add(Trigger(EventTriggerType.PointerEnter, () => minimap.MinimapToggle(true)));
		hover.triggers.Add(Trigger(EventTriggerType.PointerExit, () => minimap.MinimapToggle(false)));
		Set(minimap, "cameraPointer", Add<Image>("CameraPointer", clicker).gameObject);
		Set(minimap, "minimap", Add<RawImage>("MinimapImage", clicker));
		Set(minimap, "pingPrefab", Player.BuildAsset(() =>
		{
			// The ping prefab has a PingContainer root with a single Image child. That same Image
			// is the only entry in the container's images array and is also the image field of the
			// PingMain placed on it.
			var ping = Add<PingContainer>("Ping");
			Image image = Add<Image>("PingImage", ping.transform);
			Set(ping, "images", new[] { image });
			Set(image.gameObject.AddComponent<PingMain>(), "image", image);
			return ping.gameObject;
		}));

		GameObject box = Obj("DescriptionBox", canvas, false);
		// The controller lives on its own object beside the box, so deactivating the box's
		// GameObject does not disable the DescriptionBox component that shows and hides it.
		var description = Add<DescriptionBox>("DescriptionBoxController", canvas);
		description.descriptionBox = box;
		description.descriptionText = Text("DescriptionText", box.transform);
		description.imagery = Obj("Imagery", box.transform);
		description.descriptionImg = Add<Image>("DescriptionImage", description.imagery.transform);

		// The editor is built last and gets the same UIController, canvas and tile database, plus
		// a separate Debug tilemap that is created on the grid at this point.
		EditorPrefab.Scene(Add<EditorController>("EditorController"), ui, canvas, Map("Debug"), tiles);
	}

	/// The game's UI panels under the canvas, and the UIController fields that point into them.
	static void Scene(UIController ui, Transform canvas, Transform windows, Tilemap uiTilemap, Tilemap appealTilemap, TileDatabase tiles)
	{
		// TileNamed throws if the database has no tile of that exact name, so Selection,
		// SpellIndicator and Preview_0 to Preview_3 must all be listed in Tiles.txt.
		TileBase TileNamed(string name) => tiles.tiles.First(t => t.name == name);
		// Blanks gives count sprites named prefix + index. For example, Blanks("Satisfaction_", 3)
		// gives Satisfaction_0, Satisfaction_1 and Satisfaction_2.
		Sprite[] Blanks(string prefix, int count) => Enumerable.Range(0, count).Select(i => Blank(prefix + i)).ToArray();

		// Top panel: the local faction's resources.
		Transform top = Obj("TopPanel", canvas).transform;
		top.gameObject.tag = "GameItem";
		Set(ui, "knowledegeAmount", Text("Knowledge", top));
		Set(ui, "coinAmount", Text("Coins", top));
		Set(ui, "manaAmount", Text("Mana", top, "0"));
		Set(ui, "bedsInfo", Text("Beds", top));
		Set(ui, "satisfactionInfo", Text("Satisfaction", top));
		Set(ui, "satisfactionImage", Add<Image>("SatisfactionImage", top));
		Set(ui, "satisfactionSprites", Blanks("Satisfaction_", 3));
		Set(ui, "weatherInfo", Add<Image>("Weather", top));
		Set(ui, "nextCivilianTimer", (RectTransform)Obj("NextCivilian", top).transform);
		Set(ui, "carrierCountText", Text("Carriers", top));
		// These three buttons get their click handlers further down, once the chat and the
		// diplomacy and quest views they open exist.
		Button chatLog = Button("ChatLog", top), diplomacyBtn = Button("DiplomacyButton", top), questsBtn = Button("Quests", top);
		Set(ui, "chatLogBtn", chatLog);
		Set(ui, "diplomacyBtn", diplomacyBtn);
		Set(ui, "questsBtn", questsBtn);
		Button("Pause", top, null, ui.Pause);
		// Beside the top panel, not in it: edit mode removes the panel, and the speed control's cooldown must have started first.
		Dropdown speed = Dropdown("GameSpeed", canvas, "0.5", "1", "2", "3");
		// Index 1 selects "1" from the options 0.5, 1, 2 and 3. It is set before the listener is
		// added, so this initial value does not call SetSpeed.
		speed.value = 1;
		speed.gameObject.AddComponent<DropdownCooldown>().cooldown = 1;
		speed.onValueChanged.AddListener(_ => ui.SetSpeed());
		Set(ui, "gameSpeed", speed);

		// The views the tabs switch between; the build view holds the placement categories.
		Transform views = Obj("Views", canvas).transform;
		Set(ui, "mainViewBox", views);
		GameObject View(string name) => Obj(name, views);
		// The build view is parented to the canvas, while the other views go under Views through
		// View. As a result, mainViewBox does not contain the build view.
		GameObject build = Obj("BuildView", canvas), administration = View("AdministrationView"), library = View("LibraryView");
		GameObject trade = View("TradeView"), diplomacy = View("DiplomacyView"), quests = View("QuestsView");
		GameObject statistics = View("StatisticsView"), widget = View("WidgetView"), doodad = View("DoodadView");
		Set(ui, "buildView", build);
		string[] categories = { "Infrastructure", "Needs", "Food", "Industry", "Decorations", "Military", "Defense", "Buildings" };
		// Each category gets a child panel under the build view and is stored in a field named
		// "cat_" plus the lowercased category. For example, "Military" is stored in cat_military.
		// The categories come first among the build view's children.
		foreach (string c in categories) Set(ui, "cat_" + c.ToLower(), Obj(c, build.transform).transform);
		Set(ui, "placementPreviewBuildingTypeIcon", Add<Image>("PreviewIcon", Obj("PlacementPreview", build.transform).transform));
		// PlacementPreview was created inside the call above and is fetched again by name, because
		// only its icon was kept.
		Transform preview = build.transform.Find("PlacementPreview");
		Set(ui, "placementPreviewType", Text("PreviewType", preview));
		Set(ui, "placementPreviewDesc", Text("PreviewDescription", preview));
		// Builds four cost slots, Cost0 to Cost3, each with an Icon image followed by an Amount
		// text.
		Set(ui, "placementCostPreviews", Many("Cost", preview, 4, go => { Add<Image>("Icon", go.transform); Text("Amount", go.transform); }));
		Button("Demolish", build.transform, null, ui.Demolish); // the last two children (preview, demolish) are not category panels
		Set(ui, "placementButtonPrefab", Player.BuildAsset(() => Entry("PlacementButton")));

		Transform tabs = Obj("ViewTabs", canvas).transform;
		foreach (GameObject view in new[] { build, administration, library, trade, diplomacy, quests, statistics })
			Button(view.name.Replace("View", "Tab"), tabs, null, () => ui.ShowView(view));
		// The top-panel diplomacy and quest buttons open the same views as their tabs do.
		diplomacyBtn.onClick.AddListener(() => ui.ShowView(diplomacy));
		questsBtn.onClick.AddListener(() => ui.ShowView(quests));
		ui.viewTabs = tabs;

		// Administration: ware distribution, taxes and rations.
		Set(ui, "distributionCategories", Obj("DistributionCategories", administration.transform).transform);
		Set(ui, "distributionCategoryBtnPrefab", Player.BuildAsset(() => Entry("DistributionCategory")));
		// The distribution panel of one ware: UIController.Start opens it for Timber.
		Transform distribution = Obj("Distribution", canvas, false).transform;
		Set(ui, "currentWare", Add<Image>("CurrentWare", distribution));
		Set(ui, "distribSliders", Enumerable.Range(0, 4).Select(i =>
		{
			// Each of the four sliders runs from 0 to 10. Its Background, Icon and Value children
			// are added in that order after whatever Slider itself builds.
			Slider s = Slider("Distribution" + i, distribution, 0, 10);
			Add<Image>("Background", s.transform);
			Add<Image>("Icon", s.transform);
			Text("Value", s.transform);
			int id = i;
			// The slider's index is passed to OnDistribSliderValChanged, so the handler knows
			// which of the four sliders changed.
			s.onValueChanged.AddListener(_ => ui.OnDistribSliderValChanged(id));
			return s;
		}).ToArray());
		// Policy builds a slider under the administration view and stores the Image on its Handle
		// child in the named UIController field, then returns the slider so a listener can be
		// attached.
		Slider Policy(string name, int min, int max, string field)
		{
			Slider s = Slider(name, administration.transform, min, max);
			Set(ui, field, Add<Image>(name + "Image", Obj("Handle", s.transform).transform));
			return s;
		}
		// The tax slider has seven steps, from 0 to 6, and the ration slider has three, from -1 to
		// 1.
		Slider tax = Policy("Taxes", 0, 6, "taxSliderImg"), rations = Policy("Rations", -1, 1, "rationSliderImg");
		tax.onValueChanged.AddListener(_ => ui.ChangeTaxes(tax));
		rations.onValueChanged.AddListener(_ => ui.ChangeRations(rations));
		Set(ui, "taxText", Text("TaxText", administration.transform));
		Set(ui, "rationText", Text("RationText", administration.transform));
		Set(ui, "rationSprites", Blanks("Ration_", 4));

		// Library: one entry per research in a scroll view.
		Transform researchContainer = Obj("Researches", Obj("Viewport", Add<ScrollRect>("ResearchScroll", library.transform).transform).transform).transform;
		Set(ui, "researchContainer", researchContainer);
		Set(ui, "researchPrefab", Player.BuildAsset(() =>
		{
			// A research entry's children are Name, Knowledge (holding KnowledgeCost), Coins
			// (holding CoinCost) and Levels, in that order.
			GameObject go = Obj("Research");
			go.AddComponent<Button>();
			go.AddComponent<EventTrigger>();
			Text("Name", go.transform);
			Text("KnowledgeCost", Obj("Knowledge", go.transform).transform);
			Text("CoinCost", Obj("Coins", go.transform).transform);
			Obj("Levels", go.transform);
			return go;
		}));

		// Market.
		Set(ui, "tradeView", trade);
		Set(ui, "marketplaceItemContainer", Obj("MarketItems", trade.transform).transform);
		Set(ui, "marketplaceItemPrefab", Player.BuildAsset(() =>
		{
			// A market item's children are Icon, Price, Frame and Stock, at indexes 0 to 3.
			var item = Add<MarketplaceBtnHandler>("MarketItem");
			Add<Image>("Icon", item.transform);
			Text("Price", item.transform);
			// Child 3 shows how many the storages hold.
			Add<Image>("Frame", item.transform);
			Text("Stock", item.transform);
			return item.gameObject;
		}));

		// Diplomacy and the scores of every faction in play.
		Set(ui, "diplomacyProfileContainer", Obj("Profiles", diplomacy.transform).transform);
		Set(ui, "diplomacyProfilePrefab", Player.BuildAsset(() =>
		{
			var profile = Add<DiplomacyProfile>("DiplomacyProfile");
			profile.title = Text("Title", profile.transform);
			profile.portrait = Add<Image>("Portrait", profile.transform);
			profile.color = Add<Image>("Color", profile.transform);
			// The interactions are numbered from 1, so the first button calls PromptInteraction(1)
			// and the fourth calls PromptInteraction(4). Each lambda captures its own Select
			// argument.
			profile.interactions = Enumerable.Range(1, 4).Select(i => Button("Interaction" + i, profile.transform, null, () => profile.PromptInteraction(i))).ToArray();
			// The cost objects Cost1 to Cost4 each hold a Text named Cost. Entry 0 of costs is the
			// Text inside Cost1.
			profile.costs = Enumerable.Range(1, 4).Select(i => Text("Cost", Obj("Cost" + i, profile.transform, false).transform)).ToArray();
			return profile.gameObject;
		}));
		GameObject interaction = Obj("InteractionDialogue", canvas, false);
		Set(ui, "diplomacyInteractionDialogue", interaction);
		Set(ui, "diplomacyInteractionText", Text("InteractionText", interaction.transform));
		// Only the Deny button is stored, together with its cost text. Accept is reached only
		// through its click.
		Set(ui, "diplomacyInteractionDeny", Button("Deny", interaction.transform, null, () => ui.OnInteractionDialogueAnswer(false)));
		Button("Accept", interaction.transform, null, () => ui.OnInteractionDialogueAnswer(true));
		Set(ui, "diplomacyInteractionDenyCost", Text("DenyCost", Obj("DenyCostBox", interaction.transform).transform));
		Set(ui, "interactionTimer", (RectTransform)Obj("InteractionTimer", interaction.transform).transform);
		Set(ui, "factionScoresContainer", Obj("FactionScores", canvas).transform);
		Set(ui, "factionScoresPrefab", Player.BuildAsset(() =>
		{
			GameObject go = Obj("FactionScore");
			Text("Name", go.transform);
			Text("Score", go.transform);
			return go;
		}));
		Transform declarations = Obj("Declarations", canvas).transform;
		// Builds three declaration slots. Each one's Name text is child 0 and its Timer text is
		// child 1, which the two lookups below depend on. All three start inactive.
		GameObject[] declarationGos = Many("Declaration", declarations, 3, go => { Text("Name", go.transform); Text("Timer", go.transform); });
		foreach (GameObject go in declarationGos) go.SetActive(false);
		Set(ui, "declarationGos", declarationGos);
		Set(ui, "declarationNames", declarationGos.Select(g => g.transform.GetChild(0).GetComponent<Text>()).ToArray());
		Set(ui, "declarationTimers", declarationGos.Select(g => g.transform.GetChild(1).GetComponent<Text>()).ToArray());

		// Quests, statistics.
		Set(ui, "objectivesContainer", Obj("Objectives", quests.transform).transform);
		Set(ui, "objectivePrefab", Player.BuildAsset(() => Add<Text>("Objective").gameObject));
		Set(ui, "statisticsView", statistics);
		Set(ui, "luxuryPercentages", Enumerable.Range(0, 4).Select(i => Text("Luxury" + i, statistics.transform)).ToArray());

		// The selected building, unit or doodad.
		Set(ui, "widgetView", widget);
		Transform w = widget.transform;
		Set(ui, "widgetType", Text("WidgetType", Obj("Header", w).transform));
		Set(ui, "widgetPortrait", Add<Image>("WidgetPortrait", w));
		Set(ui, "disableButtonSprites", Blanks("Disable_", 2));
		Set(ui, "priorityButtonSprites", Blanks("Priority_", 2));
		GameObject wares = Obj("WareSubview", w);
		Set(ui, "wareSubview", wares);
		// Each ware container in a panel of its own: the widget shows and hides the panels.
		foreach (string c in new[] { "wareContainer", "caravanContainer", "needsContainer", "productsContainer" })
		{
			// The field name gives both object names. For example, "wareContainer" gives a
			// WareContainer object inside a WarePanel, which is itself inside WareSubview.
			string name = char.ToUpper(c[0]) + c.Substring(1);
			Set(ui, c, Obj(name, Obj(name.Replace("Container", "Panel"), wares.transform).transform).transform);
		}
		Set(ui, "wareBtnPrefab", Player.BuildAsset(() =>
		{
			GameObject go = Entry("WareButton");
			// Child 1 is the toggle's box with its mark; the count is the Text after it.
			Add<Image>("Mark", Obj("Box", go.transform).transform);
			// Entry has already added Icon and Text, so Box is created at index 2. Moving it to
			// index 1 gives the order Icon, Box, Text.
			go.transform.Find("Box").SetSiblingIndex(1);
			go.AddComponent<Toggle>();
			return go;
		}));
		// A storehouse's caravan: the ware picked, moved by 10 or 1 out of the caravan (buttons 0, 1) or into it (2, 3), then sent off.
		GameObject dispatch = Obj("CaravanDispatch", w, false);
		Set(ui, "caravanDispatch", dispatch);
		Set(ui, "caravanSelectedWareImg", Add<Image>("CaravanWareIcon", dispatch.transform));
		Set(ui, "caravanSelectedWareText", new[] { Text("CaravanWare", dispatch.transform), Text("CaravanAmounts", dispatch.transform) });
		int[] amounts = { -10, -1, 1, 10 };
		// The format "+0;-0" labels the buttons "-10", "-1", "+1" and "+10". Each button passes
		// its signed amount to ChangeCaravanWares.
		Set(ui, "caravanChangeWareBtns", amounts.Select((n, i) => Button("CaravanWare" + i, dispatch.transform, n.ToString("+0;-0"), () => ui.ChangeCaravanWares(n))).ToArray());
		Button("ReleaseCaravan", dispatch.transform, null, ui.ReleaseCaravan);
		// The description container hangs on the canvas, while its requirement icons and amounts
		// are built inside the widget view.
		Set(ui, "unitDesc_Container", Obj("UnitDescription", canvas, false));
		Set(ui, "unitDesc_Req", Enumerable.Range(0, 4).Select(i => Add<Image>("Requirement" + i, w)).ToArray());
		Set(ui, "unitDesc_Nums", Enumerable.Range(0, 4).Select(i => Text("RequirementAmount" + i, w)).ToArray());
		// Builds eight Buff children, each with one Image, and stores those Images.
		Set(ui, "buffIcons", Many("Buff", Obj("Buffs", w).transform, 8, go => go.AddComponent<Image>()).Select(g => g.GetComponent<Image>()).ToArray());
		// The unit orders (UIController.IssueUnitOrder): the first three for every unit, the others for units that attack.
		Transform orders = Obj("Orders", w).transform;
		Set(ui, "orderButtons", new[] { "Stop", "RotateClockwise", "RotateAntiClockwise", "AttackMove", "MergeFormation",
			"SetFormationShape_Square", "SetFormationShape_Rectangle", "SetFormationShape_Line" }.Select(o => Button(o, orders, null, () => ui.IssueUnitOrder(o))).ToArray());
		GameObject[] abilities = Many("Ability", Obj("Abilities", w).transform, 4, go => { go.AddComponent<Button>(); Add<Image>("Icon", go.transform); Text("Cooldown", go.transform); });
		// Each ability object's Icon is child 0 and its Cooldown text is child 1. The buttons call
		// CastAbility with indexes 0 to 3.
		Set(ui, "unitAbilities", abilities.Select((g, i) => { var b = g.GetComponent<Button>(); b.onClick.AddListener(() => ui.CastAbility(i)); return b; }).ToArray());
		Set(ui, "unitAbilityIcons", abilities.Select(g => g.transform.GetChild(0).GetComponent<Image>()).ToArray());
		Set(ui, "unitAbilityCds", abilities.Select(g => g.transform.GetChild(1).GetComponent<Text>()).ToArray());
		GameObject[] inhabitants = Many("Inhabitant", Text("Inhabitants", w).transform, 8, go => go.AddComponent<Image>());
		GameObject[] inhSlots = Many("InhabitantSlot", Obj("InhabitantSlots", w).transform, 8, go => go.AddComponent<Image>());
		for (int i = 0; i < 8; i++)
		{
			// The copy is needed because a for loop shares one variable across all its iterations.
			// Without it, every lambda would see 8.
			int index = i;
			inhabitants[i].AddComponent<Button>().onClick.AddListener(() => ui.GoToCivilian(index));
			// A slot at index i passes i + 1, so the third slot (index 2) calls
			// SetInhabitantSlots(3). GoToCivilian takes the index as it is.
			inhSlots[i].AddComponent<Button>().onClick.AddListener(() => ui.SetInhabitantSlots(index + 1));
		}
		Set(ui, "inhabitants", inhabitants);
		Set(ui, "inhSlots", inhSlots);
		Set(ui, "inhSlotSprites", Blanks("InhabitantSlot_", 2));
		Transform storage = Obj("Storage", w).transform;
		Set(ui, "storageSpace", Text("StorageSpace", Obj("Capacity", storage).transform));
		Button("Caravan", storage, null, () => ui.ToggleGameObject(dispatch));
		// The commands of the selected building: disable (or evolve), priority, all wares.
		Button disable = Button("DisableHouse", w, null, ui.ToggleDisableHouse), priority = Button("Priority", w, null, ui.TogglePlanPriority);
		Set(ui, "disableButton", disable.gameObject.AddComponent<Image>());
		Set(ui, "disableButtonText", disable.GetComponentInChildren<Text>(true));
		Set(ui, "priorityButton", priority.gameObject.AddComponent<Image>());
		Set(ui, "priorityButtonText", priority.GetComponentInChildren<Text>(true));
		Set(ui, "toggleAllWaresButton", Button("ToggleAllWares", w, null, ui.ToggleAllWares).gameObject);
		Set(ui, "goToHouseBtn", Button("GoToHouse", w, null, ui.GoToHome).gameObject);
		GameObject tower = Obj("TowerSubview", w);
		Set(ui, "towerSubview", tower);
		// Both rows have eight buttons. Each button passes its 0-based index as captured by the
		// Select lambda.
		Set(ui, "meleeSlots", Enumerable.Range(0, 8).Select(i => Button("Melee" + i, tower.transform, null, () => ui.ReleaseMeleeSoldier(i))).ToArray());
		Set(ui, "rangedSlots", Enumerable.Range(0, 8).Select(i => Button("Ranged" + i, tower.transform, null, () => ui.ReleaseRangedSoldier(i))).ToArray());
		GameObject school = Obj("SchoolSubview", w);
		Set(ui, "schoolSubview", school);
		GameObject[] queue = Many("Queued", school.transform, 5, go => Add<Image>("Icon", go.transform));
		// The copy q has the same purpose as index above: without it, every cancel button would
		// pass 5.
		for (int i = 0; i < queue.Length; i++) { int q = i; queue[i].AddComponent<Button>().onClick.AddListener(() => ui.CancelUnitTraining(q)); }
		Set(ui, "schoolTrainQueueGOs", queue);
		Set(ui, "schoolTrainQueueImgs", queue.Select(g => g.GetComponentInChildren<Image>()).ToArray());
		GameObject trainButtons = Obj("TrainButtons", school.transform);
		trainButtons.AddComponent<Text>();
		Set(ui, "schoolTrainButtonContainer", trainButtons);
		Set(ui, "trainUnitButtonPrefab", Player.BuildAsset(() => Entry("TrainButton")));
		// The repeat mark shows the school's setting; a click flips it and gives the order.
		Toggle repeat = Toggle("RepeatQueue", school.transform);
		repeat.gameObject.AddComponent<EventTrigger>().triggers.Add(Trigger(EventTriggerType.PointerClick, ui.ToggleSchoolRepeatQueue));
		Set(ui, "repeatTrainQueue", repeat);
		GameObject jobs = Obj("JobsSubview", w);
		Set(ui, "otherJobsSubview", jobs);
		// Each job row has Recipe, RecipeText, Product and ProductText at children 0 to 3. The
		// four GetChild lookups below depend on this order.
		GameObject[] otherJobs = Many("Job", jobs.transform, 4, go =>
		{
			Add<Image>("Recipe", go.transform); Text("RecipeText", go.transform);
			Add<Image>("Product", go.transform); Text("ProductText", go.transform);
		});
		Set(ui, "otherJobs", otherJobs);
		Set(ui, "otherJobRecipes", otherJobs.Select(g => g.transform.GetChild(0).GetComponent<Image>()).ToArray());
		Set(ui, "otherJobRecipeText", otherJobs.Select(g => g.transform.GetChild(1).GetComponent<Text>()).ToArray());
		Set(ui, "otherJobProducts", otherJobs.Select(g => g.transform.GetChild(2).GetComponent<Image>()).ToArray());
		Set(ui, "otherJobProductText", otherJobs.Select(g => g.transform.GetChild(3).GetComponent<Text>()).ToArray());
		GameObject construction = Obj("ConstructionSubview", w);
		Set(ui, "constructionSubview", construction);
		GameObject[] costs = Many("Cost", construction.transform, 4, go => { Add<Image>("Icon", go.transform); Text("Amount", go.transform); });
		Set(ui, "constCosts", costs);
		// Each cost slot's stored value is the first Text found in it, which is its Amount.
		Set(ui, "constCostValues", costs.Select(g => g.GetComponentInChildren<Text>()).ToArray());
		Set(ui, "doodadView", doodad);

		// Events, dialogue, end screen.
		GameObject eventView = Obj("EventView", canvas);
		Set(ui, "eventView", eventView);
		Set(ui, "eventName", Text("EventName", eventView.transform));
		Set(ui, "eventDesc", Text("EventDescription", eventView.transform));
		Set(ui, "eventChoices", Enumerable.Range(0, 3).Select(i =>
		{
			int choice = i;
			// The choice buttons start with empty labels. What is stored is their Text, not the
			// Button, so the labels can be rewritten while each click still calls
			// TriggerEventChoice with 0, 1 or 2.
			return Button("Choice" + i, eventView.transform, "", () => ui.TriggerEventChoice(choice)).GetComponentInChildren<Text>();
		}).ToArray());
		Set(ui, "eventTimer", (RectTransform)Obj("EventTimer", eventView.transform).transform);
		GameObject dialogue = Obj("DialogueWindow", canvas);
		Set(ui, "dialogueWindow", dialogue);
		Set(ui, "dialoguePortrait", Add<Image>("Portrait", dialogue.transform));
		Set(ui, "dialogueText", Text("DialogueText", dialogue.transform));
		Button("Continue", dialogue.transform, null, ui.ProgressDialogue);
		GameObject defeat = Obj("EndScreen", canvas);
		// The end screen has two buttons: Continue calls ContinueGame and EndGame calls EndGame.
		Set(ui, "OnDefeatOverlay", defeat);
		Set(ui, "OnDefeatText", Text("Result", defeat.transform));
		Set(ui, "OnDefeatMessage", Text("Message", defeat.transform));
		Button("Continue", defeat.transform, null, ui.ContinueGame);
		Button("EndGame", defeat.transform, null, ui.EndGame);

		// Windows (hidden at the start): options with saving, the hotkey toggles and the restart button.
		Transform options = Obj("Options", windows).transform;
		// The options button flips the window's own active flag, so each click opens a closed
		// window or closes an open one.
		Button("OptionsButton", top, null, () => options.gameObject.SetActive(!options.gameObject.activeSelf));
		Set(ui, "saveFileNameInput", Input("SaveName", options));
		Button("Save", options, null, ui.SaveWorld);
		Button("BackToMenu", options, null, ui.BackToMenu);
		Set(ui, "hideBuildingsToggle", Toggle("HideBuildings", options));
		Set(ui, "showAppealToggle", Toggle("ShowAppeal", options));
		Set(ui, "restartMissionButton", Button("RestartMission", options, null, ui.RestartMission).gameObject);
		Set(ui, "waitingForPlayers", Obj("WaitingForPlayers", windows));
		// The demolish question: ShowView opens the view itself, which holds the question and the answers.
		ui.demolishConfirmView = Text("DemolishConfirm", windows).gameObject;
		// The listener added here runs after any listener Button registered, so ConfirmDemolish is
		// invoked before the view is closed with ShowView(null).
		Button("Yes", ui.demolishConfirmView.transform, null, ui.ConfirmDemolish).onClick.AddListener(() => ui.ShowView(null));
		Button("No", ui.demolishConfirmView.transform, null, () => ui.ShowView(null));

		// Chat and notifications, bottom left.
		Transform bottomLeft = Obj("BottomLeft", canvas).transform;
		Obj("Notifications", bottomLeft, false);
		// The chat is nested as BottomLeft, then ChatWindow, then Chat. The ChatBehavior and
		// SteamChat components share the Chat object.
		GameObject chatGo = Obj("Chat", Obj("ChatWindow", bottomLeft).transform);
		var chat = chatGo.AddComponent<ChatBehavior>();
		chatGo.AddComponent<SteamChat>();
		chat.messageContainer = Add<VerticalLayoutGroup>("Messages", chatGo.transform).transform;
		chat.messageHistory = Obj("MessageHistory", chatGo.transform, false).transform;
		// The top panel's chat log button shows and hides the message history, which starts
		// hidden.
		chatLog.onClick.AddListener(() => ui.ToggleGameObject(chat.messageHistory.gameObject));
		chat.messagePrefab = Player.BuildAsset(() => Add<Text>("Message").gameObject);
		chat.input = Input("ChatInput", chatGo.transform);
		chat.input.gameObject.SetActive(false);
		Set(ui, "chatBehavior", chat);

		// The hand's markers on the map.
		Set(ui, "uiTilemap", uiTilemap);
		Set(ui, "appealTilemap", appealTilemap);
		Set(ui, "selectionTile", TileNamed("Selection"));
		ui.spellIndicator = TileNamed("SpellIndicator");
		// The four placement preview tiles are Preview_0 to Preview_3, looked up in order.
		ui.previews = Enumerable.Range(0, 4).Select(i => TileNamed("Preview_" + i)).ToArray();
		ui.selectionCirclePrefab = Player.BuildAsset(() => Add<SpriteRenderer>("SelectionCircle").gameObject);
		ui.selectionBox = Add<Image>("SelectionBox", canvas).gameObject;
		// The rally point is built without a parent, so it is a world SpriteRenderer rather than a
		// child of the canvas.
		ui.rallyPoint = Add<SpriteRenderer>("RallyPoint", null, false).gameObject;
		ui.demolishCost = Text("DemolishCost", canvas).gameObject;
		ui.UISoundSource = Add<AudioSource>("UISound", canvas);
	}

	/// <summary>
	/// Trigger wraps a parameterless action as an EventTrigger entry for one event type. The event
	/// data passed to the callback is discarded.
	/// </summary>
	static EventTrigger.Entry Trigger(EventTriggerType id, Action listener)
	{
		var entry = new EventTrigger.Entry { eventID = id };
		entry.callback.AddListener(_ => listener());
		return entry;
	}

	/// `count` children named name0.., each made by `fill`.
	static GameObject[] Many(string name, Transform parent, int count, Action<GameObject> fill)
		=> Enumerable.Range(0, count).Select(i => { GameObject go = Obj(name + i, parent); fill(go); return go; }).ToArray();

	/// A button with a frame and an icon image (the icon is its second Image), and hover events.
	static GameObject Entry(string name)
	{
		// An entry's children are Icon at index 0 and Text at index 1. The ware button moves its
		// Box between these two.
		GameObject go = Obj(name);
		go.AddComponent<Image>();
		go.AddComponent<Button>();
		go.AddComponent<EventTrigger>();
		Add<Image>("Icon", go.transform);
		Text("Text", go.transform);
		return go;
	}

	/// "HandPrefabs/HandPrefab": the local player's Hand, which reads mouse and keys and gives the orders.
	static UnityEngine.Object HandPrefab()
	{
		var hand = Add<Hand>("HandPrefab");
		// The hand gets nine blank direction sprites, Direction_0 to Direction_8.
		Set(hand, "directionSprites", Enumerable.Range(0, 9).Select(i => Blank("Direction_" + i)).ToArray());
		// The empty suffix fills the field "cursor" with a texture named "Cursor". The other
		// suffixes fill fields such as cursorInspect.
		foreach (string c in new[] { "", "Inspect", "Select", "Attack", "SpellInvalid", "SpellValid", "GoInside" })
			Set(hand, "cursor" + c, Cursor("Cursor" + c));
		return hand.gameObject;
	}

	/// A blank cursor image (the cursor art is missing).
	static Texture2D Cursor(string name) => new Texture2D(1, 1) { name = name };

	static string[] Lines(string listFile)
	{
		string path = Path.Combine(Ui.Assets, listFile);
		// A missing list file yields an empty array rather than an error. Lines are trimmed and
		// blank ones dropped, so "  Grass ", "" and "Water" give ["Grass", "Water"].
		return !File.Exists(path) ? new string[0] : File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
	}

	/// A TileDatabase of blank tiles, one for each name in a list file (tile art that is missing).
	static TileDatabase Tiles(string listFile)
	{
		// Each name becomes a Tile named after it with no sprite. Duplicate names stay in the
		// array, and the name lookups take the first of them.
		var db = ScriptableObject.CreateInstance<TileDatabase>();
		db.tiles = Lines(listFile).Select(n =>
		{
			var t = ScriptableObject.CreateInstance<UnityEngine.Tilemaps.Tile>();
			t.name = n;
			return (TileBase)t;
		}).ToArray();
		// The database is named after the list file without its extension, so "Tiles.txt" gives
		// "Tiles".
		db.name = Path.GetFileNameWithoutExtension(listFile);
		return db;
	}
}
