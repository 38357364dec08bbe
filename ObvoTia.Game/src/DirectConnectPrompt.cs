/*
 * Panel for joining a lobby either by typing an address or by a friend's nickname; the nickname
 * mode is offered only when logged in. Update scales the panel in and out through sizeDelta and
 * shows the container for the current mode, hiding both while a connection runs. SwitchFriendOrIP
 * squashes one container horizontally and stretches the other, holding isAnimating so no other
 * action starts meanwhile. Both join paths end in the static ConnectTo coroutine. It calls
 * JoinLobby, polls the network each frame and retries, then shows the lobby on success or the
 * failure graphic otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Broadcast.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DirectConnectPrompt : MonoBehaviour
{
    public FrontEnd frontEnd;
    public RectTransform rt;
    public TMP_InputField field;
    public TMP_InputField friendNameField;
    public Button button;
    public Button friendConnectButton;
    public Button backButton;
    public Button friendOrIPButton;
    public TextMeshProUGUI connectingText;
    public GameObject connectingGraphic;
    public GameObject couldNotConnectGraphic;
    public GameObject ipContainer;
    public GameObject friendContainer;

    /// <summary>
    /// Panel scale from 0 to 1. Update raises it while the panel is open and lowers it once the
    /// back button sets isBeingDisabled.
    /// </summary>
    private float sizeDelta = 0f;

    private bool isBeingDisabled = false;

    /// <summary>
    /// Both the panel scale and the mode switch advance by this FrontEnd value per second.
    /// </summary>
    public float transitionSpeed
    {
        get
        {
            return FrontEnd.transitionSpeed;
        }
    }
    /// <summary>
    /// Static, so it spans instances. It is set while ConnectTo or the lobby wait runs, and Update
    /// hides the inputs while it is true.
    /// </summary>
    public static bool isConnecting { get; private set; } = false;

    /// <summary>
    /// Total JoinLobby attempts in ConnectTo, counting the first call: the first call plus three
    /// resends.
    /// </summary>
    private const int MAXIMUM_TRIES = 4;

    private bool isInIPMode;

    private bool isAnimating = false;

    private void Start()
    {
        this.button.onClick.AddListener(ConnectToGivenAddress);
        this.friendConnectButton.onClick.AddListener(() => ConnectToGivenNickName(friendNameField.text));
        // Refused while the front end is paralyzed, the panel is already closing or a mode switch
        // is running. Otherwise it disconnects, lets Update shrink the panel and deactivates the
        // parent when the race transition ends.
        this.backButton.onClick.AddListener(() =>
        {
            if (this.frontEnd.isParalyzed)
                return;
            if (this.isBeingDisabled || this.isAnimating)
                return;
            SoundPlayer.Play("sfx_ui_previous");
            this.isBeingDisabled = true;
            Game.network.DisconnectExisting(true);
            StartCoroutine(frontEnd.AnimateTransition(FrontEnd.EState.RACE, () =>
            {
                this.transform.parent.gameObject.SetActive(false);
            }));
        });
        // onSubmit passes the typed text, hence the string overload that ignores it and reads the
        // field itself.
        this.field.onSubmit.AddListener(ConnectToGivenAddress);
        this.friendNameField.onSubmit.AddListener(ConnectToGivenNickName);
        this.friendOrIPButton.onClick.AddListener(() => StartCoroutine(SwitchFriendOrIP()));
    }
    private void ConnectToGivenAddress(string str)
    {
        this.ConnectToGivenAddress();
    }
    /// <summary>
    /// The sound plays even when a connection is already running, but ConnectTo starts only when
    /// none is. The address is trimmed, and the parent object is hidden on success.
    /// </summary>
    private void ConnectToGivenAddress()
    {
        if (isAnimating)
            return;
        SoundPlayer.Play("sfx_ui_heavy_confirm");
        if (!isConnecting)
            StartCoroutine(ConnectTo(this.field.text.Trim(), couldNotConnectGraphic, connectingText, this.transform.parent.gameObject, this.frontEnd));
    }

    private void ConnectToGivenNickName(string nickname)
    {
        if (isAnimating)
            return;
        SoundPlayer.Play("sfx_ui_heavy_confirm");

        // The lookup runs on a worker thread and is not awaited. The coroutine below polls
        // GetLobbies each frame instead of waiting on the task.
        Task.Run(() => Game.network.FindBroadcastLobbyByPlayerName(nickname.Trim()));
        StartCoroutine(WaitForTargetLobbyAndConnect());
    }

    private IEnumerator SwitchFriendOrIP()
    {
        if (isAnimating)
            yield break;

        SoundPlayer.Play("sfx_ui_heavy_confirm");

        RectTransform activationTarget;
        RectTransform deactivationTarget;

        if (isInIPMode)
        {
            activationTarget = this.friendContainer.GetComponent<RectTransform>();
            deactivationTarget = this.ipContainer.GetComponent<RectTransform>();
        }
        else
        {
            activationTarget = this.ipContainer.GetComponent<RectTransform>();
            deactivationTarget = this.friendContainer.GetComponent<RectTransform>();
        }

        isAnimating = true;
        // The incoming container starts hidden with x scale 0, while the outgoing one is shown at
        // its current scale.
        activationTarget.localScale = Vector3.up + Vector3.forward;
        deactivationTarget.gameObject.SetActive(true);
        activationTarget.gameObject.SetActive(false);

        // The outgoing container shrinks by transitionSpeed per second. Once it goes below 0 it is
        // hidden and reset to x = 0, which ends the loop. If transitionSpeed were 4, each half
        // would take about a quarter second.
        while (deactivationTarget.localScale.x > 0)
        {
            deactivationTarget.localScale = Vector3.up + Vector3.forward + (Vector3.right * (deactivationTarget.localScale.x - (this.transitionSpeed * Time.deltaTime)));
            if (deactivationTarget.localScale.x < 0)
            {
                deactivationTarget.gameObject.SetActive(false);
                deactivationTarget.localScale = Vector3.up + Vector3.forward;
            }
            yield return new WaitForEndOfFrame();
        }

        activationTarget.gameObject.SetActive(true);

        // Grows the incoming container until its x scale reaches 1, clamped exactly to one.
        while (activationTarget.localScale.x < 1f)
        {
            activationTarget.localScale = Vector3.up + Vector3.forward + (Vector3.right * (activationTarget.localScale.x + (this.transitionSpeed * Time.deltaTime)));
            if (activationTarget.localScale.x > 1f)
            {
                activationTarget.localScale = Vector3.one;
            }
            yield return new WaitForEndOfFrame();
        }

        isAnimating = false;
        // The mode flips only after both halves, so isInIPMode still names the old mode while the
        // animation runs.
        isInIPMode = !isInIPMode;
    }

    private IEnumerator WaitForTargetLobbyAndConnect()
    {
        Debug.Log("Waiting for target lobby");
        isConnecting = true;
        couldNotConnectGraphic.SetActive(false);
        float time = Time.time;
        // Waits up to 10 s for any lobby to be listed; the first frame with one ends the wait.
        while (Game.network.GetLobbies().Count == 0 && time > Time.time - 10)
        {
            this.connectingText.text = Localization.Get("frontend/resolving");
            yield return new WaitForEndOfFrame();
        }
        if (Game.network.GetLobbies().Count == 0)
        {
            isConnecting = false;
            couldNotConnectGraphic.SetActive(true);
            // Turning the text component off and on fires its OnDisable and OnEnable callbacks
            // again.
            var comp = couldNotConnectGraphic.GetComponentInChildren<TextMeshProUGUI>();
            comp.enabled = false;
            comp.enabled = true;
            yield break;
        }
        else
        {
            // Of all listed lobbies, the one whose title sorts last by String.Compare is joined.
            // Its address parts are joined with dots, and on success this object, not its parent,
            // is hidden.
            Broadcast.Shared.Lobby lobbyTarget = Game.network.GetLobbies().OrderByDescending(o => o, Comparer<Broadcast.Shared.Lobby>.Create((lob1, lob2) =>
            {
                return String.Compare(lob1.title, lob2.title);
            })).First();
            StartCoroutine(ConnectTo(string.Join(".", lobbyTarget.address), couldNotConnectGraphic, connectingText, this.gameObject, this.frontEnd, lobbyTarget.id));
        }
    }

    private void OnEnable()
    {
        // Each opening starts from scale 0 with no connection shown. Players who are not logged in
        // get the address mode; the others get the friend mode.
        this.isAnimating = false;
        this.isBeingDisabled = false;
        isConnecting = false;
        couldNotConnectGraphic.SetActive(false);
        sizeDelta = 0f;
        this.isInIPMode = !Game.network.isLoggedIn;
        this.ipContainer.SetActive(isInIPMode);
        this.friendContainer.SetActive(!isInIPMode);
        (isInIPMode ? ipContainer : friendContainer).GetComponent<RectTransform>().localScale = Vector3.one;
        EventSystem.current.SetSelectedGameObject(this.backButton.gameObject);
    }
    private void Update()
    {
        if (isBeingDisabled)
        {
            if (sizeDelta > 0)
                sizeDelta -= Time.deltaTime * transitionSpeed;
        }
        else
        {
            if (sizeDelta < 1)
                sizeDelta += Time.deltaTime * transitionSpeed;
            else
                sizeDelta = 1;
        }
        rt.localScale = Vector3.one * sizeDelta;

        // Without a login only the address mode is allowed: friend mode is switched away with the
        // animation, and the toggle is hidden.
        if (!Game.network.isLoggedIn)
        {
            if (!isInIPMode && !isAnimating)
                StartCoroutine(SwitchFriendOrIP());
            this.friendOrIPButton.gameObject.SetActive(false);
        }
        this.friendOrIPButton.interactable = !isAnimating;
        this.backButton.interactable = !isAnimating && !isBeingDisabled;
        this.connectingGraphic.SetActive(isConnecting);
        // Skipped during a switch so these SetActive calls don't override the ones the animation
        // makes.
        if (!isAnimating)
        {
            if (isConnecting)
            {
                this.ipContainer.SetActive(false);
                this.friendContainer.SetActive(false);
                this.friendOrIPButton.gameObject.SetActive(false);
            }
            else
            {
                this.ipContainer.SetActive(isInIPMode);
                this.friendContainer.SetActive(!isInIPMode);
                this.friendOrIPButton.gameObject.SetActive(Game.network.isLoggedIn);
            }
        }
    }

    /// <summary>
    /// Static so other screens can run the same join sequence. Once the party reports the player in
    /// a group, toDisableWhenJoining is hidden and the front end's lobby is shown.
    /// </summary>
    public static IEnumerator ConnectTo(string addr, GameObject cannotConnectGraphic, TextMeshProUGUI connectingText, GameObject toDisableWhenJoining, FrontEnd frontEnd, uint? broadcastLobbyId = null)
    {
        isConnecting = true;
        cannotConnectGraphic.SetActive(false);
        float time = Time.time;
        // If JoinLobby throws, the attempt ends at once: the connection is torn down and the
        // failure graphic is shown.
        try
        {
            Game.network.JoinLobby(addr, broadcastLobbyId, true);
        }
        catch (Exception e)
        {
            LowDebug.LogError("ERROR while trying to join lobby " + addr + " (bid: " + broadcastLobbyId + ")");
            LowDebug.LogError(e.ToString());
            Game.network.DisconnectExisting(true);
            isConnecting = false;
            cannotConnectGraphic.gameObject.SetActive(true);
            yield break;
        }

        int currentTries = 1;
        float previousPercent = 0f;
        bool sentAdditionalRequest = false;

        while (true)
        {
            int percent = Game.network.GetTrackBuilderPercentage();
            // Gives up when progress is still 0 and 9 s have passed since time was last set. Each
            // resend and each change in progress resets time, so the limit counts from the latest
            // activity.
            if (percent == 0 && time < Time.time - 9)
            {
                break;
            }
            else if (Game.party.IsInGroup)
            {
                toDisableWhenJoining.SetActive(false);
                frontEnd.lobby.SetActive(true);
                isConnecting = false;
                cannotConnectGraphic.gameObject.SetActive(false);
                yield break;
            }
            if (!Game.network.IsExchanging)
            {
                connectingText.text = Localization.Get("frontend/resolving");
            }
            else if (!Game.network.HasReceivedServerSelfInfo)
            {
                connectingText.text = Localization.Get("frontend/connecting");

                // Every 3.5 s without the server's self info, the join is resent. currentTries
                // goes 1, 2, 3, 4 over three resends, and a fourth timeout breaks out. From the
                // second resend on, relay use is set from whether a relay is available and offline
                // mode is not forced.
                if (time < Time.time - 3.5f)
                {
                    if (currentTries >= MAXIMUM_TRIES)
                        break;
                    if (currentTries >= 2)
                    {
                        Game.network.SetUseRelay(Game.network.isRelayServerAvailable && !Game.network.forceOffline);
                    }
                        LowDebug.LogWarning("Waiting too much for the host! (" + (Time.time - time) + " seconds) (Try " + (currentTries + 1f) + "/" + MAXIMUM_TRIES + ") Still did not receive a lobby update... Sending a new lobby update copy request.");
                    time = Time.time;
                    SoundPlayer.Play("sfx_connecting");
                    Game.network.JoinLobby(addr, broadcastLobbyId, false);
                    currentTries++;
                }
            }
            if (percent > 0)
            {
                connectingText.text = string.Format(Localization.Get("frontend/receiving_track") + "\n{0} %", percent);
                // A change in progress resets the timer and re-arms the chunk request. Progress
                // stuck at one value for 2 s sends the missing-chunk signal once per stall.
                if (percent != previousPercent)
                {
                    time = Time.time;
                    previousPercent = percent;
                    sentAdditionalRequest = false;
                }
                else if (time < Time.time - 2f && !sentAdditionalRequest)
                {
                        LowDebug.LogWarning("I'm about to get ejected! Quick, let's ask for the missing data chunks...");
                    Game.network.SendAllMissingTrackDataChunksSignal();
                    sentAdditionalRequest = true;
                }
            }
            yield return new WaitForEndOfFrame(); ;
        }
        // Reached only through a break: the failed attempt is torn down and the failure graphic
        // shown.
        Game.network.DisconnectExisting(true);
        isConnecting = false;
        cannotConnectGraphic.gameObject.SetActive(true);
    }

}
