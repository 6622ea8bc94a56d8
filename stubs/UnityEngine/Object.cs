// Stand-in for UnityEngine.Object: names, instance ids, Destroy at frame end, Instantiate by copying, and the
// "destroyed equals null" rule that Unity code relies on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Object
	{
		static int nextId = 1;
		[NonSerialized] internal int instanceId = nextId++;
		[NonSerialized] internal bool destroyed;
		[NonSerialized] internal bool destroyPending;
		string objName = "";

		public virtual string name { get => objName; set => objName = value ?? ""; }
		public HideFlags hideFlags { get; set; }

		public int GetInstanceID() => instanceId;
		public override string ToString() => name + " (" + GetType().Name + ")";

		internal bool IsAlive => !destroyed;

		public static bool operator ==(Object a, Object b)
		{
			bool aNull = ReferenceEquals(a, null) || a.destroyed;
			bool bNull = ReferenceEquals(b, null) || b.destroyed;
			if (aNull || bNull) return aNull && bNull;
			return ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) => !(a == b);
		public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
		public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
		public override int GetHashCode() => instanceId;

		public static void Destroy(Object obj) => Destroy(obj, 0f);
		public static void Destroy(Object obj, float t)
		{
			if (!obj) return;
			if (t > 0f) Player.DestroyLater(obj, Time.time + t);
			else Player.DestroyAtFrameEnd(obj);
		}
		public static void DestroyImmediate(Object obj) { if (obj) Player.DestroyNow(obj); }

		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject ?? (target as Component)?.gameObject;
			// Marks the root of whatever object is passed, so passing a child keeps its whole tree
			// across loads; Unity acts only on root objects and warns for any other.
			if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
		}

		public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, null, null);
		public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, null, null);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Copy(original, null, position, rotation);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Copy(original, parent, position, rotation);
		public static Object Instantiate(Object original) => Copy(original, null, null, null);
		public static Object Instantiate(Object original, Transform parent) => Copy(original, parent, null, null);

		static Object Copy(Object original, Transform parent, Vector3? position, Quaternion? rotation)
		{
			if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
			if (original is ScriptableObject so) return Cloner.CloneAsset(so);
			// Anything other than a GameObject, Component or ScriptableObject fails this cast with
			// InvalidCastException, while Unity can instantiate any Object, such as a Material.
			GameObject source = original as GameObject ?? ((Component)original).gameObject;
			GameObject copy = Cloner.CloneTree(source, parent, position, rotation, out var map);
			return original is GameObject ? copy : (Object)map[original];
		}

		public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
		public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
		public static Object FindObjectOfType(Type type) => Player.FindObjects(type, false).FirstOrDefault();
		public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
		public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Player.FindObjects(typeof(T), includeInactive).Cast<T>().ToArray();
		public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
		public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Player.FindObjects(type, includeInactive).ToArray();
	}

	public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSave = 52, HideAndDontSave = 61 }
}
