/*
 * Serializable snapshots of placed objects and runtime records that ObjectData and SavedGame carry
 * through JSON. WidgetData holds the id, faction, position, type, hitpoints and life timer shared
 * by units, buildings and tileworks; the other types stand alone. Each type has a
 * [JsonConstructor] constructor whose parameters Json.NET matches to JSON properties by name, and
 * any field that is not a parameter is left at its default by that constructor.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

[Serializable]
public abstract class WidgetData
{
    public int id, factionId, x, y;
    public string type;
    public int hitpoints, lifeTimer;

    /// <summary>
    /// All three derived types pass hitpoints and lifeTimer through their own constructors into
    /// this one.
    /// </summary>
    protected WidgetData(int id, int factionId, int x, int y, string type, int hitpoints, int lifeTimer)
    {
        this.id = id;
        this.factionId = factionId;
        this.x = x;
        this.y = y;
        this.type = type;
        this.hitpoints = hitpoints;
        this.lifeTimer = lifeTimer;
    }
}

[Serializable]
public class UnitData : WidgetData
{
    public string name;
    public State state;
    public string animation;
    public int currentAnimFrame;
    public Direction facing;
    public Ware carriedWare;
    public bool animPaused;
    public bool isHidden;
    public sbyte satisfaction;
    public int hunger;
    public short moveStep;
    public int x1, y1, x2, y2;
    public int[] pathX, pathY;
    public int homeId;
    public int workplaceId;
    public short regeneration;
    public List<Buff> buffs;
    public short timer;
    public int attackDelay;
    public int attackRate;
    public int enemyId;
    public AttackOrderMode attackMode;
    public Dictionary<string, int[]> componentData;

    /// <summary>
    /// Every field except animation, currentAnimFrame and animPaused comes from a parameter.
    /// componentData always starts as a new empty dictionary, so it is not null when the
    /// constructor returns.
    /// </summary>
    [JsonConstructor]
    public UnitData(int id, int factionId, int x, int y, string type, int lifeTimer, State state, string name,
        Direction facing, int hunger, int hitpoints, sbyte satisfaction, Ware carriedWare, bool isHidden,
        short moveStep, int x1, int y1, int x2, int y2, int[] pathX, int[] pathY, int homeId, int workplaceId, short regeneration,
        List<Buff> buffs, short timer, int attackDelay, int attackRate, int enemyId, AttackOrderMode attackMode) : base(id, factionId, x, y, type, hitpoints, lifeTimer)
    {
        this.state = state;
        this.name = name;
        this.facing = facing;
        this.hunger = hunger;
        this.hitpoints = hitpoints;
        this.satisfaction = satisfaction;
        this.carriedWare = carriedWare;
        this.isHidden = isHidden;
        this.moveStep = moveStep;
        this.x1 = x1;
        this.y1 = y1;
        this.x2 = x2;
        this.y2 = y2;
        this.pathX = pathX;
        this.pathY = pathY;
        this.homeId = homeId;
        this.workplaceId = workplaceId;
        this.regeneration = regeneration;
        this.buffs = buffs;
        this.timer = timer;
        this.attackDelay = attackDelay;
        this.attackRate = attackRate;
        this.enemyId = enemyId;
        this.attackMode = attackMode;
        componentData = new Dictionary<string, int[]>();
    }
}

[Serializable]
public class DeliveryData
{
    public int id;
    public Ware ware;
    public int wareAmount;
    public bool isNeeded;
    public int creatorId;
    public int tileworkId;
    public int providerId;
    public bool maintenance;

    /// <summary>
    /// Copies every field as given; creatorId, tileworkId and providerId are plain ints, not object
    /// references, so they serialize as numbers.
    /// </summary>
    [JsonConstructor]
    public DeliveryData(int id, Ware ware, int wareAmount, bool isNeeded, int creatorId, int tileworkId, int providerId, bool maintenance)
    {
        this.id = id;
        this.ware = ware;
        this.wareAmount = wareAmount;
        this.isNeeded = isNeeded;
        this.creatorId = creatorId;
        this.tileworkId = tileworkId;
        this.providerId = providerId;
        this.maintenance = maintenance;
    }
}

[Serializable]
public class BuildingData : WidgetData
{
    public bool rotated;
    public bool complete;
    public Dictionary<Ware, WareInfo> wares;
    public bool disabled;
    public byte mode;
    public byte jobShuffleId;
    public byte[] animals;
    public int customValue;
    public byte fireSeverity;
    public byte fireTimer;
    public int rallyPointX, rallyPointY;
    public List<string> trainQueue;
    public bool repeat;
    public int trainTime;
    public int doorHp;
    public bool garrisonActivated;
    public int[] tilesX, tilesY;
    public byte maxWorkerSlots;

    /// <summary>
    /// animals, the rally point, trainQueue, repeat, trainTime, doorHp, garrisonActivated and the
    /// occupied tile arrays are not parameters and stay at their defaults here.
    /// </summary>
    [JsonConstructor]
    public BuildingData(int id, int factionId, int x, int y, string type, int lifeTimer, bool rotated, int hitpoints,
        bool complete, Dictionary<Ware, WareInfo> wares, bool disabled, byte mode, byte jobShuffleId, int customValue,
        byte fireSeverity, byte fireTimer, byte maxWorkerSlots) : base(id, factionId, x, y, type, hitpoints, lifeTimer)
    {
        this.rotated = rotated;
        this.complete = complete;
        this.wares = wares;
        this.disabled = disabled;
        this.mode = mode;
        this.jobShuffleId = jobShuffleId;
        this.customValue = customValue;
        this.fireSeverity = fireSeverity;
        this.fireTimer = fireTimer;
        this.maxWorkerSlots = maxWorkerSlots;
    }
}

[Serializable]
public class TileworkData : WidgetData
{
    public bool complete;

    /// <summary>
    /// Beyond the shared fields, only complete is stored.
    /// </summary>
    [JsonConstructor]
    public TileworkData(int id, int factionId, int x, int y, string type, int lifeTimer, int maxHitpoints, int hitpoints,
        bool complete) : base(id, factionId, x, y, type, hitpoints, lifeTimer)
    {
        this.complete = complete;
    }
}

[Serializable]
public struct SignpostData
{
    public int factionId, x, y;

    /// <summary>
    /// Holds only the owning faction and the tile position.
    /// </summary>
    [JsonConstructor]
    public SignpostData(int factionId, int x, int y)
    {
        this.factionId = factionId;
        this.x = x;
        this.y = y;
    }
}

[Serializable]
public struct TreasureData
{
    public int id, x, y, timer;
    public Dictionary<Ware, int> wares;

    /// <summary>
    /// wares is stored by reference, so the caller's dictionary and this struct share one instance.
    /// </summary>
    [JsonConstructor]
    public TreasureData(int id, int x, int y, int timer, Dictionary<Ware, int> wares)
    {
        this.id = id;
        this.x = x;
        this.y = y;
        this.timer = timer;
        this.wares = wares;
    }
}

[Serializable]
public struct DoodadData
{
    public int id;
    public int x, y;
    public string type;
    public byte variation;
    public byte stage;
    public int chunk;
    public byte available;
    public byte reserved;
    public bool temporary;
    public Ware ore;

    /// <summary>
    /// Every field is a constructor parameter, so all of them are restored when Json.NET builds the
    /// struct.
    /// </summary>
    [JsonConstructor]
    public DoodadData(int id, int x, int y, string type, byte variation, byte stage, int chunk, byte available,
        byte reserved, bool temporary, Ware ore)
    {
        this.id = id;
        this.x = x;
        this.y = y;
        this.type = type;
        this.variation = variation;
        this.stage = stage;
        this.chunk = chunk;
        this.available = available;
        this.reserved = reserved;
        this.temporary = temporary;
        this.ore = ore;
    }
}

[Serializable]
public struct ProjectileData
{
    public int id;
    public int factionId;
    public int x, y;
    public int shooterId;
    public float velocity;
    public float pathProgress;
    public bool fireArrow;
    public Direction direction;
    public Attack attack;
    public float originX;
    public float originY;
    public string sprite;

    /// <summary>
    /// Every field is a constructor parameter; SavedGame.projectiles holds these records for a
    /// running game.
    /// </summary>
    [JsonConstructor]
    public ProjectileData(int id, int factionId, int x, int y, int shooterId, float velocity, float pathProgress,
        bool fireArrow, Direction direction, Attack attack, float originX, float originY, string sprite)
    {
        this.id = id;
        this.factionId = factionId;
        this.x = x;
        this.y = y;
        this.shooterId = shooterId;
        this.velocity = velocity;
        this.pathProgress = pathProgress;
        this.fireArrow = fireArrow;
        this.direction = direction;
        this.attack = attack;
        this.originX = originX;
        this.originY = originY;
        this.sprite = sprite;
    }
}
