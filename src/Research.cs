/*
 * Seven research topics, numbered in order from Bureocracy at 0.
 */
using UnityEngine;

public enum Research
{
    Bureocracy,
    ImprovedDoors,
    Storage_Room,
    Drill,
    Unlock_Market,
    Magic_Study,
    Philosophy
}
