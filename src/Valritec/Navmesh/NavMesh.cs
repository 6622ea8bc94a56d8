/*
 * Builds a navigation mesh over the tile grid of World.me. A grid of tile-corner vertices is made
 * first; sparse sample points and the outlines of large obstacle islands from it go to
 * DelaunayTriangulation, and each resulting triangle becomes a Cell. Triangles that share an edge
 * are linked through CreateNeighbour, and edges that cross enough walkable interior tiles become
 * CellEdge defensive positions with a facing direction. Walkable tiles are then put into the
 * triangles that contain them, small or isolated cells are merged away or dropped, and each
 * surviving cell computes its distances and is written back onto its tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;
using UnityEngine.Rendering;

namespace Valritec.Navmesh {
    public class NavMesh {

        /// <summary>
        /// Filled by ConvertIntoData with one CellEdge for each first-seen triangle edge that
        /// crosses more than three qualifying tiles.
        /// </summary>
        public List<CellEdge> defensePositions;

        /// <summary>
        /// After construction this holds only the surviving cells, so its order no longer matches
        /// the triangle order of the index list.
        /// </summary>
        public Cell[] cells;

        /// <summary>
        /// Every step reads World.me, so the world grid must already be loaded. GenerateHoles
        /// relies on the Vertex flags left in the shared vertex array.
        /// </summary>
        public NavMesh() {
            Vertex[,] vertexes = GenerateVertexes();
            List<Vector3> points = GeneratePoints(vertexes);
            List<List<Vector3>> holes = GenerateHoles(vertexes);

            List<int> indexes = null;
            List<Vector3> finalPoints = null;
            // The index list is read three entries at a time, and each entry points into
            // finalPoints, not into the input points.
            DelaunayTriangulation.Triangulate(points, holes, out indexes, out finalPoints);
            ConvertIntoData(indexes, finalPoints);
        }

        private void ConvertIntoData(List<int> indexes, List<Vector3> vertexes) {
            defensePositions = new List<CellEdge>();
            // One cell per triangle, because the index list holds three entries per triangle.
            cells = new Cell[indexes.Count / 3];
            List<Line> lines = new List<Line>();

            // i steps over index triples, and j is the matching triangle and cell number.
            for (int i = 0, j = 0; i < indexes.Count; i += 3, j++) {
                cells[j] = new Cell(vertexes[indexes[i]], vertexes[indexes[i + 1]], vertexes[indexes[i + 2]]);

                // d walks the edges 0-1, 1-2 and 2-0 in the winding order of the triangle.
                for (int d = 0; d < 3; d++) {
                    Vector3 v1, v2;
                    if (d == 0) {
                        v1 = vertexes[indexes[i + 0]];
                        v2 = vertexes[indexes[i + 1]];
                    } else if (d == 1) {
                        v1 = vertexes[indexes[i + 1]];
                        v2 = vertexes[indexes[i + 2]];
                    } else {
                        v1 = vertexes[indexes[i + 2]];
                        v2 = vertexes[indexes[i + 0]];
                    }

                    Line l = new Line(
                        World.me.VectorToLocation(v1),
                        World.me.VectorToLocation(v2));

                    l.cell = cells[j];

                    bool found = false;
                    for (int k = 0; k < lines.Count; k++) {
                        // A shared edge usually appears reversed in the adjacent triangle, so both
                        // orientations count as a match.
                        if ((lines[k].v1.Equals(l.v2) && lines[k].v2.Equals(l.v1)) ||
                            (lines[k].v1.Equals(l.v1) && lines[k].v2.Equals(l.v2))) {
                            found = true;
                            // Scanning stops at the first match where CreateNeighbour returns
                            // false. Otherwise it goes on and can link further matching lines.
                            if (!lines[k].cell.CreateNeighbour(l.cell)) {
                                break;
                            }
                        }
                    }

                    // Only edges not yet seen in lines are considered as defensive positions; every
                    // new edge is added to lines, so the triangle across it becomes a neighbour.
                    if (!found) {
                        List<Tile> tiles = tilesBetweenVectors(v1, v2);

                        // Only edges that cross four or more distinct walkable tiles which are not
                        // edge tiles become defensive positions.
                        if (tiles.Count > 3) {
                            // Counts how many of the two endpoints, from 0 to 2, lie off the map,
                            // on an obstacle or on an edge tile.
                            byte edgeVertices = 0;
                            Tile t = World.me.VectorToTile(v1);
                            if (t == null || t.PermanentlyUnwalkable || isEdgeTile(t)) {
                                edgeVertices++;
                            }
                            t = World.me.VectorToTile(v2);
                            if (t == null || t.PermanentlyUnwalkable || isEdgeTile(t)) {
                                edgeVertices++;
                            }

                            Direction direction = directionBetweenVectors(v1, v2);
                            // Shifts the direction two steps back in enum order and wraps below
                            // zero by adding eight. For example, value 1 becomes -1 and then 7.
                            direction = (Direction)((int)direction - 2);
                            if ((int)direction < 0) {
                                direction = (Direction)((int)direction + 8);
                            }

                            defensePositions.Add(new CellEdge(v1, v2, tiles, direction, edgeVertices));
                        }

                        lines.Add(l);
                    }
                }
            }

            // Each walkable tile is tested against every triangle, so the cost grows with tiles
            // times triangles. Tile positions are compared in the same space as the triangulated
            // points.
            World.me.IterateTiles(delegate (Tile t) {
                if (!t.PermanentlyUnwalkable) {
                    for (int i = 0, j = 0; i < indexes.Count; i += 3, j++) {
                        if (Geometry.IsPointInTriangle(vertexes[indexes[i]], vertexes[indexes[i + 1]], vertexes[indexes[i + 2]], new Vector2(t.PosX, t.PosY))) {
                            cells[j].Add(t);
                        }
                    }
                }
            });

            // Cycles over the cells, capped at 10000 iterations. A cell with no tiles or no
            // neighbours is dropped, and a cell with fewer than 26 tiles is merged into a
            // neighbour. The loop can end early only on the iteration that wraps i back to 0, and
            // only if that iteration made no merge.
            for (int iter = 0, i = 0; iter < 10000; iter++) {
                bool change = false;
                if (cells[i] != null) {
                    if (cells[i].TileCount == 0 || cells[i].neighbours.Count == 0) {
                        cells[i] = null;
                    } else if (cells[i].TileCount < 26) {
                        Cell bestCell = null;
                        for (int j = 0; j < cells[i].neighbours.Count; j++) {
                            // Picks the neighbour with the fewest tiles, and on a tie the first
                            // one found stays.
                            if (bestCell == null || bestCell.TileCount > cells[i].neighbours[j].TileCount) {
                                bestCell = cells[i].neighbours[j];
                            }
                        }
                        bestCell.Merge(cells[i]);
                        cells[i] = null;
                        change = true;
                    }
                }
                i++;
                if (i >= cells.Length) {
                    i = 0;
                    if (!change) {
                        break;
                    }
                }
            }

            // Merged and dropped cells are removed before distances are computed and tiles are
            // pointed at their cell.
            cells = cells.Where(c => c != null).ToArray();
            for (int i = 0; i < cells.Length; i++) {
                cells[i].CalculateDistances();
                cells[i].IterateTiles(delegate (Tile t) {
                    t.cell = cells[i];
                });
            }
        }

        /// <summary>
        /// Makes one vertex per tile corner, so the grid is width+1 by height+1. Each position lies
        /// halfway between the locations of tiles (i-1, j-1) and (i, j). The tiles array is ordered
        /// (i,j), (i-1,j-1), (i,j-1), (i-1,j), so entries 0 and 1 and entries 2 and 3 are diagonal
        /// pairs.
        /// </summary>
        private Vertex[,] GenerateVertexes() {
            int arrWidth = World.me.width + 1;
            int arrHeight = World.me.height + 1;
            Vertex[,] vertexArr = new Vertex[arrWidth, arrHeight];
            for (int i = 0; i < arrWidth; i++) {
                for (int j = 0; j < arrHeight; j++) {
                    vertexArr[i, j] = new Vertex(i, j, Vector3.Lerp(Geometry.GetLocationCoords(i - 1, j - 1), Geometry.GetLocationCoords(i, j), 0.5f));
                    Tile t = World.me.GetTile(i, j);
                    vertexArr[i, j].tiles = new Tile[4] { World.me.GetTile(i, j), World.me.GetTile(i - 1, j - 1), World.me.GetTile(i, j - 1), World.me.GetTile(i - 1, j) };
                }
            }
            return vertexArr;
        }

        /// <summary>
        /// Samples a sparse set of corner positions. Every 16th vertex is taken along the top and
        /// bottom rows, and every 16th from 15 along the left and right columns. Inside, a
        /// staggered lattice uses columns 15, 31, … at rows 15, 47, … and columns 7, 23, … at rows
        /// 31, 63, …. For a width of 65, the border columns are 0, 16, 32, 48 and 64.
        /// </summary>
        private List<Vector3> GeneratePoints(Vertex[,] vertexes) {
            List<Vector3> doubleSampledPositions = new List<Vector3>();

            int width = vertexes.GetLength(0);
            int height = vertexes.GetLength(1);

            for (int x = 0; x < width; x += 16) {
                doubleSampledPositions.Add(vertexes[x, 0].v);
                doubleSampledPositions.Add(vertexes[x, height - 1].v);
            }

            // The bound height-2 keeps samples off the last two rows, and the corner points were
            // already added by the loop above.
            for (int y = 15; y < height - 2; y += 16) {
                doubleSampledPositions.Add(vertexes[0, y].v);
                doubleSampledPositions.Add(vertexes[width - 1, y].v);
            }


            for (int x = 15; x < width - 2; x += 16) {
                for (int y = 15; y < height - 2; y += 32) {
                    doubleSampledPositions.Add(vertexes[x, y].v);
                }
            }

            for (int x = 7; x < width - 2; x += 16) {
                for (int y = 31; y < height - 2; y += 32) {
                    doubleSampledPositions.Add(vertexes[x, y].v);
                }
            }

            return doubleSampledPositions;
        }

        /// <summary>
        /// Flood-fills each unvisited obstacle tile into an island. Islands of at least 7 tiles get
        /// index holes.Count+1, which starts at 1, so untouched vertices keep the default 0. Their
        /// corner vertices are tagged and unmarked, and BoundaryAlgorithm traces the outline that
        /// becomes a hole.
        /// </summary>
        private List<List<Vector3>> GenerateHoles(Vertex[,] vertexes) {
            List<List<Vector3>> holes = new List<List<Vector3>>();

            World.me.IterateTiles(delegate (Tile t) {
                // visited is stored on the vertex at the tile's own coordinates and is set by
                // MakeObstacleIslandAt.
                if (!vertexes[t.X, t.Y].visited) {
                    if (t.PermanentlyUnwalkable) {
                        Color c = new Color(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value);
                        List<Tile> island = MakeObstacleIslandAt(t, vertexes);
                        // Smaller islands do not become holes, and their tiles stay visited so
                        // they are not flooded again.
                        if (island.Count >= 7) {
                            int islandIndex = holes.Count + 1;
                            for (int i = 0; i < island.Count; i++) {
                                vertexes[island[i].X, island[i].Y].islandIndex = islandIndex;
                                vertexes[island[i].X + 1, island[i].Y].islandIndex = islandIndex;
                                vertexes[island[i].X, island[i].Y + 1].islandIndex = islandIndex;
                                vertexes[island[i].X + 1, island[i].Y + 1].islandIndex = islandIndex;

                                vertexes[island[i].X, island[i].Y].marked = false;
                                vertexes[island[i].X + 1, island[i].Y].marked = false;
                                vertexes[island[i].X, island[i].Y + 1].marked = false;
                                vertexes[island[i].X + 1, island[i].Y + 1].marked = false;
                            }

                            List<Vertex> hole = BoundaryAlgorithm.CreateBoundary(island, vertexes, islandIndex);

                            List<Vector3> holeVectors = new List<Vector3>();
                            for (int i = 0; i < hole.Count; i++) {
                                holeVectors.Add(hole[i].v);
                            }

                            if (holeVectors.Count <= 2) {
                                Debug.LogWarning("Amount of points in a hole cannot be smaller than 3!");
                                // This return leaves only the delegate for this tile, so the
                                // island is skipped and iteration goes on.
                                return;
                            }

                            holes.Add(holeVectors);
                        }
                        
                    }
                }
            });

            return holes;
        }

        /// <summary>
        /// Breadth-first fill over the four entries of GetNeighbours(false, false) that the loop
        /// reads. visited is set on every neighbour examined, walkable or not, but only unvisited
        /// obstacle tiles are queued.
        /// </summary>
        private List<Tile> MakeObstacleIslandAt(Tile t, Vertex[,] vertexes) {
            List<Tile> finalList = new List<Tile>();
            Queue<Tile> queue = new Queue<Tile>();
            queue.Enqueue(t);
            vertexes[t.X, t.Y].visited = true;
            while (queue.Count > 0) {
                Tile tile = queue.Dequeue();
                Tile[] neighbours = tile.GetNeighbours(false, false);
                for (int i = 0; i < 4; i++) {
                    if (neighbours[i] != null) {
                        if (!vertexes[neighbours[i].X, neighbours[i].Y].visited && neighbours[i].PermanentlyUnwalkable && !queue.Contains(neighbours[i])) {
                            queue.Enqueue(neighbours[i]);
                        }
                        vertexes[neighbours[i].X, neighbours[i].Y].visited = true;
                    }
                }
                finalList.Add(tile);
            }
            return finalList;
        }

        /// <summary>
        /// Builds a visible mesh from the given points and triangles, with uv set to each point's x
        /// and y. It logs and returns when there are no triangles.
        /// </summary>
        private void DrawMesh(List<Vector3> vertexes, List<int> triangles) {
            if (triangles.Count == 0) {
                Debug.Log("triangles.Count=" + triangles.Count + ", vertexes.Count=" + vertexes.Count);
                return;
            }

            var go = new GameObject("NavMesh");
            var mesh = new Mesh();
            go.AddComponent<MeshFilter>().mesh = mesh;
            var uvs = new Vector2[vertexes.Count];
            for (int i = 0; i < uvs.Length; i++) {
                uvs[i] = new Vector2(vertexes[i].x, vertexes[i].y);
            }

            // The plane primitive exists only to lend its shared material, and it is destroyed
            // straight away.
            var obj = GameObject.CreatePrimitive(PrimitiveType.Plane);
            obj.SetActive(false);
            Material white = obj.GetComponent<MeshRenderer>().sharedMaterial;
            GameObject.DestroyImmediate(obj);
            go.AddComponent<MeshRenderer>().material = white;
            mesh.vertices = vertexes.ToArray(); ;
            mesh.triangles = triangles.ToArray();
            mesh.uv = uvs;
            mesh.RecalculateNormals();
        }

        Color debugColor = new Color(0.6f, 0.1f, 0.1f, 0.5f);

        /// <summary>
        /// Unlike isEdgeTile, this ignores null neighbours, so a tile on the map border counts as
        /// an edge only next to an obstacle.
        /// </summary>
        private bool isEdge(Tile t) {
            Tile[] neighbours = t.GetNeighbours(true);
            for (int i = 0; i < neighbours.Length; i++) {
                if (neighbours[i] != null && neighbours[i].PermanentlyUnwalkable) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the squared distance. The equality shortcut gives the same 0 that the formula
        /// would.
        /// </summary>
        private float distanceBetweenTileAndVector(Tile t, Vector3 v) {
            if (t.PosX == v.x && t.PosY == v.y) {
                return 0;
            }
            return Mathf.Pow(t.PosX - v.x, 2) + Mathf.Pow(t.PosY - v.y, 2);
        }

        /// <summary>
        /// Samples the segment every 0.75 units of length. For a length of 3, the step is 0.25 and
        /// the samples fall at 0, 0.25, 0.5 and 0.75, so the end point itself is not sampled. For a
        /// length of 0, the step is infinite and only v1 is sampled.
        /// </summary>
        private List<Tile> tilesBetweenVectors(Vector2 v1, Vector2 v2) {
            float dist = Vector2.Distance(v1, v2);
            float step = 0.75f / dist;
            float at = 0f;
            List<Tile> ret = new List<Tile>();
            while (at < 1) {
                Tile t = World.me.VectorToTile(Vector2.Lerp(v1, v2, at));
                if (t != null && !t.PermanentlyUnwalkable && !isEdgeTile(t) && !ret.Contains(t)) {
                    ret.Add(t);
                }
                at += step;
            }
            return ret;
        }

        /// <summary>
        /// Maps the atan2 angle in degrees onto eight sectors, with boundaries at ±22.5, ±77.5,
        /// ±112.5 and ±157.5. For example, 0 gives NE, 90 gives SE, and ±180 falls through to SW.
        /// </summary>
        private Direction directionBetweenVectors(Vector3 v1, Vector3 v2) {
            float angleFromIn = Mathf.Atan2(v2.y - v1.y, v2.x - v1.x) * 180f / Mathf.PI;
            if (angleFromIn <= 157.5f && angleFromIn > 112.5f) {
                return Direction.S;
            } else if (angleFromIn <= 112.5f && angleFromIn > 77.5f) {
                return Direction.SE;
            } else if (angleFromIn <= 77.5f && angleFromIn > 22.5f) {
                return Direction.E;
            } else if (angleFromIn <= 22.5f && angleFromIn > -22.5f) {
                return Direction.NE;
            } else if (angleFromIn <= -22.5f && angleFromIn > -77.5f) {
                return Direction.N;
            } else if (angleFromIn <= -77.5f && angleFromIn > -112.5f) {
                return Direction.NW;
            } else if (angleFromIn <= -112.5f && angleFromIn > -157.5f) {
                return Direction.W;
            }
            return Direction.SW;
        }

        /// <summary>
        /// A missing neighbour counts as an edge here, so tiles on the map border always qualify.
        /// </summary>
        private bool isEdgeTile(Tile t) {
            Tile[] neighbours = t.GetNeighbours(true);
            for (int i = 0; i < neighbours.Length; i++) {
                if (neighbours[i] == null || neighbours[i].PermanentlyUnwalkable) {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// A tile-grid corner. visited is used per tile during island filling, and islandIndex and
    /// marked are shared with boundary tracing and handleCornerMeeting.
    /// </summary>
    public class Vertex {
        public int x;
        public int y;
        public Vector3 v;
        public Tile[] tiles;
        public bool visited;
        public bool marked;
        public int islandIndex;

        public Vertex(int x, int y, Vector3 v) {
            this.x = x;
            this.y = y;
            this.v = v;
        }

        /// <summary>
        /// True when the corner touches one to three obstacle tiles. Null tiles count as walkable.
        /// </summary>
        public bool IsEdgePoint() {
            int unwalkables = 0;
            for (int i = 0; i < 4; i++) {
                if (tiles[i] != null && tiles[i].PermanentlyUnwalkable) {
                    unwalkables++;
                }
            }
            if (unwalkables == 4 || unwalkables == 0) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Neighbours in the order x+1, y+1, x-1, y-1, with null for any position off the grid.
        /// </summary>
        public Vertex[] GetNeighbours(Vertex[,] vertices) {
            return new Vertex[4] {
                getVertex(x + 1, y, vertices),
                getVertex(x, y + 1, vertices),
                getVertex(x - 1, y, vertices),
                getVertex(x, y - 1, vertices)
            };
        }

        private Vertex getVertex(int x, int y, Vertex[,] vertices) {
            if (x < 0 || y < 0 || x >= vertices.GetLength(0) || y >= vertices.GetLength(1)) {
                return null;
            }
            return vertices[x, y];
        }

        /// <summary>
        /// Handles a corner where two diagonally opposite tiles are obstacles of this island and
        /// the other two are walkable. It marks two adjacent vertices chosen by the diagonal and by
        /// cameFrom. It does nothing if any of the four tiles is null or if neither pattern
        /// matches.
        /// </summary>
        public void handleCornerMeeting(int cameFrom, Vertex[,] vertices, List<Tile> island) {
            if (tiles[0] == null || tiles[1] == null || tiles[2] == null || tiles[3] == null) {
                return;
            }

            bool topLeft = tiles[0].PermanentlyUnwalkable && island.Contains(tiles[0])
                && tiles[1].PermanentlyUnwalkable && island.Contains(tiles[1])
                && !tiles[2].PermanentlyUnwalkable
                && !tiles[3].PermanentlyUnwalkable;
            if (!topLeft) {
                bool bottomRight = tiles[2].PermanentlyUnwalkable && island.Contains(tiles[2])
                    && tiles[3].PermanentlyUnwalkable && island.Contains(tiles[3])
                    && !tiles[0].PermanentlyUnwalkable
                    && !tiles[1].PermanentlyUnwalkable;
                if (!bottomRight) {
                    return;
                }
            }

            Vertex v1 = null, v2 = null;
            if (topLeft) {
                if (cameFrom == 0 || cameFrom == 3) {
                    v1 = getVertex(x + 1, y, vertices);
                    v2 = getVertex(x, y - 1, vertices);
                } else {
                    v1 = getVertex(x - 1, y, vertices);
                    v2 = getVertex(x, y + 1, vertices);
                }
            } else {
                if (cameFrom == 0 || cameFrom == 1) {
                    v1 = getVertex(x + 1, y, vertices);
                    v2 = getVertex(x, y + 1, vertices);
                } else {
                    v1 = getVertex(x - 1, y, vertices);
                    v2 = getVertex(x, y - 1, vertices);
                }
            }

            // Both chosen vertices must belong to the same island before they are marked.
            if (v1.islandIndex != v2.islandIndex) {
                return;
            }

            v1.marked = true;
            v2.marked = true;
        }
    }
}
