/*
 * Traces the outline of one island of tiles as a closed loop of grid vertices, then thins that
 * loop into a short polygon. CreateBoundary picks a starting edge vertex at the island's first
 * tile and walks from vertex to vertex, using each Vertex's marked flag as shared visited state.
 * It keeps the start, the vertices where the walk turns, and extra points on long straight runs.
 * The private helpers decide which steps lie on the edge, and afterwards which points are close
 * together, corners or sharply angled, for pruning. Marks set during the walk stay on the vertices
 * after the call.
 */
using Valritec.Navmesh;
using System.Collections.Generic;
using UnityEngine;

public static class BoundaryAlgorithm
{
    public static List<Vertex> CreateBoundary(List<Tile> island, Vertex[,] vertices, int islandIndex)
    {
        Vertex v = null;

        // The start is the first of the four corners of island[0] that is an edge point, tried in
        // the order shown; the walk needs one of them to be an edge point.
        if (vertices[island[0].X, island[0].Y].IsEdgePoint()) v = vertices[island[0].X, island[0].Y];
        if (v == null && vertices[island[0].X + 1, island[0].Y].IsEdgePoint()) v = vertices[island[0].X + 1, island[0].Y];
        if (v == null && vertices[island[0].X, island[0].Y + 1].IsEdgePoint()) v = vertices[island[0].X, island[0].Y + 1];
        if (v == null && vertices[island[0].X + 1, island[0].Y + 1].IsEdgePoint()) v = vertices[island[0].X + 1, island[0].Y + 1];

        List<Vertex> boundary = new List<Vertex>();
        boundary.Add(v);

        int infiniteLoopCounter = 0;
        int direction = 0;
        int straightLineStreak = 0;
        Vertex current = v;

        do
        {
            // Marking before moving keeps the walk from stepping back onto vertices it has left;
            // the start itself is marked here on the first pass.
            current.marked = true;

            // Find nearest unvisited neighbour
            bool movedStraight = false;
            Vertex[] neighbours = current.GetNeighbours(vertices);
            // The walk first tries to keep going in the last direction, as long as that step runs
            // along this island's edge.
            if (neighbours[direction] != null && areEdgesConnected(current, neighbours[direction]) && isAlongTheEdge(neighbours[direction], islandIndex))
            {
                // The start is already marked, so it may be re-entered only once a turn has added
                // a second point, which closes the loop.
                if (!neighbours[direction].marked || (neighbours[direction] == v && boundary.Count > 1))
                {
                    // Straight runs through vertices with all four tile slots filled still get
                    // points: with the counter starting at 0, the first extra point is added on
                    // the tenth straight step and later ones every eighth.
                    if (current.tiles[0] != null && current.tiles[1] != null && current.tiles[2] != null && current.tiles[3] != null)
                    {
                        if (straightLineStreak > 8) // max length of straight line between two vertices
                        {
                            boundary.Add(current);
                            straightLineStreak -= 8;
                        }
                        straightLineStreak++;
                    }
                    current = neighbours[direction];
                    current.handleCornerMeeting(direction, vertices, island);
                    movedStraight = true;
                }
            }
            if (!movedStraight)
            {
                // A turn resets the straight-line count and scans the neighbours in index order,
                // taking the first acceptable one.
                straightLineStreak = 0;
                for (int i = 0; i < neighbours.Length; i++)
                {
                    if (neighbours[i] != null && i != direction && areEdgesConnected(current, neighbours[i]))
                    {
                        // Returning to the start wins over any other candidate and ends the walk.
                        if (neighbours[i] == v && boundary.Count > 1)
                        {
                            current = neighbours[i];
                            break;
                        }
                        if (!neighbours[i].marked)
                        {
                            // Looks one step ahead: a neighbour that reaches neither the start nor
                            // an unmarked connected edge vertex is a dead end, so it is marked and
                            // skipped rather than entered.
                            Vertex[] nn = neighbours[i].GetNeighbours(vertices);
                            bool mark = true;
                            for (int j = 0; j < nn.Length; j++)
                            {
                                if (nn[j] == v || (nn[j] != null && !nn[j].marked && areEdgesConnected(neighbours[i], nn[j])
                                                    && isAlongTheEdge(nn[j], islandIndex)))
                                {
                                    mark = false;
                                    break;
                                }
                            }
                            if (mark)
                            {
                                neighbours[i].marked = true;
                                continue;
                            }

                            if (isAlongTheEdge(neighbours[i], islandIndex))
                            {
                                // The vertex where the walk turns becomes a polygon point; the
                                // start is skipped because it is already first in the list.
                                if (current != v)
                                {
                                    boundary.Add(current);
                                }
                                current = neighbours[i];
                                direction = i;
                                current.handleCornerMeeting(i, vertices, island);
                                break;
                            }
                        }
                    }
                }
            }

            // If no step could be taken at the start, current still equals v and the result is
            // that single vertex; a walk stuck elsewhere repeats until the step cap.
            if (current == v) break;

            infiniteLoopCounter++;
        } while (infiniteLoopCounter < 100000);
        // After 100000 steps the error is logged with the start's coordinates, and the partial
        // boundary is still pruned and returned.
        if (infiniteLoopCounter >= 100000)
        {
            Debug.LogError(string.Format("Infinite loop while creating boundary ({0}, {1})", v.x, v.y));
        }

        // Pruning runs only with more than four points; the first pass stops once three remain.
        if (boundary.Count > 4)
        {
            // Delete lots of points in a small area
            for (int i = 0; i < boundary.Count; i++)
            {
                // Only vertices with all four tile slots filled are candidates in this pass; the
                // others stay.
                if (boundary[i].tiles[0] == null || boundary[i].tiles[1] == null || boundary[i].tiles[2] == null || boundary[i].tiles[3] == null)
                {
                    continue;
                }
                Vertex l, r;
                // Neighbours wrap around, so the first point's previous is the last and the last
                // point's next is the first.
                l = i == 0 ? boundary[boundary.Count - 1] : boundary[i - 1];
                r = i == boundary.Count - 1 ? boundary[0] : boundary[i + 1];
                float angle = smallestAngleBetween(boundary[i], l, r);

                if (i > 0 && (Mathf.Abs(boundary[i].x - l.x) + Mathf.Abs(boundary[i].y - l.y)) < 3) // If x and y difference don't add up to 3 tiles away the vertex is at least 8 edges away
                {
                    // If too close to next vertex, delete it or the previous to create a straight line
                    if (isCorner(l)) boundary.RemoveAt(i);
                    else boundary.RemoveAt(i - 1);
                }
                // Or if the angle between the current vertex and its previous and next neighbours is large, and they are all close together
                else if (angle > 90 && 
                         areVerticesTooClose(boundary[i], l) && areVerticesTooClose(boundary[i], r))
                {
                    // Delete the middle one of the three, preferring corners
                    if (isCorner(r))
                    {
                        // When r is a corner, the current point is removed if l is also a corner,
                        // else l is removed, or the current point at index 0. When r is not a
                        // corner, r is removed, or the current point if it is last.
                        if (isCorner(l)) boundary.RemoveAt(i);
                        else boundary.RemoveAt(i == 0 ? i : i - 1);
                    }
                    else boundary.RemoveAt(i == boundary.Count - 1 ? i : (i + 1));
                }
                else continue;

                // If there are only 3 left, stop
                if (boundary.Count == 3) break;
                // Any removal shifts the list, so the same index is checked again against its new
                // neighbours.
                i--;
            }

            // Delete ends that are too close to other points
            for (int i = 0; i < boundary.Count; i++)
            {
                Vertex l, r;
                l = i == 0 ? boundary[boundary.Count - 1] : boundary[i - 1];
                r = i == boundary.Count - 1 ? boundary[0] : boundary[i + 1];
                // A point within squared distance 12 of both neighbours is dropped, and the index
                // is rechecked.
                if (areVerticesTooClose(boundary[i], l) && areVerticesTooClose(boundary[i], r))
                {
                    boundary.RemoveAt(i);
                    i--;
                }
            }
        }

        return boundary;
    }

    private static bool isOpposite(int i1, int i2)
    {
        // Directions are eight indices 0 to 7; subtracting 4 with wrap gives the opposite, e.g. 1
        // maps to 5 and 6 maps to 2.
        i1 -= 4;
        if (i1 < 0) i1 += 8;
        return i1 == i2;
    }

    private static bool isAlongTheEdge(Vertex v, int islandIndex)
    {
        // The vertex must exist, belong to this island and be an edge point.
        return v != null && v.islandIndex == islandIndex && v.IsEdgePoint();
    }

    // Moore neighbour algorithm also finds new edges that events turning left couldn't reach
    // For example tile 1 will start a new boundary even though tile 2 is already visited because
    // it starts turning right from the previous edge
    // 1 2
    // 3 2, 2
    //   2, 2, 2, 2, 2, 2
    // 3, 1, 1, 1, 1
    // 3, 1, 1, 1, 1, 1
    // 1, 1, 1
    // As such, newly visited edges have to be checked if they are connected to previous ones
    private static bool areEdgesConnected(Vertex v1, Vertex v2)
    {
        // Counts tiles that are the same object in both vertices, non-null and not permanently
        // unwalkable; exactly one such shared tile counts as connected, zero or several return
        // false.
        int edges = 0;
        for (int i = 0; i < v1.tiles.Length; i++)
        {
            for (int j = 0; j < v2.tiles.Length; j++)
            {
                // Any null slot in v1 together with any null slot in v2 returns true at once,
                // before counting.
                if (v1.tiles[i] == null && v2.tiles[j] == null) return true;
                if (v1.tiles[i] != null && !v1.tiles[i].PermanentlyUnwalkable && v1.tiles[i] == v2.tiles[j])
                {
                    edges++;
                }
            }
        }

        if (edges == 1) return true;
        return false;
    }

    private static bool areVerticesTooClose(Vertex v1, Vertex v2)
    {
        // Squared distance of at most 12: offsets (3,1) give 10 and are close, (3,2) give 13 and
        // are not.
        return (Mathf.Pow(v1.x - v2.x, 2) + Mathf.Pow(v1.y - v2.y, 2) <= 12);
    }

    private static bool isCorner(Vertex v)
    {
        // One or three permanently unwalkable tiles among the four slots make a corner; zero, two
        // or four do not.
        int edges = 0;
        for (int i = 0; i < 4; i++)
        {
            if (v.tiles[i] != null && v.tiles[i].PermanentlyUnwalkable)
            {
                edges++;
            }
        }

        return (edges == 1 || edges == 3);
    }

    private static float smallestAngleBetween(Vertex v1, Vertex v2, Vertex v3)
    {
        // Each heading is the Atan2 direction in degrees from the other vertex to v1, taken as an
        // absolute value; their difference is folded into 0 to 180. For v1 (0,0), v2 (-2,0), v3
        // (0,2): headings 0 and 90, angle 90.
        float angle1 = Mathf.Abs(angleBetween(v1, v2));
        float angle2 = Mathf.Abs(angleBetween(v1, v3));
        float angle = Mathf.Abs(angle1 - angle2) % 360;
        if (angle > 180) angle = 360 - angle;
        return angle;
    }

    private static float angleBetween(Vertex v1, Vertex v2)
    {
        return Mathf.Atan2(v1.y - v2.y, v1.x - v2.x) * 180 / Mathf.PI;
    }
}
