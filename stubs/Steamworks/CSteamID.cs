// Stand-in for Steamworks.CSteamID (Steamworks.NET): a 64-bit id of a user or a lobby in the in-memory service.
using System;

namespace Steamworks
{
	/// <summary>
	/// The id's top four bits say what it names (1 a user, 2 a lobby); the rest is a serial number.
	/// 0 is the invalid id.
	/// </summary>
	public struct CSteamID : IEquatable<CSteamID>
	{
		internal const ulong UserKind = 1UL << 60;
		internal const ulong LobbyKind = 2UL << 60;
		const ulong KindMask = 0xFUL << 60;

		public static readonly CSteamID Nil = new CSteamID(0);

		public ulong m_SteamID;

		public CSteamID(ulong id) { m_SteamID = id; }

		public bool IsValid() => m_SteamID != 0 && ((m_SteamID & KindMask) == UserKind || (m_SteamID & KindMask) == LobbyKind);
		public bool IsLobby() => (m_SteamID & KindMask) == LobbyKind && (m_SteamID & ~KindMask) != 0;

		public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
		public override bool Equals(object obj) => obj is CSteamID other && Equals(other);
		public override int GetHashCode() => m_SteamID.GetHashCode();
		public override string ToString() => m_SteamID.ToString();

		public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
		public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
	}
}
