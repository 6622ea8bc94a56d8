// Stand-in for Mirror.NetworkIdentity: the netId and the server/client/owner state of one networked object.
using System;
using UnityEngine;

namespace Mirror
{
	public class NetworkIdentity : MonoBehaviour
	{
		[NonSerialized] uint id;
		[NonSerialized] internal bool serverSide, clientSide, authority, sceneObject;
		[NonSerialized] NetworkConnectionToClient ownerConnection;

		/// Given by NetworkServer.Spawn; 0 until then.
		public uint netId { get => id; internal set => id = value; }
		public bool isServer => serverSide;
		public bool isClient => clientSide;
		public bool isLocalPlayer => NetworkClient.localPlayer == this;
		public bool hasAuthority => authority;
		public NetworkConnectionToClient connectionToClient { get => ownerConnection; internal set => ownerConnection = value; }

		/// The object's NetworkBehaviours, in the order that component indexes count them.
		public NetworkBehaviour[] NetworkBehaviours => GetComponentsInChildren<NetworkBehaviour>(true);

		/// Back to the state of an object that was never spawned.
		internal void ResetState()
		{
			id = 0;
			serverSide = clientSide = authority = false;
			ownerConnection = null;
		}
	}
}
