// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: components on a GameObject, enabled state,
// coroutines and Invoke; the engine (Player.cs) calls Awake/OnEnable/Start/Update/LateUpdate/OnDisable/OnDestroy.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Components reach everything through their owning GameObject, and Behaviour reports an enable
	/// change to Player only once it is awoken and active. MonoBehaviour holds its coroutines and
	/// queued Invoke calls. Coroutine keeps a stack of IEnumerators, so a nested routine finishes
	/// before its caller resumes.
	/// </summary>
	public class Component : Object
	{
		[NonSerialized] internal GameObject owner;
		[NonSerialized] internal bool awoken, started;

		public GameObject gameObject => owner;
		public Transform transform => owner.transform;
		public string tag { get => owner.tag; set => owner.tag = value; }
		public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
		/// <summary>
		/// An undefined tag just gives false here, whereas Unity reports an error for it.
		/// </summary>
		public bool CompareTag(string t) => owner.tag == t;

		public T GetComponent<T>() => owner.GetComponent<T>();
		public Component GetComponent(Type type) => owner.GetComponent(type);
		public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
		public T[] GetComponents<T>() => owner.GetComponents<T>();
		public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
		public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
		public T[] GetComponentsInParent<T>(bool includeInactive = false) => owner.GetComponentsInParent<T>(includeInactive);
		public void SendMessage(string methodName) => owner.SendMessage(methodName);
		public void SendMessage(string methodName, object value) => owner.SendMessage(methodName, value);
		public void SendMessage(string methodName, object value, SendMessageOptions options) => owner.SendMessage(methodName, value, options);
	}

	public class Behaviour : Component
	{
		bool isEnabled = true;
		public bool enabled
		{
			get => isEnabled;
			set
			{
				if (isEnabled == value) return;
				isEnabled = value;
				if (owner != null && owner.activeInHierarchy && awoken) Player.EnabledChanged(this, value);
			}
		}
		public bool isActiveAndEnabled => isEnabled && owner != null && owner.activeInHierarchy;
	}

	public class MonoBehaviour : Behaviour
	{
		[NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();
		[NonSerialized] internal readonly List<(string method, float at, float repeat)> invokes = new List<(string, float, float)>();

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (routine == null) throw new NullReferenceException("routine is null");
			if (!gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				return null;
			}
			var co = new Coroutine(this, routine);
			coroutines.Add(co);
			co.Step(false);
			return co;
		}
		public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
		public Coroutine StartCoroutine(string methodName, object value) => StartCoroutine((IEnumerator)Player.Invoke(this, methodName, value));
		public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.finished = true; coroutines.Remove(routine); } }
		public void StopCoroutine(IEnumerator routine) => StopCoroutine(coroutines.Find(c => c.Root == routine));
		public void StopAllCoroutines() { foreach (var c in coroutines) c.finished = true; coroutines.Clear(); }

		public void Invoke(string methodName, float time) => invokes.Add((methodName, Time.time + time, -1f));
		public void InvokeRepeating(string methodName, float time, float repeatRate) => invokes.Add((methodName, Time.time + time, repeatRate));
		public void CancelInvoke() => invokes.Clear();
		public void CancelInvoke(string methodName) => invokes.RemoveAll(i => i.method == methodName);
		public bool IsInvoking(string methodName) => invokes.Exists(i => i.method == methodName);

		public static void print(object message) => Debug.Log(message);

		internal void RunInvokes()
		{
			for (int i = 0; i < invokes.Count; i++)
			{
				var inv = invokes[i];
				if (inv.at > Time.time + 1e-6f) continue;
				if (inv.repeat >= 0) invokes[i] = (inv.method, inv.at + Math.Max(inv.repeat, Time.deltaTime), inv.repeat);
				else invokes.RemoveAt(i--);
				Player.Invoke(this, inv.method, null);
			}
		}
	}

	public class YieldInstruction { }
	public class CustomYieldInstruction : IEnumerator
	{
		public virtual bool keepWaiting => false;
		public object Current => null;
		public bool MoveNext() => keepWaiting;
		public void Reset() { }
	}
	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}
	public sealed class WaitForSecondsRealtime : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
	}
	public sealed class WaitForEndOfFrame : YieldInstruction { }
	public sealed class WaitForFixedUpdate : YieldInstruction { }
	public sealed class WaitUntil : CustomYieldInstruction
	{
		readonly Func<bool> predicate;
		public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
		public override bool keepWaiting => !predicate();
	}
	public sealed class WaitWhile : CustomYieldInstruction
	{
		readonly Func<bool> predicate;
		public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
		public override bool keepWaiting => predicate();
	}

	public class AsyncOperation : YieldInstruction
	{
		public bool isDone { get; internal set; }
		/// <summary>
		/// Progress is only ever 0 or 1 here, while Unity reports fractional values as loading
		/// proceeds.
		/// </summary>
		public float progress => isDone ? 1f : 0f;
		public bool allowSceneActivation { get; set; } = true;
		public int priority { get; set; }
		public event Action<AsyncOperation> completed;
		/// <summary>
		/// A handler added after completion is never called here, while Unity calls such a handler
		/// straight away.
		/// </summary>
		internal void Complete() { isDone = true; completed?.Invoke(this); }
	}

	/// A running coroutine: a stack of IEnumerators, stepped once a frame after Update (or when what it waits for is done).
	public sealed class Coroutine : YieldInstruction
	{
		readonly MonoBehaviour owner;
		readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal bool finished;
		object waitingFor;
		float resumeAt;
		internal IEnumerator Root { get; }

		internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; Root = routine; stack.Push(routine); }

		internal bool WaitsForEndOfFrame => waitingFor is WaitForEndOfFrame;

		bool Ready(bool endOfFrame)
		{
			switch (waitingFor)
			{
				case null: return !endOfFrame;
				case WaitForEndOfFrame _: return endOfFrame;
				case WaitForSeconds w: return !endOfFrame && Time.time >= resumeAt - 1e-5f;
				case WaitForSecondsRealtime w: return !endOfFrame && Time.realtimeSinceStartup >= resumeAt - 1e-5f;
				case Coroutine c: return !endOfFrame && c.finished;
				case AsyncOperation op: return !endOfFrame && op.isDone;
				// WaitForFixedUpdate lands here and resumes with the next regular step, not after
				// a physics step as in Unity.
				default: return !endOfFrame;
			}
		}

		/// Runs the routine until it yields something to wait for; `scheduled` is false for the first step in StartCoroutine.
		internal void Step(bool endOfFrame, bool scheduled = true)
		{
			if (finished || (scheduled && !Ready(endOfFrame))) return;
			waitingFor = null;
			while (stack.Count > 0)
			{
				IEnumerator top = stack.Peek();
				bool more;
				try { more = top.MoveNext(); }
				catch (Exception e) { Debug.LogException(e); Finish(); return; }
				if (finished) return;
				if (!more) { stack.Pop(); continue; }
				object y = top.Current;
				if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { stack.Push(nested); continue; }
				if (y is CustomYieldInstruction custom) { if (custom.keepWaiting) { stack.Push(custom); return; } continue; }
				waitingFor = y;
				if (y is WaitForSeconds w) resumeAt = Time.time + w.seconds;
				if (y is WaitForSecondsRealtime wr) resumeAt = Time.realtimeSinceStartup + wr.seconds;
				return;
			}
			Finish();
		}

		void Finish() { finished = true; owner.coroutines.Remove(this); }
	}
}
