// Stand-in for Mirror.NetworkBehaviour: a MonoBehaviour that reads its network state from its NetworkIdentity
// and gets the start/stop callbacks from NetworkServer and NetworkClient. Commands and rpcs are plain methods.
using System;
using UnityEngine;

namespace Mirror
{
	public class NetworkBehaviour : MonoBehaviour
	{
		/// A NetworkBehaviour as the wire names it: its object's netId and its index among that object's behaviours.
		public struct NetworkBehaviourSyncVar
		{
			public uint netId;
			public int componentIndex;

			public NetworkBehaviourSyncVar(uint netId, int componentIndex)
			{
				this.netId = netId;
				this.componentIndex = componentIndex;
			}
		}

		public NetworkBehaviour()
		{
			SyncVarWatcher.Track(this);
		}

		public NetworkIdentity netIdentity
		{
			get
			{
				NetworkIdentity identity = GetComponent<NetworkIdentity>();
				return identity != null ? identity : GetComponentInParent<NetworkIdentity>();
			}
		}

		public uint netId => netIdentity?.netId ?? 0;
		public bool isServer => netIdentity?.isServer ?? false;
		public bool isClient => netIdentity?.isClient ?? false;
		public bool isLocalPlayer => netIdentity?.isLocalPlayer ?? false;
		public bool hasAuthority => netIdentity?.hasAuthority ?? false;
		public NetworkConnectionToClient connectionToClient => netIdentity?.connectionToClient;

		/// Index among the NetworkBehaviours of this object's identity.
		public int ComponentIndex
		{
			get
			{
				NetworkIdentity identity = netIdentity;
				return identity == null ? -1 : Array.IndexOf(identity.NetworkBehaviours, this);
			}
		}

		public virtual void OnStartServer() { }
		public virtual void OnStopServer() { }
		public virtual void OnStartClient() { }
		public virtual void OnStopClient() { }
		public virtual void OnStartLocalPlayer() { }
		public virtual void OnStartAuthority() { }
		public virtual void OnStopAuthority() { }
	}
}
