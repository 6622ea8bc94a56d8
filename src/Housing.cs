/*
 * Runs once per world tick for a house. It collects tax, uses up luxury wares taken from
 * registered shops to keep upper house tiers, and periodically tries to upgrade the house. Tier
 * changes go through me.Transform using a name built from the civilization and the tier. The
 * upgrade countdown is saved in, and restored from, BuildingData.doorHp.
 */
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting;

public class Housing : b_Component
{
    private List<Building> shops;
    private int timer;
    /// <summary>
    /// Remaining durability for each luxury slot, indexed 0 to 2.
    /// </summary>
    private int[] currLuxuries;

    //Emtpy constructor for deep copy.
    [Preserve]
    public Housing() { }

    public override b_Component Copy(Building me, BuildingPrototype proto, BuildingData data)
    {
        return new Housing(me, proto, data);
    }

    private Housing(Building me, BuildingPrototype proto, BuildingData data)
    {
        this.me = me;
        shops = new List<Building>();
        currLuxuries = new int[3];

        // The countdown in ticks before the first upgrade attempt; a saved value replaces it.
        timer = 3245;

        if (data != null)
        {
            timer = data.doorHp;
        }

        World.me.cbTick += Tick;

    }

    public override void Destroy()
    {
        me = null;
        World.me.cbTick -= Tick;
    }

    private void Tick(int tickCount)
    {
        if (me.Faction.taxRate != 0)
        {
            // customValue serves as a tax countdown, drained each tick by taxRate times
            // inhabitants. The bureaucracy bonus uses integer division: an amount of 50 at level 3
            // pays 50+5*3=65, and an amount under 10 gets no bonus.
            me.customValue -= me.Faction.taxRate * me.HowManyInhabitants();
            if (me.customValue <= 0)
            {
                me.customValue = 11760;

                int amount = Constants.TaxAmount(me.classification);
                int bureocracyLevel = me.Faction.GetResearchLevel(Research.Bureocracy);
                me.Faction.Coins += amount + (amount / 10) * bureocracyLevel; //Add fixed % bonus for bureocracy
            }
        }

        if (me.classification > BuildingClass.House1 && me.classification <= BuildingClass.House4)
        {
            // The number of luxury slots in use equals the numeric classification minus 2; only
            // classes above House1, up to House4, hold luxuries.
            int currLuxueriesCount = (int)me.classification - 2;
            for (int i = 0; i < currLuxueriesCount; i++)
            {
                // A slot drains only while it has durability left. When it reaches zero, the first
                // shop in stock refills it with one item.
                if (currLuxuries[i] > 0)
                {
                    currLuxuries[i] -= me.HowManyInhabitants();
                    if (currLuxuries[i] <= 0)
                    {
                        // Slot i uses the ware i places after Clothing: Clothing, Furniture, Jewelry.
                        Ware ware = (Ware)(int)Ware.Clothing + i;
                        bool tookItem = false;

                        IterateShops((Building shop) =>
                        {
                            if (tookItem) return;
                            if (shop.GetWareCount(ware) > 0)
                            {
                                currLuxuries[i] += Constants.ItemDurabilities(me.Faction, ware);

                                shop.UseWare(ware, 1);
                                tookItem = true;
                                return;
                            }
                        });

                        if (!tookItem)
                        {
                            // If no shop can refill a luxury, the house drops to tier
                            // currLuxueriesCount and the upgrade wait is made longer.
                            me.Transform(string.Format("{0}_T{1}_House", me.Faction.civilization, currLuxueriesCount)); //// %civ%_T%level%_House
                            timer = 8272;
                            return;
                        }
                    }
                }
            }

        }

        // Once the countdown hits zero, the timer resets to 687 whether or not the upgrade
        // succeeds.
        if (!me.disabled && me.IsHousing())
        {
            timer--;
            if (timer <= 0)
            {
                TryUpgrade();
                timer = 687;
            }
        }
    }
    public void RegisterShop(Building b)
    {
        // Duplicate shops are ignored, and a destroyed shop removes itself through cbOnDestroy.
        if (!shops.Contains(b))
        {
            shops.Add(b);
            b.cbOnDestroy += UnregisterShop;
        }
    }
    private void UnregisterShop(Building b)
    {
        shops.Remove(b);

        b.cbOnDestroy -= UnregisterShop;
    }
    private void TryUpgrade()
    {
        // Needs enough appeal plus a shop stocking the next luxury ware. It then raises the tier,
        // fills the new slot's durability, and takes one item from the first stocked shop only.
        if (me.GetAppeal() >= Constants.GetAppealRequirementToUpgrade(me.classification))
        {
            int currLuxueriesCount = (int)me.classification - 2;
            Ware ware = (Ware)(int)Ware.Clothing + currLuxueriesCount;

            for (int i = 0; i < shops.Count; i++)
            {
                if (shops[i].GetWareCount(ware) > 0)
                {
                    me.Transform(string.Format("{0}_T{1}_House", me.Faction.civilization, currLuxueriesCount + 2)); //// %civ%_T%level%_House
                    currLuxuries[currLuxueriesCount] += Constants.ItemDurabilities(me.Faction, ware);

                    shops[i].UseWare(ware, 1);
                    break;
                }
            }
        }
    }

    public void IterateShops(Action<Building> iterator)
    {
        for (int i = 0; i < shops.Count; i++) iterator(shops[i]);
    }

    public override void Save(BuildingData data)
    {
        // The countdown is stored in the doorHp field of the save data.
        data.doorHp = timer;
    }
}
