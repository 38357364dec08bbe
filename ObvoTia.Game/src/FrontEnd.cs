/*
 * Runs the main menu as a state machine over EState. Every state except NONE is drawn by a
 * FrontEndMenuSection on this object, which supplies a container and a background color. Start
 * wires each button to play a sound and call AnimateTransition. That coroutine shrinks the current
 * container, switches state, grows the new one and then runs an optional callback. While it runs,
 * isParalyzed blocks button handlers and OnCancel. Update blends the background toward the current
 * section's color and, through EnsureSelection, keeps a gamepad selection in place.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Linq;
using System.Collections.Generic;
using System;

public class FrontEnd : MonoBehaviour
{
	/// <summary>
	/// Every value other than NONE that is passed to AnimateTransition needs a FrontEndMenuSection
	/// with the same state, because the lookup takes the first match and throws when there is none.
	/// NONE hides the current section without showing another, so an overlay such as the lobby or
	/// games browser can take over.
	/// </summary>
	public enum EState
	{
		NONE,
		MAIN,
		RACE,
		EDITOR,
		OPTIONS,
		QUIT,
		CUSTOMIZE_CAR,
		LOGIN,
		CREDITS,
		MODLIST
	}
	/// <summary>
	/// Scale units per second for both halves of a transition: at 4, the shrink from 1 to 0 takes
	/// about a quarter second, and the grow takes another quarter.
	/// </summary>
	public static float transitionSpeed = 4;
	public RectTransform marquees;
	public GameObject 
		directConnectPrompt,
		directConnectBackButton;
	public Lobby lobbyScript;
	public GameObject lobby
	{
		get
		{
			return lobbyScript.gameObject;
		}
	}
	public GameObject gamesBrowser;
	public FrontEndButton raceButton, editorButton, configureButton, newTrackButton, browseTracksButton;
	public FileBrowserWindow fileBrowser;
	public Button creditsButton;
	public Button modButtons;
	public List<Button> returnToMainButtons = new List<Button>();
	#region buttons
	public OptionsMenu optionsMenu;
	public FrontEndButton directConnectButton, hostGameButton, gamesBrowserButton;
	public FrontEndButton[] garageButtons;
	public Button noTracksWarning;
	#endregion
	#region quit
	public Button yesQuitButton, exitButton;
	#endregion
	/// <summary>
	/// Starts at LOGIN, so Awake shows the LOGIN section first.
	/// </summary>
	private EState state = EState.LOGIN;
	#region TRANSITION
	private FrontEndMenuSection section;
	public bool IsCustomizing
	{
		get
		{
			return state == EState.CUSTOMIZE_CAR;
		}
	}
	public bool IsAtLoginScreen
	{
		get
		{
			return state == EState.LOGIN;
		}
	}
	public bool IsInCredits
	{
		get
		{
			return state == EState.CREDITS;
		}
	}
	/// <summary>
	/// True for the whole of AnimateTransition; handlers test it so a second click cannot start a
	/// transition that overlaps one already running on the same section.
	/// </summary>
	public bool isParalyzed
	{
		get;
		private set;
	}
	private Image bg;
	/// <summary>
	/// Progress from 0 to 1 of the background color blend. It starts at 1 so nothing blends at
	/// launch; AnimateTransition resets it to 0 and Update adds Time.deltaTime, so a blend lasts
	/// about one second.
	/// </summary>
	private float delta = 1;
	private Color oldColor;
    #endregion
    #region UNITY_CALLS
	/// <summary>
	/// Last selection for which the navigation sound played, so the sound fires once per change.
	/// </summary>
	GameObject previousSelectedElement;
    private void Awake()
    {
		bg = GetComponent<Image>();
		// Takes the first section whose state matches the starting state and throws if none
		// exists.
		section = GetComponents<FrontEndMenuSection>().Where(o => o.state == state).ElementAt(0);
		section.container.gameObject.SetActive(true);
		oldColor = section.color;
    }
    private void Start()
    {
		// If a network exchange is already running when the menu loads, it goes straight to the
		// lobby overlay.
		if (Game.network.IsExchanging)
		{
			LowDebug.Log("Game was exchanging, returning to lobby.");
			TransitionToLobby();
		}
		raceButton.onClick.AddListener(() =>
		{
			if (isParalyzed)
			{
				return;
			}
			SoundPlayer.Play("sfx_ui_next");
			// Starts a refresh only when the list is empty and none is already running, so
			// repeated clicks start at most one.
			if (Disk.tracks.Count <= 0 && !Disk.IsUpdatingTrackList)
			{
				Disk.UpdateTrackList(thenTask: null);
			}
			StartCoroutine(AnimateTransition(EState.RACE));
		});
		configureButton.onClick.AddListener(() =>
		{
			if (isParalyzed)
			{
				return;
			}
			SoundPlayer.Play("sfx_ui_next");
			optionsMenu.Open();
			StartCoroutine(AnimateTransition(EState.OPTIONS));
		});
        creditsButton.onClick.AddListener(() =>
        {
            if (isParalyzed) return;

            SoundPlayer.Play("sfx_ui_next");
            StartCoroutine(AnimateTransition(EState.CREDITS));
        });
        modButtons.onClick.AddListener(() =>
        {
            if (isParalyzed) return;

            SoundPlayer.Play("sfx_ui_next");
            StartCoroutine(AnimateTransition(EState.MODLIST));
        });

        // The mods entry is shown only when Disk.ModState is nonzero.
        modButtons.gameObject.SetActive(Disk.ModState != 0);

        foreach (var button in garageButtons)
		{
			button.onClick.AddListener(() =>
			{
				if (isParalyzed)
				{
					return;
				}
				SoundPlayer.Play("sfx_ui_next");
				StartCoroutine(AnimateTransition(EState.CUSTOMIZE_CAR));
			});
		}
		directConnectButton.onClick.AddListener(() =>
		{
			if (isParalyzed)
			{
				return;
			}
			SoundPlayer.Play("sfx_ui_heavy_confirm");
			// The prompt appears in the callback, so it shows only after the current section has
			// shrunk away.
			StartCoroutine(AnimateTransition(EState.NONE, () =>
			{
				directConnectPrompt.SetActive(true);
			}));
		});
		gamesBrowserButton.onClick.AddListener(() =>
		{
			if (isParalyzed)
			{
				return;
			}
			// When not logged in, it plays the back sound and stays; Update also keeps this button
			// non-interactable in that case.
			if (!Game.network.isLoggedIn)
			{
				SoundPlayer.Play("sfx_ui_previous");
				return;
			}
			SoundPlayer.Play("sfx_ui_heavy_confirm");
			StartCoroutine(AnimateTransition(EState.NONE, () =>
			{
				gamesBrowser.SetActive(true);
			}));
		});
		hostGameButton.onClick.AddListener(() =>
		{
			if (isParalyzed)
			{
				return;
			}
			// Hosting needs local tracks or a login. If HostLobby throws a SocketException, no
			// transition starts and the menu stays where it was.
			if (Disk.tracks.Count > 0 || Game.network.isLoggedIn)
			{
				try
				{
					SoundPlayer.Play("sfx_game_create");
					Game.network.HostLobby();
					StartCoroutine(AnimateTransition(EState.NONE, () =>
					{
						lobby.SetActive(true);
					}));
				}
				catch (System.Net.Sockets.SocketException e)
				{
					LowDebug.LogError(e);
					SoundPlayer.Play("sfx_ui_previous");
				}
			}
			else
			{
				noTracksWarning.gameObject.SetActive(true);
			}
		});
		// The warning is itself a button and hides itself when clicked.
		noTracksWarning.onClick.AddListener(() =>
		{
			noTracksWarning.gameObject.SetActive(false);
		});
		exitButton.onClick.AddListener(() =>
		{
			if (isParalyzed)
			{
				return;
			}
			SoundPlayer.Play("sfx_ui_next");
			StartCoroutine(AnimateTransition(EState.QUIT));
		});
		yesQuitButton.onClick.AddListener(() =>
		{
			if (isParalyzed)
			{
				return;
			}
			SoundPlayer.Play("sfx_ui_previous");
			// Local driver data is written before the application quits.
			Disk.WriteLocalDriver();

			Application.Quit();
        });
		editorButton.onClick.AddListener(() =>
		{
			if (isParalyzed)
			{
				return;
			}
			SoundPlayer.Play("sfx_ui_next");
			StartCoroutine(AnimateTransition(EState.EDITOR));
		});
		newTrackButton.onClick.AddListener(() =>
		{
			if (isParalyzed)
			{
				return;
			}
			SoundPlayer.Play("sfx_ui_heavy_confirm");
			Game.i.StartEditor();
		});
		browseTracksButton.onClick.AddListener(() =>
		{
			// Opens the browser in load mode and hides the current section via NONE.
			fileBrowser.Open(FileBrowserWindow.EMode.LOAD);
			StartCoroutine(AnimateTransition(EState.NONE));
		});
		foreach (var button in returnToMainButtons)
		{
			button.onClick.AddListener(() =>
			{
				if (isParalyzed)
				{
					return;
				}
				SoundPlayer.Play("sfx_ui_previous");
				// Leaving OPTIONS this way closes the options menu first; any other state goes
				// straight back to MAIN.
				if (state == EState.OPTIONS)
				{
					optionsMenu.Close();
				}
				StartCoroutine(AnimateTransition(EState.MAIN));
			});
		}
	}

	public void GoToMain()
	{
		if (isParalyzed)
		{
			return;
		}
		SoundPlayer.Play("sfx_ui_next");
		StartCoroutine(AnimateTransition(EState.MAIN));
	}

	/// <summary>
	/// Hides the current section, then paints the background with the RACE section's color, shows
	/// the lobby and runs then. Because state is now NONE, Update stops overwriting bg.color, so
	/// that color stays behind the lobby.
	/// </summary>
	public void TransitionToLobby(Action then = null)
	{
		StartCoroutine(AnimateTransition(EState.NONE, () =>
		{
			bg.color = GetComponents<FrontEndMenuSection>().Where(o => o.state == EState.RACE).First().color;

			lobby.SetActive(true);
			then?.Invoke();
		}));
	}
	private void Update()
	{
		if (delta < 1)
		{
			delta += Time.deltaTime;
		}
		// NONE has no section, so an overlay such as the lobby keeps the background it set.
		if (state != EState.NONE)
		{
			// Example: half a second after a switch, delta is 0.5 and the background sits midway
			// between the old and new section colors.
			bg.color = Color.Lerp(oldColor, section.color, delta);
		}
		// Interactivity is refreshed every frame from the login and track-list state, and
		// EnsureSelection relies on it.
		gamesBrowserButton.interactable = Game.network.isLoggedIn;
		hostGameButton.interactable = !Disk.IsUpdatingTrackList || Game.network.isLoggedIn;
		// GetButton is true on every frame the key is held, so OnCancel runs each frame. Holding
		// it in RACE starts one transition to MAIN, the isParalyzed checks ignore the repeats, and
		// once the transition ends the next call moves the selection to the exit button.
		if (Input.GetButton("Cancel"))
		{
			OnCancel();
		}
		EnsureSelection();
        PlaySoundOnGamepadNavigation();
    }
    private void PlaySoundOnGamepadNavigation()
    {
        // Cancel counts as 0 or 1 and is added to both axes; any nonzero sum together with a
        // changed selection plays the sound. A selection on a TMP input field is neither recorded
        // nor sounded.
        if ((Convert.ToSingle(Input.GetButtonDown("Cancel")) + Input.GetAxis("Horizontal") + Input.GetAxis("MenuVertical")) != 0 &&
        EventSystem.current.currentSelectedGameObject != previousSelectedElement)
        {
            if (EventSystem.current.currentSelectedGameObject?.GetComponent<TMPro.TMP_InputField>() == null)
            {
                previousSelectedElement = EventSystem.current.currentSelectedGameObject;
                SoundPlayer.Play("sfx_ui_manual_navigate");
            }
        }
    }
    #endregion
    #region TRANSITION
    /// <summary>
    /// The local delta is the scale; this.delta is the color blend. At 60 fps with a speed of 4,
    /// each frame takes about 0.067 off, so the shrink lasts about 15 frames and the last scale can
    /// dip slightly below zero before the container is hidden. oldColor is captured before section
    /// is replaced. On NONE, section still refers to the hidden one, so the next transition shrinks
    /// that hidden container and blends from its color. The grow loop overshoots 1, so the scale is
    /// set to exactly 1 at the end. then runs after isParalyzed is cleared, so it may start another
    /// transition.
    /// </summary>
    public IEnumerator AnimateTransition(EState toState, Action then = null)
	{
		isParalyzed = true;
		float delta = 1;
		while (delta > 0)
		{
			delta -= Time.deltaTime * transitionSpeed;
			section.container.localScale = delta * Vector3.one;
			yield return new WaitForEndOfFrame();
		}
		section.container.gameObject.SetActive(false);
		state = toState;
		this.delta = 0;
		oldColor = section.color;
		if (state != EState.NONE)
		{
			section = GetComponents<FrontEndMenuSection>().Where(o => o.state == toState).ElementAt(0);
			while (delta < 1)
			{
				delta += Time.deltaTime * transitionSpeed;
				section.container.localScale = delta * Vector3.one;
				if (!section.container.gameObject.activeSelf)
				{
					section.container.gameObject.SetActive(true);
				}
				yield return new WaitForEndOfFrame();
			}
			section.container.localScale = Vector3.one;
		}
		isParalyzed = false;
		then?.Invoke();
	}

	/// <summary>
	/// In MAIN, Cancel moves the selection to the exit button instead of leaving. RACE, EDITOR,
	/// OPTIONS and QUIT return to MAIN and save the options when leaving OPTIONS. NONE, LOGIN,
	/// CUSTOMIZE_CAR, CREDITS and MODLIST ignore Cancel here.
	/// </summary>
	public void OnCancel()
	{
		switch (state)
		{
			case EState.MAIN:
				if (isParalyzed)
				{
					break;
				}
				EventSystem.current.SetSelectedGameObject(exitButton.gameObject);
				break;
			case EState.RACE:
			case EState.EDITOR:
			case EState.OPTIONS:
			case EState.QUIT:
				if (isParalyzed)
				{
					break;
				}
				SoundPlayer.Play("sfx_ui_previous");
				if (state == EState.OPTIONS)
				{
					Disk.WriteOptions();
				}
				StartCoroutine(AnimateTransition(EState.MAIN));
				break;
			default:
				break;
		}
	}
	#endregion
	#region CONTROLLER
	/// <summary>
	/// Runs only when a gamepad is present. It drops a selection that is hidden or that is a
	/// non-interactable FrontEndButton, then picks a default for the state. In RACE it prefers
	/// host, then the games browser, then direct connect. States without a case leave nothing
	/// selected.
	/// </summary>
	private void EnsureSelection()
	{
		if (!Game.i.hasAtLeastOneGamepad)
		{
			return;
		}
		if (EventSystem.current.currentSelectedGameObject != null)
		{
			if (!EventSystem.current.currentSelectedGameObject.activeInHierarchy)
			{
				EventSystem.current.SetSelectedGameObject(null);
			}
			else
			{
				var frontEndButton = EventSystem.current.currentSelectedGameObject.GetComponent<FrontEndButton>();
				if (frontEndButton && !frontEndButton.interactable)
				{
					EventSystem.current.SetSelectedGameObject(null);
				}
			}
		}
		if (EventSystem.current.currentSelectedGameObject == null)
		{
			switch (state)
			{
				case EState.MAIN:
					EventSystem.current.SetSelectedGameObject(raceButton.gameObject);
					break;
				case EState.RACE:
					if (hostGameButton.interactable)
					{
						EventSystem.current.SetSelectedGameObject(hostGameButton.gameObject);
					}
					else if (gamesBrowserButton.interactable)
					{
						EventSystem.current.SetSelectedGameObject(gamesBrowserButton.gameObject);
					}
					else
					{
						EventSystem.current.SetSelectedGameObject(directConnectButton.gameObject);
					}
					break;
				case EState.EDITOR:
					EventSystem.current.SetSelectedGameObject(browseTracksButton.gameObject);
					break;
				case EState.QUIT:
					EventSystem.current.SetSelectedGameObject(yesQuitButton.gameObject);
					break;
			}
        }
    }
    #endregion
}
