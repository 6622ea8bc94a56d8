// Stand-in for Unity's assets: Resources.Load/LoadAll over Assets/Resources (TextAsset from .txt .csv .json
// .bytes, Texture2D and Sprite from .png, other assets and prefabs from builders the start registers),
// ScriptableObject, TextAsset, Texture2D pixels and Sprite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
	public static class Resources
	{
		static readonly Dictionary<string, Func<Object>> builders = new Dictionary<string, Func<Object>>();
		static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
		static readonly string[] textExtensions = { ".txt", ".csv", ".json", ".bytes", ".xml" };
		static string root;

		/// The Assets/Resources folder: $PROGRAM_ASSETS when set, else the nearest one above the program or the working folder.
		public static string Root
		{
			get
			{
				if (root != null) return root;
				string env = Environment.GetEnvironmentVariable("PROGRAM_ASSETS");
				if (!string.IsNullOrEmpty(env)) return root = Path.Combine(env, "Resources");
				foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
					for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
						if (Directory.Exists(Path.Combine(dir.FullName, "Assets", "Resources")))
							return root = Path.Combine(dir.FullName, "Assets", "Resources");
				return root = Path.Combine(Directory.GetCurrentDirectory(), "Assets", "Resources");
			}
			set => root = value;
		}

		/// Registers the builder of a prefab or other asset that Load finds at `path` (built once, as an asset).
		public static void Register(string path, Func<Object> build) { builders[Norm(path)] = build; loaded.Remove(Norm(path)); }

		internal static void Reset() => loaded.Clear();

		static string Norm(string path) => path.Replace('\\', '/').Trim('/');

		public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
		public static Object Load(string path) => Load(path, typeof(Object));
		public static Object Load(string path, Type type)
		{
			path = Norm(path);
			if (builders.ContainsKey(path)) return Built(path) is Object o && type.IsInstanceOfType(o) ? o : null;
			string key = type.Name + ":" + path;
			if (loaded.TryGetValue(key, out Object cached)) return cached;
			Object result = FromFile(path, type);
			if (result != null) loaded[key] = result;
			return result;
		}

		static Object Built(string path)
		{
			if (!loaded.TryGetValue(path, out Object o) || !o) loaded[path] = o = Player.BuildAsset(builders[path]);
			return o;
		}

		static Object FromFile(string path, Type type)
		{
			string full = Path.Combine(Root, path);
			string dir = Path.GetDirectoryName(full);
			if (!Directory.Exists(dir)) return null;
			string name = Path.GetFileName(full);
			foreach (string file in Directory.GetFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == name).OrderBy(f => f, StringComparer.Ordinal))
			{
				string ext = Path.GetExtension(file).ToLowerInvariant();
				if (textExtensions.Contains(ext) && type.IsAssignableFrom(typeof(TextAsset)))
					return new TextAsset(File.ReadAllBytes(file)) { name = name };
				if (ext == ".png" && type.IsAssignableFrom(typeof(Texture2D)))
					return Texture2D.FromPng(File.ReadAllBytes(file), name);
				if (ext == ".png" && type == typeof(Sprite))
					return Sprite.Create(Texture2D.FromPng(File.ReadAllBytes(file), name), name);
			}
			return null;
		}

		public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
		public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
		public static Object[] LoadAll(string path, Type type)
		{
			path = Norm(path);
			var result = new List<Object>();
			foreach (string key in builders.Keys.Where(k => path == "" || k == path || k.StartsWith(path + "/")).OrderBy(k => k, StringComparer.Ordinal).ToList())
				if (Built(key) is Object o && type.IsInstanceOfType(o)) result.Add(o);
			string dir = Path.Combine(Root, path);
			if (Directory.Exists(dir))
				foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
				{
					string rel = Norm(Path.GetRelativePath(Root, file));
					rel = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length);
					if (builders.ContainsKey(rel)) continue;
					Object o = Load(rel, type);
					if (o != null && !result.Contains(o)) result.Add(o);
				}
			return result.ToArray();
		}

		/// <summary>
		/// Makes a new, empty object of T named after the path, where Unity returns one of its
		/// built-in assets.
		/// </summary>
		public static T GetBuiltinResource<T>(string path) where T : Object
		{
			var o = (T)Activator.CreateInstance(typeof(T), true);
			o.name = Path.GetFileNameWithoutExtension(path);
			return o;
		}

		/// <summary>
		/// Empty in this stub, while Unity unloads the asset from memory.
		/// </summary>
		public static void UnloadAsset(Object asset) { }
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
		public static ScriptableObject CreateInstance(Type type)
		{
			var so = (ScriptableObject)Activator.CreateInstance(type, true);
			so.name = "";
			return so;
		}
	}

	public class TextAsset : Object
	{
		readonly byte[] data;
		public TextAsset() : this("") { }
		public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text); }
		public TextAsset(byte[] bytes) { data = bytes; }
		public string text
		{
			get
			{
				bool bom = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF;
				return bom ? Encoding.UTF8.GetString(data, 3, data.Length - 3) : Encoding.UTF8.GetString(data);
			}
		}
		public byte[] bytes => data;
		public long dataSize => data.Length;
		public override string ToString() => text;
	}

	public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
	public enum FilterMode { Point, Bilinear, Trilinear }
	public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

	public class Texture : Object
	{
		public virtual int width { get; protected set; }
		public virtual int height { get; protected set; }
		public TextureWrapMode wrapMode { get; set; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
	}

	/// Pixels as RGBA32, row 0 at the bottom, as Unity keeps them.
	public class Texture2D : Texture
	{
		Color32[] pixels;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
		/// <summary>
		/// The format and mipChain arguments are ignored and pixels are always kept as RGBA32,
		/// where Unity creates the texture in the format asked for.
		/// </summary>
		public Texture2D(int width, int height, TextureFormat format, bool mipChain)
		{
			this.width = width; this.height = height;
			pixels = new Color32[width * height];
		}

		internal static Texture2D FromPng(byte[] png, string name)
		{
			var tex = new Texture2D(1, 1) { name = name };
			tex.LoadImage(png);
			return tex;
		}

		/// Reads a PNG (as Unity's ImageConversion.LoadImage), resizing the texture to it.
		public bool LoadImage(byte[] data)
		{
			var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
			width = img.Width; height = img.Height;
			pixels = new Color32[width * height];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					int i = ((height - 1 - y) * width + x) * 4;
					pixels[y * width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
				}
			// Always true when reached, while Unity's LoadImage returns false for data it can't
			// read.
			return true;
		}

		public Color32[] GetPixels32() => (Color32[])pixels.Clone();
		public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
		/// <summary>
		/// Coordinates out of range are always clamped, whatever wrapMode is, while Unity repeats
		/// them when wrapMode is Repeat.
		/// </summary>
		public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
		public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
		public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
		public void SetPixels32(Color32[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
		/// <summary>
		/// Empty here, while in Unity Apply uploads the pixel changes to the graphics card.
		/// </summary>
		public void Apply() { }
		public void Apply(bool updateMipmaps) { }

		public byte[] GetRawTextureData()
		{
			var data = new byte[pixels.Length * 4];
			for (int i = 0; i < pixels.Length; i++)
			{
				data[i * 4] = pixels[i].r; data[i * 4 + 1] = pixels[i].g; data[i * 4 + 2] = pixels[i].b; data[i * 4 + 3] = pixels[i].a;
			}
			return data;
		}

		public void LoadRawTextureData(byte[] data)
		{
			if (data == null || data.Length < pixels.Length * 4) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
			for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
		}
	}

	public class Sprite : Object
	{
		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }
		public Vector2 pivot { get; private set; }
		public float pixelsPerUnit { get; private set; } = 100f;

		/// <summary>
		/// The pivot is kept as passed. Unity takes it normalized (0..1 of the rect) and reports
		/// pivot in pixels, so (0.5, 0.5) on a 64x64 rect reads (32, 32) there but (0.5, 0.5) here.
		/// </summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
			=> new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };

		internal static Sprite Create(Texture2D texture, string name)
			=> new Sprite { texture = texture, rect = new Rect(0, 0, texture.width, texture.height), pivot = new Vector2(texture.width / 2f, texture.height / 2f), name = name };
	}

	public class UnityException : Exception
	{
		public UnityException(string message) : base(message) { }
	}
}
