/*
 * Runs the main menu, which is drawn as a book whose pages are GameObjects switched on and off.
 * Awake loads texts, sprites and prototypes into static stores, then clears its own references to
 * the source assets. It also spawns a network manager that persists across scenes when six defines
 * are present and none exists yet. TurnPage and Back look at which page object is active to decide
 * where to go next, so the active flags are the navigation state. The World.isMultiplayer and
 * World.isEditMode flags chosen on the first page later steer Back and SetViewToLobby. The
 * notification and questionnaire windows are reused, and their button listeners are cleared before
 * each use.
 */
using Mirror;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class MenuController : MonoBehaviour
{
    [SerializeField]
    private SpriteDatabase allIcons;

    [SerializeField]
    private SpriteDatabase allPortraits;

    [SerializeField]
    private SpriteDatabase pathmaps;

    [SerializeField]
    private TextAsset textTable;

    [SerializeField]
    private TextAsset[] defines;

    public RectTransform loadingProgress;

    public AudioSource uiAudioSource;
    public AudioClip clickSfx;
    [SerializeField]
    private AudioClip pageFlipSfx;
    [SerializeField]
    private AudioClip closeBookSfx;

    [SerializeField]
    private Text gameVersion;
    [SerializeField]
    private GameObject notificationWindow;
    [SerializeField]
    private GameObject questionareWindow;
    [SerializeField]
    private Dropdown languageOptions;

    public Transform lobbyContainer;
    public Button refreshButton;

    public InputField lobbyName;
    [SerializeField]
    private GameObject links;

    [Header("Menu Navigation")]
    public GameObject closedBook;
    public GameObject openBook;
    public Button backButton;
    public Button forwardButton;

    [Header("Page 1")]
    [SerializeField]
    private GameObject singleplayer;
    [SerializeField]
    private GameObject multiplayer;
    [SerializeField]
    private GameObject editor;
    [SerializeField]
    private GameObject preferences;
    [SerializeField]
    private GameObject creditsLeft;
    [SerializeField]
    private GameObject creditsRight;

    [Header("Page 2")]
    [SerializeField]
    private GameObject lobbyLeft;
    [SerializeField]
    private GameObject lobbyRight;
    [SerializeField]
    private ChatBehavior chat;
    public GameObject chooseMap;
    [SerializeField]
    private GameObject loadGame;
    [SerializeField]
    private GameObject networkJoinLobby;
    [SerializeField]
    private GameObject mapEdit;
    [SerializeField]
    private GameObject cmpEditLeft;
    [SerializeField]
    private GameObject cmpEditRight;

    /// <summary>
    /// Full height of the loading bar, captured when loading starts; each frame the bar's height is
    /// this value times the load progress.
    /// </summary>
    private float deltaSizeY;

    private void Awake()
    {
        // Unity ignores targetFrameRate while vSyncCount is above zero, so vSync is turned off
        // first for the 60 fps cap to apply.
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = 60;
        TextTable.LoadTexts(textTable);
        SpriteStore.LoadIcons(allIcons);
        // Clears this component's reference once the icons are passed to SpriteStore; nothing in
        // this class reads the field again.
        allIcons = null;
        SpriteStore.LoadPortraits(allPortraits);
        allPortraits = null;
        FileManager.CreateDirectories();
        Prototypes.LoadPrototypes(defines, pathmaps);

        // check if defines = 6
        if (defines.Length == 6)
        {
            // Checked against null because the spawned manager survives scene loads through
            // DontDestroyOnLoad; returning to this scene must not create a second one.
            if (NetworkManagerLOA.Room == null)
            {
                // Load NetworkingManager
                DontDestroyOnLoad(Instantiate(Resources.Load<GameObject>("NetworkManager")));
            }
        }

        // Clears any earlier save so LoadScene's check does not pass on a save left over from a
        // previous session.
        World.save = null;
        defines = null;
        pathmaps = null;
    }

    private void Start()
    {
        languageOptions.AddOptions(TextTable.GetLanguageOptions());
        // Sets the initial choice without notify, so the dropdown's change listeners do not run
        // during startup.
        languageOptions.SetValueWithoutNotify(TextTable.GetLanguageIndex());
        gameVersion.text = "v" + Application.version;

        // Subscribes to a static event and is balanced by the unsubscribe in OnDestroy, so a
        // destroyed menu is not called after the scene changes.
        NetworkManagerLOA.OnClientDisconnected += OnDisconnect;
    }

    private void OnDestroy()
    {
        NetworkManagerLOA.OnClientDisconnected -= OnDisconnect;
    }

    private void OnDisconnect()
    {
        // Whatever page was showing, this leaves the book open on the multiplayer page with every
        // other page and the chat hidden.
        closedBook.SetActive(false);
        openBook.SetActive(true);
        multiplayer.SetActive(true);
        chat.gameObject.SetActive(false);
        lobbyLeft.SetActive(false);
        lobbyRight.SetActive(false);
        chooseMap.SetActive(false);
        networkJoinLobby.SetActive(false);
        preferences.SetActive(false);
        editor.SetActive(false);
        singleplayer.SetActive(false);
        loadGame.SetActive(false);
        singleplayer.SetActive(false);
        creditsLeft.SetActive(false);
        creditsRight.SetActive(false);
        mapEdit.SetActive(false);
        cmpEditLeft.SetActive(false);
        cmpEditRight.SetActive(false);
        forwardButton.gameObject.SetActive(false);
    }

    public void Exit()
    {
        Application.Quit();
    }

    public void ToggleFullscreenMode(Toggle toggle)
    {
        Screen.fullScreen = toggle.isOn;
    }

    public void ChangeLanguage()
    {
        ShowNotification(TextTable.getValue("RestartNotification"), "OK");
        // Saves the option's display text rather than its index, so the stored value depends on
        // the labels from TextTable.
        PlayerPrefs.SetString("Language", languageOptions.options[languageOptions.value].text);
    }

    /// <summary>
    /// The window is expected to contain at least two Text children: the first is the message and
    /// the second is the label inside the button. A null buttonText makes the button
    /// non-interactable, so the message cannot be dismissed until code hides it.
    /// </summary>
    public void ShowNotification(string messageText, string buttonText = null, Action<Button> onBtnClicked = null)
    {
        notificationWindow.SetActive(true);

        // The window is activated first because GetComponentsInChildren skips inactive objects;
        // otherwise the lookup could find no texts.
        Text[] texts = notificationWindow.GetComponentsInChildren<Text>();
        texts[0].text = messageText;

        Button btn = texts[1].transform.parent.GetComponent<Button>();
        btn.interactable = (buttonText != null);
        // Removes old listeners first so a callback from an earlier notification cannot fire on
        // this click.
        btn.onClick.RemoveAllListeners();

        if (onBtnClicked != null)
            btn.onClick.AddListener(delegate { onBtnClicked.Invoke(btn); });
        texts[1].text = buttonText;
    }

    public void HideNotification()
    {
        // Passes includeInactive so the button is found even when the window is already hidden.
        Button button = notificationWindow.GetComponentInChildren<Button>(true);
        button.onClick.RemoveAllListeners();
        notificationWindow.SetActive(false);
    }
    public void DisableNotification()
    {
        Button button = notificationWindow.GetComponentInChildren<Button>(true);
        // Leaves the window visible but stops the button from being clicked.
        button.interactable = false;
    }
    public void ShowQuestionare(string messageText, Action<Button> onBtnClicked = null)
    {
        questionareWindow.SetActive(true);

        // Only the first button found gets the callback and has its listeners cleared; any other
        // buttons in the window are left as they are.
        Button btn = questionareWindow.GetComponentsInChildren<Button>()[0];
        btn.onClick.RemoveAllListeners();

        if (onBtnClicked != null)
            btn.onClick.AddListener(delegate { onBtnClicked.Invoke(btn); });
    }

    /// <summary>
    /// The meaning of i depends on the page currently shown, checked in order: closed book,
    /// singleplayer, multiplayer, editor. For example, i = 2 on the closed book opens the editor
    /// with isEditMode true, while i = 2 on the singleplayer page opens the map choice for a new
    /// game.
    /// </summary>
    public void TurnPage(int i)
    {
        Camera.main.GetComponent<AudioSource>().PlayOneShot(pageFlipSfx);
        // Hidden on every turn; only the map-editor branch shows it again.
        forwardButton.gameObject.SetActive(false);
        if (closedBook.activeSelf)
        {
            // set book open
            closedBook.SetActive(false);
            openBook.SetActive(true);
            links.SetActive(false);

            // go to selected page : 0 ==> singleplayer, 1 ==> multiplayer, 2 ==> editor, 3==>preferences, 4 credits
            if (i == 0)
            {
                // These flags persist after the page turn; Back and SetViewToLobby read
                // isMultiplayer later. Preferences and credits leave both flags unchanged.
                World.isMultiplayer = false;
                World.isEditMode = false;
                singleplayer.SetActive(true);
            }
            else if (i == 1)
            {
                World.isMultiplayer = true;
                World.isEditMode = false;
                multiplayer.SetActive(true);
            }
            else if (i == 2)
            {
                World.isMultiplayer = false;
                World.isEditMode = true;
                editor.SetActive(true);
            }
            else if (i == 3)
            {
                preferences.SetActive(true);
            }
            else if (i == 4)
            {
                creditsLeft.SetActive(true);
                creditsRight.SetActive(true);
            }
        }
        else if (singleplayer.activeSelf)
        {
            singleplayer.SetActive(false);
            // selected : new game
            if (i == 2)
            {
                lobbyLeft.SetActive(true);
                lobbyRight.SetActive(true);
                chooseMap.SetActive(true);
                chat.gameObject.SetActive(false);
                // The shared lobby name field is hidden in single player; the multiplayer branches
                // show it and move it under their page.
                lobbyName.gameObject.SetActive(false);
            }
            // load game
            else if (i == 3)
            {
                loadGame.SetActive(true);
            }

        }
        else if (multiplayer.activeSelf)
        {
            multiplayer.SetActive(false);

            // join lobby
            if (i == 0)
            {
                if (NetworkManagerLOA.Room.Lan)
                {

                    // In LAN mode the client connects straight to the local machine instead of
                    // listing Steam lobbies.
                    NetworkManagerLOA.Room.networkAddress = "localhost";

                    NetworkManagerLOA.Room.StartClient();

                }

                else
                {
                    networkJoinLobby.SetActive(true);

                    FindObjectOfType<SteamLobby>().RefreshLobbyList();
                }
            }
            // lobby host
            else if (i == 1)
            {

                lobbyLeft.SetActive(true);
                lobbyRight.SetActive(true);
                chooseMap.SetActive(true);
                chat.gameObject.SetActive(false);

                lobbyName.gameObject.SetActive(true);
                // The same InputField is moved under whichever page is showing, either chooseMap
                // or loadGame, so it appears on that page.
                lobbyName.transform.SetParent(chooseMap.transform);

                // Default lobby name: a persona name P becomes "P's Game".
                lobbyName.text = SteamFriends.GetPersonaName() + "'s Game";
            }
            else if (i == 2)
            {
                loadGame.SetActive(true);
                lobbyName.gameObject.SetActive(true);
                lobbyName.transform.SetParent(loadGame.transform);
                lobbyName.text = SteamFriends.GetPersonaName() + "'s Game";

            }
        }
        // editor mode
        else if (editor.activeSelf)
        {
            editor.SetActive(false);

            if (i == 0)
            {
                mapEdit.SetActive(true);
                lobbyRight.SetActive(true);
                forwardButton.gameObject.SetActive(true);
            }
            // component editor
            else if (i == 1)
            {
                cmpEditLeft.SetActive(true);
                cmpEditRight.SetActive(true);
            }

        }
    }

    /// <summary>
    /// Steps back one level; only the first branch whose page is active runs. It plays the
    /// close-book sound when the book was closed and the page-flip sound otherwise.
    /// </summary>
    public void Back()
    {
        forwardButton.gameObject.SetActive(false);
        bool bookClosed = false;
        // closed book
        if ((singleplayer && singleplayer.activeSelf) || (multiplayer && multiplayer.activeSelf) || (editor && editor.activeSelf) || preferences.activeSelf || creditsLeft.activeSelf)
        {
            closedBook.SetActive(true);
            openBook.SetActive(false);
            singleplayer.SetActive(false);
            multiplayer.SetActive(false);
            lobbyLeft.SetActive(false);
            lobbyRight.SetActive(false);
            preferences.SetActive(false);
            creditsLeft.SetActive(false);
            creditsRight.SetActive(false);
            editor.SetActive(false);
            bookClosed = true;
            links.SetActive(true);
        }
        // network-join-lobby ==> multiplayer
        else if (networkJoinLobby.activeSelf)
        {
            networkJoinLobby.SetActive(false);
            multiplayer.SetActive(true);
        }

        // chooseMap ==> singleplayer/multiplayer
        else if (lobbyLeft.activeSelf && chooseMap.activeSelf)
        {
            // Returns to the page that led to the map choice, chosen from the mode flag set when
            // the book was opened.
            if (!World.isMultiplayer)
            {
                singleplayer.SetActive(true);
            }
            else
            {
                multiplayer.SetActive(true);
            }
            lobbyLeft.SetActive(false);
            lobbyRight.SetActive(false);
            chooseMap.SetActive(false);
        }
        else if (lobbyLeft.activeSelf)
        {
            // In the lobby view without the map choice, single player shows the map choice again
            // with the forward button; in multiplayer nothing changes, but the flip sound still
            // plays.
            if (!World.isMultiplayer)
            {
                chooseMap.SetActive(true);
                forwardButton.gameObject.SetActive(true);
            }


        }
        else if (loadGame.activeSelf)
        {
            forwardButton.gameObject.SetActive(false);

            // load game
            if (!World.isMultiplayer)
                singleplayer.SetActive(true);
            else
                multiplayer.SetActive(true);
            loadGame.SetActive(false);
        }
        else if (mapEdit.activeSelf || cmpEditLeft.activeSelf)
        {
            // Both editors return to the editor page; lobbyRight is hidden too because the map
            // editor shows it.
            editor.SetActive(true);
            mapEdit.SetActive(false);
            lobbyRight.SetActive(false);
            cmpEditLeft.SetActive(false);
            cmpEditRight.SetActive(false);
        }
        if (bookClosed)
            Camera.main.GetComponent<AudioSource>().PlayOneShot(closeBookSfx);
        else
            Camera.main.GetComponent<AudioSource>().PlayOneShot(pageFlipSfx);
    }

    public void ResetTutorial()
    {
        PlayerPrefs.SetInt("Tutorial", 0);
    }



    public void Forward()
    {
        // Plays the flip sound only when no LobbyController exists in the scene.
        if (!FindObjectOfType<LobbyController>())
        {
            uiAudioSource.PlayOneShot(pageFlipSfx);
        }
    }

    public void SetViewToLobby()
    {
        // Shows the lobby panels and hides every page, whichever one was active before.
        lobbyLeft.SetActive(true);
        lobbyRight.SetActive(true);
        openBook.SetActive(true);
        chooseMap.SetActive(false);
        networkJoinLobby.SetActive(false);
        closedBook.SetActive(false);
        preferences.SetActive(false);
        editor.SetActive(false);
        multiplayer.SetActive(false);
        singleplayer.SetActive(false);
        loadGame.SetActive(false);
        singleplayer.SetActive(false);
        creditsLeft.SetActive(false);
        creditsRight.SetActive(false);
        mapEdit.SetActive(false);
        cmpEditLeft.SetActive(false);
        cmpEditRight.SetActive(false);

        //corrosponding to selectable options : multiplayer/singleplayer : true 
        chat.gameObject.SetActive(World.isMultiplayer);
    }

    /// <summary>
    /// A coroutine, so it must be started with StartCoroutine. It loads only when there is world
    /// data, a save or edit mode; otherwise it ends without loading.
    /// </summary>
    public IEnumerator LoadScene(int index)
    {
        bool check = false;
        
        
        if (World.data != null || World.save != null || World.isEditMode) {
            check = true;
        }

        if(check)
        {
            openBook.SetActive(false);
            loadingProgress.parent.gameObject.SetActive(true);
            AsyncOperation op = SceneManager.LoadSceneAsync(index);
            deltaSizeY = loadingProgress.sizeDelta.y;
            while (!op.isDone)
            {
                // An async load reports progress that stops at 0.9 until the scene activates, so
                // dividing by 0.9 maps it to 0..1. For example, a progress of 0.45 gives 0.5, and
                // the bar is at half height.
                float progress = Mathf.Clamp01(op.progress / 0.9f);
                loadingProgress.sizeDelta = new Vector3(loadingProgress.sizeDelta.x, deltaSizeY * progress);
                // Waits one frame before updating the bar again.
                yield return null;
            }
        }
    }
}
