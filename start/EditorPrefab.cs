// The prefab "HandPrefabs/HandEditorPrefab" (HandEditor) that the Game scene instantiates in edit mode, and the
// editor's panels in the Game scene (tagged "EditorItem": UIController destroys them outside edit mode).
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Ui;

public static class EditorPrefab
{
	public static void Register()
	{
		Resources.Register("HandPrefabs/HandEditorPrefab", HandEditorPrefab);
	}

	/// "HandPrefabs/HandEditorPrefab": the editor's Hand, which places and removes what the editor's panels chose.
	static Object HandEditorPrefab()
	{
		var hand = Add<HandEditor>("HandEditorPrefab");
		Set(hand, "directionSprites", Enumerable.Range(0, 9).Select(i => Blank("Direction_" + i)).ToArray());
		foreach (string c in new[] { "", "Inspect", "Select", "Attack", "SpellInvalid", "SpellValid", "GoInside" })
			Set(hand, "cursor" + c, new Texture2D(1, 1) { name = "Cursor" + c });
		return hand.gameObject;
	}

	/// The editor's part of the Game scene: its panels (terrain, doodads, units, factions), the trigger editor (a view
	/// with its tab, and its panel), the mountain ore controls of the doodad view, and EditorController's fields.
	public static void Scene(EditorController editor, UIController ui, Transform canvas, UnityEngine.Tilemaps.Tilemap debugMap, TileDatabase tiles)
	{
		// The editor's panels sit on the editor panel, which is active from the start (EditorController fills the
		// unit and faction panels in Awake and Start and reads what it made). The trigger editor is a view.
		Transform views = canvas.Find("Views");
		Transform panel = canvas.Find("EditorPanel");
		GameObject terrain = Obj("Terrain", panel), doodads = Obj("Doodads", panel), units = Obj("Units", panel);
		GameObject factions = Obj("Factions", panel);
		GameObject triggers = Obj("Trigger Editor", views);
		triggers.tag = "EditorItem";
		Button("TriggerEditorTab", ui.viewTabs, null, () => ui.ShowView(triggers)).gameObject.tag = "EditorItem";
		// The one building panel of the editor (UIController points every category at it) comes first in the build
		// view, among the panels that stay shown in edit mode.
		canvas.Find("BuildView/Buildings").SetAsFirstSibling();
		// The game's placement preview (costs, description) is not part of the editor.
		canvas.Find("BuildView/PlacementPreview").gameObject.tag = "GameItem";

		// Terrain: the tile types, the brush size and the paint bucket.
		foreach (TileType type in System.Enum.GetValues(typeof(TileType)))
			if (type != TileType.Empty) Button(type.ToString(), terrain.transform, null, () => ui.PlaceTile((int)type));
		Toggle bucket = Toggle("PaintBucket", terrain.transform);
		bucket.onValueChanged.AddListener(_ => ui.TogglePaintBucket());
		Slider brush = Slider("BrushSize", terrain.transform, 1, 10);
		brush.onValueChanged.AddListener(_ => editor.SetBrushSize(brush));
		Button("Remove", terrain.transform, null, ui.Demolish);

		// Doodads: each button sets the variation count (the art's: mountains have four) and the growth stage (a grown
		// tree: stage 3), then picks the doodad.
		foreach (var (type, variations, stage) in new[] { ("Tree", 1, 4), ("Stone", 1, 1), ("Rocks", 1, 1), ("Mountain_1x1", 4, 1),
			("Mountain_2x2", 4, 1), ("Mountain_4x4", 4, 1), ("Treasure", 1, 1), ("Flowers_Yellow", 1, 1), ("Reeds", 1, 1), ("Fish", 1, 1) })
			Button(type, doodads.transform, null, () => { ui.SetNumberOfVariations(variations); ui.SetCurrentStage(stage); ui.PlaceDoodad(type); });
		Button("Signpost", doodads.transform, null, () => ui.PlaceTilework("Signpost"));

		// Units: EditorController fills the four civilization panels with a button per unit placeable in the editor.
		Set(editor, "createUnitBtnPrefab", Player.BuildAsset(() =>
		{
			GameObject go = Obj("CreateUnit");
			go.AddComponent<Image>();
			go.AddComponent<Button>();
			go.AddComponent<EventTrigger>();
			Add<Image>("Icon", go.transform);
			return go;
		}));
		foreach (string c in new[] { "humans", "orcs", "goblins", "neutral" })
			Set(editor, "cat_" + c, Obj(char.ToUpper(c[0]) + c.Substring(1), units.transform).transform);

		// Factions: one row per slot (type, character, magic, team, colour buttons), the faction being edited, map options.
		Set(editor, "factionSettingsPrefab", Player.BuildAsset(FactionRow));
		Set(editor, "factionSettingsContainer", Obj("FactionRows", factions.transform).transform);
		Dropdown selected = Dropdown("SelectedFaction", factions.transform);
		selected.onValueChanged.AddListener(_ => editor.ChooseFaction(selected));
		Set(editor, "selectedFaction", selected);
		Set(editor, "lockFactionSettings", Toggle("LockFactionSettings", factions.transform));
		Set(editor, "battleOnlySettings", Toggle("BattleOnly", factions.transform));

		TriggerView(editor, ui, canvas);

		// Debug drawing on the map.
		editor.debugMap = debugMap;
		Set(editor, "debugTile", tiles.tiles.First(t => t.name == "Debug"));
		Set(editor, "debugTextCanvasPrefab", Player.BuildAsset(() => { GameObject go = Obj("DebugText"); Text("Text", go.transform); return go; }));
		Set(editor, "debugLinePrefab", Player.BuildAsset(() => Add<LineRenderer>("DebugLine")));

		// The doodad view's mountain panel: the editor sets the ore and its amount, the game only shows the amount.
		Transform doodadView = views.Find("DoodadView");
		GameObject mountain = Obj("Mountain", doodadView);
		Set(ui, "mountainSubview", mountain);
		Set(ui, "mountainOreIcon", Add<Image>("OreIcon", mountain.transform));
		Text oreText = Text("OreAmount", mountain.transform);
		oreText.gameObject.tag = "GameItem";
		Set(ui, "mountainOreText", oreText);
		InputField oreInput = Input("OreAmountInput", mountain.transform);
		oreInput.gameObject.tag = "EditorItem";
		Set(ui, "mountainOreInput", oreInput);
		Button("SetOreAmount", mountain.transform, null, () => ui.SetMountainOreAmount(oreInput)).gameObject.tag = "EditorItem";
		Dropdown ore = Dropdown("OreType", mountain.transform, "None", "Gold", "Iron", "Crystals");
		ore.gameObject.tag = "EditorItem";
		ore.onValueChanged.AddListener(_ => ui.SetMountainOreType(ore));
		Set(ui, "mountainOreDropdown", ore);
	}

	/// A faction slot's row: its name (Text), and buttons for type, character, magic, team and colour. EditorController
	/// reads the row's Images by position (1 type icon, 3 portrait, 5 magic, 8 colour) and its second Text (team).
	static GameObject FactionRow()
	{
		GameObject row = Obj("FactionRow");
		row.AddComponent<Text>();
		void Part(string name, string shown)
		{
			GameObject b = Obj(name, row.transform);
			b.AddComponent<Image>();
			b.AddComponent<Button>();
			if (shown == "Team") Text("Team", b.transform);
			else Add<Image>(shown, b.transform);
		}
		Part("Type", "TypeIcon");
		Part("Character", "Portrait");
		Part("Magic", "MagicIcon");
		Part("TeamButton", "Team");
		Part("Color", "Swatch");
		return row;
	}

	/// The trigger editor's panel (EditorController.triggerView): Scroll/Viewport/VerticalList holds the sections that
	/// ClearTriggerView hides and the Select* and Show* methods bring back; beside it the function's arguments, the lists
	/// of triggers and variables, and the strings.
	static void TriggerView(EditorController editor, UIController ui, Transform canvas)
	{
		GameObject view = Obj("TriggerView", canvas);
		view.tag = "EditorItem";
		Set(editor, "triggerView", view);
		Transform list = Obj("VerticalList", Obj("Viewport", Obj("Scroll", view.transform).transform).transform).transform;

		// The lists of triggers and variables (filled in Start from the map), and their buttons.
		Transform t = Obj("TriggerLists", view.transform).transform;
		Set(editor, "triggerContainer", Obj("Triggers", t).transform);
		Set(editor, "variableContainer", Obj("Variables", t).transform);
		GameObject Entry(string name) { GameObject go = Obj(name); go.AddComponent<Button>(); Text("Text", go.transform); return go; }
		Set(editor, "triggerPrefab", Player.BuildAsset(() => Entry("Trigger")));
		Set(editor, "variablePrefab", Player.BuildAsset(() => Entry("Variable")));
		Set(editor, "variablePrefab2", Player.BuildAsset(() => Entry("CampaignVariable")));
		Button("NewTrigger", t, null, editor.CreateTrigger);
		Button("CopyTrigger", t, null, editor.CopyTrigger);
		Button("DeleteTrigger", t, null, editor.DeleteTrigger);
		Button("TriggerUp", t, null, () => editor.MoveTrigger(1));
		Button("TriggerDown", t, null, () => editor.MoveTrigger(-1));
		Button("NewVariable", t, null, editor.CreateVariable);
		Button("DeleteVariable", t, null, editor.DeleteVariable);

		// Strings: the map's texts by key, one value per language.
		Transform s = Obj("Strings", view.transform).transform;
		Dropdown languages = Dropdown("StringLanguage", s);
		languages.onValueChanged.AddListener(_ => editor.ChangeLanguage());
		Set(editor, "languageList", languages);
		Dropdown strings = Dropdown("StringList", s);
		strings.onValueChanged.AddListener(_ => editor.SelectString());
		Set(editor, "stringList", strings);
		Set(editor, "stringKey", Input("StringKey", s));
		Set(editor, "stringValue", Input("StringValue", s));
		Button("NewString", s, null, editor.NewString);
		Button("SetString", s, null, editor.EditString);
		Set(editor, "deleteStringBtn", Button("DeleteString", s, null, editor.DeleteString));

		GameObject functions = Obj("TriggerFunctionList", list);
		Set(editor, "triggerFunctionList", functions);
		Set(editor, "functionContainer", Obj("Functions", functions.transform).transform);
		Set(editor, "conditionPrefab", Player.BuildAsset(() => FunctionEntry("Condition")));
		Set(editor, "actionPrefab", Player.BuildAsset(() => FunctionEntry("Action")));
		Button("NewCondition", functions.transform, null, editor.CreateCondition);
		Button("NewAction", functions.transform, null, editor.CreateAction);
		Button("CopyFunction", functions.transform, null, editor.CopyFunction);
		Button("DeleteFunction", functions.transform, null, editor.DeleteFunction);

		GameObject properties = Obj("TriggerProperties", list);
		Set(editor, "triggerProperties", properties);
		Set(editor, "triggerName", Input("TriggerName", properties.transform));
		Set(editor, "triggerDesc", Input("TriggerDescription", properties.transform));
		foreach (string f in new[] { "Active", "Looping", "Objective" })
		{
			Toggle toggle = Toggle("Trigger" + f, properties.transform);
			toggle.onValueChanged.AddListener(_ => editor.EditTrigger());
			Set(editor, "triggerIs" + f, toggle);
		}
		Button("SetTrigger", properties.transform, null, editor.EditTrigger);

		// The function's arguments: 0 the function list, 1-3 input fields, 4-7 choices; each row's Text is its label.
		// The panel is beside the list, not in it: SelectCondition and SelectAction fill the function list after
		// ClearTriggerView has hidden the list's sections, so it must still be active then.
		Transform rows = Obj("FunctionProperties", view.transform).transform;
		Set(editor, "functionProperties", Enumerable.Range(0, 8).Select(i =>
		{
			GameObject row = Obj("Property" + i, rows);
			row.AddComponent<Text>();
			if (i >= 1 && i <= 3) { Input("PropertyInput" + i, row.transform); return row; }
			Dropdown choice = Dropdown(i == 0 ? "FunctionChoice" : "PropertyChoice" + i, row.transform);
			if (i == 0) choice.onValueChanged.AddListener(_ => editor.ChangeFunction(choice));
			else choice.onValueChanged.AddListener(_ => editor.EditFunction());
			return row;
		}).ToArray());
		Button("SetProperties", rows, null, editor.EditFunction);

		Set(editor, "factionChoosers", new[] { "AnyFactionChoice", "FactionChoice" }.Select(n =>
		{
			Dropdown d = Dropdown(n, list);
			d.onValueChanged.AddListener(_ => editor.EditFunction());
			return d.gameObject;
		}).ToArray());

		// Picking an object, area or location on the map (the hand's SET_* modes), and looking at the one chosen.
		Set(editor, "pointerFunctions", new[]
		{
			Button("PickObject", list, null, () => ui.ChangeHandMode((int)HandMode.SET_OBJECT)),
			Button("GoToObject", list, null, editor.GoToObject),
			Button("PickArea", list, null, () => ui.ChangeHandMode((int)HandMode.SET_AREA)),
			Button("GoToArea", list, null, editor.GoToArea),
			Button("PickLocation", list, null, () => ui.ChangeHandMode((int)HandMode.SET_LOCATION)),
			Button("GoToLocation", list, null, editor.GoToLocation),
		}.Select(b => b.gameObject).ToArray());

		GameObject dialogue = Obj("DialogueProperties", list);
		Set(editor, "dialogueProperties", dialogue);
		Dropdown portraits = Dropdown("DialoguePortrait", dialogue.transform);
		portraits.onValueChanged.AddListener(_ => editor.EditFunction());
		Set(editor, "dialoguePortraitDropdown", portraits);
		Set(editor, "dialoguePortraitImage", Add<Image>("DialoguePortraitImage", dialogue.transform));
	}

	/// A condition's or action's button in the trigger's list: its Text first, then an Image (hidden for OR separators).
	static GameObject FunctionEntry(string name)
	{
		GameObject go = Obj(name);
		go.AddComponent<Button>();
		Text("Text", go.transform);
		Add<Image>("Icon", go.transform);
		return go;
	}
}
