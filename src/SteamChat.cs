/*
 * Bridges a ChatBehavior to Steam lobby chat. Text that ChatBehavior asks to send goes out as a
 * lobby chat message with a one-character channel prefix. Incoming lobby chat entries are decoded,
 * filtered by faction vision and handed back to ChatBehavior for display. The event and callback
 * subscriptions made in Start are released in OnDestroy.
 */
using System.Text;
using UnityEngine;
using Mirror;
using Steamworks;

[RequireComponent(typeof(ChatBehavior))]
public class SteamChat : MonoBehaviour
{
    private Callback<LobbyChatMsg_t> lobbyChatMsgRequested;

    ChatBehavior chatBehavior;

    private void Start()
    {
        chatBehavior = GetComponent<ChatBehavior>();
        chatBehavior.requestSendMessage += SendLobbyChatMessage;
        lobbyChatMsgRequested = Callback<LobbyChatMsg_t>.Create(OnLobbyRecieveChatMessage);
    }

    private void OnDestroy()
    {
        lobbyChatMsgRequested?.Dispose();
        if (chatBehavior)
        {
            chatBehavior.requestSendMessage -= SendLobbyChatMessage;
        }
    }
    /// <summary>
    /// Sends a chat message to steam where all players in current lobby can see.
    /// </summary>
    private void SendLobbyChatMessage(string message, bool allChat)
    {
        // don't send an empty message.
        if (Input.GetKeyDown(KeyCode.Return) && !string.IsNullOrWhiteSpace(message))
        {
            // The leading '1' or '0' marks all-chat or team chat; the receiver reads it back from
            // the first character and strips it before display.
            if (allChat)
            {
                message = "1" + message;
            }
            else
            {
                message = "0" + message;
            }
            byte[] payload = Encoding.UTF8.GetBytes(message);
            // id of lobby and does not check for an errors such as message is too long and other errors.
            SteamMatchmaking.SendLobbyChatMsg(SteamLobby.MyLobbyId, payload, payload.Length);
        }
    }

    private void OnLobbyRecieveChatMessage(LobbyChatMsg_t callback)
    {
        byte[] data = new byte[4096];
        CSteamID steamidUser;
        EChatEntryType chatEntryType;
        // The returned length is the number of bytes actually written into the 4096-byte buffer,
        // and only that many bytes are decoded below.
        int length = SteamMatchmaking.GetLobbyChatEntry(SteamLobby.MyLobbyId, (int)callback.m_iChatID, out steamidUser, data, data.Length, out chatEntryType);

        NetworkPlayerLOA player;

        if (NetworkManagerLOA.Room.TryGetPlayerWithSteamID(steamidUser, out player))
        {
            var message = Encoding.UTF8.GetString(data, 0, length);
            // Team messages, marked '0', are dropped when the local faction does not share vision
            // with the sender's faction; all-chat messages always pass.
            if (message[0] == '0' && !Faction.LocalFaction.SharesVisionWith(Faction.AllFactions[player.FactionId]))
                return;
            chatBehavior.CreateFormattedMessage(player.FactionId, message.Substring(1));
        }
        else
        {
            Debug.LogWarning("Unable to find a player with steam id: " + steamidUser);
        }
    }
}
