using UnityEngine;
/// <summary>
/// Category of a building or tile. Some values cover roads, fields and other non-house placements.
/// </summary>
public enum BuildingClass
{
    Capitol,
    Storehouse,
    House1,
    House2,
    House3,
    House4,
    None, //Blocks class, so that only air/road/field/orchard remain; used for buildings that are not houses
    CropFarm,
    Stonecutters,
    Woodcutters,
    Fishery,
    Mine, 
    AnimalFarm,
    BuildableGarrison,
    Well,
    Gate,
    Shop,
    Entertainer,
    Opressor,
    Fleshworks,
    Road, // Buildings that are along the category of roads
    Field,
    Orchard,
    Trap,
    Decoration, //not to be confused with Doodads
    Signpost
}
