/*
 * Builds a convex hull by gift wrapping. It starts at the leftmost point, adds the chosen next
 * point each step, and repeats until it reaches the start again. The input list is consumed: each
 * point is removed as it joins the hull, and the start point is added back after two steps so the
 * wrap can close on it. Points on the current hull edge are all added, ordered by distance.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Valritec.Navmesh;

public static class JarvisMarchAlgorithm {

    public static List<Vertex> GetConvexHull(List<Vertex> points) {
        //-- there exists no convexity in a triangle, hence all of them are part of the hull.
        if (points.Count == 3) {
            // The caller's own list comes back unchanged, in input order.
            return points;
        }
        else if (points.Count < 3) {
            // Fewer than three points give null, not an empty list.
            return null;
        }
        var hullPoints = new List<Vertex>();

        var lowestPoint = points[0];
        var lowestAxisXYZ = lowestPoint.v;

        for (int i = 1; i < points.Count; i++) {

            var axisXYZ = points[i].v;
            // Ties on x, judged with Mathf.Approximately, go to the lower y. For points (2,1),
            // (0,3) and (0,1), the start is (0,1).
            if (axisXYZ.x < lowestAxisXYZ.x || (Mathf.Approximately(axisXYZ.x, lowestAxisXYZ.x) && axisXYZ.y < lowestAxisXYZ.y)) {
                lowestPoint = points[i];
                lowestAxisXYZ = lowestPoint.v;
            }

        }

        hullPoints.Add(lowestPoint);
        // Removing the start keeps it from being picked until it is added back at step 2.
        points.Remove(lowestPoint);
        Vertex currentPoint = hullPoints[0];


        List<Vertex> collinearPoints = new List<Vertex>();

        var step = 0;

        while (true) {

            // Adding the start back only after two hull steps stops the wrap from closing at once.
            // The start can be chosen again once it is a candidate.
            if (step == 2) {
                points.Add(hullPoints[0]);
            }

            var endpoint = points[Random.Range(0, points.Count)]; // Choose a random endpoint, next iteration may fix this.
            // The comparison uses x and y only, and drops z from each Vertex.
            var currentPoint2 = (Vector2)currentPoint.v;
            var endPoint2 = (Vector2)endpoint.v;

            for (int i = 0; i < points.Count; i++) {



                if (points[i].Equals(endpoint)) {
                    continue;
                }
                else {
                    var temp = (Vector2)points[i].v;

                    // The sign of this value decides which side of the line from current to
                    // endpoint each point lies on.
                    float area = Geometry.IsAPointLeftOfVectorOrOnTheLine(currentPoint2, endPoint2, temp);
                    float epsilon = 0.00001f;
                    // Points within 0.00001 of the line are gathered as collinear instead of
                    // replacing the endpoint.
                    if (area < epsilon && area > -epsilon) {
                        collinearPoints.Add(points[i]);
                    }
                    else if (area < 0f) {


                        // A point on the negative side becomes the new endpoint, and the collinear
                        // points found so far are dropped.
                        endpoint = points[i];
                        endPoint2 = (Vector2)endpoint.v;
                        collinearPoints.Clear(); // On change of endpoint.

                    }
                }

            }
            if (collinearPoints.Count > 0) {

                collinearPoints.Add(endpoint);
                // Sorting by squared distance from the current point adds points along the edge
                // from nearest to farthest. The farthest becomes the new current point.
                collinearPoints = collinearPoints.OrderBy(n => Vector3.SqrMagnitude(n.v - currentPoint.v)).ToList();
                hullPoints.AddRange(collinearPoints);
                currentPoint = collinearPoints[collinearPoints.Count - 1];

                for (int i = 0; i < collinearPoints.Count; i++) {
                    points.Remove(collinearPoints[i]);
                }
                collinearPoints.Clear();

            }
            else {
                hullPoints.Add(endpoint);
                points.Remove(endpoint);
                currentPoint = endpoint;


            }

            // Reaching the start closes the hull. The last entry is the start again, so it is
            // removed.
            if (currentPoint.Equals(hullPoints[0])) {

                hullPoints.RemoveAt(hullPoints.Count - 1);
                break;
            }

            step++;

        }

        return hullPoints;
    }


}
