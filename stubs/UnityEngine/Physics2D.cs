// Stand-in for UnityEngine.Physics2D, Collider2D, BoxCollider2D and PolygonCollider2D: point and area queries against the enabled colliders in the scene.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public abstract class Collider2D : Behaviour
	{
		public Vector2 offset;
		public bool isTrigger;

		/// <summary>The collider's outline rings in world space (position, offset and scale; rotation is not applied).</summary>
		internal abstract Vector2[][] WorldRings();

		protected Vector2 ToWorld(Vector2 local)
		{
			Vector3 p = transform.position, s = transform.lossyScale;
			return new Vector2(p.x + (local.x + offset.x) * s.x, p.y + (local.y + offset.y) * s.y);
		}

		public bool OverlapPoint(Vector2 point) => Shapes.Inside(point, WorldRings());

		public Bounds bounds
		{
			get
			{
				Vector2[] all = WorldRings().SelectMany(r => r).ToArray();
				if (all.Length == 0) return new Bounds(transform.position, Vector3.zero);
				Vector2 min = all[0], max = all[0];
				foreach (Vector2 v in all) { min = Shapes.Min(min, v); max = Shapes.Max(max, v); }
				return new Bounds(new Vector3((min.x + max.x) / 2f, (min.y + max.y) / 2f, transform.position.z), new Vector3(max.x - min.x, max.y - min.y, 0f));
			}
		}

		/// <summary>True when the collider and the axis-aligned rectangle min..max share any point.</summary>
		internal bool OverlapsRect(Vector2 min, Vector2 max)
		{
			Vector2[][] rings = WorldRings();
			var rect = new[] { min, new Vector2(max.x, min.y), max, new Vector2(min.x, max.y) };
			foreach (Vector2 c in rect)
				if (Shapes.Inside(c, rings)) return true;
			foreach (Vector2[] o in rings)
			{
				foreach (Vector2 v in o)
					if (v.x >= min.x && v.x <= max.x && v.y >= min.y && v.y <= max.y) return true;
				for (int i = 0; i < o.Length; i++)
					for (int j = 0; j < 4; j++)
						if (Shapes.SegmentsCross(o[i], o[(i + 1) % o.Length], rect[j], rect[(j + 1) % 4])) return true;
			}
			return false;
		}
	}

	public class BoxCollider2D : Collider2D
	{
		public Vector2 size = new Vector2(1f, 1f);

		internal override Vector2[][] WorldRings()
		{
			float hx = size.x / 2f, hy = size.y / 2f;
			return new[] { new[] { ToWorld(new Vector2(-hx, -hy)), ToWorld(new Vector2(hx, -hy)), ToWorld(new Vector2(hx, hy)), ToWorld(new Vector2(-hx, hy)) } };
		}
	}

	/// <summary>
	/// A polygon collider. As in Unity, one added without points takes its shape from the SpriteRenderer's sprite
	/// on the same object (here the sprite's rectangle); with no sprite, a 1 x 1 square.
	/// </summary>
	public class PolygonCollider2D : Collider2D
	{
		Vector2[][] paths;

		void Awake() { if (paths == null) paths = new[] { DefaultShape() }; }

		Vector2[] DefaultShape()
		{
			SpriteRenderer sr = gameObject != null ? GetComponent<SpriteRenderer>() : null;
			if (sr != null && sr.sprite != null)
			{
				Bounds b = SpriteRenderer.LocalBounds(sr.sprite);
				Vector3 mn = b.min, mx = b.max;
				return new[] { new Vector2(mn.x, mn.y), new Vector2(mx.x, mn.y), new Vector2(mx.x, mx.y), new Vector2(mn.x, mx.y) };
			}
			return new[] { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f) };
		}

		Vector2[][] Paths { get { if (paths == null) paths = new[] { DefaultShape() }; return paths; } }

		public int pathCount { get => Paths.Length; set { var p = new Vector2[value][]; for (int i = 0; i < value; i++) p[i] = i < Paths.Length ? Paths[i] : new Vector2[0]; paths = p; } }
		public Vector2[] points { get => (Vector2[])Paths[0].Clone(); set => paths = new[] { (Vector2[])value.Clone() }; }
		public Vector2[] GetPath(int index) => (Vector2[])Paths[index].Clone();
		public void SetPath(int index, Vector2[] path) { Vector2[][] p = Paths; p[index] = (Vector2[])path.Clone(); }

		// Each path is a ring; a point inside an odd number of rings is inside (so a path within another is a hole).
		internal override Vector2[][] WorldRings() => Paths.Select(p => p.Select(ToWorld).ToArray()).ToArray();
	}

	static class Shapes
	{
		internal static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y));
		internal static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));

		/// <summary>Even-odd point-in-polygon test over all rings; points on an edge count as inside.</summary>
		internal static bool Inside(Vector2 p, Vector2[][] rings)
		{
			bool inside = false;
			foreach (Vector2[] poly in rings)
			{
				int n = poly.Length;
				if (n < 3) continue;
				for (int i = 0, j = n - 1; i < n; j = i++)
				{
					Vector2 a = poly[i], b = poly[j];
					if (OnSegment(p, a, b)) return true;
					if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
				}
			}
			return inside;
		}

		static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

		static bool OnSegment(Vector2 p, Vector2 a, Vector2 b) =>
			Mathf.Abs(Cross(a, b, p)) <= 1e-6f && p.x >= Mathf.Min(a.x, b.x) - 1e-6f && p.x <= Mathf.Max(a.x, b.x) + 1e-6f
			&& p.y >= Mathf.Min(a.y, b.y) - 1e-6f && p.y <= Mathf.Max(a.y, b.y) + 1e-6f;

		internal static bool SegmentsCross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
		{
			float d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
			if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
			return OnSegment(a, c, d) || OnSegment(b, c, d) || OnSegment(c, a, b) || OnSegment(d, a, b);
		}
	}

	public static class Physics2D
	{
		public const int IgnoreRaycastLayer = 1 << 2;
		public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
		public const int AllLayers = ~0;

		// Enabled colliders on active objects in the layers of the mask, lowest z first (as Unity orders them).
		static IEnumerable<Collider2D> Candidates(int layerMask) =>
			Object.FindObjectsOfType<Collider2D>()
				.Where(c => c != null && c.isActiveAndEnabled && (layerMask & (1 << c.gameObject.layer)) != 0)
				.OrderBy(c => c.transform.position.z);

		public static Collider2D OverlapPoint(Vector2 point) => OverlapPoint(point, DefaultRaycastLayers);
		public static Collider2D OverlapPoint(Vector2 point, int layerMask) => Candidates(layerMask).FirstOrDefault(c => c.OverlapPoint(point));

		public static Collider2D[] OverlapPointAll(Vector2 point) => OverlapPointAll(point, DefaultRaycastLayers);
		public static Collider2D[] OverlapPointAll(Vector2 point, int layerMask) => Candidates(layerMask).Where(c => c.OverlapPoint(point)).ToArray();

		/// <summary>Colliders touching the axis-aligned rectangle with corners pointA and pointB.</summary>
		public static Collider2D[] OverlapAreaAll(Vector2 pointA, Vector2 pointB) => OverlapAreaAll(pointA, pointB, DefaultRaycastLayers);
		public static Collider2D[] OverlapAreaAll(Vector2 pointA, Vector2 pointB, int layerMask)
		{
			Vector2 min = Shapes.Min(pointA, pointB), max = Shapes.Max(pointA, pointB);
			return Candidates(layerMask).Where(c => c.OverlapsRect(min, max)).ToArray();
		}

		public static Collider2D OverlapArea(Vector2 pointA, Vector2 pointB) => OverlapArea(pointA, pointB, DefaultRaycastLayers);
		public static Collider2D OverlapArea(Vector2 pointA, Vector2 pointB, int layerMask) => OverlapAreaAll(pointA, pointB, layerMask).FirstOrDefault();
	}
}
