// Stand-in for Mirror.NetworkWriter and the Writer<T> table: turns values into bytes for real, little-endian,
// strings as UTF-8 with a length, arrays with a count, Unity values field by field, network objects by netId.
using System;
using System.Buffers.Binary;
using System.Text;
using UnityEngine;

namespace Mirror
{
	/// The write function for each type, filled by GeneratedNetworkCode.InitReadWriters.
	public static class Writer<T>
	{
		public static Action<NetworkWriter, T> write;
	}

	public class NetworkWriter
	{
		byte[] buffer = new byte[256];

		/// Bytes written so far.
		public int Position { get; set; }

		public void Reset() => Position = 0;
		public byte[] ToArray()
		{
			byte[] data = new byte[Position];
			Array.Copy(buffer, data, Position);
			return data;
		}
		public ArraySegment<byte> ToArraySegment() => new ArraySegment<byte>(buffer, 0, Position);

		Span<byte> Take(int count)
		{
			if (Position + count > buffer.Length)
				Array.Resize(ref buffer, Math.Max(buffer.Length * 2, Position + count));
			Span<byte> span = buffer.AsSpan(Position, count);
			Position += count;
			return span;
		}

		/// Writes any type that has an entry in Writer<T>.
		public void Write<T>(T value)
		{
			if (Writer<T>.write == null) ReadWriteTables.Fill();
			if (Writer<T>.write == null) throw new InvalidOperationException("No writer registered for " + typeof(T));
			Writer<T>.write(this, value);
		}

		// ---- primitives ----
		public void WriteByte(byte value) => Take(1)[0] = value;
		public void WriteSByte(sbyte value) => WriteByte((byte)value);
		public void WriteBool(bool value) => WriteByte((byte)(value ? 1 : 0));
		public void WriteChar(char value) => WriteUShort(value);
		public void WriteUShort(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), value);
		public void WriteShort(short value) => BinaryPrimitives.WriteInt16LittleEndian(Take(2), value);
		public void WriteUInt(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), value);
		public void WriteInt(int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
		public void WriteULong(ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), value);
		public void WriteLong(long value) => BinaryPrimitives.WriteInt64LittleEndian(Take(8), value);
		public void WriteFloat(float value) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), value);
		public void WriteDouble(double value) => BinaryPrimitives.WriteDoubleLittleEndian(Take(8), value);
		public void WriteDecimal(decimal value)
		{
			foreach (int part in decimal.GetBits(value)) WriteInt(part);
		}

		/// A string is its UTF-8 byte count plus one (0 stands for null), then the bytes.
		public void WriteString(string value)
		{
			if (value == null) { WriteUInt(0); return; }
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			WriteUInt((uint)bytes.Length + 1);
			bytes.CopyTo(Take(bytes.Length));
		}

		/// A byte array is its length plus one (0 stands for null), then the bytes.
		public void WriteBytesAndSize(byte[] value)
		{
			if (value == null) { WriteUInt(0); return; }
			WriteBytesAndSizeSegment(new ArraySegment<byte>(value));
		}

		public void WriteBytesAndSizeSegment(ArraySegment<byte> value)
		{
			if (value.Array == null) { WriteUInt(0); return; }
			WriteUInt((uint)value.Count + 1);
			value.AsSpan().CopyTo(Take(value.Count));
		}

		/// An array is its element count (-1 stands for null), then each element through Writer<T>.
		public void WriteArray<T>(T[] value)
		{
			if (value == null) { WriteInt(-1); return; }
			WriteInt(value.Length);
			foreach (T item in value) Write(item);
		}

		// ---- Unity values ----
		public void WriteVector2(Vector2 v) { WriteFloat(v.x); WriteFloat(v.y); }
		public void WriteVector3(Vector3 v) { WriteFloat(v.x); WriteFloat(v.y); WriteFloat(v.z); }
		public void WriteVector4(Vector4 v) { WriteFloat(v.x); WriteFloat(v.y); WriteFloat(v.z); WriteFloat(v.w); }
		public void WriteVector2Int(Vector2Int v) { WriteInt(v.x); WriteInt(v.y); }
		public void WriteVector3Int(Vector3Int v) { WriteInt(v.x); WriteInt(v.y); WriteInt(v.z); }
		public void WriteColor(Color c) { WriteFloat(c.r); WriteFloat(c.g); WriteFloat(c.b); WriteFloat(c.a); }
		public void WriteColor32(Color32 c) { WriteByte(c.r); WriteByte(c.g); WriteByte(c.b); WriteByte(c.a); }
		public void WriteQuaternion(Quaternion q) { WriteFloat(q.x); WriteFloat(q.y); WriteFloat(q.z); WriteFloat(q.w); }
		public void WriteRect(Rect r) { WriteFloat(r.x); WriteFloat(r.y); WriteFloat(r.width); WriteFloat(r.height); }
		public void WritePlane(Plane p) { WriteVector3(p.normal); WriteFloat(p.distance); }
		public void WriteRay(Ray r) { WriteVector3(r.origin); WriteVector3(r.direction); }
		public void WriteMatrix4x4(Matrix4x4 m)
		{
			for (int column = 0; column < 4; column++)
				for (int row = 0; row < 4; row++)
					WriteFloat(m[row, column]);
		}

		public void WriteVector3Nullable(Vector3? v)
		{
			WriteBool(v.HasValue);
			if (v.HasValue) WriteVector3(v.Value);
		}

		public void WriteQuaternionNullable(Quaternion? q)
		{
			WriteBool(q.HasValue);
			if (q.HasValue) WriteQuaternion(q.Value);
		}

		public void WriteGuid(Guid value) => value.TryWriteBytes(Take(16));
		public void WriteUri(Uri uri) => WriteString(uri?.ToString());

		// ---- network objects: by netId (0 stands for none) ----
		public void WriteNetworkIdentity(NetworkIdentity identity) => WriteUInt(identity == null ? 0 : identity.netId);

		public void WriteNetworkBehaviour(NetworkBehaviour behaviour)
		{
			if (behaviour == null || behaviour.netIdentity == null) { WriteUInt(0); return; }
			WriteUInt(behaviour.netId);
			WriteInt(behaviour.ComponentIndex);
		}

		public void WriteTransform(Transform transform) =>
			WriteNetworkIdentity(transform == null ? null : transform.GetComponent<NetworkIdentity>());

		public void WriteGameObject(GameObject go) =>
			WriteNetworkIdentity(go == null ? null : go.GetComponent<NetworkIdentity>());
	}
}
