// Stand-in for Mirror.NetworkReader and the Reader<T> table: reads back what NetworkWriter wrote, in the same
// layout, and looks network objects up by netId among the spawned ones.
using System;
using System.Buffers.Binary;
using System.Text;
using UnityEngine;

namespace Mirror
{
	/// The read function for each type, filled by GeneratedNetworkCode.InitReadWriters.
	public static class Reader<T>
	{
		public static Func<NetworkReader, T> read;
	}

	public class NetworkReader
	{
		ArraySegment<byte> data;

		public NetworkReader(byte[] bytes) : this(new ArraySegment<byte>(bytes)) { }
		public NetworkReader(ArraySegment<byte> segment) { data = segment; }

		/// Bytes read so far.
		public int Position { get; set; }
		public int Remaining => data.Count - Position;

		ReadOnlySpan<byte> Take(int count)
		{
			if (count < 0 || Position + count > data.Count)
				throw new System.IO.EndOfStreamException("NetworkReader: reading " + count + " bytes at " + Position + " goes past the end (" + data.Count + " bytes)");
			ReadOnlySpan<byte> span = data.AsSpan(Position, count);
			Position += count;
			return span;
		}

		/// Reads any type that has an entry in Reader<T>.
		public T Read<T>()
		{
			if (Reader<T>.read == null) ReadWriteTables.Fill();
			if (Reader<T>.read == null) throw new InvalidOperationException("No reader registered for " + typeof(T));
			return Reader<T>.read(this);
		}

		// ---- primitives ----
		public byte ReadByte() => Take(1)[0];
		public sbyte ReadSByte() => (sbyte)ReadByte();
		public bool ReadBool() => ReadByte() != 0;
		public char ReadChar() => (char)ReadUShort();
		public ushort ReadUShort() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
		public short ReadShort() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
		public uint ReadUInt() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
		public int ReadInt() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
		public ulong ReadULong() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
		public long ReadLong() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
		public float ReadFloat() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
		public double ReadDouble() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
		public decimal ReadDecimal() => new decimal(new[] { ReadInt(), ReadInt(), ReadInt(), ReadInt() });

		public string ReadString()
		{
			uint size = ReadUInt();
			if (size == 0) return null;
			return Encoding.UTF8.GetString(Take(checked((int)(size - 1))));
		}

		public byte[] ReadBytesAndSize()
		{
			ArraySegment<byte> segment = ReadBytesAndSizeSegment();
			return segment.Array == null ? null : segment.ToArray();
		}

		public ArraySegment<byte> ReadBytesAndSizeSegment()
		{
			uint size = ReadUInt();
			if (size == 0) return default;
			int count = checked((int)(size - 1));
			Take(count);
			return new ArraySegment<byte>(data.Array, data.Offset + Position - count, count);
		}

		public T[] ReadArray<T>()
		{
			int count = ReadInt();
			if (count < 0) return null;
			if (count > Remaining) throw new System.IO.EndOfStreamException("NetworkReader: array of " + count + " elements cannot fit in " + Remaining + " bytes");
			T[] result = new T[count];
			for (int i = 0; i < count; i++) result[i] = Read<T>();
			return result;
		}

		// ---- Unity values ----
		public Vector2 ReadVector2() => new Vector2(ReadFloat(), ReadFloat());
		public Vector3 ReadVector3() => new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
		public Vector4 ReadVector4() => new Vector4(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());
		public Vector2Int ReadVector2Int() => new Vector2Int(ReadInt(), ReadInt());
		public Vector3Int ReadVector3Int() => new Vector3Int(ReadInt(), ReadInt(), ReadInt());
		public Color ReadColor() => new Color(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());
		public Color32 ReadColor32() => new Color32(ReadByte(), ReadByte(), ReadByte(), ReadByte());
		public Quaternion ReadQuaternion() => new Quaternion(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());
		public Rect ReadRect() => new Rect(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());
		public Plane ReadPlane() => new Plane(ReadVector3(), ReadFloat());
		public Ray ReadRay() => new Ray(ReadVector3(), ReadVector3());
		public Matrix4x4 ReadMatrix4x4() => new Matrix4x4
		{
			m00 = ReadFloat(), m10 = ReadFloat(), m20 = ReadFloat(), m30 = ReadFloat(),
			m01 = ReadFloat(), m11 = ReadFloat(), m21 = ReadFloat(), m31 = ReadFloat(),
			m02 = ReadFloat(), m12 = ReadFloat(), m22 = ReadFloat(), m32 = ReadFloat(),
			m03 = ReadFloat(), m13 = ReadFloat(), m23 = ReadFloat(), m33 = ReadFloat()
		};

		public Vector3? ReadVector3Nullable() => ReadBool() ? ReadVector3() : (Vector3?)null;
		public Quaternion? ReadQuaternionNullable() => ReadBool() ? ReadQuaternion() : (Quaternion?)null;

		public Guid ReadGuid() => new Guid(Take(16));

		public Uri ReadUri()
		{
			string text = ReadString();
			return text == null ? null : new Uri(text);
		}

		// ---- network objects ----
		public NetworkIdentity ReadNetworkIdentity()
		{
			uint netId = ReadUInt();
			if (netId == 0) return null;
			// This stub looks the netId up only in NetworkServer.spawned, so with no server active
			// every non-zero netId reads back as null; Mirror looks in NetworkClient.spawned when
			// only a client runs.
			return NetworkServer.spawned.TryGetValue(netId, out NetworkIdentity identity) && identity != null ? identity : null;
		}

		public NetworkBehaviour ReadNetworkBehaviour()
		{
			NetworkBehaviour.NetworkBehaviourSyncVar info = ReadNetworkBehaviourSyncVar();
			if (info.netId == 0) return null;
			// As in ReadNetworkIdentity, only the server's spawned table is searched here, unlike
			// Mirror, which uses the client's table when no server is active.
			if (!NetworkServer.spawned.TryGetValue(info.netId, out NetworkIdentity identity) || identity == null) return null;
			NetworkBehaviour[] behaviours = identity.NetworkBehaviours;
			return info.componentIndex >= 0 && info.componentIndex < behaviours.Length ? behaviours[info.componentIndex] : null;
		}

		public NetworkBehaviour.NetworkBehaviourSyncVar ReadNetworkBehaviourSyncVar()
		{
			uint netId = ReadUInt();
			int componentIndex = netId == 0 ? 0 : ReadInt();
			return new NetworkBehaviour.NetworkBehaviourSyncVar(netId, componentIndex);
		}

		public Transform ReadTransform()
		{
			NetworkIdentity identity = ReadNetworkIdentity();
			return identity != null ? identity.transform : null;
		}

		public GameObject ReadGameObject()
		{
			NetworkIdentity identity = ReadNetworkIdentity();
			return identity != null ? identity.gameObject : null;
		}
	}

	/// Fills the Writer<T>/Reader<T> tables from the game's generated code when a type is asked for first,
	/// in case the [RuntimeInitializeOnLoadMethod] that does it has not run.
	static class ReadWriteTables
	{
		static bool filled;

		internal static void Fill()
		{
			if (filled) return;
			filled = true;
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type generated = assembly.GetType("Mirror.GeneratedNetworkCode");
				generated?.GetMethod("InitReadWriters")?.Invoke(null, null);
			}
		}
	}
}
