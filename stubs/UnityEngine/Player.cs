// Stand-in for the Unity player loop: keeps the live objects, calls the components' lifecycle methods, runs one
// fixed frame at a time (Time.deltaTime = 1/60 s), destroys at frame end and loads the scenes the start registered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class Player
	{
		static readonly List<GameObject> live = new List<GameObject>();
		static readonly List<Object> destroyQueue = new List<Object>();
		static readonly List<(Object obj, float at)> timedDestroys = new List<(Object, float)>();
		static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
		static readonly List<(int index, string name, Action build)> scenes = new List<(int, string, Action)>();
		static int assetDepth, loadDepth;
		static readonly List<Component> deferred = new List<Component>();
		static (int index, AsyncOperation op)? pendingScene;

		public static bool QuitRequested { get; internal set; }
		internal static bool BuildingAsset => assetDepth > 0;
		internal static Scene ActiveScene;

		/// Registers scene `index` under `name`; `build` creates its objects (as a saved scene would hold them).
		public static void RegisterScene(int index, string name, Action build) { scenes.RemoveAll(s => s.index == index); scenes.Add((index, name, build)); }

		/// Builds a prefab or other asset: objects created inside are assets (no lifecycle, not in the scene).
		public static T BuildAsset<T>(Func<T> build) where T : Object
		{
			T result = null;
			assetDepth++;
			try { Build(() => result = build()); }
			finally { assetDepth--; }
			return result;
		}

		/// Runs a builder with the lifecycle held back; returns the components it added, their unset fields filled.
		static List<Component> Build(Action build)
		{
			loadDepth++;
			int first = deferred.Count;
			try
			{
				build();
				for (int i = first; i < deferred.Count; i++)
					if (!SceneDefaults.placeholders.Contains(deferred[i])) SceneDefaults.Fill(deferred[i]);
			}
			finally { loadDepth--; }
			var added = deferred.Skip(first).ToList();
			deferred.RemoveRange(first, deferred.Count - first);
			return added;
		}

		/// A component made by Instantiate: held back like Attach's while a builder runs.
		internal static void Adopt(Component c) { if (loadDepth > 0 || c.owner.isAsset) deferred.Add(c); }
		internal static bool Loading => loadDepth > 0;

		/// Forgets every object and scene, for a fresh start (tests).
		public static void Reset()
		{
			foreach (GameObject root in Roots().ToList()) DestroyNow(root);
			live.Clear(); destroyQueue.Clear(); timedDestroys.Clear(); deferred.Clear(); scenes.Clear();
			pendingScene = null; QuitRequested = false; assetDepth = loadDepth = 0;
			Time.Reset(); Input.Reset(); Resources.Reset(); PlayerPrefs.Reload();
		}

		/// Calls the game's [RuntimeInitializeOnLoadMethod] methods and loads scene 0.
		public static void Boot(params Assembly[] assemblies)
		{
			// Every such method runs before scene 0 is built, whatever load type its attribute
			// names; in Unity the default type, AfterSceneLoad, runs them after the first scene's
			// objects have awoken.
			foreach (Assembly a in assemblies)
				foreach (Type t in a.GetTypes())
					foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
						if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null && !m.ContainsGenericParameters)
							m.Invoke(null, null);
			LoadSceneNow(0);
		}

		internal static void Register(GameObject go) { if (!go.isAsset) live.Add(go); }
		internal static IEnumerable<GameObject> Live() => live.Where(g => !g.destroyed);
		internal static IEnumerable<GameObject> Roots() => Live().Where(g => g.transform.parent == null);

		internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
		{
			if (type == typeof(GameObject)) return Live().Where(g => includeInactive || g.activeInHierarchy).Cast<Object>().ToList();
			return Live().Where(g => includeInactive || g.activeInHierarchy)
				.SelectMany(g => g.components)
				.Where(c => type.IsInstanceOfType(c) && !c.destroyed && (includeInactive || !(c is Behaviour b) || b.enabled))
				.Cast<Object>().ToList();
		}

		internal static Component Attach(GameObject go, Type type)
		{
			var c = (Component)Activator.CreateInstance(type, true);
			c.owner = go;
			go.components.Add(c);
			if (loadDepth > 0 || go.isAsset) deferred.Add(c);
			else if (go.activeInHierarchy) Wake(c);
			return c;
		}

		static void Wake(Component c)
		{
			if (c.destroyed) return;
			if (!c.awoken) { c.awoken = true; Send(c, "Awake"); }
			if (c is Behaviour b && b.enabled && !c.destroyed && c.owner.activeInHierarchy) Send(c, "OnEnable");
		}

		internal static void ActivationChanged(GameObject go, bool active)
		{
			if (go.isAsset || loadDepth > 0) return;
			foreach (GameObject g in SubTree(go).ToList())
				foreach (Component c in g.components.ToList())
				{
					if (active && g.activeInHierarchy) Wake(c);
					else if (!active && c.awoken && c is Behaviour b && b.enabled)
					{
						Send(c, "OnDisable");
						if (c is MonoBehaviour mb) mb.StopAllCoroutines();
					}
				}
		}

		internal static void EnabledChanged(Behaviour b, bool enabled) => Send(b, enabled ? "OnEnable" : "OnDisable");

		static IEnumerable<GameObject> SubTree(GameObject go)
		{
			yield return go;
			foreach (Transform t in go.transform.children.ToList())
				foreach (GameObject g in SubTree(t.gameObject)) yield return g;
		}

		// ---- destroying ----
		internal static void DestroyAtFrameEnd(Object obj) { if (!obj.destroyPending) { obj.destroyPending = true; destroyQueue.Add(obj); } }
		internal static void DestroyLater(Object obj, float at) => timedDestroys.Add((obj, at));

		internal static void DestroyNow(Object obj)
		{
			if (obj.destroyed) return;
			switch (obj)
			{
				case GameObject go:
					bool wasActive = go.activeInHierarchy;
					foreach (Transform child in go.transform.children.ToList()) DestroyNow(child.gameObject);
					foreach (Component c in go.components.ToList()) Dispose(c, wasActive);
					go.transform.parentT?.children.Remove(go.transform);
					go.destroyed = true;
					break;
				case Transform _:
					Debug.LogError("Destroying the transform component is not allowed.");
					break;
				case Component c:
					Dispose(c, c.owner.activeInHierarchy);
					c.owner.components.Remove(c);
					break;
				default:
					// Any other Object is only marked destroyed, so a ScriptableObject gets no
					// OnDisable or OnDestroy, which Unity would send.
					obj.destroyed = true;
					break;
			}
		}

		static void Dispose(Component c, bool wasActive)
		{
			if (c.destroyed) return;
			if (c.awoken && wasActive && c is Behaviour b && b.enabled) Send(c, "OnDisable");
			if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); mb.CancelInvoke(); }
			if (c.awoken) Send(c, "OnDestroy");
			c.destroyed = true;
		}

		// ---- reflection calls ----
		static MethodInfo Find(Type type, string name)
		{
			if (methods.TryGetValue((type, name), out MethodInfo m)) return m;
			for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
				m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
					.Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.ContainsGenericParameters)
					.OrderBy(x => x.GetParameters().Length).FirstOrDefault();
			return methods[(type, name)] = m;
		}

		/// A lifecycle message: a Start or other message that returns IEnumerator runs as a coroutine.
		static void Send(Component c, string message)
		{
			if (!(c is MonoBehaviour mb)) return;
			MethodInfo m = Find(c.GetType(), message);
			if (m == null || m.GetParameters().Length != 0) return;
			try
			{
				object result = m.Invoke(c, null);
				if (result is System.Collections.IEnumerator routine && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
			}
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
		}

		internal static bool Call(Component c, string method, object arg)
		{
			MethodInfo m = Find(c.GetType(), method);
			if (m == null) return false;
			try { m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg }); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
			return true;
		}

		internal static object Invoke(Component c, string method, object arg)
		{
			MethodInfo m = Find(c.GetType(), method);
			if (m == null) { Debug.LogError("Trying to Invoke method: " + c.GetType().Name + "." + method + " couldn't be called."); return null; }
			try { return m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg }); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
		}

		// ---- frames ----
		static IEnumerable<MonoBehaviour> Running() =>
			Live().Where(g => g.activeInHierarchy).SelectMany(g => g.components.ToList()).OfType<MonoBehaviour>()
				.Where(b => !b.destroyed && b.awoken).ToList();

		/// Runs one frame: Start, Update, invokes and coroutines, LateUpdate, end of frame, destroys, scene loads.
		public static void Frame()
		{
			Time.Advance();
			Input.BeginFrame();
			for (int pass = 0; pass < 8; pass++)
			{
				var starting = Running().Where(b => !b.started && b.enabled && b.isActiveAndEnabled).ToList();
				if (starting.Count == 0) break;
				foreach (MonoBehaviour b in starting)
					if (!b.started && !b.destroyed && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
			}
			// A frame here sends no FixedUpdate or OnGUI, only Start, Update and LateUpdate,
			// unlike Unity's player loop.
			foreach (MonoBehaviour b in Running()) if (b.started && !b.destroyed && b.isActiveAndEnabled) Send(b, "Update");
			foreach (MonoBehaviour b in Running()) if (!b.destroyed) b.RunInvokes();
			foreach (MonoBehaviour b in Running()) foreach (Coroutine co in b.coroutines.ToList()) co.Step(false);
			foreach (MonoBehaviour b in Running()) if (b.started && !b.destroyed && b.isActiveAndEnabled) Send(b, "LateUpdate");
			foreach (MonoBehaviour b in Running()) foreach (Coroutine co in b.coroutines.ToList()) if (co.WaitsForEndOfFrame) co.Step(true);
			EndOfFrame();
		}

		static void EndOfFrame()
		{
			foreach (var (obj, at) in timedDestroys.ToList())
				if (Time.time >= at) { timedDestroys.Remove((obj, at)); DestroyAtFrameEnd(obj); }
			while (destroyQueue.Count > 0)
			{
				var batch = destroyQueue.ToList();
				destroyQueue.Clear();
				foreach (Object o in batch) DestroyNow(o);
			}
			live.RemoveAll(g => g.destroyed);
			if (pendingScene is { } pending)
			{
				pendingScene = null;
				LoadSceneNow(pending.index);
				// The scene is already built by the end of this frame, so the operation completes
				// at once; Unity spreads an async load over later frames.
				pending.op?.Complete();
			}
		}

		// ---- scenes ----
		internal static int SceneIndex(string name)
		{
			var s = scenes.FirstOrDefault(x => x.name == name);
			if (s.build == null) throw new ArgumentException("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings.");
			return s.index;
		}
		internal static string SceneName(int index) => scenes.FirstOrDefault(x => x.index == index).name;
		internal static void QueueScene(int index, AsyncOperation op) => pendingScene = (index, op);

		/// Destroys what is not DontDestroyOnLoad, builds the scene, then wakes its objects as Unity does after loading.
		public static void LoadSceneNow(int index)
		{
			var scene = scenes.FirstOrDefault(x => x.index == index);
			// An index with no registered scene throws here, which escapes from Frame when
			// LoadScene queued it; Unity logs an error and keeps the current scene.
			if (scene.build == null) throw new ArgumentException("Scene with build index " + index + " couldn't be loaded.");
			foreach (GameObject root in Roots().Where(g => !g.dontDestroyOnLoad).ToList()) DestroyNow(root);
			live.RemoveAll(g => g.destroyed);
			ActiveScene = new Scene { name = scene.name, buildIndex = index };
			var added = Build(scene.build);
			foreach (Component c in added) if (!c.destroyed && c.owner.activeInHierarchy) Wake(c);
			// What Awake destroyed goes before the first frame: it gets no Start.
			while (destroyQueue.Count > 0)
			{
				var batch = destroyQueue.ToList();
				destroyQueue.Clear();
				foreach (Object o in batch) DestroyNow(o);
			}
			live.RemoveAll(g => g.destroyed);
			if (Time.frameCount > 0)
				foreach (MonoBehaviour b in Running()) if (!b.destroyed && Find(b.GetType(), "OnLevelWasLoaded") != null) Call(b, "OnLevelWasLoaded", index);
			SceneManagement.SceneManager.RaiseSceneLoaded(ActiveScene);
		}
	}
}
