/*
 * Runs the pause menu for races and the editor. Start wires the buttons and decides which ones
 * show, and Update toggles the menu on Start or Cancel. Refresh recomputes the panel's visibility
 * from isOpened and OptionsMenu.IsOpened. Opening the options screen therefore hides the panel
 * while the menu stays logically open, and the options back button brings it back. Each frame the
 * open state is copied to the track editor.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class PauseMenu : MonoBehaviour
{
    public Canvas menuPanel;
    public GameObject[] masterOnlyElements;
    public Button resumeButton;
    public Button lobbyButton;
    public Button optionsButton;
    public Button exitButton;
    public Button restartButton;
    public OptionsMenu optionsMenu;
    public Button optionsMenuBackButton;
    private bool isOpened;
    private TrackEditor editor;

    private void Awake()
    {
        menuPanel.enabled = false;
    }

    void Start()
    {
        resumeButton.onClick.AddListener(() =>
        {
            SoundPlayer.Play("sfx_ui_light_confirm", SoundPlayer.EChannelType.SFX);
            Close();
            EventSystem.current.SetSelectedGameObject(null);
        });
        optionsButton.onClick.AddListener(() =>
        {
            SoundPlayer.Play("sfx_ui_heavy_confirm", SoundPlayer.EChannelType.SFX);
            optionsMenu.Open();
            optionsMenuBackButton.Select();
            Refresh();
        });
        lobbyButton.onClick.AddListener(() =>
        {
            SoundPlayer.Play("sfx_ui_previous", SoundPlayer.EChannelType.SFX);
            Game.network.SendBackToLobbySignal();
            Game.i.QuitAndReturnToLobby();
        });
        exitButton.onClick.AddListener(() =>
        {
            SoundPlayer.Play("sfx_ui_previous", SoundPlayer.EChannelType.SFX);
            Game.i.QuitAndReturnToFrontEnd();
            Game.party.LeaveParty();
        });
        optionsMenuBackButton.onClick.AddListener(() =>
        {
            SoundPlayer.Play("sfx_ui_previous", SoundPlayer.EChannelType.SFX);
            optionsMenu.Close();
            Disk.WriteLocalDriver();
            optionsButton.Select();
            Refresh();
        });
        restartButton.onClick.AddListener(() =>
        {
            SoundPlayer.Play("sfx_ui_light_confirm", SoundPlayer.EChannelType.SFX);
            Close();
            EventSystem.current.SetSelectedGameObject(null);
            Game.i.RestartGame();
        });
        // Restart is offered only in a game where no player is remote or has already finished, and
        // this is judged once at Start.
        restartButton.gameObject.SetActive(Game.i.isInGame && Game.i.Players.FindAll(o => o.IsRemote || o.hasFinishedRace).Count == 0);

        foreach (GameObject obj in masterOnlyElements)
        {
            // Host-only elements stay hidden in the editor and for a client that is not the
            // network master.
            obj.SetActive(!Game.i.isInEditor && Game.network.IsMaster);
        }
        editor = FindObjectOfType<TrackEditor>();
    }

    void Update()
    {
        if (Input.GetButtonDown("StartGame") || Input.GetButtonDown("Cancel"))
        {
            // The toggle is allowed in a normal game when no end-of-game lobby or options screen
            // is open, or in the editor while its file browser is closed. While a track is being
            // tested, the same keys stop the test instead.
            if ((Game.i.isInGame && !Game.i.isTestingTrack && !EndGameLobby.IsOpened && !OptionsMenu.IsOpened) ||
                (Game.i.isInEditor && !editor.isFileBrowserOpen))
            {
                if (isOpened) Close();
                else Open();
            }
            else if (Game.i.isInGame && Game.i.isTestingTrack) Game.i.StopTestingTrack();
        }
        if (isOpened) EnsureSelection();

        editor.isPauseMenuOpen = isOpened;
    }

    private void Open()
    {
        isOpened = true;

        Refresh();
    }

    private void Close()
    {
        isOpened = false;
        Refresh();
    }

    private void EnsureSelection()
    {
        if (!Game.i.hasAtLeastOneGamepad) return;

        if (!OptionsMenu.IsOpened)
        {
            // With a gamepad and no options screen on top, focus falls back to Resume whenever
            // nothing is selected.
            if (EventSystem.current.currentSelectedGameObject == null) resumeButton.Select();
        }
    }

    private void Refresh()
    {
        menuPanel.enabled = isOpened && !OptionsMenu.IsOpened;
    }
}
