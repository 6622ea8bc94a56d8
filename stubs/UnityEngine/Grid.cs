// Stand-in for UnityEngine.GridLayout and Grid: cell layout math (rectangle or isometric, with swizzle) between cells and world points.
namespace UnityEngine
{
	/// <summary>
	/// GridLayout maps a cell to a local point by its layout (a rectangle with gaps, or isometric
	/// diamonds) and then swizzles the axes. It goes back by unswizzling and flooring. Grid
	/// overrides the four Layout hooks, so its public fields drive this math.
	/// </summary>
	public class GridLayout : Behaviour
	{
		public enum CellLayout { Rectangle, Hexagon, Isometric, IsometricZAsY }
		public enum CellSwizzle { XYZ, XZY, YXZ, YZX, ZXY, ZYX }

		public Vector3 cellSize => LayoutCellSize();
		public Vector3 cellGap => LayoutCellGap();
		public CellLayout cellLayout => LayoutCell();
		public CellSwizzle cellSwizzle => LayoutSwizzle();

		internal virtual Vector3 LayoutCellSize() => new Vector3(1f, 1f, 0f);
		internal virtual Vector3 LayoutCellGap() => Vector3.zero;
		internal virtual CellLayout LayoutCell() => CellLayout.Rectangle;
		internal virtual CellSwizzle LayoutSwizzle() => CellSwizzle.XYZ;

		// Component order of each swizzle: local[i] = unswizzled[order[i]].
		static int[] Order(CellSwizzle s)
		{
			switch (s)
			{
				case CellSwizzle.XZY: return new[] { 0, 2, 1 };
				case CellSwizzle.YXZ: return new[] { 1, 0, 2 };
				case CellSwizzle.YZX: return new[] { 1, 2, 0 };
				case CellSwizzle.ZXY: return new[] { 2, 0, 1 };
				case CellSwizzle.ZYX: return new[] { 2, 1, 0 };
				default: return new[] { 0, 1, 2 };
			}
		}

		static Vector3 Swizzle(CellSwizzle s, Vector3 v)
		{
			int[] o = Order(s);
			return new Vector3(v[o[0]], v[o[1]], v[o[2]]);
		}

		static Vector3 Unswizzle(CellSwizzle s, Vector3 v)
		{
			int[] o = Order(s);
			var r = new Vector3();
			for (int i = 0; i < 3; i++) r[o[i]] = v[i];
			return r;
		}

		/// <summary>A cell position, possibly fractional, to the grid's local space.</summary>
		public Vector3 CellToLocalInterpolated(Vector3 cell)
		{
			Vector3 size = cellSize, stride = size + cellGap;
			Vector3 l;
			switch (cellLayout)
			{
				case CellLayout.Isometric:
					l = new Vector3((cell.x - cell.y) * size.x * 0.5f, (cell.x + cell.y) * size.y * 0.5f, cell.z * size.z);
					break;
				case CellLayout.IsometricZAsY:
					l = new Vector3((cell.x - cell.y) * size.x * 0.5f, (cell.x + cell.y) * size.y * 0.5f + cell.z * size.z, 0f);
					break;
				default: // Rectangle (Hexagon is laid out as Rectangle here)
					l = new Vector3(cell.x * stride.x, cell.y * stride.y, cell.z * stride.z);
					break;
			}
			return Swizzle(cellSwizzle, l);
		}

		public Vector3 CellToLocal(Vector3Int cell) => CellToLocalInterpolated(new Vector3(cell.x, cell.y, cell.z));

		/// <summary>The cell that holds a local point (each cell holds its lower edges).</summary>
		public Vector3Int LocalToCell(Vector3 local)
		{
			Vector3 l = Unswizzle(cellSwizzle, local);
			Vector3 size = cellSize, stride = size + cellGap;
			float cx, cy, cz;
			switch (cellLayout)
			{
				case CellLayout.Isometric:
				case CellLayout.IsometricZAsY:
					float a = size.x != 0f ? l.x / (size.x * 0.5f) : 0f; // x - y
					float b = size.y != 0f ? l.y / (size.y * 0.5f) : 0f; // x + y
					cx = (b + a) * 0.5f;
					cy = (b - a) * 0.5f;
					cz = cellLayout == CellLayout.Isometric && size.z != 0f ? l.z / size.z : 0f;
					break;
				default:
					cx = stride.x != 0f ? l.x / stride.x : 0f;
					cy = stride.y != 0f ? l.y / stride.y : 0f;
					cz = stride.z != 0f ? l.z / stride.z : 0f;
					break;
			}
			return new Vector3Int(Floor(cx), Floor(cy), Floor(cz));
		}

		static int Floor(float f) => Mathf.FloorToInt(f);

		/// <summary>
		/// Only the transform's position is applied here, while Unity also applies the grid's
		/// rotation and scale.
		/// </summary>
		public Vector3 LocalToWorld(Vector3 local) => transform.position + local;
		public Vector3 WorldToLocal(Vector3 world) => world - transform.position;

		public Vector3 CellToWorld(Vector3Int cell) => LocalToWorld(CellToLocal(cell));
		public Vector3Int WorldToCell(Vector3 world) => LocalToCell(WorldToLocal(world));
	}

	/// <summary>The grid that its child tilemaps lay their cells out on. 1 x 1 rectangular cells by default.</summary>
	public class Grid : GridLayout
	{
		public new Vector3 cellSize = new Vector3(1f, 1f, 0f);
		public new Vector3 cellGap = Vector3.zero;
		public new CellLayout cellLayout = CellLayout.Rectangle;
		public new CellSwizzle cellSwizzle = CellSwizzle.XYZ;

		internal override Vector3 LayoutCellSize() => cellSize;
		internal override Vector3 LayoutCellGap() => cellGap;
		internal override CellLayout LayoutCell() => cellLayout;
		internal override CellSwizzle LayoutSwizzle() => cellSwizzle;

		public Vector3 GetCellCenterLocal(Vector3Int cell) => CellToLocalInterpolated(new Vector3(cell.x + 0.5f, cell.y + 0.5f, cell.z));
		public Vector3 GetCellCenterWorld(Vector3Int cell) => LocalToWorld(GetCellCenterLocal(cell));
	}
}
