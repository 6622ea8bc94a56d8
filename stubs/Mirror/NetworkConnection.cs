// Stand-in for Mirror.NetworkConnection: the one in-process connection between the host's server and its own
// client (connection id 0), with its player object and ready state.
namespace Mirror
{
	public class NetworkConnection
	{
		public int connectionId { get; }
		public bool isReady { get; internal set; }
		public bool isConnected { get; internal set; }
		/// The player object added for this connection, if any.
		public NetworkIdentity identity { get; internal set; }

		internal NetworkConnection(int connectionId)
		{
			this.connectionId = connectionId;
		}

		/// Drops the connection: the server forgets it (OnServerDisconnect) and the client side stops (OnClientDisconnect).
		public void Disconnect()
		{
			if (!isConnected) return;
			isConnected = false;
			isReady = false;
			NetworkServer.RemoveConnection(this);
			if (NetworkClient.connection == this) NetworkClient.Disconnected();
		}

		public override string ToString() => "connection(" + connectionId + ")";
	}

	/// The server's side of a connection.
	public class NetworkConnectionToClient : NetworkConnection
	{
		internal NetworkConnectionToClient(int connectionId) : base(connectionId) { }
	}
}
