using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using Mirror;
using Steamworks;

/// <summary>
/// Drives the Steam lobby menu: creating, listing, selecting, joining and inviting. Its callbacks
/// exist only while scene 0 is loaded.
/// </summary>
public class SteamLobby : MonoBehaviour
{
    /// <summary>
    /// Static so SteamChat can address the same lobby.
    /// </summary>
    public static CSteamID MyLobbyId { get; private set; }

    NetworkManagerLOA networkManager;
    MenuController menuCtrl;

    #region Steam Callbacks
    private Callback<LobbyCreated_t> lobbyCreated;
    private Callback<GameLobbyJoinRequested_t> lobbyJoinRequested;
    private Callback<LobbyEnter_t> lobbyEntered;
    private Callback<LobbyMatchList_t> lobbyListRequested;
    private Callback<LobbyDataUpdate_t> lobbyDataRequested;
    private Callback<LobbyChatUpdate_t> lobbyChatUpdated;
    #endregion

    #region Constants
    /// <summary>
    /// The host writes these keys and clients read them, so a rename must change both sides.
    /// </summary>
    const string Key_HostAddress = "HostAddress";

    const string Key_LobbyInfo_Name ="LobbyName";
    /// <summary>
    /// Stored as "current/max", for example "3/8". RequestJoinLobby parses it by splitting on '/'.
    /// </summary>
    const string Key_LobbyInfo_NumPlayers = "LobbyNumPlayers";

    const string Key_LobbyFilter = "LordsOfValritecLobby";
    #endregion
    #region UI
    [Header("UI")]
    [SerializeField]
    GameObject lobbyPrefab;

    [SerializeField]
    AudioClip joinedLobbySfx, leftLobbySfx;
    #endregion

    GameObject[] lobbyGos;

    readonly List<CSteamID> lobbyIds = new List<CSteamID>();
    /// <summary>
    /// -1 means no lobby is selected.
    /// </summary>
    int selectedIndex;

    private void OnLevelWasLoaded(int level)
    {
        // Leaving the menu scene drops the callbacks and UI references. Returning to scene 0
        // registers them again against the new MenuController.
        if (level != 0)
        {
            CleanUp();
            return;
        }

        OnStart();
    }

    // Start is called before the first frame update
    void Start()
    {
        networkManager = GetComponent<NetworkManagerLOA>();
        OnStart();
    }

    private void OnStart()
    {
        // find menucontroller for references to ui elements.
        menuCtrl = FindObjectOfType<MenuController>();

        // Without Steam, no button listeners or callbacks are registered.
        if (!SteamManager.Initialized)
        {
            return;
        }
        // call respective methods when clicking on that button.
        menuCtrl.forwardButton.onClick.AddListener(delegate { RequestJoinLobby(); });
        menuCtrl.backButton.onClick.AddListener(delegate { selectedIndex = -1; });
        menuCtrl.refreshButton.onClick.AddListener(delegate { RefreshLobbyList(); });
        // Register steam callback methods.
        lobbyCreated = Callback<LobbyCreated_t>.Create(OnLobbyCreated);
        lobbyJoinRequested = Callback<GameLobbyJoinRequested_t>.Create(OnLobbyJoinRequested);
        lobbyEntered = Callback<LobbyEnter_t>.Create(OnLobbyEntered);
        lobbyListRequested = Callback<LobbyMatchList_t>.Create(OnLobbyListRequested);
        lobbyDataRequested = Callback<LobbyDataUpdate_t>.Create(OnLobbyDataRequested);
        lobbyChatUpdated = Callback<LobbyChatUpdate_t>.Create(OnLobbyChatUpdated);
        NetworkManagerLOA.OnClientDisconnected += OnDisconnect;
    }

    private void OnDestroy()
    {
        CleanUp();
    }

    private void CleanUp()
    {
        menuCtrl = null;
        lobbyGos = null;
        lobbyCreated?.Dispose();
        lobbyJoinRequested?.Dispose();
        lobbyEntered?.Dispose();
        lobbyListRequested?.Dispose();
        lobbyDataRequested?.Dispose();
        lobbyChatUpdated?.Dispose();
        NetworkManagerLOA.OnClientDisconnected -= OnDisconnect;
    }
    bool failedToJoin;

    private void OnDisconnect()
    {
        // failedToJoin is set when a join is requested and cleared once entered as a client. A
        // disconnect in between is reported as a failed join.
        if (failedToJoin && menuCtrl != null)
        {
            menuCtrl.ShowNotification("Failed to join lobby.", "OK");
        }
        SteamMatchmaking.LeaveLobby(MyLobbyId);
    }

    #region Lobby Creation

    public void CreateLobby()
    {
        menuCtrl.forwardButton.gameObject.SetActive(false);
        SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePublic, networkManager.maxConnections);
    }

    private void OnLobbyChatUpdated(LobbyChatUpdate_t callback)
    {
        if (menuCtrl && leftLobbySfx)
        {
            menuCtrl.uiAudioSource.PlayOneShot(leftLobbySfx);
        }
            // update player count after somebody has left the lobby.
        // If the current lobby id is the same as my lobby id. Meaning Im the one who needs to update the count
        if (SteamMatchmaking.GetLobbyOwner(MyLobbyId) == SteamUser.GetSteamID())
        {
            SteamMatchmaking.SetLobbyData(MyLobbyId, Key_LobbyInfo_NumPlayers, 
                string.Format($"{SteamMatchmaking.GetNumLobbyMembers(MyLobbyId)}/{networkManager.maxConnections}"));
        }
    }

    private void OnLobbyCreated(LobbyCreated_t callback)
    {
        if (callback.m_eResult != EResult.k_EResultOK)
        {
            menuCtrl.ShowNotification("Failed to create lobby", "OK");
            menuCtrl.forwardButton.gameObject.SetActive(true);
            return;
        } 
        // Create a host connection.
        networkManager.StartHost();
        // Set the lobby id to the current lobby we just created.
        MyLobbyId = new CSteamID(callback.m_ulSteamIDLobby);
        // add key value pair data and set it to the current room. Setting current address of server in this case my steam id.
        SteamMatchmaking.SetLobbyData(MyLobbyId, Key_HostAddress, SteamUser.GetSteamID().ToString());
        // Add keyvalue pair where we can update the lobby data if its ever needed.
        UpdateLobbyName(menuCtrl.lobbyName.text);
        // count is added to networkManager.Players.Count, so with no players registered yet this
        // writes "1/max".
        UpdatePlayerCount(1);
    }

    public void UpdateLobbyName(string name)
    {
        SteamMatchmaking.SetLobbyData(MyLobbyId, Key_LobbyInfo_Name, name);
    }

    public void UpdatePlayerCount(int count)
    {
            SteamMatchmaking.SetLobbyData(MyLobbyId, Key_LobbyInfo_NumPlayers, 
                string.Format($"{networkManager.Players.Count + count}/{networkManager.maxConnections}"));
    }

    #endregion
    #region Join Lobby
    /// <summary>
    /// Accepting an overlay invite joins directly. Entering the lobby then continues in
    /// OnLobbyEntered.
    /// </summary>
    private void OnLobbyJoinRequested(GameLobbyJoinRequested_t callback)
    {
        // Request to join this lobby
        SteamMatchmaking.JoinLobby(callback.m_steamIDLobby);
    }

    // Executes on client side.
    private void OnLobbyEntered(LobbyEnter_t callback)
    {
        //deselect lobby to prevent client from clicking the lobby they just joined and trying to join that lobby again.
        selectedIndex = -1;
        menuCtrl.DisableNotification();

        if (callback.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
        {
            failedToJoin = false;
            menuCtrl.ShowNotification("Failed to join lobby.", "OK");
            return;
        }

        menuCtrl.uiAudioSource.PlayOneShot(joinedLobbySfx);
        // Clearing the list stops a stale index from pointing at a lobby after entering.
        lobbyIds.Clear();

        // Are you the server (host)? Yes Do Nothing, No then do something
        if (NetworkServer.active)
        {
            return;
        }

        failedToJoin = false;
        // Otherwise hold onto the lobby id of the lobby that you just joined.
        MyLobbyId = new CSteamID(callback.m_ulSteamIDLobby);
        // Connect to the host. Grab key value info that was set earlier. get host steam id that will be used for the communication layers. In this case our ip address.
        string hostAddress = SteamMatchmaking.GetLobbyData(MyLobbyId, Key_HostAddress);
        // Assign value from steam to my network address nad then start client.
        networkManager.networkAddress = hostAddress;
        networkManager.StartClient();
    }

    public void RefreshLobbyList()
    {
        if (lobbyGos != null) 
        {
            for (int i = 0; i < lobbyGos.Length; ++i)
            {
                if (lobbyGos[i] == null)
                {
                    continue;
                }
                lobbyGos[i].GetComponent<Button>().onClick.RemoveAllListeners();
                Destroy(lobbyGos[i]);
            }
        }

        lobbyGos = null;
        lobbyIds.Clear();

        // Request lobby data
        SteamMatchmaking.AddRequestLobbyListCompatibleMembersFilter(SteamUser.GetSteamID());
        SteamMatchmaking.RequestLobbyList();
        // Blocks repeated refreshes for 3 seconds while results arrive.
        StartCoroutine(TemporarilyDisableBtn(menuCtrl.refreshButton, 3));
    }

    IEnumerator TemporarilyDisableBtn(Button btn, float time)
    {
        btn.interactable = false;
        while (time > 0)
        {
            time -= Time.deltaTime;
            yield return null;
        }
        btn.interactable = true;
    }

    private void OnLobbyListRequested(LobbyMatchList_t callback)
    {
        // At most 10 lobbies are listed.
        for (int i = 0; i < callback.m_nLobbiesMatching && i < 10; ++i)
        {
            // Grab lobby id at specific index
            CSteamID steamIdLobby = SteamMatchmaking.GetLobbyByIndex(i);
            if (steamIdLobby.IsValid() && steamIdLobby.IsLobby())
            {
                // Cache Lobby Ids and request current lobby internal data, request all data for current lobby that has been set.
                lobbyIds.Add(steamIdLobby);
                SteamMatchmaking.RequestLobbyData(steamIdLobby);
            }
        }
        // initialize array to size of lobby ids
        lobbyGos = new GameObject[lobbyIds.Count];
    }

    private void OnLobbyDataRequested(LobbyDataUpdate_t callback)
    {
        for (int i = 0; i < lobbyIds.Count; ++i)
        {
            //Find matching lobby, fill data for it.
            if (lobbyIds[i].m_SteamID == callback.m_ulSteamIDLobby)
            {
                //Instantiate new lobby prefab button.
                int index = i;
                lobbyGos[i] = Instantiate(lobbyPrefab, menuCtrl.lobbyContainer);
                // Grab all text that has been set. 
                var texts = lobbyGos[i].GetComponentsInChildren<Text>();
                // Grab key value from steam and set them to the respective ui elements.
                texts[0].text = SteamMatchmaking.GetLobbyData(lobbyIds[i], Key_LobbyInfo_Name);
                texts[1].text = SteamMatchmaking.GetLobbyData(lobbyIds[i], Key_LobbyInfo_NumPlayers);

                var button = lobbyGos[i].GetComponent<Button>();
                button.interactable = true;
                button.onClick.AddListener(delegate { SelectLobby(index); });
            }
        }
    }
    void SelectLobby(int index)
    {
        if (index < 0 || index >= lobbyIds.Count)
        {
            return;
        }
        //Track which lobby we're going to join. Press join btn to actually join.
        selectedIndex = index;
        menuCtrl.forwardButton.gameObject.SetActive(true);

        for (int i = 0; i < lobbyGos.Length; ++i)
        {
            // Only the selected button is disabled, which re-enables any previously selected one.
            if (lobbyGos[i] == null)
            {
                continue;
            }
            lobbyGos[i].GetComponent<Button>().interactable = (i != index);
        }
    }

    void RequestJoinLobby()
    {
        if (selectedIndex < 0 || selectedIndex >= lobbyIds.Count)
        {
            return;
        }
        string[] count = SteamMatchmaking.GetLobbyData(lobbyIds[selectedIndex], Key_LobbyInfo_NumPlayers).Split('/');
        // A malformed value is treated as full, as is missing data that yields one part. "4/4" is
        // full and "3/4" can be joined.
        if ((count.Length != 2 || count[0] == count[1]))
        {
            menuCtrl.ShowNotification("Lobby is full!", "OK");
            return;
        }

        menuCtrl.forwardButton.gameObject.SetActive(false);

        // Request to join lobby
        SteamMatchmaking.JoinLobby(lobbyIds[selectedIndex]);
        menuCtrl.ShowNotification("Attempting to join lobby...", "Cancel", CancelJoiningLobby);
        // Cleared in OnLobbyEntered once the client has entered.
        failedToJoin = true;
    }
    private void CancelJoiningLobby(Button btn)
    {
        Debug.Log("CancelJoiningLobby");
        SteamMatchmaking.LeaveLobby(lobbyIds[selectedIndex]);
        btn.onClick.RemoveAllListeners();
    }
    #endregion

    public void InviteFriend()
    {
        // Opens the Steam overlay invite dialog for the current lobby.
        SteamFriends.ActivateGameOverlayInviteDialog(MyLobbyId);
    }
}
