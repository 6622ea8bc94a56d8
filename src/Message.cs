using UnityEngine;

public abstract class Message
{
    public Tile source;
    public int priority;
    public int distance;

    /// <summary>
    /// Starts at the worst priority and the farthest distance so any real candidate replaces them.
    /// </summary>
    protected Message(Tile source)
    {
        this.source = source;
        this.distance = int.MaxValue;
        this.priority = int.MinValue;
    }
}

/**
 * Generic message type that is compatible with queries which return values.
 */
public class GenericMessage<T> : Message
{
    public T target;

    public GenericMessage(Tile source) : base(source)
    {
    }
}

/**
 * Used for finding a home for newborns. Technically can be fulfilled by any low-tech house.
 */
public class HomeRequest : Message
{
    public Building potentialHabitat;
    public Unit inhabitant;

    public HomeRequest(Unit inhabitant) : base(inhabitant.tile)
    {
        this.inhabitant = inhabitant;
    }

    public HomeRequest(Tile sourceTile) : base(sourceTile)
    {
    }
}

/**
 * All behaviour needed to search for a place of employment. Used for childrens and immigrants.
 */
public class WorkplaceRequest : HomeRequest
{
    public WorkplaceRequest(Unit inhabitant) : base(inhabitant)
    {
    }

    public WorkplaceRequest(Tile sourceTile) : base(sourceTile)
    {
    }
}

/*
 * If 'provider' is specified, the request will need to find exact provider instance.
 * If 'provider' is left blank but ware is specified, the request can choose any viable provider.
 */
public class WareRequest : Message
{
    public Building provider;
    public Tilework provider2;
    public Ware ware;
    public int wareAmount;
    public int finalAmount;
    public bool isNeeded;
    public bool requiresRoadConnection;

    public WareRequest(Tile source, Ware ware, int wareAmount, bool isNeeded, bool requiresRoadConnection) : base(source)
    {
        this.ware = ware;
        // finalAmount starts equal to the requested amount.
        this.wareAmount = finalAmount = wareAmount;
        this.isNeeded = isNeeded;
        this.requiresRoadConnection = requiresRoadConnection;
    }
}

public class SatisfactionRequest
{
    public int amountOfUnits;
    public int totalSatisfaction;
}

public class CulturalRequest
{
    public int entertainment;
    /// <summary>
    /// Starts at 4 rather than 0.
    /// </summary>
    public int opression = 4;
    public int garrisonPenalty;
}

public class StatisticsRequest
{
    public Building whatHouse;
    public int[] civiliansOfTier;
    public int[] civiliansWithItem;

    public StatisticsRequest(Building whatHouse = null)
    {
        this.whatHouse = whatHouse;
        this.civiliansOfTier = new int[4];
        this.civiliansWithItem = new int[3];
    }
}
