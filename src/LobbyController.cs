/*
 * Runs a game lobby for the current map's faction slots. OnStart builds one UI row for each
 * occupied slot and subscribes the row's choosers to OnPropertyChanged. Their clicks cycle values
 * held in customizedFactionData and teams, and each change ends in UpdateLobby. UpdateLobby
 * relabels the rows and raises the static OnUpdateLobby event that the choosers listen to. Start
 * needs OnStart before LobbySetup and GetFreeSlot, because those read the handlers and arrays it
 * fills. StartGame writes the lobby values back into the map, builds World.data from it and loads
 * scene 1.
 */
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class LobbyController : NetworkBehaviour
{
    [SerializeField]
    private GameObject lobbyFactionPrefab;

    [SerializeField]
    private Material[] teamColors;

    [SerializeField]
    private AudioClip gameStartSfx;

    protected MetaData currentMap;
    protected MenuController menuCtrl;
    protected MapHandler mapHandler;
    protected GameObject[] lobbyFactionGos;
    protected Button[] swapBtns, kickBtns;
    protected FactionData[] customizedFactionData;
    protected int[] teams;
    protected List<string> characterOptions;
    protected Difficulty difficulty = Difficulty.Normal;
    protected bool startAsNeutral;

    private UnityEngine.Events.UnityAction startGameCall, leaveGameCall;

    /// <summary>
    /// Raised by UpdateLobby with the map, the per-slot data, whether this side acts as host, and
    /// the team numbers; choosers subscribe in Initialize and unsubscribe in OnDestroy.
    /// </summary>
    public static Action<MetaData, FactionData[], Boolean, int[]> OnUpdateLobby;

    protected virtual void Start()
    {
        OnStart();

        // The local player starts in the first Human slot, or -1 when no slot is Human.
        Faction.localFactionId = GetFreeSlot(0);
        LobbySetup(true);
        UpdateLobby();
    }

    protected void LobbySetup(bool isHost)
    {
        if (menuCtrl != null)
        {
            menuCtrl.forwardButton.gameObject.SetActive(!World.isMultiplayer);
        }

        if (isHost)
        {
            startGameCall = new UnityEngine.Events.UnityAction(() => StartGame());
            menuCtrl.forwardButton.onClick.AddListener(startGameCall);
        }

        // Difficulty toggles are editable only by the host, and only the host gets the change
        // listener.
        for (int i = 0; i < mapHandler.mapDifficulty.Length; i++)
        {
            mapHandler.mapDifficulty[i].interactable = isHost;
            if (isHost)
            {
                mapHandler.mapDifficulty[i].onValueChanged.AddListener((bool isOn) => OnMapDifficultyChanged());
            }
        }

        startAsNeutral = mapHandler.startAsNeutral.isOn;
        mapHandler.startAsNeutral.interactable = isHost;
        if (isHost)
        {
            mapHandler.startAsNeutral.onValueChanged.AddListener((bool isOn) => OnStartAsNeutralChanged());
        }

        leaveGameCall = new UnityEngine.Events.UnityAction(() => LeaveGame());
        menuCtrl.backButton.onClick.AddListener(leaveGameCall);
    }

    public virtual void OnStart()
    {
        menuCtrl = FindObjectOfType<MenuController>();
        mapHandler = FindObjectOfType<MapHandler>();

        currentMap = mapHandler.GetCurrentMap();
        // All per-slot arrays share the length Faction.MaxFactionSlots and are indexed by slot
        // number; the loop below reads currentMap.factions and currentMap.teams at the same
        // indices.
        customizedFactionData = new FactionData[Faction.MaxFactionSlots];
        teams = new int[customizedFactionData.Length];
        lobbyFactionGos = new GameObject[customizedFactionData.Length];
        swapBtns = new Button[customizedFactionData.Length];
        kickBtns = new Button[customizedFactionData.Length];
        menuCtrl.SetViewToLobby();

        // Index 0, "---", is the fallback entry NewChar uses when a slot's character is not in
        // this list; accessible characters follow in dictionary enumeration order.
        characterOptions = new List<string>() { "---" };

        foreach (Character ch in Prototypes.characters.Values)
        {
            if (ch.accessible)
            {
                characterOptions.Add(ch.name);
            }
        }

        // Only non-empty map slots get a row; None slots leave null entries that later loops
        // skip.
        for (int i = 0; i < customizedFactionData.Length; i++)
        {
            if (currentMap.factions[i].type != FactionType.None)
            {
                lobbyFactionGos[i] = Instantiate(lobbyFactionPrefab, mapHandler.lobbyFactionContainer);

                lobbyFactionGos[i].GetComponentInChildren<SlotState>().trigger += OnPropertyChanged;
                lobbyFactionGos[i].GetComponentInChildren<CharChooser>().trigger += OnPropertyChanged;
                lobbyFactionGos[i].GetComponentInChildren<MagicChooser>().trigger += OnPropertyChanged;
                lobbyFactionGos[i].GetComponentInChildren<TeamChooser>().trigger += OnPropertyChanged;

                for (int c = 0; c < lobbyFactionGos[i].transform.childCount; c++)
                {
                    // SendMessage reaches the protected Initialize on each chooser and passes the
                    // slot number, and children without one raise no error. This must happen
                    // before UpdateLobby so that the choosers are already subscribed to
                    // OnUpdateLobby.
                    lobbyFactionGos[i].transform.GetChild(c).SendMessage("Initialize", i, SendMessageOptions.DontRequireReceiver);
                }

                Button[] swapkickBtns = lobbyFactionGos[i].GetComponentsInChildren<Button>();

                // The first two buttons in the row's hierarchy order are taken as swap and kick;
                // every later button is made non-interactable below when faction settings are
                // locked.
                swapBtns[i] = swapkickBtns[0];
                kickBtns[i] = swapkickBtns[1];

                // A per-iteration copy: without it the lambdas would all capture the single loop
                // variable i and see its final value.
                int index = i;
                swapkickBtns[0].onClick.AddListener(() => OnSwap(index));
                swapkickBtns[1].onClick.AddListener(() => OnKick(index));

                customizedFactionData[i] = currentMap.factions[i];

                // Without map teams every slot starts at team 0, which TeamChooser shows as "-".
                if (currentMap.teams != null)
                {
                    teams[i] = currentMap.teams[i];
                }

                for (int k = 2; k < swapkickBtns.Length; k++)
                {
                    swapkickBtns[k].interactable = !currentMap.lockFactionSettings;
                }

                Image[] images = lobbyFactionGos[i].GetComponentsInChildren<Image>();
                // The second-to-last Image in the row gets the team-colour material chosen by the
                // slot's map colour index.
                images[images.Length - 2].material = teamColors[currentMap.factions[i].color];
            }
        }


    }

    protected virtual void OnDestroy()
    {
        // Destroying the rows also destroys their choosers, whose OnDestroy removes them from
        // OnUpdateLobby.
        if (lobbyFactionGos != null)
        {
            for (int i = 0; i < lobbyFactionGos.Length; i++)
            {
                Destroy(lobbyFactionGos[i]);
            }

            lobbyFactionGos = null;
        }

        if (menuCtrl)
        {
            if (leaveGameCall != null)
            {
                menuCtrl.backButton.onClick.RemoveListener(leaveGameCall);
            }

            if (startGameCall != null)
            {
                menuCtrl.forwardButton.onClick.RemoveListener(startGameCall);
            }

        }

        if (mapHandler)
        {
            for (int i = 0; i < mapHandler.mapDifficulty.Length; i++)
            {
                mapHandler.mapDifficulty[i].onValueChanged.RemoveAllListeners();
            }
        }
    }

    protected virtual void OnMapDifficultyChanged()
    {
        // Toggles are matched to Difficulty by position: the first one that is on sets difficulty
        // to its index, and if none is on the previous value stays.
        for (int i = 0; i < mapHandler.mapDifficulty.Length; i++)
        {
            if (mapHandler.mapDifficulty[i].isOn)
            {
                difficulty = (Difficulty)i;
                break;
            }
        }
    }

    protected virtual void OnStartAsNeutralChanged()
    {
        // Reads isOn so the stored state always matches the toggle.
        startAsNeutral = mapHandler.startAsNeutral.isOn;
    }

    public virtual void OnPropertyChanged(string property, int index, int value)
    {
        // Out-of-range slots are logged and ignored.
        if (index >= customizedFactionData.Length)
        {
            Debug.LogError(index);
            return;
        }

        // With locked settings every change is dropped, and UpdateLobby is not called.
        if (currentMap.lockFactionSettings)
        {
            return;
        }
        else
        {
            // value is the click direction from PropertyChooser, +1 or -1, passed on to the
            // matching New method.
            if (property == "SlotState")
            {
                customizedFactionData[index].type = NewType(index, value);
            }
            else if (property == "Civilization")
            {
            }
            else if (property == "Magic")
            {
                customizedFactionData[index].magic = NewMagic(index, value);
            }
            else if (property == "Character")
            {
                customizedFactionData[index].character = NewChar(index, value);
            }
            else if (property == "Team")
            {
                teams[index] = NewTeam(index, value);
            }
        }

        UpdateLobby();
    }

    protected FactionType NewType(int index, int dir)
    {

        // Cycles forward from Human to AI_Hard, wrapping at either end; this assumes the types sit
        // in that order (Neutral follows AI_Hard).
        FactionType newType = (FactionType)((int)customizedFactionData[index].type + dir);

        if (newType > FactionType.AI_Hard)
        {
            newType = FactionType.Human;
        }
        else if (newType < FactionType.Human)
        {
            newType = FactionType.AI_Hard;
        }

        return newType;
    }

    protected string NewChar(int index, int dir)
    {
        // IndexOf gives -1 for a character missing from the list, and Max turns that into 0
        // ("---"). Wrap example with 4 options: index 3 plus 1 gives 4, which becomes 0; index 0
        // minus 1 gives -1, which becomes 3.
        int i = Mathf.Max(characterOptions.IndexOf(customizedFactionData[index].character), 0) + dir;

        if (i == -1)
        {
            i = characterOptions.Count - 1;
        }
        else if (i >= characterOptions.Count)
        {
            i = 0;
        }

        return characterOptions[i];
    }

    protected MagicSchool NewMagic(int index, int dir)
    {
        MagicSchool newMagic = (MagicSchool)((int)customizedFactionData[index].magic + dir);

        // Wraps at both ends: past Death to Random, below Random to Death.
        if (newMagic < 0)
        {
            newMagic = MagicSchool.Death;
        }
        else if (newMagic > MagicSchool.Death)
        {
            newMagic = MagicSchool.Random;
        }

        return newMagic;
    }

    protected int NewTeam(int index, int dir)
    {
        int team = teams[index] + dir;
        // Team numbers run from 0 (no team) up to half the occupied slots, rounded down; with 5
        // occupied slots maxTeams is 2, so repeated +1 clicks go 0, 1, 2, 0.
        int maxTeams = customizedFactionData.Count(f => f.type != FactionType.None) / 2;

        if (team > maxTeams)
        {
            team = 0;
        }
        else if (team < 0)
        {
            team = maxTeams;
        }

        return team;

    }

    #region swap and kick

    public virtual bool CanSwap(int from, int to)
    {
        // && binds tighter than ||, so unlocked settings allow any swap, while locked settings
        // allow only a move to a different Human slot.
        return from != to && customizedFactionData[to].type == FactionType.Human && currentMap.lockFactionSettings || !currentMap.lockFactionSettings;
    }

    protected virtual void OnSwap(int index)
    {
        int localFactionId = Faction.localFactionId;

        if (CanSwap(localFactionId, index))
        {
            // Type, character and magic trade places with the target slot only when settings are
            // unlocked, and team numbers stay with the slots either way. In both cases the player
            // then takes over the target slot.
            if (!currentMap.lockFactionSettings)
            {
                Misc.SwapValues(ref customizedFactionData[index].type, ref customizedFactionData[localFactionId].type);
                Misc.SwapValues(ref customizedFactionData[index].character, ref customizedFactionData[localFactionId].character);
                Misc.SwapValues(ref customizedFactionData[index].magic, ref customizedFactionData[localFactionId].magic);
            }

            Faction.localFactionId = index;
            UpdateLobby();
        }
    }

    protected virtual void OnKick(int index)
    {
        // Every type ordered at or after AI_Easy is turned back into an open Human slot;
        // UpdateLobby shows the kick button only for those types.
        if (customizedFactionData[index].type >= FactionType.AI_Easy)
        {
            customizedFactionData[index].type = FactionType.Human;
            UpdateLobby();
        }
    }

    #endregion swap and kick

    protected virtual void UpdateLobby()
    {
        for (int i = 0; i < lobbyFactionGos.Length; i++)
        {
            if (lobbyFactionGos[i] != null)
            {
                //activates editable fields for human players
                for (int c = 1; c < lobbyFactionGos[i].transform.childCount-2; c++)
                {
                    // Children 2 and 3 are always shown. Every other child from 1 up to the
                    // third-last is shown only on the local player's Human slot or on an
                    // AI-or-later slot; with 7 children, c runs from 1 to 4.
                    lobbyFactionGos[i].transform.GetChild(c).gameObject.SetActive(c == 2 || c == 3 || (customizedFactionData[i].type == FactionType.Human && (Faction.localFactionId == i) || customizedFactionData[i].type >= FactionType.AI_Easy));
                }

                string name;

                // Labels: "Me" for the local slot, a localized "<Empty>" for other Human slots,
                // otherwise the localized type name.
                if (Faction.localFactionId == i)
                {
                    name = "Me";
                }
                else
                {
                    if (customizedFactionData[i].type == FactionType.Human)
                    {
                        name = "<" + TextTable.getValue("Empty") + ">";
                    }
                    else
                    {
                        name = TextTable.getValue(customizedFactionData[i].type.ToString());
                    }
                }

                lobbyFactionGos[i].GetComponentInChildren<Text>(true).text = name;
                kickBtns[i].gameObject.SetActive(customizedFactionData[i].type >= FactionType.AI_Easy);
                // The local row hides its own swap button, so the player cannot pick their own
                // slot as a swap target.
                swapBtns[i].gameObject.SetActive(!(i == Faction.localFactionId));
            }
        }

        // This side acts as host when no network session is active or when this object has
        // authority.
        OnUpdateLobby?.Invoke(currentMap, customizedFactionData, !NetworkManagerLOA.Room.isNetworkActive || hasAuthority, teams);
    }

    protected virtual void LeaveGame()
    {
        // Destroying this object runs OnDestroy, which removes the rows and the button listeners.
        Destroy(gameObject);
    }

    protected virtual void StartGame()
    {
        menuCtrl.uiAudioSource.PlayOneShot(gameStartSfx);
        // World.data is set before the scene load coroutine starts.
        ApplyLobbyData();
        StartCoroutine(menuCtrl.LoadScene(1));
    }

    protected void ApplyLobbyData()
    {
        for (int i = 0; i < currentMap.factions.Length; i++)
        {
            // None slots keep their map data; only occupied slots take the lobby values.
            if (currentMap.factions[i].type == FactionType.None)
            {
                continue;
            }

            currentMap.factions[i].type = customizedFactionData[i].type;
            currentMap.factions[i].civilization = customizedFactionData[i].civilization;
            currentMap.factions[i].magic = customizedFactionData[i].magic;
            currentMap.factions[i].character = customizedFactionData[i].character;
        }

        // The map now holds a reference to the lobby's teams array, not a copy.
        currentMap.teams = teams;
        currentMap.difficulty = difficulty;
        currentMap.startAsNeutral = startAsNeutral;
        World.data = FileManager.CreateUnifiedData(currentMap);
    }

    public virtual int GetFreeSlot(int forPlayer)
    {
        for (int i = 0; i < customizedFactionData.Length; i++)
        {
            if (customizedFactionData[i].type == FactionType.Human)
            {
                return i;
            }
        }

        return -1;
    }
}
