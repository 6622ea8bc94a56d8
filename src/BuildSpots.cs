/*
 * Scans every world tile once at construction and lists where a "HUMAN_Mine" may be placed,
 * unrotated in mineSpots and rotated in mineSpotsRot.
 */
using System.Collections.Generic;

public class BuildSpots
{
    public List<Tile> mineSpots;
    public List<Tile> mineSpotsRot;
    public BuildSpots()
    {
        mineSpots = new List<Tile>();
        mineSpotsRot = new List<Tile>();

        BuildingPrototype mineProto = Prototypes.buildingPrototypes["HUMAN_Mine"];
        World.me.IterateTiles(t =>
        {
            // A tile valid in both orientations appears in both lists.
            if (mineProto.IsPlacementValid(t, null, false))
                mineSpots.Add(t);
            if (mineProto.IsPlacementValid(t, null, true))
                mineSpotsRot.Add(t);
        });
    }
}
