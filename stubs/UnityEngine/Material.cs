// Stand-in for UnityEngine.Material and Shader: keep the properties set on them; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Shader : Object
	{
		static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
		static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
		static readonly List<string> idNames = new List<string>();

		Shader() { }
		Shader(string name) { this.name = name; }

		/// <summary>Gives the one shader of that name (made on first use).</summary>
		public static Shader Find(string name)
		{
			if (name == null) return null;
			// Any name gives a shader here, made on its first lookup and reused afterwards,
			// whereas Unity's Shader.Find returns null when no shader of that name exists.
			if (!found.TryGetValue(name, out Shader s) || s == null) found[name] = s = new Shader(name);
			return s;
		}

		public static int PropertyToID(string name)
		{
			if (!ids.TryGetValue(name, out int id)) { id = idNames.Count; idNames.Add(name); ids[name] = id; }
			return id;
		}

		internal static string IDToProperty(int id) => id >= 0 && id < idNames.Count ? idNames[id] : "#" + id;
	}

	public class Material : Object
	{
		public Shader shader;
		public int renderQueue = -1;
		readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
		readonly Dictionary<string, float> floats = new Dictionary<string, float>();
		readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
		readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
		readonly HashSet<string> keywords = new HashSet<string>();

		Material() : this((Shader)null) { }
		public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

		/// <summary>A copy of another material: same shader and properties.</summary>
		public Material(Material source)
		{
			name = source.name;
			shader = source.shader;
			renderQueue = source.renderQueue;
			vectors = new Dictionary<string, Vector4>(source.vectors);
			floats = new Dictionary<string, float>(source.floats);
			textures = new Dictionary<string, Texture>(source.textures);
			offsets = new Dictionary<string, Vector2>(source.offsets);
			keywords = new HashSet<string>(source.keywords);
		}

		static string N(int id) => Shader.IDToProperty(id);

		public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
		public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
		public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

		/// <summary>
		/// True only for names that were set on this material, while Unity asks the shader, so a
		/// property the shader declares but nobody set is false here and true in Unity.
		/// </summary>
		public bool HasProperty(string name) => vectors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name);
		public bool HasProperty(int id) => HasProperty(N(id));
		public bool HasColor(string name) => vectors.ContainsKey(name);
		public bool HasVector(string name) => vectors.ContainsKey(name);
		public bool HasFloat(string name) => floats.ContainsKey(name);

		public void SetColor(string name, Color value) => vectors[name] = new Vector4(value.r, value.g, value.b, value.a);
		public void SetColor(int id, Color value) => SetColor(N(id), value);
		/// <summary>
		/// A name never set gives clear black here, and the other getters give zero or null, where
		/// Unity gives the shader's default value.
		/// </summary>
		public Color GetColor(string name) => vectors.TryGetValue(name, out Vector4 v) ? new Color(v.x, v.y, v.z, v.w) : new Color(0, 0, 0, 0);
		public Color GetColor(int id) => GetColor(N(id));

		public void SetVector(string name, Vector4 value) => vectors[name] = value;
		public void SetVector(int id, Vector4 value) => SetVector(N(id), value);
		public Vector4 GetVector(string name) => vectors.TryGetValue(name, out Vector4 v) ? v : new Vector4(0, 0, 0, 0);
		public Vector4 GetVector(int id) => GetVector(N(id));

		public void SetFloat(string name, float value) => floats[name] = value;
		public void SetFloat(int id, float value) => SetFloat(N(id), value);
		public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;
		public float GetFloat(int id) => GetFloat(N(id));

		public void SetInt(string name, int value) => floats[name] = value;
		public void SetInt(int id, int value) => SetInt(N(id), value);
		public int GetInt(string name) => (int)GetFloat(name);
		public int GetInt(int id) => GetInt(N(id));

		public void SetTexture(string name, Texture value) => textures[name] = value;
		public void SetTexture(int id, Texture value) => SetTexture(N(id), value);
		public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
		public Texture GetTexture(int id) => GetTexture(N(id));

		public void SetTextureOffset(string name, Vector2 value) => offsets[name] = value;
		public void SetTextureOffset(int id, Vector2 value) => SetTextureOffset(N(id), value);
		public Vector2 GetTextureOffset(string name) => offsets.TryGetValue(name, out Vector2 v) ? v : Vector2.zero;
		public Vector2 GetTextureOffset(int id) => GetTextureOffset(N(id));

		public void EnableKeyword(string keyword) => keywords.Add(keyword);
		public void DisableKeyword(string keyword) => keywords.Remove(keyword);
		public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
	}
}
