using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using UnityEngine.UI;
using Steamworks;

public class NetworkLobbyController : LobbyController
{
    [SerializeField] private Sprite[] readySprite;
    [SerializeField] private AudioClip tick;

    private Image[] readyImgs;

    private bool[] closedSlots;

    private SteamLobby steamLobby;

    [SyncVar] private bool Started;

    protected override void Start()
    {
        // These three subscriptions are removed in OnDestroy, so the handler never outlives the
        // controller.
        NetworkManagerLOA.OnClientConnected += UpdateLobby;
        NetworkManagerLOA.OnClientDisconnected += UpdateLobby;
        NetworkPlayerLOA.OnReadyStatusUpdated += UpdateLobby;

        steamLobby = FindObjectOfType<SteamLobby>();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        NetworkManagerLOA.OnClientConnected -= UpdateLobby;
        NetworkManagerLOA.OnClientDisconnected -= UpdateLobby;
        NetworkPlayerLOA.OnReadyStatusUpdated -= UpdateLobby;

        steamLobby = null;
    }

    public override void OnStartAuthority()
    {
        // Subscribed only while this object has authority and removed in OnStopAuthority, so a
        // single handler announces departures and updates the player count.
        NetworkManagerLOA.OnServerDisconnected += OnPlayerDisconnected;
        NetworkPlayerLOA.OnReadyStatusUpdated += UpdatePlayerCount;

        OnStart();
    }

    public override void OnStopAuthority()
    {
        NetworkManagerLOA.OnServerDisconnected -= OnPlayerDisconnected;
        NetworkPlayerLOA.OnReadyStatusUpdated -= UpdatePlayerCount;

        base.OnStopAuthority();
    }

    public override void OnStartClient()
    {
    }

    //Init the lobby
    public override void OnStart()
    {
        base.OnStart();

        //Setup the lobby globals like steam party members, dropdowns
        LobbySetup(isServer);

        readyImgs = new Image[lobbyFactionGos.Length];
        for (int i = 0; i < lobbyFactionGos.Length; i++)
        {
            if(lobbyFactionGos[i] != null)
            {
                var imgs = lobbyFactionGos[i].GetComponentsInChildren<Image>();
                // The ready image is taken as the last Image found under the slot, so it depends
                // on the child order of the slot prefab.
                readyImgs[i] = imgs[imgs.Length - 1];
            }
        }

        closedSlots = new bool[teams.Length];

        UpdateLobby();
    }

    #region Property Updates
    [Server]
    protected override void OnMapDifficultyChanged()
    {
        if(Started)
        {
            return;
        }

        for (int i = 0; i < mapHandler.mapDifficulty.Length; i++)
        {
            if(mapHandler.mapDifficulty[i].isOn)
            {
                //tell client toggles to change state
                RpcOnMapDifficultyChanged(i);
                break;
            }
        }
    }

    //Changes the map difficulty of the lobby
    [ClientRpc]
    private void RpcOnMapDifficultyChanged(int diff)
    {
        difficulty = (Difficulty)diff;

        for (int i = 0; i < mapHandler.mapDifficulty.Length; i++)
        {
            // The value of 'on' does not need to broadcasted to other clients since this will occur on OnValueChanged
            mapHandler.mapDifficulty[i].SetIsOnWithoutNotify(i == diff);
        }
    }

    [Server]
    protected override void OnStartAsNeutralChanged()
    {
        if (Started)
        {
            return;
        }

        RpcOnStartAsNeutralChanged(mapHandler.startAsNeutral.isOn);
    }

    //Changes the neutral teams bool of the lobby
    [ClientRpc]
    private void RpcOnStartAsNeutralChanged(bool val)
    {
        startAsNeutral = val;

        // The value of 'on' does not need to broadcasted to other clients since this will occur on OnValueChanged
        mapHandler.startAsNeutral.SetIsOnWithoutNotify(val);
    }

    public override void OnPropertyChanged(string property, int index, int value)
    {
        if(Started)
        {
            return;
        }

        if (!isServer)
        {
            // A client can only ask for a change to the slot whose player it has authority over;
            // the server then repeats the checks above.
            NetworkPlayerLOA player = NetworkManagerLOA.Room.GetPlayerWithFactionId(index);
            if (player?.hasAuthority == true)
            {
                //Make sure client with authority of index wants to change
                player.CmdOnPropertyChanged(property, index, value);
            }
            return;
        }

        if(currentMap.lockFactionSettings)
        {
            return;
        }
        if(property == "SlotState")
        {
            //Only set a new state if the client isnt already there
            //This handles the case where you switch slot or leave
            if(NetworkManagerLOA.Room.GetPlayerWithFactionId(index) == null)
            {
                RpcSetSlotState(index, (int)NewType(index, value));
            }
        }
        else if(property == "Civilization")
        {
            //Changing civs just sets on the client side
        }
        else if(property == "Magic")
        {
            RpcSetMagic(index, (int)NewMagic(index, value));
        }
        else if(property == "Character")
        {
            // IndexOf gives -1 for a character not in characterOptions, which RpcSetChar turns
            // into no character.
            RpcSetChar(index, characterOptions.IndexOf(NewChar(index, value)));
        }
        else if(property == "Team")
        {
            RpcSetTeam(index, NewTeam(index, value));
        }
    }

    [ClientRpc]
    private void RpcSetSlotState(int index, int value)
    {
        if(customizedFactionData == null)
        {
            Debug.LogError("Tried to set slot state while customizationData was null");
            return;
        }

        customizedFactionData[index].type = (FactionType)value;

        UpdateLobby();
        UpdatePlayerCount();
    }

    [ClientRpc]
    private void RpcSetChar(int index, int value)
    {
        // Accepts -1 from IndexOf and any out-of-range index as no character rather than throwing.
        if(value < 0 || value >= characterOptions.Count)
        {
            customizedFactionData[index].character = null;
        }
        else
        {
            customizedFactionData[index].character = characterOptions[value];
        }

        UpdateLobby();
    }

    [ClientRpc]
    private void RpcSetMagic(int index, int value)
    {
        customizedFactionData[index].magic = (MagicSchool)value;

        UpdateLobby();
    }

    [ClientRpc]
    private void RpcSetTeam(int index, int value)
    {
        teams[index] = value;

        UpdateLobby();
    }
    #endregion


    #region Swapping and Kicking
    public override bool CanSwap(int from, int to)
    {
        // A slot held by another player can only be swapped into when the moving player is the
        // host; this assumes a player sits at from, otherwise IsHost is read from null.
        return base.CanSwap(from, to)
            && (NetworkManagerLOA.Room.GetPlayerWithFactionId(to) == null
            || NetworkManagerLOA.Room.GetPlayerWithFactionId(from).IsHost);
    }

    //Emmits a swap to the server for the clients slot and toSlot
    protected override void OnSwap(int index)
    {
        if(Started)
        {
            return;
        }

        NetworkPlayerLOA toPlayer = NetworkManagerLOA.Room.GetPlayerWithFactionId(index);
        // Clients may only swap into empty slots; only the server reassigns an occupied slot.
        if (toPlayer != null && !isServer)
        {
            return;
        }
        for (int i = 0; i < NetworkManagerLOA.Room.Players.Count; i++)
        {
            //Find the local client on the server to emmit a swap event for it
            if (NetworkManagerLOA.Room.Players[i].hasAuthority)
            {
                if(isServer)
                {
                    // The rpc goes out before FactionId changes on the server, so it carries the
                    // old slot as from.
                    RpcSwap(NetworkManagerLOA.Room.Players[i].FactionId, index);
                    // The occupant of the target slot takes the mover's old slot, so two players
                    // never share a FactionId.
                    if (toPlayer != null)
                        toPlayer.FactionId = NetworkManagerLOA.Room.Players[i].FactionId;
                    NetworkManagerLOA.Room.Players[i].FactionId = index;
                }
                else
                {
                    NetworkManagerLOA.Room.Players[i].CmdOnSwap(index);
                }
                break;
            }
        }
    }

    //Performs a swap between slot1 and slot2
    [Server]
    public void Swap(int from, int to)
    {
        if(Started)
        {
            return;
        }

        RpcSwap(from, to);
    }

    [ClientRpc]
    private void RpcSwap(int from, int to)
    {
        NetworkPlayerLOA player = NetworkManagerLOA.Room.GetPlayerWithFactionId(from);
        if (player == null)
        {
            // Falls back to the target slot's player in case the FactionId has already been moved
            // to the target.
            player = NetworkManagerLOA.Room.GetPlayerWithFactionId(to);
        }

        //Will be null when swapping a human and ai, for instance
        if (player != null && currentMap != null && !currentMap.lockFactionSettings)
        {
            //If the local client isnt involved in the swap, then swap the slot data here
            Misc.SwapValues(ref customizedFactionData[from].type, ref customizedFactionData[to].type);
            Misc.SwapValues(ref customizedFactionData[from].character, ref customizedFactionData[to].character);
            Misc.SwapValues(ref customizedFactionData[from].magic, ref customizedFactionData[to].magic);
            // The closed flag follows the slot data so an open or closed marking moves with it.
            Misc.SwapValues(ref closedSlots[from], ref closedSlots[to]);
        }

        UpdateLobby();
    }

    //Kicks a closed(ai or closed) or open client
    [Server]
    protected override void OnKick(int index)
    {
        if(Started)
        {
            return;
        }

        NetworkPlayerLOA player = NetworkManagerLOA.Room.GetPlayerWithFactionId(index);
        if(player != null && !player.IsHost)
        {
            RpcOnKick(index);
        }
    }

    [ClientRpc]
    private void RpcOnKick(int index)
    {
        // index is a FactionId here, so the player is looked up by slot rather than list position.
        NetworkPlayerLOA player = NetworkManagerLOA.Room.GetPlayerWithFactionId(index);
        if (player == null)
        {
            Debug.LogError($"Cannot kick player {index}");
            return;
        }

        //When a client is kicked, just let the server leave for them
        if (player.hasAuthority)
        {
            LeaveGame();
        }
    }
    #endregion

    //Updates the UI
    protected override void UpdateLobby()
    {
        // Skips redraws before the slot objects exist and after the match is locked, so late
        // events do not touch the frozen UI.
        if (currentMap == null || lobbyFactionGos == null || lobbyFactionGos.Length == 0 || lobbyFactionGos[0] == null || Started)
        {
            return;
        }

        base.UpdateLobby();

        for (int i = 0; i < lobbyFactionGos.Length; i++)
        {
            if(currentMap.factions[i].type != FactionType.None)
            {
                NetworkPlayerLOA player = NetworkManagerLOA.Room.GetPlayerWithFactionId(i);
                //Name update (This updates only when a player joins or leaves)
                if(player != null)
                {
                    Text nameText = lobbyFactionGos[i].GetComponentInChildren<Text>(true);
                    nameText.text = player.SteamName;
                }

                //Only show ready if there is steam member or is not cpu (closed or open)
                readyImgs[i].enabled = player != null || customizedFactionData[i].type >= FactionType.Human;
                //Switch image to ready or unready
                if (readyImgs[i].enabled)
                {
                    // Empty human slots show the first sprite, the same as a ready player, so they
                    // do not read as waiting for readiness.
                    readyImgs[i].sprite = player == null || player.IsReady ? readySprite[0] : readySprite[1];
                }

                //Disable the buttons or player info if this slot is not a local client
                for (int j = 1; j < lobbyFactionGos[i].transform.childCount - 2; j++)
                {
                    // This test relies on readyImgs[i].enabled being set above in the same pass.
                    if(j == 2 || j == 3 || readyImgs[i].enabled)
                    {
                        lobbyFactionGos[i].transform.GetChild(j).gameObject.SetActive(true); //active all of these because there will always be one of these images slot filled
                        continue;
                    }
                    lobbyFactionGos[i].transform.GetChild(j).gameObject.SetActive(false);
                }

                //Show kickbutton if host or if server
                if(player != null)
                {
                    kickBtns[i].gameObject.SetActive(player.IsHost || isServer);
                    // The host's own kick button shows but cannot be pressed, so the host cannot
                    // kick itself.
                    kickBtns[i].interactable = !player.IsHost;
                }
                else
                {
                    //Hide if a client wont be there
                    kickBtns[i].gameObject.SetActive(false);
                }

                // The swap button never shows on the local slot; non-hosts see it only on empty
                // human slots they could move into.
                swapBtns[i].gameObject.SetActive(i != Faction.localFactionId && (isServer || (player == null && customizedFactionData[i].type == FactionType.Human)));
                
                if(player == null && customizedFactionData[i].type == FactionType.Human)
                {
                    if(closedSlots[i])
                    {
                        lobbyFactionGos[i].GetComponentInChildren<Text>(true).text = "<" + TextTable.getValue("Closed") + ">";
                    }
                    else
                    {
                        lobbyFactionGos[i].GetComponentInChildren<Text>(true).text = "<" + TextTable.getValue("Open") + ">";
                    }
                }
            }
        }
    }

    protected override void LeaveGame()
    {
        if (isServer)
        {
            NetworkManagerLOA.Room.StopHost();
            return;
        }
        NetworkManagerLOA.Room.StopClient();
    }

    #region Kickoff
    //Applies the lobby data to the world, to be syncd with cw later
    [ClientRpc]
    private void RpcApplyLobbyData()
    {
        // With a save already loaded the lobby data is not applied, but the countdown still runs.
        if(World.save == null)
        {
            ApplyLobbyData();
        }

        StartCoroutine(Countdown(5));
    }

    private IEnumerator Countdown(int seconds)
    {
        // Disables every Button, Dropdown and Toggle in the scene, not only lobby ones, so nothing
        // changes during the countdown.
        var buttons = FindObjectsOfType<Button>();
        foreach(Button btn in buttons)
        {
            btn.interactable = false;
        }
        var dropdowns = FindObjectsOfType<Dropdown>();
        foreach(Dropdown dd in dropdowns)
        {
            dd.interactable = false;
        }
        var toggles = FindObjectsOfType<Toggle>();
        foreach (Toggle toggle in toggles)
        {
            toggle.interactable = false;
        }

        //Lock the lobby
        SteamMatchmaking.SetLobbyJoinable(SteamLobby.MyLobbyId, false);

        ChatBehavior chat = FindObjectOfType<ChatBehavior>();
        float re = 0;
        seconds++;
        //Countdown
        while (seconds > 0)
        {
            re -= Time.deltaTime;
            if (re <= 0)
            {
                // Adding rather than resetting to 1 carries the overshoot of a long frame into the
                // next second, keeping the ticks on average one second apart.
                re += 1;
                seconds--;
                menuCtrl.uiAudioSource.PlayOneShot(tick);
                chat.CreateNewMessage($"Game starting in {seconds}...");
            }
            yield return null;
        }
        menuCtrl.openBook.SetActive(false);
        menuCtrl.loadingProgress.parent.gameObject.SetActive(true);

        // Only the server advances the network manager; clients follow it.
        if(isServer)
        {
            NetworkManagerLOA.Room.ServerStartLobby();
        }
    }
    #endregion

    //Called by the map handler to resend global lobby data
    [Server]
    public void ResendData()
    {
        // Rebuilds all per-slot data with the same rpcs used for single edits.
        for(int i = 0; i < customizedFactionData.Length; i++)
        {
            RpcSetSlotState(i, (int)customizedFactionData[i].type);
            RpcSetTeam(i, teams[i]);
            RpcSetChar(i, characterOptions.IndexOf(customizedFactionData[i].character));
            RpcSetMagic(i, (int)customizedFactionData[i].magic);
        }

        RpcOnMapDifficultyChanged((int)difficulty);
        RpcOnStartAsNeutralChanged(startAsNeutral);
    }

    //Returns an unoccupied and open slot, or -1 if none
    [Server]
    public override int GetFreeSlot(int forPlayer)
    {
        for (int i = 0; i < customizedFactionData.Length; i++)
        {
            var player = NetworkManagerLOA.Room.GetPlayerWithFactionId(i);
            // Closed or non-human slots are never offered; a slot already bound to forPlayer's
            // connection is returned again so a rejoin keeps its place.
            if (customizedFactionData[i].type == FactionType.Human && !closedSlots[i])
            {
                if(player == null || player.connectionToClient.connectionId == forPlayer)
                {
                    return i;
                }
            }
        }
        // -1 means no open human slot is free.
        return -1;
    }

    #region Disconnect Handler

    //When one client leaves, handle that on all others
    [ServerCallback]
    private void OnPlayerDisconnected(NetworkConnection conn)
    {
        foreach(NetworkPlayerLOA player in NetworkManagerLOA.Room.Players)
        {
            // Only the first player with this connection is announced.
            if(player.connectionToClient == conn)
            {
                OnPlayerDisconnected(player.SteamName);
                break;
            }
        }
    }

    [ClientRpc]
    private void OnPlayerDisconnected(string name)
    {
        ChatBehavior chat = FindObjectOfType<ChatBehavior>();
        chat?.CreateNewMessage($"SERVER: {name} has left.");
    }
    #endregion

    #region Game Start
    //Updates the player count of the steam lobby
    [ServerCallback]
    void UpdatePlayerCount()
    {
        int count = 0;
        foreach(FactionData faction in customizedFactionData)
        {
            // Counts the AI types after Human through AI_Hard by their enum order (SteamLobby adds
            // the players), so filled AI slots count toward the listed player count.
            if(faction.type > FactionType.Human && faction.type <= FactionType.AI_Hard)
            {
                count++;
            }
        }

        steamLobby.UpdatePlayerCount(count);
    }

    [Server]
    protected override void StartGame()
    {
        //Only the host can start it
        if (NetworkManagerLOA.Room.Players[0].connectionToClient != connectionToClient || !NetworkManagerLOA.Room.IsReadyToStart())
        {
            return;
        }

        //Start the match sequence on all clients
        RpcApplyLobbyData();
        // Set after the rpc; once synced it makes all property, swap and kick handlers return
        // early.
        Started = true;
    }
    #endregion
}
