/*
 * Ware kinds numbered from NONE at 0 to Mana at 53; the trailing comments mark some of the values,
 * and inserting a member shifts all later numbers.
 */
using UnityEngine;

public enum Ware
{
    /// <summary>
    /// NONE takes 0, which is also the value of any Ware field left unset.
    /// </summary>
    NONE, // == 0
    Timber, // 1
    Stones,
    Grain, // 3
    Flour,
    Flax,
    Wool,
    Fabric,
    Hides,
    Paper, // 9
    Meat, // 10
    Milk,
    Eggs,
    Raw_Chestnuts,
    Loaves,
    Fish, //15
    Cabbages,
    Chestnuts,
    Omelettes,
    Sausages,
    Cheese, //20
    Cider, // 21
    Ale, // 22
    Wine, // 23
    Clothing, // 24
    Furniture, //25
    Jewelry, // 26
    Medicine,
    Charcoal,
    Iron_Ore,
    Gold_Ore, //30
    Iron_Ingots,
    Gold_Ingots,
    Crystals,
    Wooden_Weapons,
    Light_Armor, //35
    Iron_Weapons,
    Heavy_Armor,
    Horses,
    Arrows,
    Water, //40
    Logs,
    Grapes,
    Apples,
    Rocks,
    Hops, //45
    Corpses,
    Sheep,
    Chickens,
    Pigs,
    Cows, //50,
    Coins,
    Knowledge,
    Mana 
}
