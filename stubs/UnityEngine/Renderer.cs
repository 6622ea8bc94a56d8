// Stand-in for UnityEngine.Renderer, SpriteRenderer, LineRenderer, MeshRenderer, MeshFilter and Mesh: they hold state and draw nothing.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum SpriteSortPoint { Center, Pivot }

	public class Renderer : Component
	{
		public bool enabled = true;
		public int sortingOrder;
		public string sortingLayerName = "Default";
		Material shared;
		[System.NonSerialized] bool instanced; // a copy starts sharing the material and makes its own on first read

		public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;

		public Material sharedMaterial { get => shared; set { shared = value; instanced = false; } }

		/// <summary>As Unity: setting assigns the shared material; the first read after that gives this renderer
		/// its own copy, so changing it does not change other renderers.</summary>
		public Material material
		{
			get
			{
				if (!instanced)
				{
					shared = shared != null ? new Material(shared) { name = shared.name + " (Instance)" } : new Material((Shader)null) { name = "Default-Material (Instance)" };
					instanced = true;
				}
				return shared;
			}
			set { shared = value; instanced = false; }
		}

		public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
	}

	public class SpriteRenderer : Renderer
	{
		public Sprite sprite;
		public Color color = Color.white;
		public bool flipX, flipY;
		public SpriteSortPoint spriteSortPoint = SpriteSortPoint.Center;

		/// <summary>The sprite's bounds placed at the transform's position and scale.</summary>
		public override Bounds bounds
		{
			get
			{
				if (sprite == null) return new Bounds(transform.position, Vector3.zero);
				Bounds b = LocalBounds(sprite);
				Vector3 s = transform.lossyScale;
				Vector3 c = b.center;
				Vector3 size = b.size;
				return new Bounds(transform.position + new Vector3(c.x * s.x, c.y * s.y, c.z * s.z),
					new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)));
			}
		}

		/// <summary>A sprite's extent in its own units: rect size over pixels per unit, placed by the pivot (in pixels).</summary>
		internal static Bounds LocalBounds(Sprite s)
		{
			float ppu = s.pixelsPerUnit > 0f ? s.pixelsPerUnit : 100f;
			Vector2 size = new Vector2(s.rect.width / ppu, s.rect.height / ppu);
			Vector2 center = new Vector2((s.rect.width / 2f - s.pivot.x) / ppu, (s.rect.height / 2f - s.pivot.y) / ppu);
			return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(size.x, size.y, 0f));
		}
	}

	public class LineRenderer : Renderer
	{
		Vector3[] positions = { Vector3.zero, new Vector3(0f, 0f, 1f) }; // two points, as a new LineRenderer has
		public Color startColor = Color.white, endColor = Color.white;
		public float startWidth = 1f, endWidth = 1f;
		public bool useWorldSpace = true;
		public bool loop;

		public int positionCount
		{
			get => positions.Length;
			set { var p = new Vector3[Mathf.Max(0, value)]; System.Array.Copy(positions, p, Mathf.Min(p.Length, positions.Length)); positions = p; }
		}
		public void SetPosition(int index, Vector3 position) => positions[index] = position;
		public Vector3 GetPosition(int index) => positions[index];
		/// <summary>Sets as many positions as fit in positionCount, as Unity does.</summary>
		public void SetPositions(Vector3[] newPositions)
		{
			for (int i = 0; i < newPositions.Length && i < positions.Length; i++) positions[i] = newPositions[i];
		}
		public int GetPositions(Vector3[] into)
		{
			int n = Mathf.Min(into.Length, positions.Length);
			for (int i = 0; i < n; i++) into[i] = positions[i];
			return n;
		}
	}

	public class MeshRenderer : Renderer { }

	public class MeshFilter : Component
	{
		public Mesh mesh;
		public Mesh sharedMesh { get => mesh; set => mesh = value; }
	}

	public class Mesh : Object
	{
		public Vector3[] vertices = new Vector3[0];
		public int[] triangles = new int[0];
		public Vector2[] uv = new Vector2[0];
		public Vector3[] normals = new Vector3[0];

		public Mesh() { name = ""; }

		/// <summary>Each vertex normal is the normalized sum of the face normals of the triangles that use it.</summary>
		public void RecalculateNormals()
		{
			var n = new Vector3[vertices.Length];
			for (int i = 0; i + 2 < triangles.Length; i += 3)
			{
				int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
				Vector3 face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
				n[a] += face; n[b] += face; n[c] += face;
			}
			for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
			normals = n;
		}
	}
}
