using UnityEngine;

/// <summary>
/// Decides which tiles a path search may go through.
/// </summary>
public enum PathingMode
{
    Normal, //Only considers walkables
    Civilian, //Considers walkables and buildings of that unit's faction
    ClosestToDest, //All walkables - currently unused
    IgnoreTemporaryObstacles
}
