using System;
using UnityEngine;

/// <summary>
/// Characteristics that determine a unit's behaviour.
/// </summary>
[Flags]
public enum UnitClass
{
    /// <summary>
    /// Flag values start at 2, so no class has the value 1, and a unit can hold several classes,
    /// for example Ranged | Mounted = 12.
    /// </summary>
    Conqueror = 2, //== 2
    Ranged = 4, // == 4
    Mounted = 8,
    Caravan = 16, // relevant for competence, the higher the level the better they do everything
    Mechanical = 32,
    Summoned = 64,
    Militia = 128,
    AIControlled = 256,
    Stealer = 512,
    Undead = 1024,
    Plant = 2048,
    Trap = 4096
}
