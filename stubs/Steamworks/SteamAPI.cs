// Stand-in for Steamworks.SteamAPI (Steamworks.NET): starts the in-memory service and delivers queued callbacks.
using System;
using System.Collections.Generic;

namespace Steamworks
{
	public static class SteamAPI
	{
		static readonly Queue<Action> pending = new Queue<Action>();

		/// <summary>Always succeeds: the service is in this process.</summary>
		public static bool Init()
		{
			return true;
		}

		/// <summary>Raised by Shutdown: every Callback&lt;T&gt; handler is dropped.</summary>
		internal static event Action ShuttingDown;

		/// <summary>Drops every lobby, every undelivered callback and every registered handler.</summary>
		public static void Shutdown()
		{
			pending.Clear();
			SteamMatchmaking.Clear();
			ShuttingDown?.Invoke();
		}

		/// <summary>
		/// Delivers the callbacks queued before this call, in order, to the Callback&lt;T&gt; handlers.
		/// Callbacks queued by the handlers wait for the next call.
		/// </summary>
		public static void RunCallbacks()
		{
			for (int n = pending.Count; n > 0 && pending.Count > 0; n--)
			{
				pending.Dequeue()();
			}
		}

		internal static void Post<T>(T data) where T : struct
		{
			pending.Enqueue(() => Callback<T>.Dispatch(data));
		}
	}
}
