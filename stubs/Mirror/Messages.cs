// Stand-in for Mirror's network messages: the plain structs that GeneratedNetworkCode reads and writes.
using System;
using UnityEngine;

namespace Mirror
{
	public enum SceneOperation : byte { Normal, LoadAdditive, UnloadAdditive }

	public struct ReadyMessage { }
	public struct NotReadyMessage { }
	public struct AddPlayerMessage { }
	public struct ObjectSpawnStartedMessage { }
	public struct ObjectSpawnFinishedMessage { }

	public struct SceneMessage
	{
		public string sceneName;
		public SceneOperation sceneOperation;
		public bool customHandling;
	}

	public struct CommandMessage
	{
		public uint netId;
		public int componentIndex;
		public int functionHash;
		public ArraySegment<byte> payload;
	}

	public struct RpcMessage
	{
		public uint netId;
		public int componentIndex;
		public int functionHash;
		public ArraySegment<byte> payload;
	}

	public struct SpawnMessage
	{
		public uint netId;
		public bool isLocalPlayer;
		public bool isOwner;
		public ulong sceneId;
		public Guid assetId;
		public Vector3 position;
		public Quaternion rotation;
		public Vector3 scale;
		public ArraySegment<byte> payload;
	}

	public struct ObjectDestroyMessage { public uint netId; }
	public struct ObjectHideMessage { public uint netId; }

	public struct EntityStateMessage
	{
		public uint netId;
		public ArraySegment<byte> payload;
	}

	public struct NetworkPingMessage { public double clientTime; }

	public struct NetworkPongMessage
	{
		public double clientTime;
		public double serverTime;
	}
}
