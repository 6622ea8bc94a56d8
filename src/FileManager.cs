/*
 * Persists maps, campaigns and saved games as encrypted JSON and reads them back. SaveFile(string)
 * decides what to write from the current state: a campaign with no world loaded, a map or campaign
 * chapter in edit mode, or a running game. Each branch serializes with Json.NET and passes the
 * text to SaveEncrypted, which encrypts it with the shared Key and writes the bytes. The LoadFile
 * overloads and LoadFiles reverse this with the same Key, reading from a TextAsset, raw bytes or a
 * disk path. UnifiedData, MetaData, ObjectData, SavedGame and SavedFactionData are the serialized
 * shapes.
 */
using Newtonsoft.Json;
using Valritec.Triggers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using String = Valritec.Triggers.String;

public static class FileManager
{
    /// <summary>
    /// Recomputed on every access from Unity's per-user persistent data folder. CreateDirectories
    /// must have run before SaveEncrypted writes here, because File.WriteAllBytes does not create
    /// missing folders.
    /// </summary>
    public static string PathToSaveFiles => Path.Combine(Application.persistentDataPath, "Save");
    public static string PathToCustomMaps => Path.Combine(Application.persistentDataPath, "Maps");
    public static string PathToCustomCampaigns => Path.Combine(Application.persistentDataPath, "Campaigns");

    /// <summary>
    /// One key is used for encrypting in SaveEncrypted and Encrypt and for decrypting in every load
    /// path, so files written with one key value cannot be read back after it changes.
    /// </summary>
    private static readonly string Key = "ENCRYPTION_KEY_PLACEHOLDER";

    /// <summary>
    /// These paths are relative to a Resources folder and have no extension, as Resources.Load
    /// expects; the editor branches of SaveFile write matching .bytes files so they load as
    /// TextAssets.
    /// </summary>
    public static string PathToMetaData(string name) => "Maps/MetaData/" + name;
    public static string PathToObjectData(string name) => "Maps/ObjectData/" + name;

    /// <summary>
    /// Creates only the folders that are missing; existing folders and their contents are left
    /// alone.
    /// </summary>
    public static void CreateDirectories()
    {
        string path = PathToSaveFiles;
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        path = PathToCustomMaps;
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        path = PathToCustomCampaigns;
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }

    /// <summary>
    /// Returns false only when the name is empty or becomes empty after cleaning; otherwise it
    /// writes and returns true, and I/O errors surface as exceptions rather than as a false result.
    /// </summary>
    public static bool SaveFile(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return false;

        // Sanitize file name
        Regex reg = new Regex("[\\\\/:*?\"<>|]");
        // Strips characters Windows forbids in file names, e.g. "My:Map?" becomes "MyMap"; the
        // name is checked again because "???" would be left empty.
        fileName = reg.Replace(fileName, "");

        if (string.IsNullOrWhiteSpace(fileName)) return false;

        // A campaign with no world loaded is saved on its own, named after the cleaned fileName.
        // Every other case reaches the else branch, which dereferences World.me and so needs a
        // loaded world.
        if (Campaign.currCampaign != null && World.me == null)
        {
            if (Application.isEditor)
            {
                // Inside the editor the file goes to a fixed absolute path in the project's
                // Resources folder; in a build it goes under PathToCustomCampaigns.
                SaveEncrypted("E:\\Torbetia\\Assets\\Resources\\Campaigns\\" + fileName + ".bytes", JsonConvert.SerializeObject(Campaign.currCampaign));
            }
            else
            {
                SaveEncrypted(Path.Combine(PathToCustomCampaigns, fileName + ".bytes"), JsonConvert.SerializeObject(Campaign.currCampaign));
            }
        }
        else
        {
            // A fresh GUID is issued on every save, and isCustom is true only for saves made
            // outside the editor; CreateUnifiedData later uses that flag to choose between
            // Resources and the Maps folder.
            MetaData metaData = new MetaData(fileName, Guid.NewGuid().ToString(), !Application.isEditor, World.me.width, World.me.height);
            ObjectData objectData = new ObjectData(World.me.idManager.CurrentObjectId, World.me.idManager.CurrentDeliveryId);
            UnifiedData unifiedData = new UnifiedData(metaData, objectData);

            // Runs before any serialization below, so everything written reflects what
            // World.me.Save has put into unifiedData.
            World.me.Save(unifiedData);

            if (World.isEditMode)
            {
                if (Campaign.currCampaign != null)
                {
                    // In edit mode with an open campaign, the map is stored as a chapter of that
                    // campaign rather than as a standalone map.
                    Campaign.currCampaign.SaveChapter(unifiedData, string.Empty, string.Empty);

                    // The campaign receives a new id on every chapter save, so the id stored
                    // with older saved games no longer matches it.
                    Campaign.currCampaign.id = Guid.NewGuid().ToString();

                    if (Application.isEditor)
                    {
                        // In the editor the campaign file is named after its first display-name
                        // value, while the build branch uses GetFileName, so the two can name the
                        // same campaign differently.
                        SaveEncrypted("E:\\Torbetia\\Assets\\Resources\\Campaigns\\" + Campaign.currCampaign.displayName.getValue(index: 0) + ".bytes", JsonConvert.SerializeObject(Campaign.currCampaign));
                    }
                    else
                    {
                        // Builds also write the chapter as a standalone custom map (.meta and
                        // .object) next to the updated campaign file.
                        string path = Path.Combine(PathToCustomMaps, fileName);
                        SaveEncrypted(path + ".meta", JsonConvert.SerializeObject(metaData));
                        SaveEncrypted(path + ".object", JsonConvert.SerializeObject(objectData));
                        SaveEncrypted(Path.Combine(PathToCustomCampaigns, Campaign.currCampaign.GetFileName() + ".bytes"), JsonConvert.SerializeObject(Campaign.currCampaign));
                    }
                }
                else
                {
                    // Only standalone maps get a preview, with one pixel per tile coloured by
                    // Minimap.GetPixelColorForTile, so a 64×48 map yields a 64×48 texture.
                    Texture2D tex = new Texture2D(World.me.width, World.me.height);
                    World.me.IterateTiles(t => tex.SetPixel(t.X, t.Y, Minimap.GetPixelColorForTile(t)));
                    tex.Apply();

                    // This is assigned before metaData is serialized below, so the preview bytes
                    // end up in the saved metadata; chapters saved in the campaign branch above
                    // carry no preview.
                    metaData.preview = tex.GetRawTextureData();

                    if (Application.isEditor)
                    {
                        // Editor output uses .bytes so Resources.Load can read it back through
                        // PathToMetaData and PathToObjectData. Builds use .meta and .object under
                        // the Maps folder, which LoadFiles and CreateUnifiedData read.
                        SaveEncrypted("E:\\Torbetia\\Assets\\Resources\\Maps\\MetaData\\" + fileName + ".bytes", JsonConvert.SerializeObject(metaData));
                        SaveEncrypted("E:\\Torbetia\\Assets\\Resources\\Maps\\ObjectData\\" + fileName + ".bytes", JsonConvert.SerializeObject(objectData));
                    }
                    else
                    {
                        string path = Path.Combine(PathToCustomMaps, fileName);
                        SaveEncrypted(path + ".meta", JsonConvert.SerializeObject(metaData));
                        SaveEncrypted(path + ".object", JsonConvert.SerializeObject(objectData));
                    }
                }
            }
            else
            {
                // Play mode: a saved game records the local faction and the main camera's x and y
                // alongside the map data, all in one .sav file under the Save folder.
                string path = Path.Combine(PathToSaveFiles, fileName);
                SavedGame savedGame = new SavedGame(Faction.localFactionId, unifiedData, Camera.main.transform.position.x, Camera.main.transform.position.y);

                if (Campaign.currCampaign != null)
                {
                    // Stays null when no campaign is open.
                    savedGame.campaignId = Campaign.currCampaign.id;
                }

                // Hands World.me the SavedGame itself, whose extra fields (projectiles,
                // deliveries, counters, faction data) are not filled anywhere else in this method.
                World.me.Save(savedGame);

                SaveEncrypted(path + ".sav", JsonConvert.SerializeObject(savedGame));
            }
        }

        return true;
    }

    /// <summary>
    /// Writes an existing map pair to the Maps folder under metaData.fileName, overwriting files of
    /// that name; unlike SaveFile(string), it neither cleans the name nor touches World.me.
    /// </summary>
    public static void SaveFile(UnifiedData ud)
    {
        string path = Path.Combine(PathToCustomMaps, ud.metaData.fileName);
        SaveEncrypted(path + ".meta", JsonConvert.SerializeObject(ud.metaData));
        SaveEncrypted(path + ".object", JsonConvert.SerializeObject(ud.objectData));
    }

    /// <summary>
    /// Every write passes through here. File.WriteAllBytes replaces any existing file, and the log
    /// line reports the path and the encrypted size in bytes.
    /// </summary>
    private static void SaveEncrypted(string path, string json)
    {
        byte[] encrypted = Encryption.Encrypt(json, Key);
        File.WriteAllBytes(path, encrypted);
        Debug.Log($"{path} ({encrypted.Length})");
    }

    /// <summary>
    /// Used for maps bundled as Resources. A null or empty decryption result yields null instead of
    /// an exception, while malformed JSON still throws from Json.NET.
    /// </summary>
    public static T LoadFile<T>(TextAsset file) where T : class
    {
        string json = Encryption.Decrypt(file.bytes, Key);

        return json == null || json.Length == 0 ? null : JsonConvert.DeserializeObject<T>(json);
    }

    /// <summary>
    /// Same as the TextAsset overload, but for bytes already in memory, such as those returned by
    /// LoadBytes or Encrypt.
    /// </summary>
    public static T LoadFile<T>(byte[] bytes) where T : class
    {
        string json = Encryption.Decrypt(bytes, Key);

        return json == null || json.Length == 0 ? null : JsonConvert.DeserializeObject<T>(json);
    }

    /// <summary>
    /// Builds the path as folder + name + "." + extension, so extension is passed without a dot:
    /// (PathToCustomMaps, "Forest", "object") reads Forest.object. A missing file throws from
    /// File.ReadAllBytes.
    /// </summary>
    public static T LoadFile<T>(string path, string name, string extension) where T : class
    {
        string json = Encryption.Decrypt(File.ReadAllBytes(Path.Combine(path, name + "." + extension)), Key);

        return json == null || json.Length == 0 ? null : JsonConvert.DeserializeObject<T>(json);
    }

    /// <summary>
    /// Returns the still-encrypted bytes, which LoadFile&lt;T&gt;(byte[]) can decode later.
    /// </summary>
    public static byte[] LoadBytes(string path, string name, string extension) => File.ReadAllBytes(Path.Combine(path, name + "." + extension));

    /// <summary>
    /// A map's meta and object data as one encrypted file, as LoadFile&lt;UnifiedData&gt; reads it.
    /// </summary>
    public static byte[] Encrypt(UnifiedData ud) => Encryption.Encrypt(JsonConvert.SerializeObject(ud), Key);

    /// <summary>
    /// An empty file returns null before decryption is attempted; any other content follows the
    /// same null-or-empty rule as the other overloads.
    /// </summary>
    public static T LoadFile<T>(string fullPath) where T : class
    {
        byte[] bytes = File.ReadAllBytes(fullPath);
        if (bytes == null || bytes.Length == 0) return null;

        string json = Encryption.Decrypt(bytes, Key);

        return json == null || json.Length == 0 ? null : JsonConvert.DeserializeObject<T>(json);
    }

    /// <summary>
    /// The result array is sized to every file in the folder, so entries skipped for a wrong
    /// extension or a failed decryption stay null and are dropped at the end. With a.meta, b.object
    /// and c.meta and extension "meta", it fills [A, null, C] and returns [A, C]. The extension
    /// match is case-sensitive, and subfolders are not searched.
    /// </summary>
    public static T[] LoadFiles<T>(string path, string extension) where T : class
    {
        string[] files = Directory.GetFiles(path);
        T[] metaDatas = new T[files.Length];

        for (int i = 0; i < files.Length; i++)
        {
            if (!files[i].EndsWith("." + extension))
            {
                continue;
            }

            string json = Encryption.Decrypt(File.ReadAllBytes(files[i]), Key);

            // A file that decrypts to nothing is logged and skipped so the remaining files still
            // load; a Json.NET exception on bad JSON would still abort the whole call.
            if (string.IsNullOrEmpty(json))
            {
                Debug.LogError("Failed to load map meta data (" + files[i] + ")");
                continue;
            }
            else
            {
                metaDatas[i] = JsonConvert.DeserializeObject<T>(json);
            }
        }

        return metaDatas.Where(t => t != null).ToArray();
    }

    /// <summary>
    /// Loads the object data from the same source the map came from: Resources for built-in maps
    /// and the Maps folder for custom ones. Returns null when that object data decrypts to nothing.
    /// </summary>
    public static UnifiedData CreateUnifiedData(MetaData metaData)
    {
        ObjectData objectData = null;

        if (!metaData.isCustom)
        {
            objectData = LoadFile<ObjectData>(Resources.Load<TextAsset>(PathToObjectData(metaData.fileName)));
        }
        else
        {
            objectData = LoadFile<ObjectData>(PathToCustomMaps, metaData.fileName, "object");
        }

        if (objectData == null)
        {
            return null;
        }

        return new UnifiedData(metaData, objectData);
    }
}

/// <summary>
/// Pairs one map's metadata and object data; SaveFile writes the two halves to separate files,
/// while Encrypt stores both in a single blob.
/// </summary>
[Serializable]
public class UnifiedData
{
    public MetaData metaData;
    public ObjectData objectData;

    public UnifiedData(MetaData metaData, ObjectData objectData)
    {
        this.metaData = metaData;
        this.objectData = objectData;
    }
}

/// <summary>
/// Describes a map for listing and setup; SaveFile creates it with a GUID and a factions array of
/// Faction.MaxFactionSlots entries.
/// </summary>
[Serializable]
public class MetaData
{
    public static string NAME_KEY = "MAP_NAME";
    public static string DESC_KEY = "MAP_DESCRIPTION";

    public string id;
    public byte[] preview;
    public bool isCustom;
    public string fileName;
    public String displayName;
    public String description;
    public int width, height;
    public WinCondition winCondition;
    public Difficulty difficulty;
    public FactionData[] factions;
    public int[] teams;
    public string background;
    public bool lockFactionSettings;
    public bool battleOnly;
    public bool startAsNeutral;

    /// <summary>
    /// Produces the display name followed by the playable faction count in parentheses, e.g.
    /// "Valley (3)".
    /// </summary>
    public override string ToString()
    {
        return $"{displayName.getValue(-1)} ({PlayableFactionCount()})";
    }

    public MetaData(string fileName, string id, bool isCustom, int width, int height)
    {
        this.fileName = fileName;
        this.id = id;
        this.isCustom = isCustom;
        this.width = width;
        this.height = height;

        factions = new FactionData[Faction.MaxFactionSlots];
    }

    /// <summary>
    /// Counts slots whose type is not None; it indexes every entry, so it relies on factions having
    /// been set by the constructor or by deserialization.
    /// </summary>
    public int FactionCount()
    {
        int count = 0;
        for (int i = 0; i < factions.Length; i++)
        {
            if (factions[i].type != FactionType.None) count++;
        }

        return count;
    }

    /// <summary>
    /// With lockFactionSettings off, every non-None slot counts as playable; with it on, only Human
    /// slots count. Slots Human, Human and one other non-None type give 3 when unlocked and 2 when
    /// locked.
    /// </summary>
    public int PlayableFactionCount()
    {
        if (!lockFactionSettings)
        {
            return FactionCount();
        }

        int count = 0;
        for (int i = 0; i < factions.Length; i++)
        {
            if (factions[i].type == FactionType.Human) count++;
        }

        return count;
    }
}

/// <summary>
/// Holds every placed object of a map, plus the object and delivery id counters that SaveFile
/// copies from World.me.idManager.
/// </summary>
[Serializable]
public class ObjectData
{
    public List<TileData> tiles;
    public List<UnitData> units;
    public List<BuildingData> buildings;
    public List<TileworkData> tileworks;
    public List<DoodadData> doodads;
    public List<SignpostData> signposts;
    public List<TreasureData> treasures;
    public List<Trigger> triggers;
    public List<Dialogue> dialogues;
    public List<Variable> variables;
    public List<String> strings;
    public ushort[,,] fogStates;
    public int currentObjectId;
    public int currentDeliveryId;

    /// <summary>
    /// Only the seven object lists are created here; triggers, dialogues, variables, strings and
    /// fogStates stay null until assigned elsewhere or read from JSON.
    /// </summary>
    public ObjectData(int currentObjectId, int currentDeliveryId)
    {
        tiles = new List<TileData>();
        units = new List<UnitData>();
        buildings = new List<BuildingData>();
        tileworks = new List<TileworkData>();
        doodads = new List<DoodadData>();
        signposts = new List<SignpostData>();
        treasures = new List<TreasureData>();
        this.currentObjectId = currentObjectId;
        this.currentDeliveryId = currentDeliveryId;
    }
}

/// <summary>
/// A running game: the map data plus camera position, local faction and live state such as
/// projectiles, deliveries, effects, weather and per-faction data.
/// </summary>
[Serializable]
public class SavedGame
{
    private int currDeliveryId = 0;

    public string campaignId;
    public int localFactionId;
    public UnifiedData unifiedData;
    public float cameraX;
    public float cameraY;
    public List<ProjectileData> projectiles;
    public List<DeliveryData> deliveries;
    public List<Effect> effects;
    public Weather weather;
    public IncreasingProbability diseaseCounter;
    public IncreasingProbability weatherCounter;
    public IncreasingProbability factionEventCounter;
    public IncreasingProbability fireCounter;
    public float[] priceModifiers;
    public SavedFactionData[] factionData;

    /// <summary>
    /// Post-increment counter, so successive calls return 0, 1, 2 and so on, starting from the
    /// initial 0.
    /// </summary>
    public int GetNewDeliveryId()
    {
        int ret = currDeliveryId;
        currDeliveryId++;
        return ret;
    }

    /// <summary>
    /// Creates the three runtime lists and a factionData array of Faction.MaxFactionSlots entries;
    /// weather, the probability counters and priceModifiers stay null here.
    /// </summary>
    public SavedGame(int localFactionId, UnifiedData unifiedData, float cameraX, float cameraY)
    {
        this.localFactionId = localFactionId;
        this.unifiedData = unifiedData;
        this.cameraX = cameraX;
        this.cameraY = cameraY;
        factionData = new SavedFactionData[Faction.MaxFactionSlots];
        deliveries = new List<DeliveryData>();
        projectiles = new List<ProjectileData>();
        effects = new List<Effect>();
    }
}

[Serializable]
public class SavedFactionData
{
    public float x, y;
    public int taxRate;
    public int rations;
    public byte[] research;
    public byte[] distribution;
    public Relationship[] relations;
    public float score;
    public int coins;
    public int knowledge;
    public string[] disabledObjects;
    public string currEvent;
    public int nextCivilianTimer;
    public Declaration[] declarations;

    /// <summary>
    /// Json.NET builds instances through this constructor. disabledObjects and declarations arrive
    /// as lists and are copied into arrays, while research, distribution and relations are kept by
    /// reference.
    /// </summary>
    [JsonConstructor]
    public SavedFactionData(float x, float y, int taxRate, int rations, byte[] research, byte[] distribution, Relationship[] relations, float score, int coins,
        int knowledge, List<string> disabledObjects, string currEvent, int nextCivilianTimer, List<Declaration> declarations)
    {
        this.x = x;
        this.y = y;
        this.taxRate = taxRate;
        this.rations = rations;
        this.relations = relations;
        this.score = score;
        this.coins = coins;
        this.knowledge = knowledge;
        this.distribution = distribution;
        this.research = research;
        this.disabledObjects = disabledObjects.ToArray();
        this.currEvent = currEvent;
        this.nextCivilianTimer = nextCivilianTimer;
        this.declarations = declarations.ToArray();
    }
}
