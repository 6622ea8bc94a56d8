using System;
using UnityEngine;

/// <summary>
/// Flag values. NONE is 1, not 0, so it can be combined with other flags and tested on its own.
/// </summary>
[Flags]
public enum Relationship
{
	NONE = 1,    // == 1
    Share_vision = 2,// == 2 ===> A and B are can see A's stuff and vice versa
    Non_aggression = 4, // == 4 ===> A and B do not attack one another, and if not NONE or Share_vision, they attack other factions
    Kill_civilians = 8, //Almost all currently unused relationship - this would allow a and b to attack each other's villages
    Vassal = 16
}
