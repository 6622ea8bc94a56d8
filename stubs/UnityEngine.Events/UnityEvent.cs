// Stand-in for UnityEngine.Events (UnityAction, UnityEvent, UnityEvent<T0>): a list of listeners called in order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);

	/// <summary>
	/// Listeners are kept in plain list fields so Instantiate's copier copies the event with its component;
	/// a listener whose target is an Object inside the copied tree is pointed at the copy. Listeners added while
	/// a scene or prefab is built are the scene's (Unity's persistent calls): they run first, and only the ones
	/// added at run time are removed.
	/// </summary>
	[Serializable]
	public class UnityEvent
	{
		public List<UnityAction> persistent = new List<UnityAction>();
		public List<UnityAction> listeners = new List<UnityAction>();

		public void AddListener(UnityAction call) { if (call != null) (Player.Loading ? persistent : listeners).Add(call); }
		public void RemoveListener(UnityAction call) => listeners.Remove(call);
		public void RemoveAllListeners() => listeners.Clear();

		/// <summary>Calls every listener present when the call starts: the scene's, then the others in the order added.</summary>
		public void Invoke()
		{
			foreach (UnityAction call in persistent.Concat(listeners).ToArray()) call();
		}
	}

	[Serializable]
	public class UnityEvent<T0>
	{
		public List<UnityAction<T0>> persistent = new List<UnityAction<T0>>();
		public List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

		public void AddListener(UnityAction<T0> call) { if (call != null) (Player.Loading ? persistent : listeners).Add(call); }
		public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
		public void RemoveAllListeners() => listeners.Clear();

		/// <summary>Calls every listener present when the call starts: the scene's, then the others in the order added.</summary>
		public void Invoke(T0 arg0)
		{
			foreach (UnityAction<T0> call in persistent.Concat(listeners).ToArray()) call(arg0);
		}
	}
}
