/*
 * Builds static lookup tables of game prototypes once per run, from a set of sprites and a set of
 * comma-separated text assets. Pathmaps are read first from sprite pixel colours, with every cell
 * stored as an offset from a green entrance pixel. Then buffs, units, buildings, tilework, spells
 * and optional characters are each parsed from their own asset, skipping each asset's first line
 * as a header. Buildings look up their pathmap by name, so pathmaps must be filled before the
 * building pass. Every table is a public static dictionary that the rest of the game reads after
 * this call.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public static class Prototypes
{
    /// <summary>
    /// Keyed by sprite name. A non-empty table also makes later calls to LoadPrototypes return at
    /// once, so an empty result (for example, all sprites invalid) lets a later call parse
    /// everything again.
    /// </summary>
    public static Dictionary<string, Pathmap> pathmaps;
    public static Dictionary<string, UnitPrototype> unitPrototypes;
    public static Dictionary<string, BuildingPrototype> buildingPrototypes;
    public static Dictionary<string, TileworkPrototype> tileworkPrototypes;
    /// <summary>
    /// Keyed by a spell row's description column, not by its spell type, since several rows can
    /// share a type such as ApplyBuff.
    /// </summary>
    public static Dictionary<string, Spell> spells;
    public static Dictionary<string, BuffPrototype> buffs;
    /// <summary>
    /// Stays unset if no CharacterDefines asset is among the defines.
    /// </summary>
    public static Dictionary<string, Character> characters;

    /// <summary>
    /// Parses in a fixed order and reports bad rows with Debug.LogError where it checks them; other
    /// malformed values, such as a failed strict Parse, a missing column or a duplicate key passed
    /// to Add, throw and end the load partway.
    /// </summary>
    public static void LoadPrototypes(TextAsset[] defines, SpriteDatabase pathmapDatabase)
    {
        // Already loaded: leave every table as it is.
        if(pathmaps != null && pathmaps.Count > 0)
        {
            return;
        }

        // Parse pathmaps
        pathmaps = new Dictionary<string, Pathmap>(pathmapDatabase.sprites.Length);
        // One pathmap per sprite. The pixel array is read row by row, and Unity's GetPixels32
        // orders rows from the bottom of the texture up, so y grows upward.
        for(int i = 0; i < pathmapDatabase.sprites.Length; i++)
        {
            Sprite mapSprite = pathmapDatabase.sprites[i];

            Texture2D texture = mapSprite.texture;
            Vector2Int entrance = new Vector2Int(-1, -1);
            Color32[] pixels = texture.GetPixels32();
            // Index into the flat pixel array, kept in step with x and y so it equals y * width +
            // x.
            int c = 0;
            // Find entrance
            for(int y = 0; y < texture.height; y++)
            {
                for(int x = 0; x < texture.width; x++)
                {
                    Color32 color = pixels[c];
                    // Opaque pure green marks the entrance; the first one found in scan order
                    // wins.
                    if(color.r == 0 && color.g == 255 && color.b == 0 && color.a == 255)
                    {
                        entrance = new Vector2Int(x, y);
                        break;
                    }
                    c++;
                }
                if(entrance.x != -1 && entrance.y != -1)
                {
                    break;
                }
            }
            // A sprite with no entrance cannot be anchored, so it is logged and left out of the
            // table.
            if(entrance.x == -1 && entrance.y == -1)
            {
                Debug.LogError(mapSprite.name + " is invalid; it does not contain a green pixel for an entrance.");
                continue;
            }

            List<Collision> collisions = new List<Collision>();
            List<Border> borders = new List<Border>();
            // Second pass over the same pixels, restarting the flat index.
            c = 0;
            for(int y = 0; y < texture.height; y++)
            {
                for(int x = 0; x < texture.width; x++)
                {
                    Color32 p = pixels[c];
                    // Pixels that are not fully opaque, and opaque colours not listed below, add
                    // nothing.
                    if(p.a == 255)
                    {
                        if(p.r == 255 && p.g == 0 && p.b == 0) // Walkable
                        {
                            // Offsets are relative to the entrance: with the entrance at (3,0), a
                            // red pixel at (5,2) becomes a walkable cell at (2,2).
                            collisions.Add(new Collision(x - entrance.x, y - entrance.y, Collision.Type.Walkable));
                        }
                        else if((p.r == 255 && p.g == 0 && p.b == 255) || (p.r == 0 && p.g == 255 && p.b == 0)) // None
                        {
                            collisions.Add(new Collision(x - entrance.x, y - entrance.y, Collision.Type.None));
                        }
                        else if(p.r == 255 && p.g == 128 && p.b == 0) // Center
                        {
                            collisions.Add(new Collision(x - entrance.x, y - entrance.y, Collision.Type.Center));
                        }
                        else if(p.r == 0 && p.g == 255 && p.b == 255) // Builder slot
                        {
                            borders.Add(new Border(x - entrance.x, y - entrance.y, Border.Type.BuilderSlot));
                        }
                        else if(p.r == 0 && p.g == 0 && p.b == 255) // Border, land
                        {
                            borders.Add(new Border(x - entrance.x, y - entrance.y, Border.Type.None));
                        }
                        else if(p.r == 255 && p.g == 255 && p.b == 255) // Border, water
                        {
                            borders.Add(new Border(x - entrance.x, y - entrance.y, Border.Type.SeaRequired));
                        }
                        else if(p.r == 0 && p.g == 0 && p.b == 0) // Border, mountain
                        {
                            borders.Add(new Border(x - entrance.x, y - entrance.y, Border.Type.MountainRequired));
                        }
                        else if(p.r == 255 && p.g == 255 && p.b == 0) // Tower area
                        {
                            borders.Add(new Border(x - entrance.x, y - entrance.y, Border.Type.TowerArea));
                        }
                    }
                    c++;
                }
            }

            // Duplicate sprite names keep the first pathmap; the later one is parsed but discarded
            // after logging its name.
            if(pathmaps.ContainsKey(mapSprite.name))
            {
                Debug.LogError(mapSprite.name);
                continue;
            }
            pathmaps.Add(mapSprite.name, new Pathmap(collisions.ToArray(), borders.ToArray()));
        }

        // Parse buffs first since they are referenced by other prototypes.
        TextAsset buffAsset = GetAsset(defines, "BuffDefines");
        string[] lines = buffAsset.text.Split('\n');
        buffs = new Dictionary<string, BuffPrototype>(lines.Length);

        // Row 0 is the header. Columns: name, graphics, positive flag, permanent flag,
        // description, modifiers.
        for(int i = 1; i < lines.Length; i++)
        {
            string[] data = lines[i].Split(',');
            string prototype = data[0]; // Shared
            string graphics = data[1];
            // Only the exact lower-case text "true" counts; anything else is false.
            bool isPositive = data[2] == "true";
            bool permanent = data[3] == "true";
            string description = data[4];

            List<Modifier> modifiers = new List<Modifier>();
            // Modifiers are "value;Type" pairs joined by '|', for example "5;A|-2;B" gives two
            // modifiers.
            string[] strMods = data[5].Split('|');
            foreach(string strMod in strMods)
            {
                string[] mod = strMod.Split(';');
                modifiers.Add(new Modifier(short.Parse(mod[0]), (ModifierType) Enum.Parse(typeof(ModifierType), mod[1])));
            }

            // Add throws on a repeated buff name.
            buffs.Add(prototype, new BuffPrototype(prototype, isPositive, permanent, modifiers, graphics, description));
        }

        // Parse units
        TextAsset unitAsset = GetAsset(defines, "UnitDefines");
        // Unit lines keep any trailing carriage return, which is why some columns below are
        // compared with "\r".
        lines = unitAsset.text.Split('\n');
        unitPrototypes = new Dictionary<string, UnitPrototype>(lines.Length);

        for(int i = 1; i < lines.Length; i++)
        {
            string[] data = lines[i].Split(',');
            // Column 0 is "Name" or "Name|School"; without a school part the unit gets
            // MagicSchool.Random.
            string[] prototypeData = data[0].Split('|');
            MagicSchool magicSchool = MagicSchool.Random;
            if(prototypeData.Length > 1)
            {
                magicSchool = (MagicSchool) Enum.Parse(typeof(MagicSchool), prototypeData[1]);
            }
            string prototype = prototypeData[0]; // Shared
            
            // Unit class
            UnitClass unitClass = 0;
            // Classes joined by '+' are OR-ed together as flags. An empty column leaves the value
            // 0.
            string[] unitClasses = data[1].Split('+');
            if(unitClasses.Length == 1 && unitClasses[0] != "") // Unit only has one class
            {
                unitClass = (UnitClass) Enum.Parse(typeof(UnitClass), unitClasses[0]);
            }
            else if(unitClasses.Length > 1) // Unit has multiple classes, decode
            {
                for(int j = 0; j < unitClasses.Length; j++)
                {
                    unitClass |= (UnitClass) Enum.Parse(typeof(UnitClass), unitClasses[j]);
                }
            }

            // Foundation, Height
            short.TryParse(data[4], out short foundation);
            short.TryParse(data[5], out short height);

            // Armor, Block
            float brutalArmor = float.Parse(data[6], CultureInfo.InvariantCulture);
            float slashArmor = float.Parse(data[7], CultureInfo.InvariantCulture);
            float pierceArmor = float.Parse(data[8], CultureInfo.InvariantCulture);
            float block = float.Parse(data[9], CultureInfo.InvariantCulture);

            // Timer costs
            byte work = byte.Parse(data[10]);
            // Wares required to build
            Dictionary<Ware, ushort> wareMap = new Dictionary<Ware, ushort>();
            // Unit build costs are "Ware amount" pairs joined by '+'. A repeated ware overwrites
            // the earlier amount.
            if(data[3] != "") // If not building for free...
            {
                string[] wareData = data[3].Split('+');
                foreach(string strWare in wareData)
                {
                    string[] ware = strWare.Split(' ');
                    Ware wareType = (Ware) Enum.Parse(typeof(Ware), ware[0]);
                    ushort amount = ushort.Parse(ware[1]);
                    wareMap[wareType] = amount;
                }
            }

            // Spell names
            List<string> spellList = new List<string>();
            List<ModifierType> moods = new List<ModifierType>();
            // Entries split by ';' that parse as a ModifierType (Enum.TryParse also accepts a
            // plain number) become moods; every other entry is taken as a spell name.
            if(data[21] != "\r" && data[21] != "")
            {
                string[] strSpells = data[21].Split(';');
                for(int s = 0; s < strSpells.Length; s++)
                {
                    if(Enum.TryParse(strSpells[s], out ModifierType modifierType))
                    {
                        moods.Add(modifierType);
                    }
                    else
                    {
                        spellList.Add(strSpells[s]);
                    }
                }
            }
            // A null list marks a unit with no spells, and is checked again below before a
            // Spellcaster component is added.
            if(spellList.Count == 0)
            {
                spellList = null;
            }
            // Sprite
            string sprite = data[22];
            string projectileGraphics = data[23];
            string projectileSound = data[24];
            string attackSound = data[25];

            // Attack stats
            ushort.TryParse(data[26], out ushort thinkDuration);
            // A missing or unreadable scale falls back to 1.
            if(!float.TryParse(data[27], NumberStyles.Number, CultureInfo.InvariantCulture, out float scale))
            {
                scale = 1f;
            }
            bool.TryParse(data[28], out bool flag);
            byte.TryParse(data[29], out byte variant);
            // Built before the attack stats so the attack can be attached to the finished
            // prototype.
            UnitPrototype unitClone = new UnitPrototype(sprite, unitClass, prototype, height, work, foundation, new Armor(brutalArmor, slashArmor, pierceArmor, block), wareMap, spellList, moods.ToArray(), magicSchool, projectileGraphics, projectileSound, attackSound, thinkDuration, scale, flag, variant);

            ushort attackMinDmg = 0;
            ushort attackMaxDmg = 0;
            // Damage is "min-max" or a single value: "4-7" gives 4 and 7, "5" gives 5 and 5, and
            // an empty column leaves both at 0.
            if(data[11] != "")
            {
                string[] damage = data[11].Split('-');
                attackMinDmg = ushort.Parse(damage[0]);
                attackMaxDmg = ushort.Parse(damage.Length == 1 ? damage[0] : damage[1]);
            }
            byte.TryParse(data[12], out byte attackAnimation);
            byte.TryParse(data[13], out byte trainingTime);
            byte.TryParse(data[14], out byte attackSpeed);
            byte.TryParse(data[15], out byte healingTime);
            byte.TryParse(data[16], out byte procCounter);
            short.TryParse(data[17], out short limitPerArea);
            short.TryParse(data[18], out short limitPerMap);
            // An unrecognised value leaves the default CanAttack.
            Enum.TryParse(data[19], out CanAttack canAttack);
            unitClone.attack = new Attack(attackMinDmg, attackMaxDmg, attackAnimation, attackSpeed, trainingTime, healingTime, procCounter, canAttack, limitPerArea, limitPerMap);

            if(unitClone.attack.isRanged)
            {
                // Column 20 is "graphics|speed". When it has exactly two parts it replaces the
                // projectile graphics read from column 23 and sets the speed; otherwise both are
                // left as they are.
                string[] projectileData = data[20].Split('|');
                if(projectileData.Length == 2)
                {
                    unitClone.projectileGraphics = projectileData[0];
                    unitClone.projectileSpeed = float.Parse(projectileData[1], CultureInfo.InvariantCulture);
                }
            }

            // Components
            string[] components = data[2].Split('+');
            for(int j = 0; j < components.Length; j++)
            {
                if(string.IsNullOrWhiteSpace(components[j]))
                {
                    continue;
                }
                object comp = Type.GetType(components[j]).GetConstructor(new Type[] { }).Invoke(new object[] { });
                unitClone.AddComponent((u_Component) comp);
            }

            if(spellList != null)
            {
                unitClone.AddComponent(new Spellcaster());
            }

            // Only checked after the listed components are added, since a Spawner can only come
            // from column 2.
            if(unitClone.TryGetComponent(out Spawner spawner))
            {
                // Spawner data is "time|max|creeps;...": "3|5|a;b" gives a timeBetweenSpawns of
                // 60, maxCount 5 and two creep types. Any other part count logs the unit name and
                // leaves the spawner unconfigured.
                string[] spawnerData = data[30].Split('|');
                if(spawnerData.Length != 3)
                {
                    Debug.LogError(prototype);
                }
                else
                {
                    // Multiplied by 20, the same factor applied to the spell durations and
                    // cooldowns below.
                    spawner.timeBetweenSpawns = int.Parse(spawnerData[0]) * 20;
                    spawner.maxCount = int.Parse(spawnerData[1]);
                    spawner.creepTypes = spawnerData[2].Split(';');
                }
            }

            // The indexer lets a later row with the same name replace an earlier one.
            unitPrototypes[prototype] = unitClone;
        }

        // Parse buildings
        TextAsset buildingAsset = GetAsset(defines, "BuildingDefines");
        // Carriage returns are stripped up front here, so the last column of a building row is
        // clean.
        lines = buildingAsset.text.Replace("\r", "").Split('\n');
        buildingPrototypes = new Dictionary<string, BuildingPrototype>(lines.Length);

        for(int i = 1; i < lines.Length; i++)
        {
            string[] data = lines[i].Split(',');
            string prototype = data[0];

            // An unknown class becomes None, and an unreadable foundation becomes 1.
            if(!Enum.TryParse(data[1], out BuildingClass buildingClass))
            {
                buildingClass = BuildingClass.None;
            }

            if(!short.TryParse(data[3], out short foundation))
            {
                foundation = 1;
            }

            // Wares required to build
            Dictionary<Ware, byte> wareMap = null;
            // Building costs are written "amount Ware", the reverse of the unit cost order. Add
            // throws on a repeated ware, and the map stays null for a free building.
            if(!string.IsNullOrWhiteSpace(data[4]) && data[4] != "\r")
            {
                wareMap = new Dictionary<Ware, byte>();
                string[] wareData = data[4].Split('+');
                foreach(string strWare in wareData)
                {
                    string[] ware = strWare.Split(' ');
                    wareMap.Add((Ware) Enum.Parse(typeof(Ware), ware[1]), byte.Parse(ware[0]));
                }
            }

            // Transform
            string transform = null;
            // Transforms apply only to names with an underscore: "X_1" with column 5 set to "2"
            // gives "X_2". A name without one keeps a null transform.
            if(data[5] != "")
            {
                string[] prototypes = prototype.Split('_');
                if(prototypes.Length > 1)
                {
                    transform = prototypes[0] + "_" + data[5];
                }
            }

            // Stored wares
            Dictionary<Ware, WareInfo> storedWares = null;
            if(data[6] != "")
            {
                // Entries are "Ware capacity flag", for example "A 10 true".
                string[] storageData = data[6].Split('+');
                storedWares = new Dictionary<Ware, WareInfo>(storageData.Length);
                for(int j = 0; j < storageData.Length; j++)
                {
                    string[] ware = storageData[j].Split(' ');
                    storedWares.Add((Ware) Enum.Parse(typeof(Ware), ware[0]), new WareInfo(byte.Parse(ware[1]), bool.Parse(ware[2])));
                }
            }
            // Storehouses
            else if(buildingClass <= BuildingClass.Storehouse) // If storehouse without parameters, just assume it contains everything.
            {
                storedWares = new Dictionary<Ware, WareInfo>();
                Ware[] allWares = (Ware[]) Enum.GetValues(typeof(Ware));
                // Enum.GetValues returns values sorted by value, so starting at 1 skips the lowest
                // one.
                for(int j = 1; j < allWares.Length; j++)
                {
                    if(Constants.IsWareContainedInStorehouse(allWares[j]))
                    {
                        // Each ware that Constants accepts is stored with capacity 255 and flag
                        // true.
                        storedWares.Add(allWares[j], new WareInfo(255, true));
                    }
                }
            }

            // Jobs
            Job[] jobs = null;
            if(data[7] != "" && data[7] != "\r")
            {
                // Jobs are joined by '|', and each job is "Type+required+remove+work[+max]".
                // Required and removed wares are space-separated lists, and an empty list stays
                // null.
                string[] strJobs = data[7].Split('|');
                List<Job> jobsList = new List<Job>();
                for(int j = 0; j < strJobs.Length; j++)
                {
                    string[] strJob = strJobs[j].Split('+');
                    Ware[] requiredWares = null;
                    Ware[] removeWares;

                    if(strJob[1] != "")
                    {
                        string[] wareString = strJob[1].Split(' ');
                        requiredWares = new Ware[wareString.Length];
                        for(int k = 0; k < wareString.Length; k++)
                        {
                            requiredWares[k] = (Ware) Enum.Parse(typeof(Ware), wareString[k]);
                        }
                    }

                    removeWares = null;
                    if(strJob[2] != "")
                    {
                        string[] removeString = strJob[2].Split(' ');
                        removeWares = new Ware[removeString.Length];
                        for(int k = 0; k < removeString.Length; k++)
                        {
                            removeWares[k] = (Ware) Enum.Parse(typeof(Ware), removeString[k]);
                        }
                    }

                    byte maxWaresToRemove = 0;

                    // A job with fewer than five parts defaults to removing one ware.
                    if(strJob.Length < 5)
                    {
                        maxWaresToRemove = 1;
                    }
                    else if(strJob[4] != "")
                    {
                        maxWaresToRemove = byte.Parse(strJob[4]);
                    }

                    // Timer cost
                    short work = (short) (int.Parse(strJob[3]) * 3);

                    // Job type
                    if(!Enum.TryParse(strJob[0], out JobType jobType))
                    {
                        jobType = JobType.Inside;
                    }

                    // The job's id is its position in the column, so reordering jobs in the data
                    // changes their ids.
                    Job job = new Job((byte) j, jobType, requiredWares, removeWares, maxWaresToRemove, work);
                    jobsList.Add(job);
                }

                if(jobsList.Count > 0)
                {
                    jobs = jobsList.ToArray();
                }
            }

            // Training area
            int trainingArea = 0;
            if(data[8] != "")
            {
                trainingArea = int.Parse(data[8]);
            }

            // A building whose pathmap name is not found is logged in quotes and not registered at
            // all.
            if(!pathmaps.TryGetValue(data[10], out Pathmap map))
            {
                Debug.LogError("'" + data[10] + "'");
                continue;
            }
            
            string spriteStartOrIfLast = data[11];
            string spriteAddition = data[12];
            byte planks;
            // Unreadable planks leave 0.
            byte.TryParse(data[13], out planks);
            bool playBuildAnimation = data[14] == "true";
            bool onCastleHill = data[15] == "true";
            BuildingPrototype buildingClone = new BuildingPrototype(buildingClass, prototype, foundation, storedWares, transform, jobs, trainingArea, wareMap, map, spriteStartOrIfLast, spriteAddition, planks, playBuildAnimation, onCastleHill);

            // Column 16 is read twice: as the custom value of cultural buildings and as the
            // ownership radius of garrisons.
            if(buildingClone.IsCultural() && int.TryParse(data[16], out int customValue))
            {
                buildingClone.customValue = customValue;
            }

            // Components
            string[] components = data[2].Split('+');
            for(int j = 0; j < components.Length; j++)
            {
                if(string.IsNullOrWhiteSpace(components[j]))
                {
                    continue;
                }
                object comp = Type.GetType(components[j]).GetConstructor(new Type[] { }).Invoke(new object[] { });
                buildingClone.AddComponent((b_Component) comp);
            }

            if(buildingClone.TryGetComponent(out Garrison garrison))
            {
                // Passing the field as an out argument sets it to 0 when the column is not a
                // number.
                int.TryParse(data[16], out garrison.ownershipRadius);
                // Garrison size is "building/monster". Each loop pass reads parts 0 and 1, so the
                // same pair is set once per part. A value with no '/' sets nothing.
                string[] garrisonSizeData = data[17].Split('/');
                for(int j = 0; j < garrisonSizeData.Length; j++)
                {
                    if(garrisonSizeData.Length > 1 && int.TryParse(garrisonSizeData[0], out int buildingSize) && int.TryParse(garrisonSizeData[1], out int monsterSize))
                    {
                        garrison.SetSlotCounts(buildingSize, monsterSize);
                    }
                }

                int.TryParse(data[18], out garrison.maxDoorHp);
            }

            // An empty column 9 leaves the trainer's list untouched.
            if(data[9] != "" && buildingClone.TryGetComponent(out UnitTrainer trainer))
            {
                // Trainable unit names are separated by ';'.
                trainer.trains = data[9].Split(';');
            }

            // As with units, a later duplicate row replaces the earlier prototype.
            buildingPrototypes[prototype] = buildingClone;
        }

        // Parse tilework
        TextAsset tileworkAsset = GetAsset(defines, "TileworkDefines");
        lines = tileworkAsset.text.Split('\n');
        tileworkPrototypes = new Dictionary<string, TileworkPrototype>(lines.Length);

        for(int i = 1; i < lines.Length; i++)
        {
            // Columns: class, name, a text passed through as the last constructor argument, "Ware
            // duration" cost, worker count, build-animation flag.
            string[] data = lines[i].Split(',');
            if(!Enum.TryParse(data[0], out BuildingClass buildingClass))
            {
                buildingClass = BuildingClass.None;
            }

            string prototype = data[1];
            Ware cost = Ware.NONE;
            int duration = 0;
            if(data[3] != "")
            {
                string[] split = data[3].Split(' ');
                // Only an exact two-part cost is read. The duration is parsed strictly, but an
                // unknown ware name leaves the cost at NONE.
                if(split.Length == 2)
                {
                    duration = int.Parse(split[1]);
                    Enum.TryParse(split[0], out cost);
                }
            }

            byte.TryParse(data[4], out byte maxWorkers);
            bool.TryParse(data[5], out bool playBuildAnimation);

            // Foundation is fixed at 1, and Add throws on a repeated name.
            tileworkPrototypes.Add(prototype, new TileworkPrototype(buildingClass, prototype, 1, cost, duration, maxWorkers, playBuildAnimation, data[2]));
        }

        // Parse spells
        TextAsset spellAsset = GetAsset(defines, "SpellDefines");
        lines = spellAsset.text.Split('\n');
        spells = new Dictionary<string, Spell>(lines.Length);

        for(int i = 1; i < lines.Length; i++)
        {
            // Shared columns 0 to 9 and 16 are read for every spell; columns 10 to 15 depend on
            // the spell type in column 0.
            string[] data = lines[i].Split(',');
            string prototype = data[0];
            string description = data[1];
            string sprite = data[2];

            byte.TryParse(data[3], out byte cooldown);

            byte.TryParse(data[4], out byte range);

            short.TryParse(data[5], out short time);
            // Duration is scaled by 20 after parsing, so an unreadable value stays 0.
            time *= 20;

            short.TryParse(data[6], out short mana);
            short.TryParse(data[7], out short cost);

            byte.TryParse(data[8], out byte conditions);
            
            Spell spell = null;

            if(prototype == "ApplyBuff")
            {
                string buffPrototype = data[10];

                // Any text other than the two listed words gives 0, meaning no requirement.
                byte needsBuff = (byte)(data[11] == "Ally" ? 1 : data[11] == "Enemy" ? 2 : 0); // 1 = ally, 2 = enemy
                bool needSameSchool;
                bool.TryParse(data[12], out needSameSchool);
                byte needsEffect = (byte)(data[13] == "Organic" ? 1 : data[13] == "Non-organic" ? 2 : 0); // 1 = organic, 2 = non-organic
                ushort debuffCooldown;
                ushort.TryParse(data[14], out debuffCooldown);
                // Cooldown is scaled by 20 like the duration: "3" gives 60.
                debuffCooldown *= 20;
                ushort maxTargets;
                ushort.TryParse(data[15], out maxTargets);

                spell = new ApplyBuff(description, sprite, cooldown, range, time, mana, cost, conditions, buffPrototype, debuffCooldown, maxTargets, needsBuff, needSameSchool, needsEffect);
            }
            else if(prototype == "Dispel")
            {
                MagicSchool magicSchool = (MagicSchool) Enum.Parse(typeof(MagicSchool), data[10]);
                spell = new Dispel(description, sprite, cooldown, range, time, mana, cost, conditions, magicSchool);
            }
            else if(prototype == "SummonEffect")
            {
                string summonPrototype = data[10];
                ushort summonAmount;
                ushort.TryParse(data[11], out summonAmount);
                spell = new SummonEffect(description, sprite, cooldown, range, time, mana, cost, conditions, summonPrototype, summonAmount);
            }
            else if(prototype == "RaiseEffect")
            {
                string raisePrototype = data[10];
                ushort amount;
                ushort.TryParse(data[11], out amount);
                spell = new RaiseEffect(description, sprite, cooldown, range, time, mana, cost, conditions, raisePrototype, amount);
            }
            else if(prototype == "SummonObject" || prototype == "SummonDemon" || prototype == "RaiseDead")
            {
                string buildingPrototype = data[10];
                byte buildingFoundation;
                byte.TryParse(data[11], out buildingFoundation);
                ushort buildingTime;
                ushort.TryParse(data[12], out buildingTime);
                buildingTime *= 20;

                if(prototype == "SummonObject")
                {
                    spell = new SummonWidget(description, sprite, cooldown, range, time, mana, cost, conditions, buildingPrototype, buildingFoundation, buildingTime);
                }
                else if(prototype == "SummonDemon")
                {
                    spell = new SummonDemon(description, sprite, cooldown, range, time, mana, cost, conditions, buildingPrototype, buildingFoundation, buildingTime);
                }
                else
                {
                    byte boneCost;
                    byte.TryParse(data[15], out boneCost);
                    // Only RaiseDead reads columns 13 and 14, and it parses them strictly, so an
                    // empty value throws here.
                    spell = new RaiseDead(description, sprite, cooldown, range, time, mana, cost, conditions, buildingPrototype, buildingFoundation, buildingTime, byte.Parse(data[13]), byte.Parse(data[14]), boneCost);
                }
            }
            else if(prototype == "Transmute")
            {
                Ware from = (Ware) Enum.Parse(typeof(Ware), data[10]);
                byte fromAmount = byte.Parse(data[11]);
                Ware to = (Ware) Enum.Parse(typeof(Ware), data[12]);
                byte toAmount = byte.Parse(data[13]);
                spell = new Transmute(description, sprite, cooldown, range, time, mana, cost, conditions, from, fromAmount, to, toAmount);
            }
            else if(prototype == "ImproveWork")
            {
                // Names of work components separated by ';'.
                string[] workComponents = data[10].Split(';');
                ushort percent;
                ushort.TryParse(data[11], out percent);
                // The percent column is scaled by 20 as well: "10" gives 200.
                percent *= 20;
                spell = new ImproveWork(description, sprite, cooldown, range, time, mana, cost, conditions, workComponents, percent);
            }
            else if(prototype == "Conjure")
            {
                Ware ware = (Ware) Enum.Parse(typeof(Ware), data[10]);
                short amount = short.Parse(data[11]);
                short decayTime = short.Parse(data[12]);
                spell = new Conjure(description, sprite, cooldown, range, time, mana, cost, conditions, ware, amount, decayTime);
            }
            else if(prototype == "Growth")
            {
                // Only the exact text "true" enables growth; anything else is false. The same rule
                // applies to the fertility direction below.
                bool growth = data[10] == "true";
                spell = new Growth(description, sprite, cooldown, range, time, mana, cost, conditions, growth);
            }
            else if (prototype == "ChangeTerrainFertility")
            {
                bool up = data[10] == "true";
                spell = new ChangeTerrainFertility(description, sprite, cooldown, range, time, mana, cost, conditions, up);
            }
            else if (prototype == "InstantBuild")
            {
                spell = new InstantBuild(description, sprite, cooldown, range, time, mana, cost, conditions);
            }
            else if(prototype == "DrainLife")
            {
                int damage = int.Parse(data[10]);
                spell = new DrainLife(description, sprite, cooldown, range, time, mana, cost, conditions, damage);
            }
            else if(prototype == "ForbiddenKnowledge")
            {
                int research = int.Parse(data[10]);
                spell = new ForbiddenKnowledge(description, sprite, cooldown, range, time, mana, cost, conditions, research);
            }
            else if(prototype == "Inferno")
            {
                ushort debuffCooldown = ushort.Parse(data[10]);
                spell = new Inferno(description, sprite, cooldown, range, time, mana, cost, conditions, debuffCooldown);
            }
            else
            {
                // Rows with an unrecognised spell type are skipped and get no entry.
                continue;
            }

            spell.animation = data[9];
            // Column 16 can be the last one on a line that still has its carriage return, so it is
            // stripped here.
            spell.sfx = data[16].Replace("\r", "");
            // Add throws on a repeated description, since descriptions are the keys.
            spells.Add(description, spell);
        }

        TextAsset characterAsset = GetAsset(defines, "CharacterDefines");
        // Unlike the other assets, a missing character asset is allowed and just ends the load.
        if(characterAsset == null)
        {
            return;
        }

        lines = characterAsset.text.Split('\n');
        characters = new Dictionary<string, Character>(lines.Length);

        for(int i = 1; i < lines.Length; i++)
        {
            // Columns: class, hero prototype, name, bust sprite, traits, wares, a single ware,
            // name flag.
            string[] data = lines[i].Split(',');
            string heroClass = data[0];
            string heroPrototype = data[1];
            string prototype = data[2];
            string bustSprite = data[3];

            List<Character.Trait> traits = null;
            // Traits are "Function;n;n" groups joined by '|'. The list stays null when the column
            // is empty.
            if(data[4] != "\r" && data[4] != "")
            {
                traits = new List<Character.Trait>();
                string[] traitsData = data[4].Split('|');
                foreach(string trait in traitsData)
                {
                    string[] traitData = trait.Split(';');
                    // An unknown function is logged with the character name and skipped, while the
                    // other traits are kept.
                    if(Enum.TryParse(traitData[0], out Character.Trait.Function function))
                    {
                        int[] t = null;
                        // Numbers after the function name become its int arguments: "F;2;5" gives
                        // [2, 5]. A function with no numbers gets a null array.
                        if(traitData.Length > 1)
                        {
                            t = new int[traitData.Length - 1];
                            for(int j = 1; j < traitData.Length; j++)
                            {
                                t[j - 1] = int.Parse(traitData[j]);
                            }
                        }
                        traits.Add(new Character.Trait(function, t));
                    }
                    else
                    {
                        Debug.LogError(prototype + " " + traitData[0]);
                    }
                }
            }

            string[] wareData = data[5].Split('|');
            // This local array hides the static spells field inside the loop. It holds wares
            // parsed strictly from '|'-separated names.
            Ware[] spells = new Ware[wareData.Length];
            for(int w = 0; w < wareData.Length; w++)
            {
                spells[w] = (Ware) Enum.Parse(typeof(Ware), wareData[w]);
            }

			// An unreadable ware leaves the default Ware value.
			Enum.TryParse(data[6], out Ware ware);
            bool hasName;
            bool.TryParse(data[7], out hasName);

            // Add throws on a repeated character name.
            characters.Add(prototype, new Character(heroClass, heroPrototype, prototype, bustSprite, spells, ware, traits, hasName));
        }
    }

    /// <summary>
    /// Linear search by asset name that returns the first match, or null when no asset has that
    /// name.
    /// </summary>
    private static TextAsset GetAsset(TextAsset[] defines, string name)
    {
        for(int i = 0; i < defines.Length; i++)
        {
            if(defines[i].name == name)
            {
                return defines[i];
            }
        }
        return null;
    }


}
