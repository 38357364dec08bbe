/*
 * Shows the end-of-race panel when a race finishes and hides it when the next race is preparing,
 * both driven by race events subscribed in Start and removed in OnDestroy. On finish it saves the
 * network's downloaded memory track, refreshes the leaderboard and opens the panel with the local
 * player's position and car colour. Its buttons either send everyone back to the lobby or, for the
 * master only, restore the saved track and relaunch.
 */
using System.IO.Compression;
using Broadcast.Shared;
using DG.Tweening;
using ICSharpCode.SharpZipLib.Zip;
using DalnoVo.Networking;
using Mono.Nat;
using TMPro;
using ObvoTia.Shared;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Color = UnityEngine.Color;

public class EndGameLobby : MonoBehaviour
{
    public Canvas lobbyCanvas;
    public Lobby lobby;
    public LeaderboardDisplay leaderboard;
    public RectTransform rect;
    public Button restartButton;
    public Button returnToLobbyButton;
    public TextMeshProUGUI endGamePosition;
    public TextMeshProUGUI youRankText;
    public Image background;
    public Disk.TrackFile previousDMTrack;

    /// <summary>
    /// Static so other code can check whether the panel is up without a reference; only Open and
    /// Close set it.
    /// </summary>
    public static bool IsOpened { get; private set; }

    private void Awake()
    {
        // Starts hidden, and Close zeroes the scale so that Open's tween grows the panel from
        // nothing.
        Close();
    }

    void Start()
    {
        Game.race.OnRaceFinished += Race_OnRaceFinished;
        Game.race.OnRacePreparing += Race_OnRacePreparing;

        returnToLobbyButton.onClick.AddListener(() =>
        {
            SoundPlayer.Play("sfx_ui_previous", SoundPlayer.EChannelType.SFX);
            Game.network.SendBackToLobbySignal();
            Game.i.QuitAndReturnToLobby();
        });

        restartButton.onClick.AddListener(() =>
        {
            SoundPlayer.Play("sfx_ui_light_confirm", SoundPlayer.EChannelType.SFX);
            Close();
            // Restores the track saved at race end before the launch signal goes out, so the
            // relaunch uses the same track; the saved copy is then cleared.
            Game.network.downloadedMemoryTrack = previousDMTrack;
            previousDMTrack = null;
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
            Game.network.SendLaunchSignal();
            Game.i.RestartGame();
        });

        // Only the master may relaunch, so other players never see the restart button.
        restartButton.gameObject.SetActive(Game.network.IsMaster);
    }

    private void OnDestroy()
    {
        Game.race.OnRaceFinished -= Race_OnRaceFinished;
        Game.race.OnRacePreparing -= Race_OnRacePreparing;
    }

    private void Race_OnRacePreparing()
    {
        Close();
    }

    void Race_OnRaceFinished()
    {
        // Track tests skip the panel entirely and leave previousDMTrack unchanged.
        if (Game.i.isTestingTrack)
        {
            return;
        }

        previousDMTrack = Game.network.downloadedMemoryTrack;

        leaderboard.ShowAndRefresh();

        Open();
    }

    private void Open()
    {
        IsOpened = true;
        lobbyCanvas.enabled = true;
        lobby.enabled = true;

        youRankText.text = Game.i.localPlayer.hasCar ? Localization.Get("ENDGAME/YOU_RANK") : Localization.Get("FRONTEND/LOBBY");

        int position = Game.race.GetLocalPosition();
        // A negative position shows nothing; otherwise 2, for example, becomes "2" followed by its
        // ordinal suffix.
        endGamePosition.text = position >= 0 ? position + position.GetOrdinalSuffix() : string.Empty;
        rect.DOScale(1, 0.33f).SetEase(Ease.InBounce);

        background.color = Game.CAR_COLORS[(int)Game.i.localPlayer.colors[0]];
        // Text turns black on light colours (grayscale above 0.5) and white on dark ones so that
        // it stays readable.
        youRankText.color = background.color.grayscale > 0.5f ? Color.black : Color.white;
        endGamePosition.color = background.color.grayscale > 0.5f ? Color.black : Color.white;
    }

    void Close()
    {
        IsOpened = false;
        lobbyCanvas.enabled = false;
        lobby.enabled = false;
        rect.localScale = Vector3.zero;
    }

    void Update()
    {
    }

}
