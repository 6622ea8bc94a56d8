// Stand-in for Triangle.NET's triangulator: a constrained Delaunay triangulation (sweep, edge flips, forced contour edges, holes cut out).
using System;
using System.Collections.Generic;
using TriangleNet.Geometry;
using TriangleNet.Meshing;

namespace TriangleNet
{
	/// <summary>
	/// 1. Points sorted by x then y are joined one by one to the hull edges they see.
	/// 2. Edges are flipped until every triangle's circumcircle holds no other point (Delaunay).
	/// 3. Each contour edge is forced in by flipping the edges that cross it, then the flips are
	///    repeated around it without touching contour edges.
	/// 4. Triangles whose centre lies inside a hole contour are dropped.
	/// Triangles are counterclockwise; points with equal coordinates are one point.
	/// </summary>
	internal sealed class Triangulator
	{
		readonly List<double> xs = new List<double>(), ys = new List<double>();
		readonly List<Vertex> verts = new List<Vertex>();
		readonly List<int[]> tris = new List<int[]>();
		// Directed edge (a, b) -> the triangle that has it going counterclockwise.
		readonly Dictionary<long, int> edgeTri = new Dictionary<long, int>(new EdgeKeys());
		readonly HashSet<long> fixedEdges = new HashSet<long>(new EdgeKeys());

		/// <summary>long's own hash folds a and b together (a ^ b), which crowds nearby edges into few buckets.</summary>
		sealed class EdgeKeys : IEqualityComparer<long>
		{
			public bool Equals(long x, long y) => x == y;
			public int GetHashCode(long k) => (int)(((ulong)k * 0x9E3779B97F4A7C15UL) >> 32);
		}

		static long Key(int a, int b) => ((long)a << 32) | (uint)b;
		static long Undirected(int a, int b) => a < b ? Key(a, b) : Key(b, a);

		internal static Mesh Run(Polygon polygon, ConstraintOptions options)
		{
			var t = new Triangulator();
			var index = new Dictionary<(double, double), int>();
			int IndexOf(Vertex v)
			{
				if (!index.TryGetValue((v.X, v.Y), out int i))
				{
					i = t.verts.Count;
					index.Add((v.X, v.Y), i);
					t.verts.Add(v);
					t.xs.Add(v.X);
					t.ys.Add(v.Y);
				}
				return i;
			}
			foreach (Vertex v in polygon.Points) IndexOf(v);

			var result = new List<ITriangle>();
			if (!t.Sweep()) return new Mesh(result);
			t.MakeDelaunay();

			var holes = new List<int[]>();
			foreach (var (contour, hole) in polygon.contours)
			{
				var ring = new List<int>();
				foreach (Vertex v in contour.Points) ring.Add(IndexOf(v));
				for (int i = 0; i < ring.Count; i++) t.InsertSegment(ring[i], ring[(i + 1) % ring.Count], 0);
				if (hole && ring.Count >= 3) holes.Add(ring.ToArray());
			}

			var boxes = new List<(double minX, double minY, double maxX, double maxY)>();
			foreach (int[] ring in holes)
			{
				var box = (minX: double.MaxValue, minY: double.MaxValue, maxX: double.MinValue, maxY: double.MinValue);
				foreach (int i in ring)
				{
					box = (Math.Min(box.minX, t.xs[i]), Math.Min(box.minY, t.ys[i]), Math.Max(box.maxX, t.xs[i]), Math.Max(box.maxY, t.ys[i]));
				}
				boxes.Add(box);
			}
			foreach (int[] tri in t.tris)
			{
				double cx = (t.xs[tri[0]] + t.xs[tri[1]] + t.xs[tri[2]]) / 3;
				double cy = (t.ys[tri[0]] + t.ys[tri[1]] + t.ys[tri[2]]) / 3;
				bool inHole = false;
				for (int h = 0; h < holes.Count && !inHole; h++)
				{
					var box = boxes[h];
					inHole = cx >= box.minX && cx <= box.maxX && cy >= box.minY && cy <= box.maxY && t.Inside(holes[h], cx, cy);
				}
				if (!inHole) result.Add(new Triangle(t.verts[tri[0]], t.verts[tri[1]], t.verts[tri[2]]));
			}
			return new Mesh(result);
		}

		// ---- geometry ----

		/// <summary>Twice the signed area of a, b, c: positive when they turn counterclockwise.</summary>
		double Orient(int a, int b, int c) =>
			(xs[b] - xs[a]) * (ys[c] - ys[a]) - (ys[b] - ys[a]) * (xs[c] - xs[a]);

		/// <summary>c lies on the line through a and b, within rounding.</summary>
		bool OnLine(int a, int b, int c)
		{
			double abx = xs[b] - xs[a], aby = ys[b] - ys[a], acx = xs[c] - xs[a], acy = ys[c] - ys[a];
			return Math.Abs(Orient(a, b, c)) <= 1e-10 * Math.Sqrt((abx * abx + aby * aby) * (acx * acx + acy * acy));
		}

		/// <summary>d lies clearly inside the circle through the counterclockwise triangle a, b, c.</summary>
		bool InCircle(int a, int b, int c, int d)
		{
			double adx = xs[a] - xs[d], ady = ys[a] - ys[d];
			double bdx = xs[b] - xs[d], bdy = ys[b] - ys[d];
			double cdx = xs[c] - xs[d], cdy = ys[c] - ys[d];
			double al = adx * adx + ady * ady, bl = bdx * bdx + bdy * bdy, cl = cdx * cdx + cdy * cdy;
			double det = al * (bdx * cdy - cdx * bdy) + bl * (cdx * ady - adx * cdy) + cl * (adx * bdy - bdx * ady);
			double size = al * (Math.Abs(bdx * cdy) + Math.Abs(cdx * bdy))
				+ bl * (Math.Abs(cdx * ady) + Math.Abs(adx * cdy))
				+ cl * (Math.Abs(adx * bdy) + Math.Abs(bdx * ady));
			return det > 1e-12 * size;
		}

		/// <summary>Even-odd test of a point against a closed ring.</summary>
		bool Inside(int[] ring, double px, double py)
		{
			bool inside = false;
			for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
			{
				double xi = xs[ring[i]], yi = ys[ring[i]], xj = xs[ring[j]], yj = ys[ring[j]];
				if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) inside = !inside;
			}
			return inside;
		}

		// ---- triangle bookkeeping ----

		int AddTriangle(int a, int b, int c)
		{
			tris.Add(new[] { a, b, c });
			int t = tris.Count - 1;
			Register(t);
			return t;
		}

		void Register(int t)
		{
			int[] v = tris[t];
			edgeTri[Key(v[0], v[1])] = t;
			edgeTri[Key(v[1], v[2])] = t;
			edgeTri[Key(v[2], v[0])] = t;
		}

		void Unregister(int t)
		{
			int[] v = tris[t];
			edgeTri.Remove(Key(v[0], v[1]));
			edgeTri.Remove(Key(v[1], v[2]));
			edgeTri.Remove(Key(v[2], v[0]));
		}

		/// <summary>The corner of triangle t facing its edge a -> b.</summary>
		int Apex(int t, int a)
		{
			int[] v = tris[t];
			return v[0] == a ? v[2] : v[1] == a ? v[0] : v[1];
		}

		/// <summary>The corners facing edge a-b on its two sides, when both triangles exist.</summary>
		bool Opposites(int a, int b, out int c, out int d)
		{
			c = d = -1;
			if (!edgeTri.TryGetValue(Key(a, b), out int t) || !edgeTri.TryGetValue(Key(b, a), out int u)) return false;
			c = Apex(t, a);
			d = Apex(u, b);
			return true;
		}

		/// <summary>Replaces edge a-b of triangles (a, b, c) and (b, a, d) with edge c-d.</summary>
		void Flip(int a, int b, int c, int d)
		{
			int t = edgeTri[Key(a, b)], u = edgeTri[Key(b, a)];
			Unregister(t);
			Unregister(u);
			tris[t] = new[] { c, a, d };
			tris[u] = new[] { d, b, c };
			Register(t);
			Register(u);
		}

		bool FlipMakesConvexPair(int a, int b, int c, int d) => Orient(c, a, d) > 0 && Orient(d, b, c) > 0;

		// ---- 1. sweep ----

		bool Sweep()
		{
			int n = xs.Count;
			if (n < 3) return false;
			var order = new List<int>();
			for (int i = 0; i < n; i++) order.Add(i);
			order.Sort((i, j) => xs[i] != xs[j] ? xs[i].CompareTo(xs[j]) : ys[i].CompareTo(ys[j]));

			// The first points may lie on one line; the first point off it is joined to all of them.
			int m = 2;
			while (m < n && Orient(order[0], order[1], order[m]) == 0) m++;
			if (m == n) return false;
			int p = order[m];
			var hull = new List<int>();
			bool left = Orient(order[0], order[m - 1], p) > 0;
			for (int i = 0; i + 1 < m; i++)
			{
				if (left) AddTriangle(order[i], order[i + 1], p);
				else AddTriangle(order[i + 1], order[i], p);
			}
			if (left) { for (int i = 0; i < m; i++) hull.Add(order[i]); hull.Add(p); }
			else { for (int i = m - 1; i >= 0; i--) hull.Add(order[i]); hull.Add(p); }

			// Each later point lies outside the hull so far (it is further right); it sees a run of hull edges.
			for (int k = m + 1; k < n; k++)
			{
				p = order[k];
				int h = hull.Count;
				var sees = new bool[h];
				int any = -1;
				for (int i = 0; i < h; i++)
				{
					sees[i] = Orient(hull[i], hull[(i + 1) % h], p) < 0;
					if (sees[i]) any = i;
				}
				if (any < 0) continue; // cannot happen for distinct points; skipping keeps the mesh sound
				int s = any;
				while (sees[(s - 1 + h) % h] && (s - 1 + h) % h != any) s = (s - 1 + h) % h;
				int run = 0;
				var fresh = new Stack<(int, int)>();
				while (run < h && sees[(s + run) % h])
				{
					int a = hull[(s + run) % h], b = hull[(s + run + 1) % h];
					AddTriangle(b, a, p);
					fresh.Push((a, b));
					run++;
				}
				// Flipping as we go keeps the triangles near Delaunay, so few flips remain for the end.
				Legalize(fresh);
				var next = new List<int>(h - run + 2);
				for (int i = 0; i <= h - run; i++) next.Add(hull[(s + run + i) % h]);
				next.Add(p);
				hull.Clear();
				hull.AddRange(next);
			}
			return true;
		}

		// ---- 2. Delaunay flips ----

		void MakeDelaunay()
		{
			var stack = new Stack<(int, int)>();
			foreach (long key in edgeTri.Keys)
			{
				int a = (int)(key >> 32), b = (int)(uint)key;
				if (a < b && edgeTri.ContainsKey(Key(b, a))) stack.Push((a, b));
			}
			Legalize(stack);
		}

		/// <summary>Flips the stacked edges (and those around each flip) until none is illegal.</summary>
		void Legalize(Stack<(int, int)> stack)
		{
			long budget = 2000L * tris.Count + 10000;
			while (stack.Count > 0 && budget-- > 0)
			{
				var (a, b) = stack.Pop();
				if (fixedEdges.Contains(Undirected(a, b))) continue;
				if (!Opposites(a, b, out int c, out int d)) continue;
				if (!InCircle(a, b, c, d) || !FlipMakesConvexPair(a, b, c, d)) continue;
				Flip(a, b, c, d);
				stack.Push((a, d));
				stack.Push((d, b));
				stack.Push((b, c));
				stack.Push((c, a));
			}
		}

		// ---- 3. forced edges ----

		bool Crosses(int a, int b, int u, int v)
		{
			if (u == a || u == b || v == a || v == b) return false;
			double s1 = Orient(a, b, u), s2 = Orient(a, b, v), s3 = Orient(u, v, a), s4 = Orient(u, v, b);
			return ((s1 > 0 && s2 < 0) || (s1 < 0 && s2 > 0)) && ((s3 > 0 && s4 < 0) || (s3 < 0 && s4 > 0));
		}

		void InsertSegment(int a, int b, int depth)
		{
			if (a == b || depth > 64) return;
			if (edgeTri.ContainsKey(Key(a, b)) || edgeTri.ContainsKey(Key(b, a)))
			{
				fixedEdges.Add(Undirected(a, b));
				return;
			}

			// A point lying on the segment splits it in two.
			double abx = xs[b] - xs[a], aby = ys[b] - ys[a], len2 = abx * abx + aby * aby;
			int split = -1;
			double best = double.MaxValue;
			double minX = Math.Min(xs[a], xs[b]), maxX = Math.Max(xs[a], xs[b]);
			double minY = Math.Min(ys[a], ys[b]), maxY = Math.Max(ys[a], ys[b]);
			bool Apart(int u, int v) =>
				Math.Max(xs[u], xs[v]) < minX || Math.Min(xs[u], xs[v]) > maxX
				|| Math.Max(ys[u], ys[v]) < minY || Math.Min(ys[u], ys[v]) > maxY;
			for (int p = 0; p < xs.Count; p++)
			{
				if (p == a || p == b || Apart(p, p) || !OnLine(a, b, p)) continue;
				double along = (xs[p] - xs[a]) * abx + (ys[p] - ys[a]) * aby;
				if (along > 0 && along < len2 && along < best) { best = along; split = p; }
			}
			if (split >= 0)
			{
				InsertSegment(a, split, depth + 1);
				InsertSegment(split, b, depth + 1);
				return;
			}

			var crossing = new Queue<(int, int)>();
			var seen = new HashSet<long>();
			foreach (long key in edgeTri.Keys)
			{
				int u = (int)(key >> 32), v = (int)(uint)key;
				if (Apart(u, v) || !Crosses(a, b, u, v) || !seen.Add(Undirected(u, v))) continue;
				if (fixedEdges.Contains(Undirected(u, v))) return; // two contours cross: this edge is left out
				crossing.Enqueue((u, v));
			}

			// Flip crossing edges away; one whose quadrilateral is not convex waits for its neighbours.
			var made = new List<(int, int)>();
			int budget = 100 * crossing.Count * crossing.Count + 1000;
			while (crossing.Count > 0 && budget-- > 0)
			{
				var (u, v) = crossing.Dequeue();
				if (!Opposites(u, v, out int c, out int d)) continue;
				if (!FlipMakesConvexPair(u, v, c, d))
				{
					crossing.Enqueue((u, v));
					continue;
				}
				Flip(u, v, c, d);
				if (Crosses(a, b, c, d)) crossing.Enqueue((c, d));
				else made.Add((c, d));
			}
			if (edgeTri.ContainsKey(Key(a, b)) || edgeTri.ContainsKey(Key(b, a))) fixedEdges.Add(Undirected(a, b));

			var stack = new Stack<(int, int)>();
			foreach (var e in made) stack.Push(e);
			Legalize(stack);
		}
	}
}
