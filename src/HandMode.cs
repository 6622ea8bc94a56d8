using UnityEngine;

/// <summary>
/// The current mode of the mouse cursor, which decides what a click does.
/// </summary>
public enum HandMode
{
    NOTHING, // == 0
    SELECTING, //1
    LMB_ORDER, //Choosing a location to give an order to.
    DEMOLISH, //3
    BUILDING, //4
    TILEWORK, //5
    TERRAIN, //6
    UNIT, //7
    DOODAD, //8
    SET_OBJECT,
    SET_AREA,
    SET_LOCATION,
    CHOOSING_DIRECTION //Given the click's location, we can now choose a direction
}
