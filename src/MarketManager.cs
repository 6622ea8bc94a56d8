/*
 * Keeps one price multiplier per ware type, which falls as that ware is sold and rises as it is
 * bought, and carries out trades between a faction's storages and its coins. TradeWare checks
 * research, storage and funds, and quotes a price through GetPrice. FinishTrade then moves the
 * wares and coins and shifts the multiplier through ModifyPrice. In multiplayer TradeWare only
 * raises requestTradeWares with the quoted price. The multiplier array is loaded from the save
 * when one exists and is handed to the save data on each game-saved event.
 */
using System;
public class MarketManager {
    private const float priceModifier = 0.02f;   // for every ware traded, the price will change by this percentage
    private const float minModifier = 0.2f;     // minimum percentage limit
    private const float maxModifier = 5;        // maximum percentage limit
    /// <summary>
    /// Indexed by the ware's enum value minus one. Each entry stays between 0.2 and 5.
    /// </summary>
    private float[] priceModifiers;

    public MarketManager() {
        priceModifiers = new float[Prototypes.buildingPrototypes["HUMAN_Storehouse"].GetWareTypesCount() + 1];
        if (World.save != null) {
            // A saved array replaces the fresh one, so its length comes from the save, not from
            // the prototype count.
            priceModifiers = World.save.priceModifiers;
        } else {
            for (int i = 0; i < priceModifiers.Length; i++) {
                priceModifiers[i] = 1;
            }
        }
        World.me.cbOnGameSaved += Save;
    }

    public int GetPrice(Ware w, int count, bool sell) {
        // An invalid ware logs an error and quotes int.MaxValue, which no coin balance can meet
        // when buying.
        int ind = (int)w - 1;
        if (ind < 0 || ind >= priceModifiers.Length) {
            UnityEngine.Debug.LogError(string.Format("GetPrice::Invalid ware({0}) index({1}/{2})", w, ind, priceModifiers.Length));
            return int.MaxValue;
        }

        var baseModifier = priceModifiers[ind];
        var totalPrice = 0f;
        for (int i = 0; i < count; i++) {
            // Each unit is priced at the current multiplier before the multiplier moves. With base
            // price 10 and multiplier 1, buying 3 gives 10×1.6667 + 10.2×1.6667 + 10.4×1.6667 ≈
            // 51, while selling 3 gives 10 + 9.8 + 9.6 = 29.4, which rounds to 29.
            var singlePrice = Constants.WarePrice(w) * baseModifier;
            if (sell) {
                baseModifier = UnityEngine.Mathf.Max(baseModifier - priceModifier, minModifier);
            } else {
                baseModifier = UnityEngine.Mathf.Min(baseModifier + priceModifier, maxModifier);
                // Buying costs about 1.6667 times the selling price at the same multiplier.
                singlePrice *= 1.6667f;
            }
            totalPrice += singlePrice;
        }

        return (int)UnityEngine.Mathf.Round(totalPrice);
    }

    public event Action<Faction, Ware, int, int, bool> requestTradeWares;

    public void TradeWare(Faction f, Ware w, int count, bool sell) {
        // Trading requires at least one level of the market research and at least one available
        // storage.
        if (f.GetResearchLevel(Research.Unlock_Market) == 0) return;
        Building[] storage = f.myBuildings.GetAvailableStorages();
        if (storage.Length == 0) return;
        int price = GetPrice(w, count, sell);
        int haveAmount = 0;
        if (sell) {
            for (int i = 0; i < storage.Length; i++) {
                haveAmount += storage[i].GetWareCount(w);
            }
        }
        else {
            haveAmount = f.Coins;
        }

        // The && tests bind before ||. Selling needs at least count wares summed over all
        // storages, and buying needs at least price coins.
        if (sell && haveAmount < count || !sell && haveAmount < price) return; //not enough of the ware or not enough coins

        //Check if multiplayer
        if (World.isMultiplayer) {
            // In multiplayer the trade is not carried out here. Listeners receive the faction,
            // ware, count, quoted price and direction.
            requestTradeWares?.Invoke(f, w, count, price, sell);
        }
        else {
            FinishTrade(f, w, count, price, sell);
        }
    }

    public void FinishTrade(Faction f, Ware w, int count, int price, bool sell) {
        // Zero-count trades change nothing, including the multiplier.
        if (count == 0) return;
        Building[] storage = f.myBuildings.GetAvailableStorages();

        if (sell) {
            // On a sale the coins and score are credited before the wares are removed from
            // storage.
            f.Coins += price;
            f.Score += price;
        }
        else {
            //put stuff in first, before decrease coins
            var addCount = count;
            // Purchased wares fill storages in order, and each storage takes as much as its free
            // space allows.
            for (int i = 0; i < storage.Length; i++) {
                var space = storage[i].GetWareSpace(w);
                if (space >= addCount) {
                    storage[i].AddWare(w, addCount);
                    addCount = 0;
                    break;
                }
                else {
                    storage[i].AddWare(w, space);
                    addCount -= space;
                }

            }

            //refund not added
            if (addCount > 0) {
                // Wares that did not fit are refunded at the integer unit price. With price 51 and
                // count 3, the unit price is 17, so one unfitted ware leaves count 2 and price 34.
                var wpE = price / count;
                count -= addCount;
                price -= (wpE * addCount);
                // If nothing fit, the trade ends with no coins charged and no multiplier change.
                if (count == 0) {
                    return;
                }
            }
        }
        // The multiplier shifts by the count actually traded, after any refund.
        ModifyPrice(w, count, sell);
        if (sell) {
            // Wares are taken from storages in order until count is met, and empty storages are
            // skipped.
            for (int i = 0; i < storage.Length; i++) {
                Building s = storage[i];
                int ware_amount = s.GetWareCount(w);
                if (ware_amount >= count) {
                    s.AddWare(w, -count);
                    count = 0;
                    break;
                }
                else if (ware_amount > 0) {
                    s.AddWare(w, -ware_amount);
                    count -= ware_amount;
                }
            }
        }
        else {
            // Coins are charged in full when the faction has enough. Otherwise the balance drops
            // to 0, which can happen when coins were spent between the check and this call.
            if (f.Coins >= price) f.Coins -= price;
            else f.Coins = 0;
        }
    }

    private void ModifyPrice(Ware w, int count, bool sell) {
        int ind = (int)w - 1;
        if (ind < 0 || ind >= priceModifiers.Length) {
            UnityEngine.Debug.LogError(string.Format("GetPrice::Invalid ware({0}) index({1}/{2})", w, ind, priceModifiers.Length));
            return;
        }
        if (sell) {
            // The whole count shifts the multiplier at once, clamped to the same limits. Apart
            // from float rounding, this reaches the value GetPrice stepped to for that count.
            priceModifiers[ind] = UnityEngine.Mathf.Max(priceModifiers[ind] - priceModifier * count, minModifier);
        }
        else {
            priceModifiers[ind] = UnityEngine.Mathf.Min(priceModifiers[ind] + priceModifier * count, maxModifier);
        }
    }

    private void Save(SavedGame data) {
        // The save receives this array itself, not a copy, so later trades also change what the
        // save object holds.
        data.priceModifiers = priceModifiers;
    }
}
