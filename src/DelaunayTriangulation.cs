/*
 * Triangulates a 2D outline with optional holes using the Triangle.NET mesher, and returns a
 * triangle index list over a shared vertex list. Only x and y of each point are read, and the
 * output vertices have z of zero.
 */
using System.Collections.Generic;
using UnityEngine;

public static class DelaunayTriangulation {

    public static bool Triangulate(List<Vector3> points, List<List<Vector3>> holes, out List<int> outIndexes, out List<Vector3> outVertices) {
        outVertices = new List<Vector3>();
        outIndexes = new List<int>();
        // With fewer than three points no triangle can be formed, so the method returns false and
        // both outputs are empty lists.
        if (points == null || points.Count < 3) return false;

        TriangleNet.Geometry.Polygon polygon = new TriangleNet.Geometry.Polygon();
        for (int i = 0; i < points.Count; i++) {
            polygon.Add(new TriangleNet.Geometry.Vertex(points[i].x, points[i].y));
        }
        if (holes != null && holes.Count > 0) {
            for (int i = 0; i < holes.Count; i++) {
                var contour = new List<TriangleNet.Geometry.Vertex>();
                for (int j = 0; j < holes[i].Count; j++) {
                    contour.Add(new TriangleNet.Geometry.Vertex(holes[i][j].x, holes[i][j].y));
                }
                // The true flag marks this contour as a hole, so the mesher leaves it without
                // triangles.
                polygon.Add(new TriangleNet.Geometry.Contour(contour), true);
            }
        }

        TriangleNet.Meshing.ConstraintOptions options = new TriangleNet.Meshing.ConstraintOptions();
        // Convex makes the mesher enclose the convex hull with segments.
        options.Convex = true;
        var mesh = TriangleNet.Geometry.ExtensionMethods.Triangulate(polygon, options);

        foreach (var triangle in mesh.Triangles) {
            // Reading corners 2, 1, 0 reverses each triangle's winding compared with the mesher's
            // order.
            for (int i = 2; i >= 0; i--) {
                bool found = false;
                for (int j = 0; j < outVertices.Count; j++) {
                    // An existing output vertex with the same x and y is reused by index. Only
                    // when none matches is a new vertex appended at the end.
                    if (outVertices[j].x == triangle.GetVertex(i).X && outVertices[j].y == triangle.GetVertex(i).Y) {
                        outIndexes.Add(j);
                        found = true;
                    }
                }
                if (!found) {
                    outVertices.Add(new Vector3((float)triangle.GetVertex(i).X, (float)triangle.GetVertex(i).Y));
                    outIndexes.Add(outVertices.Count - 1);
                }
            }
        }

        return true;
    }

}
