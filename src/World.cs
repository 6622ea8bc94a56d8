using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;
using Valritec.Triggers;
using Valritec.Navmesh;
using String = Valritec.Triggers.String;


/// <summary>
/// Serves as the root of the game object tree. Most methods in the game interact with World in some way. World alters the tile world and creates all entites.
/// </summary>
public class World : MonoBehaviour
{
	/// <summary>
	/// The default tile type.
	/// </summary>
	public static TileType defaultTile = TileType.GrassyDirt;  // The default tile type

	/// <summary>
	/// Gets or sets the width of the tilemap.
	/// </summary>
	public static byte Width = 2;// Serialized campaign values

	/// <summary>
	/// Gets or sets the height of the tilemap.
	/// </summary>
	public static byte Height = 2;

	/// <summary>
	/// The save.
	/// </summary>
	public static SavedGame save;  // Used to load from a save

	/// <summary>
	/// The data.
	/// </summary>
	public static UnifiedData data;  // Used to load data from a host

	/// <summary>
	/// The is edit mode.
	/// </summary>
	public static bool isEditMode;  // Whether the world is beginning in edit mode

	/// <summary>
	/// The is multiplayer.
	/// </summary>
	public static bool isMultiplayer;

	/// <summary>
	/// The me instance, for any script to access.
	/// </summary>
	public static World me;

	/// <summary>
	/// The win condition.
	/// </summary>
	private WinCondition winCondition;  // Flags for victory

	/// <summary>
	/// The difficulty.
	/// </summary>
	private Difficulty difficulty;  // Selected difficulty

	/// <summary>
	/// Gets or sets the current game tick.
	/// </summary>
	[HideInInspector]
	public int gameTick;  // The current tick (incremented 20 times per second)
	
	/// <summary>
	/// Gets or sets a value indicating whether World.Update exits early (and by extension, game progression is halted).
	/// </summary>
	/// <value><c>true</c> if paused; otherwise, <c>false</c>.</value>
	[HideInInspector]
	public bool paused;

	/// <summary>
	/// The local speed.
	/// </summary>
	[HideInInspector]
	public float localSpeed = 1f;  // Local speed is used in editor use cases

	/// <summary>
	/// Gets or sets a value indicating whether maps are battle only -> all dialogue (including the root dialogue) is suppressed
	/// </summary>
	/// <value><c>true</c> if this instance is a battle; otherwise, <c>false</c>.</value>
	[HideInInspector]
	public bool battleOnly;

	/// <summary>
	/// The grid.
	/// </summary>
	[SerializeField]
	private Grid grid;

	/// <summary>
	/// The event defines.
	/// </summary>
	[SerializeField]
	private TextAsset eventDefines;  // Serialized groups

	/// <summary>
	/// The graph.
	/// </summary>

	// Singletons
	public PathfindGraph graph;

	/// <summary>
	/// The cam ctrl.
	/// </summary>
	public CameraController camCtrl;  // The world camera controller

	/// <summary>
	/// The influence map.
	/// </summary>
	public InfluenceMap influenceMap;

	/// <summary>
	/// The build spots.
	/// </summary>
	public BuildSpots buildSpots;

	/// <summary>
	/// The nav mesh.
	/// </summary>
	public NavMesh navMesh;

	/// <summary>
	/// The id manager.
	/// </summary>
	public IdManager idManager;

	/// <summary>
	/// The event manager.
	/// </summary>
	public EventManager eventManager;

	/// <summary>
	/// The fog manager.
	/// </summary>
	public FogManager fogManager;

	/// <summary>
	/// The pathfind manager.
	/// </summary>
	public PathfindManager pathfindManager;

	/// <summary>
	/// The market manager.
	/// </summary>
	public MarketManager marketManager;

	/// <summary>
	/// Keep track of entities that need to be updated.
	/// </summary>
	public static List<WeakReference> allProjectiles;	// All projectiles currently in flight
	/// <summary>
	/// The all deliveries.
	/// </summary>
	public static List<WeakReference> allDeliveries;	// All wares being delivered
	/// <summary>
	/// The all widgets.
	/// </summary>
	public static List<WeakReference> allWidgets;

	/// <summary>
	/// Gets or sets a list of all dead units.
	/// </summary>
	public List<Unit> corpses = new List<Unit>();

	/// <summary>
	/// The clear references.
	/// </summary>
	private float clearReferences = 20f;  // Editor only timer for updated weak references

	/// <summary>
	/// The tiles.
	/// </summary>
	// Tile map vars
	private Tile[] tiles;

	/// <summary>
	/// The width.
	/// </summary>
	public int width, height;

	/// <summary>
	/// The lakes.
	/// </summary>
	private List<Lake> lakes;

	/// <summary>
	/// The effects.
	/// </summary>
	private List<Effect> effects;

	/// <summary>
	/// The triggers.
	/// </summary>
	// Triggers seem intrinic to World
	private List<Trigger> triggers;

	/// <summary>
	/// The variables.
	/// </summary>
	private List<Variable> variables;

	/// <summary>
	/// The strings.
	/// </summary>
	private List<String> strings;

	/// <summary>
	/// The dialogues.
	/// </summary>
	private List<Dialogue> dialogues;

	/// <summary>
	/// The display name.
	/// </summary>
	private String displayName;

	/// <summary>
	/// The description.
	/// </summary>
	private String description;

	/// <summary>
	/// The weather.
	/// </summary>
	private Weather _weather;

	/// <summary>
	/// The accumulated time.
	/// </summary>
	private float accumulatedTime = 0;

	/// <summary>
	/// The notifications on.
	/// </summary>
	private bool notificationsOn = true;  // Mute button should prevent these from updating

	#region Data Accessors

	/// <summary>
	/// Determines the MP fire serverity modifier for a given difficulty.
	/// </summary>
	/// <returns>The modifier.</returns>
	/// <param name="difficulty">Difficulty.</param>
	public static float FireModifier(Difficulty difficulty)
	{
		// Drought doubles the fire base value before the difficulty scaling: drought on Hard gives
		// 2 × 1.5 = 3. With no world present, no weather is applied.
		float baseModifier = me == null ? 1f : me._weather == Weather.Drought ? 2f : 1f;

		switch (difficulty)
		{
			case Difficulty.Peaceful:
				return 0f;
			case Difficulty.Easy:
				return baseModifier / 2f;
			case Difficulty.Hard:
				return baseModifier * 1.5f;
			case Difficulty.Extreme:
				return baseModifier * 2f;
			default:
				return baseModifier;
		}
	}

	/// <summary>
	/// Determines the MP fire severity modifier for the current difficulty.
	/// </summary>
	/// <returns>The modifier.</returns>
	public float FireModifier()
	{
		return FireModifier(difficulty);
	}

	/// <summary>
	/// Determines the SP fire serverity modifier for a given difficulty.
	/// </summary>
	/// <returns>The modifier.</returns>
	/// <param name="difficulty">Difficulty.</param>
	public static float DiseaseModifier(Difficulty difficulty)
	{
		switch (difficulty)
		{
			case Difficulty.Peaceful:
				return 0f;
			case Difficulty.Easy:
				return 0.5f;
			case Difficulty.Hard:
				return 1.5f;
			case Difficulty.Extreme:
				return 2f;
			default:
				return 1f;
		}
	}

	/// <summary>
	/// Determines the SP fire server modifier for this difficulty.
	/// </summary>
	/// <returns>The modifier.</returns>
	public float DiseaseModifier()
	{
		return DiseaseModifier(difficulty);
	}

	/// <summary>
	/// Determines if this world has a given win condition flag.
	/// </summary>
	/// <returns><c>true</c> if the world has the given win condition flag; otherwise, <c>false</c>.</returns>
	public bool HasWinCondition(WinCondition flag)
	{
		// All bits of the given flag must be set. A combined flag matches only when every part is
		// present.
		return (winCondition & flag) == flag;
	}

	/// <summary>
	/// Determines the tile at a given World coordinate.
	/// </summary>
	/// <returns>The tile.</returns>
	/// <param name="coord">Coord.</param>
	public Tile VectorToTile(Vector3 coord)
	{
		Vector3Int loc = grid.WorldToCell(coord);

		return GetTile(loc.x, loc.y);
	}

	/// <summary>
	/// Determines the tilemap grid vector at a given World coordinate.
	/// </summary>
	/// <returns>The to location.</returns>
	/// <param name="coord">Coord.</param>
	public Vector3Int VectorToLocation(Vector3 coord)
	{
		return grid.WorldToCell(coord);
	}

	/// <summary>
	/// Gets or sets the current weather.
	/// </summary>
	/// <value>The weather.</value>
	public Weather Weather
	{
		get { return _weather; }
		set
		{
			// Listeners are notified only when the weather actually changes.
			if (_weather != value)
			{
				_weather = value;
				List<Tile> lightningTiles = new List<Tile>();

				if (_weather == Weather.Raining)
				{
					for (int y = 0; y < height; y += 8)
					{
						for (int x = 0; x < width; x += 8)
						{
							// During rain, one tile every 8 in each direction is collected as a
							// lightning candidate. A 64×64 map gives 64 tiles. Other weather sends
							// an empty list.
							lightningTiles.Add(tiles[getTileIndex(x, y)]);
						}
					}
				}

				cbOnChangeWeather?.Invoke(_weather, lightningTiles);
			}
		}
	}

	/// <summary>
	/// Determines the 1D index for a given 2D grid location.
	/// </summary>
	/// <returns>The tile index.</returns>
	/// <param name="x">The x coordinate.</param>
	/// <param name="y">The y coordinate.</param>
	private int getTileIndex(int x, int y)
	{
		// Tiles are stored column by column: x selects a block of `height` entries and y is added
		// inside it. With height 64, tile (2,5) lands at index 2*64+5 = 133.
		return x * height + y;
	}

	#endregion // Data Accessors

	#region Load Methods

	/// <summary>
	/// Initialize this instance.
	/// </summary>
	private void Awake()
		{
			me = this;	// Begin singleton pattern

			// A saved game carries its own map data, which takes precedence over any host data.
			if (save != null)
			{
				data = save.unifiedData;
			}

			UnifiedData ud = data;
			ObjectData od = ud?.objectData;

			// With no loaded data, the map size is the static Width/Height in blocks of 32 tiles,
			// so 2×2 gives a 64×64 map. Loaded data provides the exact tile counts instead.
			width = ud == null ? World.Width * 32 : ud.metaData.width;
			height = ud == null ? World.Height * 32 : ud.metaData.height;
			tiles = new Tile[width * height];

			if (ud == null)
			{
				for (int x = 0; x < width; x++)
				{
					for (int y = 0; y < height; y++)
					{
						int index = getTileIndex(x, y);

						tiles[index] = new Tile(defaultTile, x, y, Geometry.TilePosX(x, y), Geometry.TilePosY(x, y));

						// About 65% of generated tiles get variation 0. The rest get 1, 2 or 3,
						// because Random.Range with ints excludes its upper bound.
						if (UnityEngine.Random.value <= 0.65f)
						{
							tiles[index].variation = 0;
						}
						else
						{
							tiles[index].variation = (byte)UnityEngine.Random.Range(1, 4);
						}
					}
				}
			}
			else
			{
				// Only tiles listed in the saved data are created. Any index that is not listed
				// stays null in `tiles`.
				for (int i = 0; i < od.tiles.Count; i++)
				{
					int x = od.tiles[i].x;
					int y = od.tiles[i].y;

					tiles[getTileIndex(x, y)] = new Tile(od.tiles[i].type, x, y, Geometry.TilePosX(x, y), Geometry.TilePosY(x, y))
					{
						variation = od.tiles[i].variation
					};
				}

				battleOnly = ud.metaData.battleOnly;
				displayName = ud.metaData.displayName;
				description = ud.metaData.description;
			}

			// Factions are created before the managers and before Start runs, because Start looks
			// up Faction.AllFactions by the saved faction ids.
			CreateFactions();

			idManager = new IdManager();
			pathfindManager = new PathfindManager();

			marketManager = new MarketManager();

			fogManager = new FogManager();

			if (!isMultiplayer)
			{
				Destroy(GameObject.Find("WAITING_0"));
				Destroy(GameObject.Find("WAITING_1"));
			}
		}

	/// <summary>
	/// Start this instance.
	/// </summary>
	private void Start()
	{
		try
		{
			ObjectData od = data?.objectData;

			allWidgets = new List<WeakReference>();
			allDeliveries = new List<WeakReference>();
			allProjectiles = new List<WeakReference>();

			if (od == null)
			{
				graph = new PathfindGraph(tiles);
				effects = new List<Effect>();

				triggers = new List<Trigger>();
				variables = new List<Variable>();
				strings = new List<String>();
				dialogues = new List<Dialogue>();

				FindObjectOfType<Minimap>().Init(null, null, null, null);
			}
			else
			{
				winCondition = data.metaData.winCondition;
				difficulty = data.metaData.difficulty;

				graph = new PathfindGraph(tiles);
				effects = new List<Effect>();

				triggers = od.triggers;
				variables = od.variables;
				strings = od.strings;
				dialogues = new List<Dialogue>();

				List<Widget> widget_list = new List<Widget>();
				List<Building> building_list = new List<Building>();
				List<Unit> unit_list = new List<Unit>();
				List<Unit> open_list = new List<Unit>();
				List<Doodad> doodad_list = new List<Doodad>();
				List<Tilework> tilework_list = new List<Tilework>();

				if (od.dialogues != null)
				{
					for (int i = 0; i < od.dialogues.Count; i++)
					{
						CreateDialogue(od.dialogues[i]);
					}
				}

				if (isEditMode)
				{
					EditorController.me.Load(data.metaData);
				}

				// Each faction's character modifies the faction before any buildings are loaded,
				// because those modifications are used while loading buildings.
				for (int i = 0; i < Faction.MaxFactionSlots; i++)
				{
					// These are used in loading buildings
					Faction.AllFactions[i].character.Modify(Faction.AllFactions[i]);
				}

				// Pre-populate with all Buildings
				for (int i = 0; i < od.buildings.Count; i++)
				{
					BuildingData buildingData = od.buildings[i];
					Building b;

					// The "STARTING_LOCATION" placeholder becomes a real starting base only during
					// play. In edit mode it is loaded like an ordinary building.
					if (buildingData.type == "STARTING_LOCATION" && !isEditMode)
					{
						Faction faction = Faction.AllFactions[buildingData.factionId];
						// The start is skipped for battle-only maps, for neutral factions, and for
						// human slots that no one plays (in single player a slot other than the
						// local one; in multiplayer a slot with no network player).
						if (battleOnly || faction.type == FactionType.Neutral || (faction.type == FactionType.Human && 
							((!isMultiplayer && Faction.LocalFaction != faction) || (isMultiplayer && NetworkManagerLOA.Room.GetPlayerWithFactionId(buildingData.factionId) == null))))
						{
							continue;
						}

						if (faction.type == FactionType.AI_Hard)
						{
							faction.Knowledge = 1000;
							faction.Coins = 5000;
						}
						else
						{
							faction.Knowledge = 250;
							faction.Coins = 500;
						}

						// The base is created already complete, from the civilization prefix plus
						// "_T3_Main".
						b = CreateBuilding(faction, faction.civilization + "_T3_Main", GetTile(buildingData.x, buildingData.y), buildingData.rotated, true);

						if (b == null)
						{
							Debug.LogError(faction);
							continue;
						}

						if (faction.type == FactionType.AI_Hard)
						{
							b.SetWareCount(Ware.Clothing, 100);
							b.SetWareCount(Ware.Furniture, 100);
							b.SetWareCount(Ware.Jewelry, 50);
						}

						// Starting timber and stone depend on the civilization: HUMAN gets 100/50,
						// ORC gets 50/100, and any other gets 75/75.
						if (faction.civilization == "HUMAN")
						{
							b.SetWareCount(Ware.Timber, 100);
							b.SetWareCount(Ware.Stones, 50);
						}
						else if (faction.civilization == "ORC")
						{
							b.SetWareCount(Ware.Timber, 50);
							b.SetWareCount(Ware.Stones, 100);
						}
						else
						{
							b.SetWareCount(Ware.Timber, 75);
							b.SetWareCount(Ware.Stones, 75);
						}

						if (faction.character.HasFoodType(Ware.Loaves))
						{
							b.SetWareCount(Ware.Loaves, 40);
						}

						if (faction.character.HasFoodType(Ware.Fish))
						{
							b.SetWareCount(Ware.Fish, 30);
						}

						if (faction.character.HasFoodType(Ware.Cabbages))
						{
							b.SetWareCount(Ware.Cabbages, 30);
						}

						if (faction.character.HasFoodType(Ware.Chestnuts))
						{
							b.SetWareCount(Ware.Chestnuts, 30);
						}

						// Three carriers and three female carriers are placed around the outside
						// tile. Rotated bases mirror the NW/W positions to NE/E.
						string unitType = faction.civilization + "_Carrier";
						open_list.Add(CreateUnit(faction, unitType, b.outsideTile));
						open_list.Add(CreateUnit(faction, unitType, b.rotated ? b.outsideTile.NorthEast() : b.outsideTile.NorthWest()));
						open_list.Add(CreateUnit(faction, unitType, b.outsideTile.SouthEast()));
						unitType = faction.civilization + "_Carrier-F";
						open_list.Add(CreateUnit(faction, unitType, b.outsideTile.SouthWest()));
						open_list.Add(CreateUnit(faction, unitType, b.rotated ? b.outsideTile.East() : b.outsideTile.West()));
						open_list.Add(CreateUnit(faction, unitType, b.outsideTile.South()));

						// Human factions get 4 garrisoned infantry and AI factions get 6. They are
						// placed on the building's own tile and registered as melee defenders.
						int numberOfUnits = faction.type == FactionType.Human ? 4 : 6;

						unitType = faction.civilization + "_T1_Infantry";

						Garrison b_garrison = b.GetComponent<Garrison>();

						for (int k = 0; k < numberOfUnits; k++)
						{
							Unit u = CreateUnit(faction, unitType, b.tile);
							u.hunger = 936000;
							b_garrison.RegisterMelee(u, true);
							u.Animation = "";
							open_list.Add(u);
						}

						// Extra escorts depend on the faction type. Humans and any type without
						// its own case get one T0 cavalry.
						switch (faction.type)
						{
							case FactionType.AI_Easy:
								open_list.Add(CreateUnit(faction, unitType, b.rotated ? b.outsideTile.NorthEast().NorthEast() : b.outsideTile.NorthWest().NorthWest()));
								unitType = faction.civilization + "_T1_Ranged";
								open_list.Add(CreateUnit(faction, unitType, b.rotated ? b.outsideTile.SouthWest().SouthWest() : b.outsideTile.SouthEast().SouthEast()));
								break;
							case FactionType.AI_Normal:
								unitType = faction.civilization + "_T1_Ranged";
								open_list.Add(CreateUnit(faction, unitType, b.rotated ? b.outsideTile.NorthEast().NorthEast() : b.outsideTile.NorthWest().NorthWest()));
								unitType = faction.civilization + "_T1_Ranged";
								open_list.Add(CreateUnit(faction, unitType, b.rotated ? b.outsideTile.SouthWest().SouthWest() : b.outsideTile.SouthEast().SouthEast()));
								unitType = faction.civilization + "_T1_Infantry";
								open_list.Add(CreateUnit(faction, unitType, b.rotated ? b.outsideTile.East().NorthEast() : b.outsideTile.West().NorthWest()));
								unitType = faction.civilization + "_T1_Infantry";
								open_list.Add(CreateUnit(faction, unitType, b.rotated ? b.outsideTile.South().SouthWest() : b.outsideTile.South().SouthEast()));
								break;
							case FactionType.AI_Hard:
								unitType = faction.civilization + "_T2_Ranged";
								open_list.Add(CreateUnit(faction, unitType, b.rotated ? b.outsideTile.NorthEast().NorthEast() : b.outsideTile.NorthWest().NorthWest()));
								unitType = faction.civilization + "_T2_Ranged";
								open_list.Add(CreateUnit(faction, unitType, b.rotated ? b.outsideTile.SouthWest().SouthWest() : b.outsideTile.SouthEast().SouthEast()));
								unitType = faction.civilization + "_T2_Infantry";
								open_list.Add(CreateUnit(faction, unitType, b.rotated ? b.outsideTile.East().NorthEast() : b.outsideTile.West().NorthWest()));
								open_list[open_list.Count - 1].hunger = 936000;
								unitType = faction.civilization + "_T2_Infantry";
								open_list.Add(CreateUnit(faction, unitType, b.rotated ? b.outsideTile.South().SouthWest() : b.outsideTile.South().SouthEast()));
								open_list[open_list.Count - 1].hunger = 936000;
								break;
							default:
								unitType = faction.civilization + "_T0_Cavalry";
								open_list.Add(CreateUnit(faction, unitType, b.rotated ? b.outsideTile.NorthEast().NorthEast() : b.outsideTile.NorthWest().NorthWest()));
								open_list[open_list.Count - 1].hunger = 936000;
								break;
						}

						string roadType = "Trail";
						tilework_list.Add(CreateTilework(faction, roadType, b.outsideTile, true));
						tilework_list.Add(CreateTilework(faction, roadType, b.rotated ? b.outsideTile.NorthEast() : b.outsideTile.NorthWest(), true));
						tilework_list.Add(CreateTilework(faction, roadType, b.outsideTile.SouthEast(), true));
						tilework_list.Add(CreateTilework(faction, roadType, b.outsideTile.SouthWest(), true));
						tilework_list.Add(CreateTilework(faction, roadType, b.rotated ? b.outsideTile.East() : b.outsideTile.West(), true));
						tilework_list.Add(CreateTilework(faction, roadType, b.outsideTile.South(), true));
					}
					else
					{
						b = CreateBuilding(Faction.AllFactions[buildingData.factionId], buildingData.type, GetTile(buildingData.x, buildingData.y), 
							buildingData.rotated, buildingData.complete, buildingData.lifeTimer, buildingData);
					}

					if (b != null)
					{
						building_list.Add(b);
						widget_list.Add(b);

						int severity = od.buildings[i].fireSeverity;

						if (severity > 0)
						{
							b.ChangeFireSeverity(severity);
						}
					}
					else
					{
						Debug.LogError(string.Format("Failed to load building ({0}; {1},{2}", od.buildings[i].type, od.buildings[i].x, od.buildings[i].y));
					}
				}

				// Pre-populate with all Doodads
				// Note: decorations aren't necessarily only decorative anymore.  Abstraction was rough.
				for (int i = 0; i < od.doodads.Count; i++)
				{
					Doodad d = CreateDoodad(od.doodads[i]);

					if (d != null)
						doodad_list.Add(d);
					else
						Debug.LogError(string.Format("Failed to load doodad ({0}; {1},{2}", od.doodads[i].type, od.doodads[i].x, od.doodads[i].y));
				}

				// And then all Treasures...
				for (int i = 0; i < od.treasures.Count; i++)
				{
					Doodad d = CreateDoodad(od.treasures[i]);

					if (d != null)
						doodad_list.Add(d);
					else
						Debug.LogError(string.Format("Failed to load doodad ({0}; {1},{2}", od.doodads[i].type, od.doodads[i].x, od.doodads[i].y));
				}

				// Pre-populate with all Tilework
				for (int i = 0; i < od.tileworks.Count; i++)
				{
					TileworkData tileData = od.tileworks[i];
					Tilework t = CreateTilework(Faction.AllFactions[tileData.factionId], tileData.type, GetTile(tileData.x, tileData.y),
							tileData.complete, tileData.lifeTimer, tileData);

					if (t != null)
					{
						tilework_list.Add(t);
						widget_list.Add(t);
					}
					else
					{
						Debug.LogError(string.Format("Failed to load tilework ({0}; {1},{2}", od.tileworks[i].type, od.tileworks[i].x, od.tileworks[i].y));
					}
				}

				// Pre-populate with all Units
				for (int i = 0; i < od.units.Count; i++)
				{
					UnitData unitData = od.units[i];
					Unit u = CreateUnit(Faction.AllFactions[unitData.factionId], unitData.type, GetTile(unitData.x, unitData.y), unitData.lifeTimer, unitData);

					if (u != null)
					{
						unit_list.Add(u);
						widget_list.Add(u);
					}
					else
					{
						Debug.LogError(string.Format("Failed to load unit ({0}; {1},{2}", od.units[i].type, od.units[i].x, od.units[i].y));
					}
				}

				// Set open-stance for new pawns
				for (int i = 0; i < open_list.Count; i++)
				{
					open_list[i].hunger = 936000;
					// Every starting unit is set to full hunger and faces SE when its faction's
					// capitol is rotated, otherwise SW.
					open_list[i].Direction = open_list[i].Faction.myBuildings.Capitol?.rotated == true ? Direction.SE : Direction.SW;
				}

				// Initialize signposts
				for (int i = 0; i < od.signposts.Count; i++)
				{
					CreateSignpost(od.signposts[i]);
				}

				// Initalize any projectiles and deliveries, save load specific code
				if (!isEditMode)
				{
					if (save != null)
					{
						for (int i = 0; i < save.projectiles.Count; i++)
						{
							CreateProjectile(save.projectiles[i]);
						}
					}

					List<DeliveryData> deliveries = save == null ? null : save.deliveries;

					for (int i = 0; i < unit_list.Count; i++)
					{
						// PostLoad takes the saved record with the unit's own id, so a unit that
						// failed to load and is left out of unit_list shifts no other unit.
						unit_list[i].PostLoad(od.units.Find(d => d.id == unit_list[i].Id), deliveries, widget_list, tilework_list, doodad_list);
					}

					// The influence map is built only in play mode, after all doodads and
					// buildings exist.
					influenceMap = new InfluenceMap(this, doodad_list, building_list);
				}

				for (int i = 0; i < Faction.MaxFactionSlots; i++)
				{
					// One NavMesh is shared by all factions, and it is created only when at least
					// one slot is AI.
					if (Faction.AllFactions[i].type >= FactionType.AI_Easy)
					{
						navMesh = new NavMesh();
						break;
					}
				}

				// Create a list of lakes and road networks
				lakes = new List<Lake>();

				// This scan runs only for loaded data, so lakes and road networks are never built
				// for a default-generated map.
				for (int i = 0; i < tiles.Length; i++)
				{
					Tile t = tiles[i];

					if (t.IsWater())
					{
						bool tileIgnore = false;

						if (lakes.Count > 0)
						{
							for (int j = 0; j < lakes.Count; j++)
							{
								if (lakes[j].tiles.Contains(t))
								{
									tileIgnore = true;
									break;
								}
							}
						}

						if (!tileIgnore)
						{
							// Held in the lake
							List<Tile> lakeCandidates = new List<Tile>();

							// Adjacency checks
							List<Tile> queue = new List<Tile>();

							queue.Add(t);

							bool mapCollisionAdjacency = false;

							// Depth-first flood over water tiles. A null neighbour means the body
							// of water touches the map edge, and the Lake records this.
							while (queue.Count > 0)
							{
								Tile temp = queue[queue.Count - 1];
								lakeCandidates.Add(temp);
								queue.Remove(temp);

								Tile[] neighbours = temp.GetNeighbours();

								for (int k = 0; k < neighbours.Length; k++)
								{
									if (neighbours[k] == null)
									{
										mapCollisionAdjacency = true;
									}
									else if (neighbours[k].IsWater() && !queue.Contains(neighbours[k]) && !lakeCandidates.Contains(neighbours[k]))
									{
										queue.Add(neighbours[k]);
									}
								}
							}

							// Water regions smaller than 4 tiles are not registered as lakes.
							if (lakeCandidates.Count >= 4)
							{
								lakes.Add(new Lake(lakeCandidates, mapCollisionAdjacency));
							}
						}
					}
					
					// Roads that already have a network were reached through an earlier
					// RoadNetwork, so only unassigned road tiles start a new one.
					if (t.IsRoad() && t.roadNetwork == null) 
					{
						new RoadNetwork(t);
					}
				}

				FindObjectOfType<Minimap>().Init(unit_list.Concat(open_list).ToList(), building_list, tilework_list, doodad_list);

				if (!isEditMode)
				{
					// Triggers subscribe first and then fire once, on a fresh map only. A save
					// resumes trigger state without re-firing, and buildings that are already
					// complete announce themselves only on a fresh map.
					IterateTriggers(trig => trig.Subscribe());

					if (save == null)
					{
						IterateTriggers(trig => trig.Fire());

						if (cbBuildingCompleted != null)
						{
							for (int i = 0; i < building_list.Count; i++)
							{
								if (building_list[i].complete)
								{
									cbBuildingCompleted(building_list[i]);
								}
							}
						}
					}
					else
					{
						// Setting the property instead of the field raises cbOnChangeWeather when
						// the saved weather differs from the current value.
						Weather = save.weather;

						if (save.effects != null)
						{
							for (int i = 0; i < save.effects.Count; i++)
							{
								CreateEffect(save.effects[i]);
							}
						}
					}
				}
			}

			if (!isEditMode)
			{
				eventManager = new EventManager(eventDefines);
			}

			// Avoid spawning hand prefab when in multiplayer since that stuff is handled by NetworkManagerLOA
			if (!isMultiplayer)
			{
				if (isEditMode)
				{
					Instantiate(Resources.Load("HandPrefabs/HandEditorPrefab"), transform);
				}
				else
				{
					Instantiate(Resources.Load("HandPrefabs/HandPrefab"), transform);

					for (int i = 0; i < Faction.MaxFactionSlots; i++)
					{
						if (Faction.AllFactions[i].type >= FactionType.AI_Easy)
						{
							Faction.AllFactions[i].SendMessage("BeginThoughts");
						}
					}
				}

				camCtrl.enabled = true;
			}
			else
			{
				// Multiplayer starts paused, and the hand prefab is not spawned for it.
				paused = true;
			}

			if (save != null)
			{
				for (int i = 0; i < Faction.MaxFactionSlots; i++)
				{
					// Each faction's saved state is applied last, after all the entities it may
					// refer to exist.
					Faction.AllFactions[i].PostLoad(save.factionData[i]);
				}
			}

			// Load data is cleared so that the next World does not reload the same map.
			data = null;
		}
		catch (Exception e)
		{
			// Any load failure quits the application, logs the exception, and rethrows it.
			Application.Quit();

			Debug.LogError("(" + e.Message + "),\n(" + e.StackTrace + ").");
			throw;
		}
	}

	/// <summary>
	/// Raises the destroy event.
	/// </summary>
	private void OnDestroy()
	{
		// This resets the static faction state so the next World starts clean.
		Faction.localFactionId = 0;
		Faction.AllFactions = null;
		Faction.UsedFactions = null;
		me = null;
	}

	#endregion // Load Methods

	#region Update Methods

	/// <summary>
	/// Clears the dead references from a given WeakReference list.
	/// </summary>
	/// <param name="references">References.</param>
	private void ClearDeadReferences(List<WeakReference> references)
	{
		int i = 0;

		while (i < references.Count)
		{
			if (!references[i].IsAlive)
			{
				references.RemoveAt(i);
			}
			else
			{
				++i;
			}
		}
	}

	/// <summary>
	/// Update this instance.
	/// </summary>
	private void Update()
	{
		// Returning here stops cbUpdate and the ticks together. Editor sessions and paused games
		// therefore never advance `gameTick`.
		if (isEditMode || paused)
		{
			return;
		}

		float deltaTime = Time.deltaTime * localSpeed;

		cbUpdate?.Invoke(deltaTime);

		if (Application.isEditor)
		{
			// This timer counts real frame time, not the scaled time, so dead weak references are
			// purged every 20 real seconds whatever the game speed is.
			clearReferences -= Time.deltaTime;

			if (clearReferences < 0)
			{
				clearReferences += 20f;
				ClearDeadReferences(allWidgets);
				ClearDeadReferences(allDeliveries);
				ClearDeadReferences(allProjectiles);
			}
		}

		// Multiplayer ticks are never run from this loop. `Tick` is public, so it is left to be
		// called from outside.
		if (!isMultiplayer)
		{
			// Time is scaled by `localSpeed` before it is banked, so a speed of 2 gives twice as
			// many ticks for the same real frame time.
			accumulatedTime += deltaTime;

			// Fixed-step loop: every 0.05 s of scaled time runs one Tick, which gives 20 ticks per
			// second. A 0.12 s frame runs two ticks and carries 0.02 s into the next frame. The
			// loop also checks `paused` so that a tick which opens a dialogue stops the ticks
			// still queued for this frame.
			while (accumulatedTime >= 0.05f && !paused)
			{
				Tick();
				accumulatedTime -= 0.05f;
			}
		}
	}

	/// <summary>
	/// Runs a game tick.
	/// </summary>
	public void Tick()
	{
		// Pending path requests are resolved before the tick counter moves, so cbTick listeners
		// see the paths belonging to this tick.
		pathfindManager.CalculatePathsOnMainThread();

		gameTick++;

		cbTick?.Invoke(gameTick);
	}

	/// <summary>
	/// Creates the factions.
	/// </summary>
	private void CreateFactions()
	{
		MetaData md = (data == null) ? null : data.metaData;
		// Two slots beyond MaxFactionSlots are kept for the neutral passive and neutral hostile
		// factions. They are initialised with ids Length-2 and Length-1; Faction.Initialize
		// stores every faction into AllFactions at its id.
		Faction.AllFactions = new Faction[Faction.MaxFactionSlots + 2];
		Faction.UsedFactions = new List<Faction>();

		if (md == null)
		{
			// With no metadata, slot 0 becomes the human and all other slots become None (unused). These
			// factions are not stored into UsedFactions in this branch.
			for (int i = 0; i < Faction.MaxFactionSlots; i++)
			{
				GameObject faction = new GameObject(string.Format("Faction {0}", i));
				faction.transform.SetParent(transform);
				Faction ft = faction.AddComponent<Faction>();
				ft.Initialize(i, i == 0 ? FactionType.Human : FactionType.None);
			}
		}
		else
		{
			for (int i = 0; i < Faction.MaxFactionSlots; i++)
			{
				GameObject faction = new GameObject(string.Format("Faction {0}", i));
				faction.transform.SetParent(transform);
				Faction ft;
				// AI factions (any type ordered at or above AI_Easy) always count as used. Human
				// and neutral slots count as used only in edit mode, when they are the local
				// faction in single player, or when a network player holds that faction id.
				if (md.factions[i].type >= FactionType.AI_Easy)
				{
					ft = faction.AddComponent<AIFaction>();
					Faction.UsedFactions.Add(ft);
				}
				else
				{
					ft = faction.AddComponent<Faction>();

					// `&&` binds tighter than `||`, so this reads as: edit mode, or (single player
					// and the local slot), or (multiplayer and a player owns slot i).
					if (isEditMode || (!isMultiplayer && Faction.localFactionId == i || isMultiplayer && NetworkManagerLOA.Room.GetPlayerWithFactionId(i) != null))
					{
						Faction.UsedFactions.Add(ft);
					}
				}

				Faction.AllFactions[i] = ft;
				ft.Initialize(i, md.factions[i].type);
				ft.Load(md.factions[i]);
			}
		}

		// Add two more factions for the sake of organization
		GameObject passive = new GameObject("Neutral Passive");
		passive.transform.SetParent(transform);
		Faction neutralPassive = passive.AddComponent<Faction>();
		neutralPassive.Initialize(Faction.AllFactions.Length - 2, FactionType.Neutral);

		GameObject hostile = new GameObject("Neutral Hostile");
		hostile.transform.SetParent(transform);
		Faction neutralHostile = hostile.AddComponent<Faction>();
		neutralHostile.Initialize(Faction.AllFactions.Length - 1, FactionType.Neutral);


		if (NetworkManagerLOA.Room != null)
		{
			for (int i = 0; i < NetworkManagerLOA.Room.Players.Count; i++)
			{
				// Each player's Steam name replaces the name of the faction object at that
				// player's FactionId.
				Faction.AllFactions[NetworkManagerLOA.Room.Players[i].FactionId].name = NetworkManagerLOA.Room.Players[i].SteamName;
			}
		}
	}
	#endregion // Update Methods

	#region Grid Managment

	/// <summary>
	/// Attempts to get the tile at a given x and y location.
	/// </summary>
	/// <returns><c>true</c>, if the tile was successfully retrieved, <c>false</c> otherwise.</returns>
	/// <param name="x">The x coordinate.</param>
	/// <param name="y">The y coordinate.</param>
	/// <param name="tile">Tile.</param>
	public bool TryGetTile(int x, int y, out Tile tile)
	{
		tile = GetTile(x, y);

		return tile != null;
	}

	/// <summary>
	/// Gets the tile at x and y, if such a tile exists.
	/// </summary>
	/// <returns>The tile.</returns>
	/// <param name="x">The x coordinate.</param>
	/// <param name="y">The y coordinate.</param>
	public Tile GetTile(int x, int y)
	{
		// Out-of-range coordinates return null instead of throwing, so callers must check the
		// result for null.
		if (x < 0 || y < 0 || x >= width || y >= height)
		{
			return null;
		}

		return tiles[getTileIndex(x, y)];
	}

	/// <summary>
	/// Iterates over all Tiles in the grid, applying a given method as a parameter.
	/// </summary>
	/// <param name="iterator">The iterator method.</param>
	public void IterateTiles(Action<Tile> iterator)
	{
		for (int i = 0; i < tiles.Length; i++)
		{
			iterator(tiles[i]);
		}
	}

	/// <summary>
	/// Gets a rectangle of Tiles, given the Tile at the center and the desired dimensions of the rectangle.
	/// </summary>
	/// <returns>The rect.</returns>
	/// <param name="center">Tile at the center of the rectangle.</param>
	/// <param name="width">Width of the target rectangle.</param>
	/// <param name="height">Height of the target rectangle.</param>
	public Tile[] GetRect(Tile center, int width, int height)
	{
		if (center == null)
		{
			return null;
		}

		// For a requested width w, x runs from center+w/2 down to center-(w+1)/2, excluding the
		// lower bound. That is exactly w columns, and for even sizes the extra column is on the
		// high side: w=4 around x=10 covers 12,11,10,9. The y range works the same way.
		int maxX = center.X + (width / 2);
		int minY = center.Y + (height / 2);
		int minX = center.X - ((width + 1) / 2);
		int maxY = center.Y - ((height + 1) / 2);

		// The array always holds width*height entries. Off-map cells are left null, so callers
		// must skip nulls.
		Tile[] rect = new Tile[width * height];
		int index = 0;

		for (int x = maxX; x > minX; x--)
		{
			int y = minY;

			while (y > maxY)
			{
				rect[index] = GetTile(x, y);
				y--;
				index++;
			}
		}

		return rect;
	}

	/// <summary>
	/// Gets a rectangle of Tiles, given two Tiles to serve as its corners.
	/// </summary>
	/// <returns>The rect.</returns>
	/// <param name="start">The first corner.</param>
	/// <param name="end">The second corner.</param>
	public Tile[] GetRect(Tile start, Tile end)
	{
		if (start == null || end == null)
		{
			return null;
		}

		int minX = start.X > end.X ? end.X : start.X;
		int maxX = start.X > end.X ? start.X : end.X;
		int minY = start.Y > end.Y ? end.Y : start.Y;
		int maxY = start.Y > end.Y ? start.Y : end.Y;

		// Both corners are included: corners (2,3) and (4,3) give 3×1 = 3 tiles, ordered x-major.
		Tile[] rect = new Tile[(maxX - minX + 1) * (maxY - minY + 1)];
		int index_x = minX;
		int index = 0;

		while (index_x <= maxX)
		{
			int index_y = minY;

			while(index_y <= maxY)
			{
				if (index >= rect.Length)
				{
					Debug.LogError(string.Format("{0}/{1}", index, rect.Length));
				}
				else
				{
					rect[index] = GetTile(index_x, index_y);
				}

				index_y++;
				index++;
			}

			index_x++;
		}

		return rect;
	}

	/// <summary>
	/// Iterates over a given rectangle with Tiles given two corners.
	/// </summary>
	/// <param name="start">The first corner.</param>
	/// <param name="end">The second corner.</param>
	/// <param name="iterator">The iterator method.</param>
	public void IterateRect(Tile start, Tile end, Action<Tile> iterator)
	{
		if (start == null || end == null)
		{
			return;
		}

		int minX = start.X > end.X ? end.X : start.X;
		int maxX = start.X > end.X ? start.X : end.X;
		int minY = start.Y > end.Y ? end.Y : start.Y;
		int maxY = start.Y > end.Y ? start.Y : end.Y;

		int index_x = minX;

		while (index_x <= maxX)
		{
			int index_y = minY;

			while (index_y <= maxY)
			{
				Tile tile;

				if (TryGetTile(index_x, index_y, out tile))
				{
					iterator(tile);
				}

				index_y++;
			}

			index_x++;
		}
	}

	/// <summary>
	/// Iterates over a given rectangle with Tiles given the Tile at the center and the desired dimensions of the rectangle.
	/// </summary>
	/// <param name="center">Tile at the center of the target rectangle.</param>
	/// <param name="width">The width of the target rectangle.</param>
	/// <param name="height">The height of the target rectangle.</param>
	/// <param name="iterator">The iterator method.</param>
	public void IterateRect(Tile center, int width, int height, Action<Tile> iterator)
	{
		if (center == null)
		{
			return;
		}

		int maxX = center.X + (width / 2);
		int minY = center.Y + (height / 2);
		int minX = center.X - ((width + 1) / 2);
		int maxY = center.Y - ((height + 1) / 2);

		for (int x = maxX; x > minX; x--)
		{
			int y = minY;

			while (y > maxY)
			{
				Tile tile;

				if (TryGetTile(x, y, out tile))
				{
					iterator(tile);
				}

				y--;
			}
		}
	}

	/// <summary>
	/// Gets a circle of Tiles given a center Tile, radius, and optionally a search condition (and whether or not the radius is squared).
	/// </summary>
	/// <returns>The circle.</returns>
	/// <param name="center">Tile at the center of the target circle.</param>
	/// <param name="radius">Radius of the target circle, leave radius negative to only grab that center tile.</param>
	/// <param name="condition">An optional functional outlining search conditions.</param>
	/// <param name="squaredRadius">If set to <c>true</c> then the search uses a square root of the radius.</param>
	public Tile[] GetCircle(Tile center, int radius, Func<Tile, bool> condition = null, bool squaredRadius = false)
	{
		// Center case
		if (radius <= 0)
		{
			// A zero or negative radius returns only the center. The center may be null here,
			// because this path is taken before any null check.
			return new Tile[] { center };
		}

		int simpleRadius = radius;

		if (squaredRadius)
		{
			// With squaredRadius, `radius` is already squared and is compared directly, and only
			// the box size uses its root. Otherwise the radius is squared here to match
			// DistanceTo, which these comparisons treat as a squared distance.
			simpleRadius = Misc.SquareRoot(simpleRadius);
		}
		else
		{
			radius = radius * radius;
		}

		// Round the side length up to the nearest odd integer
		int oddity = simpleRadius % 2 == 0 ? 1 : 0;

		Tile[] rect = GetRect(center, ((simpleRadius * 2) + oddity), ((simpleRadius * 2) + oddity));

		// Ditch tile if distance or condition fails
		for (int i = 0; i < rect.Length; i++)
		{
			Tile tile = rect[i];

			if (tile != null && (tile.DistanceTo(center) >= radius || (condition != null && !condition(tile))))
			{
				rect[i] = null;
			}
		}

		return rect;
	}

	/// <summary>
	/// Iterates over a given circle of Tiles given the Tile at their center and the radius of the target circle.
	/// </summary>
	/// <param name="center">Tile at the center of the target circle.</param>
	/// <param name="radius">Radius of the target circle, if the radius is negative nothing happens.</param>
	/// <param name="iterator">The iterator method.</param>
	/// <param name="squaredRadius">If set to <c>true</c> then the search uses a square root of the radius.</param>
	public void IterateCircle(Tile center, int radius, Action<Tile> iterator, bool squaredRadius = false)
	{
		if (center == null || radius <= 0)
		{
			return;
		}

		int simpleRadius = radius;

		if (squaredRadius)
		{
			simpleRadius = Misc.SquareRoot(simpleRadius);
		}
		else
		{
			radius = radius * radius;
		}

		int oddity = simpleRadius % 2 == 0 ? 1 : 0;

		IterateRect(center, ((simpleRadius * 2) + oddity), ((simpleRadius * 2) + oddity), t => {
			if (t.DistanceTo(center) < radius)
			{
				iterator(t);
			}
		});
	}

	/// <summary>
	/// Iterates over a given cone of Tiles given the Tile at the 'tip,' minimum and maximum distances from said 'tip,' and the direction of the cone.
	/// </summary>
	/// <param name="center">Tile at the 'tip' of the target cone.</param>
	/// <param name="minR">The minimum distance from the central Tile.</param>
	/// <param name="maxR">The maximum distance from the central Tile.</param>
	/// <param name="dir">The direction of the cone (with respect to the central Tile).</param>
	/// <param name="iterator">The iterator method.</param>
	public void IterateCone(Tile center, int minR, int maxR, Direction dir, Action<Tile> iterator)
	{
		// The cone length is the square root of maxR, so maxR is treated as a squared distance,
		// like minR in HandleConeTile.
		int arraySize = Misc.SquareRoot(maxR);

		// The spine starts at offset -1, one step behind the tip. Each spine tile fans out
		// sideways, with fewer fan rows the farther along it is; all tiles are filtered by
		// distance in HandleConeTile.
		for (int i = -1; i < arraySize; i++)
		{
			Tile safeTile;
			switch (dir)
			{
				case Direction.N:
					safeTile = center.North(i);
					break;
				case Direction.NE:
					safeTile = center.NorthEast(i);
					break;
				case Direction.E:
					safeTile = center.East(i);
					break;
				case Direction.SE:
					safeTile = center.SouthEast(i);
					break;
				case Direction.S:
					safeTile = center.South(i);
					break;
				case Direction.SW:
					safeTile = center.SouthWest(i);
					break;
				case Direction.W:
					safeTile = center.West(i);
					break;
				default:
					safeTile = center.NorthWest(i);
					break;
			}

			if (safeTile != null)
			{
				int fanRows = arraySize - i - 1;
				HandleConeTile(safeTile, center, minR, maxR, iterator);

				for (int j = 0; j < fanRows; j++)
				{
					switch (dir)
					{
						case Direction.N:
							HandleConeTile(safeTile.NorthWest(j), center, minR, maxR, iterator);
							HandleConeTile(safeTile.NorthEast(j), center, minR, maxR, iterator);
							break;
						case Direction.NE:
							HandleConeTile(safeTile.North(j), center, minR, maxR, iterator);
							HandleConeTile(safeTile.East(j), center, minR, maxR, iterator);
							break;
						case Direction.E:
							HandleConeTile(safeTile.NorthEast(j), center, minR, maxR, iterator);
							HandleConeTile(safeTile.SouthEast(j), center, minR, maxR, iterator);
							break;
						case Direction.SE:
							HandleConeTile(safeTile.East(j), center, minR, maxR, iterator);
							HandleConeTile(safeTile.South(j), center, minR, maxR, iterator);
							break;
						case Direction.S:
							HandleConeTile(safeTile.SouthEast(j), center, minR, maxR, iterator);
							HandleConeTile(safeTile.SouthWest(j), center, minR, maxR, iterator);
							break;
						case Direction.SW:
							HandleConeTile(safeTile.South(j), center, minR, maxR, iterator);
							HandleConeTile(safeTile.West(j), center, minR, maxR, iterator);
							break;
						case Direction.W:
							HandleConeTile(safeTile.SouthWest(j), center, minR, maxR, iterator);
							HandleConeTile(safeTile.NorthWest(j), center, minR, maxR, iterator);
							break;
						default:
							HandleConeTile(safeTile.West(j), center, minR, maxR, iterator);
							HandleConeTile(safeTile.North(j), center, minR, maxR, iterator);
							break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Handles the application of some iterator to a series of Tiles that make up a cone.
	/// </summary>
	/// <param name="t">The tile cast from the current point in our cone iteration.</param>
	/// <param name="center">Tile at the 'tip' of the target cone.</param>
	/// <param name="minR">The minimum distance from the central Tile.</param>
	/// <param name="maxR">The maximum distance from the central Tile.</param>
	/// <param name="iterator">The iterator method.</param>
	private void HandleConeTile(Tile t, Tile center, int minR, int maxR, Action<Tile> iterator)
	{
		if (t != null)
		{
			int distance = t.DistanceTo(center);

			if (distance >= minR && distance <= maxR)
			{
				iterator(t);
			}
		}
	}

	/// <summary>
	/// Performs a Dijkstra flood fill around a given origin tile, returning an array of all accessible tiles.
	/// </summary>
	/// <returns>The tiles.</returns>
	/// <param name="origin">Origin.</param>
	/// <param name="radius">Radius.</param>
	public Tile[] FloodFillCircle_IgnoreTemporaryObstacles(Tile origin, int radius)
	{
		Queue<Tile> Q = new Queue<Tile>();
		HashSet<Tile> H = new HashSet<Tile>();
		Dictionary<Tile, int> D = new Dictionary<Tile, int>();

		// The radius is scaled by 100 to match the integer costs: orthogonal steps cost 100 and
		// other steps cost 141, which is √2×100. Radius 3 therefore allows three orthogonal steps
		// only if each cumulative total stays under 300; the third step reaches exactly 300 and is
		// excluded.
		radius *= 100;

		// Explore from the origin, initialize from origin
		Q.Enqueue(origin);
		D[origin] = 0;

		while (Q.Count > 0)
		{
			// Grab the given node and identify its neighbours
			Tile current = Q.Dequeue();
			Tile[] neighbours = current.GetNeighbours();

			// Note that we've visited this node, and add it to the tilemap
			H.Add(current);

			if (neighbours != null)
			{
				// Assess all valid neighbours for queueing
				for (int i = 0; i < neighbours.Length; i++)
				{
					// Tiles blocked only for now are still crossed. Only permanently unwalkable
					// tiles stop the fill.
					if (neighbours[i] != null && !neighbours[i].PermanentlyUnwalkable)
					{
						int cost = current.IsAdjacentTo(neighbours[i]) ? 100 : 141;
						int distance = D[current] + cost;

						if (distance < radius)
						{
							if (!D.ContainsKey(neighbours[i]) || D[neighbours[i]] > distance)
							{
								// A tile is enqueued only once and its distance is never lowered
								// afterwards. Order follows the FIFO queue, not the smallest cost,
								// so the result is an approximate reachable set rather than exact
								// shortest distances.
								if (!Q.Contains(neighbours[i]) && !H.Contains(neighbours[i]))
								{
									D[neighbours[i]] = distance;
									Q.Enqueue(neighbours[i]);
								}
							}
						}
					}
				}
			}
		}

		// Disambiguate and return
		if (H.Count > 0)
		{
			Tile[] output = new Tile[H.Count];
			H.CopyTo(output);
			return output;
		}
		else
		{
			return null;
		}
	}

	/// <summary>
	/// Performs a generic flood fill around a given origin, for use when exploration interacts with some given state.
	/// </summary>
	/// <returns>The flood fill.</returns>
	/// <param name="origin">The origin.</param>
	/// <param name="condition">The calling condition.</param>
	/// <param name="limit">A generic search limiter.</param>
	public Tile[] GenericFloodfill(Tile origin, Func<Tile, Tile, bool> condition, int limit = 0)
	{
		if (condition == null)
		{
			Debug.LogError("Condition must not be null");
			return null;
		}

		// Explore from the origin, initialize from origin
		Queue<Tile> queue = new Queue<Tile>();
		HashSet<Tile> hash = new HashSet<Tile>();

		queue.Enqueue(origin);
		int index = 0;

		while (queue.Count > 0)
		{
			// Grab the given node and identify its neighbours
			Tile inTile = queue.Dequeue();
			Tile[] neighbours = inTile.GetNeighbours();

			// Note that we've visited this node, and add it to the tilemap
			hash.Add(inTile);

			if (neighbours != null)
			{
				// Assess all valid neighbours for queueing
				for (int i = 0; i < neighbours.Length; i++)
				{
					// The condition receives the tile being expanded and the neighbour, so it can
					// restrict the fill by transitions between tiles. Tiles that are queued or
					// already visited are never re-added.
					if (neighbours[i] != null && condition(inTile, neighbours[i]) && !queue.Contains(neighbours[i]) && !hash.Contains(neighbours[i]))
					{
						queue.Enqueue(neighbours[i]);
					}
				}
			}

			// A limit above 0 counts tiles expanded, not tiles returned, so the result can hold
			// fewer than `limit` tiles. A limit of 0 means the fill has no bound.
			if (limit > 0)
			{
				index++;

				if (index >= limit)
				{
					break;
				}
			}
		}

		// Disambiguate and return
		if (hash.Count > 0)
		{
			return hash.ToArray();
		}
		else
		{
			return null;
		}
	}

	/// <summary>
	/// Performs a Dijkstra flood fill around a given origin tile, returning an array of all accessible tiles given a radius.
	/// </summary>
	/// <returns>The circle.</returns>
	/// <param name="origin">Origin.</param>
	/// <param name="radius">Radius.</param>
	public Tile[] FloodFillCircle(Tile origin, float radius)
	{
		Queue<Tile> Q = new Queue<Tile>();
		HashSet<Tile> H = new HashSet<Tile>();
		Dictionary<Tile, float> D = new Dictionary<Tile, float>();

		// Explore from the origin, initialize from origin
		Q.Enqueue(origin);
		D[origin] = 0;

		while (Q.Count > 0)
		{
			// Grab the given node and identify its neighbours
			Tile current = Q.Dequeue();

			// Note that we've visited this node, and add it to the tilemap
			H.Add(current);

			if (current.edges != null)
			{
				// Assess all valid neighbours for queueing
				for (int i = 0; i < current.edges.Count; i++)
				{
					// This follows the graph edges instead of raw neighbours, and skips tiles that
					// hold a building. Costs are in tiles: 1 for an orthogonal step and 1.41421
					// for the others.
					if (current.edges[i].building == null)
					{
						float cost = current.IsAdjacentTo(current.edges[i]) ? 1f : 1.41421f;
						float distance = D[current] + cost;

						if (distance < radius)
						{
							if (!D.ContainsKey(current.edges[i]) || D[current.edges[i]] > distance)
							{
								if (!Q.Contains(current.edges[i]) && !H.Contains(current.edges[i]))
								{
									D[current.edges[i]] = distance;
									Q.Enqueue(current.edges[i]);
								}
							}
						}
					}
				}
			}
		}

		// Disambiguate and return
		if (H.Count > 0)
		{
			Tile[] output = new Tile[H.Count];
			H.CopyTo(output);
			return output;
		}
		else
		{
			return null;
		}
	}

	/// <summary>
	/// Returns a list variant of FloodFillCircle that doesn't filter out null Tiles.
	/// </summary>
	/// <returns>The fill circle list.</returns>
	/// <param name="origin">Origin.</param>
	/// <param name="radius">Radius.</param>
	public List<Tile> FloodFillCircleList(Tile origin, float radius)
	{
		Queue<Tile> Q = new Queue<Tile>();
		HashSet<Tile> H = new HashSet<Tile>();
		Dictionary<Tile, float> D = new Dictionary<Tile, float>();

		// Explore from the origin, initialize from origin
		Q.Enqueue(origin);
		D[origin] = 0;

		while (Q.Count > 0)
		{
			// Grab the given node and identify its neighbours
			Tile current = Q.Dequeue();

			// Note that we've visited this node, and add it to the tilemap
			H.Add(current);

			if (current.edges != null)
			{
				// Assess all valid neighbours for queueing
				for (int i = 0; i < current.edges.Count; i++)
				{
					if (current.edges[i].building == null)
					{
						float cost = current.IsAdjacentTo(current.edges[i]) ? 1f : 1.41421f;
						float distance = D[current] + cost;

						if (distance < radius)
						{
							if (!D.ContainsKey(current.edges[i]) || D[current.edges[i]] > distance)
							{
								if (!Q.Contains(current.edges[i]) && !H.Contains(current.edges[i]))
								{
									D[current.edges[i]] = distance;
									Q.Enqueue(current.edges[i]);
								}
							}
						}
					}
				}
			}
		}

		// Disambiguate and return
		if (H.Count > 0)
		{
		    // This returns the same visited set as FloodFillCircle, only as a List. It returns
		    // null, not an empty list, when nothing is visited.
		    return H.ToList();
		}
		else
		{
			return null;
		}
	}

	/// <summary>
	/// Gets the lake which contains a tile, or null if that tile is not part of a lake.
	/// </summary>
	/// <returns>The lake at the tile.</returns>
	/// <param name="t">T.</param>
	public Lake GetLakeAtTile(Tile t)
	{
		if (lakes != null && t.IsWater())
		{
			for (int i = 0; i < lakes.Count; i++)
			{
				if (lakes[i].tiles.Contains(t))
				{
					return lakes[i];
				}
			}
		}

		return null;
	}

	/// <summary>
	/// Called when an unconstructed tilework completes, mostly to do with handling road networks inside the tile world.
	/// </summary>
	/// <param name="tw">Tw.</param>
	private void OnTileworkComplete(Tilework tw)
	{
		if (tw.tile.roadNetwork == null)
		{
			CreateRoadNetworkAt(tw.tile);
		}

		// This handler unsubscribes itself, so completing the same tilework again does not rejoin
		// or merge networks a second time.
		tw.cbOnComplete -= OnTileworkComplete;
	}

	/// <summary>
	/// Handles the generation and merging of new road networks generated by new paved tiles.
	/// </summary>
	/// <param name="t">Tile to be explored.</param>
	private void CreateRoadNetworkAt(Tile t)
	{
		// Road networks are not maintained in edit mode, and a tile that already belongs to one is
		// left alone.
		if (!isEditMode && t.roadNetwork == null)
		{
			Tile[] neighbours = t.GetNeighbours(false);
			List<RoadNetwork> roadsFound = new List<RoadNetwork>();

			// Find and merge all adjacent road nodes
			for (int i = 0; i < neighbours.Length; i++)
			{
				if (neighbours[i] != null && neighbours[i].roadNetwork != null && !roadsFound.Contains(neighbours[i].roadNetwork))
				{
					roadsFound.Add(neighbours[i].roadNetwork);
				}
			}

			if (roadsFound.Count == 0)
			{
				// If no roads were found, add this one road to its own network
				new RoadNetwork(t);
			}
			else if (roadsFound.Count == 1)
			{
				// If exactly one road found, just merge with the tile
				roadsFound[0].AssignTile(t);
			}
			else
			{
				// Otherwise merge all road edges into one graph, this helps us match along the bigger piece later too
				RoadNetwork winner = roadsFound[0];

				// Find which network has the most roads in it
				for (int i = 0; i < roadsFound.Count; i++)
				{
					// The network with the most tiles absorbs the others, so the fewest tiles have
					// to be reassigned.
					if (roadsFound[i].Count() > winner.Count())
					{
						winner = roadsFound[i];
					}
				}

				t.roadNetwork = winner;
				winner.AssignTile(t);
				winner.Merge(roadsFound);
			}
		}
	}

	/// <summary>
	/// Called when a tilework is destroyed by any means, mostly to do with splitting road networks inside the tile world.
	/// </summary>
	/// <param name="tw">Tw.</param>
	private void OnTileworkDestroy(Tilework tw)
	{
		if (!isEditMode && tw.complete)
		{
			// The split runs only when the tile is no longer a road after the tilework's removal.
			if (!tw.tile.IsRoad())
			{
				if (tw.tile.roadNetwork != null)
				{
					tw.tile.roadNetwork.SplitAt(tw.tile);
				}
			}
		}
		else
		{
			tw.cbOnComplete -= OnTileworkComplete;
		}

		tw.cbOnDestroy -= OnTileworkDestroy;
	}

	/// <summary>
	/// Called when a building is destroyed by any means, mostly to do with splitting road networks inside the tile world.
	/// </summary>
	/// <param name="b">The building.</param>
	private void OnBuildingDestory(Building b)
	{
		// A complete building splits every network it touches with one call on the first networked
		// tile, because SplitAt receives the whole building. An unfinished one instead gives back
		// any road tiles beneath it that have no network.
		if (b.complete)
		{
			for (int i = 0; i < b.collision.Length; i++)
			{
				if (b.collision[i].roadNetwork != null)
				{
					b.collision[i].roadNetwork.SplitAt(b);
					break;  // We only need to do this to ONE member of our involved RoadNetworks
				}
			}
		}
		else
		{
			for (int i = 0; i < b.collision.Length; i++)
			{
				if (b.collision[i].IsRoad() && b.collision[i].roadNetwork == null)
				{
					new RoadNetwork(b.collision[i]);
				}
			}
		}

		b.cbOnDestroy -= OnBuildingDestory;
	}

	/// <summary>
	/// Searches for doodads of a given type with some radius, from some origin Tile.
	/// </summary>
	/// <returns>The list of doodads found.</returns>
	/// <param name="origin">Where to begin the search.</param>
	/// <param name="radius">How far out to search.</param>
	/// <param name="dt">The doodad type.</param>
	/// <param name="adjacentTiles">An outparemeter for pathing to doodads that aren't walkable.</param>
	public List<Doodad> SearchForDoodads(Tile origin, int radius, string dt, out List<Tile> adjacentTiles)
	{
		// Radius is scaled by 2000 to compare against MoveDistanceTo, so the accepted units depend
		// on that scale.
		radius *= 2000;

		List<Doodad> results = new List<Doodad>();
		Queue<Tile> queue = new Queue<Tile>();
		HashSet<Tile> visited = new HashSet<Tile>();
		Dictionary<Tile, int> dist = new Dictionary<Tile, int>();

		queue.Enqueue(origin);

		dist[origin] = 0;

		// It doesn't make sense to grab Doodads that can't be walked over (like trees) from their tile, so we'll have to figure out if there's an empty adjacent tile
		bool walkable = Doodad.IsWalkable(dt);
		adjacentTiles = walkable ? null : new List<Tile>();

		while (queue.Count > 0)
		{
			Tile current = queue.Dequeue();

			// Only walkable tiles without a building are searched for doodads. A walkable doodad
			// is taken from its own tile. An unwalkable one, such as a tree, is reached from a
			// neighbouring standing tile, which is added to adjacentTiles at the same index as the
			// doodad in results.
			if (current.MovementCost > 0 && current.building == null)
			{
				if (walkable)
				{
					// Doodads with nothing available are skipped, and each doodad is reported only
					// once.
					if (current.doodad != null && current.doodad.Type == dt && current.doodad.available > 0 && !results.Contains(current.doodad))
					{
						results.Add(current.doodad);
					}
				}
				else
				{
					Tile[] adjacent = current.GetNeighbours(false);

					for (int i = 0; i < adjacent.Length; i++)
					{
						if (adjacent[i] != null && adjacent[i].doodad != null && adjacent[i].doodad.Type == dt && adjacent[i].doodad.available > 0 && !results.Contains(adjacent[i].doodad))
						{
							results.Add(adjacent[i].doodad);
							adjacentTiles.Add(current);
						}
					}
				}
			}

			visited.Add(current);

			Tile[] neighbours = current.GetNeighbours();

			for (int i = 0; i < neighbours.Length; i++)
			{
				if (neighbours[i] != null && !neighbours[i].PermanentlyUnwalkable)
				{
					int distance = dist[current] + current.MoveDistanceTo(neighbours[i]);

					if (distance < radius)
					{
						if (!dist.ContainsKey(neighbours[i]) || dist[neighbours[i]] > distance)
						{
							if (!queue.Contains(neighbours[i]) && !visited.Contains(neighbours[i]))
							{
								dist[neighbours[i]] = distance;
								queue.Enqueue(neighbours[i]);
							}
						}
					}
				}
			}
		}

		return results;
	}

	/// <summary>
	/// Searches for fishing spots with some radius from a given origin tile.
	/// </summary>
	/// <returns>The Lake containing desired fishing spots.</returns>
	/// <param name="origin">Origin.</param>
	/// <param name="radius">Radius.</param>
	/// <param name="adjacentTiles">An outparemeter for pathing to doodads that aren't walkable.</param>
	public Lake SearchForFishingSpots(Tile origin, int radius, out List<Tile> adjacentTiles)
	{
		radius *= 2000;

		Queue<Tile> queue = new Queue<Tile>();
		HashSet<Tile> visited = new HashSet<Tile>();
		Dictionary<Tile, int> dist = new Dictionary<Tile, int>();

		queue.Enqueue(origin);
		dist[origin] = 0;

		adjacentTiles = new List<Tile>();

		Lake output = null;

		while (queue.Count > 0)
		{
			Tile current = queue.Dequeue();
			Tile[] allNeighbours = current.GetNeighbours();

			visited.Add(current);

			// The tile the fisher stands on must be free of reserved work, walkable, and have no
			// building. Once one lake with fish has been found, only tiles next to that same lake
			// are collected.
			bool canFish = !current.reservedWork && current.MovementCost > 0 && current.building == null && !adjacentTiles.Contains(current);

			for (int i = 0; i < allNeighbours.Length; i++)
			{
				if (allNeighbours[i] != null)
				{
					if (!allNeighbours[i].PermanentlyUnwalkable)
					{
						int distance = dist[current] + current.MoveDistanceTo(allNeighbours[i]);

						if (distance < radius)
						{
							if (!dist.ContainsKey(allNeighbours[i]) || dist[allNeighbours[i]] > distance)
							{
								if (!queue.Contains(allNeighbours[i]) && !visited.Contains(allNeighbours[i]))
								{
									dist[allNeighbours[i]] = distance;
									queue.Enqueue(allNeighbours[i]);
								}
							}
						}
					}

					if (canFish && allNeighbours[i].IsWater())
					{
						Lake possibleLake = GetLakeAtTile(allNeighbours[i]);

						if (possibleLake != null)
						{
							bool lakeIsNull = output == null;
							bool isSameLake = output == possibleLake;

							if (lakeIsNull || isSameLake)
							{
								if (possibleLake.amountOfFish > 0)
								{
									adjacentTiles.Add(current);
									output = possibleLake;
								}
							}
						}
					}
				}
			}
		}

		return output;
	}

	/// <summary>
	/// Searches for a spot to plant a given Doodad type in a given radius from an origin tile.
	/// </summary>
	/// <returns>The plant spots.</returns>
	/// <param name="origin">Origin.</param>
	/// <param name="radius">Radius.</param>
	/// <param name="dt">The doodad type desired to plant.</param>
	public List<Tile> SearchForPlantSpots(Tile origin, int radius, string dt)
	{
		radius *= 2000;

		List<Tile> results = new List<Tile>();
		Queue<Tile> queue = new Queue<Tile>();
		HashSet<Tile> visited = new HashSet<Tile>();
		Dictionary<Tile, int> dist = new Dictionary<Tile, int>();

		queue.Enqueue(origin);

		dist[origin] = 0;

		while (queue.Count > 0)
		{
			var current = queue.Dequeue();

			// A reserved tile is excluded so that two workers do not target the same spot.
			if (!current.reservedWork && Doodad.IsPlacementValid(dt, current))
			{
				results.Add(current);
			}

			visited.Add(current);

			Tile[] neighbours = current.GetNeighbours();

			for (int i = 0; i < neighbours.Length; i++)
			{
				if (neighbours[i] != null && !neighbours[i].PermanentlyUnwalkable)
				{
					int distance = dist[current] + current.MoveDistanceTo(neighbours[i]);

					if (distance < radius)
					{
						if (!dist.ContainsKey(neighbours[i]) || dist[neighbours[i]] > distance)
						{
							if (!queue.Contains(neighbours[i]) && !visited.Contains(neighbours[i]))
							{
								dist[neighbours[i]] = distance;
								queue.Enqueue(neighbours[i]);
							}
						}
					}
				}
			}
		}

		return results;
	}

	#endregion // Grid Managment

	#region Entity Managment

	/// <summary>
	/// Creates a unit given a faction, type, tile, and optionally save data of said unit.
	/// </summary>
	/// <returns>The unit.</returns>
	/// <param name="faction">Faction.</param>
	/// <param name="type">Type.</param>
	/// <param name="tile">Tile.</param>
	/// <param name="data">Data.</param>
	public Unit CreateUnit(Faction faction, string type, Tile tile, int lifeTimer = 0, UnitData data = null)
	{
		UnitPrototype prototype;

		if (!Prototypes.unitPrototypes.TryGetValue(type, out prototype))
		{
			Debug.LogError("(" + type + ") is an invalid unit type");
			return null;
		}

		Unit u = prototype.CreateCopy(tile, faction, lifeTimer, data);

		if (u == null)
		{
			return null;
		}

		cbUnitCreated?.Invoke(u);

		u.cbOnDeath += TriggerUnitDeath;

		if (data == null)
		{
			if (isEditMode)
			{
				if (u.IsAIControlled())
				{
					// The range 0.5 to 0.5 always gives 0.5, so AI units placed in the editor
					// start with half of 936000 hunger.
					u.hunger = Mathf.RoundToInt(936000 * UnityEngine.Random.Range(0.5f, 0.5f));
				}
			}

			if (gameTick > 0)
			{
				// A unit spawned during play onto an occupied tile walks to a neighbour chosen by
				// its id. For example, id 7 with 5 valid neighbours picks index 2.
				if (tile.unit != u && tile.unit != null)
				{
					Tile[] safeTiles = tile.GetNeighbours().Where(t => t != null).ToArray();
					u.MoveTo(safeTiles[u.Id % safeTiles.Length], false, "Walk");
					u.RemoveBuff("SummonSickness");
				}

				if (!isEditMode)
				{
					// Units are spawned only on open tiles or on walkable parts of a building.
					if (tile.building == null || tile.building.IsCollisionWalkable(tile))
					{
						u.Spawn();
					}
				}
			}
		}

		if (NetworkSynchronizationSystem.me != null)
		{
			// When network synchronisation is active, up to four calling frames are recorded with
			// each unit creation for logging.
			System.Diagnostics.StackFrame[] frames = (new System.Diagnostics.StackTrace(true)).GetFrames();
			string connectedMethods = "";
			for (int i = 1; i < frames.Length && i < 5; i++) {
				int frame_line = frames[i].GetFileLineNumber();
				connectedMethods += frame_line == 0 ? frames[i].GetMethod().ToString() + "\n" : frames[i].GetMethod().ToString() + " " + frame_line.ToString() + "\n";
			}
			NetworkSynchronizationSystem.me.AddLog(string.Format("{0}", u), connectedMethods);
		}

		return u;
	}

	/// <summary>
	/// Creates a unit with an ability component, usually because such behavior is more closely tied to the old component paradigm.
	/// </summary>
	/// <returns>The unit.</returns>
	/// <param name="faction">Faction.</param>
	/// <param name="type">Type.</param>
	/// <param name="tile">Tile.</param>
	/// <typeparam name="T">Any component that implements the u_Component interface.</typeparam>
	public Unit CreateUnit<T>(Faction faction, string type, Tile tile, ushort lifeTimer = 0) where T : u_Component
	{
		Unit u = CreateUnit(faction, type, tile, lifeTimer);

		if (u == null)
		{
			return null;
		}

		u_Component comp = (u_Component)Activator.CreateInstance(typeof(T));

		// The type must be present in unitPrototypes, because the lookup throws otherwise. That
		// always holds here, since CreateUnit has already succeeded with it.
		u.AddComponent(comp.Copy(u, Prototypes.unitPrototypes[type]));

		return u;
	}

	/// <summary>
	/// Creates a building with a given faction, type, tile, completion state, rotation, and optionally save data of said building.
	/// </summary>
	/// <returns>The building.</returns>
	/// <param name="faction">Faction.</param>
	/// <param name="type">Type.</param>
	/// <param name="on">On.</param>
	/// <param name="rotated">If set to <c>true</c> rotated.</param>
	/// <param name="completed">If set to <c>true</c> completed.</param>
	/// <param name="data">Data.</param>
	public Building CreateBuilding(Faction faction, string type, Tile on, bool rotated, bool completed = false, int lifeTimer = 0, BuildingData data = null)
	{
		BuildingPrototype prototype;

		if (Prototypes.buildingPrototypes.TryGetValue(type, out prototype))
		{
			// Buildings without an entrance are never created rotated.
			if (!prototype.HasEnrance())
			{
				rotated = false;
			}
			Building b = prototype.CreateCopy(on, faction, rotated, lifeTimer, data);

			if (b == null)
			{
				return null;
			}

			if (completed)
			{
				// Completion happens before the destroy hook and cbBuildingCreated, so listeners
				// see the final state.
				b.Complete(data);
			}

			b.cbOnDestroy += OnBuildingDestory;

			cbBuildingCreated?.Invoke(b);

			return b;
		}

		return null;
	}

	/// <summary>
	/// Creates tilework given a faction, type, tile, completion state, and optionally save data of said tilework.
	/// </summary>
	/// <returns>The tilework.</returns>
	/// <param name="faction">Faction.</param>
	/// <param name="type">Type.</param>
	/// <param name="on">On.</param>
	/// <param name="completed">If set to <c>true</c> completed.</param>
	/// <param name="data">Data.</param>
	public Tilework CreateTilework(Faction faction, string type, Tile on, bool completed = false, int lifeTimer = 0, TileworkData data = null)
	{
		Tilework t;

		// Signposts are created without a prototype
		if (type == "Signpost")
		{
			t = new Signpost(faction, on);
			cbTileworkCreated?.Invoke(t);

			return t;
		}

		TileworkPrototype prototype;

		if (Prototypes.tileworkPrototypes.TryGetValue(type, out prototype))
		{
			Tilework tw = prototype.CreateCopy(on, faction, lifeTimer, data);

			if (tw == null)
			{
				return null;
			}

			if (completed)
			{
				tw.Complete(data);
			}

			// Only roads join road networks. An unfinished road joins its network on completion,
			// and a finished one joins at once.
			if (tw.classification == BuildingClass.Road)
			{
				if (!completed)
				{
					tw.cbOnComplete += OnTileworkComplete;
				}
				else
				{
					OnTileworkComplete(tw);
				}

				tw.cbOnDestroy += OnTileworkDestroy;
			}

			cbTileworkCreated?.Invoke(tw);
			return tw;
		}

		return null;
	}

	/// <summary>
	/// Creates a signpost out of save data of said signpost.
	/// </summary>
	/// <returns>The signpost.</returns>
	/// <param name="data">Data.</param>
	public Signpost CreateSignpost(SignpostData data)
	{
		Signpost t = new Signpost(Faction.AllFactions[data.factionId], GetTile(data.x, data.y));
		cbTileworkCreated?.Invoke(t);

		return t;
	}

	/// <summary>
	/// Creates some doodad given a type, tile, variation, and optionally a stage and timer.
	/// </summary>
	/// <returns>The doodad.</returns>
	/// <param name="type">Type.</param>
	/// <param name="on">On.</param>
	/// <param name="variation">Variation.</param>
	/// <param name="currentStage">Current stage.</param>
	/// <param name="timer">Timer.</param>
	public Doodad CreateDoodad(string type, Tile on, byte variation = 0, byte currentStage = 0, ushort timer = 0)
	{
		if (!Doodad.IsPlacementValid(type, on))
		{
			return null;
		}

		Doodad d = type == "Treasure" ? new Treasure(on, timer) : new Doodad(type, on, variation, currentStage, timer);

		cbDoodadCreated?.Invoke(d);

		// The pathfinding graph is rebuilt here only for blocking doodads and trees. The graph
		// must already exist, which holds once Start has run.
		if (!d.IsWalkable() || d.Type == "Tree")
		{
			graph.RegenerateGraphAt(on);
		}

		return d;
	}

	/// <summary>
	/// Creates some doodad given save data of said doodad.
	/// </summary>
	/// <returns>The doodad.</returns>
	/// <param name="data">Data.</param>
	public Doodad CreateDoodad(DoodadData data)
	{
		Doodad d = new Doodad(data);

		if (d.tile == null)
		{
			return null;
		}

		d.tile.doodad = d;

		if (!d.IsWalkable() || d.Type == "Tree")
		{
			graph.RegenerateGraphAt(d.tile);

			// A multi-tile doodad also rebuilds each tile of its pathmap collision, with offsets
			// taken from the doodad's tile.
			if (Doodad.Pathmap(d.Type) != null)
			{
				Collision[] collision = Prototypes.pathmaps[Doodad.Pathmap(d.Type)].collision;

				for (int i = 0; i < collision.Length; i++)
				{
					graph.RegenerateGraphAt(collision[i].tile(d.tile.X, d.tile.Y));
				}
			}
		}

		cbDoodadCreated?.Invoke(d);

		return d;
	}

	/// <summary>
	/// Creates a Treasure Doodad given save data of said Doodad.
	/// </summary>
	/// <returns>The doodad.</returns>
	/// <param name="data">Data.</param>
	public Doodad CreateDoodad(TreasureData data)
	{
		Doodad d = new Treasure(data);
		// Assumes the saved treasure has a tile; unlike the DoodadData overload, there is no null
		// check.
		d.tile.doodad = d;

		cbDoodadCreated?.Invoke(d);

		return d;
	}

	/// <summary>
	/// Creates a projectile given a source, target, and whether the target is an arrow or a cannonball.
	/// </summary>
	/// <returns>The projectile.</returns>
	/// <param name="source">Source.</param>
	/// <param name="target">Target.</param>
	/// <param name="fireArrow">If set to <c>true</c> fire arrow.</param>
	public Projectile CreateProjectile(Unit source, Tile target, bool fireArrow)
	{
		Projectile p = new Projectile(source, target, Prototypes.unitPrototypes[source.Type].projectileSpeed, fireArrow);

		cbProjectileCreated?.Invoke(p);
		return p;
	}

	/// <summary>
	/// Creates a projectile given save data about said projectile and its shooter.
	/// </summary>
	/// <returns>The projectile.</returns>
	/// <param name="data">Data.</param>
	public Projectile CreateProjectile(ProjectileData data)
	{
		Unit shooter;

		// A projectile whose shooter id no longer resolves is dropped, and this returns null.
		if (idManager.TryGet(data.shooterId, out shooter))
		{
			Projectile p = new Projectile(data, shooter);
			cbProjectileCreated?.Invoke(p);
			return p;
		}

		return null;
	}

	/// <summary>
	/// Creates an effect given a Tile and a duration.
	/// </summary>
	/// <returns>The effect.</returns>
	/// <param name="on">Tile on which to create the effect.</param>
	/// <param name="duration">Duration, in seconds, of said effect.</param>
	public Effect CreateEffect(Tile on, ushort duration, string behavior)
	{
		Effect e = new Effect(on, duration, behavior);
		effects.Add(e);

		e.cbOnDestroyed += DestroyEffect;

		cbEffectCreated?.Invoke(e);
		return e;
	}

	/// <summary>
	/// Creates an effect given another effect, though its unclear as to why that would be needed.
	/// </summary>
	/// <returns>The effect.</returns>
	/// <param name="original">Original.</param>
	public Effect CreateEffect(Effect original)
	{
		Effect e = new Effect(original);
		effects.Add(e);

		e.cbOnDestroyed += DestroyEffect;

		cbEffectCreated?.Invoke(e);
		return e;
	}

	/// <summary>
	/// Destroys the effect on a given Tile.
	/// </summary>
	/// <param name="on">The given Tile.</param>
	public void DestroyEffect(Tile on)
	{
		// Backwards, since Destroy removes the current entry from the list.
		for (int i = effects.Count - 1; i >= 0; i--)
		{
			if (effects[i].tile == on)
			{
				effects[i].Destroy();
			}
		}
	}

	/// <summary>
	/// Destroys a series of effects within some radius of some Tile.
	/// </summary>
	/// <param name="on">The center Tile.</param>
	/// <param name="radius">The radius.</param>
	public void DestroyEffects(Tile on, int radius, string behavior)
	{
		// Effects within radius² (inclusive) are compared with DistanceTo. Destroy removes the
		// effect through DestroyEffect, so the index does not advance in that case.
		radius = radius * radius;

		int i = 0;

		while (effects.Count > i)
		{
			if (effects[i].behavior == behavior && effects[i].tile.DistanceTo(on) <= radius)
			{
				effects[i].Destroy();
			}
			else
			{
				++i;
			}
		}
	}

	/// <summary>
	/// Removes an Effect's handle on the World, preventing any further invokations or calls.
	/// </summary>
	/// <param name="effect">Effect.</param>
	private void DestroyEffect(Effect effect)
	{
		effects.Remove(effect);

		effect.cbOnDestroyed -= DestroyEffect;
	}

	#endregion // Entity Managment

	#region Event Managment

	/// <summary>
	/// Creates a trigger on the root campaign, provided it is not at the maxmimum number of campaigns.
	/// </summary>
	/// <returns>The trigger.</returns>
	/// <param name="original">Original.</param>
	public Trigger CreateTrigger(Trigger original = null)
	{
		// The trigger count is capped at 255. Generated names use the first free "Trigger N",
		// starting at 1.
		if (triggers.Count >= 255)
		{
			return null;
		}

		Trigger trig = null;
		List<string> names = GetTriggerNames();

		if (original == null)
		{
			for (int i = 1; i < 9999; i++)
			{
				string search = string.Format("Trigger {0}", i);

				if (!names.Contains(search))
				{
					trig = new Trigger(search);
					break;
				}
			}

			if (trig == null)
			{
				return null;
			}
		}
		else
		{
			for (int i = 0; i < 9999; i++)
			{
				// Copies are named "<name> Copy", then "<name> Copy 1", and so on.
				string search = i == 0 ? original.name + " Copy" : string.Format("{0} Copy {1}", original.name, i);

				if (!names.Contains(search))
				{
					trig = new Trigger(search);
					break;
				}
			}

			if (trig == null)
			{
				return null;
			}

			trig.description = original.description;
			trig.isActive = original.isActive;
			trig.looping = original.looping;
			trig.isObjective = original.isObjective;

			for (int i = 0; i < original.conditions.Count; i++)
			{
				Condition con = new Condition();
				// The function is set before the arguments are copied, so the new arrays have the
				// sizes that function needs.
				con.ChangeFunction(original.conditions[i].function);

				if (con.i != null)
				{
					for (int k = 0; k < original.conditions[i].i.Length; k++)
					{
						con.i[k] = original.conditions[i].i[k];
					}
				}

				if (con.s != null)
				{
					for (int k = 0; k < original.conditions[i].s.Length; k++)
					{
						con.s[k] = original.conditions[i].s[k];
					}
				}

				trig.conditions.Add(con);
			}

			for (int i = 0; i < original.actions.Count; i++)
			{
				Valritec.Triggers.Action act = new Valritec.Triggers.Action();
				act.ChangeFunction(original.actions[i].function);

				if (act.i != null)
				{
					for (int k = 0; k < original.actions[i].i.Length; k++)
					{
						act.i[k] = original.actions[i].i[k];
					}
				}

				if (act.s != null)
				{
					for (int k = 0; k < original.actions[i].s.Length; k++)
					{
						act.s[k] = original.actions[i].s[k];
					}
				}

				trig.actions.Add(act);
			}
		}

		triggers.Add(trig);
		return trig;
	}

	/// <summary>
	/// Gets the index of a given Trigger.
	/// </summary>
	/// <returns>The trigger.</returns>
	/// <param name="trig">Trig.</param>
	public int IndexOfTrigger(Trigger trig)
	{
		return triggers.IndexOf(trig);
	}

	/// <summary>
	/// Deletes a Trigger and returns its index.
	/// </summary>
	/// <returns>The index associated with the deleted trigger.</returns>
	/// <param name="trig">Trig.</param>
	public int DeleteTrigger(Trigger trig)
	{
		int candidateIndex = triggers.IndexOf(trig);

		triggers.Remove(trig);

		return candidateIndex;
	}

	/// <summary>
	/// Finds the trigger with a given name if it exists, otherwise returns null.
	/// </summary>
	/// <returns>The trigger.</returns>
	/// <param name="name">Name.</param>
	public Trigger FindTrigger(string name)
	{
		for (int i = 0; i < triggers.Count; i++)
		{
			if (triggers[i].name == name)
			{
				return triggers[i];
			}
		}

		return null;
	}

	/// <summary>
	/// Gets the current number of triggers.
	/// </summary>
	/// <returns>The count.</returns>
	public int TriggerCount()
	{
		return triggers.Count;
	}

	/// <summary>
	/// Gets the trigger at a given index, if it exists.
	/// </summary>
	/// <returns>The trigger.</returns>
	/// <param name="index">Index.</param>
	public Trigger GetTrigger(int index)
	{
		return (index < 0 || index >= triggers.Count) ? null : triggers[index];
	}

	/// <summary>
	/// Gets the names of all of the world's loaded triggers.
	/// </summary>
	/// <returns>The trigger names.</returns>
	public List<string> GetTriggerNames()
	{
		// Index 0 of the names list is the "none" entry, so trigger i appears at position i+1.
		List<string> names = new List<string>
		{
			TextTable.getValue("NoTrig")
		};

		for (int i = 0; i < triggers.Count; i++)
		{
			names.Add(triggers[i].name);
		}

		return names;
	}

	/// <summary>
	/// Iterates over all loaded triggers.
	/// </summary>
	/// <param name="iterator">Iterator.</param>
	public void IterateTriggers(Action<Trigger> iterator)
	{
		for (int i = 0; i < triggers.Count; i++)
		{
			iterator(triggers[i]);
		}
	}

	/// <summary>
	/// Shifts a given trigger in the trigger array in some direction.
	/// </summary>
	/// <returns><c>true</c>, if trigger was moved, <c>false</c> otherwise.</returns>
	/// <param name="trig">Trig.</param>
	/// <param name="direction">Shift the trigger this many moves in the array.</param>
	public bool MoveTrigger(Trigger trig, int direction)
	{
		// A positive direction moves the trigger toward the front. A move that would leave the
		// list bounds returns false and nothing changes.
		int index = triggers.IndexOf(trig) - direction;

		if (index < 0 || index >= triggers.Count)
		{
			return false;
		}

		triggers.Remove(trig);
		triggers.Insert(index, trig);

		return true;
	}

	#endregion // Event Managment

	#region Dialogue Managment

	/// <summary>
	/// Creates a dialogue given a narrator, a portrait index, and some text.
	/// </summary>
	/// <param name="narrator">Narrator.</param>
	/// <param name="portrait">Portrait.</param>
	/// <param name="text">Text.</param>
	public void CreateDialogue(string narrator, string portrait, string text)
	{
		dialogues.Add(new Dialogue(narrator, portrait, text));

		// This invokes the event without a null check, so creating a dialogue requires a
		// subscriber to cbDialogueCreated.
		cbDialogueCreated();

		// Single-player play stays paused until the whole dialogue queue is dismissed.
		if (!isMultiplayer)
		{
			paused = true;
		}
	}

	/// <summary>
	/// Creates a dialogue given some Dialogue data.
	/// </summary>
	/// <param name="data">Data.</param>
	public void CreateDialogue(Dialogue data)
	{
		dialogues.Add(data);

		cbDialogueCreated();

		if (!isMultiplayer)
		{
			paused = true;
		}
	}

	/// <summary>
	/// Gets the current dialogue from the data struct.
	/// </summary>
	/// <returns>The current dialogue.</returns>
	public Dialogue GetCurrentDialogue()
	{
		return dialogues.Count == 0 ? null : dialogues[0];
	}

	/// <summary>
	/// Destroys the current dialogue and continues the game.
	/// </summary>
	public void DestroyDialogue()
	{
		// Dialogues form a FIFO queue. Calling this with an empty queue throws.
		dialogues.RemoveAt(0);

		if (!isMultiplayer && dialogues.Count == 0)
		{
			paused = false;
		}
	}

	#endregion // Dialogue Managment

	#region Objective Managment

	/// <summary>
	/// Creates an objective out of a given trigger during map play.
	/// </summary>
	/// <param name="trig">The given trigger.</param>
	public void CreateObjective(Trigger trig)
	{
		cbNewObjective?.Invoke(trig);
	}

	/// <summary>
	/// Completes an objective out of a given trigger during map play.
	/// </summary>
	/// <param name="trig">The given trigger.</param>
	public void CompleteObjective(Trigger trig)
	{
		cbCompleteObjective?.Invoke(trig);
	}

	#endregion // Objective Managment

	#region Variable Managment

	/// <summary>
	/// Creates a variable on the root campaign, provided it is not at the maxmimum number of campaigns.
	/// </summary>
	/// <returns>The trigger.</returns>
	public Variable CreateVariable()
	{
		if (variables.Count >= 255)
		{
			return null;
		}

		int index = 1;
		Variable var = null;
		string baseName = TextTable.getValue("NewVar");

		for (; index < 9999; index++)
		{
			string search = string.Format("{0} {1}", baseName, index);

			if (FindVariable(search) == null)
			{
				var = new Variable(search);
				break;
			}
		}

		if (var == null)
		{
			return null;
		}

		variables.Add(var);
		return var;
	}

	/// <summary>
	/// Gets the index of the given variable.
	/// </summary>
	/// <returns>The variable's index.</returns>
	/// <param name="var">Variable.</param>
	public int IndexOfVariable(Variable var)
	{
		return variables.IndexOf(var);
	}

	/// <summary>
	/// Deletes the given variable from the global data struct.
	/// </summary>
	/// <param name="var">Variable.</param>
	public void DeleteVariable(Variable var)
	{
		variables.Remove(var);
	}

	/// <summary>
	/// Finds the Variable with a given name if it exists, otherwise returns null.
	/// </summary>
	/// <returns>The variable.</returns>
	/// <param name="name">Name.</param>
	public Variable FindVariable(string name)
	{
		for (int i = 0; i < variables.Count; i++)
		{
			if (variables[i].name == name)
			{
				return variables[i];
			}
		}

		return null;
	}

	/// <summary>
	/// Changes a variable with a given name according to some mode.  If no variable is found with the given name returns false;
	/// </summary>
	/// <returns><c>true</c>, if variable was changed, <c>false</c> otherwise.</returns>
	/// <param name="name">Name.</param>
	/// <param name="mode">The mode of change.</param>
	/// <param name="value">The change associated with the mode.</param>
	public bool ChangeVariable(string name, int mode, int value)
	{
		// Handle division by zero errors
		if (mode == 4 && value == 0)
		{
			SendGenericNotification("<color=red>EXCEPTION: Variable(" + name + ")::Division by 0</color>");
			return false;
		}

		// Check for global variable changes first
		if (Campaign.currCampaign != null)
		{
			bool found = false;

			Campaign.currCampaign.IterateVariables(var => {
					if (var.name == name)
					{
						if (var.name == name)
						{
							if (mode == 0)
							{
								var.value = value;
							}
							else if (mode == 1)
							{
								var.value += value;
							}
							else if (mode == 2)
							{
								var.value -= value;
							}
							else if (mode == 3)
							{
								var.value *= value;
							}
							else if (mode == 4)
							{
								var.value /= value;
							}
							cbVariableChanged?.Invoke(var);
							found = true;
						}
					}
			});

			if (found)
			{
				return true;
			}
		}

		// Check for world variable changes second
		for (int i = 0; i < variables.Count; i++)
		{
			if (variables[i].name == name)
			{
				if (mode == 0)
				{
					variables[i].value = value;
				}
				else if (mode == 1)
				{
					variables[i].value += value;
				}
				else if (mode == 2)
				{
					variables[i].value -= value;
				}
				else if (mode == 3)
				{
					variables[i].value *= value;
				}
				else if (mode == 4)
				{
					variables[i].value /= value;
				}

				cbVariableChanged?.Invoke(variables[i]);
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Gets the names of all of the world's loaded variables.
	/// </summary>
	/// <returns>The variable names.</returns>
	public List<string> GetVariableNames()
	{
		// Positions 1 and 2 are reserved for the name and description keys, matching
		// IndexOfString. Variable i appears at position i+3.
		List<string> names = new List<string>
		{
			TextTable.getValue("NoVar"),
			MetaData.NAME_KEY,
			MetaData.DESC_KEY
		};

		for (int i = 0; i < variables.Count; i++)
		{
			names.Add(variables[i].name);
		}

		return names;
	}

	/// <summary>
	/// Itereates over all loaded variables.
	/// </summary>
	/// <param name="iterator">Iterator.</param>
	public void IterateVariables(Action<Variable> iterator)
	{
		for (int i = 0; i < variables.Count; i++)
		{
			iterator(variables[i]);
		}
	}

	#endregion // Variable Managment

	#region String Managment

	/// <summary>
	/// Creates a string on the root campaign, provided it is not at the maxmimum number of campaigns.
	/// </summary>
	/// <returns>The trigger.</returns>
	public String CreateString()
	{
		string stringKey = null;
		String str = null;

		if (stringKey == null)
		{
			for (int i = 1; i < 9999; i++)
			{
				stringKey = string.Format("String {0}", i);

				if (FindString(stringKey) == null)
				{
					str = new String(stringKey);
					break;
				}
			}
		}

		// A fresh key is always found unless all of String 1 to String 9998 are taken, and in that
		// case null is returned.
		if (str == null || FindString(stringKey) != null)
		{
			return null;
		}

		strings.Add(str);
		return str;
	}

	/// <summary>
	/// Finds the String with a given key if it exists, otherwise returns null.
	/// </summary>
	/// <returns>The string.</returns>
	/// <param name="key">Key.</param>
	public String FindString(string key)
	{
		for (int i = 0; i < strings.Count; i++)
		{
			if (strings[i].key == key)
			{
				return strings[i];
			}
		}

		return null;
	}

	/// <summary>
	/// Deletes a string from the data struct.
	/// </summary>
	/// <param name="str">String.</param>
	public void DeleteString(String str)
	{
		strings.Remove(str);
	}

	/// <summary>
	/// Gets the keys of all of the world's loaded strings.
	/// </summary>
	/// <returns>The string keys.</returns>
	public List<string> GetStringKeys()
	{
		List<string> names = new List<string>
		{
			TextTable.getValue("NoStr"),
			MetaData.NAME_KEY,
			MetaData.DESC_KEY
		};

		for (int i = 0; i < strings.Count; i++)
		{
			names.Add(strings[i].key);
		}

		return names;
	}

	/// <summary>
	/// Gets the index of the given string.
	/// </summary>
	/// <returns>The index of the string.</returns>
	/// <param name="str">String.</param>
	public int IndexOfString(String str)
	{
		if (str.key == MetaData.NAME_KEY)
		{
			return 1;
		}

		if (str.key == MetaData.DESC_KEY)
		{
			return 2;
		}

		// String positions are offset by 3 after the "none", name and description entries. An
		// unknown String gives -1+3 = 2, which is the same as the description position.
		return strings.IndexOf(str) + 3;
	}

	/// <summary>
	/// Gets the index of some string key.
	/// </summary>
	/// <returns>The index of the string.</returns>
	/// <param name="str">String.</param>
	public int IndexOfString(string str)
	{
		if (str == MetaData.NAME_KEY)
		{
			return 1;
		}

		if (str == MetaData.DESC_KEY)
		{
			return 2;
		}

		for (int i = 0; i < strings.Count; i++)
		{
			if (strings[i].key == str)
			{
				return i + 3;
			}
		}

		// An unknown key returns 0, which is the "none" entry.
		return 0;
	}

	#endregion // String Managment

	#region Callback Invokers

	public event Action<int> cbTick;
	public event Action<float> cbUpdate;
	public event Action<UnifiedData> cbSave;
	public event Action<SavedGame> cbOnGameSaved;
	public event Action<Weather, List<Tile>> cbOnChangeWeather;

	public event Action<Tile> cbTileTypeChanged;
	public event Action<Tile> cbTileOwnershipChanged;
	public event Action<Unit> cbUnitCreated;
	public event Action<Building> cbBuildingCreated;
	public event Action<Tilework> cbTileworkCreated;
	public event Action<Doodad> cbDoodadCreated;
	public event Action<Projectile> cbProjectileCreated;
	public event Action<Effect> cbEffectCreated;

	public event System.Action cbDialogueCreated;
	public event Action<Trigger> cbNewObjective;
	public event Action<Trigger> cbCompleteObjective;
	public event Action<Variable> cbVariableChanged;

	/// <summary>
	/// Invokes tile change callbacks for some given tile.
	/// </summary>
	/// <param name="t">The tile.</param>
	public void TriggerTileTypeChanged(Tile t)
	{
		if (cbTileTypeChanged == null)
		{
			Debug.LogError("TileTypeChanged is missing");
			return;
		}

		cbTileTypeChanged(t);

		if (graph != null)
		{
			// A tile that becomes water also rebuilds its neighbours, because edges into it
			// change. This runs only if cbTileTypeChanged has a subscriber; otherwise the method
			// returns early.
			graph.RegenerateGraphAt(t);

			if (t.IsWater())
			{
				Tile[] neighbours = t.GetNeighbours(false);

				for (int i = 0; i < neighbours.Length; i++)
				{
					graph.RegenerateGraphAt(neighbours[i]);
				}
			}
		}
	}

	/// <summary>
	/// Invokes faction ownership change callbacks for some given tile.
	/// </summary>
	/// <param name="t">The tile.</param>
	public void TriggerTileOwnershipChanged(Tile t)
	{
		if (cbTileOwnershipChanged == null)
		{
			Debug.LogError("TileOwnershipChanged is missing");
			return;
		}

		cbTileOwnershipChanged(t);
	}

	/// <summary>
	/// Raised when a unit dies.
	/// </summary>
	public event Action<Unit> cbUnitDeath;

	/// <summary>
	/// Triggers a unit's 'death' which we standardize as removal from the unit register.
	/// </summary>
	/// <param name="u">The unit.</param>
	private void TriggerUnitDeath(Unit u)
	{
		// The handler unsubscribes itself, so each unit reports its death at most once.
		u.cbOnDeath -= TriggerUnitDeath;

		cbUnitDeath?.Invoke(u);
	}

	/// <summary>
	/// Callback handler for notifications that one object destroys another object.
	/// </summary>

	public event Action<Widget, Widget> cbWidgetDestroysWidget;

	/// <summary>
	/// Invoking that an object has destroyed another object.
	/// </summary>
	/// <param name="killer">The object responsible for the destruction.</param>
	/// <param name="victim">The object being destroyed.</param>
	public void TriggerObjectDestroysObject(Widget killer, Widget victim)
	{
		cbWidgetDestroysWidget?.Invoke(killer, victim);
	}

	/// <summary>
	/// Raised when a building is destroyed.
	/// </summary>
	public event Action<Building> cbBuildingDeath;

	/// <summary>
	/// Trigger the building death callback.
	/// </summary>
	/// <param name="b">B.</param>
	public void TriggerBuildingDeath(Building b)
	{
		cbBuildingDeath?.Invoke(b);
	}

	/// <summary>
	/// Raised when a tilework is destroyed.
	/// </summary>
	public event Action<Tilework> cbTileworkDeath;

	/// <summary>
	/// Trigger the tilework's 'death' via its callback.
	/// </summary>
	/// <param name="tw">Tw.</param>
	public void TriggerTileworkDeath(Tilework tw)
	{
		cbTileworkDeath?.Invoke(tw);
	}

	/// <summary>
	/// Raised when a building becomes complete, this is more for triggers and events than anything
	/// </summary>
	public event Action<Building> cbBuildingCompleted;

	/// <summary>
	/// Trigger the building completed callback.
	/// </summary>
	/// <param name="b">B.</param>
	public void TriggerBuildingCompleted(Building b)
	{
		cbBuildingCompleted?.Invoke(b);
	}

	/// <summary>
	/// Raised when a piece of tilework becomes complete, this is more for triggers and events than anything
	/// </summary>
	public event Action<Tilework> cbTileworkCompleted;

	/// <summary>
	/// Trigger the tilework completed.
	/// </summary>
	/// <param name="tw">Tw.</param>
	public void TriggerTileworkCompleted(Tilework tw)
	{
		cbTileworkCompleted?.Invoke(tw);
	}

	#endregion // Callback Invokers
	#region Notifications

	/// <summary>
	/// Toggles whether or not notifications for this game client will appear.
	/// </summary>
	public void ToggleNotifications()
	{
		notificationsOn = !notificationsOn;
	}

	/// <summary>
	/// Gets called when a generic notification hits.
	/// </summary>
	public event Action<string, Faction, Tile> cbGenericNotification;

	/// <summary>
	/// Sends a generic notification, usually for escape condition fail outputs.
	/// </summary>
	/// <param name="notification">Notification.</param>
	public void SendGenericNotification(string notification, Faction faction = null, Tile tile = null)
	{
		if (notificationsOn)
		{
			cbGenericNotification?.Invoke(notification, faction, tile);
		}
	}

	#endregion // Notifications

	#region Data Persistence

	public event System.Action cbFailedSave;

	public void Save(UnifiedData data)
	{
		try
		{
			// Tiles are appended to the existing list, so passing the same UnifiedData twice
			// duplicates them.
			for (int i = 0; i < tiles.Length; i++)
			{
				Tile t = tiles[i];
				data.objectData.tiles.Add(new TileData(t.X, t.Y, t.variation, t.Type));
			}

			// Triggers, variables and strings are stored as references to the live lists, not as
			// copies.
			data.objectData.triggers = triggers;
			data.objectData.variables = variables;
			data.objectData.strings = strings;

			data.metaData.winCondition = winCondition;
			data.metaData.difficulty = difficulty;
			data.metaData.battleOnly = battleOnly;

			cbSave?.Invoke(data);
		}
		catch (Exception e)
		{
			// The failure is logged and announced, then rethrown so that the caller still sees it.
			Debug.LogError(e.Message);
			cbFailedSave?.Invoke();
			throw;
		}
	}

	public void Save(SavedGame data)
	{
		data.unifiedData.metaData.displayName = displayName;
		data.unifiedData.metaData.description = description;

		// Effects are saved by reference to the live list.
		data.effects = effects;
		data.weather = _weather;

		cbOnGameSaved?.Invoke(data);
	}

	#endregion // Data Persistence
}
