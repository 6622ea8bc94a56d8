// Stand-in for Steamworks.NET's callback types: Callback<T>, the lobby callback structs and the enums they carry.
using System;
using System.Collections.Generic;

namespace Steamworks
{
	public enum EResult
	{
		k_EResultOK = 1,
		k_EResultFail = 2,
		k_EResultInvalidParam = 8,
	}

	public enum ELobbyType
	{
		k_ELobbyTypePrivate = 0,
		k_ELobbyTypeFriendsOnly = 1,
		k_ELobbyTypePublic = 2,
		k_ELobbyTypeInvisible = 3,
	}

	public enum EChatEntryType
	{
		k_EChatEntryTypeInvalid = 0,
		k_EChatEntryTypeChatMsg = 1,
	}

	/// <summary>The values carried in LobbyEnter_t.m_EChatRoomEnterResponse.</summary>
	public enum EChatRoomEnterResponse
	{
		k_EChatRoomEnterResponseSuccess = 1,
		k_EChatRoomEnterResponseDoesntExist = 2,
		k_EChatRoomEnterResponseNotAllowed = 3,
		k_EChatRoomEnterResponseFull = 4,
	}

	/// <summary>Bit flags carried in LobbyChatUpdate_t.m_rgfChatMemberStateChange.</summary>
	[Flags]
	public enum EChatMemberStateChange
	{
		k_EChatMemberStateChangeEntered = 1,
		k_EChatMemberStateChangeLeft = 2,
	}

	/// <summary>Sent after CreateLobby.</summary>
	public struct LobbyCreated_t
	{
		public EResult m_eResult;
		public ulong m_ulSteamIDLobby;
	}

	/// <summary>Sent after CreateLobby (on success) and JoinLobby.</summary>
	public struct LobbyEnter_t
	{
		public ulong m_ulSteamIDLobby;
		public uint m_rgfChatPermissions;
		public bool m_bLocked;
		/// <summary>An EChatRoomEnterResponse value.</summary>
		public uint m_EChatRoomEnterResponse;
	}

	/// <summary>Sent after RequestLobbyList; the lobbies are read with GetLobbyByIndex.</summary>
	public struct LobbyMatchList_t
	{
		public uint m_nLobbiesMatching;
	}

	/// <summary>Sent after RequestLobbyData and to the members when lobby data changes.</summary>
	public struct LobbyDataUpdate_t
	{
		public ulong m_ulSteamIDLobby;
		/// <summary>The lobby's own id when the lobby's data changed, else the member's id.</summary>
		public ulong m_ulSteamIDMember;
		public byte m_bSuccess;
	}

	/// <summary>Sent to the members of a lobby when someone sends a chat message to it.</summary>
	public struct LobbyChatMsg_t
	{
		public ulong m_ulSteamIDLobby;
		public ulong m_ulSteamIDUser;
		public byte m_eChatEntryType;
		/// <summary>The index to pass to GetLobbyChatEntry.</summary>
		public uint m_iChatID;
	}

	/// <summary>Sent to the other members of a lobby when a user enters or leaves it.</summary>
	public struct LobbyChatUpdate_t
	{
		public ulong m_ulSteamIDLobby;
		public ulong m_ulSteamIDUserChanged;
		public ulong m_ulSteamIDMakingChange;
		/// <summary>EChatMemberStateChange flags.</summary>
		public uint m_rgfChatMemberStateChange;
	}

	/// <summary>Sent when the user accepts a lobby invite in the overlay (there is no overlay here).</summary>
	public struct GameLobbyJoinRequested_t
	{
		public CSteamID m_steamIDLobby;
		public CSteamID m_steamIDFriend;
	}

	/// <summary>
	/// A registered handler for callbacks of type T. Queued callbacks reach it when SteamAPI.RunCallbacks
	/// runs, until it is disposed.
	/// </summary>
	public sealed class Callback<T> : IDisposable where T : struct
	{
		public delegate void DispatchDelegate(T param);

		static readonly List<Callback<T>> registered = new List<Callback<T>>();

		DispatchDelegate handler;

		Callback(DispatchDelegate handler) { this.handler = handler; }

		static Callback() => SteamAPI.ShuttingDown += () => { foreach (var cb in registered.ToArray()) cb.Dispose(); };

		public static Callback<T> Create(DispatchDelegate func)
		{
			if (func == null) throw new ArgumentNullException(nameof(func));
			var cb = new Callback<T>(func);
			registered.Add(cb);
			return cb;
		}

		public void Dispose()
		{
			registered.Remove(this);
			handler = null;
		}

		/// <summary>Calls every handler registered now; a handler disposed meanwhile is skipped.</summary>
		internal static void Dispatch(T data)
		{
			foreach (var cb in registered.ToArray())
			{
				cb.handler?.Invoke(data);
			}
		}
	}
}
