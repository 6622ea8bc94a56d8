/*
 * Per-tile record of coordinates, type and variation, stored in ObjectData.tiles and built by
 * Json.NET through its constructor.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;

[Serializable]
public struct TileData
{
    public int x, y;
    public byte variation;
    public TileType type;

    [JsonConstructor]
    public TileData(int x, int y, byte variation, TileType type)
    {
        this.x = x;
        this.y = y;
        this.variation = variation;
        this.type = type;
    }
}
