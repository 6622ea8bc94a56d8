/*
 * Builds and drives the whole in-game and map-editor interface. Awake briefly activates every
 * panel, creates the placement, research, ware, marketplace, score and diplomacy widgets, hides
 * them again and subscribes to world and local-faction events. World.isEditMode decides which
 * tagged objects are destroyed, which panels are built and which handlers are registered, and
 * battle-only maps skip the economy panels. Selection callbacks from a Hand (wired by
 * RegisterHand) fill one shared widget view for a building, unit or doodad, subscribe to that
 * object's change events and drop those subscriptions on unselect. Player actions are not applied
 * here but raised through the cb-prefixed events, while Update polls timers and hotkeys and
 * refreshes panels on ticks divisible by 20 or 40.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Tilemaps;
using System;
using System.Xml.Serialization;
using UnityEngine.SceneManagement;
using Valritec.Triggers;

/// <summary>
/// Holds references to every HUD widget, mostly assigned in the Inspector. Many methods reach
/// further widgets through fixed child indexes such as GetChild(3) or
/// GetComponentsInChildren&lt;Image&gt;()[1], so the layout of the scene hierarchy and prefabs is
/// part of what this class relies on.
/// </summary>
public class UIController : MonoBehaviour
{
    /// <summary>
    /// Hex colour without the leading '#', inserted into rich-text color tags for the unit name in
    /// ShowUnitDescription and the narrator line in UpdateDialogue.
    /// </summary>
    public const string prettyHexCode = "ede1aa";
    /// <summary>
    /// Toggled by the G hotkey; while true, Update calls ShowCoordinatesDescription every frame,
    /// and the debug box follows the mouse tile.
    /// </summary>
    private bool showCoordinates;
    /// <summary>
    /// Overlay drawn on appealTilemap: 0 none, 1 appeal (ShowAppeal), 2 road networks
    /// (ShowRoadNetwork). Calling the same Show method twice sets it back to 0, and Update redraws
    /// the active overlay on every 20th tick.
    /// </summary>
    private byte highlightMode = 0;

    //Views
    public GameObject currentView;
    /// <summary>
    /// Awake switches every child of this box on, so each panel's own Start can run, and off again
    /// once the panels are initialised.
    /// </summary>
    [SerializeField]
    private Transform mainViewBox;
    /// <summary>
    /// Tab buttons addressed by child index: children 0 to 3 are made non-interactable on
    /// battle-only maps, child 2 is enabled by EnableResearch and disabled by DisableResearch, and
    /// child 3 follows the Unlock_Market research level.
    /// </summary>
    public Transform viewTabs;
    /// <summary>
    /// Every UI sound goes through PlayOneShot on this source, so a click and a unit response clip
    /// can overlap instead of replacing each other.
    /// </summary>
    public AudioSource UISoundSource;
    public AudioClip clickSound;
    /// <summary>
    /// Destroyed in Start when the game is not multiplayer.
    /// </summary>
    public GameObject desyncNotification;
    [SerializeField]
    private ChatBehavior chatBehavior;

    //Tiles
    [SerializeField]
    private TileBase selectionTile;

    /// <summary>
    /// The placing* fields are written by PlaceTile, PlaceUnit, PlaceBuilding, PlaceTilework and
    /// PlaceDoodad just before cbOnHandModeChanged is raised, so any listener of that event can
    /// already read the new value.
    /// </summary>
    [HideInInspector]
    public TileType placingTile;
    [HideInInspector]
    public string placingUnit;
    [HideInInspector]
    public string placingBuilding;
    [HideInInspector]
    public string placingTilework;
    [HideInInspector]
    public string placingDoodad;
    /// <summary>
    /// Set only through SetNumberOfVariations.
    /// </summary>
    [HideInInspector]
    public int numOfVariations;
    /// <summary>
    /// Set only through SetCurrentStage, which keeps it at 1 or more.
    /// </summary>
    [HideInInspector]
    public byte currentStage;
    /// <summary>
    /// Flipped by TogglePaintBucket; nothing in this class reads it.
    /// </summary>
    [HideInInspector]
    public bool paintBucket;

    //Scoring
    [SerializeField]
    private Sprite[] satisfactionSprites;

    //Faction manager
    [SerializeField]
    private Sprite[] rationSprites;

    //End screen
    [Header("End screen")]
    [SerializeField]
    private GameObject OnDefeatOverlay;
    [SerializeField]
    private Text OnDefeatText;
    [SerializeField]
    private Text OnDefeatMessage;

    //Hands UI
    [Header("Hands UI")]
    [SerializeField]
    private Tilemap uiTilemap;
    public TileBase spellIndicator;
    /// <summary>
    /// Sprites picked by index in PreviewTile(Tile, int, ...); an index outside this array is
    /// ignored there.
    /// </summary>
    public TileBase[] previews;
    public GameObject selectionCirclePrefab;
    public GameObject selectionBox;
    public GameObject rallyPoint;
    public GameObject demolishCost;
    public GameObject demolishConfirmView;

    //Top panel
    [Header("Top panel")]
    [SerializeField]
    private Text knowledegeAmount;
    [SerializeField]
    private Text coinAmount;
    [SerializeField]
    private Text manaAmount;
    [SerializeField]
    private Image weatherInfo;
    [SerializeField]
    private RectTransform nextCivilianTimer;
    [SerializeField]
    private Button chatLogBtn;
    [SerializeField]
    private Button diplomacyBtn;
    [SerializeField]
    private Button questsBtn;

    //Option menu
    public InputField saveFileNameInput;
    [SerializeField]
    private Toggle hideBuildingsToggle;
    [SerializeField]
    private Toggle showAppealToggle;
    [SerializeField]
    private Tilemap appealTilemap;
    [SerializeField]
    private Dropdown gameSpeed;
    [SerializeField]
    private GameObject restartMissionButton;

    //Placement menu
    [Header("Placement menu")]
    [SerializeField]
    private GameObject buildView;
    /// <summary>
    /// Button per placeable building or tilework type, keyed by type name and filled by
    /// InitPlacementMenu. It stays null when that menu is not built on battle-only maps, which is
    /// why EnableButtons, DisableButtons, DisableObject, EnableObject and OnBuildingCreated check
    /// for null.
    /// </summary>
    public Dictionary<string, Button> placeableObjects;
    [SerializeField]
    private Image placementPreviewBuildingTypeIcon;
    [SerializeField]
    private Text placementPreviewType;
    [SerializeField]
    private Text placementPreviewDesc;
    [SerializeField]
    private GameObject[] placementCostPreviews;
    /// <summary>
    /// In edit mode InitPlacementMenu points every category field at cat_buildings, so all buttons
    /// end up in one list.
    /// </summary>
    [SerializeField]
    private Transform cat_infrastructure; //BUILDINGS, PATHS, TILE, OBJECT, UNIT
    [SerializeField]
    private Transform cat_decorations;
    [SerializeField]
    private Transform cat_needs;
    [SerializeField]
    private Transform cat_food;
    [SerializeField]
    private Transform cat_industry;
    [SerializeField]
    private Transform cat_military;
    [SerializeField]
    private Transform cat_defense;
    [SerializeField]
    private Transform cat_buildings;
    /// <summary>
    /// The second Image found in this prefab's children is the icon; the button builders set its
    /// sprite and EnableButtons/DisableButtons recolour the same index.
    /// </summary>
    [SerializeField]
    private GameObject placementButtonPrefab;

    //Statistics
    [Header("Statistics view")]
    [SerializeField]
    private GameObject statisticsView;
    [SerializeField]
    private Text bedsInfo;
    [SerializeField]
    private Text satisfactionInfo;
    [SerializeField]
    private Image satisfactionImage;
    /// <summary>
    /// Entries before the last show, per tier group, the share of civilians owning an item; the
    /// last entry shows the satisfaction bonus from entertainment. UpdateStatistics fills both.
    /// </summary>
    [SerializeField]
    private Text[] luxuryPercentages;
    [SerializeField]
    private Text carrierCountText;

    /// <summary>
    /// Number of living local-faction civilians with a Carrier component, kept by
    /// RegisterUnitInStatistics and UnregisterUnitFromStatistics.
    /// </summary>
    private int carrierCount;

    //AdministrationView
    [Header("Administration view")]
    [SerializeField]
    private GameObject distributionCategoryBtnPrefab;
    [SerializeField]
    private Transform distributionCategories;

    [SerializeField]
    private Image currentWare;

    /// <summary>
    /// One slider per building type that receives the ware shown in the administration view;
    /// sliders beyond the number of receivers are hidden.
    /// </summary>
    [SerializeField]
    private Slider[] distribSliders;

    [SerializeField]
    private Image taxSliderImg;
    [SerializeField]
    private Text taxText;

    [SerializeField]
    private Image rationSliderImg;
    [SerializeField]
    private Text rationText;

    /// <summary>
    /// Ware whose distribution sliders are on screen; OnDistribSliderValChanged uses it to build
    /// the cbDistributionChanged arguments.
    /// </summary>
    private Ware currWare;

    //MarketplaceView
    [Header("Marketplace view")]
    [SerializeField]
    private GameObject tradeView;
    [SerializeField]
    private GameObject marketplaceItemPrefab;
    [SerializeField]
    private Transform marketplaceItemContainer;

    /// <summary>
    /// One handler per ware that Constants.IsWareContainedInStorehouse accepts, built in InitWares
    /// and refreshed by UpdateMarketPrices.
    /// </summary>
    private List<MarketplaceBtnHandler> marketplaceBtns;

    //WidgetView
    [Header("Widget view")]
    [SerializeField]
    private GameObject widgetView;

    [SerializeField]
    private Text widgetType;
    [SerializeField]
    private Image widgetPortrait;

    [SerializeField]
    private GameObject toggleAllWaresButton;

    [SerializeField]
    private Image disableButton;
    [SerializeField]
    private Text disableButtonText;
    /// <summary>
    /// Index 0 shows the enabled state and index 1 the disabled state; ToggleDisableHouse tells the
    /// current state apart by comparing the sprite to index 1.
    /// </summary>
    [SerializeField]
    private Sprite[] disableButtonSprites;

    [SerializeField]
    private Image priorityButton;
    [SerializeField]
    private Text priorityButtonText;
    /// <summary>
    /// Same scheme as disableButtonSprites: index 1 marks a prioritised construction, and
    /// TogglePlanPriority compares against it.
    /// </summary>
    [SerializeField]
    private Sprite[] priorityButtonSprites;

    [SerializeField]
    private GameObject wareBtnPrefab;

    /// <summary>
    /// One fixed pool of ware buttons shared by every selection view; each selection reparents them
    /// into the wareContainer, needsContainer, productsContainer or caravanContainer and shows only
    /// the relevant ones.
    /// </summary>
    private WareButtonHandler[] wareButtons;
    [SerializeField]
    private GameObject wareSubview;
    [SerializeField]
    private Transform wareContainer;
    [SerializeField]
    private Transform caravanContainer;
    [SerializeField]
    private Transform needsContainer;
    [SerializeField]
    private Transform productsContainer;

    //Caravan
    [SerializeField]
    private Image caravanSelectedWareImg;
    [SerializeField]
    private Text[] caravanSelectedWareText; //[0]: name, [1]: both amounts
    /// <summary>
    /// Ware currently chosen for caravan transfers, kept across selections and passed with
    /// cbOnChangeCaravanWares.
    /// </summary>
    private Ware caravanSelectedWare = Ware.Timber;

    /// <summary>
    /// SelectWare enables the first two buttons only while the caravan holds the ware and the last
    /// two only while the building holds it.
    /// </summary>
    [SerializeField]
    private Button[] caravanChangeWareBtns;

    //Civilian
    [SerializeField]
    private GameObject unitDesc_Container;
    [SerializeField]
    private Image unitDesc_Portrait;
    [SerializeField]
    private Text unitDesc_Stats;
    [SerializeField]
    private Image[] unitDesc_Req;
    [SerializeField]
    private Text[] unitDesc_Nums;

    [SerializeField]
    private Text unitState;
    [SerializeField]
    private Image unitSatisfactionImg;
    [SerializeField]
    private Text unitSatisfaction;
    [SerializeField]
    private Text unitHitPointsText;
    [SerializeField]
    private Text unitHunger;
    [SerializeField]
    private Image[] buffIcons;
    [SerializeField]
    private Button[] orderButtons;
    [SerializeField]
    private Button[] unitAbilities;
    [SerializeField]
    private Image[] unitAbilityIcons;
    [SerializeField]
    private Text[] unitAbilityCds;
    /// <summary>
    /// Filled from the Spellcaster when a local unit is selected and reset to null on unselect, so
    /// ShowAbilityDescription does nothing without a selected caster.
    /// </summary>
    private string[] spellDescriptions;

    //Building
    [SerializeField]
    private GameObject[] inhabitants;
    [SerializeField]
    private GameObject[] inhSlots;
    /// <summary>
    /// Index 0 marks a slot inside b.maxWorkerSlots, index 1 any other slot; SetInhabitantSlots
    /// flips a slot between the two.
    /// </summary>
    [SerializeField]
    private Sprite[] inhSlotSprites;
    [SerializeField]
    private Text decorationScore;
    [SerializeField]
    private GameObject goToHouseBtn;

    [SerializeField]
    private Text storageSpace;
    [SerializeField]
    private GameObject caravanDispatch;

    //TowerSubview
    [Header("Tower view")]
    [SerializeField]
    private GameObject towerSubview;
    [SerializeField]
    private Button[] meleeSlots;
    [SerializeField]
    private Button[] rangedSlots;

    //SchoolSubview
    [Header("Unit trainer view")]
    [SerializeField]
    private GameObject schoolSubview;
    [SerializeField]
    private RectTransform trainProgress;
    [SerializeField]
    private GameObject[] schoolTrainQueueGOs;
    [SerializeField]
    private Image[] schoolTrainQueueImgs;
    [SerializeField]
    private Toggle repeatTrainQueue;
    [SerializeField]
    private GameObject schoolTrainButtonContainer;
    [SerializeField]
    private GameObject trainUnitButtonPrefab;
    /// <summary>
    /// One button per trainable unit type, shared by every trainer building. BuildingSelected hides
    /// them all and shows only the types that the selected trainer lists.
    /// </summary>
    private Dictionary<string, GameObject> trainUnitBtns;

    //OtherJobsSubview
    [Header("Jobs view")]
    [SerializeField]
    private GameObject otherJobsSubview;
    [SerializeField]
    private GameObject[] otherJobs;
    [SerializeField]
    private Image[] otherJobRecipes;
    [SerializeField]
    private Text[] otherJobRecipeText;
    [SerializeField]
    private Image[] otherJobProducts;
    [SerializeField]
    private Text[] otherJobProductText;

    //ConstructionSubview
    [Header("Construction view")]
    [SerializeField]
    private GameObject constructionSubview;
    [SerializeField]
    private GameObject[] constCosts;
    [SerializeField]
    private Text[] constCostValues;
    [SerializeField]
    private Text constructionWarning;

    //LibraryView
    [Header("Library view")]
    [SerializeField]
    private GameObject researchPrefab;
    [SerializeField]
    private Transform researchContainer;
    /// <summary>
    /// Entries are stored at the index of their Research enum value; ResearchConducted looks them
    /// up with (int)res, and a research disabled by a character trait leaves its slot null.
    /// </summary>
    private GameObject[] researches;

    //DoodadView
    [Header("Doodad view")]
    [SerializeField]
    private GameObject doodadView;
    [SerializeField]
    private GameObject mountainSubview;
    [SerializeField]
    private Image mountainOreIcon;
    [SerializeField]
    private Text mountainOreText;
    [SerializeField]
    private InputField mountainOreInput;
    [SerializeField]
    private Dropdown mountainOreDropdown;

    //Description box
    [Header("Description box")]
    [SerializeField]
    private GameObject debugDescContainer;
    [SerializeField]
    private Text debugDescText;
    [SerializeField]
    private GameObject descContainer;
    [SerializeField]
    private Text descText;

    //Quests view
    [Header("Quests view")]
    [SerializeField]
    private Transform objectivesContainer;
    [SerializeField]
    private GameObject objectivePrefab;
    /// <summary>
    /// Maps each displayed trigger to its text object; CompleteObjective and UpdateObjective index
    /// it, so a trigger must pass through NewObjective first.
    /// </summary>
    private Dictionary<Valritec.Triggers.Trigger, GameObject> objectives;
    /// <summary>
    /// Variable name to the triggers whose description shows that variable, filled by
    /// GenerateObjectiveText on the first render so UpdateObjective rewrites only the affected
    /// lines.
    /// </summary>
    private Dictionary<string, List<Valritec.Triggers.Trigger>> displayedVariables;

    //Event view
    [Header("Event view")]
    [SerializeField]
    private GameObject eventView;
    [SerializeField]
    private Text eventName;
    [SerializeField]
    private Text eventDesc;
    [SerializeField]
    private Text[] eventChoices;
    [SerializeField]
    private RectTransform eventTimer;
    private float _eventTimeLeft;

    //Diplomacy view
    [Header("Diplomacy view")]
    [SerializeField]
    private Transform diplomacyProfileContainer;
    [SerializeField]
    private GameObject diplomacyProfilePrefab;
    [SerializeField]
    private GameObject diplomacyInteractionDialogue;
    [SerializeField]
    private Text diplomacyInteractionText;
    [SerializeField]
    private Button diplomacyInteractionDeny;
    [SerializeField]
    private Text diplomacyInteractionDenyCost;
    [SerializeField]
    private RectTransform interactionTimer;
    private float _interactionTimeLeft;

    //Dialogue view
    [Header("Dialogue view")]
    [SerializeField]
    private GameObject dialogueWindow;
    [SerializeField]
    private Image dialoguePortrait;
    [SerializeField]
    private Text dialogueText;

    //Bottom panel
    //Timers
    [Header("Timers")]
    //Faction scores view
    [Header("Faction scores view")]
    [SerializeField]
    private GameObject factionScoresPrefab;
    [SerializeField]
    private Transform factionScoresContainer;
    /// <summary>
    /// Score labels indexed by Faction.orderedId, so each used faction's orderedId must lie below
    /// Faction.UsedFactions.Count.
    /// </summary>
    private Text[] factionScores;

    //Declarations view
    [Header("Declarations of war")]
    [SerializeField]
    private GameObject[] declarationGos;
    [SerializeField]
    private Text[] declarationNames;
    [SerializeField]
    private Text[] declarationTimers;

    //Generic waiting screen
    [Header("Waiting for players...")]
    [SerializeField]
    private GameObject waitingForPlayers;

    //Keybindings
    public static bool inputFieldInFocus;

    /// <summary>
    /// Cooldown in seconds before another unit response clip may play; UnitSelected sets it to a
    /// random 0.5 to 1.0 and Update counts it down.
    /// </summary>
    private float responseDelay;

    /// <summary>
    /// Countdown shared by OnSchoolTick calls; the training bar is redrawn at most once per 0.16 s
    /// of accumulated frame time.
    /// </summary>
    private float update = 0.16f;

    //Camera
    private bool transparency = false;

    /// <summary>
    /// True while UpdateDoodadView writes into the ore dropdown and input field, so
    /// SetMountainOreAmount and SetMountainOreType ignore the change events those writes cause.
    /// </summary>
    private bool changingValue;

    /// <summary>
    /// Raised with the new mode whenever a placement, terrain, unit, doodad or demolish tool is
    /// picked.
    /// </summary>
    public event Action<HandMode> cbOnHandModeChanged;
    /// <summary>
    /// Entry point for UI buttons that can only pass an int; the value is cast straight to HandMode
    /// without a range check.
    /// </summary>
    public void ChangeHandMode(int handMode)
    {
        cbOnHandModeChanged?.Invoke((HandMode)handMode);
    }

    /// <summary>
    /// Static, so OnDestroy sets it to null to stop delegates from a finished scene from being kept
    /// alive and called.
    /// </summary>
    public static event Action<bool> cbToggleTransparency;

    /// <summary>
    /// Setting the time also scales the event timer bar: 25 s gives full width 1, 12.5 s gives 0.5,
    /// and 0 collapses it.
    /// </summary>
    private float EventTimeLeft
    {
        get { return _eventTimeLeft; }
        set
        {
            _eventTimeLeft = value;
            eventTimer.localScale = new Vector3(value / 25f, 1, 1);
        }
    }

    /// <summary>
    /// Same as EventTimeLeft but on a 10 s scale: 10 gives width 1 and 4 gives 0.4.
    /// </summary>
    private float InteractionTimeLeft
    {
        get { return _interactionTimeLeft; }
        set
        {
            _interactionTimeLeft = value;
            interactionTimer.localScale = new Vector3(value / 10f, 1, 1);
        }
    }

    /// <summary>
    /// The order matters: panels are switched on, filled by the Init methods, switched back off,
    /// and only then are world and faction callbacks attached. World.me must exist here, and
    /// outside edit mode Faction.LocalFaction must too.
    /// </summary>
    void Awake()
    {
        //Make sure every panel is active at first in order to run start methods
        for (int i = 0; i < mainViewBox.childCount; i++)
        {
            // Inactive objects do not run Start, so each panel is activated first to let its own
            // initialisation happen.
            mainViewBox.GetChild(i).gameObject.SetActive(true);
        }
        // These three live outside mainViewBox and get the same treatment.
        eventView.SetActive(true);
        wareSubview.SetActive(true);
        dialogueWindow.SetActive(true);
        // The last two children of buildView are left untouched.
        for (int i = 0; i < buildView.transform.childCount - 2; i++)
        {
            buildView.transform.GetChild(i).gameObject.SetActive(true);
        }

        // The game removes every object tagged EditorItem, and the editor removes every object
        // tagged GameItem.
        if (!World.isEditMode)
        {
            //Destroy editmode-specific items
            foreach (GameObject go in GameObject.FindGameObjectsWithTag("EditorItem"))
            {
                Destroy(go);
            }
        }
        else
        {
            foreach (GameObject go in GameObject.FindGameObjectsWithTag("GameItem"))
            {
                Destroy(go);
            }
        }

        // Looked up by name; every child window starts hidden, and a missing object named Windows
        // would throw here.
        GameObject windows = GameObject.Find("Windows");
        for (int i = 0; i < windows.transform.childCount; i++)
        {
            windows.transform.GetChild(i).gameObject.SetActive(false);
        }

        //Initialize the panels
        InitOptionsMenu();
        // Score, diplomacy, administration, research and statistics panels exist only in the game;
        // a null World.data counts as not battle-only.
        if (!World.isEditMode)
        {
            InitFactionScores();
            InitDiplomacyView();
            if (World.data == null || !World.data.metaData.battleOnly)
            {
                InitAdministrationView();
                InitResearches();
                InitStatistics();
            }
        }
        // Ware buttons are built in every mode because the building, unit and treasure views all
        // reuse them.
        InitWares();
        // The placement menu is built for the editor and for any non-battle-only game; on
        // battle-only maps placeableObjects stays null.
        if (World.isEditMode || World.data == null || !World.data.metaData.battleOnly)
        {
            InitPlacementMenu();
        }
        // InitBuildingView reads Faction.LocalFaction.civilization and magic, so the local faction
        // must be set even in edit mode.
        InitBuildingView();

        //Turn back off everythin but the building panel
        for (int i = 0; i < mainViewBox.childCount; i++)
        {
            mainViewBox.GetChild(i).gameObject.SetActive(false);
        }
        eventView.SetActive(false);
        wareSubview.SetActive(false);
        dialogueWindow.SetActive(false);
        // Switches buildView children back off, from index 7 in the editor or 8 in the game up to
        // childCount - 2, so the lower children stay visible. With 12 children, the game hides
        // indexes 8 and 9.
        int start = World.isEditMode ? 7 : 8;
        for (int i = start; i < buildView.transform.childCount - 2; i++)
        {
            buildView.transform.GetChild(i).gameObject.SetActive(false);
        }

        // The restart button is destroyed outside a campaign; RestartMission also does nothing
        // without one.
        if (Campaign.currCampaign == null)
        {
            Destroy(restartMissionButton);
        }

        //Register global callbacks
        World.me.cbBuildingCreated += OnBuildingCreated;

        // Objective, dialogue, weather, unit and faction callbacks exist only in the game; the two
        // objective dictionaries are created in the same branch.
        if (!World.isEditMode)
        {
            objectives = new Dictionary<Valritec.Triggers.Trigger, GameObject>();
            displayedVariables = new Dictionary<string, List<Valritec.Triggers.Trigger>>();

            World.me.cbOnChangeWeather += OnChangeWeather;
            World.me.cbUnitCreated += OnUnitCreated;
            World.me.cbNewObjective += NewObjective;
            World.me.cbVariableChanged += UpdateObjective;
            World.me.cbCompleteObjective += CompleteObjective;
            World.me.cbDialogueCreated += StartDialogue;

            Faction.LocalFaction.cbResearchConducted += ResearchConducted;
            Faction.LocalFaction.cbKnowledgeChanged += UpdateKnowledge;
            Faction.LocalFaction.cbCoinsChanged += UpdateCoins;
            Faction.LocalFaction.cbManaChanged += UpdateMana;
            Faction.LocalFaction.cbOnChangedState += OnChangeState;
            Faction.LocalFaction.cbObjectDisabled += DisableObject;
            Faction.LocalFaction.cbObjectEnabled += EnableObject;
            Faction.LocalFaction.cbEventEnqueued += ShowChoices;
            Faction.LocalFaction.cbRecieveRelationMessage += OnInteractionDialogueShown;
            Faction.LocalFaction.cbUpdateDeclarationsOfWar += OnUpdateDeclarations;
            // A static event, so OnDestroy removes this handler again.
            DiplomacyProfile.cbPromptInteraction += OnInteractionBtnClicked;
        }

        // On battle-only maps the first four tabs stay visible but cannot be clicked.
        if (World.data != null && World.data.metaData.battleOnly)
        {
            for (int i = 0; i < 4; i++)
            {
                viewTabs.GetChild(i).GetComponent<Button>().interactable = false;
            }
        }

        // The defeat and victory overlay stays hidden until OnChangeState.
        OnDefeatOverlay.SetActive(false);
    }

    /// <summary>
    /// Runs after every Awake, so panels built there can be filled here, and it ends by opening
    /// buildView as the starting view.
    /// </summary>
    void Start()
    {
        // When a special font is loaded, the text fields that show translated or longer text
        // switch to it.
        if (TextTable.specialFont != null)
        {
            placementPreviewType.font = TextTable.specialFont;
            placementPreviewDesc.font = TextTable.specialFont;
            unitDesc_Stats.font = TextTable.specialFont;
            descText.font = TextTable.specialFont;
            eventName.font = TextTable.specialFont;
            eventDesc.font = TextTable.specialFont;
            unitHunger.font = TextTable.specialFont;
            unitHitPointsText.font = TextTable.specialFont;
            manaAmount.font = TextTable.specialFont;
            disableButtonText.font = TextTable.specialFont;
            priorityButtonText.font = TextTable.specialFont;
            constructionWarning.font = TextTable.specialFont;
            diplomacyInteractionText.font = TextTable.specialFont;
            dialogueText.font = TextTable.specialFont;
        }

        // Picks Timber as the first distribution category, so wareDistribution must contain a
        // Timber entry or the dictionary lookup inside throws.
        if (!World.isEditMode)
        {
            knowledegeAmount.text = Faction.LocalFaction.Knowledge.ToString();
            SwitchDistribCategoryTo(Ware.Timber);
            // Event notifications from the event manager reuse ShowChoices, which drops any event
            // meant for another faction.
            World.me.eventManager.cbNotify += ShowChoices;
        }

        // In multiplayer the speed dropdown loses its DropdownCooldown component and the chat log
        // button becomes clickable; in single player the desync notice is destroyed.
        if (World.isMultiplayer)
        {
            Destroy(gameSpeed.GetComponent<DropdownCooldown>());
            chatLogBtn.interactable = true;
        }
        else
        {
            Destroy(desyncNotification);
        }

        if (diplomacyBtn) //isn't present in the editor
        {
            diplomacyBtn.interactable = Faction.UsedFactions.Count > 1;
        }

        // ShowView also clears uiTilemap and raises cbOnUIChangeView.
        ShowView(buildView);
        // Sets the weather icon once for the starting weather; the tile list is not used by
        // OnChangeWeather.
        OnChangeWeather(World.me.Weather, null);
    }

    /// <summary>
    /// Must be called for each Hand whose selections should fill the widget view; OnDestroy
    /// detaches only from the Hand that FindObjectOfType returns.
    /// </summary>
    public void RegisterHand(Hand hand)
    {
        hand.cbBuildingSelected += BuildingSelected;
        hand.cbBuildingUnselected += BuildingUnselected;
        hand.cbUnitSelected += UnitSelected;
        hand.cbUnitUnselected += UnitUnselected;
        hand.cbDoodadSelected += DoodadSelected;
        hand.cbDoodadUnselected += DoodadUnselected;
    }

    /// <summary>
    /// The timers, periodic refreshes and hotkeys below run once per frame. The simulation part is
    /// skipped while paused or in the editor, but the coordinate box and the hotkeys still work.
    /// </summary>
    void Update()
    {
        // Stops all work once OnDestroy has cleared World.me.
        if (!World.me)
        {
            return;
        }

        if (responseDelay > 0)
        {
            responseDelay -= Time.deltaTime;
        }

        if (!World.me.paused && !World.isEditMode)
        {
            //Civilian timer bottom-left
            if (Faction.LocalFaction.nextCivilianTimer > 0)
            {
                // The civilian bar grows as the timer falls: a timer of 3000 gives 1 - 3000/12000
                // = 0.75 of full width, and a timer of 0 or less shows an empty bar.
                nextCivilianTimer.localScale = new Vector3(1 - Faction.LocalFaction.nextCivilianTimer / 12000f, 1, 1);
            }
            else
            {
                nextCivilianTimer.localScale = new Vector3(0, 1, 1);
            }

            //Event timer
            if (EventTimeLeft > 0)
            {
                // Counts down through the property so the bar shrinks with it.
                EventTimeLeft -= Time.deltaTime;
                if (EventTimeLeft <= 0)
                {
                    // When the event timer runs out, the first choice whose button is interactable
                    // is chosen automatically; if none is interactable, no choice is made.
                    for (int i = 0; i < eventChoices.Length; i++)
                    {
                        if (eventChoices[i].transform.parent.gameObject.TryGetComponent<Button>(out Button btn) && btn.interactable)
                        {
                            TriggerEventChoice(i);
                            break;
                        }
                    }
                }
            }

            // Ticks the diplomacy answer timer and re-evaluates the deny button each frame, so it
            // reacts to knowledge gained or spent while the dialogue is open.
            if (InteractionTimeLeft > 0)
            {
                InteractionTimeLeft -= Time.deltaTime;
                diplomacyInteractionDeny.interactable = Faction.LocalFaction.Knowledge > Constants.GetDenyInteractionKnowledgeCost(Faction.LocalFaction, Faction.LocalFaction.currentInteraction);
                if (InteractionTimeLeft <= 0)
                {
                    // An unanswered interaction is accepted when its 10 s run out.
                    OnInteractionDialogueAnswer(true);
                }
            }

            if (tradeView.activeInHierarchy)
            {
                // Prices are recomputed when Left Shift is pressed or released, because
                // UpdateTradeWare quotes 10 units while it is held and 1 otherwise, and otherwise
                // on every 40th tick.
                if (Input.GetKeyDown(KeyCode.LeftShift) || Input.GetKeyUp(KeyCode.LeftShift) || World.me.gameTick % 40 == 0)
                {
                    UpdateMarketPrices();
                }
            }

            // Top panel, statistics and overlays refresh on ticks divisible by 20; statistics only
            // while their view is visible.
            if (World.me.gameTick % 20 == 0)
            {
                UpdateTopPanel();

                if (statisticsView.activeInHierarchy)
                {
                    UpdateStatistics();
                }

                if (highlightMode == 1)
                {
                    UpdateAppeal();
                }
                else if (highlightMode == 2)
                {
                    UpdateRoadNetwork();
                }
            }
        }

        // Runs every frame, paused or not, so the debug box keeps following the mouse.
        if (showCoordinates)
        {
            ShowCoordinatesDescription();
        }

        //Hotkeys
        inputFieldInFocus = EventSystem.current.currentSelectedGameObject != null ? EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() != null : false;
        // While an InputField has focus, typed letters must not trigger hotkeys, so the rest of
        // Update is skipped.
        if (inputFieldInFocus)
        {
            return;
        }
        // The else-if chain handles one of these hotkeys per frame, in this order of precedence.
        if (Input.GetKeyDown(KeyCode.G))
        {
            showCoordinates = !showCoordinates;
            debugDescContainer.SetActive(showCoordinates);
        }
        else if (Input.GetKeyDown(KeyCode.H))
        {
            // Setting isOn fires the toggle's onValueChanged listeners, so the hotkey behaves like
            // a click on the toggle and the toggle's checkmark stays in step.
            hideBuildingsToggle.isOn = !hideBuildingsToggle.isOn;
        }
        else if (Input.GetKeyDown(KeyCode.J))
        {
            showAppealToggle.isOn = !showAppealToggle.isOn;
        }
        else if (Input.GetKeyDown(KeyCode.K))
        {
            // The road overlay has no toggle in this class, so the K key calls ShowRoadNetwork
            // directly.
            ShowRoadNetwork();
        }
        else if (dialogueWindow.activeSelf && Input.GetKeyDown(KeyCode.Space))
        {
            ProgressDialogue();
        }
        else if (chatBehavior && Input.GetKeyDown(KeyCode.Return))
        {
            // If the chat object is inactive, the first child of its grandparent is hidden and its
            // parent is shown before the input is focused.
            if (!chatBehavior.gameObject.activeSelf)
            {
                chatBehavior.transform.parent.parent.GetChild(0).gameObject.SetActive(false);
                chatBehavior.transform.parent.gameObject.SetActive(true);
            }
            chatBehavior.input.Select();
        }
        else if (Input.GetKeyDown(KeyCode.Comma) && gameSpeed.interactable && gameSpeed.value > 0)
        {
            // Comma lowers and period raises the speed dropdown between 0 and 3. Changing
            // Dropdown.value fires its onValueChanged listeners, just as picking an entry does.
            gameSpeed.value--;
        }
        else if (Input.GetKeyDown(KeyCode.Period) && gameSpeed.interactable && gameSpeed.value < 3)
        {
            gameSpeed.value++;
        }

        // Single player only: Escape returns to the placement view in the editor, and development
        // builds get the Y and X speed shortcuts.
        if (!World.isMultiplayer)
        {
            if (World.isEditMode)
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    ShowView(buildView);
                }
            }
            else if (Debug.isDebugBuild)
            {
                if (Input.GetKeyDown(KeyCode.Y))
                {
                    // Y toggles between 16x and 1x speed and X between 64x and 1x; pressing one
                    // while the other is active switches directly to the new speed.
                    World.me.localSpeed = World.me.localSpeed == 16 ? 1 : 16;
                }
                else if (Input.GetKeyDown(KeyCode.X))
                {
                    World.me.localSpeed = World.me.localSpeed == 64 ? 1 : 64;
                }
            }
        }
    }

    /// <summary>
    /// Clears World.me and several static World collections when the scene's UI goes away; Update
    /// and other code test World.me to notice this.
    /// </summary>
    private void OnDestroy()
    {
        World.me = null;
        World.allDeliveries = null;
        World.allWidgets = null;
        World.allProjectiles = null;
        // Only the first Hand found is detached; hands registered through RegisterHand but not
        // found here keep their subscriptions.
        Hand hand = FindObjectOfType<Hand>();
        if (hand)
        {
            hand.cbBuildingSelected -= BuildingSelected;
            hand.cbBuildingUnselected -= BuildingUnselected;
            hand.cbUnitSelected -= UnitSelected;
            hand.cbUnitUnselected -= UnitUnselected;
            hand.cbDoodadSelected -= DoodadSelected;
            hand.cbDoodadUnselected -= DoodadUnselected;
        }
        cbToggleTransparency = null;
        DiplomacyProfile.cbPromptInteraction -= OnInteractionBtnClicked;
    }

    /// <summary>
    /// Creates a building button, or returns null when the type already has a button or has no
    /// building prototype. The button starts visible only if the local faction has enabled that
    /// type.
    /// </summary>
    GameObject InstantiateBuildHouseButton(string type, Transform container)
    {
        if (placeableObjects.ContainsKey(type))
        {
            return null;
        }

        GameObject obj = Instantiate(placementButtonPrefab, container);
        string t = type;
        Button btn = obj.GetComponent<Button>();
        btn.onClick.AddListener(() => { PlaceBuilding(t); });
        btn.onClick.AddListener(() => { UISoundSource.PlayOneShot(clickSound); });
        // The icon comes from the prototype's icon name; an unknown type logs an error and returns
        // null.
        if (Prototypes.buildingPrototypes.TryGetValue(type, out BuildingPrototype prot))
        {
            obj.GetComponentsInChildren<Image>()[1].sprite = SpriteStore.getIcon(prot.icon);
        }
        else
        {
            Debug.LogError($"{ type } :: invalid building type");
            return null;
        }

        // Hovering shows the building's translated description and leaving hides it.
        EventTrigger event_trigger = obj.GetComponent<EventTrigger>();
        EventTrigger.Entry entry = new EventTrigger.Entry() { eventID = EventTriggerType.PointerEnter };
        entry.callback.AddListener((BaseEventData a) => { ShowDescription(t); });
        event_trigger.triggers.Add(entry);
        entry = new EventTrigger.Entry() { eventID = EventTriggerType.PointerExit };
        entry.callback.AddListener((BaseEventData a) => { HideDescription(); });
        event_trigger.triggers.Add(entry);

        placeableObjects.Add(type, btn);
        // Hidden buttons stay in placeableObjects, so EnableObject can reveal them later.
        obj.SetActive(Faction.LocalFaction.IsObjectEnabled(type));
        return obj;
    }

    /// <summary>
    /// Same as InstantiateBuildHouseButton but for tilework. There is no enabled check, so the
    /// button starts visible, and the type must exist in Prototypes.tileworkPrototypes or the
    /// lookup throws.
    /// </summary>
    GameObject InstantiateBuildTileworkButton(string type, Transform container)
    {
        if (placeableObjects.ContainsKey(type))
        {
            return null;
        }

        GameObject obj = Instantiate(placementButtonPrefab, container);
        string t = type;
        Button btn = obj.GetComponent<Button>();
        btn.onClick.AddListener(() => { PlaceTilework(t); });
        btn.onClick.AddListener(() => { UISoundSource.PlayOneShot(clickSound); });
        obj.GetComponentsInChildren<Image>()[1].sprite = SpriteStore.getIcon(Prototypes.tileworkPrototypes[t].sprite);

        EventTrigger event_trigger = obj.GetComponent<EventTrigger>();
        EventTrigger.Entry entry = new EventTrigger.Entry() { eventID = EventTriggerType.PointerEnter };
        entry.callback.AddListener((BaseEventData a) => { ShowDescription(t); });
        event_trigger.triggers.Add(entry);
        entry = new EventTrigger.Entry() { eventID = EventTriggerType.PointerExit };
        entry.callback.AddListener((BaseEventData a) => { HideDescription(); });
        event_trigger.triggers.Add(entry);

        placeableObjects.Add(type, btn);
        return obj;
    }

    /// <summary>
    /// Builds a unit-training button that raises cbOnSchoolTrainUnit through TrainUnit and shows
    /// the unit description on hover.
    /// </summary>
    GameObject InstantiateTrainUnitButton(string ut, Transform container)
    {
        GameObject obj = Instantiate(trainUnitButtonPrefab, container);
        // An empty type yields a placeholder with every image and the button disabled, taking a
        // slot in the layout without being usable.
        if (ut == "")
        {
            Image[] images = obj.GetComponentsInChildren<Image>();
            for (int i = 0; i < images.Length; i++)
            {
                images[i].enabled = false;
            }
            obj.GetComponent<Button>().enabled = false;
            return obj;
        }
        obj.GetComponent<Button>().onClick.AddListener(() => { TrainUnit(ut); });
        obj.GetComponent<Button>().onClick.AddListener(() => { UISoundSource.PlayOneShot(clickSound); });
        Image icon = obj.GetComponentsInChildren<Image>()[1];
        icon.sprite = SpriteStore.getIcon(Prototypes.unitPrototypes[ut].sprite);
        // Units without an icon fall back to the Default sprite.
        if (icon.sprite == null)
        {
            icon.sprite = SpriteStore.getIcon("Default");
        }

        EventTrigger event_trigger = obj.GetComponent<EventTrigger>();
        EventTrigger.Entry entry = new EventTrigger.Entry() { eventID = EventTriggerType.PointerEnter };
        entry.callback.AddListener((BaseEventData a) => { ShowUnitDescription(ut); });
        event_trigger.triggers.Add(entry);
        entry = new EventTrigger.Entry() { eventID = EventTriggerType.PointerExit };
        entry.callback.AddListener((BaseEventData a) => { HideUnitDescription(); });
        event_trigger.triggers.Add(entry);
        return obj;
    }

    //---Menu---
    public void ShowView(GameObject view)
    {
        // Switches the main panel: hides the previous view, shows the new one and remembers it;
        // passing null just hides the current view.
        if (currentView != null)
        {
            currentView.SetActive(false);
        }
        if (view != null)
        {
            view.SetActive(true);
        }
        currentView = view;
        // Each view change wipes uiTilemap, so highlights drawn for a selection must be drawn
        // after ShowView, as BuildingSelected does.
        ClearTilemap();
        cbOnUIChangeView?.Invoke();
    }

    /// <summary>
    /// Generic button handler; a null argument only logs an error.
    /// </summary>
    public void ToggleGameObject(GameObject go)
    {
        if (go)
        {
            go.SetActive(!go.activeSelf);
        }
        else
        {
            Debug.LogError("Cannot toggle a null gameobject");
        }
    }

    /// <summary>
    /// DarkenImage and BrightenImage are hover helpers that tint an image to light grey and back to
    /// white.
    /// </summary>
    public void DarkenImage(Image image)
    {
        image.color = new Color(0.8f, 0.8f, 0.8f);
    }

    public void BrightenImage(Image image)
    {
        image.color = Color.white;
    }

    //---Top panel---
    private void UpdateTopPanel()
    {
        // Shows required against available beds, then the average satisfaction and its icon.
        bedsInfo.text = Faction.LocalFaction.bedsRq + "/" + Faction.LocalFaction.beds;
        satisfactionInfo.text = Faction.LocalFaction.averageSatisfaction.ToString();
        // Satisfaction icon: 8 or more uses sprite 1, below 0 sprite 2, otherwise sprite 0, so an
        // average of 5 shows sprite 0.
        satisfactionImage.sprite = Faction.LocalFaction.averageSatisfaction >= 8 ? satisfactionSprites[1] : Faction.LocalFaction.averageSatisfaction < 0 ? satisfactionSprites[2] : satisfactionSprites[0];
    }

    /// <summary>
    /// Called once at the start
    /// </summary>
    private void InitFactionScores()
    {
        // One label per used faction, created in list order but stored by orderedId.
        factionScores = new Text[Faction.UsedFactions.Count];

        for (int i = 0; i < Faction.UsedFactions.Count; i++)
        {
            Faction f = Faction.UsedFactions[i];
            Text[] texts = Instantiate(factionScoresPrefab, factionScoresContainer).GetComponentsInChildren<Text>();
            // The faction name is tinted with its team colour through a rich-text color tag.
            texts[0].text = $"<color=#{Faction.GetTeamColorHexCode(f.color)}>{f.name}:</color>";
            factionScores[f.orderedId] = texts[1];
            // Each faction's score event updates its own label from then on.
            f.cbScoreChanged += UpdateScore;
        }
    }

    private void UpdateScore(Faction faction, float score)
    {
        // Scores are floored for display, so 12.9 shows as 12.
        factionScores[faction.orderedId].text = Mathf.FloorToInt(score).ToString();
    }

    /// <summary>
    /// Pausing is possible only in single player and only while no dialogue is open; each call
    /// flips the paused state.
    /// </summary>
    public void Pause()
    {
        if (!World.isMultiplayer && World.me.GetCurrentDialogue() == null)
        {
            World.me.paused = !World.me.paused;
        }
    }

    /// <summary>
    /// After a campaign mission, moves to the next chapter: the chapter index is saved in
    /// PlayerPrefs under the campaign's file name, the chapter becomes World.data and scene 0 is
    /// reloaded. Past the last chapter it goes back to the menu; outside a campaign it just hides
    /// the overlay so play goes on.
    /// </summary>
    public void ContinueGame()
    {
        if (Campaign.currCampaign != null)
        {
            // The index is advanced before the bounds check, so finishing the last chapter makes
            // it equal to the chapter count and takes the BackToMenu branch.
            Campaign.currChapterIndex++;
            if (Campaign.currChapterIndex < Campaign.currCampaign.chapters.Count)
            {
                PlayerPrefs.SetInt(Campaign.currCampaign.GetFileName(), Campaign.currChapterIndex);
                World.data = Campaign.currCampaign.chapters[Campaign.currChapterIndex];
                SceneManager.LoadScene(0);
            }
            else
            {
                BackToMenu();
            }
        }
        else
        {
            OnDefeatOverlay.SetActive(false);
        }
    }

    public void EndGame()
    {
        BackToMenu();
    }

    /// <summary>
    /// Shows the end overlay with Victory or Defeat text and the given message, and removes the
    /// object named WAITING_1 if there is one.
    /// </summary>
    private void OnChangeState(Faction faction, string message, bool victorious)
    {
        OnDefeatOverlay.SetActive(true);
        OnDefeatText.text = victorious ? TextTable.getValue("Victory") : TextTable.getValue("Defeat");
        OnDefeatMessage.text = message;
        Destroy(GameObject.Find("WAITING_1"));
    }

    /// <summary>
    /// Creates one entry per Research enum value unless a character trait disables it. Each entry
    /// gets hover, scroll and click handlers, its knowledge and coin cost and one marker per
    /// possible level.
    /// </summary>
    private void InitResearches()
    {
        Research[] researches = (Research[])Enum.GetValues(typeof(Research));
        this.researches = new GameObject[researches.Length];
        ScrollRect scrollRect = researchContainer.parent.parent.GetComponent<ScrollRect>();
        for (int i = 0; i < researches.Length; i++)
        {
            int x = i;
            Research r = researches[x];
            // The trait is checked against the research's position in the enum.
            if (Faction.LocalFaction.character.HasTrait(Character.Trait.Function.Research_disabled, x)) continue;

            GameObject go = Instantiate(researchPrefab, researchContainer);
            string resString = r.ToString();
            EventTrigger event_trigger = go.GetComponent<EventTrigger>();
            EventTrigger.Entry entry = new EventTrigger.Entry() { eventID = EventTriggerType.PointerEnter };
            // Built once here: the <X> placeholder gets the research's value; if the text key is
            // missing, desc stays null and the hover box shows empty text.
            string desc = TextTable.getValue($"research_desc_{r}")?.Replace("<X>", Constants.GetResearchValue(r).ToString());
            entry.callback.AddListener((BaseEventData a) => { ShowFixedDescription(desc); });
            event_trigger.triggers.Add(entry);
            entry = new EventTrigger.Entry() { eventID = EventTriggerType.PointerExit };
            entry.callback.AddListener((BaseEventData a) => { HideDescription(); });
            event_trigger.triggers.Add(entry);
            entry = new EventTrigger.Entry() { eventID = EventTriggerType.Scroll };
            // The EventTrigger takes scroll events itself, so they do not reach the ScrollRect;
            // forwarding them by hand keeps the list scrollable while the pointer is over an
            // entry.
            entry.callback.AddListener((BaseEventData a) => { ScrollThroughResearch(scrollRect); });
            event_trigger.triggers.Add(entry);
            go.GetComponent<Button>().onClick.AddListener(() => { ConductResearch(r); });            
            go.transform.GetChild(0).GetComponent<Text>().text = TextTable.getValue("research_" + resString);
            Text kCost = go.transform.GetChild(1).GetChild(0).GetComponent<Text>();
            // Costs shown are those of the faction's current level; ResearchConducted replaces
            // them after each level.
            kCost.text = Constants.GetResearchCost(Faction.LocalFaction, r, Ware.Knowledge, Faction.LocalFaction.GetResearchLevel(r)).ToString();
            Text cCost = go.transform.GetChild(2).GetChild(0).GetComponent<Text>();
            cCost.text = Constants.GetResearchCost(Faction.LocalFaction, r, Ware.Coins, Faction.LocalFaction.GetResearchLevel(r)).ToString();
            Transform levelContainer = go.transform.GetChild(3);
            // One translucent marker per level up to the maximum; ResearchConducted paints the
            // first `level` markers black.
            for (int j = 0; j < Constants.GetResearchMaxLevel(r); j++)
            {
                GameObject level = new GameObject("level");
                level.transform.SetParent(levelContainer);
                level.AddComponent<Image>().color = new Color(0, 0, 0, 0.25f);
            }

            // Stored at the enum position, matching the (int)res lookup in ResearchConducted,
            // which assumes the Research values run 0, 1, 2 and so on.
            this.researches[i] = go;
        }

        // The market tab (child 3) is clickable only once Unlock_Market has at least one level.
        viewTabs.GetChild(3).GetComponent<Button>().interactable = (Faction.LocalFaction.GetResearchLevel(Research.Unlock_Market) > 0);
    }

    /// <summary>
    /// Only raises cbConductResearch; cost checks and the level change happen wherever that event
    /// is handled, and the result comes back through ResearchConducted.
    /// </summary>
    private void ConductResearch(Research res)
    {
        cbConductResearch?.Invoke(res);
    }

    /// <summary>
    /// When a research has been conducted an event is triggered here in the UI
    /// </summary>
    /// <param name="res"></param>
    private void ResearchConducted(Faction faction, Research res, int level)
    {
        //Activate the levels for the research
        GameObject go = researches[(int)res];
        // At the maximum level both costs become "-" and the entry can no longer be clicked;
        // otherwise the costs are recomputed for the new level.
        if (level >= Constants.GetResearchMaxLevel(res))
        {
            go.transform.GetChild(1).GetChild(0).GetComponent<Text>().text = "-";
            go.transform.GetChild(2).GetChild(0).GetComponent<Text>().text = "-";
            go.GetComponent<Button>().interactable = false;
        }
        else
        {
            go.transform.GetChild(1).GetChild(0).GetComponent<Text>().text = Constants.GetResearchCost(Faction.LocalFaction, res, Ware.Knowledge, level).ToString();
            go.transform.GetChild(2).GetChild(0).GetComponent<Text>().text = Constants.GetResearchCost(Faction.LocalFaction, res, Ware.Coins, level).ToString();
        }

        Transform levelContainer = go.transform.GetChild(3);
        // Markers are blackened from the left up to the new level, limited to the number of
        // markers; e.g. level 2 of 3 blackens markers 0 and 1.
        for (int i = 0; i < level && i < levelContainer.childCount; i++)
        {
            levelContainer.GetChild(i).GetComponent<Image>().color = Color.black;
        }

        // Buying or losing a Unlock_Market level updates the market tab.
        if (res == Research.Unlock_Market)
        {
            viewTabs.GetChild(3).GetComponent<Button>().interactable = (level > 0);
        }
    }

    /// <summary>
    /// Adds a text line for a new objective, resolving the variables in its description, and makes
    /// the quests button clickable.
    /// </summary>
    private void NewObjective(Valritec.Triggers.Trigger trig)
    {
        GameObject go = Instantiate(objectivePrefab, objectivesContainer);
        go.GetComponent<Text>().text = GenerateObjectiveText(trig, World.me.FindString(trig.description));
        objectives.Add(trig, go);
        questsBtn.interactable = true;
    }

    /// <summary>
    /// Rewrites only the objectives that display the changed variable and are still active;
    /// finished ones keep their last text.
    /// </summary>
    private void UpdateObjective(Valritec.Triggers.Variable var)
    {
        if (displayedVariables.TryGetValue(var.name, out List<Valritec.Triggers.Trigger> triggers))
        {
            for (int i = 0; i < triggers.Count; i++)
            {
                // The changed variable is passed along, so its new value is used without looking
                // it up again.
                if (triggers[i].isActive)
                {
                    objectives[triggers[i]].GetComponent<Text>().text = GenerateObjectiveText(triggers[i], World.me.FindString(triggers[i].description), var);
                }
            }
        }
    }

    /// <summary>
    /// Expands a description in which &lt;name&gt; marks a variable: the text between '&lt;' and
    /// '&gt;' is replaced by the variable's value. With variable wood = 4, "Collect
    /// &lt;wood&gt;/10" becomes "Collect 4/10". An unclosed '&lt;' drops everything after it.
    /// </summary>
    private string GenerateObjectiveText(Valritec.Triggers.Trigger trig, Valritec.Triggers.String ogDescription, Valritec.Triggers.Variable searchingForVariable = null)
    {
        // A trigger whose description string cannot be found shows "...".
        if (ogDescription == null)
        {
            return "...";
        }

        // openQuote is true between '<' and '>', where characters are collected into currVarName
        // instead of the output.
        bool openQuote = false;
        string currVarName = "", res = "", description = ogDescription.getValue();
        for (int i = 0; i < description.Length; i++)
        {
            if (openQuote)
            {
                // A closing '>' ends the name: either the passed-in variable supplies its value or
                // the world is searched for the name.
                if (description[i] == '>')
                {
                    //Either this variable was already updated so we're just passing the new value, or
                    //we need to search for this variable
                    if (searchingForVariable != null && currVarName == searchingForVariable.name)
                    {
                        res += searchingForVariable.value;
                    }
                    else
                    {
                        Valritec.Triggers.Variable var = World.me.FindVariable(currVarName);
                        if (var != null)
                        {
                            res += var.value;
                            // Only the first rendering (no variable passed) records which triggers
                            // show which variable, so later updates do not add the same trigger
                            // again.
                            if (searchingForVariable == null)
                            {
                                if (displayedVariables.TryGetValue(currVarName, out List<Valritec.Triggers.Trigger> value))
                                {
                                    value.Add(trig);
                                }
                                else
                                {
                                    displayedVariables.Add(currVarName, new List<Valritec.Triggers.Trigger>() { trig });
                                }
                            }
                        }
                        else
                        {
                            // An unknown variable name is shown in red inline, so a bad
                            // description is visible in game.
                            res += $"<color=red>INVALID_VAR_NAME({currVarName})</color>";
                        }
                    }
                    currVarName = "";
                    openQuote = false;
                }
                else
                {
                    currVarName += description[i];
                }
            }
            else
            {
                // Text outside angle brackets is copied unchanged.
                if (description[i] == '<')
                {
                    openQuote = true;
                }
                else
                {
                    res += description[i];
                }
            }
        }

        return res;
    }

    /// <summary>
    /// Marks an objective as finished by prefixing "(Finished)" and greying it; the trigger must
    /// already be in objectives or the lookup throws.
    /// </summary>
    private void CompleteObjective(Valritec.Triggers.Trigger trig)
    {
        Text text = objectives[trig].GetComponent<Text>();
        text.text = "(Finished)\n" + text.text;
        text.color = new Color(0.33f, 0.33f, 0.33f);
    }

    /// <summary>
    /// Fills the event popup for the local faction and starts its 25 s timer. It is wired to both
    /// the faction's queue event and the event manager's notify event, and drops events for other
    /// factions.
    /// </summary>
    public void ShowChoices(Faction faction, Event newEvent)
    {
        if (faction != Faction.LocalFaction)
        {
            return;
        }
        eventView.SetActive(true);
        eventName.text = TextTable.getValue("EVENT_NAME_" + newEvent.name);
        eventDesc.text = TextTable.getValue("EVENT_DESC_" + newEvent.name);
        // Choice buttons beyond the event's choices are hidden; choices beyond the number of
        // buttons are not shown.
        for (int i = 0; i < eventChoices.Length; i++)
        {
            if (i < newEvent.choices.Count)
            {
                Event.Choice choice = newEvent.choices[i];
                // Choice text is looked up as EVENT_CHOICE(i)_<event name>, with <X> replaced by
                // the choice's cost.
                eventChoices[i].text = TextTable.getValue($"EVENT_CHOICE({i})_{newEvent.name}").Replace("<X>", choice.cost.ToString());
                eventChoices[i].transform.parent.gameObject.SetActive(true);
                // A choice the faction cannot take stays visible but cannot be clicked, and
                // Update's auto-pick skips it.
                eventChoices[i].transform.parent.GetComponent<Button>().interactable = choice.EnableChoice(faction);
            }
            else
            {
                eventChoices[i].transform.parent.gameObject.SetActive(false);
            }
        }
        // Restarts the countdown that Update runs; a newer event replaces the texts and resets the
        // timer.
        EventTimeLeft = 25f;
    }

    /// <summary>
    /// Hides the popup, raises cbEventChoiceMade with the choice index and stops the timer.
    /// </summary>
    public void TriggerEventChoice(int i)
    {
        eventView.SetActive(false);
        cbEventChoiceMade?.Invoke(i);
        // Setting the time to 0 stops Update from counting and from auto-picking a second choice.
        EventTimeLeft = 0;
    }

    //---Options Menu---
    private void InitOptionsMenu()
    {
        if (World.isEditMode && World.data == null) //The user is not overwriting a file
        {
            saveFileNameInput.text = "New map";
        }

        // The waiting-for-players screen is only kept in multiplayer.
        if (!World.isMultiplayer)
        {
            Destroy(waitingForPlayers);
        }
    }

    /// <summary>
    /// Writes the world under the name typed into saveFileNameInput.
    /// </summary>
    public void SaveWorld()
    {
        FileManager.SaveFile(saveFileNameInput.text);
    }

    /// <summary>
    /// Leaves to the main menu; in multiplayer it first stops hosting or the client connection,
    /// depending on whether the local player is the host.
    /// </summary>
    public void BackToMenu()
    {
        //Removes the user from the server
        if (World.isMultiplayer)
        {
            // The local player is the one with authority; if that player is also the host, the
            // host is stopped, otherwise only the client.
            bool user_is_host = false;
            for (int i = 0; i < NetworkManagerLOA.Room.Players.Count; i++)
            {
                if (NetworkManagerLOA.Room.Players[i].hasAuthority && NetworkManagerLOA.Room.Players[i].IsHost) //If the player is the host...
                {
                    user_is_host = true;
                    break;
                }
            }

            if (user_is_host)
            {
                NetworkManagerLOA.Room.StopHost();
            }
            else
            {
                NetworkManagerLOA.Room.StopClient();
            }
        }

        // A played campaign is left with its game; the editor keeps the campaign whose chapter it edits.
        if (!World.isEditMode) Campaign.currCampaign = null;
        SceneManager.LoadScene(0);
    }

    public void QuitGame()
    {
        Application.Quit();
    }

    /// <summary>
    /// Dropdown entry 0 means half speed and entries 1 to 3 use their index as the multiplier, so
    /// entry 2 runs at 2x. Single player applies it locally and announces it; multiplayer passes it
    /// to NetworkSynchronizationSystem.
    /// </summary>
    public void SetSpeed()
    {
        if (!World.isMultiplayer)
        {
            World.me.localSpeed = gameSpeed.value == 0 ? 0.5f : gameSpeed.value;
            World.me.SendGenericNotification($"Game speed changed to {World.me.localSpeed}x...", null, null);
        }
        else
        {
            FindObjectOfType<NetworkSynchronizationSystem>().SetGameSpeed(gameSpeed.value == 0 ? 0.5f : gameSpeed.value);
        }
    }

    /// <summary>
    /// Reloads the current campaign chapter; outside a campaign it does nothing.
    /// </summary>
    public void RestartMission()
    {
        if (Campaign.currCampaign != null)
        {
            World.data = Campaign.currCampaign.GetCurrentChapter();
            SceneManager.LoadScene(0);
        }
    }

    /// <summary>
    /// Flips the building transparency flag and passes it to every cbToggleTransparency subscriber.
    /// </summary>
    public void HideBuildings()
    {
        transparency = !transparency;
        cbToggleTransparency?.Invoke(transparency);
    }

    /// <summary>
    /// Switches the appeal overlay on or off; without an influence map nothing changes.
    /// </summary>
    public void ShowAppeal()
    {
        if (World.me.influenceMap != null)
        {
            if (highlightMode != 1)
            {
                highlightMode = 1;
                UpdateAppeal();
            }
            else
            {
                highlightMode = 0;
                appealTilemap.ClearAllTiles();
            }
        }
    }

    /// <summary>
    /// Redraws the appeal overlay over every tile the local faction owns; tiles with appeal 0 stay
    /// clear.
    /// </summary>
    private void UpdateAppeal()
    {
        appealTilemap.ClearAllTiles();
        foreach (Tile t in Faction.LocalFaction.ownedTiles)
        {
            if (t.appeal != 0)
            {
                // Negative appeal shades red, so appeal -4 gives red 0.6; positive appeal fades
                // yellow toward white up to 10, so appeal 3 gives blue 0.3 and 15 is capped at 10,
                // giving white.
                Color color = t.appeal < 0 ? new Color(1 + t.appeal / 10f, 0, 0) : new Color(1.0f, 1.0f, Mathf.Min(t.appeal, 10) / 10f);
                HighlightAppealMap(t, color);
            }
        }
    }

    /// <summary>
    /// Same switch as ShowAppeal, but for the road-network overlay (mode 2), sharing appealTilemap
    /// with it.
    /// </summary>
    private void ShowRoadNetwork()
    {
        if (World.me.influenceMap != null)
        {
            if (highlightMode != 2)
            {
                highlightMode = 2;
                UpdateRoadNetwork();
            }
            else
            {
                highlightMode = 0;
                appealTilemap.ClearAllTiles();
            }
        }
    }

    /// <summary>
    /// Each owned tile in a road network is tinted with that network's colour, so separate networks
    /// show in different colours.
    /// </summary>
    private void UpdateRoadNetwork()
    {
        appealTilemap.ClearAllTiles();
        foreach (Tile t in Faction.LocalFaction.ownedTiles)
        {
            if (t.roadNetwork != null)
            {
                HighlightAppealMap(t, t.roadNetwork.colorId);
            }
        }
    }

    /// <summary>
    /// Paints a tinted selection tile on appealTilemap.
    /// </summary>
    private void HighlightAppealMap(Tile t, Color c)
    {
        if (t != null)
        {
            Vector3Int vec = new Vector3Int(t.X, t.Y, 0);
            appealTilemap.SetTile(vec, selectionTile);
            // The LockColor flag has to be cleared first, otherwise the tilemap ignores SetColor
            // and keeps the tile asset's own colour.
            appealTilemap.RemoveTileFlags(vec, TileFlags.LockColor);
            appealTilemap.SetColor(vec, c);
        }
    }

    /// <summary>
    /// Draws a tinted selection tile on uiTilemap; BuildingSelected uses it for shop and job radii.
    /// </summary>
    private void HighlightTile(Tile t, Color c)
    {
        if (t != null)
        {
            Vector3Int vec = new Vector3Int(t.X, t.Y, 0);
            uiTilemap.SetTile(vec, selectionTile);
            uiTilemap.RemoveTileFlags(vec, TileFlags.LockColor);
            uiTilemap.SetColor(vec, c);
        }
    }

    /// <summary>
    /// Public version that also rotates the marker through the cell's transform matrix.
    /// </summary>
    public void HighlightTile(Tile t, Color c, Quaternion quaternion)
    {
        if (t != null)
        {
            Vector3Int vec = new Vector3Int(t.X, t.Y, 0);
            uiTilemap.SetTile(vec, selectionTile);
            uiTilemap.RemoveTileFlags(vec, TileFlags.LockColor);
            uiTilemap.SetColor(vec, c);
            uiTilemap.SetTransformMatrix(vec, Matrix4x4.TRS(Vector3.zero, quaternion, Vector3.one));
        }
    }

    /// <summary>
    /// Draws one of the preview sprites unrotated by default, resetting the colour to white so an
    /// earlier highlight tint does not carry over.
    /// </summary>
    public void PreviewTile(Tile t, int index, Quaternion quaternion = default)
    {
        if (t != null && index >= 0 && index < previews.Length)
        {
            Vector3Int vec = new Vector3Int(t.X, t.Y, 0);
            uiTilemap.RemoveTileFlags(vec, TileFlags.LockColor);
            uiTilemap.SetColor(vec, Color.white);
            uiTilemap.SetTile(vec, previews[index]);
            uiTilemap.SetTransformMatrix(vec, Matrix4x4.TRS(Vector3.zero, quaternion, Vector3.one));
        }
    }

    /// <summary>
    /// Same as the indexed preview but with any tile asset.
    /// </summary>
    public void PreviewTile(Tile t, TileBase tb, Quaternion quaternion = default)
    {
        if (t != null)
        {
            Vector3Int vec = new Vector3Int(t.X, t.Y, 0);
            uiTilemap.RemoveTileFlags(vec, TileFlags.LockColor);
            uiTilemap.SetColor(vec, Color.white);
            uiTilemap.SetTile(vec, tb);
            uiTilemap.SetTransformMatrix(vec, Matrix4x4.TRS(Vector3.zero, quaternion, Vector3.one));
        }
    }

    /// <summary>
    /// Removes the marker from one cell of uiTilemap; a null tile is ignored.
    /// </summary>
    public void ClearTile(Tile t)
    {
        if (t != null)
        {
            // IsometricCoordinates is (X, Y), the position where the highlight and preview methods
            // place tiles.
            Vector3Int vec = t.IsometricCoordinates();
            uiTilemap.SetTile(vec, null);
        }
    }

    /// <summary>
    /// Wipes every highlight and preview; ShowView, RevertPlacementPreviewToDefault and
    /// BuildingUnselected call it.
    /// </summary>
    public void ClearTilemap()
    {
        uiTilemap.ClearAllTiles();
    }

    //---Statistics---
    private void InitStatistics()
    {
    }

    /// <summary>
    /// Recomputes the item and entertainment figures of the statistics view; Update calls it every
    /// 20 ticks while the view is visible.
    /// </summary>
    public void UpdateStatistics()
    {
        //Beds and satisfaction
        StatisticsRequest statistics = new StatisticsRequest(null);
        // The request's fields are read right after this call, so the messenger is expected to
        // fill them during it.
        Faction.LocalFaction.messenger.SendMessageOfType(statistics);
        // For entry i, civilians of tiers i+1 to 3 form the base. With 10, 5 and 5 civilians in
        // tiers 1 to 3, entry 0 uses 20 and entry 1 uses 10; with 5 owners, entry 0 shows 25%.
        for (int i = 0; i < luxuryPercentages.Length - 1; i++)
        {
            int totalCivilians = 0;
            for (int j = 1 + i; j < 4; j++)
            {
                totalCivilians += statistics.civiliansOfTier[j];
            }

            if (totalCivilians == 0)
            {
                luxuryPercentages[i].text = $"-";
            }
            else
            {
                // The division is done in float and then floored, so 1 of 3 shows 33%.
                luxuryPercentages[i].text = $"{Mathf.FloorToInt((float)statistics.civiliansWithItem[i] / totalCivilians * 100)}%";
            }
        }

        CulturalRequest culture = new CulturalRequest();
        Faction.LocalFaction.messenger.SendMessageOfType(culture);
        // With no required beds or no entertainment the bonus shows +0, which also keeps the
        // division below from dividing by zero.
        if (Faction.LocalFaction.bedsRq == 0 || culture.entertainment == 0)
        {
            luxuryPercentages[luxuryPercentages.Length - 1].text = $"+0 {TextTable.getValue("Satisfaction").ToLower()}";
        }
        else
        {
            // Entertainment per required bed, capped at 16: 40 entertainment and 8 required beds
            // show +5/16.
            luxuryPercentages[luxuryPercentages.Length - 1].text = $"+{Mathf.Min(culture.entertainment / Faction.LocalFaction.bedsRq, 16)}/{16} {TextTable.getValue("Satisfaction").ToLower()}";
        }
    }

    /// <summary>
    /// Counts the unit only if it has a Carrier component; RegisterUnit calls this only for
    /// civilians.
    /// </summary>
    void RegisterUnitInStatistics(Unit u)
    {
        if (u.HasComponent<Carrier>())
        {
            carrierCount++;
            carrierCountText.text = carrierCount.ToString();
        }
    }

    /// <summary>
    /// Mirror of RegisterUnitInStatistics, called on death and before a unit changes type.
    /// </summary>
    void UnregisterUnitFromStatistics(Unit u)
    {
        if (u.HasComponent<Carrier>())
        {
            carrierCount--;
            carrierCountText.text = carrierCount.ToString();
        }
    }

    //---Administration view---
    private void InitAdministrationView()
    {
        //Distribution categories
        foreach (Ware b in Faction.LocalFaction.wareDistribution.Keys)
        {
            // A ware gets a category button only when more than one building receives it; each
            // button switches the sliders to that ware.
            if (Faction.LocalFaction.wareDistribution[b].Count > 1)
            {
                Ware tmp = b;
                GameObject go = Instantiate(distributionCategoryBtnPrefab, distributionCategories.transform);
                go.GetComponentInChildren<Button>().onClick.AddListener(() => { SwitchDistribCategoryTo(tmp); });
                // The icon is looked up by the ware's enum name.
                go.GetComponentsInChildren<Image>()[1].sprite = SpriteStore.getIcon(b.ToString());
            }
        }

        //Tax and ration rates
        Slider taxSlider = taxSliderImg.transform.parent.parent.GetComponent<Slider>();
        // SetValueWithoutNotify places the slider without firing its listeners, so ChangeTaxes is
        // not raised during setup.
        taxSlider.SetValueWithoutNotify(Faction.LocalFaction.taxRate);

        // Character traits may narrow the tax range; a trait value of 0 leaves that end of the
        // slider as set in the scene.
        int maxTax = Faction.LocalFaction.character.GetTraitValue(Character.Trait.Function.Tax_maximum);
        int minTax = Faction.LocalFaction.character.GetTraitValue(Character.Trait.Function.Tax_minimum);

        if (maxTax != 0)
        {
            taxSlider.maxValue = maxTax;
        }

        if (minTax != 0)
        {
            taxSlider.minValue = minTax;
        }

        // Both policy labels are filled from the faction's current values.
        UpdateTaxDescription(Faction.LocalFaction.taxRate);
        UpdateRationsDescription(Faction.LocalFaction.rations);
    }

    /// <summary>
    /// Shows the distribution sliders for one ware: one slider per receiving building type, with
    /// its icon and stored share.
    /// </summary>
    private void SwitchDistribCategoryTo(Ware ware)
    {
        string spriteName = ware.ToString();

        // The current-ware frame is made visible and the chosen ware remembered for
        // OnDistribSliderValChanged.
        currentWare.transform.parent.gameObject.SetActive(true);
        currentWare.sprite = SpriteStore.getIcon(spriteName);
        currWare = ware;

        // The order of the keys fixes which slider stands for which building;
        // OnDistribSliderValChanged walks the same keys in the same order to map a slider id back
        // to its building.
        string[] types = Faction.LocalFaction.wareDistribution[ware].Keys.ToArray();
        for (int i = 0; i < distribSliders.Length; i++)
        {
            if (i >= types.Length)
            {
                distribSliders[i].gameObject.SetActive(false);
                continue;
            }
            distribSliders[i].gameObject.SetActive(true);
            if (Prototypes.buildingPrototypes.TryGetValue(types[i], out BuildingPrototype prot))
            {
                distribSliders[i].gameObject.GetComponentsInChildren<Image>()[1].sprite = SpriteStore.getIcon(prot.icon);
            }
            else
            {
                Debug.LogError(types[i]);
            }
            distribSliders[i].gameObject.GetComponentInChildren<Text>().text = distribSliders[i].value.ToString();
            // Assigning value, unlike the SetValueWithoutNotify used for taxes, goes through the
            // slider's notifying setter, so any listener wired to the slider also runs.
            distribSliders[i].value = Faction.LocalFaction.wareDistribution[ware][types[i]];
        }
    }

    /// <summary>
    /// Called by button attached to slider component
    /// </summary>
    /// <param name="id">Id of distribution entry</param>
    public void OnDistribSliderValChanged(int id)
    {
        // Relabels the slider and finds the building whose key sits at position id; if id is past
        // the last key, building stays null.
        if (Faction.LocalFaction.wareDistribution.TryGetValue(currWare, out Dictionary<string, byte> value))
        {
            distribSliders[id].gameObject.GetComponentInChildren<Text>().text = distribSliders[id].value.ToString();
            string building = null;
            int i = 0;
            // Position-based lookup matching the key order used by SwitchDistribCategoryTo.
            foreach (string str in value.Keys)
            {
                if (i == id)
                {
                    building = str;
                    break;
                }
                i++;
            }
            // The slider value is cast to byte, so fractions are cut off.
            cbDistributionChanged?.Invoke(building, currWare, (byte)distribSliders[id].value);
        }
    }

    //---Tax and Ration policy---
    private void UpdateTaxDescription(int newRate)
    {
        // Label uses the key taxLvl_<rate> and the satisfaction effect formatted with "+0;-#": 2
        // becomes "+2", -3 becomes "-3", 0 becomes "+0".
        taxText.text = $"{TextTable.getValue("TaxPolicy")}: {TextTable.getValue($"taxLvl_{newRate}")} ({Constants.SatisfactionFromTaxes(newRate).ToString("+0;-#")})";
        // Rates 0 and 1 show sprite 1, 2 and 3 sprite 0, and 4 or more sprite 2.
        taxSliderImg.sprite = newRate < 2 ? satisfactionSprites[1] : (newRate > 3 ? satisfactionSprites[2] : satisfactionSprites[0]);
    }

    /// <summary>
    /// Slider callback: updates the label, then raises cbTaxesChanged with the whole-number rate.
    /// </summary>
    public void ChangeTaxes(Slider slider)
    {
        int newRate = (int)slider.value;
        UpdateTaxDescription(newRate);
        cbTaxesChanged?.Invoke(newRate);
    }

    private void UpdateRationsDescription(int newRate)
    {
        // Text keys and sprites are offset by one from the slider value, so a value of 0 reads
        // rationLvl_1 and rationSprites[1].
        newRate++;
        rationText.text = $"{TextTable.getValue("RationPolicy")}: {TextTable.getValue($"rationLvl_{newRate}")}";
        rationSliderImg.sprite = rationSprites[newRate];
    }

    /// <summary>
    /// Slider callback for rations, with the same order as ChangeTaxes.
    /// </summary>
    public void ChangeRations(Slider slider)
    {
        int newRate = (int)slider.value;
        UpdateRationsDescription(newRate);
        cbRationsChanged?.Invoke(newRate);
    }

    //---Mission events---
    private void UpdateKnowledge(Faction faction, int amount)
    {
        // These three handlers are attached only to the local faction, so the faction argument is
        // not checked.
        knowledegeAmount.text = amount.ToString();
    }

    private void UpdateCoins(Faction faction, int amount)
    {
        coinAmount.text = amount.ToString();
    }

    private void UpdateMana(Faction faction, int amount)
    {
        manaAmount.text = amount.ToString();
    }

    private void ScrollThroughResearch(ScrollRect scrollRect)
    {
        // One wheel notch (delta 1) moves the list by a tenth of its normalized range.
        scrollRect.verticalNormalizedPosition += Input.mouseScrollDelta.y / 10;
    }

    //---Placement menu---
    private void InitPlacementMenu()
    {
        // The editor has one category list, so every category field is redirected to cat_buildings
        // before any button is created.
        if (World.isEditMode)
        {
            cat_infrastructure = cat_buildings;
            cat_decorations = cat_buildings;
            cat_needs = cat_buildings;
            cat_food = cat_buildings;
            cat_industry = cat_buildings;
            cat_military = cat_buildings;
            cat_defense = cat_buildings;
        }

        // Types are added in this order, and a type listed twice keeps its first button because
        // the Instantiate methods skip keys already present.
        placeableObjects = new Dictionary<string, Button>();
        //Buildings
        if (World.isEditMode)
        {
            //Set as starting buildings
            InstantiateBuildHouseButton("STARTING_LOCATION", cat_infrastructure);
            InstantiateBuildHouseButton("HUMAN_T1_Main", cat_infrastructure);
            InstantiateBuildHouseButton("HUMAN_T2_Main", cat_infrastructure);
            InstantiateBuildHouseButton("HUMAN_T3_Main", cat_infrastructure);
        }
        //Infrastructure
        InstantiateBuildTileworkButton("Trail", cat_infrastructure);
        // Trail and Road are tilework, not buildings, so they go through
        // InstantiateBuildTileworkButton and have no building prototype in EnableButtons and
        // DisableButtons.
        InstantiateBuildTileworkButton("Road", cat_infrastructure);
        InstantiateBuildHouseButton("HUMAN_Timber_Creator", cat_infrastructure);
        InstantiateBuildHouseButton("HUMAN_Stone_Creator", cat_infrastructure);
        InstantiateBuildHouseButton("HUMAN_T1_House", cat_infrastructure);
        // Higher house tiers and the main buildings above can be placed directly only in the
        // editor.
        if (World.isEditMode)
        {
            InstantiateBuildHouseButton("HUMAN_T2_House", cat_infrastructure);
            InstantiateBuildHouseButton("HUMAN_T3_House", cat_infrastructure);
            InstantiateBuildHouseButton("HUMAN_T4_House", cat_infrastructure);
        }
        InstantiateBuildHouseButton("HUMAN_Well", cat_infrastructure);
        //Civilian buildings
        InstantiateBuildHouseButton("HUMAN_Food_Shop", cat_needs);
        InstantiateBuildHouseButton("HUMAN_Clothing_Shop", cat_needs);
        InstantiateBuildHouseButton("HUMAN_Furniture_Shop", cat_needs);
        InstantiateBuildHouseButton("HUMAN_Jewelry_Shop", cat_needs);
        InstantiateBuildHouseButton("HUMAN_Healer", cat_needs);
        InstantiateBuildHouseButton("HUMAN_Clothing_Creator", cat_needs);
        InstantiateBuildHouseButton("HUMAN_Furniture_Creator", cat_needs);
        InstantiateBuildHouseButton("HUMAN_Jewelry_Creator", cat_needs);
        // Culture buildings are placed in the cat_defense list.
        InstantiateBuildHouseButton("HUMAN_Culture_Inn", cat_defense);
        InstantiateBuildHouseButton("HUMAN_Culture_Good1", cat_defense);
        InstantiateBuildHouseButton("HUMAN_Culture_Evil1", cat_defense);
        InstantiateBuildHouseButton("HUMAN_Culture_Evil2", cat_defense);
        InstantiateBuildHouseButton("HUMAN_Culture_Evil3", cat_defense);
        InstantiateBuildHouseButton("HUMAN_Culture_Evil4", cat_defense);
        //Food
        InstantiateBuildHouseButton("HUMAN_Crop_Farm", cat_food);
        InstantiateBuildTileworkButton("Grain_Field", cat_food);
        // Food production chains appear only when the faction's character allows that food; the
        // editor shows them all.
        if (World.isEditMode || Faction.LocalFaction.character.HasFoodType(Ware.Loaves))
        {
            InstantiateBuildHouseButton("HUMAN_Flour_Creator", cat_food);
            InstantiateBuildHouseButton("HUMAN_Bread_Creator", cat_food);
        }
        // Only the farm for the character's barn animal is offered, since barnAnimal holds a
        // single ware.
        if (World.isEditMode || Faction.LocalFaction.character.barnAnimal == Ware.Sheep)
        {
            InstantiateBuildHouseButton("HUMAN_Sheep_Farm", cat_food);
        }
        if (World.isEditMode || Faction.LocalFaction.character.barnAnimal == Ware.Pigs)
        {
            InstantiateBuildHouseButton("HUMAN_Pig_Farm", cat_food);
        }
        if (World.isEditMode || Faction.LocalFaction.character.barnAnimal == Ware.Cows)
        {
            InstantiateBuildHouseButton("HUMAN_Cow_Farm", cat_food);
        }
        if (World.isEditMode || Faction.LocalFaction.character.barnAnimal == Ware.Chickens)
        {
            InstantiateBuildHouseButton("HUMAN_Chicken_Farm", cat_food);
        }
        if (World.isEditMode || Faction.LocalFaction.character.HasFoodType(Ware.Sausages))
        {
            InstantiateBuildHouseButton("HUMAN_Sausage_Creator", cat_food);
        }
        if (World.isEditMode || Faction.LocalFaction.character.HasFoodType(Ware.Cheese))
        {
            InstantiateBuildHouseButton("HUMAN_Cheese_Creator", cat_food);
        }
        if (World.isEditMode || Faction.LocalFaction.character.HasFoodType(Ware.Omelettes))
        {
            InstantiateBuildHouseButton("HUMAN_Omelette_Creator", cat_food);
        }
        if (World.isEditMode || Faction.LocalFaction.character.HasFoodType(Ware.Fish))
        {
            InstantiateBuildHouseButton("HUMAN_Fishery", cat_food);
        }
        
        if (World.isEditMode || Faction.LocalFaction.character.HasFoodType(Ware.Cabbages))
        {
            InstantiateBuildHouseButton("HUMAN_Vegetable_Farm", cat_food);
            InstantiateBuildTileworkButton("Cabbage_Field", cat_food);
        }
        if (World.isEditMode || Faction.LocalFaction.character.HasFoodType(Ware.Chestnuts))
        {
            InstantiateBuildHouseButton("HUMAN_Chestnut_Farm", cat_food);
            InstantiateBuildTileworkButton("Chestnut_Orchard", cat_food);
        }
        if (World.isEditMode || Faction.LocalFaction.character.HasFoodType(Ware.Ale))
        {
            InstantiateBuildHouseButton("HUMAN_Ale_Creator", cat_food);
            InstantiateBuildTileworkButton("Hop_Field", cat_food);
        }
        if (World.isEditMode || Faction.LocalFaction.character.HasFoodType(Ware.Wine))
        {
            InstantiateBuildHouseButton("HUMAN_Wine_Creator", cat_food);
            InstantiateBuildTileworkButton("Vineyard", cat_food);
        }
        if (World.isEditMode || Faction.LocalFaction.character.HasFoodType(Ware.Cider))
        {
            InstantiateBuildHouseButton("HUMAN_Cider_Creator", cat_food);
            InstantiateBuildTileworkButton("Apple_Orchard", cat_food);
        }
        //Industry
        InstantiateBuildHouseButton("HUMAN_Storehouse", cat_industry);
        InstantiateBuildHouseButton("HUMAN_Flax_Farm", cat_industry);
        InstantiateBuildTileworkButton("Flax_Field", cat_industry);
        InstantiateBuildHouseButton("HUMAN_Fabric_Creator", cat_industry);
        InstantiateBuildHouseButton("HUMAN_Paper_Creator", cat_industry);
        InstantiateBuildHouseButton("HUMAN_Knowledge_Creator", cat_industry);
        InstantiateBuildHouseButton("HUMAN_Mine", cat_industry);
        InstantiateBuildHouseButton("HUMAN_Charcoal_Creator", cat_industry);
        InstantiateBuildHouseButton("HUMAN_Iron_Creator", cat_industry);
        //Decorations
        InstantiateBuildTileworkButton("Yellow_Flower_Bed", cat_decorations);
        InstantiateBuildTileworkButton("Blue_Flower_Bed", cat_decorations);
        InstantiateBuildTileworkButton("Purple_Flower_Bed", cat_decorations);
        InstantiateBuildTileworkButton("Red_Flower_Bed", cat_decorations);
        InstantiateBuildTileworkButton("Plain_Bush", cat_decorations);
        InstantiateBuildTileworkButton("Blueberry_Bush", cat_decorations);
        InstantiateBuildTileworkButton("Raspberry_Bush", cat_decorations);
        InstantiateBuildTileworkButton("Torch", cat_decorations);
        InstantiateBuildTileworkButton("Decorative_Tree", cat_decorations);
        InstantiateBuildTileworkButton("Decorated_Tile", cat_decorations);
        InstantiateBuildHouseButton("Lady_Statue", cat_decorations);
        InstantiateBuildHouseButton("Knight_Statue", cat_decorations);
        InstantiateBuildHouseButton("HUMAN_Fountain", cat_decorations);
        InstantiateBuildTileworkButton("Scarecrow", cat_decorations);
        InstantiateBuildTileworkButton("Grave_1", cat_decorations);
        InstantiateBuildTileworkButton("Grave_2", cat_decorations);
        InstantiateBuildTileworkButton("Grave_3", cat_decorations);
        //Military
        InstantiateBuildHouseButton("HUMAN_T1_Tower", cat_military);
        InstantiateBuildHouseButton("HUMAN_T2_Tower", cat_military);
        InstantiateBuildHouseButton("HUMAN_T1_Gear_Creator", cat_military);
        InstantiateBuildHouseButton("HUMAN_T2_Gear_Creator", cat_military);
        InstantiateBuildHouseButton("HUMAN_Stables", cat_military);
        InstantiateBuildHouseButton("HUMAN_Soldier_Unit_Trainer", cat_military);
        InstantiateBuildHouseButton("HUMAN_Mana_Creator", cat_military);
        InstantiateBuildHouseButton("HUMAN_Magic_Unit_Trainer", cat_military);
        InstantiateBuildTileworkButton("Spike_Pit", cat_military);
        // Fleshworks is offered to factions using Death magic and in the editor.
        if (World.isEditMode || Faction.LocalFaction.magic == MagicSchool.Death)
        {
            InstantiateBuildHouseButton("HUMAN_Fleshworks", cat_military);
        }
        // Aviary and Guardhouse can only be placed from the editor.
        if (World.isEditMode)
        {
            InstantiateBuildHouseButton("HUMAN_Aviary", cat_military);
            InstantiateBuildHouseButton("HUMAN_Guardhouse", cat_military);
        }
    }

    /// <summary>
    /// Clears tile previews and empties the placement preview panel.
    /// </summary>
    public void RevertPlacementPreviewToDefault()
    {

        ClearTilemap();

        // Scenes without the preview text get only the tilemap cleared.
        if (placementPreviewType)
        {
            placementPreviewType.text = "";
            placementPreviewBuildingTypeIcon.enabled = false;
            placementPreviewDesc.text = "";
            for (int i = 0; i < placementCostPreviews.Length; i++)
            {
                placementCostPreviews[i].SetActive(false);
            }
        }
    }

    /// <summary>
    /// Selects a building for placement and fills the preview panel with its name, icon,
    /// description, appeal effect and cost.
    /// </summary>
    private void PlaceBuilding(string type)
    {
        placingBuilding = type;
        // placingBuilding is set before the event so listeners already see the new type.
        cbOnHandModeChanged?.Invoke(HandMode.BUILDING);

        // Without a preview panel only the hand mode changes.
        if (placementPreviewType == null)
        {
            return;
        }

        //Details
        placementPreviewType.text = TextTable.getValue(type);
        // The type must have a building prototype, otherwise this lookup throws.
        BuildingPrototype prot = Prototypes.buildingPrototypes[type];
        placementPreviewBuildingTypeIcon.enabled = true;
        placementPreviewBuildingTypeIcon.sprite = SpriteStore.getIcon(prot.icon);
        placementPreviewDesc.text = TextTable.getValue("desc_" + type);

        //Housing
        if (prot.IsHousing())
        {
            // For housing, <X> in the description becomes the tax amount for the prototype's
            // classification.
            placementPreviewDesc.text = placementPreviewDesc.text.Replace("<X>", Constants.TaxAmount(prot.classification).ToString());
        }

        //Appeal
        if (prot.appealRadius > 0)
        {
            // A separator line goes between the description and the appeal note, and only when a
            // description exists.
            if (!string.IsNullOrEmpty(placementPreviewDesc.text))
            {
                placementPreviewDesc.text += "\n---------------------------\n";
            }
            placementPreviewDesc.text += TextTable.getValue(prot.positiveAppeal ? "IncAppeal" : "DecAppeal").Replace("<X>", prot.appealRadius.ToString());
        }

        //Cost
        for (int i = 0; i < placementCostPreviews.Length; i++)
        {
            placementCostPreviews[i].SetActive(false);
        }
        // Fills one cost slot per cost ware, in dictionary order, until the slots run out; further
        // wares are not shown.
        int j = 0;
        foreach (Ware ware in prot.cost.Keys)
        {
            placementCostPreviews[j].SetActive(true);
            placementCostPreviews[j].GetComponentInChildren<Image>().sprite = SpriteStore.getIcon(ware.ToString());
            placementCostPreviews[j].GetComponentInChildren<Text>().text = prot.cost[ware].ToString();
            j++;
            if (j >= placementCostPreviews.Length)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Tilework version of PlaceBuilding with the same preview steps; the cost part differs.
    /// </summary>
    public void PlaceTilework(string type)
    {
        placingTilework = type;
        cbOnHandModeChanged?.Invoke(HandMode.TILEWORK);

        if (placementPreviewType == null)
        {
            return;
        }
        // Signpost changes the hand mode but leaves the preview panel as it was.
        if (type == "Signpost")
        {
            return;
        }

        //Details
        TileworkPrototype prot = Prototypes.tileworkPrototypes[type];
        // The type must exist in tileworkPrototypes, otherwise the lookup above throws.
        placementPreviewType.text = TextTable.getValue(type);
        placementPreviewBuildingTypeIcon.enabled = true;
        placementPreviewBuildingTypeIcon.sprite = SpriteStore.getIcon(prot.sprite);
        placementPreviewDesc.text = TextTable.getValue("desc_" + type);
        if (prot.appealRadius > 0)
        {
            if (!string.IsNullOrEmpty(placementPreviewDesc.text))
            {
                placementPreviewDesc.text += "\n---------------------------\n";
            }
            placementPreviewDesc.text += TextTable.getValue(prot.positiveAppeal ? "IncAppeal" : "DecAppeal").Replace("<X>", prot.appealRadius.ToString());
        }

        //Cost
        for (int i = 0; i < placementCostPreviews.Length; i++)
        {
            placementCostPreviews[i].SetActive(false);
        }
        // Tilework has at most one cost ware, and Ware.NONE means it costs nothing.
        if (prot.costWare != Ware.NONE)
        {
            placementCostPreviews[0].SetActive(true);
            placementCostPreviews[0].GetComponentInChildren<Text>().text = prot.costAmount.ToString();
            placementCostPreviews[0].GetComponentInChildren<Image>().sprite = SpriteStore.getIcon(prot.costWare.ToString());
        }
    }

    /// <summary>
    /// Called from UI buttons with an int, cast straight to TileType.
    /// </summary>
    public void PlaceTile(int type)
    {
        placingTile = (TileType)type;
        cbOnHandModeChanged?.Invoke(HandMode.TERRAIN);
    }

    /// <summary>
    /// Flips the flood-fill flag used by terrain painting.
    /// </summary>
    public void TogglePaintBucket()
    {
        paintBucket = !paintBucket;
    }

    /// <summary>
    /// Stores the unit type and switches the hand to unit placement.
    /// </summary>
    public void PlaceUnit(string type)
    {
        placingUnit = type;
        cbOnHandModeChanged?.Invoke(HandMode.UNIT);
    }

    /// <summary>
    /// Stores the doodad type and switches the hand to doodad placement.
    /// </summary>
    public void PlaceDoodad(string type)
    {
        placingDoodad = type;
        cbOnHandModeChanged?.Invoke(HandMode.DOODAD);
    }

    public void SetNumberOfVariations(int num)
    {
        numOfVariations = num;
    }

    /// <summary>
    /// Stores one less than the given stage, but never below 1.
    /// </summary>
    public void SetCurrentStage(int stage)
    {
        // Stage 3 gives 2, while stages 2, 1 and 0 all give 1.
        currentStage = (byte)Mathf.Max(1, (stage - 1));
    }

    /// <summary>
    /// Switches the hand to demolish mode.
    /// </summary>
    public void Demolish()
    {
        cbOnHandModeChanged?.Invoke(HandMode.DEMOLISH);
    }

    /// <summary>
    /// Raised by ConfirmDemolish when the player confirms a demolition.
    /// </summary>
    public event System.Action cbConfirmDemolish = null;
    public void ConfirmDemolish()
    {
        cbConfirmDemolish?.Invoke();
    }

    //---Description box---
    private void ShowCoordinatesDescription()
    {
        // Converts the mouse position to a world point and then to a tile.
        Vector2 v = Camera.main.ScreenToWorldPoint(Input.mousePosition);
        Tile t = World.me.VectorToTile(v);
        // The box shows only over map tiles, not over UI and not on fogged tiles.
        if (!EventSystem.current.IsPointerOverGameObject() && t != null && !World.me.fogManager.IsMasked(t.X, t.Y))
        {
            if (!debugDescContainer.activeSelf)
            {
                debugDescContainer.SetActive(true);
            }
            // Shows tile coordinates and appeal, e.g. "Tile [12, 7]" followed by the appeal value.
            debugDescText.text = $"{TextTable.getValue("Tile")} [{t.X}, {t.Y}]\n{TextTable.getValue("Appeal")}:{t.appeal}";
        }
        else
        {
            if (debugDescContainer.activeSelf)
            {
                debugDescContainer.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Shows the translated text for a key in the hover box.
    /// </summary>
    public void ShowDescription(string s)
    {
        string description = TextTable.getValue(s);
        // A missing key shows <MISSING DESCRIPTION> and logs a warning naming the key.
        if (string.IsNullOrEmpty(description))
        {
            description = "<MISSING DESCRIPTION>";
            Debug.LogWarning($"({s}) could not be found in text table");
        }
        descText.text = description;
        descContainer.SetActive(true);
    }

    /// <summary>
    /// Shows text that was already built, such as research descriptions with their values filled
    /// in.
    /// </summary>
    private void ShowFixedDescription(string s)
    {
        descText.text = s;
        descContainer.SetActive(true);
    }

    /// <summary>
    /// Ability hover text, taken from the descriptions stored when the unit was selected.
    /// </summary>
    public void ShowAbilityDescription(int i)
    {
        // Does nothing when no spellcaster is selected or the index is past the stored
        // descriptions.
        if (spellDescriptions == null || i >= spellDescriptions.Length)
        {
            return;
        }

        descText.text = spellDescriptions[i];
        descContainer.SetActive(true);
    }

    /// <summary>
    /// Filled by UpdateBuffs in the same order as the visible buff icons, so icon i shows
    /// description i.
    /// </summary>
    private List<string> buffDescriptions = new List<string>();
    public void ShowBuffDescription(int i)
    {
        // Hovering an icon with no description does nothing.
        if (i >= buffDescriptions.Count)
        {
            return;
        }

        descText.text = buffDescriptions[i];
        descContainer.SetActive(true);
    }

    /// <summary>
    /// i is the Ware enum value; InitWares passes 1 to 47.
    /// </summary>
    public void ShowWareDescription(int i)
    {
        descText.text = TextTable.getValue(((Ware)i).ToString());
        descContainer.SetActive(true);
    }

    /// <summary>
    /// Hides the hover box opened by any Show*Description method.
    /// </summary>
    public void HideDescription()
    {
        descContainer.SetActive(false);
    }

    /// <summary>
    /// Fills the unit tooltip with portrait, coloured name, description and up to
    /// unitDesc_Req.Length cost entries.
    /// </summary>
    void ShowUnitDescription(string type)
    {
        unitDesc_Container.SetActive(true);
        UnitPrototype prot = Prototypes.unitPrototypes[type];
        unitDesc_Portrait.sprite = SpriteStore.getPortrait(prot.sprite + "-Portrait");
        // Units without a portrait hide the image instead of showing an empty frame.
        unitDesc_Portrait.enabled = (unitDesc_Portrait.sprite != null);
        unitDesc_Stats.text = $"<color=#{prettyHexCode}>{TextTable.getValue(type)}</color>\n{TextTable.getValue("desc_" + type)}";
        int i = 0;
        // Each cost ware fills the next slot; a cost list longer than the slots would run past the
        // arrays.
        foreach (Ware ware in prot.cost.Keys)
        {
            unitDesc_Req[i].sprite = SpriteStore.getIcon(ware.ToString());
            unitDesc_Req[i].gameObject.SetActive(true);
            unitDesc_Nums[i].text = string.Format("{0}x", prot.cost[ware]);
            unitDesc_Nums[i].gameObject.SetActive(true);
            i++;
        }
        // Slots after the last cost ware are hidden.
        for (; i < unitDesc_Req.Length; i++)
        {
            unitDesc_Req[i].gameObject.SetActive(false);
            unitDesc_Nums[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Closes the tooltip opened by ShowUnitDescription.
    /// </summary>
    private void HideUnitDescription()
    {
        unitDesc_Container.SetActive(false);
    }

    //---Building view---
    private void InitBuildingView()
    {
        // The train-button container's label uses the TrainUnit text with <X> replaced by 5.
        schoolTrainButtonContainer.GetComponent<Text>().text = TextTable.getValue("TrainUnit").Replace("<X>", 5.ToString());
        // Collects every unit type trainable by any trainer building of the local civilization
        // into one button set shared by all trainers.
        trainUnitBtns = new Dictionary<string, GameObject>();
        foreach (BuildingPrototype prot in Prototypes.buildingPrototypes.Values)
        {
            // Buildings of other civilizations and buildings without a UnitTrainer are skipped.
            if (prot.civilization == Faction.LocalFaction.civilization && prot.TryGetComponent<UnitTrainer>(out UnitTrainer school))
            {
                // A trainer without a trains list adds nothing.
                if (school.trains == null)
                {
                    continue;
                }

                for (int j = 0; j < school.trains.Length; j++)
                {
                    // A unit type trained in several buildings still gets one button.
                    if (trainUnitBtns.ContainsKey(school.trains[j])) continue;

                    if (Prototypes.unitPrototypes.TryGetValue(school.trains[j], out UnitPrototype prototype))
                    {
                        MagicSchool uTier = prototype.magicSchool;
                        // Units of the Random school, or of the faction's own magic school, get
                        // buttons; units of other schools are left out.
                        if (uTier == MagicSchool.Random || uTier == Faction.LocalFaction.magic)
                        {
                            trainUnitBtns.Add(school.trains[j], InstantiateTrainUnitButton(school.trains[j], schoolTrainButtonContainer.transform));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Creates the shared ware button pool and the marketplace items.
    /// </summary>
    private void InitWares()
    {
        Ware[] wares = (Ware[])Enum.GetValues(typeof(Ware));
        // 47 buttons for enum positions 1 to 47, so the Ware enum must have at least 48 values.
        wareButtons = new WareButtonHandler[47];
        for (int i = 1; i < wareButtons.Length + 1; i++) //1: To ignore Void::0
        {
            // All buttons start in needsContainer; the selection views reparent them later.
            GameObject btnObject = Instantiate(wareBtnPrefab, needsContainer);
            btnObject.GetComponentsInChildren<Image>()[1].sprite = SpriteStore.getIcon(wares[i].ToString());
            int id = i;

            EventTrigger event_trigger = btnObject.GetComponent<EventTrigger>();
            EventTrigger.Entry entry = new EventTrigger.Entry() { eventID = EventTriggerType.PointerEnter };
            entry.callback.AddListener((BaseEventData a) => { ShowWareDescription(id); });
            event_trigger.triggers.Add(entry);
            entry = new EventTrigger.Entry() { eventID = EventTriggerType.PointerExit };
            entry.callback.AddListener((BaseEventData a) => { HideDescription(); });
            event_trigger.triggers.Add(entry);

            // Each handler keeps its ware and a link back to this controller.
            WareButtonHandler hndlr = btnObject.AddComponent<WareButtonHandler>();
            hndlr.ware = wares[i];
            hndlr.AddController(this);
            // Button index is the enum position minus one.
            wareButtons[i - 1] = hndlr;
        }

        //Marketplace
        marketplaceBtns = new List<MarketplaceBtnHandler>();
        // Only wares a storehouse can hold become marketplace items.
        for (int i = 0; i < wareButtons.Length; i++)
        {
            Ware w = wareButtons[i].ware;
            // Uses the same filter as the treasure view in DoodadSelected.
            if (Constants.IsWareContainedInStorehouse(w))
            {
                GameObject go = Instantiate(marketplaceItemPrefab, marketplaceItemContainer);
                MarketplaceBtnHandler hndlr = go.GetComponent<MarketplaceBtnHandler>();
                hndlr.ware = w;
                marketplaceBtns.Add(hndlr);
                hndlr.uiCtrl = this;
                go.transform.GetChild(0).GetComponent<Image>().sprite = SpriteStore.getIcon(w.ToString());
            }
        }
    }

    /// <summary>
    /// Hides the trainer, tower, construction and jobs subviews, then shows the given one; null
    /// leaves all hidden.
    /// </summary>
    void ShowBuildingSubview(GameObject subview)
    {
        schoolSubview.SetActive(false);
        towerSubview.SetActive(false);
        constructionSubview.SetActive(false);
        otherJobsSubview.SetActive(false);
        if (subview != null)
        {
            subview.SetActive(true);
        }
    }

    /// <summary>
    /// Fills the widget view for a selected building: it resets the shared widgets, shows the parts
    /// that apply to this building and subscribes to its events. Finished buildings show wares,
    /// inhabitants and trainer, tower or job details; unfinished ones show construction progress.
    /// </summary>
    void BuildingSelected(Building b)
    {
        // Unit-only parts such as abilities, satisfaction, state, hunger, orders, home button and
        // buffs are hidden first, since the same view serves units.
        unitAbilityIcons[0].transform.parent.parent.gameObject.SetActive(false);
        unitSatisfaction.gameObject.SetActive(false);
        unitState.gameObject.SetActive(false);
        // Hit points are shown only for finished buildings.
        unitHitPointsText.gameObject.SetActive(b.complete);
        unitHunger.gameObject.SetActive(false);
        orderButtons[0].transform.parent.gameObject.SetActive(false);
        // Ware subview needs a finished building that shows wares.
        wareSubview.SetActive(b.complete && b.ShowsWares());
        goToHouseBtn.SetActive(false);
        buffIcons[0].transform.parent.gameObject.SetActive(false);
        // BuildingClass values up to Storehouse are treated as storage-like buildings. The class
        // enum's order is relied on here and in several other places.
        storageSpace.transform.parent.parent.gameObject.SetActive(b.complete && b.classification <= BuildingClass.Storehouse);
        GameObject selection = inhabitants[0].transform.parent.gameObject;
        // The inhabitant area appears for finished housing or for buildings with an inhabitant
        // type, and not in the editor.
        selection.SetActive(b.complete && !World.isEditMode && (b.IsHousing() || b.inhabitantType != null));
        inhSlots[0].transform.parent.gameObject.SetActive(false);
        // The disable/evolve button appears for construction sites, housing and buildings showing
        // wares.
        disableButton.gameObject.SetActive(!b.complete || b.IsHousing() || b.ShowsWares());
        // Priority can only be set while the building is under construction.
        priorityButton.gameObject.SetActive(!b.complete);
        decorationScore.gameObject.SetActive(b.IsHousing());
        caravanDispatch.SetActive(false);
        // Toggle-all appears for finished storage-class buildings and for shops with more than one
        // ware type.
        toggleAllWaresButton.SetActive(b.complete && (b.classification <= BuildingClass.Storehouse || (b.classification == BuildingClass.Shop && b.GetWareTypesCount() > 1)));
        // Housing uses the evolve texts and other buildings the disable texts; sprite 1 marks the
        // disabled state.
        if (disableButton.gameObject.activeSelf)
        {
            if (b.IsHousing())
            {
                disableButtonText.text = TextTable.getValue(b.disabled ? "desc_EvolveNo" : "desc_EvolveYes");
            }
            else
            {
                disableButtonText.text = TextTable.getValue(b.disabled ? "desc_DisableHouse2" : "desc_DisableHouse1");
            }
            disableButton.sprite = b.disabled ? disableButtonSprites[1] : disableButtonSprites[0];
        }
        if (priorityButton.gameObject.activeSelf)
        {
            priorityButtonText.text = TextTable.getValue(b.priority ? "desc_Priority2" : "desc_Priority1");
            priorityButton.sprite = b.priority ? priorityButtonSprites[1] : priorityButtonSprites[0];
        }

        //Bubbles
        if (selection.activeSelf)
        {
            // The heading says Inhabitants for housing and Workers otherwise.
            selection.GetComponent<Text>().text = b.IsHousing() ? TextTable.getValue("Inhabitants") : TextTable.getValue("Workers");
        }

        // Worker slot toggles are shown only for worker buildings with more than one slot, one
        // toggle per possible worker.
        inhSlots[0].transform.parent.gameObject.SetActive(selection.activeSelf && b.inhabitantType != null && b.MaxInhabitants() > 1);
        if (inhSlots[0].transform.parent.gameObject.activeSelf)
        {
            for (int i = 0; i < inhSlots.Length; i++)
            {
                // Slots beyond the building's maximum are hidden.
                inhSlots[i].SetActive(i < b.MaxInhabitants());
            }
        }

        // Wares and state subscriptions are removed in BuildingUnselected, which checks ShowsWares
        // again, so that result must not change while the building is selected.
        if (b.ShowsWares())
        {
            b.cbOnWaresChange += OnBuildingWaresChange;
        }
        // State changes refresh inhabitants and the rally point through OnBuildingStateChange.
        b.cbOnStateChange += OnBuildingStateChange;
        widgetPortrait.sprite = SpriteStore.getIcon(Prototypes.buildingPrototypes[b.Type].icon);
        widgetPortrait.enabled = true;
        widgetType.text = TextTable.getValue(b.Type);
        // Everything below the name and portrait depends on whether the building is finished.
        if (b.complete)
        {
            //Apply the number of inhabitants needed to the selection UI
            //but not for spots reserved for workers
            if (b.MaxInhabitants() > 0 && b.MaxInhabitants() < inhabitants.Length)
            {
                // Portraits are shown up to the building's maximum. With 3 allowed and 5
                // portraits, 0 to 2 are shown and 3 and 4 hidden; a maximum of 5 or more skips
                // this whole block.
                for (int i = 0; i < inhabitants.Length; i++)
                {
                    if (i < b.MaxInhabitants())
                    {
                        inhabitants[i].SetActive(true);
                        // Buildings without an inhabitant type show the Serf icon in every slot.
                        if (b.inhabitantType == null)
                        {
                            if (inhabitants[i].TryGetComponent<Image>(out Image inhImg))
                            {
                                inhImg.sprite = SpriteStore.getIcon("Serf");
                            }
                        }
                        else
                        {
                            // Otherwise the inhabitant prototype's sprite is used, or Default when
                            // it has none.
                            if (Prototypes.unitPrototypes.TryGetValue(b.inhabitantType, out UnitPrototype prot) && inhabitants[i].TryGetComponent<Image>(out Image inhImg))
                            {
                                inhImg.sprite = SpriteStore.getIcon(prot.sprite);
                                if (inhImg.sprite == null)
                                {
                                    inhImg.sprite = SpriteStore.getIcon("Default");
                                }
                            }
                        }
                    }
                    else
                    {
                        inhabitants[i].SetActive(false);
                    }
                }

                //Add interactivity
                OnBuildingStateChange(b);
            }

            // Hit points are drawn once now and again after every hit through cbDamageTaken.
            OnBuildingDamageTaken(b, null);
            b.cbDamageTaken += OnBuildingDamageTaken;

            // All ware containers start hidden; the ware routing below opens the ones it fills.
            wareContainer.parent.gameObject.SetActive(false);
            needsContainer.parent.gameObject.SetActive(false);
            productsContainer.parent.gameObject.SetActive(false);
            caravanContainer.parent.gameObject.SetActive(false);

            // Subviews start hidden; the trainer, tower or job branch below picks one.
            ShowBuildingSubview(null);

            // The ware pool is first gathered under wareSubview and hidden, so nothing shown for
            // the previous selection remains.
            if (b.ShowsWares())
            {
                for (int i = 0; i < wareButtons.Length; i++)
                {
                    wareButtons[i].transform.SetParent(wareSubview.transform);
                    wareButtons[i].gameObject.SetActive(false);
                }

                // Storage-class buildings show stored amount against capacity (customValue), e.g.
                // 40/120.
                if (b.classification <= BuildingClass.Storehouse)
                {
                    storageSpace.text = $"{b.TotalAmountOfWares(true)}/{b.customValue}";
                    wareContainer.parent.gameObject.SetActive(true);
                }

                // Each ware the building holds is shown in the container that fits it: storage
                // buildings use wareContainer, outputs go to products and inputs to needs.
                for (int i = 0; i < wareButtons.Length; i++)
                {
                    WareButtonHandler ware = wareButtons[i];
                    // Wares the building cannot hold stay hidden and are parked in wareContainer.
                    if (!b.ContainsWare(ware.ware))
                    {
                        ware.gameObject.SetActive(false);
                        ware.gameObject.transform.SetParent(wareContainer);
                    }
                    else
                    {
                        // Per-ware toggles appear only when the building holds more than two ware
                        // types.
                        ware.toggle.enabled = b.GetWareTypesCount() > 2;
                        // The handler component stays active in the editor even without a toggle.
                        ware.enabled = ware.toggle.enabled || World.isEditMode;
                        if (ware.toggle.enabled)
                        {
                            // The toggle's marker graphic is shown with the toggle, and isOn
                            // mirrors whether the ware is disabled.
                            ware.toggle.transform.GetChild(1).transform.GetChild(0).gameObject.SetActive(true);
                            ware.toggle.isOn = b.IsWareDisabled(ware.ware);
                        }
                        else
                        {
                            ware.toggle.transform.GetChild(1).transform.GetChild(0).gameObject.SetActive(false);
                        }
                        ware.gameObject.SetActive(true);

                        // In storage-class buildings every ware goes to the storage list, whether
                        // input or output.
                        if (b.classification <= BuildingClass.Storehouse)
                        {
                            ware.gameObject.transform.SetParent(wareContainer);
                        }
                        else if (!b.IsWareAnInput(ware.ware))
                        {
                            // The products list is opened when its first ware arrives.
                            if (!productsContainer.parent.gameObject.activeSelf)
                            {
                                productsContainer.parent.gameObject.SetActive(true);
                            }
                            ware.gameObject.transform.SetParent(productsContainer);
                        }
                        else
                        {
                            if (!needsContainer.parent.gameObject.activeSelf)
                            {
                                needsContainer.parent.gameObject.SetActive(true);
                            }
                            ware.gameObject.transform.SetParent(needsContainer);
                        }

                        // If the storage building's first inhabitant is a Transporter carrying the
                        // ware, the count shows both building and carrier amounts, e.g. "12|3";
                        // otherwise only the building amount.
                        if (b.classification <= BuildingClass.Storehouse && b.Inhabitant(0) != null && b.Inhabitant(0).TryGetComponent<Transporter>(out Transporter tr) && tr.GetWareCount(ware.ware) > 0)
                        {
                            //Special display for inn
                            ware.number.text = $"{b.GetWareCount(ware.ware) + b.GetReservedCount(ware.ware)}|{tr.GetWareCount(ware.ware)}";
                        }
                        else
                        {
                            ware.number.text = (b.GetWareCount(ware.ware) + b.GetReservedCount(ware.ware)).ToString();
                        }
                    }
                }
            }
            // Trainer, tower and job details are game-only.
            if (!World.isEditMode) //Ignore all this
            {
                // Trainer: shows progress and queue, the repeat toggle and the buttons for its
                // unit types, and subscribes to training events.
                if (b.TryGetComponent<UnitTrainer>(out UnitTrainer school))
                {
                    // An empty queue shows an empty progress bar.
                    if (school.GetQueueCount() == 0)
                    {
                        trainProgress.localScale = new Vector3(0, 1, 1);
                    }
                    else
                    {
                        OnSchoolTick(school);
                    }
                    if (school.repeat)
                    {
                        repeatTrainQueue.isOn = true;
                    }
                    else
                    {
                        repeatTrainQueue.isOn = false;
                    }
                    OnSchoolTick(school);
                    UpdateSchoolTrainQueue(school);
                    ShowBuildingSubview(schoolSubview);
                    // The shared train buttons are hidden, then this trainer's types are shown and
                    // moved into the container.
                    foreach (GameObject go in trainUnitBtns.Values)
                    {
                        go.SetActive(false);
                    }
                    for (int i = 0; i < school.trains.Length; i++)
                    {
                        if (trainUnitBtns.TryGetValue(school.trains[i], out GameObject value))
                        {
                            // A type the faction has disabled keeps its button hidden.
                            value.SetActive(Faction.LocalFaction.IsObjectEnabled(school.trains[i]));
                            value.transform.SetParent(schoolTrainButtonContainer.transform);
                        }
                    }
                    // Removed again in BuildingUnselected.
                    school.cbOnTick += OnSchoolTick;
                    school.cbOnUnitTrained += UpdateSchoolTrainQueue;
                    school.cbOnUnitEnqueue += UpdateSchoolTrainQueue;
                    school.cbOnTrainingCancelled += UpdateSchoolTrainQueue;
                }
                else if (b.TryGetComponent<Garrison>(out Garrison tower))
                {
                    // Tower: all soldier slots are hidden, then OnTowerStateChanged shows those
                    // the garrison iterates over.
                    ShowBuildingSubview(towerSubview);
                    for (int i = 0; i < meleeSlots.Length; i++)
                    {
                        meleeSlots[i].gameObject.SetActive(false);
                        rangedSlots[i].gameObject.SetActive(false);
                    }
                    // Drawn once now and again on every garrison change.
                    OnTowerStateChanged(b, tower);
                    tower.cbOnStateChanged += OnTowerStateChanged;
                }
                else if (b.IsHousing())
                {
                    // Housing refreshes its inhabitant portraits and appeal.
                    OnBuildingStateChange(b);
                }
                else if (needsContainer.parent.gameObject.activeSelf && productsContainer.parent.gameObject.activeSelf && b.jobs != null)
                {
                    // The jobs subview appears only when both needs and products are on screen and
                    // the building has jobs, one row per job.
                    ShowBuildingSubview(otherJobsSubview);
                    //Kill everything first
                    for (int i = 0; i < otherJobRecipes.Length; i++)
                    {
                        otherJobRecipes[i].gameObject.SetActive(false);
                    }
                    for (int i = 0; i < otherJobProducts.Length; i++)
                    {
                        otherJobProducts[i].gameObject.SetActive(false);
                    }
                    for (int i = 0; i < otherJobs.Length; i++)
                    {
                        otherJobs[i].SetActive(false);
                    }

                    // Each job row has three recipe and three product slots: row 0 uses slots 0 to
                    // 2 and row 1 uses slots 3 to 5.
                    int REQ_FINAL_COUNTER = 3;
                    // i walks the jobs and counter counts the rows filled.
                    for (int i = 0, counter = 0; i < b.jobs.Length; i++)
                    {
                        // Row filling stops at a job missing recipe or products, when rows run
                        // out, after one row for Woodcutters, or at a cull-cattle job whose first
                        // product is Horses.
                        if (b.jobs[i].recipe == null || b.jobs[i].products == null ||
                            counter >= otherJobs.Length || (b.classification == BuildingClass.Woodcutters && counter >= 1)
                            || (b.jobs[counter].type == JobType.Inside_Cull_Cattle && b.jobs[counter].products[0] == Ware.Horses))
                        {
                            break;
                        }
                        // The row is shown before its slots are filled.
                        otherJobs[counter].SetActive(true);

                        //Recipe
                        List<Ware> dictionary = new List<Ware>();

                        // A cull-cattle row shows a single recipe slot, with the first job's first
                        // product and amount x1.
                        if (b.jobs[counter].type == JobType.Inside_Cull_Cattle)
                        {
                            //Applies only to buildings that have meat processing as a second job
                            for (int j = 0; j < REQ_FINAL_COUNTER; j++)
                            {
                                if (j == 0)
                                {
                                    // Slot index counter * 3 picks the first slot of this row.
                                    otherJobRecipes[counter * REQ_FINAL_COUNTER].gameObject.SetActive(true);
                                    otherJobRecipes[counter * REQ_FINAL_COUNTER].sprite = SpriteStore.getIcon(b.jobs[0].products[0].ToString());
                                    otherJobRecipeText[counter * REQ_FINAL_COUNTER].text = $"x1";
                                }
                            }
                        }
                        else
                        {
                            // Each distinct recipe ware takes the next slot; a ware listed several
                            // times gets one slot with the total amount.
                            for (int j = 0, w = 0; j < b.jobs[i].recipe.Length || j < REQ_FINAL_COUNTER; j++)
                            {
                                if (j < b.jobs[i].recipe.Length)
                                {
                                    if (!dictionary.Contains(b.jobs[i].recipe[j]))
                                    {
                                        dictionary.Add(b.jobs[i].recipe[j]);
                                        otherJobRecipes[w + counter * REQ_FINAL_COUNTER].gameObject.SetActive(true);
                                        otherJobRecipes[w + counter * REQ_FINAL_COUNTER].sprite = SpriteStore.getIcon(b.jobs[i].recipe[j].ToString());
                                        // Feed-cattle jobs add the animal's grain requirement to
                                        // the recipe amount.
                                        int total = b.jobs[i].HowMuchIsRequired(b.jobs[i].recipe[j]);
                                        if (b.jobs[i].type == JobType.Inside_Feed_Cattle)
                                        {
                                            total += Constants.animalGrainRequirements[b.jobs[i].products[0]];
                                        }
                                        otherJobRecipeText[w + counter * REQ_FINAL_COUNTER].text = $"x{total}";
                                        w++;
                                    }
                                }
                                else
                                {
                                    // Past the recipe, w keeps counting up to three slots without
                                    // filling them.
                                    w++;
                                }
                            }
                        }
                        // The same list is reused to find distinct products.
                        dictionary.Clear();

                        //Product
                        for (int j = 0, w = 0; j < b.jobs[i].products.Length || j < REQ_FINAL_COUNTER; j++)
                        {
                            // Each distinct product takes the next product slot of this row with
                            // its produced amount.
                            if (j < b.jobs[i].products.Length)
                            {
                                if (!dictionary.Contains(b.jobs[i].products[j]))
                                {
                                    dictionary.Add(b.jobs[i].products[j]);
                                    otherJobProducts[w + counter * REQ_FINAL_COUNTER].gameObject.SetActive(true);
                                    otherJobProducts[w + counter * REQ_FINAL_COUNTER].sprite = SpriteStore.getIcon(b.jobs[i].products[j].ToString());
                                    otherJobProductText[w + counter * REQ_FINAL_COUNTER].text = "x" + b.jobs[i].HowMuchIsProduced(b.jobs[i].products[j]);
                                    w++;
                                }
                            }
                            else
                            {
                                w++;
                            }
                        }

                        // Rows are only counted when filled, so skipped jobs do not leave gaps.
                        counter++;
                    }
                }
            }
        }
        else
        {
            //Building feedback and construction process
            for (int i = 0; i < wareButtons.Length; i++)
            {
                // Construction sites hide all ware buttons and show the remaining costs instead.
                wareButtons[i].gameObject.SetActive(false);
            }

            // Delivery progress refreshes the cost list; BuildingUnselected removes this handler.
            b.cbOnProgressUpdate += UpdateConstructionView;

            ShowBuildingSubview(constructionSubview);
            UpdateConstructionView(b);
            // The warning shows while a building that needs a road connection is not connected.
            constructionWarning.gameObject.SetActive(b.RequiresRoadConnection() && !b.IsConnectedByRoad());
        }

        // ShowView clears uiTilemap, so it runs before the radius highlights below are drawn.
        ShowView(widgetView);

        //Let's see if we can highlight our influence
        if (!World.isEditMode && b.classification == BuildingClass.Shop)
        {
            // Shop selection highlights its service radius, skipping the shop's own tiles.
            World.me.IterateCircle(b.center, Constants.GetShopRadius(Prototypes.buildingPrototypes[b.Type]), (Tile t) =>
            {
                // Tiles covered by the building itself stay unmarked.
                if (t.building != b)
                {
                    HighlightTile(t, Constants.pointerColor);
                }
            }, false);
        }
        else if (!World.isEditMode && b.jobs != null)
        {
            // Otherwise the radius of the first job done outside the building is highlighted.
            Job outside = null;
            for (int i = 0; i < b.jobs.Length; i++)
            {
                // Only the first outside job counts, even if there are more.
                if (!b.jobs[i].IsInside())
                {
                    outside = b.jobs[i];
                    break;
                }
            }
            if (outside != null)
            {
                // The circle uses that job's radius, excluding the building's own tiles.
                World.me.IterateCircle(b.center, outside.radius, (Tile t) =>
                {
                    if (t.building != b)
                    {
                        HighlightTile(t, Constants.pointerColor);
                    }
                }, false);
            }
        }
    }

    /// <summary>
    /// Label shows current and maximum hit points; the attacker is not used.
    /// </summary>
    void OnBuildingDamageTaken(Building b, Widget attacker)
    {
        unitHitPointsText.text = $"{TextTable.getValue("HP")}: {b.Hitpoints}/{b.MaxHitpoints}";
    }

    /// <summary>
    /// Refreshes the parts of the widget that depend on building state: ware counts for storage,
    /// worker slots for workplaces, portraits and appeal for housing, and the rally point for all.
    /// </summary>
    void OnBuildingStateChange(Building b)
    {
        // Storage-class buildings refresh every visible ware count.
        if (b.classification <= BuildingClass.Storehouse)
        {
            for (int i = 0; i < wareButtons.Length; i++)
            {
                WareButtonHandler ware = wareButtons[i];
                if (ware.gameObject.activeSelf)
                {
                    OnBuildingWaresChange(b, ware.ware);
                }
            }
        }
        else if (b.inhabitantType != null)
        {
            // Worker buildings: a portrait can be clicked only while its slot is filled.
            for (int i = 0; i < b.MaxInhabitants(); i++)
            {
                // Indexes inhabitants up to MaxInhabitants, so the portrait array must be at least
                // that long.
                inhabitants[i].GetComponent<Button>().interactable = b.Inhabitant(i) != null;
                if (b.MaxInhabitants() > 1)
                {
                    // Slots inside maxWorkerSlots show sprite 0 and the rest sprite 1.
                    if (i < b.maxWorkerSlots)
                    {
                        inhSlots[i].GetComponent<Image>().sprite = inhSlotSprites[0];
                    }
                    else
                    {
                        inhSlots[i].GetComponent<Image>().sprite = inhSlotSprites[1];
                    }
                }
            }
        }
        else if (b.IsHousing())
        {
            // Housing: empty places hide their portrait and occupied ones show the resident's
            // sprite.
            for (int i = 0; i < inhabitants.Length; i++)
            {
                // Inhabitant(i) is asked for every portrait slot, past the building's own maximum.
                Unit u = b.Inhabitant(i);
                if (u == null)
                {
                    inhabitants[i].SetActive(false);
                    continue;
                }
                inhabitants[i].GetComponent<Image>().sprite = SpriteStore.getIcon(Prototypes.unitPrototypes[u.Type].sprite);
                inhabitants[i].GetComponent<Button>().interactable = true;
                inhabitants[i].SetActive(true);
            }

            // Appeal is refreshed with every state change.
            decorationScore.text = $"{TextTable.getValue("Appeal")}: {b.GetAppeal()}";
        }

        //Rally point
        if (b.RallyPoint == b.outsideTile)
        {
            // The rally marker is hidden while the rally point is the building's outside tile.
            rallyPoint.SetActive(false);
        }
        else
        {
            // Otherwise the marker is moved to the rally point's world position.
            rallyPoint.SetActive(true);
            rallyPoint.transform.position = new Vector3(b.RallyPoint.PosX, b.RallyPoint.PosY);
        }
    }

    /// <summary>
    /// Also called directly from BuildingSelected, so it shares the 0.16 s throttle with the
    /// trainer's tick events.
    /// </summary>
    void OnSchoolTick(UnitTrainer s)
    {
        // Frame time is subtracted on each call, so the redraw rate depends on how often the
        // trainer ticks.
        update -= Time.deltaTime;
        if (update <= 0)
        {
            update += 0.16f;
            // The bar shows the remaining part: progress 0.25 gives width 0.75.
            trainProgress.localScale = new Vector3(1 - s.GetProgress(), 1, 1);
        }
    }

    /// <summary>
    /// Redraws every melee and ranged slot the garrison reports; empty slots show placeholder icons
    /// and cannot be clicked.
    /// </summary>
    void OnTowerStateChanged(Building b, Garrison t)
    {
        // i is the slot index, and u is null for an empty slot.
        t.IterateMelee((Unit u, int i) =>
        {
            meleeSlots[i].gameObject.SetActive(true);
            meleeSlots[i].interactable = u != null;
            if (meleeSlots[i].TryGetComponent<Image>(out Image sprite))
            {
                // Empty melee slots show Axeman and empty ranged slots Bowman.
                sprite.sprite = SpriteStore.getIcon(u != null ? Prototypes.unitPrototypes[u.Type].sprite : "Axeman");
            }
        });
        t.IterateRanged((Unit u, int i) =>
        {
            rangedSlots[i].gameObject.SetActive(true);
            rangedSlots[i].interactable = u != null;
            if (rangedSlots[i].TryGetComponent<Image>(out Image sprite))
            {
                sprite.sprite = SpriteStore.getIcon(u != null ? Prototypes.unitPrototypes[u.Type].sprite : "Bowman");
            }
        });
    }

    /// <summary>
    /// Undoes everything BuildingSelected subscribed to and returns to the placement view if the
    /// widget view is still showing.
    /// </summary>
    void BuildingUnselected(Building b)
    {
        // If another view was opened meanwhile it stays open.
        if (widgetView == currentView)
        {
            ShowView(buildView);
        }
        // Only one of the trainer or tower branches applies, matching BuildingSelected.
        if (b.TryGetComponent<UnitTrainer>(out UnitTrainer school))
        {
            school.cbOnTick -= OnSchoolTick;
            school.cbOnUnitTrained -= UpdateSchoolTrainQueue;
            school.cbOnUnitEnqueue -= UpdateSchoolTrainQueue;
            school.cbOnTrainingCancelled -= UpdateSchoolTrainQueue;
        }
        else if (b.TryGetComponent<Garrison>(out Garrison tower))
        {
            tower.cbOnStateChanged -= OnTowerStateChanged;
        }
        // Removing a handler that was never added, such as the progress handler on a finished
        // building, does nothing.
        b.cbOnStateChange -= OnBuildingStateChange;
        b.cbDamageTaken -= OnBuildingDamageTaken;
        b.cbOnProgressUpdate -= UpdateConstructionView;
        // Same ShowsWares check as when subscribing.
        if (b.ShowsWares())
        {
            b.cbOnWaresChange -= OnBuildingWaresChange;
        }
        // Removes the radius highlights.
        ClearTilemap();
    }

    /// <summary>
    /// Updates the caravan panel and storage count for storage buildings, then the count on the
    /// changed ware's button.
    /// </summary>
    void OnBuildingWaresChange(Building b, Ware w)
    {
        Transporter tr = null;
        // Only storage-class buildings look for a caravan transporter in their first inhabitant.
        if (b.classification <= BuildingClass.Storehouse)
        {
            // With no first inhabitant, or one without a Transporter, tr stays null.
            tr = b.Inhabitant(0)?.GetComponent<Transporter>();
            if (tr != null)
            {
                // The caravan panel always shows caravanSelectedWare, whichever ware changed.
                SelectWare(caravanSelectedWare, b.GetWareCount(caravanSelectedWare), tr.GetWareCount(caravanSelectedWare));
            }
            // Storage fill is refreshed on every ware change.
            storageSpace.text = $"{b.TotalAmountOfWares(true)}/{b.customValue}";
        }

        // Only the button of the changed ware is updated.
        for (int i = 0; i < wareButtons.Length; i++)
        {
            WareButtonHandler ware = wareButtons[i];
            if (ware.ware == w)
            {
                // Same "building|carrier" display as in BuildingSelected.
                if (tr != null && tr.GetWareCount(ware.ware) > 0)
                {
                    //Special display for inn
                    ware.number.text = $"{b.GetWareCount(w) + b.GetReservedCount(w)}|{tr.GetWareCount(ware.ware)}";
                }
                else
                {
                    ware.number.text = (b.GetWareCount(w) + b.GetReservedCount(w)).ToString();
                }
                // Each ware has one button, so the search can stop here.
                break;
            }
        }

        // Housing ware changes can alter residents, so the portraits are refreshed.
        if (b.IsHousing())
        {
            OnBuildingStateChange(b);
        }
    }

    /// <summary>
    /// Training requests are not raised in the editor.
    /// </summary>
    void TrainUnit(string ut)
    {
        if (!World.isEditMode)
        {
            cbOnSchoolTrainUnit?.Invoke(ut);
        }
    }

    /// <summary>
    /// Passes the queue position of the clicked queue slot.
    /// </summary>
    public void CancelUnitTraining(int queuePosition)
    {
        cbOnSchoolTrainUnitCancel?.Invoke(queuePosition);
    }

    /// <summary>
    /// This overload and the next adapt the trainer events' signatures to the queue refresh; the
    /// building and unit type are not used.
    /// </summary>
    void UpdateSchoolTrainQueue(Building b, UnitTrainer school, string ut)
    {
        UpdateSchoolTrainQueue(school);
    }

    void UpdateSchoolTrainQueue(Building b, UnitTrainer school)
    {
        UpdateSchoolTrainQueue(school);
    }

    /// <summary>
    /// Shows one icon per queued unit; slots past the end of the queue are hidden.
    /// </summary>
    void UpdateSchoolTrainQueue(UnitTrainer school)
    {
        if (school != null)
        {
            for (int i = 0; i < schoolTrainQueueGOs.Length; i++)
            {
                // GetUnitFromQueue returns null past the end of the queue.
                string ut = school.GetUnitFromQueue(i);
                if (ut != null)
                {
                    schoolTrainQueueGOs[i].SetActive(true);
                    schoolTrainQueueImgs[i].sprite = SpriteStore.getIcon(Prototypes.unitPrototypes[ut].sprite);
                }
                else
                {
                    schoolTrainQueueGOs[i].SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// Releasing a caravan is only requested here; the action is done where cbOnCaravanReleased is
    /// handled.
    /// </summary>
    public void ReleaseCaravan()
    {
        cbOnCaravanReleased?.Invoke();
    }

    /// <summary>
    /// val is the amount change from the caravan buttons; it is sent with caravanSelectedWare.
    /// </summary>
    public void ChangeCaravanWares(int val)
    {
        cbOnChangeCaravanWares?.Invoke(val, caravanSelectedWare);
    }

    /// <summary>
    /// Shows what still has to be delivered for each cost ware of the building's prototype.
    /// </summary>
    void UpdateConstructionView(Building b)
    {
        // The cost list comes from the prototype, so every ware the type costs is listed even once
        // fully delivered.
        Dictionary<Ware, byte> dict = Prototypes.buildingPrototypes[b.Type].cost;
        for (int i = 0; i < constCosts.Length; i++)
        {
            constCosts[i].SetActive(false);
        }

        int j = 0;
        foreach (Ware ware in dict.Keys)
        {
            constCosts[j].SetActive(true);
            // Remaining = maximum - delivered: with 10 required and 4 delivered, 6 is shown.
            constCostValues[j].text = (b.GetWareMaxCount(ware) - b.GetWareCount(ware)).ToString();
            // The icon is searched among inactive children too.
            Image icon = constCosts[j].GetComponentInChildren<Image>(true);
            if (icon != null)
            {
                icon.sprite = SpriteStore.getIcon(ware.ToString());
            }
            else
            {
                Debug.LogError($"{ware} has no image");
            }
            j++;
            // Cost wares beyond the number of slots are not shown.
            if (j >= constCosts.Length)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Flips the disable/evolve button locally and raises command 0. No building reference is kept
    /// here, so the current state is read from the sprite and whether the text is the evolve or
    /// disable variant.
    /// </summary>
    public void ToggleDisableHouse()
    {
        // Sprite 1 means disabled, so this branch switches back to enabled.
        if (disableButton.sprite == disableButtonSprites[1])
        {
            disableButton.sprite = disableButtonSprites[0];
            // The evolve texts are kept for housing and the disable texts for everything else.
            if (disableButtonText.text == TextTable.getValue("desc_EvolveNo"))
            {
                disableButtonText.text = TextTable.getValue("desc_EvolveYes");
            }
            else
            {
                disableButtonText.text = TextTable.getValue("desc_DisableHouse1");
            }
        }
        else
        {
            disableButton.sprite = disableButtonSprites[1];
            if (disableButtonText.text == TextTable.getValue("desc_EvolveYes"))
            {
                disableButtonText.text = TextTable.getValue("desc_EvolveNo");
            }
            else
            {
                disableButtonText.text = TextTable.getValue("desc_DisableHouse2");
            }
        }
        // Command codes for cbOnToggleBldngCommand in this class: 0 disable, 1 toggle all wares, 2
        // repeat queue, 3 priority.
        cbOnToggleBldngCommand?.Invoke(0);
    }

    /// <summary>
    /// If any toggle in the pool is off, all are turned on; if all are already on, all are turned
    /// off.
    /// </summary>
    public void ToggleAllWares()
    {
        // Checks every button in the pool, including hidden ones.
        bool on = false;
        for (int i = 0; i < wareButtons.Length; i++)
        {
            if (!wareButtons[i].toggle.isOn)
            {
                on = true;
                break;
            }
        }
        // SetIsOnWithoutNotify avoids one change event per toggle; the single command below stands
        // for the whole change.
        for (int i = 0; i < wareButtons.Length; i++)
        {
            wareButtons[i].toggle.SetIsOnWithoutNotify(on);
        }
        cbOnToggleBldngCommand?.Invoke(1);
    }

    /// <summary>
    /// The repeat toggle's own state is not read; command 2 only asks for the flag to flip.
    /// </summary>
    public void ToggleSchoolRepeatQueue()
    {
        cbOnToggleBldngCommand?.Invoke(2);
    }

    /// <summary>
    /// Flips the priority button locally, like ToggleDisableHouse, and raises command 3.
    /// </summary>
    public void TogglePlanPriority()
    {
        if (priorityButton.sprite == priorityButtonSprites[1])
        {
            priorityButton.sprite = priorityButtonSprites[0];
            priorityButtonText.text = TextTable.getValue("desc_Priority1");
        }
        else
        {
            priorityButton.sprite = priorityButtonSprites[1];
            priorityButtonText.text = TextTable.getValue("desc_Priority2");
        }
        cbOnToggleBldngCommand?.Invoke(3);
    }

    /// <summary>
    /// Also passes whether the caravan panel is open, so one click can be read as a caravan
    /// transfer or a ware toggle.
    /// </summary>
    public void OnWareButtonClicked(int pointerId, Ware ware)
    {
        cbOnWareButtonClicked?.Invoke(pointerId, ware, caravanDispatch.activeSelf);
    }

    /// <summary>
    /// index is the clicked inhabitant portrait.
    /// </summary>
    public void GoToCivilian(int index)
    {
        cbGoToCivilian?.Invoke(index);
    }

    /// <summary>
    /// Asks for the selected unit's home to be shown.
    /// </summary>
    public void GoToHome()
    {
        cbGoToHome?.Invoke();
    }

    /// <summary>
    /// Shows the chosen caravan ware with the amount in the building and in the caravan.
    /// </summary>
    public void SelectWare(Ware ware, int buildingAmount, int caravanAmount)
    {
        caravanSelectedWare = ware;
        caravanSelectedWareImg.sprite = SpriteStore.getIcon(ware.ToString());
        caravanSelectedWareText[0].text = TextTable.getValue(ware.ToString());
        caravanSelectedWareText[1].text = $"{TextTable.getValue("CaravanDesc1")}: {buildingAmount}\n{TextTable.getValue("CaravanDesc2")}: {caravanAmount}";
        // Buttons 0 and 1 need the ware in the caravan, buttons 2 and 3 need it in the building.
        caravanChangeWareBtns[0].interactable = caravanAmount > 0;
        caravanChangeWareBtns[1].interactable = caravanAmount > 0;
        caravanChangeWareBtns[2].interactable = buildingAmount > 0;
        caravanChangeWareBtns[3].interactable = buildingAmount > 0;
    }

    /// <summary>
    /// Update the text above the individual trading item.
    /// This method provides a one-way sell/buy price.
    /// </summary>
    /// <param name="handler"></param>
    void UpdateTradeWare(MarketplaceBtnHandler handler)
    {
        // Writes both trade prices for one marketplace item.
        Ware w = handler.ware; //Reference the ware button in the UI
        // Holding Left Shift quotes prices for 10 units instead of 1.
        int amount = Input.GetKey(KeyCode.LeftShift) ? 10 : 1;
        // Two lines: the price with the flag true, then with it false.
        handler.transform.GetChild(1).GetComponent<Text>().text = $"{World.me.marketManager.GetPrice(w, amount, true)}\n{World.me.marketManager.GetPrice(w, amount, false)}";
    }

    /// <summary>
    /// For each marketplace item, totals the ware across the faction's available storages and
    /// refreshes the prices.
    /// </summary>
    void UpdateMarketPrices()
    {
        // Storages are fetched once per refresh and summed for each ware.
        Building[] targetBuildings = Faction.LocalFaction.myBuildings.GetAvailableStorages();

        for (int i = 0; i < marketplaceBtns.Count; i++)
        {
            int total = 0;
            for (int j = 0; j < targetBuildings.Length; j++)
            {
                total += targetBuildings[j].GetWareCount(marketplaceBtns[i].ware);
            }
            // Child 3 of the item shows the total, e.g. 25 when two storages hold 15 and 10.
            marketplaceBtns[i].transform.GetChild(3).GetComponent<Text>().text = total.ToString();
            UpdateTradeWare(marketplaceBtns[i]);
        }
    }

    /// <summary>
    /// Plays the click and raises the trade request.
    /// </summary>
    public void OnTradeWareClicked(Ware w, int count, bool sell)
    {
        UISoundSource.PlayOneShot(clickSound);
        cbTradeButtonClicked?.Invoke(w, count, sell);
    }

    public void UpdateMarket()
    {
    }

    /// <summary>
    /// i is 1-based: slot 1 uses inhSlots[0]. The sprite flips right away, before whatever handles
    /// cbSetInhabitantSlots applies the change.
    /// </summary>
    public void SetInhabitantSlots(int i)
    {
        Image img = inhSlots[i - 1].GetComponent<Image>();
        //Update image
        if (img.sprite == inhSlotSprites[0])
        {
            img.sprite = inhSlotSprites[1];
        }
        else
        {
            img.sprite = inhSlotSprites[0];
        }

        cbSetInhabitantSlots?.Invoke(i);
    }

    /// <summary>
    /// Melee and ranged releases share cbReleaseSoldier; the bool is true for ranged.
    /// </summary>
    public void ReleaseMeleeSoldier(int i)
    {
        cbReleaseSoldier?.Invoke(i, false);
    }

    public void ReleaseRangedSoldier(int i)
    {
        cbReleaseSoldier?.Invoke(i, true);
    }

    //---Unit view---
    void UnitSelected(List<Unit> selectedUnits, Unit currViewedUnit)
    {
        // Fills the widget view for the unit the player is looking at; the rest of the selection
        // is not used here.
        Unit u = currViewedUnit;
        // Local units, and every unit in the editor, get orders, state, home button and response
        // sounds.
        bool usersUnit = u.Faction == Faction.LocalFaction || World.isEditMode;

        //REACTION SFX
        if (usersUnit)
        {
            string reactionSfx = Prototypes.unitPrototypes[u.Type].responseSfx;

            // A response clip plays only when the prototype names one, the cooldown has passed and
            // the clip is in SoundStore.
            if (!string.IsNullOrEmpty(reactionSfx) && responseDelay <= 0)
            {
                if (SoundStore.allSfx.TryGetValue(reactionSfx, out AudioClip clip))
                {
                    UISoundSource.PlayOneShot(clip);
                    // The cooldown starts only when a clip actually plays.
                    responseDelay = UnityEngine.Random.Range(0.5f, 1.0f);
                }
            }
        }

        // View first, so the building-only parts reset below are not shown.
        ShowView(widgetView);
        unitHitPointsText.gameObject.SetActive(true);
        unitState.gameObject.SetActive(usersUnit);
        unitState.text = "";
        ShowBuildingSubview(null);
        orderButtons[0].transform.parent.gameObject.SetActive(usersUnit);
        goToHouseBtn.SetActive(usersUnit);
        if (usersUnit)
        {
            goToHouseBtn.GetComponent<Button>().interactable = u.home != null;
        }
        inhabitants[0].transform.parent.gameObject.SetActive(false);
        storageSpace.transform.parent.parent.gameObject.SetActive(false);
        buffIcons[0].transform.parent.gameObject.SetActive(true);
        caravanDispatch.SetActive(false);
        inhSlots[0].transform.parent.gameObject.SetActive(false);
        disableButton.gameObject.SetActive(false);
        priorityButton.gameObject.SetActive(false);
        toggleAllWaresButton.SetActive(false);
        decorationScore.gameObject.SetActive(false);

        // The unit's buffs are drawn once now and again through cbOnUnitBuffsChange.
        UpdateBuffs(u, null, false);
        UpdateName(u);
        widgetPortrait.sprite = SpriteStore.getIcon(Prototypes.unitPrototypes[u.Type].sprite);
        // The portrait is hidden when the unit has no icon.
        widgetPortrait.enabled = (widgetPortrait.sprite != null);

        // Transporters show their cargo in caravanContainer; other units hide the ware subview.
        if (u.TryGetComponent<Transporter>(out Transporter tr))
        {
            wareSubview.SetActive(true);
            wareContainer.parent.gameObject.SetActive(false);
            needsContainer.parent.gameObject.SetActive(false);
            productsContainer.parent.gameObject.SetActive(false);
            caravanContainer.parent.gameObject.SetActive(true);
            UpdateCaravanWares(tr);
            // Removed again in UnitUnselected.
            tr.cbOnWaresChanged += UpdateCaravanWares;
        }
        else
        {
            wareSubview.SetActive(false);
        }

        // Hunger and satisfaction are shown only for the player's units that need food.
        if (u.RequiresFood() && usersUnit)
        {
            UpdateHunger(u);
            unitHunger.gameObject.SetActive(true);
            unitSatisfaction.gameObject.SetActive(true);
        }
        else
        {
            unitHunger.gameObject.SetActive(false);
            unitSatisfaction.gameObject.SetActive(false);
        }

        // Abilities are shown for the player's spellcasters, in the game only.
        if (usersUnit && !World.isEditMode && u.TryGetComponent<Spellcaster>(out Spellcaster s))
        {
            unitAbilities[0].transform.parent.gameObject.SetActive(true);
            // Stored for ShowAbilityDescription.
            spellDescriptions = s.GetAbilityDescriptions();
            for (int i = 0; i < unitAbilityIcons.Length; i++)
            {
                if (s.TryGetSpell(i, out Spell spell))
                {
                    unitAbilityIcons[i].sprite = SpriteStore.getIcon(spell.icon);
                    // Whether the spell can start right now decides if its button can be clicked.
                    unitAbilities[i].interactable = s.CanBeginCasting(u, i);
                    // A spell on cooldown has a black icon and shows cd / 20 floored, so a
                    // cooldown of 45 shows 2.
                    short cd = s.GetCd(i);
                    if (cd == 0)
                    {
                        unitAbilityIcons[i].color = Color.white;
                        unitAbilityCds[i].gameObject.SetActive(false);
                    }
                    else
                    {
                        unitAbilityIcons[i].color = Color.black;
                        unitAbilityCds[i].gameObject.SetActive(true);
                        unitAbilityCds[i].text = Mathf.FloorToInt(cd / 20f).ToString();
                    }

                    unitAbilityIcons[i].transform.parent.gameObject.SetActive(true);
                }
                else
                {
                    unitAbilityIcons[i].transform.parent.gameObject.SetActive(false);
                }
            }

            // Cooldowns are redrawn on every caster tick through UpdateSpells.
            s.cbTick += UpdateSpells;
        }
        else
        {
            unitAbilities[0].transform.parent.gameObject.SetActive(false);
        }

        if (usersUnit)
        {
            // State is drawn once and then on every state change; foreign units get no state
            // updates.
            UpdateUnitState(u, u.State);
            u.cbOnUnitStateChange += UpdateUnitState;
        }

        UpdateUnitStats(u);
        // Hit points and satisfaction follow every status change, for any unit.
        u.cbOnUnitStatusChange += UpdateUnitStats;
        u.cbOnUnitBuffsChange += UpdateBuffs;
    }

    /// <summary>
    /// Shows "Name, Type" when the unit has a name and only the type otherwise.
    /// </summary>
    void UpdateName(Unit u)
    {
        if (string.IsNullOrWhiteSpace(u.Name))
        {
            widgetType.text = TextTable.getValue(u.Type);
        }
        else
        {
            widgetType.text = $"{u.Name}, {TextTable.getValue(u.Type)}";
        }
    }

    /// <summary>
    /// Shows the order buttons and current action; orders can be clicked only for controllable
    /// units, and in the editor always.
    /// </summary>
    void UpdateUnitState(Unit u, State oldState)
    {
        bool isSuperUser = World.isEditMode;
        // The editor overrides uncontrollability.
        bool isControllable = !u.IsUncontrollable() || isSuperUser;
        bool hasAttack = u.HasAttack();

        for (int i = 0; i < orderButtons.Length; i++)
        {
            // The first three order buttons are shown for every unit, the rest only for units that
            // can attack.
            if (i < 3 || hasAttack)
            {
                orderButtons[i].gameObject.SetActive(true);
                orderButtons[i].interactable = isControllable;
            }
            else
            {
                orderButtons[i].gameObject.SetActive(false);
            }
        }
        UpdateName(u);
        // Called from state-change events, so the name and action text follow each change.
        unitState.text = u.GetActionDescription();
    }

    /// <summary>
    /// Hit points are floored for display; satisfaction is shown only for the local faction.
    /// </summary>
    void UpdateUnitStats(Unit u)
    {
        unitHitPointsText.text = $"{TextTable.getValue("HP")}: {Mathf.FloorToInt((float)u.Hitpoints)}/{u.MaxHitpoints}";
        if (u.Faction == Faction.LocalFaction)
        {
            // Same thresholds as the faction icon: 8 or more uses sprite 1, below 0 sprite 2.
            if (u.satisfaction >= 8)
            {
                unitSatisfactionImg.sprite = satisfactionSprites[1];
            }
            else if (u.satisfaction < 0)
            {
                unitSatisfactionImg.sprite = satisfactionSprites[2];
            }
            else
            {
                unitSatisfactionImg.sprite = satisfactionSprites[0];
            }
            unitSatisfaction.text = $"{TextTable.getValue("Satisfaction")}: {u.satisfaction}";
        }
    }

    void UpdateHunger(Unit u)
    {
        // Hunger as a percentage of 936000: a value of 468000 shows 50%.
        unitHunger.text = $"{TextTable.getValue("Hunger")}: {Mathf.Floor(((float)u.hunger / 936000f) * 100)}%";
    }

    /// <summary>
    /// Redraws cooldowns on every caster tick; ready spells check whether they can be cast only on
    /// ticks divisible by 5.
    /// </summary>
    void UpdateSpells(Unit u, Spellcaster s, short[] cds)
    {
        for (int i = 0; i < cds.Length; i++)
        {
            short cd = cds[i];
            if (cd == 0)
            {
                unitAbilityIcons[i].color = Color.white;
                unitAbilityCds[i].gameObject.SetActive(false);
                // Checking only every fifth tick keeps CanBeginCasting from running every tick for
                // each ready spell.
                if (World.me.gameTick % 5 == 0)
                {
                    unitAbilities[i].interactable = s.CanBeginCasting(u, i);
                }
            }
            else
            {
                unitAbilityIcons[i].color = Color.black;
                unitAbilityCds[i].gameObject.SetActive(true);
                unitAbilityCds[i].text = Mathf.FloorToInt(cd / 20f).ToString();
                // Only turned off if it was on, so the button is not touched needlessly.
                if (unitAbilities[i].interactable)
                {
                    unitAbilities[i].interactable = false;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the buff bar from scratch: one icon and one description per distinct buff name, in
    /// iteration order.
    /// </summary>
    void UpdateBuffs(Unit u, Buff buff, bool isNew)
    {
        // All icons are hidden first; icons left over from the previous buffs stay hidden.
        for (int i = 0; i < buffIcons.Length; i++)
        {
            buffIcons[i].gameObject.SetActive(false);
        }
        // Descriptions are rebuilt in step with the icons for ShowBuffDescription.
        buffDescriptions.Clear();
        int i2 = 0;
        // Buffs with the same name share one icon.
        List<string> usedBuffs = new List<string>();
        u.IterateBuffs((Buff b) =>
        {
            if (!usedBuffs.Contains(b.name))
            {
                usedBuffs.Add(b.name);
                string icon = Prototypes.buffs[b.name].icon;
                buffDescriptions.Add(b.GetDescription(u));
                // Expects no more distinct buffs than buffIcons has slots.
                buffIcons[i2].gameObject.SetActive(true);
                if (!string.IsNullOrEmpty(icon))
                {
                    buffIcons[i2].sprite = SpriteStore.getIcon(icon);
                    // A buff whose icon is missing or cannot be loaded shows a black square.
                    buffIcons[i2].color = (buffIcons[i2].sprite != null) ? Color.white : Color.black;
                }
                else
                {
                    buffIcons[i2].color = Color.black;
                }

                i2++;
            }
        });
    }

    /// <summary>
    /// Shows a transporter's cargo: wares it carries, or every ware in the editor, moved into
    /// caravanContainer with their amounts.
    /// </summary>
    void UpdateCaravanWares(Transporter comp)
    {
        bool isSuperUser = World.isEditMode;
        for (int i = 0; i < wareButtons.Length; i++)
        {
            int amount = comp.GetWareCount(wareButtons[i].ware);
            // Empty wares are hidden outside the editor.
            if (amount > 0 || isSuperUser)
            {
                // Toggles and handler stay active only in the editor, so in the game the counts
                // are display-only.
                wareButtons[i].toggle.enabled = isSuperUser;
                wareButtons[i].enabled = isSuperUser;
                // The toggle's marker graphic is hidden for cargo.
                wareButtons[i].toggle.transform.GetChild(1).transform.GetChild(0).gameObject.SetActive(false);
                wareButtons[i].gameObject.SetActive(true);
                wareButtons[i].number.text = amount.ToString();
                // The button passes through wareContainer on its way to caravanContainer.
                wareButtons[i].transform.SetParent(wareContainer);
                wareButtons[i].transform.SetParent(caravanContainer);
            }
            else
            {
                wareButtons[i].gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Undoes the subscriptions from UnitSelected and returns to the placement view if the widget
    /// view is still open.
    /// </summary>
    void UnitUnselected(Unit u)
    {
        // Cleared so hovering an ability slot no longer shows the old unit's texts.
        spellDescriptions = null;
        u.cbOnUnitStateChange -= UpdateUnitState;
        u.cbOnUnitStatusChange -= UpdateUnitStats;
        u.cbOnUnitBuffsChange -= UpdateBuffs;
        // Same component checks as in UnitSelected, so each handler added there is removed here.
        if (u.TryGetComponent<Spellcaster>(out Spellcaster s))
        {
            s.cbTick -= UpdateSpells;
        }
        if (u.TryGetComponent<Transporter>(out Transporter tr))
        {
            tr.cbOnWaresChanged -= UpdateCaravanWares;
            // For transporters the appeal overlay tilemap is cleared too.
            appealTilemap.ClearAllTiles();
        }

        // Buff hover texts of the old unit are dropped.
        buffDescriptions.Clear();

        // If another view is already open it is left alone.
        if (widgetView == currentView)
        {
            ShowView(buildView);
        }
    }

    /// <summary>
    /// The order string comes from the clicked button.
    /// </summary>
    public void IssueUnitOrder(string order)
    {
        cbOnUnitOrder?.Invoke(order);
    }

    /// <summary>
    /// id is the ability slot.
    /// </summary>
    public void CastAbility(int id)
    {
        cbOnUnitCastAbility?.Invoke(id);
    }

    //---Doodad view---
    void DoodadSelected(Doodad d)
    {
        // Mountains get the doodad view with the ore subview and refresh when damaged.
        if (d.IsMountain())
        {
            ShowView(doodadView);
            ShowDoodadSubview(mountainSubview);
            // Mining a mountain changes its ore amount, so damage events refresh the panel.
            d.cbOnDamaged += UpdateDoodadView;
            UpdateDoodadView(d);
        }
        else if (d.Type == "Treasure")
        {
            // Treasure reuses the widget view with only the storage ware list.
            ShowView(widgetView);
            // Assumes every doodad of type Treasure is a Treasure instance.
            Treasure treasure = d as Treasure;
            // The name header is hidden here and shown again in DoodadUnselected.
            widgetType.transform.parent.gameObject.SetActive(false);
            unitHitPointsText.gameObject.SetActive(false);
            unitState.gameObject.SetActive(false);
            unitState.text = "";
            ShowBuildingSubview(null);
            orderButtons[0].transform.parent.gameObject.SetActive(false);
            goToHouseBtn.SetActive(false);
            inhabitants[0].transform.parent.gameObject.SetActive(false);
            storageSpace.transform.parent.parent.gameObject.SetActive(false);
            buffIcons[0].transform.parent.gameObject.SetActive(false);
            decorationScore.gameObject.SetActive(false);
            caravanDispatch.SetActive(false);
            // The ware list is shown in its storage form, with the needs and products lists
            // hidden.
            wareSubview.SetActive(true);
            wareContainer.parent.gameObject.SetActive(true);
            needsContainer.parent.gameObject.SetActive(false);
            productsContainer.parent.gameObject.SetActive(false);
            // Every storable ware is shown, even at amount 0, and UpdateTreasureUI fills the
            // counts.
            for (int i = 0; i < wareButtons.Length; i++)
            {
                wareButtons[i].transform.SetParent(wareContainer);
                wareButtons[i].gameObject.SetActive(Constants.IsWareContainedInStorehouse(wareButtons[i].ware));
            }
            // Counts are drawn once now and again whenever the treasure's wares change.
            UpdateTreasureUI(treasure);
            treasure.cbOnChangeWares += UpdateTreasureUI;
            // No doodad subview applies to treasure.
            ShowDoodadSubview(null);
        }
    }

    /// <summary>
    /// Only the mountain subview exists, so it is hidden and the given one shown.
    /// </summary>
    void ShowDoodadSubview(GameObject subview)
    {
        mountainSubview.SetActive(false);
        if (subview != null)
        {
            subview.SetActive(true);
        }
    }

    /// <summary>
    /// Syncs the mountain panel with the doodad. changingValue is raised around the writes so the
    /// change handlers do not send the shown values back.
    /// </summary>
    void UpdateDoodadView(Doodad d)
    {
        // Must be reset at the end, otherwise later edits by the player would be ignored.
        changingValue = true;
        if (d.IsMountain())
        {
            // Only scenes with the dropdown get it updated.
            if (mountainOreDropdown != null)
            {
                // Dropdown order: 0 none, 1 gold, 2 iron, 3 any other ore. SetMountainOreType maps
                // 3 back to crystals.
                mountainOreDropdown.value = d.ore == Ware.NONE ? 0 : d.ore == Ware.Gold_Ore ? 1 : d.ore == Ware.Iron_Ore ? 2 : 3;
            }

            // The game shows the amount as text; the editor, which has no text label, uses the
            // input field.
            if (mountainOreText != null)
            {
                mountainOreText.gameObject.SetActive(d.ore != Ware.NONE);
            }
            else
            {
                mountainOreInput.gameObject.SetActive(d.ore != Ware.NONE);
            }

            if (d.ore == Ware.NONE)
            {
                mountainOreIcon.enabled = false;
            }
            else
            {
                mountainOreIcon.enabled = true;
                mountainOreIcon.sprite = SpriteStore.getIcon(d.ore.ToString());
                if (mountainOreText != null)
                {
                    // Shown amount is available plus reserved, e.g. 30 + 5 = 35.
                    mountainOreText.text = (d.available + d.reserved).ToString();
                }
                else
                {
                    mountainOreInput.text = (d.available + d.reserved).ToString();
                }
            }
        }
        changingValue = false;
    }

    /// <summary>
    /// Writes each ware's treasure amount to its button, including hidden buttons.
    /// </summary>
    void UpdateTreasureUI(Treasure t)
    {
        for (int i = 0; i < wareButtons.Length; i++)
        {
            wareButtons[i].number.text = t.GetWareAmount(wareButtons[i].ware).ToString();
        }
    }

    /// <summary>
    /// Restores the header hidden for treasure, closes the doodad or widget view if open, and
    /// detaches the handlers added on selection.
    /// </summary>
    void DoodadUnselected(Doodad d)
    {
        // Done for every doodad, so the header is back for the next unit or building.
        widgetType.transform.parent.gameObject.SetActive(true);
        if (doodadView == currentView || widgetView == currentView)
        {
            ShowView(buildView);
        }

        // Removes the handler that matches the type checks in DoodadSelected.
        if (d.IsMountain())
        {
            d.cbOnDamaged -= UpdateDoodadView;
        }
        else if (d.Type == "Treasure")
        {
            (d as Treasure).cbOnChangeWares -= UpdateTreasureUI;
        }
    }

    /// <summary>
    /// Editor input: non-numeric text and amounts of 0 or less are ignored.
    /// </summary>
    public void SetMountainOreAmount(InputField inputField)
    {
        if (!changingValue)
        {
            if (int.TryParse(inputField.text, out int amount) && amount > 0)
            {
                cbSetMountainOreAmount?.Invoke(amount);
            }
        }
    }

    /// <summary>
    /// Editor dropdown, turning an entry back into an ore ware; ignored while changingValue is set.
    /// </summary>
    public void SetMountainOreType(Dropdown dropdown)
    {
        if (!changingValue)
        {
            cbSetMountainOreType?.Invoke(dropdown.value == 0 ? Ware.NONE : dropdown.value == 1 ? Ware.Gold_Ore : dropdown.value == 2 ? Ware.Iron_Ore : Ware.Crystals);
        }
    }

    #region Callbacks
    //---Callbacks---
    public event System.Action cbOnUIChangeView;
    /// <summary>
    /// These events carry player requests out of the UI. Each is raised with ?.Invoke, so with no
    /// handler attached a click just does nothing.
    /// </summary>
    public event Action<string, Ware, byte> cbDistributionChanged;
    public event Action<int> cbTaxesChanged;
    public event Action<int> cbRationsChanged;
    public event Action<Research> cbConductResearch;
    public event Action<int> cbEventChoiceMade;
    public event Action<int, InteractionType> cbInteractWith;
    public event Action<bool> cbFinishInteraction;
    public event Action<int> cbDelayDeclaration;

    public event Action<string> cbOnUnitOrder;
    public event Action<int> cbOnUnitCastAbility;
    public event Action<string> cbOnSchoolTrainUnit;
    public event Action<int> cbOnSchoolTrainUnitCancel;
    public event System.Action cbOnCaravanReleased;
    public event Action<int, Ware> cbOnChangeCaravanWares;
    /// <summary>
    /// Command codes are listed at ToggleDisableHouse.
    /// </summary>
    public event Action<byte> cbOnToggleBldngCommand;
    public event Action<int, Ware, bool> cbOnWareButtonClicked;
    public event Action<int> cbGoToCivilian;
    public event System.Action cbGoToHome;
    public event Action<Ware, int, bool> cbTradeButtonClicked;
    public event Action<int> cbSetInhabitantSlots;
    public event Action<int, bool> cbReleaseSoldier;
    public event Action<int> cbSetMountainOreAmount;
    public event Action<Ware> cbSetMountainOreType;
    #endregion

    //---Global callbacks---
    private void OnChangeWeather(Weather newWeather, List<Tile> tiles)
    {
        // Icon name is built from the weather's numeric value, e.g. WeatherForecastBorder_2.
        weatherInfo.sprite = SpriteStore.getIcon($"WeatherForecastBorder_{(int)newWeather}");
    }

    /// <summary>
    /// Only local-faction units are tracked for the statistics count.
    /// </summary>
    private void OnUnitCreated(Unit u)
    {
        if (u.Faction == Faction.LocalFaction)
        {
            // Transform events let the count follow a unit that changes type.
            u.cbOnBeforeTransform += OnUnitBeforeTransform;
            u.cbOnAfterTransform += OnUnitAfterTransform;
            u.cbOnDeath += OnUnitDeath;
            // The unit is counted right away if it is a civilian carrier.
            RegisterUnit(u);
        }
    }

    /// <summary>
    /// Death removes the unit from the count and drops all three handlers.
    /// </summary>
    private void OnUnitDeath(Unit u)
    {
        u.cbOnBeforeTransform -= OnUnitBeforeTransform;
        u.cbOnAfterTransform -= OnUnitAfterTransform;
        u.cbOnDeath -= OnUnitDeath;
        UnregisterUnit(u);
    }

    /// <summary>
    /// A unit about to change type is removed from the count first and added again after the
    /// change, in case its components differ.
    /// </summary>
    private void OnUnitBeforeTransform(Unit u, string oldType)
    {
        UnregisterUnit(u);
    }

    /// <summary>
    /// Counterpart of OnUnitBeforeTransform.
    /// </summary>
    private void OnUnitAfterTransform(Unit u, string oldType)
    {
        RegisterUnit(u);
    }

    /// <summary>
    /// Only civilians reach the statistics registration, where carriers are counted.
    /// </summary>
    private void RegisterUnit(Unit u)
    {
        if (u.HasComponent<Civilian>())
        {
            RegisterUnitInStatistics(u);
        }
    }

    /// <summary>
    /// Mirror of RegisterUnit.
    /// </summary>
    private void UnregisterUnit(Unit u)
    {
        if (u.HasComponent<Civilian>())
        {
            UnregisterUnitFromStatistics(u);
        }
    }

    /// <summary>
    /// Greys out the placement buttons for limited buildings the local faction now owns, and turns
    /// on the research tab once a knowledge building is finished.
    /// </summary>
    private void OnBuildingCreated(Building b)
    {
        // Capitol and cultural buildings limit placement: once the local faction owns one, its
        // button is greyed out. The two Culture_Good1/Evil1 buildings exclude each other.
        if (b.classification == BuildingClass.Capitol || b.IsCultural())
        {
            // Greying out applies only to the local faction's buildings; the handlers below are
            // attached to any faction's, so a later change of owner is noticed.
            if (b.Faction == Faction.LocalFaction)
            {
                if (b.Type == "HUMAN_Culture_Good1" || b.Type == "HUMAN_Culture_Evil1")
                {
                    // Owning either culture building greys out both.
                    DisableButtons((BuildingPrototype bt) => { return bt.Type == "HUMAN_Culture_Good1" || bt.Type == "HUMAN_Culture_Evil1"; });
                }
                else if (placeableObjects != null && placeableObjects.TryGetValue(b.Type, out var value1))
                {
                    // Other capitols and cultural buildings grey out only their own type, and only
                    // when the type has a placement button.
                    DisableButtons((BuildingPrototype bt) => { return bt.Type == b.Type; });
                }
            }
            // Destruction and change of owner can give the button back.
            b.cbOnDestroy += OnBuildingDestory;
            b.cbOnFactionChange += OnBuildingChangeOwner;
        }
        else if (Prototypes.buildingPrototypes[b.Type].HasComponent<UnitTrainer>())
        {
            // A trainer building greys out its own type's button.
            if (b.Faction == Faction.LocalFaction)
            {
                DisableButtons((BuildingPrototype bt) => { return bt.Type == b.Type; });
            }
            b.cbOnDestroy += OnBuildingDestory;
            b.cbOnFactionChange += OnBuildingChangeOwner;
        }
        // The knowledge building type is the civilization prefix plus _Knowledge_Creator.
        if (b.Faction == Faction.LocalFaction && b.Type == b.Faction.civilization + "_Knowledge_Creator")
        {
            // A finished building enables research at once; an unfinished one waits for its
            // completion event.
            if (b.complete)
            {
                EnableResearch(b);
            }
            else
            {
                b.cbOnComplete += EnableResearch;
            }
        }
    }

    /// <summary>
    /// Enables the research tab (child 2) and watches this building for destruction.
    /// </summary>
    private void EnableResearch(Building b)
    {
        // The completion handler is removed so it runs once.
        b.cbOnComplete -= EnableResearch;
        viewTabs.GetChild(2).GetComponent<Button>().interactable = true;
        b.cbOnDestroy += DisableResearch;
    }

    /// <summary>
    /// On destruction, keeps the research tab only if the faction has another finished building of
    /// the same type.
    /// </summary>
    private void DisableResearch(Building b)
    {
        bool hasLibrary = false;
        // Looks through the faction's buildings, skipping the destroyed one.
        b.Faction.myBuildings.Iterate((Building tmp) =>
        {
            if (tmp != b && tmp.complete && tmp.Type == b.Type)
            {
                hasLibrary = true;
                return;
            }
        });
        // Without another such building the tab is disabled.
        if (!hasLibrary)
        {
            viewTabs.GetChild(2).GetComponent<Button>().interactable = false;
        }
        // The handler is removed from the destroyed building.
        b.cbOnDestroy -= DisableResearch;
    }

    /// <summary>
    /// Gives back buttons greyed out by OnBuildingCreated when the local faction loses the
    /// building, and always detaches the handlers.
    /// </summary>
    private void OnBuildingDestory(Building b)
    {
        if (b.Faction == Faction.LocalFaction)
        {
            // Losing either culture building enables both buttons.
            if (b.Type == "HUMAN_Culture_Good1" || b.Type == "HUMAN_Culture_Evil1")
            {
                EnableButtons((BuildingPrototype bt) => { return bt.Type == "HUMAN_Culture_Good1" || bt.Type == "HUMAN_Culture_Evil1"; });
            }
            else if (b.classification == BuildingClass.Capitol)
            {
                // Destroying a Capitol enables every Capitol button, while creating one
                // disabled only its own type.
                EnableButtons((BuildingPrototype bt) => { return bt.classification == b.classification; });
            }
            else if (b.IsCultural() || Prototypes.buildingPrototypes[b.Type].HasComponent<UnitTrainer>())
            {
                EnableButtons((BuildingPrototype bt) => { return bt.Type == b.Type; });
            }
        }
        // Handlers are removed for any faction's building.
        b.cbOnDestroy -= OnBuildingDestory;
        b.cbOnFactionChange -= OnBuildingChangeOwner;
    }

    /// <summary>
    /// A building moving away from the local faction enables its buttons again; one moving to it
    /// greys them out, with the same groups as creation and destruction.
    /// </summary>
    private void OnBuildingChangeOwner(Building b, Faction prevFaction)
    {
        // Losing the building: same enabling rules as OnBuildingDestory.
        if (prevFaction == Faction.LocalFaction)
        {
            if (b.Type == "HUMAN_Culture_Good1" || b.Type == "HUMAN_Culture_Evil1")
            {
                EnableButtons((BuildingPrototype bt) => { return bt.Type == "HUMAN_Culture_Good1" || bt.Type == "HUMAN_Culture_Evil1"; });
            }
            else if (b.classification == BuildingClass.Capitol)
            {
                EnableButtons((BuildingPrototype bt) => { return bt.classification == b.classification; });
            }
            else if (b.IsCultural() || Prototypes.buildingPrototypes[b.Type].HasComponent<UnitTrainer>())
            {
                EnableButtons((BuildingPrototype bt) => { return bt.Type == b.Type; });
            }

        }
        else if (b.Faction == Faction.LocalFaction)
        {
            // Gaining the building: the capitol branch greys out every capitol button, not only
            // the type gained.
            if (b.Type == "HUMAN_Culture_Good1" || b.Type == "HUMAN_Culture_Evil1")
            {
                DisableButtons((BuildingPrototype bt) => { return bt.Type == "HUMAN_Culture_Good1" || bt.Type == "HUMAN_Culture_Evil1"; });
            }
            else if (b.classification == BuildingClass.Capitol)
            {
                DisableButtons((BuildingPrototype bt) => { return bt.classification == b.classification; });
            }
            else if (b.IsCultural() || Prototypes.buildingPrototypes[b.Type].HasComponent<UnitTrainer>())
            {
                DisableButtons((BuildingPrototype bt) => { return bt.Type == b.Type; });
            }
        }
    }

    /// <summary>
    /// Enables every building button whose prototype matches and restores its icon to white.
    /// </summary>
    private void EnableButtons(Func<BuildingPrototype, bool> iterator)
    {
        // Nothing to do when the placement menu was never built.
        if (placeableObjects == null)
        {
            return;
        }
        foreach (string key in placeableObjects.Keys)
        {
            // Tilework keys have no building prototype and are skipped, and so are buttons that
            // have been destroyed.
            if (placeableObjects[key] && Prototypes.buildingPrototypes.TryGetValue(key, out BuildingPrototype value))
            {
                if (iterator(value))
                {
                    placeableObjects[key].interactable = true;
                    // Includes inactive children so hidden buttons are restyled too.
                    placeableObjects[key].GetComponentsInChildren<Image>(true)[1].color = Color.white;
                }
            }
        }
    }

    /// <summary>
    /// Mirror of EnableButtons: matching buttons become non-interactable with a dark grey icon.
    /// </summary>
    private void DisableButtons(Func<BuildingPrototype, bool> iterator)
    {
        if (placeableObjects == null)
        {
            return;
        }
        foreach (string key in placeableObjects.Keys)
        {
            if (placeableObjects[key] && Prototypes.buildingPrototypes.TryGetValue(key, out BuildingPrototype value))
            {
                if (iterator(value))
                {
                    placeableObjects[key].interactable = false;
                    // Same grey as finished objectives.
                    placeableObjects[key].GetComponentsInChildren<Image>(true)[1].color = new Color(0.33f, 0.33f, 0.33f);
                }
            }
        }
    }

    /// <summary>
    /// Hides the button for an object the faction can no longer use; null hides every train and
    /// placement button.
    /// </summary>
    private void DisableObject(Faction myFaction, string obj)
    {
        // null stands for all objects.
        if (obj == null) //Disable view groups
        {
            foreach (GameObject go in trainUnitBtns.Values)
            {
                go.SetActive(false);
            }

            if (placeableObjects != null)
            {
                foreach (Button building in placeableObjects.Values)
                {
                    building.gameObject.SetActive(false);
                }
            }
        }
        else
        {
            // Train buttons are checked before placement buttons; a name found in neither is
            // ignored.
            if (trainUnitBtns.TryGetValue(obj, out GameObject unitBtn))
            {
                unitBtn.SetActive(false);
            }
            else if (placeableObjects != null && placeableObjects.TryGetValue(obj, out Button buildingBtn))
            {
                buildingBtn.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Mirror of DisableObject that shows buttons again; null shows every train and placement
    /// button, including ones hidden for other reasons.
    /// </summary>
    private void EnableObject(Faction myFaction, string obj)
    {
        if (obj == null) //Enable view groups
        {
            foreach (GameObject go in trainUnitBtns.Values)
            {
                go.SetActive(true);
            }

            if (placeableObjects != null)
            {
                foreach (Button building in placeableObjects.Values)
                {
                    building.gameObject.SetActive(true);
                }
            }
        }
        else
        {
            if (trainUnitBtns.TryGetValue(obj, out GameObject unitBtn))
            {
                unitBtn.SetActive(true);
            }
            else if (placeableObjects != null && placeableObjects.TryGetValue(obj, out Button buildingBtn))
            {
                buildingBtn.gameObject.SetActive(true);
            }
        }
    }

    //---Dialogue---
    private void StartDialogue()
    {
        // Opens the window only if it is closed; further dialogue while it is open is shown
        // through ProgressDialogue.
        if (!dialogueWindow.activeSelf)
        {
            UpdateDialogue();
            dialogueWindow.SetActive(true);
        }
    }

    /// <summary>
    /// Call this after the paused state has been turned off
    /// </summary>
    /// <returns></returns>
    private bool UpdateDialogue()
    {
        // Returns false when no dialogue is left, which ProgressDialogue uses to close the window.
        Dialogue currentDialogue = World.me.GetCurrentDialogue();
        if (currentDialogue == null)
        {
            return false;
        }
        // Narrator in prettyHexCode colour on the first line and the text below; a missing string
        // gives an empty part.
        dialogueText.text = $"<color=#{ prettyHexCode }>{ World.me.FindString(currentDialogue.narrator)?.getValue() }</color>\n{ World.me.FindString(currentDialogue.text)?.getValue() }";
        // The portrait may come back null, leaving the image without a sprite.
        dialoguePortrait.sprite = SpriteStore.getPortrait(currentDialogue.portrait);
        return true;
    }

    /// <summary>
    /// Space or a button ends the current dialogue and shows the next; with none left the window
    /// closes.
    /// </summary>
    public void ProgressDialogue()
    {
        // The current dialogue is removed before asking for the next.
        World.me.DestroyDialogue();
        if (!UpdateDialogue())
        {
            dialogueWindow.SetActive(false);
        }
    }

    //---Diplomacy view---
    private void InitDiplomacyView()
    {
        // Builds a profile for every used faction except the local one: name or numbered
        // placeholder, portrait, team colour, id and interaction costs.
        for (int i = 0; i < Faction.UsedFactions.Count; i++)
        {
            Faction f = Faction.UsedFactions[i];
            // The profile is only filled if the prefab carries a DiplomacyProfile.
            if (f.Id != Faction.localFactionId && Instantiate(diplomacyProfilePrefab, diplomacyProfileContainer).TryGetComponent<DiplomacyProfile>(out DiplomacyProfile component))
            {
                // Unnamed factions show the player_X text with their id.
                if (string.IsNullOrEmpty(f.name))
                {
                    component.title.text = TextTable.getValue("player_X").Replace("<X>", f.Id.ToString());
                }
                else
                {
                    component.title.text = f.name;
                }
                // Factions without a character icon show the Unknown portrait.
                if (f.character.icon == null)
                {
                    component.portrait.sprite = SpriteStore.getPortrait("Unknown");
                }
                else
                {
                    component.portrait.sprite = SpriteStore.getPortrait(f.character.icon);
                }
                // Team colour is shown through a shared material indexed by the faction's colour.
                component.color.material = GameObjectController._teamColors[f.color];
                component.id = f.Id;
                for (int j = 0; j < component.costs.Length; j++)
                {
                    // Cost slot j shows the cost for interaction type j + 1, so slot 0 is type 1.
                    component.costs[j].text = Constants.GetPromptInteractionKnowledgeCost(Faction.LocalFaction, Faction.AllFactions[f.Id], (InteractionType)(j + 1)).ToString();
                }
            }
        }
    }

    /// <summary>
    /// Passes the clicked profile's target and interaction type on.
    /// </summary>
    private void OnInteractionBtnClicked(int targetId, InteractionType type)
    {
        cbInteractWith?.Invoke(targetId, type);
    }

    /// <summary>
    /// Shows the prompt for an interaction another faction sent and starts the 10 s answer timer.
    /// </summary>
    private void OnInteractionDialogueShown(Faction source, InteractionType type)
    {
        // Skirmish and Unally are accepted immediately without a dialogue.
        if (type == InteractionType.Skirmish || type == InteractionType.Unally) //shouldn't happen normally
        {
            cbFinishInteraction?.Invoke(true);
            return;
        }
        diplomacyInteractionDialogue.SetActive(true);
        // The sender's name is tinted with its team colour and put in place of <X>.
        diplomacyInteractionText.text = TextTable.getValue($"interaction_{(int)type}MSG").Replace("<X>", $"<color=#{ Faction.GetTeamColorHexCode(source.color) }>{ source.name }</color>");
        diplomacyInteractionDenyCost.text = TextTable.getValue($"interaction_Cost").Replace("<X>", Constants.GetDenyInteractionKnowledgeCost(Faction.LocalFaction, type).ToString());
        // The cost label's parent is hidden right after being filled.
        diplomacyInteractionDenyCost.transform.parent.gameObject.SetActive(false);
        // Deny is clickable only when knowledge covers the deny cost; Update keeps re-checking it
        // while the timer runs.
        diplomacyInteractionDeny.interactable = Faction.LocalFaction.Knowledge >= Constants.GetDenyInteractionKnowledgeCost(Faction.LocalFaction, type);
        // Update accepts automatically when this reaches zero.
        InteractionTimeLeft = 10f;
    }

    /// <summary>
    /// Button handler and timeout path: closes the dialogue and raises cbFinishInteraction with the
    /// answer.
    /// </summary>
    public void OnInteractionDialogueAnswer(bool accept)
    {
        diplomacyInteractionDialogue.SetActive(false);
        cbFinishInteraction?.Invoke(accept);
    }

    /// <summary>
    /// Shows one row per declaration, up to the number of rows; unused rows are hidden.
    /// </summary>
    private void OnUpdateDeclarations(Faction localFaction, List<Declaration> declarations)
    {
        for (int i = 0; i < declarationGos.Length; i++)
        {
            // Rows past the declaration count are hidden.
            if (i >= declarations.Count)
            {
                declarationGos[i].SetActive(false);
                continue;
            }
            // Name and colour are set only when a row is newly shown; rows already visible keep
            // theirs.
            if (!declarationGos[i].activeSelf)
            {
                declarationGos[i].SetActive(true);
                Faction f = Faction.AllFactions[declarations[i].from];
                declarationNames[i].text = f.name;
                declarationNames[i].color = Faction.MinimapColors[f.color];
            }
            // The progress text is refreshed on every update.
            declarationTimers[i].text = declarations[i].GetProgress().ToString();
        }
    }

    /// <summary>
    /// id identifies the declaration to delay.
    /// </summary>
    public void DelayDeclaration(int id)
    {
        cbDelayDeclaration?.Invoke(id);
    }
}
