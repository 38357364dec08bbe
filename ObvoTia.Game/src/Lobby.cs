/*
 * Drives the pre-race lobby screen. It mirrors the party's drivers into a fixed set of slot
 * elements, shows the chosen track's preview and online code, and exposes host-only controls for
 * launching, visibility, track choice and adding zombie players. Party events subscribed in Start
 * feed OnPlayerListUpdate, OnReadyStateChange, UpdateDriver and SetTrack, while OnEnable rebuilds
 * the slot map from the current player list each time the screen opens. Update scales the panel in
 * and out. isParalyzed, which the slot elements also read, stays true until the panel has fully
 * grown and makes the back button and slot selection ignore input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Lobby : MonoBehaviour
{
    public FileBrowserWindow fileBrowser;
    public Button backButton;
    public FrontEnd frontEnd;
    public Button startButton;
    public Sprite startReadyIcon;
    public Sprite startNotReadyIcon;
    public Button addZombieButton;
    public Button visibilityButton;
    public Sprite publicVisibilityButton;
    public Sprite noVisibilityButton;
    public Button mapButton;
    public Image previewImage;
    public Image loadingImage;
    public Slider downloadSlider;
    public FrontEndCustomizeButton customizeButton;

    public GameObject codeContainer;
    public TextMeshProUGUI codeText;

    public List<LobbyPlayerElement> playerElements = new List<LobbyPlayerElement>();
    /// <summary>
    /// Maps each shown driver to the slot it occupies. A slot in this map has been Filled, and
    /// removing its driver Empties it again.
    /// </summary>
    private Dictionary<Driver, LobbyPlayerElement> lobbyPlayers = new Dictionary<Driver, LobbyPlayerElement>();
    private RectTransform rt;
    /// <summary>
    /// Set when the launch signal is sent and reset only in OnEnable, so the start button stays
    /// dead for the rest of this lobby visit.
    /// </summary>
    private bool isLaunching;
    /// <summary>
    /// Set by the back button so Update shrinks the panel and keeps it paralyzed until it is
    /// deactivated.
    /// </summary>
    private bool isBeingDisabled;
    /// <summary>
    /// True while the panel opens, closes or yields to customization. Update clears it only once
    /// the scale has reached 1.
    /// </summary>
    public bool isParalyzed
    {
        get;
        private set;
    }
    /// <summary>
    /// The panel's uniform scale, animated between 0 and 1 by Update.
    /// </summary>
    private float sizeDelta;
    /// <summary>
    /// Overwritten in Awake with the image's layout size, which is the target of the grow tween in
    /// SetTrack.
    /// </summary>
    private Vector2 previewImageSize = new Vector2(256f, 256f);

    private void Awake()
    {
        rt = GetComponent<RectTransform>();
        // Ignored while paralyzed. It flags the panel to shrink, leaves the party, then runs the
        // front end's transition to the RACE state and deactivates the lobby when that finishes.
        backButton?.onClick.AddListener(delegate
        {
            if (isParalyzed)
            {
                return;
            }

            SoundPlayer.Play("sfx_ui_previous", SoundPlayer.EChannelType.SFX);
            isBeingDisabled = true;
            isParalyzed = true;
            Game.party.LeaveParty();
            StartCoroutine(frontEnd.AnimateTransition(FrontEnd.EState.RACE, delegate { gameObject.SetActive(false); }));
        });

        mapButton.onClick.AddListener(delegate
        {
            if (Game.network.IsMaster)
            {
                OpenFileManager();
            }
        });

        startButton.onClick.AddListener(delegate
        {
            // Host-only, as UpdateCanLaunchState leaves the button non-interactable for clients,
            // which the StartGame input's Invoke does not check. isLaunching blocks a second launch
            // while this one is going.
            if (!isLaunching && Game.network.IsMaster && Game.party.IsReadyToLaunch())
            {
                isLaunching = true;
                Game.network.SendLaunchSignal();
                TrackMaster.LaunchFromMemory();
            }
        });

        // Toggles based on the current IsPublic. The button sprite is refreshed every frame in
        // Update rather than here.
        visibilityButton.onClick.AddListener(delegate
        {
            if (Game.party.IsPublic)
            {
                Game.network.DisableLobbyBroadcasting();
            }
            else
            {
                Game.network.EnableLobbyBroadcasting();
            }
        });

        // maxPlayers drops by one for each slot the host closes in LobbyPlayerElement.Submit. With
        // a max of 4 and one slot closed, a zombie is added only while fewer than 3 players exist.
        addZombieButton.onClick.AddListener(delegate
        {
            if (Game.network.IsMaster && Game.i.Players.Count < Game.party.maxPlayers)
            {
                Game.i.AddZombiePlayer();
            }
        });

        // Captured before any SetTrack call zeroes the size.
        previewImageSize = previewImage.rectTransform.sizeDelta;
    }

    public void OpenFileManager()
    {
        fileBrowser.Open(FileBrowserWindow.EMode.SELECT);
    }

    /// <summary>
    /// Reached from the party's OnTrackChange event and from OnEnable. A null file leaves the
    /// previous preview in place.
    /// </summary>
    private void SetTrack(Disk.TrackFile file)
    {
        LowDebug.Log("Refreshing lobby track with file " + (file == null ? "NULL" : file.ToString()));
        if (file == null)
        {
            return;
        }

        // Zeroing the size first makes the preview grow from nothing to its layout size over 0.5
        // s. The sprite comes from the party, not from the file.
        previewImage.rectTransform.sizeDelta = Vector2.zero;
        previewImage.rectTransform.DOSizeDelta(previewImageSize, 0.5f);
        previewImage.sprite = Game.party.TrackSprite;
        previewImage.color = Color.white;
        LowDebug.Log($"Set sprite to {Game.party.TrackSprite.GetHashCode()}");
        // The code panel is shown only for tracks that have an online id.
        if (TrackMaster.HasOnlineId(file.track))
        {
            codeText.text = ContentServerHTTPClient.AlphaCodeToDocomoRichText(file.track.onlineID);
            codeContainer.SetActive(true);
        }
        else
        {
            codeContainer.SetActive(false);
        }
    }

    private void UpdateDriver(Driver driver)
    {
        // A driver event can arrive before the list update for that driver. Registering the driver
        // first keeps the indexer below from throwing.
        if (!lobbyPlayers.ContainsKey(driver))
        {
            OnPlayerListUpdate(new Driver[] { driver }, Array.Empty<Driver>());
        }

        lobbyPlayers[driver].UpdateDisplay(driver, Game.party.GetReadyState(driver));

        if (driver.IsLocal)
        {
            customizeButton?.UpdateVisual();
        }
    }

    /// <summary>
    /// The subscriptions are made once in Start and survive disable and enable, so they are removed
    /// only here.
    /// </summary>
    private void OnDestroy()
    {
        Game.party.OnPlayerListUpdate -= OnPlayerListUpdate;
        Game.party.OnReadyStateChange -= OnReadyStateChange;
        Game.party.OnTrackChange -= SetTrack;
        Game.party.OnPlayerUpdate -= UpdateDriver;
    }

    private void OnEnable()
    {
        isParalyzed = true;
        isLaunching = false;
        isBeingDisabled = false;
        sizeDelta = 0f;
        // The preview stays transparent until SetTrack assigns a sprite.
        previewImage.color = new Color(0f, 0f, 0f, 0f);
        foreach (LobbyPlayerElement element in playerElements)
        {
            element.Empty();
        }

        // Clients get no zombie or visibility controls and a non-interactable start button.
        if (Game.network.IsMaster)
        {
            addZombieButton.gameObject.SetActive(true);
            visibilityButton.gameObject.SetActive(true);
        }
        else
        {
            startButton.interactable = false;
            addZombieButton.gameObject.SetActive(false);
            visibilityButton.gameObject.SetActive(false);
        }

        // Rebuild from scratch: every slot has just been emptied, the map is cleared, and every
        // current player is re-added as a new driver.
        lobbyPlayers.Clear();

        List<Driver> drivers = Game.i.Players;

        // After a race, players are ordered by ascending finishing position, so slot order follows
        // the standings.
        if (Game.i.isInGame)
        {
            drivers.Sort((Driver a, Driver b) => Game.race.GetPositionOf(a).CompareTo(Game.race.GetPositionOf(b)));
        }

        OnPlayerListUpdate(drivers, Array.Empty<Driver>());

        LowDebug.Log($"Entering lobby! Setting track to the download memory track if we have one (do we? {Game.network.downloadedMemoryTrack != null})");
        if (Game.network.downloadedMemoryTrack != null)
        {
            SetTrack(Game.network.downloadedMemoryTrack);
        }

        // Gives gamepad navigation a starting point on the first slot.
        EventSystem.current.SetSelectedGameObject(playerElements[0].gameObject);
    }

    // Start is called before the first frame update
    private void Start()
    {
        Debug.Log("Registering SetTrack on party " + Game.party.GetHashCode());
        // Subscribing in Start rather than OnEnable means handlers stay attached while the lobby
        // is inactive.
        Game.party.OnPlayerListUpdate += OnPlayerListUpdate;
        Game.party.OnReadyStateChange += OnReadyStateChange;
        Game.party.OnTrackChange += SetTrack;
        Game.party.OnPlayerUpdate += UpdateDriver;
    }

    /// <summary>
    /// Removals run first so that slots freed in the same call can be reused by new drivers.
    /// </summary>
    private void OnPlayerListUpdate(IEnumerable<Driver> newDrivers, IEnumerable<Driver> deadDrivers)
    {
        LowDebug.Log($"LOBBY Player list was changed! {newDrivers.Count()} new drivers and {deadDrivers.Count()} dead drivers!");
        // The "next" sound and a horn play only if drivers were added and no known driver was
        // removed. Otherwise, including an empty call, the "previous" sound plays.
        bool playSound = newDrivers.Count() > 0;
        Driver last = null;
        foreach (Driver driver in deadDrivers)
        {
            if (lobbyPlayers.ContainsKey(driver))
            {
                lobbyPlayers[driver].Empty();
                lobbyPlayers.Remove(driver);

                playSound = false;
            }

            LowDebug.Log($"LOBBY Removed dead driver from lobby: {driver.playerName} of ID {driver.id}");
        }

        foreach (Driver newDriver in newDrivers)
        {
            // Each new driver takes the first slot that is empty and not closed by the host.
            LobbyPlayerElement element = playerElements.Find((LobbyPlayerElement o) => o.IsEmpty() && !o.IsDisabled());

            lobbyPlayers[newDriver] = element;
            lobbyPlayers[newDriver].Fill();
            // Local drivers show as ready at once. Remote ones show the loading icon until a ready
            // state arrives.
            lobbyPlayers[newDriver].UpdateDisplay(newDriver, !newDriver.IsRemote);

            last = newDriver;

            LowDebug.Log($"LOBBY Registering new driver: {newDriver.playerName} (ID {newDriver.id})");
        }

        UpdateCanLaunchState();

        if (playSound)
        {
            SoundPlayer.Play("sfx_ui_next", SoundPlayer.EChannelType.SFX);
            // Plays the horn of the last driver added in this call, at volume 0.4.
            SoundPlayer.Play("sfx_horn_" + last.horn, SoundPlayer.EChannelType.SFX, 0.4f);
        }
        else
        {
            SoundPlayer.Play("sfx_ui_previous", SoundPlayer.EChannelType.SFX);
        }
    }

    private void OnReadyStateChange(Driver driver, bool readyState)
    {
        if (!lobbyPlayers.ContainsKey(driver))
        {
            OnPlayerListUpdate(new Driver[] { driver }, Array.Empty<Driver>());
        }

        // Fill runs again so a slot that was emptied meanwhile is restored to its normal colour.
        lobbyPlayers[driver].Fill();
        lobbyPlayers[driver].UpdateDisplay(driver, readyState);
        UpdateCanLaunchState();
    }

    /// <summary>
    /// The sprite shows readiness to everyone, but only the host can press the button, and not
    /// after a launch has started.
    /// </summary>
    private void UpdateCanLaunchState()
    {
        if (Game.party.IsReadyToLaunch())
        {
            startButton.image.sprite = startReadyIcon;
            startButton.interactable = (!isLaunching && Game.network.IsMaster);
            return;
        }

        startButton.image.sprite = startNotReadyIcon;
        startButton.interactable = false;
    }

    // Update is called once per frame
    private void Update()
    {
        // The panel shrinks while closing or while the front end is customizing, and stays
        // paralyzed throughout.
        if (isBeingDisabled || frontEnd && frontEnd.IsCustomizing)
        {
            if (sizeDelta > 0f)
            {
                // The scale falls by transitionSpeed per second, so a full shrink takes
                // 1/transitionSpeed seconds. One step may pass below zero before the next frame
                // clamps it.
                sizeDelta -= Time.deltaTime * FrontEnd.transitionSpeed;
            }
            else
            {
                sizeDelta = 0f;
            }

            isParalyzed = true;
        }
        else
        {
            if (sizeDelta < 1f)
            {
                sizeDelta += Time.deltaTime * FrontEnd.transitionSpeed;
            }
            else
            {
                sizeDelta = 1f;
                // Paralysis is released only once the panel is fully grown.
                if (!isBeingDisabled && isParalyzed)
                {
                    isParalyzed = false;
                }
            }

            // When the network is not exchanging, this runs the back button's handler, which
            // leaves the party and closes the lobby. Because that handler returns while paralyzed,
            // it takes effect only after the panel has fully grown.
            if (!Game.network.IsExchanging)
            {
                backButton?.onClick.Invoke();
            }
        }

        rt.localScale = Vector3.one * sizeDelta;
        visibilityButton.image.sprite = (Game.party.IsPublic ? publicVisibilityButton : noVisibilityButton);
        loadingImage.gameObject.SetActive(Game.party.IsLoadingTrack);
        // The builder's percentage becomes a 0 to 1 slider value, for example 45 gives 0.45. The
        // value is 0 while no track is loading.
        downloadSlider.value = (loadingImage.gameObject.activeSelf ? (Game.network.GetTrackBuilderPercentage() / 100f) : 0);

        // GetButton is true on every frame the button is held. isLaunching keeps that to one
        // launch.
        if (Input.GetButton("StartGame"))
        {
            EventSystem.current.SetSelectedGameObject(startButton.gameObject);
            startButton.onClick.Invoke();
        }

        EnsureSelection();
    }

    private void EnsureSelection()
    {
        // Mouse-only setups are allowed to have nothing selected.
        if (!Game.i.hasAtLeastOneGamepad)
        {
            return;
        }

        if (EventSystem.current.currentSelectedGameObject == null)
        {
            EventSystem.current.SetSelectedGameObject(playerElements[0].gameObject);
        }
    }
}
