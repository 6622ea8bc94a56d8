/*
 * Asset that holds an array of tilemap tiles and can be created from the ScriptableObjects menu.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

[CreateAssetMenu(fileName = "AllTiles", menuName = "ScriptableObjects/TileDatabase")]
public class TileDatabase : ScriptableObject
{
    public TileBase[] tiles;
}
