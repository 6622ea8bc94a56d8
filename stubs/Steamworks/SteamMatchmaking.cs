// Stand-in for Steamworks.SteamMatchmaking (Steamworks.NET): lobbies kept in memory, their data, members and chat.
using System;
using System.Collections.Generic;

namespace Steamworks
{
	/// <summary>
	/// Every lobby lives in this process. All callbacks go to this process's handlers, so a callback meant
	/// for a lobby's members is posted only when the local user is one of them.
	/// </summary>
	public static class SteamMatchmaking
	{
		const int MaxChatBytes = 4096;

		sealed class Lobby
		{
			public CSteamID id;
			public ELobbyType type;
			public int maxMembers;
			public bool joinable = true;
			public CSteamID owner;
			public readonly List<CSteamID> members = new List<CSteamID>();
			public readonly Dictionary<string, string> data = new Dictionary<string, string>();
			public readonly List<(CSteamID sender, byte[] body)> chat = new List<(CSteamID, byte[])>();
		}

		static readonly Dictionary<CSteamID, Lobby> lobbies = new Dictionary<CSteamID, Lobby>();
		static readonly List<CSteamID> lastList = new List<CSteamID>();
		static ulong nextLobby = 1;

		static CSteamID Me => SteamUser.LocalUser;

		internal static void Clear()
		{
			lobbies.Clear();
			lastList.Clear();
		}

		static Lobby Find(CSteamID id) => lobbies.TryGetValue(id, out var lobby) ? lobby : null;

		static void PostToMembers<T>(Lobby lobby, T data, CSteamID except) where T : struct
		{
			if (lobby.members.Contains(Me) && Me != except) SteamAPI.Post(data);
		}

		// ---- creating, entering, leaving ----

		/// <summary>Makes a lobby owned by the local user; calls back LobbyCreated_t, then LobbyEnter_t.</summary>
		public static void CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
		{
			if (cMaxMembers < 1)
			{
				SteamAPI.Post(new LobbyCreated_t { m_eResult = EResult.k_EResultInvalidParam });
				return;
			}
			var lobby = new Lobby { id = new CSteamID(CSteamID.LobbyKind | nextLobby++), type = eLobbyType, maxMembers = cMaxMembers, owner = Me };
			lobby.members.Add(Me);
			lobbies.Add(lobby.id, lobby);
			SteamAPI.Post(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = lobby.id.m_SteamID });
			SteamAPI.Post(Entered(lobby.id, EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess));
		}

		static LobbyEnter_t Entered(CSteamID lobby, EChatRoomEnterResponse response) =>
			new LobbyEnter_t { m_ulSteamIDLobby = lobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response };

		/// <summary>
		/// Enters the lobby; calls back LobbyEnter_t, whose response says whether it worked (the lobby
		/// must exist, be joinable and have room).
		/// </summary>
		public static void JoinLobby(CSteamID steamIDLobby)
		{
			Lobby lobby = Find(steamIDLobby);
			EChatRoomEnterResponse response;
			if (lobby == null) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
			else if (lobby.members.Contains(Me)) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
			else if (!lobby.joinable) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed;
			else if (lobby.members.Count >= lobby.maxMembers) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
			else
			{
				lobby.members.Add(Me);
				response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
				PostToMembers(lobby, MemberChange(lobby, Me, EChatMemberStateChange.k_EChatMemberStateChangeEntered), Me);
			}
			SteamAPI.Post(Entered(steamIDLobby, response));
		}

		/// <summary>
		/// Leaves the lobby. Ownership passes to the next member; a lobby with no members is gone.
		/// </summary>
		public static void LeaveLobby(CSteamID steamIDLobby)
		{
			Lobby lobby = Find(steamIDLobby);
			if (lobby == null || !lobby.members.Remove(Me)) return;
			if (lobby.members.Count == 0)
			{
				lobbies.Remove(lobby.id);
				return;
			}
			if (lobby.owner == Me) lobby.owner = lobby.members[0];
			PostToMembers(lobby, MemberChange(lobby, Me, EChatMemberStateChange.k_EChatMemberStateChangeLeft), Me);
		}

		static LobbyChatUpdate_t MemberChange(Lobby lobby, CSteamID user, EChatMemberStateChange change) =>
			new LobbyChatUpdate_t
			{
				m_ulSteamIDLobby = lobby.id.m_SteamID,
				m_ulSteamIDUserChanged = user.m_SteamID,
				m_ulSteamIDMakingChange = user.m_SteamID,
				m_rgfChatMemberStateChange = (uint)change,
			};

		// ---- listing ----

		/// <summary>Every user here runs the same game, so the filter keeps every lobby.</summary>
		public static void AddRequestLobbyListCompatibleMembersFilter(CSteamID steamIDLobby) { }

		/// <summary>
		/// Lists the public, joinable lobbies (oldest first) for GetLobbyByIndex; calls back
		/// LobbyMatchList_t.
		/// </summary>
		public static void RequestLobbyList()
		{
			lastList.Clear();
			foreach (Lobby lobby in lobbies.Values)
			{
				if (lobby.type == ELobbyType.k_ELobbyTypePublic && lobby.joinable && lobby.members.Count > 0)
				{
					lastList.Add(lobby.id);
				}
			}
			lastList.Sort((a, b) => a.m_SteamID.CompareTo(b.m_SteamID));
			SteamAPI.Post(new LobbyMatchList_t { m_nLobbiesMatching = (uint)lastList.Count });
		}

		/// <summary>A lobby of the last list; an invalid id outside it.</summary>
		public static CSteamID GetLobbyByIndex(int iLobby) =>
			iLobby >= 0 && iLobby < lastList.Count ? lastList[iLobby] : CSteamID.Nil;

		/// <summary>Calls back LobbyDataUpdate_t for the lobby; false when there is no such lobby.</summary>
		public static bool RequestLobbyData(CSteamID steamIDLobby)
		{
			if (Find(steamIDLobby) == null) return false;
			SteamAPI.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_ulSteamIDMember = steamIDLobby.m_SteamID, m_bSuccess = 1 });
			return true;
		}

		// ---- data and members ----

		/// <summary>The value under the key, or "" when there is none.</summary>
		public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
		{
			Lobby lobby = Find(steamIDLobby);
			return lobby != null && pchKey != null && lobby.data.TryGetValue(pchKey, out var value) ? value : "";
		}

		/// <summary>Only the owner may set data; the members are called back with LobbyDataUpdate_t.</summary>
		public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
		{
			Lobby lobby = Find(steamIDLobby);
			if (lobby == null || lobby.owner != Me || pchKey == null) return false;
			lobby.data[pchKey] = pchValue ?? "";
			PostToMembers(lobby, new LobbyDataUpdate_t { m_ulSteamIDLobby = lobby.id.m_SteamID, m_ulSteamIDMember = lobby.id.m_SteamID, m_bSuccess = 1 }, CSteamID.Nil);
			return true;
		}

		/// <summary>Only the owner may open or close the lobby to joiners (and to the list).</summary>
		public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable)
		{
			Lobby lobby = Find(steamIDLobby);
			if (lobby == null || lobby.owner != Me) return false;
			lobby.joinable = bLobbyJoinable;
			return true;
		}

		public static int GetNumLobbyMembers(CSteamID steamIDLobby) => Find(steamIDLobby)?.members.Count ?? 0;

		/// <summary>Members in the order they entered, the creator first; an invalid id outside the range.</summary>
		public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
		{
			Lobby lobby = Find(steamIDLobby);
			return lobby != null && iMember >= 0 && iMember < lobby.members.Count ? lobby.members[iMember] : CSteamID.Nil;
		}

		public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => Find(steamIDLobby)?.owner ?? CSteamID.Nil;

		// ---- chat ----

		/// <summary>
		/// Keeps the first cubMsgBody bytes as the lobby's next chat entry and calls back the members with
		/// LobbyChatMsg_t. Only a member may send, at most 4096 bytes.
		/// </summary>
		public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody)
		{
			Lobby lobby = Find(steamIDLobby);
			if (lobby == null || !lobby.members.Contains(Me) || pvMsgBody == null
				|| cubMsgBody < 0 || cubMsgBody > MaxChatBytes || cubMsgBody > pvMsgBody.Length)
			{
				return false;
			}
			var body = new byte[cubMsgBody];
			Array.Copy(pvMsgBody, body, cubMsgBody);
			lobby.chat.Add((Me, body));
			PostToMembers(lobby, new LobbyChatMsg_t
			{
				m_ulSteamIDLobby = lobby.id.m_SteamID,
				m_ulSteamIDUser = Me.m_SteamID,
				m_eChatEntryType = (byte)EChatEntryType.k_EChatEntryTypeChatMsg,
				m_iChatID = (uint)(lobby.chat.Count - 1),
			}, CSteamID.Nil);
			return true;
		}

		/// <summary>
		/// Copies chat entry iChatID into pvData (at most cubData bytes) and returns the count copied;
		/// 0, an invalid sender and an Invalid entry type when there is no such entry.
		/// </summary>
		public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID pSteamIDUser, byte[] pvData, int cubData, out EChatEntryType peChatEntryType)
		{
			Lobby lobby = Find(steamIDLobby);
			if (lobby == null || iChatID < 0 || iChatID >= lobby.chat.Count || pvData == null)
			{
				pSteamIDUser = CSteamID.Nil;
				peChatEntryType = EChatEntryType.k_EChatEntryTypeInvalid;
				return 0;
			}
			var entry = lobby.chat[iChatID];
			int n = Math.Min(entry.body.Length, Math.Min(cubData, pvData.Length));
			Array.Copy(entry.body, pvData, n);
			pSteamIDUser = entry.sender;
			peChatEntryType = EChatEntryType.k_EChatEntryTypeChatMsg;
			return n;
		}
	}
}
