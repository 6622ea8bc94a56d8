using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mirror;

/// <summary>
/// Sends a byte array that is too large for one message (a map or a saved game) from the server to
/// every client, a chunk per frame, and puts it back together on each client. Listeners of
/// OnDataCompletelyReceived get the whole array once its last byte has arrived.
/// </summary>
public class NetworkTransmitter : NetworkBehaviour
{
	/// <summary>
	/// Bytes per rpc, well below what one network message may carry.
	/// </summary>
	private const int ChunkSize = 16 * 1024;

	/// <summary>
	/// Raised on a client with the transmission id and the complete data.
	/// </summary>
	public event Action<int, byte[]> OnDataCompletelyReceived;

	/// <summary>
	/// Client side: the transmissions still being received, by transmission id.
	/// </summary>
	private readonly Dictionary<int, Transmission> incoming = new Dictionary<int, Transmission>();

	private class Transmission
	{
		public byte[] data;
		public int received;
	}

	/// <summary>
	/// Announces the size, then sends the data one chunk per frame. Run it as a coroutine on the server.
	/// </summary>
	[Server]
	public IEnumerator SendBytesToClientsRoutine(int transmissionId, byte[] data)
	{
		RpcPrepareToReceiveBytes(transmissionId, data.Length);

		int sent = 0;
		while (sent < data.Length)
		{
			yield return null;

			int size = Math.Min(ChunkSize, data.Length - sent);
			byte[] chunk = new byte[size];
			Array.Copy(data, sent, chunk, 0, size);
			RpcReceiveBytes(transmissionId, chunk);
			sent += size;
		}
	}

	[ClientRpc]
	private void RpcPrepareToReceiveBytes(int transmissionId, int expectedSize)
	{
		// A new transmission with an id still in use replaces the unfinished one.
		incoming[transmissionId] = new Transmission { data = new byte[expectedSize], received = 0 };

		if (expectedSize == 0)
		{
			Complete(transmissionId);
		}
	}

	[ClientRpc]
	private void RpcReceiveBytes(int transmissionId, byte[] chunk)
	{
		if (!incoming.TryGetValue(transmissionId, out Transmission transmission))
		{
			// This client did not get the announcement (it joined in the middle), so it cannot place the bytes.
			return;
		}

		int size = Math.Min(chunk.Length, transmission.data.Length - transmission.received);
		Array.Copy(chunk, 0, transmission.data, transmission.received, size);
		transmission.received += size;

		if (transmission.received >= transmission.data.Length)
		{
			Complete(transmissionId);
		}
	}

	private void Complete(int transmissionId)
	{
		byte[] data = incoming[transmissionId].data;
		incoming.Remove(transmissionId);
		OnDataCompletelyReceived?.Invoke(transmissionId, data);
	}
}
