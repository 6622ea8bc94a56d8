/*
 * Converts between isometric and rectangular tile coordinates, turns tile indices into world
 * positions, and builds quadratic curves for units moving between tiles and for projectiles. It
 * also supplies stateless 2D tests: triangle orientation, point in triangle, segment intersection,
 * in-circle, quadrilateral convexity, plus angle and distance helpers. TilePos and
 * GetLocationCoords both derive from TilePosX and TilePosY. Several tests return a raw determinant
 * rather than a bool, so callers read its sign.
 */
using UnityEngine;

public static class Geometry {

	public const float constX = .6111058f;
    public const float constY = .4166675f;

    /// <summary>
    /// Uses integer division, which truncates toward zero: iso (3,2) gives rect x 2 and rect y 1,
    /// and RectToIsoX/RectToIsoY map (2,1) back to (3,2).
    /// </summary>
    public static int IsoToRectX(int x, int y)
    {
        return (x + y) / 2;
    }

    public static int IsoToRectY(int x, int y)
    {
        return x - y;
    }

    public static int RectToIsoX(int x, int y)
    {
        return x + (y + 1) / 2;
    }

    public static int RectToIsoY(int x, int y)
    {
        return x - y / 2;
    }

    /// <summary>
    /// World x grows with x+y plus one constX offset, so tile (0,0) sits at constX and tile (1,1)
    /// at 3*constX; world y grows with x-y, so (1,1) has y 0.
    /// </summary>
    public static float TilePosX(int x, int y)
    {
        return constX + (x + y) * constX;
    }
    public static float TilePosY(int x, int y)
    {
        return (x - y) * constY;
    }

    public static Vector2 TilePos(int x, int y) {
        return new Vector2(TilePosX(x,y), TilePosY(x,y));
    }

    /// <summary>
    /// Same as TilePos but as a Vector3; the two-argument constructor leaves z at 0.
    /// </summary>
    public static Vector3 GetLocationCoords(int x, int y) {
        return new Vector3(TilePosX(x,y), TilePosY(x,y));
    }

    /// <summary>
    /// Per-direction offset added to the midpoint to bend a unit's path; an unmatched direction
    /// gives a zero offset, which makes the path straight.
    /// </summary>
    private static Vector2 GetCurveControlPoint(Direction f) {
        switch (f) {
            case Direction.N: return new Vector2(.5f, 0.0f);
            case Direction.NE: return new Vector2(.2357f, -.2357f);
            case Direction.E: return new Vector2(0.0f, -.5f);
            case Direction.SE: return new Vector2(-.2357f, -.2357f);
            case Direction.S: return new Vector2(-.5f, 0.0f);
            case Direction.SW: return new Vector2(-.2357f, .2357f);
            case Direction.W: return new Vector2(0.0f, .5f);
            case Direction.NW: return new Vector2(.2357f, .2357f);
            default: return new Vector2(0f,0f);
        }
    }
    /// <summary>
    /// Method for determing the curved path of a traveling unit.
    /// return point on quadratic curve..
    /// </summary>
    /// <returns>A tween position in a curve.</returns>
    /// <param name="u">The traveling unit</param>
    public static Vector2 CurvedPath(Unit u) {

        // Evaluates a quadratic Bezier by lerping twice toward the control point and then between
        // the results. Progress 0 gives the current tile and 1 gives the next tile. At 0.5 the
        // result is the straight midpoint plus half the control offset.
        Vector2 v1 = new Vector2(u.tile.PosX, u.tile.PosY);
        Vector2 v2 = new Vector2(u.nextTile.PosX, u.nextTile.PosY);

        Vector2 controlPoint = Vector2.Lerp(v1, v2, .5f) + GetCurveControlPoint(u.Direction)/1.33f;

        float pathProgress = u.NextTileProgress;

        Vector3 poi1 = Vector3.Lerp(v1, controlPoint, pathProgress);
        Vector3 poi2 = Vector3.Lerp(controlPoint, v2, pathProgress);

        return Vector3.Lerp(poi1, poi2, pathProgress);
    }
    public static Vector2 CurvedPath(Projectile p) {

        // The control point sits 2 units above the midpoint, so at progress 0.5 the projectile is
        // 1 unit above the straight line.
        Vector2 controlPoint = Vector2.Lerp(p.v1, p.v2, .5f) + Vector2.up * 2f;
        float pathProgress = p.pathProgress;
        Vector3 poi1 = Vector3.Lerp(p.v1, controlPoint, pathProgress);
        Vector3 poi2 = Vector3.Lerp(controlPoint, p.v2, pathProgress);

        return Vector3.Lerp(poi1, poi2, pathProgress);
    }

	public static Vector3 GetCenterOfVectors(Vector3[] vectors) {
		// An empty array returns zero instead of dividing by a length of 0.
		if(vectors.Length == 0) {
			return Vector3.zero;
		}
		 
		Vector3 sum = Vector3.zero;
		for(int i = 0; i < vectors.Length; i++) {
			sum += vectors[i];
		}
		return sum /  vectors.Length;
	}

	public static bool IsTriangleOrientedClockwise(Vector2 p1, Vector2 p2, Vector2 p3) {
		bool val = true;

		// The expression is twice the signed area. A positive value means counterclockwise and
		// returns false; collinear points (zero) count as clockwise.
		if (( (p1.x*p2.y) + (p3.x*p1.y) + (p2.x*p3.y) - (p1.x*p3.y) - (p3.x*p2.y) - (p2.x*p1.y)) > 0) {
			val = false;
		} 

		return val;
	}

	public static bool IsPointInTriangle(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p)
	{
		// Computes barycentric weights a, b and c, which sum to 1. A degenerate triangle makes the
		// denominator 0, giving infinite or NaN weights, and every comparison then fails. Because
		// b must be strictly positive, points on the p1–p3 edge count as outside.
		var denominator = ((p2.y - p3.y) * (p1.x - p3.x) + (p3.x - p2.x) * (p1.y - p3.y));

		var a = ((p2.y - p3.y) * (p.x - p3.x) + (p3.x - p2.x) * (p.y - p3.y)) / denominator;
		var b = ((p3.y - p1.y) * (p.x - p3.x) + (p1.x - p3.x) * (p.y - p3.y)) / denominator;
		var c = 1 - a - b;

		return a >= 0f && a <= 1f && b > 0f && b <= 1f && c >= 0f && c <= 1f;
	}

	public static bool AreLinesIntersecting(Vector2 l1_p1, Vector2 l1_p2, Vector2 l2_p1, Vector2 l2_p2, bool shouldIncludeEndPoints) {
		 bool isIntersecting = false;
		 
		 // u_a and u_b are the fractions along each segment where the lines cross. Example:
		 // (0,0)-(2,0) against (1,-1)-(1,1) gives denominator 4 and u_a = u_b = 0.5, so they
		 // intersect. Parallel or collinear segments always return false.
		 var denominator = (l2_p2.y - l2_p1.y) * (l1_p2.x - l1_p1.x) - (l2_p2.x - l2_p1.x) * (l1_p2.y - l1_p1.y);
		 
		 //If the denominator is 0 the lines are parallel
		 
		 if (denominator != 0)
		 {
		     var u_a = ((l2_p2.x - l2_p1.x) * (l1_p1.y - l2_p1.y) - (l2_p2.y - l2_p1.y) * (l1_p1.x - l2_p1.x)) / denominator;
		     var u_b = ((l1_p2.x - l1_p1.x) * (l1_p1.y - l2_p1.y) - (l1_p2.y - l1_p1.y) * (l1_p1.x - l2_p1.x)) / denominator;
		 
		     if (shouldIncludeEndPoints) {
		         if ((u_a >= 0 && u_a <= 1) && (u_b >= 0 && u_b <= 1)) {
		             isIntersecting = true;
		         }
		     } else {
		         if ((u_a > 0 && u_a < 1) && (u_b > 0 && u_b < 1)) {
		             isIntersecting = true;
		         }
		     }
		 }
		 
		 return isIntersecting;
	}


	/// <summary>
	/// Translates everything so d is the origin and returns the 3x3 determinant of each point's x,
	/// y and squared length. For counterclockwise a, b, c, a positive result means d is inside the
	/// circle through them and zero means on it.
	/// </summary>
	public static float IsPointInsideOutsideOrOnCircle(Vector2 aVec, Vector2 bVec, Vector2 cVec, Vector2 dVec) { 
		

		var ax_ = aVec.x - dVec.x; 
		var bx_ = bVec.x - dVec.x; 
		var cx_ = cVec.x - dVec.x; 
		var ay_ = aVec.y - dVec.y; 
		var by_ = bVec.y - dVec.y; 
		var cy_ = cVec.y - dVec.y; 

		var a_ = (ax_ * ax_) + (ay_ * ay_);
		var b_ = (bx_ * bx_) + (by_ * by_);
		var c_ = (cx_ * cx_) + (cy_ * cy_);

		var result = (ax_ * by_ * c_ )+( ay_ * b_ * cx_ )+( a_ * bx_ * cy_ ) -( cx_ * by_ * a_ )-( cy_ * b_ * ax_ )-( c_ * bx_ * ay_ );

		return result; 
	} 

	/// <summary>
	/// Only these six patterns of the four orientation results are accepted as convex; every other
	/// combination, including any collinear triple that flips a result, returns false.
	/// </summary>
	public static bool IsQuadrilateralConvex(Vector2 a, Vector2 b, Vector2 c, Vector2 d) {

		bool isConvex = false;

		bool abc = IsTriangleOrientedClockwise(a, b, c);
		bool abd = IsTriangleOrientedClockwise(a, b, d);
		bool bcd = IsTriangleOrientedClockwise(b, c, d);
		bool cad = IsTriangleOrientedClockwise(c, a, d);

		if (abc && abd && bcd && !cad) {
			isConvex = true;
		} else if (abc && abd && !bcd && cad) {
			isConvex = true;
		} else if (abc && !abd && bcd & cad) {
			isConvex = true;
		} else if (!abc && !abd && !bcd && cad) {
			isConvex = true;
		} else if (!abc && !abd && bcd && !cad) {
			isConvex = true;
		} else if (!abc && abd && !bcd && !cad) {
			isConvex = true;
		}

		return isConvex;
	}
		
	public static float IsAPointLeftOfVectorOrOnTheLine(Vector2 a, Vector2 b, Vector2 p) {
		// The cross product of (a-p) and (b-p). Example: a (0,0), b (1,0), p (0,1) gives 1, so a
		// positive result means left of a→b and zero means on the line.
		float result = (a.x - p.x)*(b.y - p.y) - (a.y - p.y)*(b.x - p.x);
		return result;
	}

    public static float SmallestAngleBetween(Vector3 v1, Vector3 v2, Vector3 v3)
    {
        // Both headings are made absolute first, so directions mirrored across the x axis compare
        // as equal. Example: 170 and 10 give 160.
        float angleAB = Mathf.Abs(AngleBetween(v1, v2));
        float angleAC = Mathf.Abs(AngleBetween(v1, v3));
        float smallestAngleBetween = Mathf.Abs(angleAB - angleAC) % 360;

        if (smallestAngleBetween > 180.0f)
        {
            smallestAngleBetween = 360.0f - smallestAngleBetween;
        }

        return smallestAngleBetween;
    }
    
    public static float AngleBetween(Vector3 v1, Vector3 v2)
    {
        // Returns the heading from v2 toward v1 in degrees, in the range -180 to 180, ignoring z.
        // Example: v1 (0,1) and v2 (0,0) give 90.
        return Mathf.Atan2(v1.y - v2.y, v1.x - v2.x) * 180 / Mathf.PI;
    }

    /// <summary>
    /// Returns the squared distance unless sqrt is true, and ignores z. Example: (0,0) to (3,4)
    /// gives 25, or 5 with sqrt.
    /// </summary>
    public static float DistanceBetween (Vector3 v1, Vector3 v2, bool sqrt = false) {
        float x = (v2.x - v1.x);
        float y = (v2.y - v1.y);
        if (sqrt) return Mathf.Sqrt((x * x) + (y * y));
        return (x*x) + (y*y);
    }

    public static bool IsPointInCircle(Vector2 center, float radius, Vector2 point) {
        float x = (point.x - center.x);
        float y = (point.y - center.y);

        // Compares squared lengths, so no square root is needed; points exactly on the edge count
        // as inside.
        return (x*x) + (y*y) <= (radius*radius);
    }
}
