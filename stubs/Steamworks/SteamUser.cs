// Stand-in for Steamworks.SteamUser and Steamworks.SteamFriends (Steamworks.NET): the one local user and its name.
namespace Steamworks
{
	public static class SteamUser
	{
		internal static readonly CSteamID LocalUser = new CSteamID(CSteamID.UserKind | 1);
		internal const string LocalName = "Player";

		public static CSteamID GetSteamID() => LocalUser;
	}

	public static class SteamFriends
	{
		public static string GetPersonaName() => SteamUser.LocalName;

		/// <summary>The local user is the only user this service knows.</summary>
		public static string GetFriendPersonaName(CSteamID steamIDFriend) =>
			steamIDFriend == SteamUser.LocalUser ? SteamUser.LocalName : "[unknown]";

		/// <summary>There is no overlay and no friends to invite: the dialog is only told of.</summary>
		public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) => UnityEngine.Debug.Log("Steam overlay: invite friends to lobby " + steamIDLobby.m_SteamID);
	}
}
