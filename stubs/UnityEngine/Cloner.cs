// Stand-in for Unity's serializer where the game feels it: Instantiate copies a GameObject tree with its
// components' serialized fields (references inside the tree pointing at the copies), and a scene's unset
// fields come out as Unity would load them (empty arrays and lists, "" strings, blank placeholder objects).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>
	/// Serialized.Fields picks the fields to carry for a type and caches them. Cloner builds the
	/// whole copied tree first, recording each source-to-copy pair in a map, and copies fields only
	/// afterwards, so references anywhere in the tree resolve to the copies. SceneDefaults uses the
	/// same field list to fill nulls.
	/// </summary>
	static class Serialized
	{
		static readonly Dictionary<Type, FieldInfo[]> cache = new Dictionary<Type, FieldInfo[]>();
		static readonly Assembly engine = typeof(Object).Assembly;

		internal static bool IsEngineType(Type t) => t.Assembly == engine;

		/// The fields Unity would serialize on `type` (public or [SerializeField], not static/readonly/[NonSerialized]);
		/// on the engine's own stand-ins, all their instance fields, which hold what their scene data would.
		internal static FieldInfo[] Fields(Type type)
		{
			if (cache.TryGetValue(type, out var fields)) return fields;
			var list = new List<FieldInfo>();
			for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsDefined(typeof(NonSerializedAttribute)) || f.FieldType.IsPointer) continue;
					bool serialized = IsEngineType(t) || ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsInitOnly
						&& !typeof(Delegate).IsAssignableFrom(f.FieldType) && !f.Name.Contains("k__BackingField"));
					if (serialized) list.Add(f);
				}
			return cache[type] = list.ToArray();
		}
	}

	static class Cloner
	{
		internal static GameObject CloneTree(GameObject source, Transform parent, Vector3? position, Quaternion? rotation, out Dictionary<Object, Object> map)
		{
			map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
			var pairs = new List<(Component from, Component to)>();
			GameObject copy = CopyObjects(source, map, pairs, source.name + "(Clone)");
			foreach (var (from, to) in pairs) CopyFields(from, to, map);
			Transform t = copy.transform;
			t.localPosition = source.transform.localPosition;
			t.localRotation = source.transform.localRotation;
			t.localScale = source.transform.localScale;
			if (parent != null) t.SetParent(parent, false);
			if (position.HasValue) t.position = position.Value;
			if (rotation.HasValue) t.rotation = rotation.Value;
			if (!copy.isAsset && !Player.Loading) Player.ActivationChanged(copy, copy.activeInHierarchy);
			return copy;
		}

		static GameObject CopyObjects(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs, string name)
		{
			var go = new GameObject(name);
			go.SetActive(false);
			go.tag = source.tag;
			go.layer = source.layer;
			map[source] = go;
			map[source.transform] = go.transform;
			pairs.Add((source.transform, go.transform));
			foreach (Component c in source.components.Skip(1))
			{
				var copy = (Component)Activator.CreateInstance(c.GetType(), true);
				copy.owner = go;
				go.components.Add(copy);
				Player.Adopt(copy);
				map[c] = copy;
				pairs.Add((c, copy));
			}
			foreach (Transform child in source.transform.children)
			{
				GameObject cc = CopyObjects(child.gameObject, map, pairs, child.gameObject.name);
				cc.transform.parentT = go.transform;
				go.transform.children.Add(cc.transform);
				cc.transform.localPosition = child.localPosition;
				cc.transform.localRotation = child.localRotation;
				cc.transform.localScale = child.localScale;
			}
			go.active = source.activeSelf;
			return go;
		}

		static void CopyFields(object from, object to, Dictionary<Object, Object> map)
		{
			if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
			foreach (FieldInfo f in Serialized.Fields(from.GetType()))
				if (!(from is Transform && f.DeclaringType == typeof(Transform)))
					f.SetValue(to, CopyValue(f.GetValue(from), map));
		}

		internal static object CopyValue(object value, Dictionary<Object, Object> map)
		{
			switch (value)
			{
				case null: return null;
				case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
				case string _: return value;
				case Delegate d:
					// A listener on an Object of the tree, or a lambda's closure that holds one, acts on the copy.
					Delegate result = null;
					foreach (Delegate part in d.GetInvocationList())
						result = Delegate.Combine(result, part.Target == null ? part : Delegate.CreateDelegate(part.GetType(), CopyValue(part.Target, map), part.Method));
					return result;
				case Array a:
					Array arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
					for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
					return arr;
			}
			Type type = value.GetType();
			// Structs are returned as they are, so Object references inside a struct field still
			// point at the source tree, whereas Unity remaps them in serializable structs.
			if (type.IsValueType) return value;
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				var list = (IList)Activator.CreateInstance(type);
				foreach (object item in (IList)value) list.Add(CopyValue(item, map));
				return list;
			}
			if ((type.IsDefined(typeof(SerializableAttribute), false) && !typeof(IEnumerable).IsAssignableFrom(type)) || type.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false))
			{
				object copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
				// Every instance field is copied here, private and unmarked ones too, whereas
				// Unity carries only a class's serialized fields and leaves the rest at their
				// defaults.
				foreach (FieldInfo f in AllFields(type)) f.SetValue(copy, CopyValue(f.GetValue(value), map));
				return copy;
			}
			// Other references, such as a public dictionary, are shared with the source; Unity
			// does not serialize them, so its clone keeps the field's initial value.
			return value;
		}

		static IEnumerable<FieldInfo> AllFields(Type type)
		{
			for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					yield return f;
		}

		internal static ScriptableObject CloneAsset(ScriptableObject so)
		{
			var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
			copy.name = so.name + "(Clone)";
			var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance) { [so] = copy };
			foreach (FieldInfo f in Serialized.Fields(so.GetType())) f.SetValue(copy, CopyValue(f.GetValue(so), map));
			return copy;
		}
	}

	static class SceneDefaults
	{
		internal static readonly HashSet<Component> placeholders = new HashSet<Component>();

		/// What a component added by a scene or prefab builder holds where the builder set nothing.
		internal static void Fill(Component c)
		{
			if (c.destroyed || Serialized.IsEngineType(c.GetType())) return;
			foreach (FieldInfo f in Serialized.Fields(c.GetType()))
				if (f.GetValue(c) == null) f.SetValue(c, Blank(f.FieldType, f.Name, c.gameObject, 0));
		}

		static object Blank(Type type, string name, GameObject owner, int depth)
		{
			if (type == typeof(string)) return "";
			if (type.IsArray) return type.GetArrayRank() == 1 ? Array.CreateInstance(type.GetElementType(), 0) : null;
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
			if (type.IsAbstract || type.IsInterface || typeof(Delegate).IsAssignableFrom(type)) return null;
			if (type == typeof(GameObject))
			{
				var go = new GameObject(name);
				go.transform.SetParent(owner.transform, false);
				return go;
			}
			if (typeof(Component).IsAssignableFrom(type))
			{
				var go = new GameObject(name);
				go.transform.SetParent(owner.transform, false);
				if (!Serialized.IsEngineType(type)) go.SetActive(false);
				if (type == typeof(Transform) || type == typeof(RectTransform)) return go.transform;
				Component c = go.AddComponent(type);
				placeholders.Add(c);
				return c;
			}
			if (typeof(ScriptableObject).IsAssignableFrom(type))
			{
				var so = ScriptableObject.CreateInstance(type);
				so.name = name;
				foreach (FieldInfo f in Serialized.Fields(type))
					if (f.GetValue(so) == null && !typeof(Object).IsAssignableFrom(f.FieldType)) f.SetValue(so, Blank(f.FieldType, f.Name, owner, depth + 1));
				return so;
			}
			if (typeof(Object).IsAssignableFrom(type))
			{
				var o = (Object)Activator.CreateInstance(type, true);
				o.name = name;
				return o;
			}
			if (depth < 7 && type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) && type.GetConstructor(Type.EmptyTypes) != null && !typeof(IEnumerable).IsAssignableFrom(type))
			{
				object obj = Activator.CreateInstance(type);
				foreach (FieldInfo f in Serialized.Fields(type))
					if (f.GetValue(obj) == null && !typeof(Object).IsAssignableFrom(f.FieldType)) f.SetValue(obj, Blank(f.FieldType, f.Name, owner, depth + 1));
				return obj;
			}
			return null;
		}
	}
}
