// Stand-in for UnityEngine.Tilemaps (Tilemap, TileBase, Tile, TileFlags): cells keep their tile, flags, color and transform; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Tilemaps
{
	[Flags]
	public enum TileFlags { None = 0, LockColor = 1, LockTransform = 2, InstantiateGameObjectRuntimeOnly = 4, LockAll = LockColor | LockTransform }

	public class TileBase : ScriptableObject
	{
		/// <summary>What a cell takes from this tile when it is set: sprite, color, transform, flags.</summary>
		internal virtual void CellDefaults(out Sprite sprite, out Color color, out Matrix4x4 transform, out TileFlags flags)
		{
			sprite = null; color = Color.white; transform = Matrix4x4.identity; flags = TileFlags.None;
		}
	}

	public class Tile : TileBase
	{
		public Sprite sprite;
		public Color color = Color.white;
		public Matrix4x4 transform = Matrix4x4.identity;
		public TileFlags flags = TileFlags.LockColor;

		internal override void CellDefaults(out Sprite sprite, out Color color, out Matrix4x4 transform, out TileFlags flags)
		{
			sprite = this.sprite; color = this.color; transform = this.transform; flags = this.flags;
		}
	}

	/// <summary>
	/// Cells laid out on the parent Grid. As in Unity, setting a tile copies the tile's color, transform and flags
	/// into the cell; SetColor and SetTransformMatrix change a cell only when its flags don't lock them.
	/// </summary>
	public class Tilemap : GridLayout
	{
		class Cell { public TileBase tile; public Sprite sprite; public Color color; public Matrix4x4 matrix; public TileFlags flags; }

		[NonSerialized] readonly Dictionary<Vector3Int, Cell> cells = new Dictionary<Vector3Int, Cell>();

		public Color color = Color.white;
		public Vector3 tileAnchor = new Vector3(0.5f, 0.5f, 0f);

		public Grid layoutGrid => GetComponentInParent<Grid>();

		internal override Vector3 LayoutCellSize() { Grid g = layoutGrid; return g != null ? g.cellSize : new Vector3(1f, 1f, 0f); }
		internal override Vector3 LayoutCellGap() { Grid g = layoutGrid; return g != null ? g.cellGap : Vector3.zero; }
		internal override CellLayout LayoutCell() { Grid g = layoutGrid; return g != null ? g.cellLayout : CellLayout.Rectangle; }
		internal override CellSwizzle LayoutSwizzle() { Grid g = layoutGrid; return g != null ? g.cellSwizzle : CellSwizzle.XYZ; }

		/// <summary>Setting null removes the cell. Setting the tile a cell already has leaves the cell as it is.</summary>
		public void SetTile(Vector3Int position, TileBase tile)
		{
			if (tile == null) { cells.Remove(position); return; }
			if (cells.TryGetValue(position, out Cell old) && old.tile == tile) return;
			var c = new Cell { tile = tile };
			tile.CellDefaults(out c.sprite, out c.color, out c.matrix, out c.flags);
			cells[position] = c;
		}

		public TileBase GetTile(Vector3Int position) => cells.TryGetValue(position, out Cell c) && c.tile != null ? c.tile : null;
		public T GetTile<T>(Vector3Int position) where T : TileBase => GetTile(position) as T;
		public bool HasTile(Vector3Int position) => GetTile(position) != null;
		public Sprite GetSprite(Vector3Int position) => cells.TryGetValue(position, out Cell c) ? c.sprite : null;
		public void ClearAllTiles() => cells.Clear();

		/// <summary>Reads the tile's data into the cell again, as a tile refresh does.</summary>
		public void RefreshTile(Vector3Int position)
		{
			if (cells.TryGetValue(position, out Cell c) && c.tile != null)
				c.tile.CellDefaults(out c.sprite, out c.color, out c.matrix, out c.flags);
		}

		public TileFlags GetTileFlags(Vector3Int position) => cells.TryGetValue(position, out Cell c) ? c.flags : TileFlags.None;
		public void SetTileFlags(Vector3Int position, TileFlags flags) { if (cells.TryGetValue(position, out Cell c)) c.flags = flags; }
		public void AddTileFlags(Vector3Int position, TileFlags flags) { if (cells.TryGetValue(position, out Cell c)) c.flags |= flags; }
		public void RemoveTileFlags(Vector3Int position, TileFlags flags) { if (cells.TryGetValue(position, out Cell c)) c.flags &= ~flags; }

		public Color GetColor(Vector3Int position) => cells.TryGetValue(position, out Cell c) ? c.color : Color.white;
		public void SetColor(Vector3Int position, Color value)
		{
			if (cells.TryGetValue(position, out Cell c) && (c.flags & TileFlags.LockColor) == 0) c.color = value;
		}

		public Matrix4x4 GetTransformMatrix(Vector3Int position) => cells.TryGetValue(position, out Cell c) ? c.matrix : Matrix4x4.identity;
		public void SetTransformMatrix(Vector3Int position, Matrix4x4 value)
		{
			if (cells.TryGetValue(position, out Cell c) && (c.flags & TileFlags.LockTransform) == 0) c.matrix = value;
		}

		public int GetUsedTilesCount()
		{
			var used = new HashSet<TileBase>();
			foreach (Cell c in cells.Values) used.Add(c.tile);
			return used.Count;
		}

		public Vector3 GetCellCenterLocal(Vector3Int position) => CellToLocalInterpolated(new Vector3(position.x, position.y, position.z) + tileAnchor);
		public Vector3 GetCellCenterWorld(Vector3Int position) => LocalToWorld(GetCellCenterLocal(position));
	}
}
