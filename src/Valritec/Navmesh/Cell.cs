/*
 * Models a navigation cell built from a triangle. Its center starts at the triangle's centroid,
 * and it keeps a two-way neighbour list, the tiles it covers and a random debug colour.
 * CreateNeighbour makes links symmetric, and Merge joins two cells by pooling their tiles and
 * pointing each neighbour of the absorbed cell at this one. CalculateDistances then fills distance
 * arrays whose indices follow the neighbour lists, so it belongs after the neighbour lists are
 * final.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Valritec.Navmesh
{
    public class Cell
    {
        public Vector2 center;
        public List<Cell> neighbours;

        /// <summary>
        /// Center-to-center distance to each neighbour, indexed like neighbours; null until
        /// CalculateDistances first runs.
        /// </summary>
        public float[] distances;

        private List<Tile> tiles;
        private Color color;

        public Cell(Vector2 v1, Vector2 v2, Vector2 v3)
        {
            // Centroid of the three vertices; Merge later replaces it with the mean tile position.
            center = new Vector2((v1.x + v2.x + v3.x) / 3f, (v1.y + v2.y + v3.y) / 3f);
            neighbours = new List<Cell>();
            tiles = new List<Tile>();
            color = new Color(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value);
        }

        /// <summary>
        /// Links both cells and reports whether this cell stays below three neighbours. An existing
        /// link is not added again and returns true while the count is at most three. Example: with
        /// two neighbours, adding a new one gives a count of three and returns false.
        /// </summary>
        public bool CreateNeighbour(Cell n)
        {
            if (neighbours.Contains(n))
            {
                return neighbours.Count <= 3;
            }
            else
            {
                neighbours.Add(n);
                n.Add(this);
                return neighbours.Count < 3;
            }
        }

        /// <summary>
        /// Adds one direction only; CreateNeighbour uses it for the reverse link.
        /// </summary>
        public void Add(Cell n)
        {
            neighbours.Add(n);
        }

        public void Add(Tile t)
        {
            tiles.Add(t);
        }

        public void DebugG()
        {
            for (int j = 0; j < neighbours.Count; j++)
            {
                Debug.DrawLine(center, neighbours[j].center, color, 100f);
            }
            for (int i = 0; i < tiles.Count; i++)
            {
                EditorController.me?.DrawDebugTile(tiles[i], new Color(color.r, color.g, color.b, 0.25f));
            }
        }

        public int TileCount
        {
            get { return tiles.Count; }
        }

        public void IterateTiles(Action<Tile> iterator)
        {
            for (int i = 0; i < tiles.Count; i++)
            {
                iterator(tiles[i]);
            }
        }

        /// <summary>
        /// The center becomes the mean tile position over all pooled tiles. The link between the
        /// two cells is dropped, and each former neighbour of with swaps its reference to with for
        /// one to this before their list is appended here. The absorbed cell keeps its own tile and
        /// neighbour lists.
        /// </summary>
        public void Merge(Cell with)
        {
            tiles.AddRange(with.tiles);

            float centerX = 0;
            float centerZ = 0;
            for (int i = 0; i < tiles.Count; i++)
            {
                centerX += tiles[i].PosX;
                centerZ += tiles[i].PosY;
            }
            center = new Vector2(centerX / tiles.Count, centerZ / tiles.Count);

            neighbours.Remove(with);
            with.neighbours.Remove(this);

            for (int i = 0; i < with.neighbours.Count; i++)
            {
                with.neighbours[i].neighbours.Remove(with);
                with.neighbours[i].neighbours.Add(this);
            }
            neighbours.AddRange(with.neighbours);
        }

        /// <summary>
        /// Each array is allocated at the cell's current neighbour count on first use. Each
        /// distance is written into both cells, so the neighbour skips recomputing it, and slots at
        /// zero or below count as not yet computed. Every neighbour must list this cell back,
        /// because IndexOf locates the mirrored slot.
        /// </summary>
        public void CalculateDistances()
        {
            for (int i = 0; i < neighbours.Count; i++)
            {
                Cell n = neighbours[i];

                if (distances == null)
                {
                    distances = new float[neighbours.Count];
                }
                if (n.distances == null)
                {
                    n.distances = new float[n.neighbours.Count];
                }

                if (distances[i] <= 0)
                {
                    float dist = Mathf.Sqrt(Mathf.Pow(center.x - n.center.x, 2) + Mathf.Pow(center.y - n.center.y, 2));
                    distances[i] = dist;
                    n.distances[n.neighbours.IndexOf(this)] = dist;
                }
            }
        }
    }
}
