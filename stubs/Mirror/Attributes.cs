// Stand-in for Mirror's attributes ([Command], [ClientRpc], [Server], [ServerCallback], [SyncVar]): plain markers.
// On a host a command or rpc is an ordinary in-process call; NetworkManager's frame notices changed [SyncVar]s.
using System;

namespace Mirror
{
	[AttributeUsage(AttributeTargets.Method)]
	public class CommandAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Method)]
	public class ClientRpcAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Method)]
	public class ServerAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Method)]
	public class ServerCallbackAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Field)]
	public class SyncVarAttribute : Attribute
	{
		/// Name of a method (old value, new value) called when a client sees the field change.
		public string hook;
	}
}
