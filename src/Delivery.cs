/*
 * A delivery record carried by one unit: which ware moves and how much, plus links to the building
 * that created it, an optional tilework and the providing building. The loading constructor
 * rebuilds those links from saved ids and registers the delivery with each linked object through
 * AddDelivery. CreateId hands out an id once, and Clear resets the cargo fields for reuse while
 * keeping the carrier and id.
 */
using System.Collections.Generic;
using UnityEngine;

public class Delivery
{
    /// <summary>
    /// -1 marks a delivery that has no id yet; CreateId replaces it once.
    /// </summary>
    private int _id = -1;

    public int Id
    {
        get { return this._id; }
        private set { this._id = value; }
    }

    public int priority;
    public int distance;
    public Ware ware;
    public int wareAmount;
    public bool isNeeded;
    public Building creator;
    public Tilework tilework;

    public Building provider;
    public Unit carrier;
    public bool maintenance;

    public Delivery(Unit carrier)
    {
        this.carrier = carrier;
    }

    public Delivery(Unit carrier, DeliveryData data, List<Tilework> loadedTileworks)
    {
        this.carrier = carrier;
        this.Id = data.id;
        this.ware = data.ware;
        this.wareAmount = data.wareAmount;
        this.isNeeded = data.isNeeded;
        // Ids of zero or below mean no link was saved, so no lookup is made.
        if (data.creatorId > 0 && World.me.idManager.TryGet(data.creatorId, out this.creator))
        {
            this.creator.AddDelivery(this);
        }

        if (data.tileworkId > 0)
        {
            for (int i = 0; i < loadedTileworks.Count; i++)
            {
                if (loadedTileworks[i].Id == data.tileworkId)
                {
                    this.tilework = loadedTileworks[i];
                    this.tilework.AddDelivery(this);
                    break;
                }
            }
        }

        if (data.providerId > 0 && World.me.idManager.TryGet(data.providerId, out Building building))
        {
            this.provider = building;
            building.AddDelivery(this);
        }
    }

    public void CreateId()
    {
        if (this.Id >= 0)
        {
            return;
        }

        this.Id = World.me.idManager.GetNewDeliveryId();
    }

    /// <summary>
    /// isNeeded goes back to true rather than false; carrier and Id are left untouched.
    /// </summary>
    public void Clear()
    {
        this.priority = 0;
        this.distance = 0;
        this.ware = Ware.NONE;
        this.wareAmount = 0;
        this.isNeeded = true;
        this.creator = null;
        this.tilework = null;
        this.provider = null;
        this.maintenance = false;
    }
}
