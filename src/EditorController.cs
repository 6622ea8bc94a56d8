/*
 * Runs the map editor's side panels: faction slot settings, the unit placement palette, the
 * trigger, condition, action and variable editor, the localized string table, and debug drawing.
 * Only one instance survives, and only in edit mode. Awake builds the faction rows; Start fills
 * the other panels and subscribes to view changes and world saves. Select and Show methods copy a
 * model's slots into shared widgets with modifyingUIValues raised, so change handlers return
 * early, and Edit methods copy widget values back. Button lists stay index-aligned with the
 * world's triggers, the selected trigger's conditions and actions, and the campaign-then-world
 * variable order.
 */
using Newtonsoft.Json;
using Valritec.Triggers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.UI;
using UnityEngine.EventSystems;

// EntityScript for the EditorController.
public class EditorController : MonoBehaviour
{
	// This class is a singleton
	public static EditorController me;

	/// <summary>
	/// Metadata being edited: per-slot team numbers plus the name and description strings that the
	/// string editor exposes under MetaData.NAME_KEY and DESC_KEY. Save copies these into the saved
	/// data and Load replaces them.
	/// </summary>
	private MetaData settings;
	private UIController uiCtrl;

	[Header("Faction Editor")]

	[SerializeField] private GameObject factionSettingsPrefab;
	[SerializeField] private Transform factionSettingsContainer;
	/// <summary>
	/// One settings row per faction slot, indexed by faction id; every faction Change and Update
	/// method finds its row by that id.
	/// </summary>
	private GameObject[] factionSettings;

	[SerializeField] private Toggle lockFactionSettings;
	[SerializeField] private Toggle battleOnlySettings;
	[SerializeField] private Dropdown selectedFaction;

	[Header("Debug")]

	public Tilemap debugMap;
	[SerializeField] private TileBase debugTile;
	[SerializeField] private GameObject debugTextCanvasPrefab;
	/// <summary>
	/// Every debug circle, text and line created here, so ClearDebugInformation can destroy them.
	/// Several creators allocate it lazily because they can run before Start.
	/// </summary>
	private List<GameObject> debugObjects;
	[SerializeField] private LineRenderer debugLinePrefab;

	[Header("Object creation")]

	[SerializeField] private GameObject createUnitBtnPrefab;

	[SerializeField] private Transform cat_humans;
	[SerializeField] private Transform cat_orcs;
	[SerializeField] private Transform cat_goblins;
	[SerializeField] private Transform cat_neutral;

	[Header("Trigger Editor")]

	[SerializeField] private GameObject triggerView;
	[SerializeField] private GameObject triggerPrefab;
	[SerializeField] private GameObject conditionPrefab;
	[SerializeField] private GameObject actionPrefab;
	[SerializeField] private GameObject variablePrefab;
	[SerializeField] private GameObject variablePrefab2;

	[SerializeField] private Transform triggerContainer;
	[SerializeField] private Transform functionContainer;
	[SerializeField] private Transform variableContainer;

	// Left panel

	[SerializeField] private GameObject triggerFunctionList;
	[SerializeField] private GameObject triggerProperties;

	[SerializeField] private InputField triggerName;
	[SerializeField] private InputField triggerDesc;
	[SerializeField] private Toggle triggerIsActive;
	[SerializeField] private Toggle triggerIsLooping;
	[SerializeField] private Toggle triggerIsObjective;

	// Right panel

	[SerializeField] private GameObject[] functionProperties;
	[SerializeField] private GameObject[] factionChoosers;
	[SerializeField] private GameObject[] pointerFunctions;

	[SerializeField] private GameObject dialogueProperties;
	[SerializeField] private Dropdown dialoguePortraitDropdown;
	[SerializeField] private Image dialoguePortraitImage;

	[Header("String Editor")]

	[SerializeField] private Dropdown languageList;
	[SerializeField] private Dropdown stringList;
	[SerializeField] private InputField stringKey;
	[SerializeField] private InputField stringValue;
	[SerializeField] private Button deleteStringBtn;

	/// <summary>
	/// Buttons for triggers, conditions, actions and variables. Element n of each list must belong
	/// to element n of its model list (world triggers, the selected trigger's conditions or
	/// actions, campaign variables then world variables), because deletes and renames index these
	/// lists with model indices.
	/// </summary>
	private List<GameObject> trigGameobjects;
	private List<GameObject> condGameobjects;
	private List<GameObject> actGameobjects;
	private List<GameObject> varGameobjects;

	/// <summary>
	/// Current selection. Selecting a trigger clears the function and variable; selecting a
	/// variable clears the trigger and function, which is how EditFunction picks its branch.
	/// </summary>
	private Trigger selectedTrigger;
	private Function selectedFunc;
	private Variable selectedVariable;
	private String selectedString;

	/// <summary>
	/// Raised while code writes values into widgets. EditTrigger, ChangeFunction and EditFunction
	/// return early while it is set, so programmatic updates are not written back into the model.
	/// </summary>
	private bool modifyingUIValues;
	/// <summary>
	/// Localized names of the four relation kinds; dropdown position n stands for stored relation
	/// value n + 1.
	/// </summary>
	private List<string> relationTypes = new List<string>();

	/// <summary>
	/// Maps the sorted, localized function names shown in the dropdown back to CondFunc and ActFunc
	/// values.
	/// </summary>
	private FunctionList funcList;
	/// <summary>
	/// Sorted prototype type names for dropdowns, built in InitTriggerEditor: placeable units only,
	/// all buildings, and a widget list merging placeable units, buildings and tileworks.
	/// </summary>
	private List<string> unitPrototypes;
	private List<string> buildingPrototypes;
	private List<string> widgetPrototypes;
	/// <summary>
	/// Names of Ware values 1 to 38 in order, so dropdown position p stands for ware p + 1.
	/// </summary>
	private List<string> listOfWares;
	/// <summary>
	/// Entry 0 is the localized no-character label; later entries are character prototype keys, so
	/// an index above 0 is a key into Prototypes.characters.
	/// </summary>
	private List<string> characterOptions;
	/// <summary>
	/// Language index chosen in the language dropdown; every string read and write in the string
	/// editor uses it.
	/// </summary>
	private int langIndex;

	// Awake function
	void Awake()
	{
		// Outside edit mode the component removes its own GameObject and returns before me is set,
		// so me is only assigned in the editor.
		if (!World.isEditMode) {
			Destroy(gameObject);
			return;
		}

		me = this;

		// Fresh metadata for a new map; teams gets one entry per faction, all 0, which
		// UpdateFactionTeam shows as "-".
		settings = new MetaData(null, null, true, 0, 0);
		settings.teams = new int[settings.factions.Length];
		// These two strings carry the reserved keys that SelectString and EditString treat
		// specially.
		settings.displayName = new String(MetaData.NAME_KEY);
		settings.description = new String(MetaData.DESC_KEY);

		// Looked up once and used by Start and many handlers, so a UIController must exist in the
		// scene.
		uiCtrl = FindObjectOfType<UIController>();

		modifyingUIValues = true;
		TextTable.GetLanguageOptions();
		modifyingUIValues = false;

		// Faction rows are built in Awake, so factionSettings exists before Start loops over it
		// and before any Load call redraws the rows.
		InitFactionEditor();
	}

	private void Start()
	{
		// Debug creators may already have allocated the list, so it is only created when still
		// null.
		if (debugObjects == null) {
			debugObjects = new List<GameObject>();
		}

		// These run in Start, after every Awake in the scene has run, and read World.me's
		// triggers, variables and strings.
		InitObjectEditor();
		InitTriggerEditor();
		InitStringEditor();

		// Redraws each row from the current Faction.AllFactions state. The character is drawn with
		// option index 0, so every row starts on the first option's portrait until Load passes a
		// real index.
		for (int id = 0; id < factionSettings.Length; id++) {
			UpdateFactionType(id);
			UpdateFactionCharacter(id, 0);
			UpdateFactionMagic(id);
			UpdateFactionTeam(id);
			UpdateFactionColor(id);
		}

		// Change trigger view based on UI view
		uiCtrl.cbOnUIChangeView += HideTriggerView;
		// Each world save calls Save with the data being written, so the faction editor's metadata
		// goes into it.
		World.me.cbSave += Save;
	}

	// Update function
	void Update()
	{
		// The hotkeys are checked in order, so only one acts per frame: Space clears the overlay,
		// F1 asks the influence map (if any) to draw itself, F2 draws the tile graph.
		if (Input.GetKeyDown(KeyCode.Space)) {
			ClearDebugInformation();
		}
		else if (Input.GetKeyDown(KeyCode.F1)) {
			World.me.influenceMap?.Debug();
		}
		else if (Input.GetKeyDown(KeyCode.F2)) {
			ClearDebugInformation();

			// For every tile with an edge list, a large red circle marks the tile and a small cyan
			// circle sits one third of the way toward each linked tile. For example, a tile at
			// PosX 4 linked to one at PosX 5 gets a cyan dot at 4.33, showing the link's direction
			// from this tile.
			World.me.IterateTiles((Tile t) => {
				if (t.edges != null) {
					CreateDebugCircle(new Vector3(t.PosX, t.PosY), Vector3.one / 1.5f, Color.red);
					for (int i = 0; i < t.edges.Count; i++) {
						CreateDebugCircle(new Vector3(Mathf.Lerp(t.PosX, t.edges[i].PosX, 0.33f), Mathf.Lerp(t.PosY, t.edges[i].PosY, 0.33f)), Vector3.one / 3f, Color.cyan);
					}
				}
			});
		}
	}

	#region Faction Editor
	void InitFactionEditor()
	{
		characterOptions = new List<string> { TextTable.getValue("NoCharacter") };
		characterOptions.AddRange(Prototypes.characters.Keys);

		List<string> factionsList = new List<string>();
		// Rows and dropdown entries are created in slot order, so row i and dropdown entry i both
		// stand for faction i.
		factionSettings = new GameObject[Faction.MaxFactionSlots];

		for (int i = 0; i < Faction.MaxFactionSlots; i++) {

			string defaultValue = string.Format("{0} {1}", TextTable.getValue("Faction"), i + 1);
			factionsList.Add(defaultValue);

			int id = i; // IMPORTANT: The id variable is assigned a new number each new cycle in the loop, it doesn't retain its value like 'i' variable does.

			GameObject FS = Instantiate(factionSettingsPrefab, factionSettingsContainer);
			FS.GetComponent<Text>().text = defaultValue;

			// The indices below are positional: the prefab must hold at least five buttons in the
			// order type, character, magic, team, color.
			Button[] buttons = FS.GetComponentsInChildren<Button>();

			// Be crafty when you call event listener in a loop, you can't use the 'i' variable like you can in normal loops
			buttons[0].onClick.AddListener(() => { ChangeFactionType(id); }); // Type
			buttons[1].onClick.AddListener(() => { ChangeFactionCharacter(id); }); // Char
			buttons[2].onClick.AddListener(() => { ChangeFactionMagic(id); }); // Magic
			buttons[3].onClick.AddListener(() => { ChangeFactionTeam(id); }); // Team
			buttons[4].onClick.AddListener(() => { ChangeFactionColor(id); }); // Color

			factionSettings[i] = FS;

			// With no save loaded, slot 0 is made Human, so a new map starts with a Human faction,
			// which ChangeFactionType then keeps from disappearing.
			if (i == 0 && World.save == null) Faction.AllFactions[0].type = FactionType.Human;
		}

		// The two neutral entries follow the slots, so dropdown values MaxFactionSlots and
		// MaxFactionSlots + 1 select the neutral factions in ChooseFaction.
		factionsList.Add(TextTable.getValue("NeutralHostile"));
		factionsList.Add(TextTable.getValue("NeutralPassive"));

		selectedFaction.AddOptions(factionsList);
	}

	void InitObjectEditor()
	{
		// Instantiate buttons for all unit prototypes
		foreach (UnitPrototype p in Prototypes.unitPrototypes.Values) {
			if (!p.placeableInEditor) continue;

			// A type with no '_' counts as neutral; otherwise the civilization is the first part.
			string[] type = p.Type.Split('_');

			// Any prefix other than HUMAN, ORC or GOBLIN, when an underscore is present, falls
			// through every branch and gets no button; for example HUMAN_X goes to the human
			// category.
			if (type.Length == 1) {
				InstantiateCreateUnitButton(p.Type, cat_neutral);
			}
			else if (type[0] == "HUMAN") {
				InstantiateCreateUnitButton(p.Type, cat_humans);
			}
			else if (type[0] == "ORC") {
				InstantiateCreateUnitButton(p.Type, cat_orcs);
			}
			else if (type[0] == "GOBLIN") {
				InstantiateCreateUnitButton(p.Type, cat_goblins);
			}
		}
	}

	void InitStringEditor()
	{
		// Positions in this dropdown are used directly as langIndex values by ChangeLanguage.
		languageList.AddOptions(TextTable.GetLanguageOptions());
		UpdateStringList();
	}

	// Change faction type
	void ChangeFactionType(int id)
	{
		// If the faction is Human, see if there already have another human faction
		if (Faction.AllFactions[id].type == FactionType.Human) {
			// A Human slot may only move to another type if some other slot is also Human, so at
			// least one Human faction remains.
			bool humanExist = false;

			for (int i = 0; i < Faction.MaxFactionSlots; i++) {
				// Search for the 'Human' faction
				if (i != id && Faction.AllFactions[i].type == FactionType.Human) {
					humanExist = true;
					break;
				}
			}

			// If there is no other 'Human' faction, this one stays Human
			if (!humanExist) return;
		}

		// Types advance in FactionType's declared order; landing on Neutral is replaced by None,
		// so this button never makes a slot Neutral.
		Faction.AllFactions[id].type++;

		// Skip the 'neutral' faction type, we place it manually afterwards
		if (Faction.AllFactions[id].type == FactionType.Neutral) {
			Faction.AllFactions[id].type = FactionType.None;
		}

		UpdateFactionType(id);
	}

	// Update faction type
	void UpdateFactionType(int id)
	{
		// Image index 1 of the row is the type icon; None hides it instead of loading an icon
		// named after None.
		Image icon = factionSettings[id].GetComponentsInChildren<Image>()[1];

		if (Faction.AllFactions[id].type == FactionType.None) {
			icon.enabled = false;
			return;
		}

		icon.enabled = true;
		icon.sprite = SpriteStore.getIcon(Faction.AllFactions[id].type.ToString());
	}

	// Change team number
	void ChangeFactionTeam(int id)
	{
		// Team numbers run from 0 (no team, shown as "-") up to half the slot count, then wrap;
		// for example, with 8 slots the sequence is 1, 2, 3, 4, 0.
		settings.teams[id]++;

		if (settings.teams[id] > Faction.MaxFactionSlots / 2) {
			settings.teams[id] = 0;
		}

		UpdateFactionTeam(id);
	}

	// Update team number
	void UpdateFactionTeam(int id)
	{
		// Text index 1 of the row holds the team label.
		factionSettings[id].GetComponentsInChildren<Text>()[1].text = settings.teams[id] == 0 ? "-" : settings.teams[id].ToString();
	}

	// Change faction character
	void ChangeFactionCharacter(int id)
	{
		// Finds the current character's position in characterOptions and steps one forward. An
		// unknown name (-1) restarts at 1; stepping past the last option wraps to 0, which stores
		// a Character with no prototype. For example, with 3 options a character at index 2 steps
		// to 3, which is out of range, so it becomes 0.
		int typeId = Faction.AllFactions[id].character != null  ? characterOptions.IndexOf(Faction.AllFactions[id].character.name) : 1;

		if (typeId == -1) typeId = 1; else typeId++;
		if (typeId >= characterOptions.Count) typeId = 0;

		if (typeId <= 0) Faction.AllFactions[id].character = new Character(null, null);
		else Faction.AllFactions[id].character = new Character(null, Prototypes.characters[characterOptions[typeId]]);

		UpdateFactionCharacter(id, typeId);
	}

	// Update faction character
	void UpdateFactionCharacter(int id, int charIndex)
	{
		// Option text that is a Prototypes.characters key shows that character's portrait in image
		// index 3 of the row; any other option text shows the Unknown portrait.
		if (Prototypes.characters.TryGetValue(characterOptions[charIndex], out Character thisChar)) {
			factionSettings[id].GetComponentsInChildren<Image>()[3].sprite = SpriteStore.getPortrait(thisChar.icon);
		}
		else {
			factionSettings[id].GetComponentsInChildren<Image>()[3].sprite = SpriteStore.getPortrait("Unknown");
		}
	}

	void ChangeFactionMagic(int id)
	{
		Faction.AllFactions[id].magic++;

		// Past Death the school goes back to Arcane; Random is not offered here.
		if (Faction.AllFactions[id].magic > MagicSchool.Death) {
			Faction.AllFactions[id].magic = MagicSchool.Arcane;
		}

		UpdateFactionMagic(id);
	}

	void UpdateFactionMagic(int id)
	{
		// Image index 5 of the row shows the icon named after the magic school.
		factionSettings[id].GetComponentsInChildren<Image>()[5].sprite = SpriteStore.getIcon(Faction.AllFactions[id].magic.ToString());
	}

	// Change faction team color
	void ChangeFactionColor(int id)
	{
		// Colors cycle through the 16 indices 0 to 15: 15 steps to 16, which wraps to 0.
		// UpdateFactionColor uses the index into GameObjectController._teamColors.
		Faction.AllFactions[id].color++;

		if (Faction.AllFactions[id].color > 15) {
			Faction.AllFactions[id].color = 0;
		}

		UpdateFactionColor(id);
	}

	// Update faction team color
	void UpdateFactionColor(int id)
	{
		// Image index 8 takes the team color material; the index stays within the 0 to 15 range
		// that ChangeFactionColor allows.
		factionSettings[id].GetComponentsInChildren<Image>()[8].material = GameObjectController._teamColors[Faction.AllFactions[id].color];
	}

	// Change faction option called by drop-down
	public void ChooseFaction(Dropdown dropdown)
	{
		// Positions 0 to MaxFactionSlots - 1 are the slots and the last two are the neutral
		// factions, so the dropdown value is used directly as the local faction id.
		Faction.localFactionId = dropdown.value;

		// Prevent current faction from making two capitols/same cultural buildings
		foreach (string proType in uiCtrl.placeableObjects.Keys)
			if (uiCtrl.placeableObjects[proType] && Prototypes.buildingPrototypes.TryGetValue(proType, out BuildingPrototype proBld))
				if (proBld.classification == BuildingClass.Capitol || proBld.IsCultural())
					if (proBld.classification == BuildingClass.Capitol && Faction.LocalFaction.myBuildings.Capitol != null
						|| proBld.IsCultural() && Faction.LocalFaction.myBuildings.FirstOrDefault(b => b.classification == proBld.classification) != null)
					{
						// Reached when the local faction already owns a Capitol (for a Capitol
						// prototype) or a building of the same classification (for a cultural
						// one). Image index 1, counting inactive children, is tinted dark grey.
						// Buttons for other prototypes are left untouched.
						uiCtrl.placeableObjects[proType].interactable = false;
						uiCtrl.placeableObjects[proType].GetComponentsInChildren<Image>(true)[1].color = new Color(0.33f, 0.33f, 0.33f);
					}
					else
					{
						// Otherwise the button is re-enabled and tinted white, which restores
						// buttons greyed out while another faction was selected.
						uiCtrl.placeableObjects[proType].interactable = true;
						uiCtrl.placeableObjects[proType].GetComponentsInChildren<Image>(true)[1].color = Color.white;
					}
	}
	#endregion

	#region General editing
	// Show the 'TriggerView' only when the Editor screen is shown
	void HideTriggerView()
	{
		// Runs on every UI view change. The trigger view is active only while the current view
		// object is named "Trigger Editor"; a destroyed or unassigned triggerView is skipped.
		if (triggerView)
			triggerView.SetActive(uiCtrl.currentView && uiCtrl.currentView.name == "Trigger Editor");
	}

	// Slider changed how may objects will be placed at a time
	public void SetBrushSize(Slider slider)
	{
		// The slider value is truncated to an int; for example, 2.7 gives a brush size of 2.
		FindObjectOfType<HandEditor>().brushSize = (int)slider.value;
	}

	GameObject InstantiateCreateUnitButton(string type, Transform container)
	{
		// Buttons go into the given category container. A click places the unit type and plays the
		// click sound; pointer enter and exit show and hide the type's description.
		GameObject newBtn = Instantiate(createUnitBtnPrefab, container);

		string uType = type;
		Button btn = newBtn.GetComponent<Button>();

		btn.onClick.AddListener(() => uiCtrl.PlaceUnit(uType));
		btn.onClick.AddListener(() => uiCtrl.UISoundSource.PlayOneShot(uiCtrl.clickSound));

		// Requires an EventTrigger on the prefab. These entries are appended, so any entries
		// already set on the prefab stay.
		EventTrigger eTrigger = newBtn.GetComponent<EventTrigger>();

		EventTrigger.Entry eventTypePointerEnter = new EventTrigger.Entry();
		eventTypePointerEnter.eventID = EventTriggerType.PointerEnter;
		eventTypePointerEnter.callback.AddListener((d) => uiCtrl.ShowDescription(type));

		eTrigger.triggers.Add(eventTypePointerEnter);

		EventTrigger.Entry eventTypePointerExit = new EventTrigger.Entry();
		eventTypePointerExit.eventID = EventTriggerType.PointerExit;
		eventTypePointerExit.callback.AddListener((d) => uiCtrl.HideDescription());

		eTrigger.triggers.Add(eventTypePointerExit);

		Image icon = newBtn.GetComponentsInChildren<Image>()[1];
        // The icon lookup falls back in order: the icon named after the prototype's sprite, that
        // sprite name with "_5" appended, the plain sprite, then the Default icon. Each step runs
        // only while the image still has no sprite.
        string spriteName = Prototypes.unitPrototypes[type].sprite;
        icon.sprite = SpriteStore.getIcon(spriteName);
		if (icon.sprite == null) icon.sprite = SpriteStore.getSprite(spriteName + "_5");
		if (icon.sprite == null) icon.sprite = SpriteStore.getSprite(spriteName);
		if (icon.sprite == null) icon.sprite = SpriteStore.getIcon("Default");

		return newBtn;
	}
	#endregion
	
	#region Trigger
	private void InitTriggerEditor()
	{
		// Called from Start; this guard keeps it from building anything outside edit mode.
		if (!World.isEditMode) {
			return;
		}

		trigGameobjects = new List<GameObject> ();
		condGameobjects = new List<GameObject> ();
		actGameobjects = new List<GameObject> ();
		varGameobjects = new List<GameObject> ();

		// Populate faction options
		List<string> faction_options = new List<string> ();
		for (int i = 0; i < Faction.MaxFactionSlots; i++){
			faction_options.Add (string.Format("{0} {1}", TextTable.getValue("Faction"), i + 1));
		}
		faction_options.Add(TextTable.getValue("NeutralHostile"));
		faction_options.Add(TextTable.getValue("NeutralPassive"));

		// factionChoosers[1] lists exactly the slots and the two neutrals, so its value equals the
		// faction id. factionChoosers[0] gets AnyFaction prepended, so its value is the id plus
		// one and position 0 means any. Show methods add 1 and edit methods subtract 1; for
		// example, stored -1 shows AnyFaction and stored 2 shows position 3.
		factionChoosers[1].GetComponent<Dropdown> ().AddOptions (faction_options);
		faction_options.Insert(0, TextTable.getValue("AnyFaction"));
		factionChoosers[0].GetComponent<Dropdown> ().AddOptions (faction_options);

		funcList = new FunctionList();

		widgetPrototypes = new List<string>();
		unitPrototypes = new List<string>();
		buildingPrototypes = new List<string>();
		// Placeable units feed both the unit list used for Train unit and the widget list;
		// buildings and tileworks join the widget list unfiltered. Sorting makes dropdown
		// positions alphabetical, and show and edit code maps between positions and names with
		// IndexOf.
		foreach (UnitPrototype proto in Prototypes.unitPrototypes.Values)
			if (proto.placeableInEditor)
			{
				widgetPrototypes.Add(proto.Type);
				unitPrototypes.Add(proto.Type);
			}
		unitPrototypes.Sort();
		widgetPrototypes.AddRange(Prototypes.buildingPrototypes.Keys);
		widgetPrototypes.AddRange(Prototypes.tileworkPrototypes.Keys);
		widgetPrototypes.Sort();
		buildingPrototypes.AddRange(Prototypes.buildingPrototypes.Keys);
		buildingPrototypes.Sort();

		// Trigger buttons are created in world order, establishing that trigGameobjects[n] belongs
		// to the world's trigger n.
		World.me.IterateTriggers((Trigger trig) => {
			LoadTrigger(trig);
		});

		// Campaign variables are listed before world variables, so a world variable at world index
		// n has its button at n plus the campaign variable count. EditFunction and DeleteVariable
		// compute button indices this way.
		if (Campaign.currCampaign != null)
		{
			Campaign.currCampaign.IterateVariables((Variable var) => {
				LoadVariable(var, true);
			});
		}
		World.me.IterateVariables((Variable var) => {
			LoadVariable(var);
		});

		dialoguePortraitDropdown.AddOptions(SpriteStore.getPortraitNames());

		listOfWares = new List<string> ();
		// Ware values 1 through 38 are listed, skipping 0; Faction_property_to_value stores the
		// dropdown position plus one.
		for (int i = 1; i <= 38; i++) {
			listOfWares.Add (((Ware)i).ToString());
		}

		relationTypes.Add (TextTable.getValue("interaction_0"));
		relationTypes.Add (TextTable.getValue("interaction_1"));
		relationTypes.Add (TextTable.getValue("interaction_2"));
		relationTypes.Add (TextTable.getValue("interaction_3"));

		// The view starts cleared and hidden; HideTriggerView shows it when the trigger editor
		// view opens.
		ClearTriggerView();
		triggerView.SetActive (false);
	}

	// Clear trigger view
	void ClearTriggerView()
	{
		// Clearing the debug tilemap also removes any area, location or object highlight drawn by
		// the GoTo methods.
		debugMap.ClearAllTiles();

		// Disable all children under 'VerticalList'
		Transform verticalList = triggerView.transform.GetChild(0).GetChild(0).GetChild(0);
		// The panel is reached by a fixed child path, so the trigger view hierarchy must keep this
		// nesting. Callers re-enable the panels they need after this call.
		for (int i = 0; i < verticalList.childCount; i++) {
			verticalList.GetChild(i).gameObject.SetActive(false);
		}
	}

	public void CreateTrigger()
	{
		// A null argument asks the world for a new trigger, while CopyTrigger passes the selection
		// to be copied. NewTrigger ignores a null result.
		NewTrigger(World.me.CreateTrigger(null));
	}

	public void CopyTrigger()
	{
		if (selectedTrigger != null) NewTrigger(World.me.CreateTrigger(selectedTrigger));
	}

	void NewTrigger(Trigger newTrig)
	{
		// When the world returns no trigger, no button is made and the selection is unchanged.
		if (newTrig == null) return;

		GameObject go = Instantiate (triggerPrefab, triggerContainer);
		go.GetComponentInChildren<Text> ().text = newTrig.name;

		Button btn = go.GetComponent<Button> ();
		btn.onClick.AddListener (() => SelectTrigger (newTrig));
		btn.onClick.AddListener(() => uiCtrl.UISoundSource.PlayOneShot(uiCtrl.clickSound));

		// The button is appended to trigGameobjects, and the new trigger is selected right away.
		trigGameobjects.Add (go);

		SelectTrigger (newTrig);
	}

	public void LoadTrigger(Trigger trig)
	{
		// Used at startup for existing triggers. Unlike NewTrigger, it does not select the
		// trigger, and inactive triggers get a red label, matching EditTrigger's coloring.
		GameObject go = Instantiate (triggerPrefab, triggerContainer);
		go.GetComponentInChildren<Text> ().text = trig.name;

		Button btn = go.GetComponent<Button> ();
		btn.onClick.AddListener (() => SelectTrigger (trig));
		btn.onClick.AddListener(() => uiCtrl.UISoundSource.PlayOneShot(uiCtrl.clickSound));

		if (!trig.isActive) {
			go.GetComponentInChildren<Text> ().color = Color.red;
		}

		trigGameobjects.Add (go);
	}

	public void DeleteTrigger()
	{
		if (selectedTrigger != null) {
			ClearTriggerView();

			// World.DeleteTrigger returns the removed trigger's index, which finds the matching
			// button through the aligned list before both are removed.
			GameObject go = trigGameobjects [World.me.DeleteTrigger(selectedTrigger)];
			trigGameobjects.Remove (go);
			Destroy (go);

			selectedTrigger = null;
		}
	}

	void SelectTrigger(Trigger trig)
	{
		ClearTriggerView();

		triggerFunctionList.SetActive(true);
		triggerProperties.SetActive(true);

		// Handlers on these widgets call EditTrigger, which returns while the flag is up, so
		// filling the widgets does not write back into the trigger.
		modifyingUIValues = true;
		triggerName.text = trig.name;
		triggerDesc.text = trig.description;
		triggerIsActive.isOn = trig.isActive;
		triggerIsLooping.isOn = trig.looping;
		triggerIsObjective.isOn = trig.isObjective;
		modifyingUIValues = false;

		selectedTrigger = trig;
		selectedFunc = null;
		selectedVariable = null;

		// Clear displayed conditions and actions
		int i;
		// Old condition and action buttons are destroyed and the lists emptied before rebuilding.
		// AddConditionToList and AddActionToList then append in model order, so index i in each
		// list matches the trigger's entry i.
		for (i = 0; i < condGameobjects.Count; i++) {
			Destroy(condGameobjects[i]);
		}
		condGameobjects.Clear();

		for (i = 0; i < actGameobjects.Count; i++) {
			Destroy(actGameobjects[i]);
		}
		actGameobjects.Clear();

		// Unset conditions are numbered only among unset ones; for example, [No_condition, Timer,
		// No_condition] becomes "Condition 1", "Timer", "Condition 2". OR separators read "OR"
		// with child 1's image hidden; other conditions show the enum name with underscores turned
		// into spaces.
		int count = 0;
		for (i = 0; i < trig.conditions.Count; i++) {
			AddConditionToList (trig.conditions [i]);

			if (trig.conditions [i].function == CondFunc.No_condition) {
				condGameobjects[i].GetComponentInChildren<Text>().text = string.Format("Condition {0}", count + 1);
				count++;
			}
			else if (trig.conditions[i].function == CondFunc.OR_condition_seperator) {
				condGameobjects [i].GetComponentInChildren<Text> ().text = "OR";
				condGameobjects [i].transform.GetChild (1).GetComponent<Image> ().enabled = false;
			}
			else {
				condGameobjects[i].GetComponentInChildren<Text>().text = trig.conditions[i].function.ToString().Replace('_', ' ');
			}
		}

		// Actions use the same labeling, and only No_action entries are numbered.
		count = 0;
		for (i = 0; i < trig.actions.Count; i++) {
			AddActionToList (trig.actions [i]);

			if (trig.actions [i].function == ActFunc.No_action) {
				actGameobjects[i].GetComponentInChildren<Text>().text = string.Format("Action {0}", count + 1);
				count++;
			}
			else {
				actGameobjects[i].GetComponentInChildren<Text>().text = trig.actions[i].function.ToString().Replace('_', ' ');
			}
		}
    }

	// Triggers trigger when trigger UI changes
	public void EditTrigger()
	{
		// Skips calls caused by SelectTrigger filling the widgets, and calls made with no trigger
		// selected.
		if (modifyingUIValues == true || selectedTrigger == null) return;

		// A rename applies only if the text is not "No trigger" and no trigger already has that
		// name; otherwise the old name stays, and the label below is reset to it. All other
		// properties are copied unconditionally.
		if (triggerName.text != "No trigger" && World.me.FindTrigger(triggerName.text) == null)
		{
			selectedTrigger.name = triggerName.text;
		}
		selectedTrigger.description = triggerDesc.text;
		selectedTrigger.isActive = triggerIsActive.isOn;
		selectedTrigger.looping = triggerIsLooping.isOn;
		selectedTrigger.isObjective = triggerIsObjective.isOn;

		// Change displayed trigger name in UI
		Text uiTrigName = trigGameobjects [World.me.IndexOfTrigger (selectedTrigger)].GetComponentInChildren<Text> ();

		uiTrigName.text = selectedTrigger.name;
		uiTrigName.color = selectedTrigger.isActive ? Color.black : Color.red;
	}

	// Move a trigger up or down, its position determines the order in which they are processed during execution
	// Triggers are processed from top to bottom
	public void MoveTrigger(int direction)
	{
		// Use IterateTriggers to find out where each trigger is, then pick up the game objects and parent them back to the controller
		// By doing this, the game objects will be placed in the same order as our trigger list
		// This step is only necessary because some triggers may be hidden from the list, and by the time we move the list, we don't want to reuse a gameobject that does not belong
		// If not for this hidden issue, we could control the position of the each game object in one go
		// The other method to control the position of each gameobject would be to iterate over the trigGameobjects, and insert them back in the same position in the list
		if (selectedTrigger == null) return;
		// Pairs each button with the trigger at the same world index before the move, while the
		// two lists still line up.
		Dictionary<Trigger, GameObject> gos = new Dictionary<Trigger, GameObject>();
		for (int i = 0; i < trigGameobjects.Count; i++) gos.Add(World.me.GetTrigger(i), trigGameobjects[i]);

		// Then move the trigger in the world's trigger array
		if (World.me.MoveTrigger(selectedTrigger, direction)) {
			// When successful we know that the order has changed in our world and need to update accordingly
			// Rebuild our gameobject cache and the UI itself by changing the parents of each gameobject to their new positions
			for (int i = 0; i < trigGameobjects.Count; i++) trigGameobjects[i].transform.SetParent(transform);
			trigGameobjects.Clear();
			World.me.IterateTriggers(delegate (Trigger t) {
				trigGameobjects.Add(gos[t]);
				gos[t].transform.SetParent(triggerContainer);
			});
		}
	}

	// Create a condition (Editor Only UI)
	public void CreateCondition()
	{
		// A trigger holds at most 64 conditions; further calls do nothing.
		if (selectedTrigger == null || selectedTrigger.conditions.Count >= 64) return;

		Condition cond = new Condition();
		GameObject go = AddConditionToList (cond);

		// The name search scans every condition button, including this new one still showing the
		// prefab's text, and picks the first free numbered name.
		go.GetComponentInChildren<Text> ().text = FindGenericFunctionName(true);
		// The model entry is appended right after its button, so both lists grow in step.
		selectedTrigger.conditions.Add (cond);

		go.transform.SetSiblingIndex (condGameobjects.Count - 1);

		SelectCondition (cond);
	}

	// Add the condition object to the UI
	private GameObject AddConditionToList(Condition cond)
	{
		// Appends to condGameobjects; callers must append the model condition in the same order to
		// keep indices aligned.
		GameObject newGO = Instantiate(conditionPrefab, functionContainer);
		Button btn = newGO.GetComponent<Button>();
		btn.onClick.AddListener(() => SelectCondition(cond));
		btn.onClick.AddListener(() => uiCtrl.UISoundSource.PlayOneShot(uiCtrl.clickSound));
		condGameobjects.Add(newGO);

		return newGO;
	}

	// Condition function selected
	private void SelectCondition(Condition cond)
	{
		modifyingUIValues = true;

		selectedFunc = cond;
		// functionProperties[0] is the function chooser. Its options are the sorted, localized
		// condition names, so the selected position comes from funcList.IndexOf rather than from
		// the enum value.
		functionProperties[0].GetComponent<Text>().text = TextTable.getValue("CondList");

		Dropdown dd = functionProperties[0].GetComponentInChildren<Dropdown>(true);
		dd.ClearOptions();
		dd.AddOptions(funcList.GetNames<CondFunc>());
		dd.value = funcList.IndexOf(cond.function);

		ShowCondition(cond);

		modifyingUIValues = false;
	}

	// Show condition's editor view
	void ShowCondition(Condition cond)
	{
		// Raises the flag itself as well, because ChangeFunction calls this directly.
		modifyingUIValues = true;

		ClearTriggerView();

		triggerFunctionList.SetActive(true);
		functionProperties[0].transform.parent.gameObject.SetActive(true);

		// Every property row except the chooser is hidden first; each case then enables and labels
		// only the rows it uses.
		for (int i = 0; i < functionProperties.Length; i++) {
			functionProperties[i].SetActive(i == 0);
		}

		switch (cond.function) {
		case CondFunc.Timer:
			functionProperties[1].SetActive(true);
			functionProperties[1].GetComponent<Text>().text = TextTable.getValue("Seconds");

			InputField seconds = functionProperties[1].GetComponentInChildren<InputField>();
			seconds.contentType = InputField.ContentType.DecimalNumber;
			// Timer values are stored in ticks at 20 per second, so 60 shows as "3" and 30 as
			// "1.5". The invariant culture keeps '.' as the decimal mark, matching the parse in
			// EditFunction.
			seconds.text = (cond.i[0] / 20f).ToString(System.Globalization.CultureInfo.InvariantCulture);
			break;

		case CondFunc.Bring_object_to_area:
		case CondFunc.Destroy_object:
			functionProperties[4].SetActive(true);
			functionProperties[4].GetComponent<Text>().text = TextTable.getValue("ObjType");
			Dropdown objectTypes = functionProperties[4].GetComponentInChildren<Dropdown>();
			objectTypes.ClearOptions();
			objectTypes.AddOptions(new List<string> { TextTable.getValue("AnyObj") });
			objectTypes.AddOptions(widgetPrototypes);
			// Position 0 is AnyObj, so the shown index is the name's position plus one; a null or
			// unlisted name in slot 0 of s gives IndexOf -1 and lands on AnyObj.
			objectTypes.value = widgetPrototypes.IndexOf(cond.s[0]) + 1;

			factionChoosers[0].SetActive(true);
			// Slot 5 of i holds the faction filter, with -1 for any; it shows one position higher
			// on the AnyFaction chooser.
			factionChoosers[0].GetComponent<Dropdown>().value = cond.i[5] + 1;

			functionProperties[5].SetActive(true);
			functionProperties[5].GetComponent<Text>().text = TextTable.getValue("Mode");

            Dropdown mode = functionProperties[5].GetComponentInChildren<Dropdown>();
			mode.ClearOptions();
			mode.AddOptions(new List<string> {
				TextTable.getValue("Either"),
				TextTable.getValue("OnlyUnits"),
				TextTable.getValue("OnlyStruct")
			});
			// Modes 0, 1 and 2 follow the option order: either, only units, only structures.
			mode.value = cond.i[6];

			for (int i = 0; i < 4; i++) {
				pointerFunctions[i].SetActive(true);
			}
			break;

		case CondFunc.Compare_variable_to_value:
		case CondFunc.Compare_var_to_var:
			functionProperties[4].SetActive(true);
			functionProperties[4].GetComponent<Text>().text = TextTable.getValue("Var");

			Dropdown variable1 = functionProperties[4].GetComponentInChildren<Dropdown>();
			variable1.ClearOptions();
			List<string> names = World.me.GetVariableNames();
			variable1.AddOptions(names);
			// With no variable chosen yet, the first entry is shown; EditFunction writes the shown
			// name back on the next edit.
			if (cond.s[0] == null) {
				variable1.value = 0;
			} else {
				variable1.value = names.IndexOf(cond.s[0]);
			}

			functionProperties[5].SetActive(true);
			functionProperties[5].GetComponent<Text>().text = TextTable.getValue ("Operator");
			Dropdown op = functionProperties[5].GetComponentInChildren<Dropdown>();
			op.ClearOptions();
			op.AddOptions(Condition.operators);
			// Slot 0 holds the operator's position in Condition.operators.
			op.value = cond.i[0];

			if (cond.function == CondFunc.Compare_variable_to_value) {
				functionProperties[3].SetActive(true);
				functionProperties[3].GetComponent<Text>().text = TextTable.getValue("Value");

				InputField value = functionProperties[3].GetComponentInChildren<InputField>();
				value.contentType = InputField.ContentType.IntegerNumber;
				value.text = cond.i[1].ToString();
			}
			else {
				functionProperties[6].SetActive(true);
				functionProperties[6].GetComponent<Text>().text = TextTable.getValue("Compare");

				Dropdown variable2 = functionProperties[6].GetComponentInChildren<Dropdown>();
				variable2.ClearOptions();
				variable2.AddOptions(names);
				variable2.value = cond.s[1] == null ? 0 : names.IndexOf(cond.s[1]);
			}
			break;

		case CondFunc.Faction_defeat:
		case CondFunc.Faction_victory:
			factionChoosers[1].SetActive(true);
			// The faction id in slot 0 maps straight to the chooser that has no AnyFaction entry.
			factionChoosers[1].GetComponent<Dropdown>().value = cond.i[0];
			break;

		case CondFunc.Faction_property_to_value:
			functionProperties[4].SetActive(true);
			functionProperties[4].GetComponent<Text>().text = TextTable.getValue("Property");
			Dropdown property = functionProperties[4].GetComponentInChildren<Dropdown>();
			property.ClearOptions();
			property.AddOptions(Condition.fProperties);
			// This condition's slots: 0 faction, 1 property position, 2 operator position, 3
			// value, 4 ware number (shown at position ware - 1).
			property.value = cond.i[1];

			functionProperties[5].SetActive(true);
			functionProperties[5].GetComponent<Text>().text = TextTable.getValue("Operator");
			Dropdown op2 = functionProperties[5].GetComponentInChildren<Dropdown>();
			op2.ClearOptions();
			op2.AddOptions(Condition.operators);
			op2.value = cond.i[2];

			functionProperties[1].SetActive(true);
			functionProperties[1].GetComponent<Text>().text = TextTable.getValue("Value");
			functionProperties[1].GetComponentInChildren<InputField>().text = cond.i[3].ToString();

			functionProperties[6].SetActive(true);
			functionProperties[6].GetComponent<Text>().text = TextTable.getValue("Ware");
			Dropdown wares = functionProperties[6].GetComponentInChildren<Dropdown>();
			wares.ClearOptions();
			wares.AddOptions(listOfWares);
			wares.value = cond.i[4] - 1;

			factionChoosers[1].SetActive(true);
			factionChoosers[1].GetComponent<Dropdown>().value = cond.i[0];
			break;
		}

		modifyingUIValues = false;
	}

	// Action editor UI
	public void CreateAction()
	{
		// The same 64-entry cap applies to actions.
		if (selectedTrigger == null || selectedTrigger.actions.Count >= 64) return;

		Action newAct = new Action();
		GameObject go = AddActionToList (newAct);

		go.GetComponentInChildren<Text> ().text = FindGenericFunctionName(false);
		selectedTrigger.actions.Add (newAct);

		SelectAction (newAct);
	}

	private GameObject AddActionToList(Action act)
	{
		// Same append rule as AddConditionToList, here for actGameobjects and the trigger's
		// actions.
		GameObject newGO = Instantiate(actionPrefab, functionContainer);
		Button btn = newGO.GetComponent<Button>();
		btn.onClick.AddListener(() => SelectAction(act));
		btn.onClick.AddListener(() => uiCtrl.UISoundSource.PlayOneShot(uiCtrl.clickSound));
		actGameobjects.Add(newGO);

		return newGO;
	}

	private void SelectAction(Action act)
	{
		modifyingUIValues = true;

		selectedFunc = act;
		// Same pattern as SelectCondition, with the sorted action names in the chooser.
		functionProperties[0].GetComponent<Text>().text = TextTable.getValue ("ActList");

		Dropdown dd = functionProperties[0].GetComponentInChildren<Dropdown>(true);
		dd.ClearOptions();
		dd.AddOptions(funcList.GetNames<ActFunc>());
		dd.value = funcList.IndexOf(act.function);

		ShowAction(act);

		modifyingUIValues = false;
	}

	// Show action's editor view
	void ShowAction(Action act)
	{
		// ChangeFunction calls this directly, so it raises the flag itself.
		modifyingUIValues = true;

		ClearTriggerView();

		triggerFunctionList.SetActive(true);
		functionProperties[0].transform.parent.gameObject.SetActive(true);

		for (int i = 0; i < functionProperties.Length; i++) {
			functionProperties[i].SetActive(i == 0);
		}

		switch (act.function) {
		case ActFunc.Enable_trigger:
		case ActFunc.Disable_trigger:
			functionProperties[4].SetActive(true);
			functionProperties[4].GetComponent<Text>().text = TextTable.getValue("TargetTrig");

			Dropdown triggers = functionProperties[4].GetComponentInChildren<Dropdown>();
			triggers.ClearOptions();
			List<string> trigs = World.me.GetTriggerNames();
			triggers.AddOptions(trigs);
			// The target trigger is kept by name in slot 0 of s; null shows the first trigger in
			// the world list.
			triggers.value = (act.s[0] == null ? 0 : trigs.IndexOf(act.s[0]));
			break;

		case ActFunc.Create_dialogue:
			// Narrator and content are string-table keys in slots 0 and 1, shown by their position
			// in the world's key list; the portrait name sits in the last slot.
			List<string> stringKeys = World.me.GetStringKeys();
			functionProperties[4].gameObject.SetActive(true);
			functionProperties[4].GetComponent<Text>().text = TextTable.getValue("NarratorName");
			Dropdown stringList = functionProperties[4].GetComponentInChildren<Dropdown>();
			stringList.ClearOptions();
			stringList.AddOptions(stringKeys);
			stringList.value = World.me.IndexOfString(act.s[0]);

			functionProperties[5].gameObject.SetActive(true);
			functionProperties[5].GetComponent<Text>().text = TextTable.getValue("Content");
			Dropdown stringList2 = functionProperties[5].GetComponentInChildren<Dropdown>();
			stringList2.ClearOptions();
			stringList2.AddOptions(stringKeys);
			stringList2.value = World.me.IndexOfString(act.s[1]);

			dialogueProperties.SetActive(true);

			// A null portrait defaults to Unknown and is written into the action, so the model
			// holds a value even if nothing else is edited.
			string portraitName = act.s[act.s.Length - 1];

			if (portraitName != null) {
				dialoguePortraitImage.sprite = SpriteStore.getPortrait(portraitName);
			} else {
				dialoguePortraitImage.sprite = SpriteStore.getPortrait("Unknown");
				act.s[act.s.Length - 1] = "Unknown";
			}

			// The portrait dropdown is matched by option text; when no option matches, its value
			// is left as it was.
			for (int i = 0; i < dialoguePortraitDropdown.options.Count; i++) {
				if (dialoguePortraitDropdown.options[i].text == portraitName) {
					dialoguePortraitDropdown.value = i;
					break;
				}
			}
			break;

		case ActFunc.Create_object:
			functionProperties[4].SetActive(true);
			functionProperties[4].GetComponent<Text>().text = TextTable.getValue("ObjType");
            Dropdown unitTypes = functionProperties[4].GetComponentInChildren<Dropdown>();
			unitTypes.ClearOptions();
			unitTypes.AddOptions(widgetPrototypes);
			// This list has no AnyObj entry, so the position is the name's index directly. The
			// faction in slot 4 uses the chooser without AnyFaction.
			unitTypes.value = widgetPrototypes.IndexOf(act.s[0]);

			pointerFunctions[2].SetActive(true);
			pointerFunctions[3].SetActive(true);
			factionChoosers[1].SetActive(true);
			factionChoosers[1].GetComponent<Dropdown>().value = act.i[4];
			break;

		case ActFunc.Destroy_object:
		case ActFunc.Remove_object:
		case ActFunc.Change_object_faction:
		case ActFunc.Change_object_property:
		case ActFunc.Change_object_name:
			functionProperties[4].SetActive(true);
			functionProperties[4].GetComponent<Text>().text = TextTable.getValue("ObjType");
			Dropdown objectTypes = functionProperties[4].GetComponentInChildren<Dropdown>();
			objectTypes.ClearOptions();
			objectTypes.AddOptions(new List<string> { TextTable.getValue("AnyObj") });
			objectTypes.AddOptions(widgetPrototypes);
			objectTypes.value = widgetPrototypes.IndexOf(act.s[0]) + 1;

			// Every object action filters by type (slot 0 of s, null for any) and by faction in
			// slot 5 of i. The inner switch adds each action's own rows: mode in slot 6, target
			// faction in slot 6, a new name in slot 1 of s, or property, operation and value in
			// slots 6, 7 and 8.
			switch (act.function)
			{
			case ActFunc.Destroy_object:
			case ActFunc.Remove_object:
				functionProperties[5].SetActive(true);
				functionProperties[5].GetComponent<Text>().text = TextTable.getValue("Mode");

				Dropdown mode = functionProperties[5].GetComponentInChildren<Dropdown>();
				mode.ClearOptions();
				mode.AddOptions(new List<string> {
					TextTable.getValue("Either"),
					TextTable.getValue("OnlyUnits"),
					TextTable.getValue("OnlyStruct")
				});
				mode.value = act.i[6];
				break;

			case ActFunc.Change_object_faction:
				factionChoosers[1].SetActive(true);
				factionChoosers[1].GetComponent<Dropdown>().value = act.i[6];
				break;

			case ActFunc.Change_object_name:
				functionProperties[1].SetActive(true);
				functionProperties[1].GetComponent<Text>().text = TextTable.getValue("SetName");

				InputField name = functionProperties[1].GetComponentInChildren<InputField>();
				name.text = act.s[1];
				name.contentType = InputField.ContentType.Standard;
				break;

			case ActFunc.Change_object_property:
				functionProperties[6].SetActive(true);
				functionProperties[6].GetComponent<Text>().text = TextTable.getValue("Property");

				Dropdown property = functionProperties[6].GetComponentInChildren<Dropdown>();
				property.ClearOptions();
				property.AddOptions(Action.objectProperties);
				property.value = act.i[6];

				functionProperties[7].SetActive(true);
				functionProperties[7].GetComponent<Text>().text = TextTable.getValue("Operation");
				Dropdown propOp = functionProperties[7].GetComponentInChildren<Dropdown>();
				propOp.ClearOptions();
				propOp.AddOptions(Action.operators);
				propOp.value = act.i[7];

				functionProperties[1].SetActive(true);
				functionProperties[1].GetComponent<Text>().text = TextTable.getValue("Value");

				InputField prop = functionProperties[1].GetComponentInChildren<InputField>();
				prop.text = act.i[8].ToString();
				prop.contentType = InputField.ContentType.IntegerNumber;
				break;
			}

			factionChoosers[0].SetActive(true);
			factionChoosers[0].GetComponent<Dropdown>().value = act.i[5] + 1;

			for (int i = 0; i < 4; i++) {
				pointerFunctions[i].SetActive(true);
			}
			break;

		case ActFunc.Issue_order_to_object:
			functionProperties[4].SetActive(true);
			functionProperties[4].GetComponent<Text>().text = TextTable.getValue("ObjType");
            Dropdown unitTypes3 = functionProperties[4].GetComponentInChildren<Dropdown>();
			unitTypes3.ClearOptions();
			unitTypes3.AddOptions(new List<string> { TextTable.getValue("AnyObj") });
			unitTypes3.AddOptions(widgetPrototypes);
			unitTypes3.value = widgetPrototypes.IndexOf(act.s[0]) + 1;

			functionProperties[5].SetActive(true);
			functionProperties[5].GetComponent<Text>().text = TextTable.getValue("Order");
			Dropdown order = functionProperties[5].GetComponentInChildren<Dropdown>();
			order.ClearOptions();
			order.AddOptions(Action.objectOrders);
			// Slot 8 holds the order's position in Action.objectOrders.
			order.value = act.i[8];

            // Drop down for trainable units
			if (order.options[order.value].text == "Train unit")
			{
				functionProperties[6].SetActive(true);
				functionProperties[6].GetComponent<Text>().text = TextTable.getValue("TrnUnit");
				Dropdown trainable = functionProperties[6].GetComponentInChildren<Dropdown>();
				trainable.ClearOptions();
				trainable.AddOptions(unitPrototypes);
				// When Train unit is chosen and no unit is set yet, the first unit prototype is
				// stored, matching the dropdown's default position 0.
				string w = act.s[1];
                if (w == null)	act.s[1] = unitPrototypes[0];
				else trainable.value = unitPrototypes.IndexOf(w);
			}

			factionChoosers[0].SetActive(true);
			// For orders, the faction filter sits in slot 7 rather than 5, and the target widget
			// id sits in slot 6, as SetFunctionWidget and GoToObject expect.
			factionChoosers[0].GetComponent<Dropdown>().value = act.i[7] + 1;

			// Unlike the other object actions, this one enables every pointer control.
			for (int i = 0; i < pointerFunctions.Length; i++) {
				pointerFunctions[i].SetActive(true);
			}
			break;

		case ActFunc.Change_var_with_value:
		case ActFunc.Change_var_with_var:
			functionProperties[4].SetActive(true);
			functionProperties[4].GetComponent<Text>().text = TextTable.getValue("Var") + " 1";

			Dropdown var1 = functionProperties[4].GetComponentInChildren<Dropdown>();
			var1.ClearOptions();
			List<string> names = World.me.GetVariableNames();
			var1.AddOptions(names);
			var1.value = act.s[0] == null ? 0 : names.IndexOf(act.s[0]);

			functionProperties[5].SetActive(true);
			functionProperties[5].GetComponent<Text>().text = TextTable.getValue ("Operation");
			Dropdown op = functionProperties[5].GetComponentInChildren<Dropdown>();
			op.ClearOptions();
			op.AddOptions(Action.operators);
			op.value = act.i[0];

			if (act.function == ActFunc.Change_var_with_value)
			{
				functionProperties[3].SetActive(true);
				functionProperties[3].GetComponent<Text>().text = TextTable.getValue("Value");

				InputField value = functionProperties[3].GetComponentInChildren<InputField>();
				value.contentType = InputField.ContentType.IntegerNumber;
				value.text = act.i[1].ToString();
			}
			else
			{
				functionProperties[6].SetActive(true);
				functionProperties[6].GetComponent<Text>().text = TextTable.getValue("Var") + " 2";

				Dropdown var2 = functionProperties[6].GetComponentInChildren<Dropdown>();
				var2.ClearOptions();
				var2.AddOptions(names);
				var2.value = act.s[1] == null ? 0 : names.IndexOf(act.s[1]);
			}
			break;

		case ActFunc.Faction_defeat:
		case ActFunc.Faction_victory:
			factionChoosers[1].SetActive(true);
			factionChoosers[1].GetComponent<Dropdown>().value = act.i[0];
			break;

		case ActFunc.Enable_object_for_faction:
		case ActFunc.Disable_object_for_faction:
			functionProperties[4].SetActive(true);
			functionProperties[4].GetComponent<Text>().text = TextTable.getValue("ObjType");
			Dropdown unitTypes2 = functionProperties[4].GetComponentInChildren<Dropdown>();
			unitTypes2.ClearOptions();
			unitTypes2.AddOptions(widgetPrototypes);
			// With no type stored yet, the first widget type is written into the action so that
			// the model matches the dropdown's default.
			if (act.s[0] == null) {
				act.s[0] = widgetPrototypes[0];
			} else {
				unitTypes2.value = widgetPrototypes.IndexOf(act.s[0]);
			}

			factionChoosers[1].SetActive(true);
			factionChoosers[1].GetComponent<Dropdown>().value = act.i[0];
			break;

		case ActFunc.Enable_all_objects_for_faction:
		case ActFunc.Disable_all_objects_for_faction:
			factionChoosers[1].SetActive(true);
			factionChoosers[1].GetComponent<Dropdown>().value = act.i[0];
			break;

		case ActFunc.Unmask_area:
		case ActFunc.Reveal_area:
		case ActFunc.Unreveal_area:
			pointerFunctions[2].SetActive(true);
			pointerFunctions[3].SetActive(true);
			factionChoosers[1].SetActive(true);
			factionChoosers[1].GetComponent<Dropdown>().value = act.i[4];
			break;

		case ActFunc.Move_camera_to_location:
			// The camera target uses pointer controls 4 and 5 and stores its tile in slots 0 and 1
			// (see SetFunctionLocation); slot 2 holds the faction.
			pointerFunctions[4].SetActive(true);
			pointerFunctions[5].SetActive(true);
			factionChoosers[1].SetActive(true);
			factionChoosers[1].GetComponent<Dropdown>().value = act.i[2];
			break;

		case ActFunc.Remove_doodads:
			pointerFunctions[2].SetActive(true);
			pointerFunctions[3].SetActive(true);
			break;

		case ActFunc.Change_faction_relations:
			functionProperties[4].SetActive(true);
			functionProperties[4].GetComponent<Text>().text = TextTable.getValue("RelationType");

			Dropdown typeDD = functionProperties[4].GetComponentInChildren<Dropdown>();
			typeDD.ClearOptions();
			typeDD.AddOptions(relationTypes);
			// Relation kinds are stored as 1 to 4 and shown at positions 0 to 3. The first
			// faction, in slot 0, uses the AnyFaction chooser (+1); the second, in slot 1, does
			// not.
			typeDD.value = act.i[2] - 1;

			factionChoosers[0].SetActive(true);
			factionChoosers[0].GetComponent<Dropdown>().value = act.i[0] + 1;

			factionChoosers[1].SetActive(true);
			factionChoosers[1].GetComponent<Dropdown>().value = act.i[1];

			break;
		}

		modifyingUIValues = false;
	}

	// Delete a function
	public void DeleteFunction()
	{
		if (selectedTrigger == null) return;

		if (selectedFunc != null) {
			ClearTriggerView();

			triggerFunctionList.SetActive(true);

			GameObject go = null;

			if (selectedFunc is Condition) {
				Condition cond = (Condition)selectedFunc;

				// The button index is taken from the model list before removal, so both lists drop
				// the same position and stay aligned.
				go = condGameobjects[selectedTrigger.conditions.IndexOf(cond)];
				condGameobjects.Remove(go);

				selectedTrigger.conditions.Remove(cond);
			} else if (selectedFunc is Action) {
				Action act = (Action)selectedFunc;

				go = actGameobjects[selectedTrigger.actions.IndexOf(act)];
				actGameobjects.Remove(go);

				selectedTrigger.actions.Remove(act);
			}

			if (go) Destroy(go);
			selectedFunc = null;
		}
	}

	// Called when user changes condition or action via drop-down
	public void ChangeFunction(Dropdown dropdown)
	{
		// Ignores dropdown changes made while widgets are being filled, and changes with nothing
		// selected.
		if (modifyingUIValues || selectedFunc == null) return;

		if (selectedFunc is Condition) {

			Condition cond = (Condition)selectedFunc;

			// The dropdown position indexes the sorted name list, which funcList converts back to
			// the enum value. That value goes to the condition's own ChangeFunction before the
			// panel is redrawn for the new function.
			cond.ChangeFunction(funcList.GetCondition(dropdown.value));

			ShowCondition(cond);

			GameObject go = condGameobjects[selectedTrigger.conditions.IndexOf(cond)];
			// The first Image under the button is hidden for OR separators and shown for all other
			// conditions.
			go.GetComponentInChildren<Image>().enabled = cond.function != CondFunc.OR_condition_seperator;

			// An unset condition gets a fresh generic name, an OR separator reads "OR", and others
			// show the enum name with spaces.
			if (cond.function == CondFunc.No_condition) {
				go.GetComponentInChildren<Text> ().text = FindGenericFunctionName (true);
			} else if (cond.function == CondFunc.OR_condition_seperator) {
				go.GetComponentInChildren<Text> ().text = "OR";
			} else {
				go.GetComponentInChildren<Text> ().text = cond.function.ToString().Replace('_', ' ');
			}
		}

		else if (selectedFunc is Action) {
			Action act = (Action)selectedFunc;
			act.ChangeFunction(funcList.GetAction(dropdown.value));

			ShowAction(act);

			GameObject go = actGameobjects[selectedTrigger.actions.IndexOf(act)];

			if (act.function == ActFunc.No_action) {
				go.GetComponentInChildren<Text>().text = FindGenericFunctionName(false);
			} else {
				go.GetComponentInChildren<Text>().text = act.function.ToString().Replace('_', ' ');
			}
		}
	}

	// Called when the user change some value in the editor via checkmark or whatever
	public void EditFunction()
	{
		// Runs on any widget edit and is ignored while widgets are being filled. A selected
		// function gets widget values written back into its slots; a selected variable gets its
		// name and value.
		if (modifyingUIValues) return;

		if (selectedFunc != null) {
			int value;
			float floatValue;

			if (selectedFunc is Condition) {
				Condition cond = (Condition)selectedFunc;

				switch (cond.function) {
				case CondFunc.Timer:
					// Seconds are parsed with the invariant culture and stored as ticks, 20 per
					// second, rounded; for example, "1.5" stores 30 and "0.07" stores 1.
					// Unparsable text leaves the old value.
					if (float.TryParse(functionProperties[1].GetComponentInChildren<InputField>().text, NumberStyles.Float, CultureInfo.InvariantCulture, out floatValue))
						cond.i[0] = Mathf.RoundToInt(floatValue * 20f);
					break;

				case CondFunc.Bring_object_to_area:
				case CondFunc.Destroy_object:
					Dropdown dropdown = functionProperties[4].GetComponentInChildren<Dropdown>();
					// Position 0 is AnyObj and stores null. The AnyFaction offset is removed, so
					// chooser position 0 stores -1.
					cond.s[0] = dropdown.value == 0 ? null : dropdown.options[dropdown.value].text;
					cond.i[5] = factionChoosers[0].GetComponent<Dropdown>().value - 1;
					cond.i[6] = functionProperties[5].GetComponentInChildren<Dropdown>().value;
					break;

				case CondFunc.Compare_variable_to_value:
				case CondFunc.Compare_var_to_var:
					dropdown = functionProperties[4].GetComponentInChildren<Dropdown>();
					cond.s[0] = dropdown.options[dropdown.value].text;
					cond.i[0] = functionProperties[5].GetComponentInChildren<Dropdown>().value;

					if (cond.function == CondFunc.Compare_variable_to_value) {
						// Integer fields change only when parsing succeeds, so partial input such
						// as "-" keeps the previous value.
						if (int.TryParse(functionProperties[3].GetComponentInChildren<InputField>().text, out value))
							cond.i[1] = value;
					} else {
						dropdown = functionProperties[6].GetComponentInChildren<Dropdown>();
						cond.s[1] = dropdown.options[dropdown.value].text;
					}
					break;

				case CondFunc.Faction_defeat:
				case CondFunc.Faction_victory:
					cond.i[0] = factionChoosers[1].GetComponent<Dropdown>().value;
					break;

				case CondFunc.Faction_property_to_value:
					cond.i[0] = factionChoosers[1].GetComponent<Dropdown>().value;
					cond.i[1] = functionProperties[4].GetComponentInChildren<Dropdown>().value;
					cond.i[2] = functionProperties[5].GetComponentInChildren<Dropdown>().value;
					if (int.TryParse(functionProperties[1].GetComponentInChildren<InputField>().text, out value))
						cond.i[3] = value;
					// Ware dropdown positions start at ware 1.
					cond.i[4] = functionProperties[6].GetComponentInChildren<Dropdown>().value + 1;
					break;
				}
			}

			else if (selectedFunc is Action) {
				Action act = (Action)selectedFunc;

				switch (act.function) {
				case ActFunc.Enable_trigger:
				case ActFunc.Disable_trigger:
					Dropdown dropdown = functionProperties[4].GetComponentInChildren<Dropdown>();
					act.s[0] = dropdown.options[dropdown.value].text;
					break;

				case ActFunc.Create_dialogue:
					dropdown = functionProperties[4].GetComponentInChildren<Dropdown>();
					act.s[0] = dropdown.options[dropdown.value].text;

					dropdown = functionProperties[5].GetComponentInChildren<Dropdown>();
					act.s[1] = dropdown.options[dropdown.value].text;

					act.s[2] = dialoguePortraitDropdown.options[dialoguePortraitDropdown.value].text;
					dialoguePortraitImage.sprite = SpriteStore.getPortrait(act.s[act.s.Length - 1]);
					break;

				case ActFunc.Create_object:
				case ActFunc.Create_construction_plan:
					// Stores the faction in slot 4 (no AnyFaction offset) and the chosen widget
					// type name in slot 0.
					act.i[4] = factionChoosers[1].GetComponent<Dropdown>().value;

					dropdown = functionProperties[4].GetComponentInChildren<Dropdown>();
					act.s[0] = dropdown.options[dropdown.value].text;
					break;

				case ActFunc.Destroy_object:
				case ActFunc.Remove_object:
				case ActFunc.Change_object_faction:
				case ActFunc.Change_object_property:
				case ActFunc.Change_object_name:
					dropdown = functionProperties[4].GetComponentInChildren<Dropdown>();
					act.s[0] = dropdown.value == 0 ? null : dropdown.options[dropdown.value].text;

					switch (act.function)
					{
					case ActFunc.Destroy_object:
					case ActFunc.Remove_object:
						act.i[6] = functionProperties[5].GetComponentInChildren<Dropdown>().value;

						break;
					case ActFunc.Change_object_faction:
						act.i[6] = factionChoosers[1].GetComponent<Dropdown>().value;
						break;
					case ActFunc.Change_object_name:
						act.s[1] = functionProperties[1].GetComponentInChildren<InputField>().text;
						break;
					case ActFunc.Change_object_property:
						act.i[6] = functionProperties[6].GetComponentInChildren<Dropdown>().value;
						act.i[7] = functionProperties[7].GetComponentInChildren<Dropdown>().value;
						if (int.TryParse(functionProperties[1].GetComponentInChildren<InputField>().text, out value))
							act.i[8] = value;
						break;
					}

					// Applied after the inner switch for all five object actions: AnyFaction
					// position 0 stores -1.
					act.i[5] = factionChoosers[0].GetComponent<Dropdown>().value - 1;
					break;

				case ActFunc.Issue_order_to_object:
					dropdown = functionProperties[4].GetComponentInChildren<Dropdown>();
					act.s[0] = dropdown.value == 0 ? null : dropdown.options[dropdown.value].text;
					act.i[7] = factionChoosers[0].GetComponent<Dropdown>().value - 1;

					dropdown = functionProperties[5].GetComponentInChildren<Dropdown>();
					act.i[8] = dropdown.value;
					// The train target is read only when the chosen order's text is Train unit; a
					// name not in unitPrototypes stores null.
					if (dropdown.options[dropdown.value].text == "Train unit") {
						dropdown = functionProperties[6].GetComponentInChildren<Dropdown>();
						int u = unitPrototypes.IndexOf(dropdown.options[dropdown.value].text);
						act.s[1] = u == -1 ? null : unitPrototypes[u];
					}
					break;

				case ActFunc.Change_var_with_value:
				case ActFunc.Change_var_with_var:
					dropdown = functionProperties[4].GetComponentInChildren<Dropdown>();
					act.s[0] = dropdown.options[dropdown.value].text;

					act.i[0] = functionProperties[5].GetComponentInChildren<Dropdown>().value;

					if (act.function == ActFunc.Change_var_with_value) {
						if (int.TryParse(functionProperties[3].GetComponentInChildren<InputField>().text, out value))
							act.i[1] = value;
					} else {
						dropdown = functionProperties[6].GetComponentInChildren<Dropdown>();
						act.s[1] = dropdown.options[dropdown.value].text;
					}
					break;

				case ActFunc.Faction_defeat:
				case ActFunc.Faction_victory:
					act.i[0] = factionChoosers[1].GetComponent<Dropdown>().value;
					break;

				case ActFunc.Enable_object_for_faction:
				case ActFunc.Disable_object_for_faction:
					dropdown = functionProperties[4].GetComponentInChildren<Dropdown>();
					act.s[0] = dropdown.options[dropdown.value].text;

					act.i[0] = factionChoosers[1].GetComponent<Dropdown>().value;
					break;

				case ActFunc.Enable_all_objects_for_faction:
				case ActFunc.Disable_all_objects_for_faction:
					act.i[0] = factionChoosers[1].GetComponent<Dropdown>().value;
					break;

				case ActFunc.Unmask_area:
				case ActFunc.Reveal_area:
				case ActFunc.Unreveal_area:
					act.i[4] = factionChoosers[1].GetComponent<Dropdown>().value;
					break;

				case ActFunc.Move_camera_to_location:
					act.i[2] = factionChoosers[1].GetComponent<Dropdown>().value;
					break;
				case ActFunc.Change_faction_relations:
					dropdown = functionProperties[4].GetComponentInChildren<Dropdown>();
					// Stores the relation as dropdown position plus one, giving 1 to 4.
					act.i[2] = dropdown.value + 1;

					act.i[0] = factionChoosers[0].GetComponent<Dropdown>().value - 1;
					act.i[1] = factionChoosers[1].GetComponent<Dropdown>().value;
					break;
				}
			}
		}
        
		else if (selectedVariable != null) {
			int value;
			// Variable buttons list campaign variables first, then world ones. For example, with 3
			// campaign variables, world variable 1 uses button 4, while campaign variable 2 uses
			// button 2.
			int index = -1;
			int varIndex = -1;
			bool isCampaignVariable = false;

			if (Campaign.currCampaign != null) {
                index = Campaign.currCampaign.IndexOfVariable(selectedVariable);
				isCampaignVariable = (index != -1);
			}
			if (index == -1) {
				index = World.me.IndexOfVariable(selectedVariable);
			}
			varIndex = index + ((Campaign.currCampaign != null && !isCampaignVariable) ? Campaign.currCampaign.VarCount() : 0);

            string varName = functionProperties[1].GetComponentInChildren<InputField>().text;

			// The NoVar placeholder text is never accepted as a name; any other text renames both
			// the variable and its button.
			if (varName != TextTable.getValue ("NoVar")) {
				selectedVariable.name = varName;
				varGameobjects [varIndex].GetComponentInChildren<Text> ().text = varName;
			}

			if (int.TryParse (functionProperties [2].GetComponentInChildren<InputField> ().text, out value))
				selectedVariable.value = value;
		}
	}

	// Create a duplicate of the function (condition or action)
	public void CopyFunction()
	{
		if (selectedTrigger == null || selectedFunc == null) return;

		if (selectedFunc is Condition) {
			// Copies respect the same 64-entry cap.
			if (selectedTrigger.conditions.Count >= 64) return;

			Condition newCondition = new Condition();
			// The copy takes the source's function first, so its slot arrays are prepared for it.
			// Slot values are then copied one by one up to the copy's own array lengths.
			newCondition.ChangeFunction((selectedFunc as Condition).function);

			if (newCondition.i != null) {
				for (int i = 0; i < newCondition.i.Length; i++) {
					newCondition.i [i] = (selectedFunc as Condition).i [i];
				}
			}
			if (newCondition.s != null) {
				for (int i = 0; i < newCondition.s.Length; i++) {
					newCondition.s [i] = (selectedFunc as Condition).s [i];
				}
			}

			GameObject go = AddConditionToList (newCondition);
			go.transform.SetSiblingIndex (condGameobjects.Count - 1);

			// An unset copy gets a generic name; any other copy is labeled through TextTable by
			// its enum name.
			go.GetComponentInChildren<Text> ().text = 
				(selectedFunc as Condition).function == CondFunc.No_condition ? 
				FindGenericFunctionName(true) :
				TextTable.getValue((selectedFunc as Condition).function.ToString());
			
			selectedTrigger.conditions.Add(newCondition);
		}
		else if (selectedFunc is Action) {
			if (selectedTrigger.actions.Count >= 64) return;

			Action newAction = new Action();
			newAction.ChangeFunction((selectedFunc as Action).function);

			if (newAction.i != null) {
				for (int i = 0; i < newAction.i.Length; i++) {
					newAction.i [i] = (selectedFunc as Action).i [i];
				}
			}
			if (newAction.s != null) {
				for (int i = 0; i < newAction.s.Length; i++) {
					newAction.s [i] = (selectedFunc as Action).s [i];
				}
			}

			AddActionToList(newAction).GetComponentInChildren<Text>().text =
				(selectedFunc as Action).function == ActFunc.No_action ?
				FindGenericFunctionName(false) :
				TextTable.getValue((selectedFunc as Action).function.ToString());

			selectedTrigger.actions.Add(newAction);
		}
	}

	// Find a generic function name, CondFunc's name may vary depending on its argument
	string FindGenericFunctionName(bool condition)
	{
		string prefix;
		if (condition) {
			prefix = TextTable.getValue ("NewCond");
			// Tries numbers 1 to 998 and returns the first label not already on a button; for
			// example, if labels numbered 1 and 2 exist, the result ends in 3. Returns "?" when
			// all are taken. Condition names join prefix and number directly, while action names
			// put a space between them.
			for (int i = 1; i < 999; i++) {
				string newName = string.Format ("{0}{1}", prefix, i);

				bool nameAvailable = true;
				for (int j = 0; j < condGameobjects.Count; j++) {
					if (condGameobjects [j].GetComponentInChildren<Text> ().text == newName) {
						nameAvailable = false;
						break;
					}
				}

				if (nameAvailable) return newName;
			}
			return "?";
		} else {
			prefix = TextTable.getValue ("NewAct");
			for (int i = 1; i < 999; i++) {
				string newName = string.Format ("{0} {1}", prefix, i);

				bool nameAvailable = true;
				for (int j = 0; j < actGameobjects.Count; j++) {
					if (actGameobjects [j].GetComponentInChildren<Text> ().text == newName) {
						nameAvailable = false;
						break;
					}
				}

				if (nameAvailable) return newName;
			}
			return "?";
		}
	}

	// Called when user place/modify a map-area-related function
	public void SetFunctionArea(Tile t1 = null, Tile t2 = null)
	{
		// A null corner stores -1. The rectangle's corners use slots 0 to 3 for both conditions
		// and actions.
		selectedFunc.i[0] = t1 != null ? t1.X : -1;
		selectedFunc.i[1] = t1 != null ? t1.Y : -1;
		selectedFunc.i[2] = t2 != null ? t2.X : -1;
		selectedFunc.i[3] = t2 != null ? t2.Y : -1;

		// Once both corners are set, any widget link is cleared through SetFunctionWidget with no
		// widget, except for Bring_object_to_area, which uses both. The two methods call each
		// other only with null arguments, and those forms do not call back, so the calls end.
		if (t1 != null && t2 != null) {
			Condition cond = selectedFunc as Condition;
			if (cond == null || cond.function != CondFunc.Bring_object_to_area)
				SetFunctionWidget();
		}
	}

	// Called when user place/modify a widget-related function
	public void SetFunctionWidget(Widget widget = null)
	{
		if (selectedFunc is Condition) {
			// Condition ID are stored in 'i[4]'
			selectedFunc.i[4] = widget == null ? -1 : widget.Id;

			// Linking a widget clears the area for every condition except Bring_object_to_area.
			if (widget != null) {
				Condition cond = selectedFunc as Condition;
				if (cond.function != CondFunc.Bring_object_to_area)
					SetFunctionArea();		// Remove area if the condition that use it is not 'Bring object to area'
			}
		}
		
		else if (selectedFunc is Action) {
			// Actions keep the widget id in slot 6 for Issue_order_to_object and in slot 4
			// otherwise, with -1 for none. Linking a widget always clears the action's area.
			selectedFunc.i[(selectedFunc as Action).function == ActFunc.Issue_order_to_object ? 6 : 4] = widget == null ? -1 : widget.Id;

			if (widget != null) {
				SetFunctionArea();	// Remove area if the action that use it also use area
			}
		}
	}

	// Called when user place/modify location-based function
	public void SetFunctionLocation(Tile t)
	{
		// Move Camera action positions are stored in 'i[0, 1]'
		if ((selectedFunc as Action) != null && (selectedFunc as Action).function == ActFunc.Move_camera_to_location) {
			selectedFunc.i[0] = t.X;
			selectedFunc.i[1] = t.Y;
		}
		else {
			// Other actions are positioned in 'i[4, 5]'
			selectedFunc.i[4] = t.X;
			selectedFunc.i[5] = t.Y;
		}
	}

	// Focus to widget
	public void GoToObject()
	{
		// Looks the stored id up first as a unit, then as a building; the tile is marked on the
		// debug map, and the camera moves there while keeping its z.
		if (selectedFunc == null) return;

		Vector3[] pointers;
		Vector3 c;

		if (selectedFunc is Condition) {
			Condition cond = (Condition)selectedFunc;

			// A stored -1 means no linked widget, and the condition branch does nothing.
			if (cond.i[4] != -1)
			{	// Unit
				Unit unit;
				if (World.me.idManager.TryGet(cond.i[4], out unit))
				{
					DrawDebugTile(unit.tile, Constants.pointerColor);
					Camera.main.transform.position = new Vector3(unit.X, unit.Y, Camera.main.transform.position.z);
					return;
				}
            
				// Building
				Building bld;
				if (World.me.idManager.TryGet(cond.i[4], out bld))
				{
					// A building is centered on its main tile plus every collision tile, collected
					// into one array for Geometry.GetCenterOfVectors.
					pointers = new Vector3[bld.collision.Length + 1];
					pointers[0] = new Vector3(bld.tile.PosX, bld.tile.PosY);
					for (int i = 1; i < pointers.Length; i++)
						pointers[i] = new Vector3(bld.collision[i - 1].PosX, bld.collision[i - 1].PosY);
					DrawDebugTile(bld.tile, Constants.pointerColor);
					c = Geometry.GetCenterOfVectors(pointers);
					Camera.main.transform.position = new Vector3(c.x, c.y, Camera.main.transform.position.z);
					return;
				}
			}
		}

		else if (selectedFunc is Action) {
			// Reads the widget id from the slot SetFunctionWidget writes: 6 for
			// Issue_order_to_object, 4 otherwise.
			int startingIndex = (selectedFunc as Action).function == ActFunc.Issue_order_to_object ? 6 : 4;
			int id = selectedFunc.i[startingIndex];

			// Unit
			Unit unit;
			if (World.me.idManager.TryGet(id, out unit)) {
				DrawDebugTile(unit.tile, Constants.pointerColor);
				Camera.main.transform.position = new Vector3(unit.X, unit.Y, Camera.main.transform.position.z);
				return;
			}

			// Building
			Building bld;
			if (World.me.idManager.TryGet(id, out bld)) {
				pointers = new Vector3[bld.collision.Length + 1];
				pointers[0] = new Vector3(bld.tile.PosX, bld.tile.PosY);
				for (int i = 1; i < pointers.Length; i++)
					pointers[i] = new Vector3(bld.collision[i - 1].PosX, bld.collision[i - 1].PosY);
				DrawDebugTile(bld.tile, Constants.pointerColor);
				c = Geometry.GetCenterOfVectors(pointers);
				Camera.main.transform.position = new Vector3(c.x, c.y, Camera.main.transform.position.z);
			}
		}
	}

	// Focus to area
	public void GoToArea()
	{
		if (selectedFunc != null) {
			// Reads the corner slots written by SetFunctionArea; when either corner has no tile,
			// nothing happens.
			int x1 = selectedFunc.i[0];
			int y1 = selectedFunc.i[1];
			int x2 = selectedFunc.i[2];
			int y2 = selectedFunc.i[3];

			Tile t1 = World.me.GetTile(x1, y1);
			Tile t2 = World.me.GetTile(x2, y2);

			if (t1 != null && t2 != null) {
                // The camera moves to the midpoint, so corner positions (0,0) and (10,4) give
                // (5,2), and then the rectangle is painted.
                Camera.main.transform.position = new Vector3((t1.PosX + t2.PosX) / 2f, (t1.PosY + t2.PosY) / 2f, Camera.main.transform.position.z);

				PaintFunctionArea(t1, t2);
			}
		}
	}

	public void GoToLocation()
	{
		if (selectedFunc != null) {
			// For Move_camera_to_location, i is 4, so slots 0 and 1 are read; other functions read
			// slots 4 and 5, matching SetFunctionLocation. Through ?., conditions count as
			// non-camera functions.
			int i = (selectedFunc as Action)?.function == ActFunc.Move_camera_to_location ? 4 : 0;
			int x = selectedFunc.i[4 - i];
			int y = selectedFunc.i[5 - i];

			Tile t = World.me.GetTile(x, y);

			if (t != null) {
                Camera.main.transform.position = new Vector3(t.PosX, t.PosY, Camera.main.transform.position.z);

				// Only this single tile remains highlighted.
				debugMap.ClearAllTiles();
				DrawDebugTile(x, y, Constants.pointerColor);
			}
		}
	}

	// Draw area on debugging tilemap
	public void PaintFunctionArea(Tile start, Tile end)
	{
		debugMap.ClearAllTiles();

		// Marks every tile that IterateRect visits between the two corners.
		World.me.IterateRect(start, end, (Tile t) => {
			DrawDebugTile(t.X, t.Y, Constants.pointerColor);
		});
	}
	#endregion

	#region Variable
	public void CreateVariable()
	{
		// When the world returns null, no button is created. A new world variable's button is
		// appended after all others, which keeps the campaign-then-world order.
		Variable newVar = World.me.CreateVariable();
		if (newVar == null) return;

		GameObject go = Instantiate (variablePrefab, variableContainer);
		go.GetComponentInChildren<Text> ().text = newVar.name;

		Button btn = go.GetComponent<Button> ();
		btn.onClick.AddListener (() => SelectVariable (newVar));
		btn.onClick.AddListener(() => uiCtrl.UISoundSource.PlayOneShot(uiCtrl.clickSound));

		varGameobjects.Add (go);

		SelectVariable (newVar);
	}

	public void LoadVariable(Variable var, bool campaignVar=false)
	{
        // Campaign variables use the second prefab, map variables the first.
        GameObject go = Instantiate(campaignVar ? variablePrefab2 : variablePrefab, variableContainer);
		go.GetComponentInChildren<Text>().text = var.name;

		Button btn = go.GetComponent<Button>();
		btn.onClick.AddListener(() => SelectVariable(var));
		btn.onClick.AddListener(() => uiCtrl.UISoundSource.PlayOneShot(uiCtrl.clickSound));

		varGameobjects.Add(go);
    }

	void SelectVariable(Variable var)
	{
		modifyingUIValues = true;

		// Selecting a variable drops the trigger and function selection, so EditFunction takes the
		// variable branch next.
		selectedVariable = var;
		selectedFunc = null;
		selectedTrigger = null;

		ClearTriggerView();

		functionProperties[0].transform.parent.gameObject.SetActive(true);

		// Only the name and value rows are shown: the name field takes any text and the value
		// field integers.
		for (int i = 0; i < functionProperties.Length; i++) {
			functionProperties[i].SetActive(false);
		}

		functionProperties[1].SetActive(true);
		functionProperties[1].GetComponent<Text>().text = TextTable.getValue("VarName");

		InputField name = functionProperties[1].GetComponentInChildren<InputField>();
		name.contentType = InputField.ContentType.Standard;
		name.text = var.name;

		functionProperties[2].SetActive(true);
		functionProperties[2].GetComponent<Text>().text = TextTable.getValue("VarValue");

		InputField value = functionProperties[2].GetComponentInChildren<InputField>();
		value.contentType = InputField.ContentType.IntegerNumber;
		value.text = var.value.ToString();

		modifyingUIValues = false;
	}

	public void DeleteVariable()
	{
		if (selectedVariable == null) return;

        int index = -1;
		int varIndex = -1;
		bool isCampaignVariable = false;

		// Campaign variables cannot be deleted here; the method returns without changes.
		if (Campaign.currCampaign != null) {
            index = Campaign.currCampaign.IndexOfVariable(selectedVariable);
			isCampaignVariable = (index != -1);
			if (isCampaignVariable) {
				return;
			}
		}
		if (index == -1) {
			index = World.me.IndexOfVariable(selectedVariable);
		}
		// Same button index rule as EditFunction: world index plus the campaign variable count.
		varIndex = index + ((Campaign.currCampaign != null && !isCampaignVariable) ? Campaign.currCampaign.VarCount() : 0);

		GameObject go = varGameobjects [varIndex];
		varGameobjects.Remove (go);
		Destroy (go);

		// The world entry is deleted after its button, so the index computed above still referred
		// to it.
		World.me.DeleteVariable(selectedVariable);
		selectedVariable = null;

		ClearTriggerView ();
	}
	#endregion

	#region String
	void UpdateStringList()
	{
		// Rebuilds the string dropdown from the world's keys, then refreshes a panel that shows
		// keys: an open Create_dialogue action first, otherwise an objective trigger.
		stringList.ClearOptions ();

		List<string> options = World.me.GetStringKeys ();

		stringList.AddOptions (options);

		if (selectedFunc != null) {
			Action act = selectedFunc as Action;

			if (act != null && act.function == ActFunc.Create_dialogue) {
				SelectAction (act);
				return;
			}
		}
		
		if (selectedTrigger != null && selectedTrigger.isObjective) {
			SelectTrigger (selectedTrigger);
		}
	}

	public void ChangeLanguage()
	{
		// Switching language reloads the selected string's text in that language.
		langIndex = languageList.value;
		if (selectedString != null) {
			stringValue.text = selectedString.getValue (langIndex);
		}
	}

	public void NewString()
	{
		String newStr = World.me.CreateString();
		if (newStr != null) {
			SelectString (newStr);
			UpdateStringList ();
			// SetValueWithoutNotify moves the dropdown to the new key without firing the
			// dropdown's SelectString handler again.
			stringList.SetValueWithoutNotify(World.me.IndexOfString (newStr));
		}
	}

	public void SelectString()
	{
		// Entry 0 is 'none'
		if (stringList.value == 0) {
			selectedString = null;
			stringValue.text = null;
			stringKey.text = null;

			deleteStringBtn.interactable = false;
			return;
		}

		// String shared with gamedata
		if (stringList.options [stringList.value].text == MetaData.NAME_KEY) {
			SelectString (settings.displayName);
			return;
		}
		if (stringList.options [stringList.value].text == MetaData.DESC_KEY) {
			SelectString (settings.description);
			return;
		}

		// Other keys are looked up in the world's table; a key that is not found yields null,
		// which SelectString(String) ignores.
		SelectString (World.me.FindString (stringList.options [stringList.value].text));
	}

	void SelectString(String str)
	{
		if (str == null) return;

		// The name and description strings keep their reserved keys, so their key field and delete
		// button are disabled.
		deleteStringBtn.interactable = str.key != MetaData.NAME_KEY && str.key != MetaData.DESC_KEY;
		stringKey.interactable = str.key != MetaData.NAME_KEY && str.key != MetaData.DESC_KEY;

		selectedString = str;
		stringKey.text = str.key;
		stringValue.text = str.getValue (langIndex);
	}

	public void EditString()
	{
		if (selectedString == null) return;

		string key = stringKey.text;
		// A new key is accepted only if it is non-blank, not one of the reserved keys and not used
		// by another string; otherwise the old key stays. The text is always stored for the
		// current language.
		if (!string.IsNullOrWhiteSpace(key) && key != MetaData.NAME_KEY && key != MetaData.DESC_KEY && World.me.FindString(key) == null)
		{
			selectedString.key = key;
			UpdateStringList();
		}

		selectedString.setValue (langIndex, stringValue.text);
	}

	public void DeleteString()
	{
		if (selectedString == null) return;

		// After deletion the fields are emptied, and the dropdown is reset to the none entry
		// without notification.
		World.me.DeleteString (selectedString);

        stringKey.text = null;
		stringValue.text = null;
		selectedString = null;

		UpdateStringList();
		stringList.SetValueWithoutNotify(0);
		deleteStringBtn.interactable = false;
	}
	#endregion

	#region Debug
	public void DrawDebugTile(Tile t, Color c)
	{
		if (t != null) DrawDebugTile(t.X, t.Y, c);
	}

	public void DrawDebugTile(Vector3Int v, Color c)
	{
		DrawDebugTile(v.x, v.y, c);
	}

	public void DrawDebugTile(int x, int y, Color c)
	{
		Vector3Int t = new Vector3Int(x, y, 0);

		// Tiles lock their color by default; clearing the flags lets SetColor tint this tile.
		debugMap.SetTile(t, debugTile);
		debugMap.SetTileFlags(t, TileFlags.None);
		debugMap.SetColor(t, c);
	}

	public void ClearDebugInformation()
	{
		debugMap.ClearAllTiles();

		for(int i = 0; i < debugObjects.Count; i++) {
			Destroy(debugObjects[i]);
		}
		// A new list replaces the old one once its objects are destroyed.
		debugObjects = new List<GameObject>();
	}

	public void CreateDebugCircle(Vector3 pos, Vector3 scale, Color color)
	{
		GameObject go = new GameObject();
		go.transform.position = pos;
		go.transform.localScale = scale;
		// Parented to the controller and drawn on the UI sorting layer, above the map.
		go.transform.SetParent(transform);

		SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
		sr.sprite = SpriteStore.getSprite("Circle");
		sr.color = color;
		sr.sortingLayerName = "UI";

		// Allocated lazily, since debug drawing can be called before Start.
		if (debugObjects == null) {
			debugObjects = new List<GameObject>();
		}
		debugObjects.Add(go);
	}

	public void CreateDebugCircle(Tile pos, Vector3 scale, Color color)
	{
		if (pos == null) return;
		CreateDebugCircle(new Vector3(pos.PosX, pos.PosY), scale, color);
	}

	public void CreateDebugText(Vector3 pos, string content)
	{
		GameObject go = Instantiate(debugTextCanvasPrefab, new Vector3(pos.x, pos.y), Quaternion.identity, transform);
		go.GetComponentInChildren<Text>().text = content;

		if (debugObjects == null) {
			debugObjects = new List<GameObject>();
		}
		debugObjects.Add(go);
	}

	public void CreateDebugText(Tile pos, string content)
	{
		CreateDebugText(new Vector3(pos.PosX, pos.PosY), content);
	}

	public void DrawDebugLine(Vector3 from, Vector3 to, Color color)
	{
		// Uses the prefab's LineRenderer with a two-point path, and both ends get the same color.
		LineRenderer line = Instantiate(debugLinePrefab, transform);
		line.SetPositions(new Vector3[] { from, to });
		line.startColor = line.endColor = color;

		if (debugObjects == null) {
			debugObjects = new List<GameObject>();
		}
		debugObjects.Add(line.gameObject);
	}

	public void DrawDebugLine(Tile from, Tile to, Color color)
	{
		DrawDebugLine(new Vector3(from.PosX, from.PosY), new Vector3(to.PosX, to.PosY), color);
	}
	#endregion

	#region Save/Load
	void Save(UnifiedData data)
	{
		// Called through World.me.cbSave. Copies the toggles and metadata into the outgoing data;
		// teams is the same array object, so later team changes also reach data.metaData.teams.
		data.metaData.lockFactionSettings = lockFactionSettings.isOn;
		data.metaData.battleOnly = battleOnlySettings.isOn;

		data.metaData.displayName = settings.displayName;
		data.metaData.description = settings.description;
		data.metaData.teams = settings.teams;
	}

	public void Load(MetaData data)
	{
		// The file name goes into the UI controller's save field, and the team numbers are taken
		// as the same array. Type, magic and color rows are redrawn from Faction.AllFactions,
		// while the character row uses the saved character name.
		FindObjectOfType<UIController>().saveFileNameInput.text = data.fileName;
		settings.displayName = data.displayName;
		settings.description = data.description;
		settings.teams = data.teams;

		lockFactionSettings.isOn = data.lockFactionSettings;
		battleOnlySettings.isOn = data.battleOnly;

		for (int i = 0; i < data.factions.Length; i++) {
			UpdateFactionType(i);

			// A character name not found in characterOptions shows option 0.
			int index = characterOptions.IndexOf(data.factions[i].character);
			if (index == -1) {
				index = 0;
            }

			UpdateFactionCharacter(i, index);

			UpdateFactionMagic(i);

			UpdateFactionTeam(i);
			UpdateFactionColor(i);
		}
	}
	#endregion

	// A class to manage a list of functions for the dropdown menu
	private class FunctionList {
		/// <summary>
		/// Each list pairs a function number with its localized name, sorted by name, so list
		/// position equals dropdown position.
		/// </summary>
		List<FuncItem> conditions, actions;
		public FunctionList()
		{
			conditions = generateList<CondFunc>();
			actions = generateList<ActFunc>();
		}

		List<FuncItem> generateList<T>() 
		{
			List<FuncItem> list = new List<FuncItem>();

			// The stored number is the name's position in Enum.GetNames; IndexOf compares it with
			// the enum's integer value, and GetCondition and GetAction cast it back.
			string[] items = System.Enum.GetNames(typeof(T));
			for (int i = 0; i < items.Length; i++) {
				list.Add(new FuncItem(i, TextTable.getValue(items[i])));
			}

			// Sorting uses string.CompareTo, which compares by the current culture.
			list.Sort((FuncItem func1, FuncItem func2) => { return func1.name.CompareTo(func2.name); });
			return list;
		}

		public List<string> GetNames<T>()
		{
			List<string> list = new List<string>();
			// Any type other than CondFunc returns the action names.
			if (typeof(T) == typeof(CondFunc)) {
				for (int i = 0; i < conditions.Count; i++) {
					list.Add(conditions[i].name);
				}
			}
			else {
				for (int i = 0; i < actions.Count; i++) {
					list.Add(actions[i].name);
				}
			}

			return list;
		}

		/// <summary>
		/// Returns the dropdown position of a function, or -1 when it is not listed.
		/// </summary>
		public int IndexOf(ActFunc function)
		{
			int funcInt = (int)function; 
			for (int i = 0; i < actions.Count; i++) {
				if (actions[i].function == funcInt) {
					return i;
				}
			}
			return -1;
		}

		public int IndexOf(CondFunc function)
		{
			int funcInt = (int)function;
			for (int i = 0; i < conditions.Count; i++) {
				if (conditions[i].function == funcInt) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Converts a dropdown position back to its function; the position must lie within the
		/// list.
		/// </summary>
		public CondFunc GetCondition(int nameIndex)
		{
			return (CondFunc)conditions[nameIndex].function;
		}

		public ActFunc GetAction(int nameIndex)
		{
			return (ActFunc)actions[nameIndex].function;
		}

		// Var/Condition/Action name
		private class FuncItem {
			public int function;
			public string name;

			public FuncItem(int function, string name)
			{
				this.function = function;
				this.name = name;
			}
		}
	}
}
