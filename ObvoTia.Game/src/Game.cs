using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

/// <summary>
/// The one game object that outlives every scene: it starts the game's parts, holds the players and
/// the library, and moves the game between the front end, the track editor and the race.
/// MonoNetwork, Party, Race and TrackEditor are components of the same object.
/// </summary>
public class Game : MonoBehaviour
{
	/// <summary>
	/// Sent in UPDATE_GAMESTATE, so both peers must keep the same members in the same order.
	/// </summary>
	[Serializable]
	public enum EGameState
	{
		MENU,
		EDITOR,
		PRE_RACE_IN_GARAGE,
		PLAYING
	}

	public const string FRONTEND_SCENE = "FRONTEND";
	public const string EDITOR_SCENE = "EDITOR";

	public static Game i;
	public static MonoNetwork network;
	public static Party party;
	public static Race race;
	public static Options options;

	/// <summary>
	/// The palette that the colour bytes of drivers and vehicles index.
	/// </summary>
	public static Color[] CAR_COLORS = new Color[]
	{
		new Color(0.86f, 0.12f, 0.12f),
		new Color(0.95f, 0.50f, 0.10f),
		new Color(0.98f, 0.85f, 0.15f),
		new Color(0.35f, 0.80f, 0.20f),
		new Color(0.10f, 0.50f, 0.25f),
		new Color(0.15f, 0.80f, 0.85f),
		new Color(0.15f, 0.35f, 0.90f),
		new Color(0.45f, 0.20f, 0.75f),
		new Color(0.95f, 0.45f, 0.70f),
		new Color(0.50f, 0.30f, 0.15f),
		Color.white,
		new Color(0.5f, 0.5f, 0.5f),
		new Color(0.1f, 0.1f, 0.1f)
	};

	public static string GetVersion()
	{
		return Application.version;
	}

	public Library library = new Library();
	public Cheats cheats;

	[Header("Debug")]
	public bool disableSteam;
	public bool disableSound;
	public bool disableStatistics;
	public bool disablePinning;
	public bool enableDebugWindow;
	public bool lowDebugInConsole;
	public bool simulateSlowDisk;
	public bool verboseTrackSerialization;
	public bool copyUploadedTracksLocally;
	public bool debugRacePositions;

	public List<Driver> Players = new List<Driver>();
	public Driver localPlayer;
	public event Action OnPlayerListChange;

	public Disk.TrackFile trackToLoadOnEditorStart;

	public bool isInMenu => state == EGameState.MENU;
	public bool isInEditor => state == EGameState.EDITOR;
	public bool isInGame => state == EGameState.PLAYING;
	public bool isTestingTrack { get; private set; }
	public bool hasAtLeastOneGamepad { get; private set; }

	private EGameState state = EGameState.MENU;
	private GameObject gameCamera;
	private string typedCheat = string.Empty;

	private const int CHEAT_BUFFER_LENGTH = 16;
	private const float STARTING_GRID_FIRST_ROW = 2f;
	private const float STARTING_GRID_ROW_SPACING = 3f;
	private const float STARTING_GRID_SIDE_SPACING = 2f;

	#region Start and quit
	private void Awake()
	{
		if (i != null && i != this)
		{
			Destroy(gameObject);
			return;
		}
		// These are read by the Awake of the other components of this object, which run after this one
		i = this;
		network = GetComponent<MonoNetwork>();
		party = GetComponent<Party>();
		race = GetComponent<Race>();
		DontDestroyOnLoad(gameObject);

		LowDebug.Init();
		LowDebug.Log("Starting ObvoTia " + GetVersion());

		Disk.CopyDeployableAssetsIfNecessary();
		Disk.LoadPaks();
		LowDebug.Log("Mod state is " + Disk.ModState + " with " + Disk.LoadedModPacks.Count + " pak(s)");
		if (!Disk.LoadKeys())
		{
			LowDebug.LogWarning("No keys found, the content server will refuse this game");
		}
		Disk.LoadOptions();
		Disk.LoadLocalDriver();
		LowDebug.Log("Local driver is " + localPlayer);

		Disk.LoadLocalization();
		if (!Localization.SetLanguage(options.languageName) && Localization.GetLanguages().Count > 0)
		{
			Localization.SetLanguage(Localization.GetLanguages()[0].name);
		}

		Disk.LoadSounds();

		Disk.LoadCustomTrackparts();
		Disk.LoadCustomVehicles();
		Disk.BuildCustomContent(() =>
		{
			LowDebug.Log("Custom content built");
			// The profile may name a custom vehicle, which exists from now on: the local driver is read again
			DestroyPlayer(localPlayer);
			Disk.LoadLocalDriver();
		});

		// The network starts in MonoNetwork.Awake, right after this one
		ReloadCheats();
	}

	private void Start()
	{
		SceneManager.activeSceneChanged += OnActiveSceneChanged;
		LowDebug.Log("Game started");
	}

	private void OnDestroy()
	{
		if (i != this) return;
		SceneManager.activeSceneChanged -= OnActiveSceneChanged;
		i = null;
	}

	private void OnApplicationQuit()
	{
		if (i != this) return;
		LowDebug.Log("Quitting...");
		network.DisconnectExisting();
		if (localPlayer)
		{
			Disk.WriteLocalDriver();
		}
		Disk.DestroyTempFolder();
	}
	#endregion

	private void Update()
	{
		hasAtLeastOneGamepad = Input.GetJoystickNames().Any(o => !string.IsNullOrEmpty(o));
		TypeCheats();
	}

	private void LateUpdate()
	{
		// The race camera follows the local car from behind
		if (gameCamera && isInGame && localPlayer && localPlayer.hasCar)
		{
			Transform car = localPlayer.vehicleTransform;
			Vector3 behind = car.position - car.forward.VoidY().normalized * 12f + Vector3.up * 6f;
			gameCamera.transform.position = Vector3.Lerp(gameCamera.transform.position, behind, Mathf.Clamp01(Time.deltaTime * 5f));
			gameCamera.transform.LookAt(car.position + Vector3.up);
		}
	}

	#region Cheats
	public void ReloadCheats()
	{
		cheats = new Cheats();
	}

	/// <summary>
	/// A cheat runs when its name is typed on the keyboard, outside of text fields.
	/// </summary>
	private void TypeCheats()
	{
		string typed = Input.inputString;
		if (string.IsNullOrEmpty(typed)) return;
		GameObject selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
		if (selected && selected.GetComponent<TMP_InputField>())
		{
			typedCheat = string.Empty;
			return;
		}

		foreach (char c in typed)
		{
			if (!char.IsLetter(c))
			{
				typedCheat = string.Empty;
				continue;
			}
			typedCheat += char.ToUpperInvariant(c);
			if (typedCheat.Length > CHEAT_BUFFER_LENGTH)
			{
				typedCheat = typedCheat.Substring(typedCheat.Length - CHEAT_BUFFER_LENGTH);
			}

			foreach (var cheat in cheats)
			{
				if (typedCheat.EndsWith(cheat.Key))
				{
					LowDebug.Log("Cheat " + cheat.Key + ": " + cheat.Value.description);
					typedCheat = string.Empty;
					cheat.Value.action();
					break;
				}
			}
		}
	}
	#endregion

	#region Players
	/// <summary>
	/// Creates a driver from the library's driver prefab. Null colors keep the driver's default ones.
	/// </summary>
	public Driver AddDriver(Driver.EBrainType brain, string sheetName, byte[] colors, string name, byte id, IPAddress remoteAddress = null, byte horn = 1)
	{
		// Driver.Awake gives the new driver an id and adds it to Players
		Driver driver = Instantiate(library.driver).GetComponent<Driver>();
		driver.brain = brain;
		driver.id = id;
		driver.remoteAddress = remoteAddress;
		driver.playerName = name;
		driver.horn = horn;
		driver.SetSheetName(sheetName);
		if (colors != null)
		{
			driver.colors = colors;
		}
		driver.gameObject.name = name;

		if (brain == Driver.EBrainType.LOCAL)
		{
			localPlayer = driver;
		}

		LowDebug.Log("Added driver " + driver);
		OnPlayerListChange?.Invoke();
		return driver;
	}

	public void AddZombiePlayer()
	{
		byte[] colors = new byte[Disk.MAX_COLOR_COUNT];
		for (int c = 0; c < colors.Length; c++)
		{
			colors[c] = (byte)UnityEngine.Random.Range(0, CAR_COLORS.Length);
		}
		byte id = GetNewCarID();
		string sheetName = library.sheets[UnityEngine.Random.Range(0, library.sheets.Count)].name;
		byte horn = (byte)(Mathf.FloorToInt(library.hornCount * UnityEngine.Random.value) + 1);
		AddDriver(Driver.EBrainType.ZOMBIE, sheetName, colors, "CPU " + (Players.Count(o => o.IsZombie) + 1), id, null, horn);
	}

	public void DestroyPlayer(byte id)
	{
		DestroyPlayer(GetPlayer(id));
	}

	public void DestroyPlayer(Driver driver)
	{
		if (driver == null) return;
		RemovePlayers(o => o == driver);
	}

	public void DestroyRemotePlayers()
	{
		RemovePlayers(o => o.IsRemote);
	}

	public void DestroyGhostPlayers()
	{
		RemovePlayers(o => o.IsGhost);
	}

	public void DestroyZombieDrivers()
	{
		RemovePlayers(o => o.IsZombie);
	}

	private void RemovePlayers(Predicate<Driver> match)
	{
		List<Driver> removed = Players.FindAll(match);
		if (removed.Count == 0) return;

		foreach (Driver driver in removed)
		{
			LowDebug.Log("Destroying driver " + driver);
			Players.Remove(driver);
			if (driver.hasCar)
			{
				driver.DestroyCar();
			}
			if (driver == localPlayer)
			{
				localPlayer = null;
			}
			Destroy(driver.gameObject);
		}
		OnPlayerListChange?.Invoke();
	}

	/// <summary>
	/// Null when no player has this id
	/// </summary>
	public Driver GetPlayer(byte id)
	{
		return Players.Find(o => o.id == id);
	}

	/// <summary>
	/// Null when no remote player comes from this address
	/// </summary>
	public Driver GetRemotePlayer(IPAddress address)
	{
		return Players.Find(o => o.remoteAddress != null && o.remoteAddress.Equals(address));
	}

	/// <summary>
	/// The smallest id that no player holds
	/// </summary>
	public byte GetNewCarID()
	{
		byte id = 0;
		while (Players.Exists(o => o.id == id) && id < byte.MaxValue)
		{
			id++;
		}
		return id;
	}
	#endregion

	#region Game flow
	/// <summary>
	/// Race time since GO, zero during the countdown
	/// </summary>
	public TimeSpan GetElapsedTime()
	{
		if (race.raceStep == Race.ERaceStep.COUNTDOWN)
		{
			return TimeSpan.Zero;
		}
		return DateTime.Now - race.startTime;
	}

	/// <summary>
	/// Starts a race on the loaded track: every driver gets a car on the starting line, then the countdown runs.
	/// </summary>
	public void StartGame()
	{
		if (!TrackMaster.isValid)
		{
			TrackMaster.CheckTrackValidity();
		}
		if (!TrackMaster.isValid)
		{
			LowDebug.LogWarning("Cannot race on track " + TrackMaster.trackInfo?.trackName + ": it is not valid");
			return;
		}
		LowDebug.Log("Starting race on " + TrackMaster.trackInfo.trackName);

		ClearRace();
		state = EGameState.PLAYING;

		// A ghost replays the best time, in races of one's own only
		if (TrackMaster.HasDemo && !network.IsExchanging)
		{
			Demo demo = TrackMaster.bestTimeDemo;
			AddDriver(Driver.EBrainType.DEMO_REPLAY, demo.CarSheet, demo.Colors, demo.PlayerName, GetNewCarID(), null, demo.Horn);
		}

		// The arrival is the last element of the layout and holds the starting line, the race goes on to the first one.
		// The cars stand on the arrival, ahead of its rear edge where the laps are counted.
		TrackLayoutElement start = TrackMaster.trackLayout[TrackMaster.trackLayout.Length - 1];
		Vector2Int direction = start.entryConnection.entryDirection;
		Quaternion rotation = Quaternion.Euler(0, -Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + 90f, 0);
		Vector3 forward = rotation * Vector3.forward;
		Vector3 right = rotation * Vector3.right;
		Vector3 startPosition = start.GetCorrectedPosition();
		startPosition.y = start.GetNavigationPosition().y;

		int slot = 0;
		foreach (Driver driver in Players.Where(o => !o.IsDemoCircular).OrderBy(o => o.plannedPosition).ThenBy(o => o.id).ToList())
		{
			Vector3 position = startPosition
				+ forward * (STARTING_GRID_FIRST_ROW - STARTING_GRID_ROW_SPACING * (slot / 2))
				+ right * (slot % 2 == 0 ? -STARTING_GRID_SIDE_SPACING : STARTING_GRID_SIDE_SPACING);
			if (!driver.IsGhost) slot++;

			driver.transform.rotation = rotation;
			try
			{
				driver.SpawnCar(position);
			}
			catch (ZombieBehaviour.ScriptErrorException e)
			{
				// A computer driver whose script does not load is left out, the race goes on without it
				LowDebug.LogError("Driver " + driver + " left out of the race: " + e.Message);
				DestroyPlayer(driver);
				continue;
			}
			driver.EnableLayoutFollowing(TrackMaster.trackLayout[0]);
		}

		if (!gameCamera && library.gameCamera)
		{
			gameCamera = Instantiate(library.gameCamera, startPosition - forward * 12f + Vector3.up * 6f, rotation);
		}

		race.PrepareRace();
		race.StartCountDown();
	}

	/// <summary>
	/// Runs the race on the same track again
	/// </summary>
	public void RestartGame()
	{
		LowDebug.Log("Restarting race");
		StartGame();
	}

	/// <summary>
	/// Drives the track being edited, without leaving the editor
	/// </summary>
	public void TestTrack()
	{
		TrackMaster.CheckTrackValidity();
		if (!TrackMaster.isValid)
		{
			LowDebug.LogWarning("Cannot test an invalid track");
			return;
		}
		isTestingTrack = true;
		StartGame();
	}

	public void StopTestingTrack()
	{
		LowDebug.Log("Back to the editor");
		ClearRace();
		isTestingTrack = false;
		state = EGameState.EDITOR;
	}

	/// <summary>
	/// The editor takes over once its scene is loaded, with trackToLoadOnEditorStart if one was chosen by then
	/// </summary>
	public void StartEditor()
	{
		LowDebug.Log("Starting the editor");
		ClearRace();
		isTestingTrack = false;
		TrackMaster.SoftUnload();
		SceneManager.LoadSceneAsync(EDITOR_SCENE);
	}

	public void QuitAndReturnToLobby()
	{
		LowDebug.Log("Returning to the lobby");
		ReturnToFrontEnd();
	}

	public void QuitAndReturnToFrontEnd()
	{
		LowDebug.Log("Returning to the front end");
		ReturnToFrontEnd();
	}

	/// <summary>
	/// The front end shows the lobby by itself while the network is exchanging
	/// </summary>
	private void ReturnToFrontEnd()
	{
		ClearRace();
		isTestingTrack = false;
		state = EGameState.MENU;
		TrackMaster.SoftUnload();
		SceneManager.LoadSceneAsync(FRONTEND_SCENE);
	}

	/// <summary>
	/// Takes the cars off and forgets the finish times, the players stay
	/// </summary>
	private void ClearRace()
	{
		DestroyGhostPlayers();
		foreach (Driver driver in Players)
		{
			if (driver.hasCar)
			{
				driver.DestroyCar();
			}
			driver.DisableLayoutFollowing();
			driver.DeclareRaceFinished(null);
		}
		if (gameCamera)
		{
			Destroy(gameCamera);
			gameCamera = null;
		}
	}

	private void OnActiveSceneChanged(Scene previous, Scene next)
	{
		if (next.name != EDITOR_SCENE) return;

		state = EGameState.EDITOR;
		if (trackToLoadOnEditorStart != null)
		{
			LowDebug.Log("Loading track " + trackToLoadOnEditorStart.track?.trackName + " in the editor");
			Disk.LoadTrack(trackToLoadOnEditorStart);
			trackToLoadOnEditorStart = null;
		}
	}
	#endregion
}
