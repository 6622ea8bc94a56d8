/*
 * Serializes Mirror's built-in messages and common value types. Each Write method emits a
 * message's fields in a fixed order, and the matching Read method consumes them in that same order
 * with no field tags, so each pair must stay in step. InitReadWriters stores a delegate for every
 * supported type in the generic Writer<T>.write and Reader<T>.read fields, and generic code finds
 * its serializer for T through those fields. Unity runs InitReadWriters before the first scene
 * loads, so the registrations are in place before scene objects start up.
 */
using System;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// The class is static and keeps no state of its own; its only effect on shared state is the
    /// delegate fields that InitReadWriters sets.
    /// </summary>
    public static class GeneratedNetworkCode
    {
        // read functions
        public static ReadyMessage ReadReadyMessage(NetworkReader reader) => new ReadyMessage();

        // writers
        public static void WriteReadyMessage(NetworkWriter writer, ReadyMessage value)  {}

        // read functions
        public static NotReadyMessage ReadNotReadyMessage(NetworkReader reader) => new NotReadyMessage();

        // writers
        public static void WriteNotReadyMessage(NetworkWriter writer, NotReadyMessage value)  {}

        // read functions
        public static AddPlayerMessage ReadAddPlayerMessage(NetworkReader reader) => new AddPlayerMessage();

        // writers
        public static void WriteAddPlayerMessage(NetworkWriter writer, AddPlayerMessage value)  {}

        // read functions
        public static SceneMessage ReadSceneMessage(NetworkReader reader)
        {
            // Object initializers run top to bottom, so this member order is the read order:
            // sceneName, then the operation byte, then customHandling, just as WriteSceneMessage
            // writes them.
            return new SceneMessage
            {
                sceneName = reader.ReadString(),
                sceneOperation = ReadSceneOperation(reader),
                customHandling = reader.ReadBool()
            };
        }

        // read functions
        public static SceneOperation ReadSceneOperation(NetworkReader reader) => (SceneOperation)reader.ReadByte();

        // writers
        public static void WriteSceneMessage(NetworkWriter writer, SceneMessage value)
        {
            // This must stay first to match ReadSceneMessage, which reads the string before
            // anything else.
            writer.WriteString(value.sceneName);
            // Going through WriteSceneOperation keeps this enum in the same one-byte form
            // everywhere it is sent.
            WriteSceneOperation(writer, value.sceneOperation);
            writer.WriteBool(value.customHandling);
        }

        // writers
        public static void WriteSceneOperation(NetworkWriter writer, SceneOperation value)
        {
            // Only one byte is sent and ReadSceneOperation casts it back, so only values 0 to 255
            // round-trip; for example, 256 would arrive as 0.
            writer.WriteByte((byte)value);
        }

        // read functions
        public static CommandMessage ReadCommandMessage(NetworkReader reader)
        {
            // The fields are read in write order: netId, componentIndex, functionHash, then the
            // size-prefixed payload. Reading them in any other order misreads every field after
            // the first mismatch.
            return new CommandMessage
            {
                netId = reader.ReadUInt(),
                componentIndex = reader.ReadInt(),
                functionHash = reader.ReadInt(),
                payload = reader.ReadBytesAndSizeSegment()
            };
        }

        // writers
        public static void WriteCommandMessage(NetworkWriter writer, CommandMessage value)
        {
            // This byte layout is identical to WriteRpcMessage, so the bytes alone do not tell the
            // two message kinds apart.
            writer.WriteUInt(value.netId);
            writer.WriteInt(value.componentIndex);
            writer.WriteInt(value.functionHash);
            // The payload goes last with its size ahead of it, so the reader knows how many of the
            // following bytes belong to it.
            writer.WriteBytesAndSizeSegment(value.payload);
        }

        // read functions
        public static RpcMessage ReadRpcMessage(NetworkReader reader)
        {
            // This reader mirrors WriteRpcMessage; if a field is added to either one, change both.
            return new RpcMessage
            {
                netId = reader.ReadUInt(),
                componentIndex = reader.ReadInt(),
                functionHash = reader.ReadInt(),
                payload = reader.ReadBytesAndSizeSegment()
            };
        }

        // writers
        public static void WriteRpcMessage(NetworkWriter writer, RpcMessage value)
        {
            writer.WriteUInt(value.netId);
            writer.WriteInt(value.componentIndex);
            writer.WriteInt(value.functionHash);
            writer.WriteBytesAndSizeSegment(value.payload);
        }

        // read functions
        public static SpawnMessage ReadSpawnMessage(NetworkReader reader)
        {
            // The nine fields are read in the order WriteSpawnMessage writes them. The two bools
            // are the same size and sit side by side, so swapping their order would silently swap
            // isLocalPlayer and isOwner rather than fail.
            return new SpawnMessage
            {
                netId = reader.ReadUInt(),
                isLocalPlayer = reader.ReadBool(),
                isOwner = reader.ReadBool(),
                sceneId = reader.ReadULong(),
                assetId = reader.ReadGuid(),
                position = reader.ReadVector3(),
                rotation = reader.ReadQuaternion(),
                scale = reader.ReadVector3(),
                payload = reader.ReadBytesAndSizeSegment()
            };
        }

        // writers
        public static void WriteSpawnMessage(NetworkWriter writer, SpawnMessage value)
        {
            writer.WriteUInt(value.netId);
            writer.WriteBool(value.isLocalPlayer);
            writer.WriteBool(value.isOwner);
            writer.WriteULong(value.sceneId);
            // Both sceneId and assetId are always written, so every spawn message carries both
            // identifiers.
            writer.WriteGuid(value.assetId);
            writer.WriteVector3(value.position);
            writer.WriteQuaternion(value.rotation);
            // Scale uses the same Vector3 encoding as position.
            writer.WriteVector3(value.scale);
            writer.WriteBytesAndSizeSegment(value.payload);
        }

        // read functions
        public static ObjectSpawnStartedMessage ReadObjectSpawnStartedMessage(NetworkReader reader) => new ObjectSpawnStartedMessage();

        // writers
        public static void WriteObjectSpawnStartedMessage(NetworkWriter writer, ObjectSpawnStartedMessage value)  {}

        // read functions
        public static ObjectSpawnFinishedMessage ReadObjectSpawnFinishedMessage(NetworkReader reader) => new ObjectSpawnFinishedMessage();

        // writers
        public static void WriteObjectSpawnFinishedMessage(NetworkWriter writer, ObjectSpawnFinishedMessage value)  {}

        // read functions
        public static ObjectDestroyMessage ReadObjectDestroyMessage(NetworkReader reader)
        {
            // Only netId is sent, so the receiver must find the object from that id alone.
            return new ObjectDestroyMessage
            {
                netId = reader.ReadUInt()
            };
        }

        // writers
        public static void WriteObjectDestroyMessage(NetworkWriter writer, ObjectDestroyMessage value)
        {
            writer.WriteUInt(value.netId);
        }

        // read functions
        public static ObjectHideMessage ReadObjectHideMessage(NetworkReader reader)
        {
            // This has the same one-field layout as ObjectDestroyMessage.
            return new ObjectHideMessage
            {
                netId = reader.ReadUInt()
            };
        }

        // writers
        public static void WriteObjectHideMessage(NetworkWriter writer, ObjectHideMessage value)
        {
            writer.WriteUInt(value.netId);
        }

        // read functions
        public static EntityStateMessage ReadEntityStateMessage(NetworkReader reader)
        {
            // It reads netId, then the size-prefixed payload, matching WriteEntityStateMessage.
            return new EntityStateMessage()
            {
                netId = reader.ReadUInt(),
                payload = reader.ReadBytesAndSizeSegment()
            };
        }

        // writers
        public static void WriteEntityStateMessage(NetworkWriter writer, EntityStateMessage value)
        {
            writer.WriteUInt(value.netId);
            writer.WriteBytesAndSizeSegment(value.payload);
        }

        // read functions
        public static NetworkPingMessage ReadNetworkPingMessage(NetworkReader reader)
        {
            // clientTime is the only field, sent as a double by WriteNetworkPingMessage.
            return new NetworkPingMessage
            {
                clientTime = reader.ReadDouble()
            };
        }

        // writers
        public static void WriteNetworkPingMessage(NetworkWriter writer, NetworkPingMessage value)
        {
            writer.WriteDouble(value.clientTime);
        }

        // read functions
        public static NetworkPongMessage ReadNetworkPongMessage(NetworkReader reader)
        {
            // clientTime comes before serverTime, as WriteNetworkPongMessage writes them. Both are
            // doubles, so a mismatched order would not fail; it would just swap the two times.
            return new NetworkPongMessage
            {
                clientTime = reader.ReadDouble(),
                serverTime = reader.ReadDouble()
            };
        }

        // writers
        public static void WriteNetworkPongMessage(NetworkWriter writer, NetworkPongMessage value)
        {
            // clientTime goes first, then serverTime; the reader depends on this order.
            writer.WriteDouble(value.clientTime);
            writer.WriteDouble(value.serverTime);
        }

        // writers
        public static void WriteInt32Array(NetworkWriter writer, int[] value) => writer.WriteArray(value);

        // readers
        public static int[] ReadInt32Array(NetworkReader reader) => reader.ReadArray<int>();

        // writers
        public static void WriteStringArray(NetworkWriter writer, string[] value) => writer.WriteArray(value);

        // readers
        public static string[] ReadStringArray(NetworkReader reader) => reader.ReadArray<string>();

        /// <summary>
        /// BeforeSceneLoad makes Unity call this at startup, before the first scene's objects wake,
        /// so every delegate below exists before scene code serializes anything.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void InitReadWriters()
        {
            // Each line fills the static write field of Writer<T> for one T, so a later call
            // through Writer<T>.write goes straight to the concrete method for that type.
            Writer<byte>.write = (w, v) => w.WriteByte(v);
            Writer<sbyte>.write = (w, v) => w.WriteSByte(v);
            Writer<char>.write = (w, v) => w.WriteChar(v);
            Writer<bool>.write = (w, v) => w.WriteBool(v);
            Writer<ushort>.write = (w, v) => w.WriteUShort(v);
            Writer<short>.write = (w, v) => w.WriteShort(v);
            Writer<uint>.write = (w, v) => w.WriteUInt(v);
            Writer<int>.write = (w, v) => w.WriteInt(v);
            Writer<ulong>.write = (w, v) => w.WriteULong(v);
            Writer<long>.write = (w, v) => w.WriteLong(v);
            Writer<float>.write = (w, v) => w.WriteFloat(v);
            Writer<double>.write = (w, v) => w.WriteDouble(v);
            Writer<decimal>.write = (w, v) => w.WriteDecimal(v);
            Writer<string>.write = (w, v) => w.WriteString(v);
            // Both byte[] and ArraySegment<byte> use size-prefixed writes, so even an empty array
            // or a zero-length segment still emits its size.
            Writer<byte[]>.write = (w, v) => w.WriteBytesAndSize(v);
            Writer<ArraySegment<byte>>.write = (w, v) => w.WriteBytesAndSizeSegment(v);
            Writer<Vector2>.write = (w, v) => w.WriteVector2(v);
            Writer<Vector3>.write = (w, v) => w.WriteVector3(v);
            // Nullable vectors have their own writer; a Vector3? does not go through the plain
            // Vector3 writer.
            Writer<Vector3?>.write = (w, v) => w.WriteVector3Nullable(v);
            Writer<Vector4>.write = (w, v) => w.WriteVector4(v);
            Writer<Vector2Int>.write = (w, v) => w.WriteVector2Int(v);
            Writer<Vector3Int>.write = (w, v) => w.WriteVector3Int(v);
            Writer<Color>.write = (w, v) => w.WriteColor(v);
            Writer<Color32>.write = (w, v) => w.WriteColor32(v);
            Writer<Quaternion>.write = (w, v) => w.WriteQuaternion(v);
            Writer<Quaternion?>.write = (w, v) => w.WriteQuaternionNullable(v);
            Writer<Rect>.write = (w, v) => w.WriteRect(v);
            Writer<Plane>.write = (w, v) => w.WritePlane(v);
            Writer<Ray>.write = (w, v) => w.WriteRay(v);
            Writer<Matrix4x4>.write = (w, v) => w.WriteMatrix4x4(v);
            Writer<Guid>.write = (w, v) => w.WriteGuid(v);
            Writer<NetworkIdentity>.write = (w, v) => w.WriteNetworkIdentity(v);
            Writer<NetworkBehaviour>.write = (w, v) => w.WriteNetworkBehaviour(v);
            Writer<Transform>.write = (w, v) => w.WriteTransform(v);
            Writer<GameObject>.write = (w, v) => w.WriteGameObject(v);
            Writer<Uri>.write = (w, v) => w.WriteUri(v);
            // These three messages have empty Write methods and produce zero bytes, so nothing in
            // their encoding tells one from another.
            Writer<ReadyMessage>.write = (w, v) => WriteReadyMessage(w, v);
            Writer<NotReadyMessage>.write = (w, v) => WriteNotReadyMessage(w, v);
            Writer<AddPlayerMessage>.write = (w, v) => WriteAddPlayerMessage(w, v);
            Writer<SceneMessage>.write = (w, v) => WriteSceneMessage(w, v);
            // SceneOperation is also registered on its own, so it can be sent as a standalone
            // value with the same one-byte encoding.
            Writer<SceneOperation>.write = (w, v) => WriteSceneOperation(w, v);
            Writer<CommandMessage>.write = (w, v) => WriteCommandMessage(w, v);
            Writer<RpcMessage>.write = (w, v) => WriteRpcMessage(w, v);
            Writer<SpawnMessage>.write = (w, v) => WriteSpawnMessage(w, v);
            Writer<ObjectSpawnStartedMessage>.write = (w, v) => WriteObjectSpawnStartedMessage(w, v);
            Writer<ObjectSpawnFinishedMessage>.write = (w, v) => WriteObjectSpawnFinishedMessage(w, v);
            Writer<ObjectDestroyMessage>.write = (w, v) => WriteObjectDestroyMessage(w, v);
            Writer<ObjectHideMessage>.write = (w, v) => WriteObjectHideMessage(w, v);
            Writer<EntityStateMessage>.write = (w, v) => WriteEntityStateMessage(w, v);
            Writer<NetworkPingMessage>.write = (w, v) => WriteNetworkPingMessage(w, v);
            Writer<NetworkPongMessage>.write = (w, v) => WriteNetworkPongMessage(w, v);
            // Apart from byte[], int[] and string[] are the only array types registered in this
            // method; each is keyed by its exact type.
            Writer<int[]>.write = (w, v) => WriteInt32Array(w, v);
            Writer<string[]>.write = (w, v) => WriteStringArray(w, v);

            // For each T registered on both sides, the reader here consumes exactly what the
            // writer above produced for that T.
            Reader<byte>.read = (r) => r.ReadByte();
            Reader<sbyte>.read = (r) => r.ReadSByte();
            Reader<char>.read = (r) => r.ReadChar();
            Reader<bool>.read = (r) => r.ReadBool();
            // Registration order does not matter (short before ushort here, the reverse above),
            // because each line sets an independent static field.
            Reader<short>.read = (r) => r.ReadShort();
            Reader<ushort>.read = (r) => r.ReadUShort();
            Reader<int>.read = (r) => r.ReadInt();
            Reader<uint>.read = (r) => r.ReadUInt();
            Reader<long>.read = (r) => r.ReadLong();
            Reader<ulong>.read = (r) => r.ReadULong();
            Reader<float>.read = (r) => r.ReadFloat();
            Reader<double>.read = (r) => r.ReadDouble();
            Reader<decimal>.read = (r) => r.ReadDecimal();
            Reader<string>.read = (r) => r.ReadString();
            // ReadBytesAndSize first reads the size that WriteBytesAndSize wrote, then reads that
            // many bytes.
            Reader<byte[]>.read = (r) => r.ReadBytesAndSize();
            Reader<ArraySegment<byte>>.read = (r) => r.ReadBytesAndSizeSegment();
            Reader<Vector2>.read = (r) => r.ReadVector2();
            Reader<Vector3>.read = (r) => r.ReadVector3();
            Reader<Vector3?>.read = (r) => r.ReadVector3Nullable();
            Reader<Vector4>.read = (r) => r.ReadVector4();
            Reader<Vector2Int>.read = (r) => r.ReadVector2Int();
            Reader<Vector3Int>.read = (r) => r.ReadVector3Int();
            Reader<Color>.read = (r) => r.ReadColor();
            Reader<Color32>.read = (r) => r.ReadColor32();
            Reader<Quaternion>.read = (r) => r.ReadQuaternion();
            Reader<Quaternion?>.read = (r) => r.ReadQuaternionNullable();
            Reader<Rect>.read = (r) => r.ReadRect();
            Reader<Plane>.read = (r) => r.ReadPlane();
            Reader<Ray>.read = (r) => r.ReadRay();
            Reader<Matrix4x4>.read = (r) => r.ReadMatrix4x4();
            Reader<Guid>.read = (r) => r.ReadGuid();
            Reader<Transform>.read = (r) => r.ReadTransform();
            Reader<GameObject>.read = (r) => r.ReadGameObject();
            Reader<NetworkIdentity>.read = (r) => r.ReadNetworkIdentity();
            Reader<NetworkBehaviour>.read = (r) => r.ReadNetworkBehaviour();
            Reader<NetworkBehaviour.NetworkBehaviourSyncVar>.read = (r) => r.ReadNetworkBehaviourSyncVar();
            Reader<Uri>.read = (r) => r.ReadUri();
            // The empty-message readers consume nothing, so reading one leaves the reader's
            // position unchanged.
            Reader<ReadyMessage>.read = (r) => ReadReadyMessage(r);
            Reader<NotReadyMessage>.read = (r) => ReadNotReadyMessage(r);
            Reader<AddPlayerMessage>.read = (r) => ReadAddPlayerMessage(r);
            Reader<SceneMessage>.read = (r) => ReadSceneMessage(r);
            Reader<SceneOperation>.read = (r) => ReadSceneOperation(r);
            Reader<CommandMessage>.read = (r) => ReadCommandMessage(r);
            Reader<RpcMessage>.read = (r) => ReadRpcMessage(r);
            Reader<SpawnMessage>.read = (r) => ReadSpawnMessage(r);
            Reader<ObjectSpawnStartedMessage>.read = (r) => ReadObjectSpawnStartedMessage(r);
            Reader<ObjectSpawnFinishedMessage>.read = (r) => ReadObjectSpawnFinishedMessage(r);
            Reader<ObjectDestroyMessage>.read = (r) => ReadObjectDestroyMessage(r);
            Reader<ObjectHideMessage>.read = (r) => ReadObjectHideMessage(r);
            Reader<EntityStateMessage>.read = (r) => ReadEntityStateMessage(r);
            Reader<NetworkPingMessage>.read = (r) => ReadNetworkPingMessage(r);
            Reader<NetworkPongMessage>.read = (r) => ReadNetworkPongMessage(r);
            Reader<int[]>.read = (r) => ReadInt32Array(r);
            // A new message type needs a Write method, a Read method and a line in both lists
            // here, or this method leaves Writer<T> and Reader<T> without a delegate for it.
            Reader<string[]>.read = (r) => ReadStringArray(r);
        }
    }
}
