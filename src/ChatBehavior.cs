/*
 * Runs the chat panel. It shows local, system and incoming messages as text entries that fade out,
 * and Return opens or closes the input field. In single player, sent text is echoed locally after
 * it is checked for command prefixes. In multiplayer, sending is rate-limited and raised through
 * requestSendMessage for other code to deliver. World notifications, save results and other
 * factions' defeats are subscribed to in Start and turned into messages. When no world exists, the
 * field is never hidden and Return only focuses or submits it.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Mirror;

public class ChatBehavior : MonoBehaviour
{
    public Transform messageContainer, messageHistory;
    public GameObject messagePrefab;
    public InputField input;

    /// <summary>
    /// Carries the message text and whether it goes to all players (true) or only to the team.
    /// </summary>
    public event Action<string, bool> requestSendMessage;

    /// <summary>
    /// Created only in multiplayer; FormatMessage passes the formatted text through it when it is
    /// set.
    /// </summary>
    private Censor censor;
    private const float timeBetweenMessages = 0.1f;
    /// <summary>
    /// Seconds until another multiplayer message may be sent; Send sets it to 1.
    /// </summary>
    private float timer;

    private void Start()
    {
        if(World.isMultiplayer)
            censor = new Censor();

        if (World.me != null)
        {
            World.me.cbGenericNotification += CreateNewMessage;
            World.me.cbSave += OnSave;
            World.me.cbFailedSave += OnFailedSave;

            for (int i = 0; i < Faction.UsedFactions.Count; i++)
            {
                if (Faction.UsedFactions[i] != Faction.LocalFaction)
                {
                    // The name and color hex are copied into locals so the lambda captures fixed
                    // values rather than the shared loop variable, which would have moved on by
                    // the time the event fires.
                    string tmp = Faction.UsedFactions[i].name;
                    string tmp2 = Faction.GetTeamColorHexCode(Faction.UsedFactions[i].color);
                    // Only a defeat (victory false) produces a message, and the local faction gets
                    // no handler.
                    Faction.UsedFactions[i].cbOnChangedState += new Action<Faction, string, bool>((f, s, victory) =>
                    {
                        if (!victory)
                        {
                            CreateNewMessage("<color=#" + tmp2 + ">" + tmp + "</color> has been defeated.");
                        }
                    });
                }
            }
        }
    }

    private void OnDisable()
    {
        Clear();
    }

    private void Update()
    {
        //after x seconds of not sending, this will lower
        if (timer > 0)
        {
            timer -= Time.deltaTime;
        }

        if (World.me != null)
        {
            // Any left click closes and clears the field, dropping an unsent message.
            if (Input.GetMouseButtonDown(0))
            {
                input.gameObject.SetActive(false);
                input.text = "";
                input.DeactivateInputField();
            }
            else if(Input.GetKeyDown(KeyCode.Return))
            {
                // Return toggles the field. When it is open, Return sends any non-blank text and
                // closes it. Otherwise Return opens it and chooses all-chat if left shift is held,
                // or team chat if not.
                if(input.gameObject.activeSelf)
                {
                    if(!string.IsNullOrWhiteSpace(input.text))
                    {
                        Send(input.text);
                    }
                    input.gameObject.SetActive(false);
                    input.text = "";
                    input.DeactivateInputField();
                }
                else
                {
                    input.gameObject.SetActive(true);
                    input.Select();
                    input.ActivateInputField();
                    allChat = Input.GetKey(KeyCode.LeftShift);
                    // The placeholder is expected as the field's second child; without it the hint
                    // text stays as it is.
                    if (input != null && input.transform.childCount > 1 && input.transform.GetChild(1).TryGetComponent(out Text placeholder))
                    {
                        if (allChat)
                            placeholder.text = TextTable.getValue("allChat");
                        else
                            placeholder.text = TextTable.getValue("teamChat");
                    }
                }
            }
        }
        else
        {
            if (Input.GetKeyDown(KeyCode.Return))
            {
                if (input.IsActive())
                {
                    if(!string.IsNullOrWhiteSpace(input.text))
                    {
                        Send(input.text);
                    }
                    input.text = "";
                    input.DeactivateInputField();
                }
                else
                {
                    input.Select();
                    input.ActivateInputField();
                }
            }
        }
    }

    public void Clear()
    {
        // Destroy runs at the end of the frame, so childCount stays fixed and indexing by i
        // reaches every child. Entries under messageHistory are left untouched.
        for (int i = 0; i < messageContainer.childCount; i++)
        {
            Destroy(messageContainer.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// Set each time the field is opened; it starts true, so a send before any open goes to all
    /// players.
    /// </summary>
    private bool allChat = true;
    private void Send(string message)
    {
        // In single player, text starting with one of the recognized prefixes is a command rather
        // than chat. The chat then shows a cheat-activated hint instead of the text.
        if (!World.isMultiplayer)
        {
            bool isCheat = false;
            if(Faction.LocalFaction != null)
            {
                if(message.ToLower().StartsWith("thisistoohardsorry"))
                {
                    string[] messageParts = message.Split(' ');
                    // The second space-separated word is the amount; a missing or non-numeric
                    // amount still counts as a command but adds nothing.
                    if (messageParts.Length > 1 && Int32.TryParse(messageParts[1], out int result))
                    {
                        Faction.LocalFaction.Coins += result;
                    }
                    isCheat = true;
                }
                else if(message.ToLower().StartsWith("imnotthesharpesttool"))
                {
                    string[] messageParts = message.Split(' ');
                    if (messageParts.Length > 1 && Int32.TryParse(messageParts[1], out int result))
                    {
                        Faction.LocalFaction.Knowledge += result;
                    }
                    isCheat = true;
                }
                else if(message.ToLower().StartsWith("meamwizurd"))
                {
                    string[] messageParts = message.Split(' ');
                    if (messageParts.Length > 1 && Int32.TryParse(messageParts[1], out int result))
                    {
                        Faction.LocalFaction.Mana += result;
                    }
                    isCheat = true;
                }
                else if(message.ToLower().StartsWith("iknowitall"))
                {
                    // Research values 0 through 6 are each set to the highest byte level, 255.
                    for (int i = 0; i <= 6; i++)
                    {
                        Faction.LocalFaction.SetResearchLevel((Research)i, byte.MaxValue);
                    }
                    isCheat = true;
                }
            }
            CreateNewMessage(FormatMessage(Faction.localFactionId, isCheat ? "< " + TextTable.getValue("hint_CheatActivated") + " >": message));
        }
        else if (timer <= 0)
        {
            timer = 1;
            requestSendMessage?.Invoke(message, allChat);
        }
        input.text = string.Empty;
    }

    private void OnSave(UnifiedData data)
    {
        CreateNewMessage(TextTable.getValue("hint_SavedGameSuccess"));
    }

    private void OnFailedSave()
    {
        CreateNewMessage(TextTable.getValue("hint_SavedGameFailure"));
    }

    public void CreateFormattedMessage(int playerId, string message)
    {
        CreateNewMessage(FormatMessage(playerId, message));
    }

    /// <summary>
    /// Matches the generic notification callback's signature; the faction and tile are ignored.
    /// </summary>
    private void CreateNewMessage(string message, Faction f, Tile t)
    {
        CreateNewMessage(message);
    }

    public void CreateNewMessage(string message)
    {
        if (string.IsNullOrEmpty(message))
            return;
        // Every message goes into the live container. Inside a world it also gets a timed fade and
        // a copy in the history.
        GameObject g = Instantiate(messagePrefab, messageContainer);
        g.GetComponent<Text>().text = message;
        if (World.me != null)
        {
            // Display time is 1.5 s per character, clamped to 15–25 s. A 12-character message
            // stays 18 s, and a 40-character one is capped at 25 s, before a 4 s fade.
            StartCoroutine(TimeMessageDeath(g, Mathf.Clamp(message.Length * 1.5f, 15.0f, 25.0f)));
            if (messageHistory)
            {
                g = Instantiate(messagePrefab, messageHistory);
                g.GetComponent<Text>().text = message;

                // Limit chat to a max size so the message list doesn't grow forever
                if (messageContainer.childCount > 999)
                {
                    Destroy(messageContainer.GetChild(0).gameObject);
                }
            }
        }

        // The UI doesn't properly resize unless the layout updates are forced
        var group = messageContainer.GetComponent<VerticalLayoutGroup>();
        Canvas.ForceUpdateCanvases();
        group.enabled = false;
        group.enabled = true;
    }

    private string FormatMessage(int playerId, string message)
    {
        // Id -1 marks a system message, which is returned without a name prefix or censoring.
        if (playerId == -1)
        {
            return message;
        }

        string toReturn;
        if (World.isMultiplayer)
        {
            // In multiplayer the name is the Steam name of the network player owning that faction
            // id. A missing player yields null, which CreateNewMessage ignores.
            NetworkPlayerLOA player = NetworkManagerLOA.Room.GetPlayerWithFactionId(playerId);
            if (!player)
            {
                Debug.LogError($"Could not find player with id={playerId}");
                return null;
            }
            // While no factions exist yet, the faction id itself serves as the color index.
            int teamColorIndex = Faction.AllFactions == null ? player.FactionId : Faction.AllFactions[playerId].color;
            toReturn = "<color=\"#" + Faction.GetTeamColorHexCode(teamColorIndex) + "\">" + player.SteamName + ":</color> " + message;
        }
        else
        {
            // Single player always labels the message with the local faction's name.
            toReturn = "<color=\"#" + Faction.GetTeamColorHexCode(Faction.AllFactions[playerId].color) + "\">" + Faction.LocalFaction.name + ":</color> " + message;
        }

        // Censoring runs on the whole formatted string, so the name prefix is filtered along with
        // the text.
        if (censor != null)
        {
            return censor.CensorString(toReturn);
        }
        else
        {
            return toReturn;
        }
    }

    /// <summary>
    /// Waits the given time, fades the text to transparent over 4 s, then destroys the entry.
    /// </summary>
    private IEnumerator TimeMessageDeath(GameObject msg, float timer)
    {
        yield return new WaitForSeconds(timer);
        msg.GetComponent<Text>().CrossFadeAlpha(0, 4, true);
        yield return new WaitForSeconds(4);
        Destroy(msg);
    }
}
