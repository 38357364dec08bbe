using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using ContentServer.API.Items;
using Dummiesman;
using ICSharpCode.SharpZipLib.Tar;
using DalnoVo.Cryptography;
using ObvoTia.Shared;
using ObvoTia.Shared.Encryption;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

/// <summary>
/// Handles reading/writing from/to disk
/// </summary>
public static class Disk {

	/// <summary>
	/// contents holds the whole file as read from disk. Entries built for pinned files in
	/// DestroyDownloadedTracks carry no contents.
	/// </summary>
	public class TrackFile {
		public FileInfo file;
		public TrackInfo track;
		public byte[] contents;
	}

	/// <summary>
	/// The numeric order is meaningful. Math.Max in LoadPak and the "&gt; AUTONOMY" test in
	/// GetLoadedTransformativeMods both rely on VANILLA &lt; AUTONOMY &lt; ADDITIONAL_CONTENT &lt;
	/// ALTERED_CONTENT.
	/// </summary>
	public enum EModState : byte {
		VANILLA = 0,
		AUTONOMY = 1,
		ADDITIONAL_CONTENT = 2,
		ALTERED_CONTENT = 3
	}

	public const string SOFTDATA_FOLDER_NAME = "SOFTDATA";
	public static readonly string SOFTDATA_PATH;

	public static readonly byte MAX_COLOR_COUNT;
	/// <summary>
	/// Bump this whenever the driver file layout changes. The loader accepts 3 and above, and reads
	/// the horn only from version 4.
	/// </summary>
	private const byte DRIVER_PROFILE_VERSION = 4;

	public static readonly string OBVOTIA_BASE_PATH;

	private const string DRIVER_FILENAME = "Driver.dat";
	private static readonly string DRIVER_PATH;
	
	private const string OPTIONS_FILENAME = "Preferences.yml";
	private static readonly string OPTIONS_PATH;

	private const string TRACK_EXT = ".PNG";

	// To stay compatible with 1.10 version
	private static readonly string V1_10_OBVOTIA_BASE_PATH;
	private const string LOCAL_TRACKS_SUBPATH = "My tracks";
	private const string DOWNLOADED_TRACKS_SUBPATH = "Downloaded tracks";
	private static readonly string LOCAL_TRACKS_PATH;
	private static readonly string DOWNLOADED_TRACKS_PATH;

	private const string TEMP_FOLDER_NAME = "RUNNING";
	public static readonly string TEMP_FOLDER_PATH;

	private const string LOCALIZATION_PATH = "LOCALZTN";
	private const string LOCALIZATION_FLAG_IMAGE = "FLAG.PNG";
	private const string LOCALIZATION_FILE_NAME = "LANGUAGE";
	private readonly static string[] LOCALIZATION_FILE_EXTS = {
		SOUNDBANK_REGISTERS_EXT,
		".YML",
		".JSON"
	};

	private const string SOUNDBANK_BASE_PATH = "SOUND";
	private readonly static string SOUNDBANK_REGISTERS_PATH;
	private const string SOUNDBANK_REGISTERS_EXT = ".XML";

	private const string HOSTS_PATH = "HOSTS.XML";
	private const string KEYS_PATH = "KEYS.XML";

	// Pre v1.33 options file
	private const string V1_33_OPTIONS_FILENAME = "Preferences.dat";
	private static readonly string V1_33_OPTIONS_PATH;

	private const string CUSTOM_TRACKPARTS_PATH = "TRACKPCS";
	private const string CUSTOM_TRACKPARTS_EXT = ".YML";
	private const string CUSTOM_VEHICLES_PATH = "VEHICLES";
	private const string CUSTOM_VEHICLES_EXT = ".YML";
	private readonly static string CUSTOM_VEHICLES_DEFAULT_TIRE_SUBPATH = "STANDARD.OBJ";
	private const string AI_PATH = "AI";
	public const string AI_EXT = ".LUA";

	private const string MOD_FOLDER_NAME = "Mods";
	private readonly static string MOD_FOLDER_PATH;
	private const string MOD_PACK_EXT = ".PAK";
	private const string MOD_PACK_EXPECTED_VERSION = "PAK2";
	private const string MOD_PACK_ENCRYPTED_META_FILE = "?";
	private const string MOD_PACK_KEY = "So you found the key, huh";

	private readonly static List<string> MOD_CRITICAL_ADDITIONAL_FOLDERS = new List<string>() {
		CUSTOM_TRACKPARTS_PATH,
		CUSTOM_VEHICLES_PATH,
		AI_PATH
	};
	private readonly static List<string> MOD_CRITICAL_ALTERED_FOLDERS = new List<string>() {
		"INFO",
		"LOCALZTN",
		"MAINMENU",
		"MUSIC",
		"RACEMDES",
		"SOUND",
		"SPLASH",
		"BUILDER/VEHICLE",
		"BUILDER/TRACKPC",
		"BUILDER/TRTEXTS",
		"BUILDER/TRACKBG",
		"BUILDER/SKINS",
		"BUILDER/ARROWS"
	};

	public static List<TrackFile> tracks = new List<TrackFile>();

	public static bool wasDriverJustCreated = false;

	/// <summary>
	/// ContentBuildingProgression starts at 0, so this reads true until BuildContent finishes or
	/// LoadCustomTrackparts finds no files.
	/// </summary>
	public static bool IsBuildingContent => ContentBuildingProgression < 1f;
	public static float ContentBuildingProgression { get; private set; }
	public static string LastBuiltAsset { get; private set; }

	public static ReadOnlyCollection<LoadedModPack> LoadedModPacks => loadedModPacks.AsReadOnly();
	public static EModState ModState { get; private set; }

	/// <summary>
	/// Only a Running task counts; a task that is created but not yet started reads as not
	/// updating.
	/// </summary>
	public static bool IsUpdatingTrackList => updateTrackListTask != null && updateTrackListTask.Status == TaskStatus.Running;

	static Disk() {
		// Shipped data lies beside the game, what the player makes in the player's data folder
		SOFTDATA_PATH = Path.Combine(Application.streamingAssetsPath, SOFTDATA_FOLDER_NAME);
		// The driver file stores exactly this many color bytes. Changing the value shifts every
		// field after the colors in existing files.
		MAX_COLOR_COUNT = 2;
		OBVOTIA_BASE_PATH = Application.persistentDataPath;
		DRIVER_PATH = Path.Combine(OBVOTIA_BASE_PATH, DRIVER_FILENAME);
		OPTIONS_PATH = Path.Combine(OBVOTIA_BASE_PATH, OPTIONS_FILENAME);
		V1_33_OPTIONS_PATH = Path.Combine(OBVOTIA_BASE_PATH, V1_33_OPTIONS_FILENAME);
		LOCAL_TRACKS_PATH = Path.Combine(OBVOTIA_BASE_PATH, LOCAL_TRACKS_SUBPATH);
		DOWNLOADED_TRACKS_PATH = Path.Combine(OBVOTIA_BASE_PATH, DOWNLOADED_TRACKS_SUBPATH);
		MOD_FOLDER_PATH = Path.Combine(OBVOTIA_BASE_PATH, MOD_FOLDER_NAME);
		TEMP_FOLDER_PATH = Path.Combine(Application.temporaryCachePath, TEMP_FOLDER_NAME);
		SOUNDBANK_REGISTERS_PATH = SOUNDBANK_BASE_PATH;
		V1_10_OBVOTIA_BASE_PATH = Path.Combine(OBVOTIA_BASE_PATH, V1_10_BASE_PATH);
		V1_10_LOCAL_TRACKS_PATH = Path.Combine(V1_10_OBVOTIA_BASE_PATH, V1_10_LOCAL_TRACKS_SUBPATH);
		V1_10_DOWNLOADED_TRACKS_PATH = Path.Combine(V1_10_OBVOTIA_BASE_PATH, V1_10_DOWNLOADED_TRACKS_SUBPATH);

		loadedModPacks = new List<LoadedModPack>();
		modelsToLoad = new Queue<string>();
		materialsToLoad = new Queue<string>();
		trackPartsToBuild = new Queue<TrackPartSheet>();
		vehiclesToBuild = new Queue<VehicleSheet>();
	}

	public static void CopyDeployableAssetsIfNecessary() {
		CreateIfNotExists();
		CopyBaseTracksIfNecessary();

		// Copy the PAK runner into the Mods folder
		string pakFile = Path.GetFileNameWithoutExtension(Game.i.library.pakHelper.name) + ".EXE";
		// The helper executable is rewritten every time this runs.
		File.WriteAllBytes(Path.Combine(MOD_FOLDER_PATH, pakFile), Game.i.library.pakHelper.bytes);
	}

	/// <summary>
	/// Attempts to load a script from the virtual file system
	/// </summary>
	/// <param name="nameWithExt"></param>
	/// <param name="contents"></param>
	/// <returns></returns>
	public static bool LoadAIScript(string nameWithExt, out string contents) {
		if (VirtualFileSystem.Exists(nameWithExt)) {
			contents = VirtualFileSystem.ReadAllText(nameWithExt);
			return true;
		} else {
			contents = null;
			return false;
		}
	}

	public static IEnumerable<string> GetAIScripts() {
		return VirtualFileSystem
			.GetFiles(AI_PATH)
			.Where((n) => n.ToUpper().EndsWith(AI_EXT));
	}

	public static bool LoadKeys()
    {
		// Keys are read at most once; later calls return true without touching the disk.
		if (Encrypter.isInitialized)
			return true;

		if (VirtualFileSystem.Exists(KEYS_PATH))
        {
			LowDebug.Log("Reading key from disk at path KEYS.XML...");
			Encrypter.Initialize(VirtualFileSystem.ReadAllText(KEYS_PATH), true);
			LowDebug.Log("Done! Pubkey is " + Encrypter.Serialize(false));
			return true;
        }

		return false;
    }

	/// <summary>
	/// Returns the current track count
	/// </summary>
	/// <returns></returns>
	public static int GetTrackCount(bool dwn = false) {
		CreateIfNotExists();
		var files = Directory.GetFiles(dwn ? DOWNLOADED_TRACKS_PATH : LOCAL_TRACKS_PATH);
		return files.Where((file) => file.ToUpper().EndsWith(TRACK_EXT)).Count();
	}

	/// <summary>
	/// Clears the internal track list
	/// </summary>
	public static void ClearTrackList() {
		lock (tracks) {
			tracks.Clear();
		}
	}

	static bool isRequestingUpdateCancellation = false;
	static Task updateTrackListTask = null;
	/// <summary>
	/// Updates the track list from chosen source
	/// </summary>
	public static void UpdateTrackList(bool fromOnline = false, Action thenTask = null) {
		CreateIfNotExists();
		LowDebug.Log("Updating track list!");
		// A running refresh is asked to stop, then waited for, so two tasks never fill the list at
		// once. The flag must be reset before the new task starts, or the new task would stop at
		// once.
		if (IsUpdatingTrackList) {
			isRequestingUpdateCancellation = true;
			Task.WaitAny(updateTrackListTask);
		}
		isRequestingUpdateCancellation = false;
		updateTrackListTask = new Task(
			() => {
				lock (tracks) {
					tracks.Clear();

					List<TrackFile> found = new List<TrackFile>();

					var files = Directory.GetFiles(fromOnline ? DOWNLOADED_TRACKS_PATH : LOCAL_TRACKS_PATH);
					foreach (var file in files) {
						if (file.ToUpper().EndsWith(TRACK_EXT)) {
							// The flag is checked once per matching file, so a cancelled task
							// stops between files, not in the middle of one.
							if (isRequestingUpdateCancellation) {
								// This breaks away this task to remove "overdispatching" when scrolling through the track list
								break;
							}

							FileInfo fi = new FileInfo(Path.Combine(fromOnline ? DOWNLOADED_TRACKS_PATH : LOCAL_TRACKS_PATH, file));
							byte[] data = File.ReadAllBytes(Path.Combine(fromOnline ? DOWNLOADED_TRACKS_PATH : LOCAL_TRACKS_PATH, file));
							TrackInfo info;
							try {
								info = TrackMaster.ParseHeaders(data);
							} catch (TrackDecoder.DecodingErrorException) {
								info = new TrackInfo() {
									trackName = "???",
									author = "???",
									validity = TrackInfo.EValidity.DECODING_ERROR
								};
							} catch (Exception e) {
								info = new TrackInfo() {
									trackName = "???",
									author = "???",
									validity = TrackInfo.EValidity.DECODING_ERROR
								};
								Debug.LogError($"{file}: {e}");
								// Any other exception only logs, and the file is left out of the
								// list.
								continue;
							}
							found.Add(new TrackFile() { file = fi, contents = data, track = info });
						}
					}

					LowDebug.Log(string.Format("Found {0} tracks", found.Count));

					// Protected (pinned) tracks sort first, then by name.
					tracks = found.OrderByDescending((o) => o.track.isProtected).ThenBy((o) => o.track.trackName).ToList();
				}
				if (thenTask != null) {
					// The task runs off the main thread, so the callback is handed to the
					// main-thread dispatcher.
					UnityMainThreadDispatcher.Instance().Enqueue(thenTask);
				}
			}
		);
		updateTrackListTask.Start();
	}

	/// <summary>
	/// Calls Game.Load track, but with a disk helper function
	/// </summary>
	/// <param name="file"></param>
	public static void LoadTrack(TrackFile file) {
		TrackMaster.LoadFrom(file.contents);
	}

	/// <summary>
	/// Saves a track to disk
	/// </summary>
	/// <param name="trackName"></param>
	/// <param name="data"></param>
	/// <param name="isDownloaded"></param>
	/// <returns>Created file name</returns>
	public static string SaveTrack(string trackName, byte[] data, bool isDownloaded = false) {
		string trackFileName = GetFileNameForTrack(trackName, isDownloaded);
		LowDebug.Log("Wrote track " + trackFileName + string.Format(" ({0} bytes) ", data.Length) + (isDownloaded ? "" : "(local) "));
		File.WriteAllBytes(Path.Combine(isDownloaded ? DOWNLOADED_TRACKS_PATH : LOCAL_TRACKS_PATH, trackFileName), data);
		return trackFileName;
	}

	/// <summary>
	/// When saving a replay, this should be called to overwrite the local version of a track in case a shorter time is made.
	/// </summary>
	public static void SaveTrackLocalOverwriteByGUIDAsync(TrackInfo info, byte[] data) {
		LowDebug.Log("Trying to overwrite a track with GUID " + info.id);
		// The search runs only after the local list has been refreshed, and it runs on the main
		// thread.
		UpdateTrackList(false, () => {
			foreach (var track in tracks) {
				if (track.track.id == info.id) {
					LowDebug.Log("Found track with identical GUID for overwrite, destroying " + track.file.FullName + " to write " + info.trackName);
					// FullName is rooted, so Path.Combine in DestroyTrack returns it unchanged
					// instead of joining it to the tracks folder.
					DestroyTrack(track.file.FullName);

					// The new file name is chosen afresh and can differ from the one just deleted.
					SaveTrack(info.trackName, data);
					return;
				}
			}
			LowDebug.LogWarning("??? Could not find a record to overwrite. This should only happen if I downloaded a map and beat a record offline on it. Writing " + info.trackName + " to disk.");
			SaveTrack(info.trackName, data);
		});
	}

	/// <summary>
	/// Destroys the track from disk
	/// </summary>
	/// <param name="fileName"></param>
	public static void DestroyTrack(string fileName, bool isLocal = true) {
		string file = Path.Combine(isLocal ? LOCAL_TRACKS_PATH : DOWNLOADED_TRACKS_PATH, fileName);
		if (File.Exists(file)) {
			File.Delete(file);
		}
	}

	/// <summary>
	/// Destroys the track from disk
	/// </summary>
	/// <param name="fileName"></param>
	public static void DestroyDownloadedTrack(string fileName) {
		string file = Path.Combine(DOWNLOADED_TRACKS_PATH, fileName);
		if (File.Exists(file)) {
			File.Delete(file);
		}
	}

	/// <summary>
	/// Creates the game folders if they do not exists
	/// </summary>
	private static void CreateIfNotExists() {
		if (!Directory.Exists(OBVOTIA_BASE_PATH)) {
			Directory.CreateDirectory(OBVOTIA_BASE_PATH);
		}
		if (!Directory.Exists(LOCAL_TRACKS_PATH)) {
			Directory.CreateDirectory(LOCAL_TRACKS_PATH);
		}

		if (!Directory.Exists(DOWNLOADED_TRACKS_PATH)) {
			// The attribute is set only when the folder is first created.
			var dirInfo = Directory.CreateDirectory(DOWNLOADED_TRACKS_PATH);

			// I need this folder to not show up in people's drives, because they will try to download demos off of it.
			dirInfo.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
		}

		if (!Directory.Exists(MOD_FOLDER_PATH)) {
			Directory.CreateDirectory(MOD_FOLDER_PATH);
		}

		if (!Directory.Exists(TEMP_FOLDER_PATH)) {
			Directory.CreateDirectory(TEMP_FOLDER_PATH);
		}

		// Only top-level files are copied from the old folders, which are then deleted with their
		// contents.
		if (Directory.Exists(V1_10_LOCAL_TRACKS_PATH)) {
			// This will pull in Pre-v1.11 tracks!
			DirectoryCopy(V1_10_LOCAL_TRACKS_PATH, LOCAL_TRACKS_PATH, false);
			Directory.Delete(V1_10_LOCAL_TRACKS_PATH, true);

			LowDebug.Log((Extensions.Format("Imported directory {0} into {1} (Pre-v1.11 tracks)", V1_10_LOCAL_TRACKS_PATH, LOCAL_TRACKS_PATH)));
		}
		if (Directory.Exists(V1_10_DOWNLOADED_TRACKS_PATH)) {
			// This will pull in Pre-v1.11 tracks!
			DirectoryCopy(V1_10_DOWNLOADED_TRACKS_PATH, DOWNLOADED_TRACKS_PATH, false);
			Directory.Delete(V1_10_DOWNLOADED_TRACKS_PATH, true);

			LowDebug.Log((Extensions.Format("Imported directory {0} into {1} (Potentially pinned downloaded pre-v1.11 tracks)", V1_10_DOWNLOADED_TRACKS_PATH, DOWNLOADED_TRACKS_PATH)));
		}
		// Anything else left under the old base folder is removed as well.
		if (Directory.Exists(V1_10_OBVOTIA_BASE_PATH)) {
			Directory.Delete(V1_10_OBVOTIA_BASE_PATH, true);
		}
	}

	/// <summary>
	/// Returns the best file name for the track enlisted.
	/// To avoid naming conflicts, we need one that is not already taken by another track
	/// </summary>
	/// <param name="trackName"></param>
	/// <returns></returns>
	private static string GetFileNameForTrack(string trackName, bool isDownloaded) {
		CreateIfNotExists();

		List<string> fileNames = new List<string>(Directory.GetFiles(isDownloaded ? DOWNLOADED_TRACKS_PATH : LOCAL_TRACKS_PATH).Select((o) => Path.GetFileName(o)));
		// Only the name's last segment is kept, so the file stays inside its folder
		trackName = Path.GetFileName(trackName);
		// Names longer than 8 characters are cut to 6 plus "~1", DOS style. "Speedway Run" becomes
		// "SPEEDW~1.PNG", while "Loop" stays "LOOP.PNG".
		string suggestedFileName = ((trackName.Length > 8 ? trackName.Substring(0, 6) + "~1" : trackName).ToUpper() + TRACK_EXT);
		// Existing names are matched exactly. Suggested names are always upper case, so only
		// upper-case files on disk can collide.
		bool isTaken = fileNames.Contains(suggestedFileName);
		int i = 2;
		while (isTaken) {
			// On a collision, numbering starts at ~2 and any name over 6 characters is cut to 6. A
			// taken "CANYONS1.PNG" (8 characters) becomes "CANYON~2.PNG", then "CANYON~3.PNG".
			suggestedFileName = ((trackName.Length > 6 ? trackName.Substring(0, 6) : trackName) + "~" + i).ToUpper() + TRACK_EXT;
			isTaken = fileNames.Contains(suggestedFileName);
			i++;
		}
		return suggestedFileName;
	}

	public static void LoadCustomVehicles() {
		CreateIfNotExists();

		IEnumerable<string> files = VirtualFileSystem.GetFiles(CUSTOM_VEHICLES_PATH)
			.Select((o) => o.ToUpper())
			.Where((o) => o.EndsWith(CUSTOM_VEHICLES_EXT));

		List<string> readModelPaths = new List<string>();
		List<VehicleSheet> readVehicleSheets = new List<VehicleSheet>();

		foreach (var file in files) {
			CustomVehicleDefinition definition;
			try {
				// Unknown YAML keys are ignored. Only a YamlException skips the file; other
				// exceptions propagate.
				definition = new DeserializerBuilder().WithNamingConvention(new PascalCaseNamingConvention()).IgnoreUnmatchedProperties().Build().Deserialize<CustomVehicleDefinition>(VirtualFileSystem.ReadAllText(file));
			} catch (YamlDotNet.Core.YamlException e) {
				LowDebug.LogWarning($"Could not read custom vehicle {file}: {e}");
				continue;
			}
			if (string.IsNullOrEmpty(definition.Id)) {
				LowDebug.LogWarning($"No ID given for vehicle {file}, skipping entirely");
				continue;
			}
			var sheet = VehicleSheet.CreateInstance<VehicleSheet>();

			sheet.name = definition.Id;

			// Those Are straightforward
			sheet.acceleration = definition.Acceleration;
			sheet.airControl = definition.AirControlAmount;
			sheet.backwardsSpeedLimit = definition.BackpedalSpeedAmount;
			sheet.colors = definition.ColorCount;
			sheet.engine = definition.EngineType;
			sheet.forwardFriction = definition.ForwardFriction;
			sheet.groundCheckLength = definition.GroundCheckLength;
			sheet.groundRepulsion = definition.GroundRepulsion;
			sheet.headlightsColor = definition.HeadlightsColor.Color;
			sheet.inertia = definition.Inertia;
			sheet.maxSpeed = definition.MaxSpeed;
			sheet.maxTurn = definition.MaxTurn;
			sheet.pitchMultiplier = definition.PitchMultiplier;
			sheet.steerForceWhenTurning = definition.SpinForceWhenTurning;
			sheet.turnFriction = definition.TurnFriction;
			sheet.turnSpeed = definition.TurnSpeed;
			sheet.turnSpeedRedux = definition.TurnSpeedReduction;
			sheet.weight = definition.Weight;

			// Tires
			bool different = definition.HasDifferentFrontAndRearTires; // a car without custom tires can't have different tires, and that's on purpose lol
			bool custom = definition.HasCustomTires;
			if (!custom) {
				// Without custom tires, both axles use the default tire model, whatever the file
				// says.
				definition.FrontTiresModelPath = CUSTOM_VEHICLES_DEFAULT_TIRE_SUBPATH;
				definition.BackTiresModelPath = CUSTOM_VEHICLES_DEFAULT_TIRE_SUBPATH;
			} else {
				if (string.IsNullOrEmpty(definition.BackTiresModelPath)) {
					// When custom, an empty back tire path falls back to the front one.
					definition.BackTiresModelPath = definition.FrontTiresModelPath;
				}
			}

			if (string.IsNullOrEmpty(definition.ModelPath)) {
				LowDebug.LogWarning($"Skipping vehicle {definition.Id} because no model is defined for this vehicle!");
				continue;
			}

			// From here on, every path is rooted under the VEHICLES folder of the virtual file
			// system.
			definition.ModelPath = Path.Combine(CUSTOM_VEHICLES_PATH, Extensions.UnifyDirectorySeparators(definition.ModelPath));
			definition.FrontTiresModelPath = Path.Combine(CUSTOM_VEHICLES_PATH, Extensions.UnifyDirectorySeparators(definition.FrontTiresModelPath));
			definition.BackTiresModelPath = Path.Combine(CUSTOM_VEHICLES_PATH, Extensions.UnifyDirectorySeparators(definition.BackTiresModelPath));

			if (!VirtualFileSystem.Exists(definition.ModelPath)) {
				LowDebug.LogWarning($"Skipping vehicle {definition.Id} because no models were found at path {definition.ModelPath}");
				continue;

			}
			// Only custom tire paths are checked for existence; the default tire path is not.
			if (custom && !VirtualFileSystem.Exists(definition.FrontTiresModelPath)) {
				LowDebug.LogWarning($"Vehicle {definition.Id}: custom front tires cannot be found at path {definition.FrontTiresModelPath}, replacing with default tires");
				definition.FrontTiresModelPath = Path.Combine(CUSTOM_VEHICLES_PATH, Extensions.UnifyDirectorySeparators(CUSTOM_VEHICLES_DEFAULT_TIRE_SUBPATH));
			}
			if (custom && different && !VirtualFileSystem.Exists(definition.BackTiresModelPath)) {
				LowDebug.LogWarning($"Vehicle {definition.Id}: custom back tires cannot be found at path {definition.BackTiresModelPath}, replacing with front tires");
				definition.BackTiresModelPath = definition.FrontTiresModelPath;
			}

			// Three model entries per vehicle. Repeated tire models are skipped later in
			// BuildModels.
			readModelPaths.Add(definition.ModelPath);
			readModelPaths.Add(definition.FrontTiresModelPath);
			readModelPaths.Add(definition.BackTiresModelPath);

			sheet.SetCustomVehicleDefinition(definition);

			readVehicleSheets.Add(sheet);
		}

		// Nothing is queued until every file has been read.
		foreach (var vehicleSheet in readVehicleSheets) {
			vehiclesToBuild.Enqueue(vehicleSheet);
		}
		foreach (var model in readModelPaths) {
			modelsToLoad.Enqueue(model);
			// Vehicle models get no material, but a null is still queued to keep the two queues
			// paired.
			materialsToLoad.Enqueue(null);
		}
	}

	/// <summary>
	/// Loads and adds the custom track parts to the library
	/// </summary>
	public static void LoadCustomTrackparts() {
		CreateIfNotExists();

		IEnumerable<string> files = VirtualFileSystem.GetFiles(CUSTOM_TRACKPARTS_PATH)
			.Select((o) => o.ToUpper())
			.Where((o) => o.EndsWith(CUSTOM_TRACKPARTS_EXT));
		// With no track part files, building is marked finished right away, without running
		// BuildContent.
		if (files.Count() <= 0) {
			ContentBuildingProgression = 1f;
			return;
		}

		List<string> objMaterialsToLoad = new List<string>();
		List<string> readModelPaths = new List<string>();
		List<TrackPartSheet> readTrackPartSheets = new List<TrackPartSheet>();

		foreach (var file in files) {
			CustomTrackPartDefinition definition;
			try {
				definition = new DeserializerBuilder().WithNamingConvention(new PascalCaseNamingConvention()).IgnoreUnmatchedProperties().Build().Deserialize<CustomTrackPartDefinition>(VirtualFileSystem.ReadAllText(file));
			} catch (YamlDotNet.Core.YamlException e) {
				LowDebug.LogWarning($"Could not read custom trackpart {file}: {e}");
				continue;
			}

			// Initialize the config asset for this trackpart
			var sheet = TrackPartSheet.CreateInstance<TrackPartSheet>();

			sheet.category = TrackPartSheet.ECategory.MODPACK;

			sheet.customTrackPartDefinition = definition;
			sheet.canBePlacedRepeatedly = definition.CanBePlacedRepeatedly;
			sheet.id = byte.MaxValue;
			sheet.sizeX = definition.LengthOnGrid;
			sheet.sizeZ = definition.WidthOnGrid;
			sheet.isNavigationWall = definition.IsVeryTall;
			sheet.isAvailableToPlace = true;
			sheet.isBuildableUpon = definition.CanBeBuiltUpon;
			sheet.requiresGroundPiercing = definition.RequiresGroundRemoval;
			sheet.name = definition.Id;

			readTrackPartSheets.Add(sheet);

			foreach (var model in definition.Models) {
				// Unify directory separators first, if required then concat (windows/unix dir separator reasons)
				model.Path = Path.Combine(CUSTOM_TRACKPARTS_PATH, Extensions.UnifyDirectorySeparators(model.Path));
				if (!VirtualFileSystem.Exists(model.Path)) {
					LowDebug.LogWarning($"Skipping model {model.Path} from trackpart {definition.Id}, because the model file could not be found!");
					// foreach enumerates the array it started with, so replacing definition.Models
					// does not disturb the loop.
					definition.Models = definition.Models.Where(o => o != model).ToArray();
					continue;
				}

				readModelPaths.Add(model.Path);

				if (model.MaterialPath != null) {
					model.MaterialPath = Path.Combine(CUSTOM_TRACKPARTS_PATH, Extensions.UnifyDirectorySeparators(model.MaterialPath));
				}
				if (model.TexturePath != null) {
					model.TexturePath = Path.Combine(CUSTOM_TRACKPARTS_PATH, Extensions.UnifyDirectorySeparators(model.TexturePath));
				}

				// The default material path swaps the last 4 characters: "TRACKPCS/RAMP.OBJ"
				// becomes "TRACKPCS/RAMP.MTL".
				model.MaterialPath ??= model.Path.Substring(0, model.Path.Length - 4) + ".MTL";
				// Handling of automatically produced materials.
				if (VirtualFileSystem.Exists(model.MaterialPath)) {
					if ((string.IsNullOrEmpty(model.TexturePath) || !VirtualFileSystem.Exists(model.TexturePath))) {
						LowDebug.Log($"No texture file found for your model {model.Path} in trackpart {definition.Id}, I hope your MTL is correct and has a map_Kd element.");
					} else {
						// Texture exists! And most of the time, yet still, these exist due to mod-specific converter conventions.
						// So we'll add these only if we need to inject them.

						// Let's edit out material to include the texture.
						var materialLines = new List<String>(VirtualFileSystem.ReadAllLines(model.MaterialPath));
						// map_Kd is added only if missing. The material file is rewritten in both
						// cases.
						if (materialLines.Find((o) => o.StartsWith("map_Kd")) == null) {
							materialLines.Add($"map_Kd {model.TexturePath}");
							LowDebug.Log($"Added texture file path {model.TexturePath} to material {model.MaterialPath}");
						}
						VirtualFileSystem.WriteAllText(model.MaterialPath, string.Join(Environment.NewLine, materialLines)); // Update the file
					}

					// Defer this to when we have to build trackpcs.
					objMaterialsToLoad.Add(model.MaterialPath);
				} else {
					// Make sure you can build textureless models too.
					objMaterialsToLoad.Add(model.MaterialPath = null);
				}
			}
		}

		// Enqueue them as the last step when no problem has been encountered
		foreach (var trackPartSheet in readTrackPartSheets) {
			trackPartsToBuild.Enqueue(trackPartSheet);
		}
		foreach (var path in readModelPaths) {
			modelsToLoad.Enqueue(path);
		}
		foreach (var path in objMaterialsToLoad) {
			materialsToLoad.Enqueue(path);
		}
	}

	/// <summary>
	/// Writes the local driver profile from Game.localPlayer to disk
	/// </summary>
	public static void WriteLocalDriver() {
		CreateIfNotExists();

		Driver driver = Game.i.localPlayer;

		using (FileStream fs = new FileStream(DRIVER_PATH, FileMode.OpenOrCreate)) {
			using (BinaryWriter bw = new BinaryWriter(fs)) {
				// The field order here must match LoadLocalDriver: version, name, token, colors,
				// sheet name, horn. Strings are written length-prefixed by BinaryWriter.
				bw.Write(DRIVER_PROFILE_VERSION);
				bw.Write(driver.playerName);
				bw.Write(driver.token);
				for (int i = 0; i < MAX_COLOR_COUNT; i++) {
					bw.Write(driver.colors[i]);
				}
				bw.Write(driver.sheetName);
				bw.Write(driver.horn);
			}
		}

		// WriteLocalDriver clears the flag, which is why LoadLocalDriver sets it only after
		// writing.
		wasDriverJustCreated = false;
	}

	/// <summary>
	/// Loads the local driver profile
	/// </summary>
	public static void LoadLocalDriver() {
		// The driver always starts with a random sheet and the OS user name. Values from the file
		// replace these below.
		Driver driver = Game.i.AddDriver(Driver.EBrainType.LOCAL, Game.i.library.sheets[UnityEngine.Random.Range(0, Game.i.library.sheets.Count)].name, null, Environment.UserName, 0);

		// Init !
		if (!File.Exists(DRIVER_PATH)) {
			byte[] colors = new byte[MAX_COLOR_COUNT];
			for (int i = 0; i < MAX_COLOR_COUNT; i++) {
				colors[i] = (byte)UnityEngine.Random.Range(0, Game.CAR_COLORS.Length);
			}
			driver.colors = colors;
			// Horn numbers start at 1. With hornCount 5 and a random value of 0.5, the result is
			// floor(2.5) + 1 = 3.
			driver.horn = (byte)(Mathf.FloorToInt(Game.i.library.hornCount * UnityEngine.Random.value) + 1);

			WriteLocalDriver();

			wasDriverJustCreated = true;
		}

		// Load !
		try {
			byte version;
			using (FileStream fs = new FileStream(DRIVER_PATH, FileMode.Open)) {
				using (BinaryReader br = new BinaryReader(fs)) {
					version = br.ReadByte();
					// Files older than version 3 have no readable layout. A version 3 file leaves
					// the horn as it was.
					if (version >= 3) {
						driver.playerName = br.ReadString();
						driver.token = br.ReadString();
						for (int i = 0; i < MAX_COLOR_COUNT; i++) {
							driver.colors[i] = br.ReadByte();
						}
						driver.SetSheetName(br.ReadString());
						if (version >= 4) {
							driver.horn = br.ReadByte();
						}
					}
				}
			}
			if (version < 3) {
				LowDebug.LogWarning("Invalid driver file version, (found " + version + " while expecting " + DRIVER_PROFILE_VERSION + "), recreating driver file. This is normal.");
				Game.i.DestroyPlayer(driver.id);
				File.Delete(DRIVER_PATH);
				// The file has been deleted, so the recursive call takes the creation branch,
				// writes a current-version file and reads it back.
				LoadLocalDriver();
			}
		} catch (System.IO.EndOfStreamException) {
			LowDebug.LogWarning("Error while reading driver file (End of stream), recreating driver file. This is normal.");
			Game.i.DestroyPlayer(driver.id);
			File.Delete(DRIVER_PATH);
			LoadLocalDriver();
		}
	}

	/// <summary>
	/// Parses the headers of a track item and saves it to disk immediately.
	/// </summary>
	/// <param name="trackItem"></param>
	/// <returns></returns>
	public static TrackFile SaveTrackFromOnline(TrackItem trackItem) {
		TrackInfo info = TrackDecoder.ParseHeaders(trackItem.data);

		// A previous download counts as the same track if either its online ID or its GUID
		// matches; its file is removed first.
		TrackFile oldTrackWithSameGUID = tracks.Find(o => info.onlineID == o.track.onlineID || info.id == o.track.id);
		if (oldTrackWithSameGUID != null) {
			DestroyDownloadedTrack(oldTrackWithSameGUID.file.Name);
		}

		// The data is marked protected before it is written, so the saved file reads as pinned and
		// survives DestroyDownloadedTracks.
		TrackDecoder.SetTrackProtection(trackItem.data, true);
		info.isProtected = true;
		info.onlineID = trackItem.id;
		info.createTime = trackItem.creation;
		string trackFileName = SaveTrack(info.trackName, trackItem.data, true);

		return new TrackFile() {
			contents = trackItem.data,
			track = info,
			file = new FileInfo(Path.Combine(DOWNLOADED_TRACKS_PATH, trackFileName))
		};
	}

	/// <summary>
	/// Writes new track files from an https call to the server, destroying pinned tracks in the process if they cannot be overwritten.
	/// </summary>
	/// <param name="records"></param>
	public static async Task WriteTracksFromOnline(List<TrackItem> trackItems, IProgress<float> progress = null) {
		// Try to queue 1 replay per map
		DestroyDownloadedTracks(out List<TrackFile> pinnedTracks);
		for (int i = 0; i < trackItems.Count; i++) {
			var item = trackItems[i];
			TrackInfo info = TrackDecoder.ParseHeaders(item.data);

			// Items whose GUID is already in the track list are not rewritten.
			if (tracks.Find(o => o.track.id == info.id) == null) {
				// Delete pinned tracks
				bool isProtected = false;
				// A pinned track with the same online ID is replaced, and the new copy keeps the
				// pinned state.
				pinnedTracks.FindAll(o => o.track.onlineID == item.id).ForEach((o) => {
					DestroyTrack(o.file.Name, false); // No need to pass the destroyed pinned concern as we know we have the same id
					isProtected = true;
					pinnedTracks.Remove(o);
					LowDebug.Log($"Destroying pinned track {o.file.Name}");
				});
				TrackDecoder.SetTrackProtection(item.data, isProtected);
				SaveTrack(info.trackName, item.data, true);

				// Progress is reported only for written items. The 3rd item of 10 reports 0.3.
				progress?.Report((i + 1f) / trackItems.Count);
			}
		}
		if (pinnedTracks.Count > 0) {
			// Progress restarts at 0 for the second phase.
			progress?.Report(0f);
			// Handle deleted downloaded replays that were pinned but didn't get updated. This is obscure but we don't want users to brag/cheat with invisible fame in the leaderboards
			for (int i = 0; i < pinnedTracks.Count; i++) {
				TrackItem item = null;
				Game.network.contentServerClient.GetMapByID(pinnedTracks[i].track.onlineID, (o) => item = o);
				var startTime = DateTime.Now;
				// The server callback sets item. This polls every 25 ms for at most 1.5 s, about
				// 60 checks, before giving up on that track.
				while ((DateTime.Now - startTime).TotalSeconds < 1.5 && item == null) {
					await Task.Delay(25);
				}
				if (item == null) {
					LowDebug.LogWarning($"Could not update out-of-rotation pinned track {pinnedTracks[i].track.trackName}:{pinnedTracks[i].track.id} ({pinnedTracks[i].track.onlineID})");
				} else {
					DestroyTrack(pinnedTracks[i].file.Name, false);
					SaveTrack(pinnedTracks[i].track.trackName, item.data, true);
					LowDebug.Log($"Updated out-of-rotation pinned track {pinnedTracks[i].track.trackName}:{pinnedTracks[i].track.id} ({pinnedTracks[i].track.onlineID} successfully via direct routes");
				}

				progress?.Report((i + 1f) / pinnedTracks.Count);
			}
		}
	}

	public static async Task WriteTracksFromOnlineAndCallback(List<TrackItem> trackItems, Action asyncCallback = null) => await WriteTracksFromOnlineAndCallback(trackItems, null, asyncCallback);
	public static async Task WriteTracksFromOnlineAndCallback(List<TrackItem> trackItems, IProgress<float> progress = null, Action asyncCallback = null) {
		await WriteTracksFromOnline(trackItems, progress);
		asyncCallback?.Invoke();
	}

	/// <summary>
	/// Using set filters, destroys all unpinned downloaded replays
	/// </summary>
	private static void DestroyDownloadedTracks() => DestroyDownloadedTracks(out _);

	/// <summary>
	/// Using set filters, destroys all unpinned downloaded replays
	/// </summary>
	private static void DestroyDownloadedTracks(out List<TrackFile> pinnedFiles) {
		CreateIfNotExists();
		pinnedFiles = new List<TrackFile>();

		var files = Directory.GetFiles(DOWNLOADED_TRACKS_PATH);
		foreach (var file in files) {
			if (file.ToUpper().EndsWith(TRACK_EXT)) {
				try {
					var info = TrackDecoder.ParseHeaders(File.ReadAllBytes(file));
					// With pinning disabled, pinned files are deleted too.
					if (!info.isProtected || Game.i.disablePinning) {
						LowDebug.Log("Destroying downloaded track " + file + " because it's not protected or pinning is disabled (" + Game.i.disablePinning + ")");
						File.Delete(file);
						// Don't forget to remove the track from the library too. Some tasks CAN get kinda async. But will be in the lib only once.
						tracks.RemoveAll((o) => o.track.id == info.id);
					} else {
						pinnedFiles.Add(new TrackFile() { track = info, file = new FileInfo(file) });
					}
				} catch (TrackDecoder.DecodingErrorException e) {
					LowDebug.LogWarning("Error while loading file " + file + ": " + e.ToString());
				}
			}
		}
	}

	/// <summary>
	/// Loads all localization packs from the disk
	/// </summary>
	public static void LoadLocalization() {
		LowDebug.Log("Loading localization...");

		var dirs = VirtualFileSystem.GetDirectories(LOCALIZATION_PATH);
		foreach (var dir in dirs) {
			bool foundSomething = false;
			// The extensions are tried in the order XML, YML, JSON, and the first one found with a
			// flag wins for that folder.
			foreach (var ext in LOCALIZATION_FILE_EXTS) {
				string visibleLangFileName = LOCALIZATION_FILE_NAME + ext;
				string visibleLangFilePath = Path.Combine(dir, visibleLangFileName);

				string flagImagePath = Path.Combine(dir, LOCALIZATION_FLAG_IMAGE);

				if (VirtualFileSystem.Exists(visibleLangFilePath) && VirtualFileSystem.Exists(flagImagePath)) {
					// This is the best place to make square sprites
					int size = 64;
					Texture2D imageTexture = new Texture2D(size, size);
					imageTexture.LoadImage(VirtualFileSystem.ReadAllBytes(flagImagePath));
					Language language = new Language(Sprite.Create(
						imageTexture,
						new Rect(0, 0, size, size),
						Vector2.one * .5f
					), Path.GetFileName(dir));

					// Load depending on the language file format
					switch (ext) {
						// Language files use the same ".XML" extension as sound banks, so the same
						// constant serves as the case label.
						case SOUNDBANK_REGISTERS_EXT:
							Localization.LoadLegacyLanguageFromXML(language, VirtualFileSystem.ReadAllText(visibleLangFilePath));
							break;
						case ".YML":
							Localization.LoadLanguageFromYAML(language, VirtualFileSystem.ReadAllText(visibleLangFilePath));
							break;
						case ".JSON":
							Localization.LoadLanguageFromJSON(language, VirtualFileSystem.ReadAllText(visibleLangFilePath));
							break;
					}

					foundSomething = true;
					// Duplicates are EXPECTED for defining different EXTs for a same language file.
					// When 2 assets have the same file, even if they're in an inconvenient order, user's choice comes first, so we break here.
					break;
				}
			}
			if (!foundSomething) {
				LowDebug.LogWarning("Skipped invalid language " + dir + ": missing lang file or flag. Accepted formats: " + string.Join(" ", LOCALIZATION_FILE_EXTS));
			}
		}
	}

	/// <summary>
	/// Writes options to disk
	/// </summary>
	public static void WriteOptions() {
		LowDebug.Log("Writing options to disk at " + OPTIONS_PATH);
		CreateIfNotExists();

		var options = Game.options;

		var serializer = new SerializerBuilder()
			.EnsureRoundtrip()
			.WithTagMapping("!Options", typeof(Options))
			.Build();

		try {
			// Create truncates, so a shorter file leaves no old bytes behind.
			using (var fs = new FileStream(OPTIONS_PATH, FileMode.Create)) {
				using (var w = new StreamWriter(fs, System.Text.Encoding.UTF8)) {
					serializer.Serialize(w, options);
				}
			}
		} catch (Exception ex) {
			LowDebug.LogError("Error when trying to access / WRITE the Options file: \n" + ex.ToString());
		}
	}

	/// <summary>
	/// Loads the game options from disk
	/// </summary>
	public static void LoadOptions() {
		CreateIfNotExists();

		Options options = new Options();

		try {
			if (File.Exists(OPTIONS_PATH)) {
				var deserializer = new DeserializerBuilder()
					.WithTagMapping("!Options", typeof(Options))
					.IgnoreUnmatchedProperties()
					.Build();

				using (var fs = new FileStream(OPTIONS_PATH, FileMode.Open)) {
					using (var r = new StreamReader(fs)) {
						options = deserializer.Deserialize<Options>(r);
						options.RefreshScreen();
					}
				}
			} else if (File.Exists(V1_33_OPTIONS_PATH)) {
				var formatter = new BinaryFormatter();

				using (var fs = new FileStream(V1_33_OPTIONS_PATH, FileMode.Open)) {
					LowDebug.Log("Read legacy (pre v1.34) options file at " + V1_33_OPTIONS_PATH);
					options = (Options)formatter.Deserialize(fs);
					options.RefreshScreen();
				}
				// The legacy file is deleted and the options are rewritten as YAML, so the next
				// run takes the YAML branch.
				File.Delete(V1_33_OPTIONS_PATH);

				// WriteOptions serializes Game.options, so it must be set before the call.
				Game.options = options;
				Disk.WriteOptions();
			}
		} catch (Exception ex) {
			LowDebug.LogError("Error when trying to access / load the Options file: \n" + ex.ToString());
			// Any failure while reading falls back to default options.
			options = new Options();
		}

		Game.options = options;
	}

	/// <summary>
	/// Loads sounds from disk and makes them available to set them inside a CarAudioProfile.
	/// </summary>
	public static void LoadSounds() {
		List<string> plannedSoundBanks = new List<string>();

		var files = VirtualFileSystem.GetFiles(SOUNDBANK_REGISTERS_PATH).Where((o) => o.EndsWith(SOUNDBANK_REGISTERS_EXT));
		foreach (var file in files) {
			plannedSoundBanks.Add(VirtualFileSystem.ReadAllText(file));
		}

		SoundPlayer.LoadSoundsFromXMLs(plannedSoundBanks);
	}

	/// <summary>
	/// Loads the endpoint list that was in this XML file
	/// </summary>
	public static void LoadEndpoints() {
		if (VirtualFileSystem.Exists(HOSTS_PATH)) {
			Game.network.LoadEndpointsFromXML(VirtualFileSystem.ReadAllText(HOSTS_PATH));
		}
	}

	/// <summary>
	/// Loads the mod paks
	/// </summary>
	public static void LoadPaks() {
		CreateIfNotExists();

		//We COPY the SOFTDATA in the temp folder first. This allows us to add stuff to it and not ruin the original
		DirectoryCopy(SOFTDATA_PATH, TEMP_FOLDER_PATH, true, true);

		// Parse mod stack list
		List<byte> modLoadOrder = new List<byte>();

		// The SOFTDATA copy is mounted before any pak. Each pak's folder is mounted after it in
		// LoadPak, in the order ListPaks returns them.
		VirtualFileSystem.MountRoot(new DirectoryInfo(TEMP_FOLDER_PATH));
		var paks = ListPaks();
		// With no paks, the checksum is cleared. loadedModPacks and ModState keep whatever they
		// held before, and only the SOFTDATA copy is mounted.
		if (paks.Count() == 0) {
			modStackSums = null;
			return;
		}
		loadedModPacks.Clear();

		foreach (var pak in paks) {
			LowDebug.Log("Loading pak " + pak + "...");
			try {
				modLoadOrder.AddRange(LoadPak(pak));
				LowDebug.Log("Success!");
			} catch (Exception ex) {
				LowDebug.LogWarning(string.Format("Error while loading PAK {0}:\n{1}", pak, ex));
			}
		}

		// The ordering is important. When loading sub-mods, submods may still exist on other client's machine even if they don't have it,
		// Resulting in a ddos/cheat, because they're not seeing the same track. We need a way to uniquely identify stuff across machines.
		// Store something like [01, 02, 05, 06, 02] in a list, order it, then take a checksum (CRC, or whatever fits in 1 byte).
		// If that matches with every other run clients of a race, it's the same thing, otherwise, sorry, there's a discrepancy somewhere.
		modLoadOrder.Sort();
		// Sorting first means the same set of packs gives the same bytes, and the same checksum,
		// whatever order the Mods folder lists them in.
		modStackSums = CRC16.ComputeChecksumBytes(modLoadOrder.ToArray());
	}

	/// <summary>
	/// Order does not matter, but both lists must have the same number of entries, and every given
	/// entry must be one of mine.
	/// </summary>
	public static bool HasSameLoadedModsAsMe(string[] modList) {
		var mods = new List<string>(GetLoadedTransformativeMods());
		if (modList.Length != mods.Count) {
			return false;
		}
		foreach (var modpack in modList) {
			if (!mods.Contains(modpack)) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Returns true if mods in this list contain at least all the transformative mods I have.
	/// This means additional cosmetic mods may be shipped in the list and will still return true.
	/// </summary>
	/// <param name="modList"></param>
	public static bool HasAtLeastMyMods(string[] modList) {
		// Extra entries in modList are allowed; only my transformative mods must all be present.
		var mods = GetLoadedTransformativeMods();
		var modsAgainst = new List<string>(modList);
		foreach (var mod in mods) {
			if (!modsAgainst.Contains(mod)) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Returns transformative mods (above Autonomy only.)
	/// </summary>
	/// <returns></returns>
	public static IEnumerable<string> GetLoadedTransformativeMods() => loadedModPacks.Where((o) => o.level > EModState.AUTONOMY).Select((o) => o.ToString());
	public static IEnumerable<string> GetLoadedMods() => loadedModPacks.Select((o) => o.ToString());
	public static void DestroyTempFolder() {
		LowDebug.Log("Game terminated, destroying " + TEMP_FOLDER_PATH);
		// This removes the SOFTDATA copy and every extracted pak with it.
		Directory.Delete(TEMP_FOLDER_PATH, true);
	}

	public static void BuildCustomContent(Action callback = null) {
		Game.i.StartCoroutine(BuildContent(callback));
	}

	private static System.Collections.IEnumerator BuildContent(Action callback = null) {
		// With simulateSlowDisk, each built asset waits half a second instead of one frame.
		YieldInstruction waitForEndOfFrame = Game.i.simulateSlowDisk ? new WaitForSeconds(.5f) : new WaitForEndOfFrame();

		// The total is taken before any queue is drained. Each loop below runs only while its
		// queue is non-empty, so a zero total never reaches the division.
		int total = modelsToLoad.Count + trackPartsToBuild.Count + vehiclesToBuild.Count;

		// All models load before any track part or vehicle sheet is built.
		yield return BuildModels(waitForEndOfFrame, total);
		yield return BuildTrackParts(waitForEndOfFrame, total);
		yield return BuildVehicles(waitForEndOfFrame, total);

		ContentBuildingProgression = 1f;

		callback?.Invoke();
	}

	private static System.Collections.IEnumerator BuildVehicles(YieldInstruction waitForEndOfFrame, int total) {
		while (vehiclesToBuild.Count > 0) {
			VehicleSheet sheet = vehiclesToBuild.Dequeue();

			CustomVehicleBuilder.Build(sheet);

			builtAssets++;
			ContentBuildingProgression = (float)builtAssets / total;
			LastBuiltAsset = "vehicles:" + sheet.CustomVehicleDefinition.Id;
			yield return waitForEndOfFrame;
		}
	}

	private static System.Collections.IEnumerator BuildTrackParts(YieldInstruction waitForEndOfFrame, int total) {
		while (trackPartsToBuild.Count > 0) {
			TrackPartSheet sheet = trackPartsToBuild.Dequeue();

			CustomTrackPartBuilder.Build(sheet);

			builtAssets++;
			ContentBuildingProgression = (float)builtAssets / total;
			LastBuiltAsset = "trackpcs:" + sheet.customTrackPartDefinition.Id;
			yield return waitForEndOfFrame;
		}
	}

	private static System.Collections.IEnumerator BuildModels(YieldInstruction waitForEndOfFrame, int total) {
		// Loaded models are parked 100000 units out on every axis, away from the playing area.
		int isolationWorldOrigin = 100000; // 100 kilometers ! Hopefully nobody is stupid enough to put race tracks 100 kilometers away from the origin.
		var modelsFolder = new GameObject("CUSTOM_MODELS").transform;
		modelsFolder.parent = Game.i.transform;
		modelsFolder.localPosition = Vector3.one * isolationWorldOrigin; // 100 kilometers ! Hopefully nobody is stupid enough to put race tracks 100 kilometers away from the origin.

		List<(string model, string materials)> alreadyGeneratedModels = new List<(string, string)>();

		while (modelsToLoad.Count > 0) {
			string model = modelsToLoad.Dequeue();
			// modelsToLoad and materialsToLoad are parallel queues read in lockstep. Every model
			// path enqueued anywhere must be matched by exactly one material entry, null when
			// there is none, or every later model gets the wrong material.
			string material = materialsToLoad.Dequeue();

			string modelShortName = Path.GetFileNameWithoutExtension(model);

			// Prevents reloading of the same model/material combination
			if (alreadyGeneratedModels.FindIndex((o) => o.materials == material && o.model == model) >= 0) {
				builtAssets++;
				continue;
			} else {
				alreadyGeneratedModels.Add((model, material));
			}

			GameObject addedModel;
			if (material == null) {
				addedModel = new OBJLoader().Load(VirtualFileSystem.Resolve(model));
			} else {
				addedModel = new OBJLoader().Load(VirtualFileSystem.Resolve(model), VirtualFileSystem.Resolve(material));
			}

			UnityEngine.Object.DontDestroyOnLoad(addedModel);
			addedModel.transform.parent = modelsFolder;
			addedModel.transform.localPosition = Vector3.zero;

			// The key is "model:material". A null material concatenates as empty, so
			// "VEHICLES/CAR.OBJ" with no material becomes "VEHICLES/CAR.OBJ:".
			Game.i.library.customModels.Add(model + ":" + material, addedModel);

			builtAssets++;
			LastBuiltAsset = "mdl:" + modelShortName;
			LowDebug.Log("Loaded model " + LastBuiltAsset + " with material " + (material ?? "NULL"));
			ContentBuildingProgression = (float)builtAssets / total;
			yield return waitForEndOfFrame;
		}
	}

	/// <summary>
	/// Find all pak files in the Mods folder
	/// </summary>
	/// <returns></returns>
	private static IEnumerable<string> ListPaks() {
		return Directory.GetFiles(MOD_FOLDER_PATH).Where((file) => file.ToUpper().EndsWith(MOD_PACK_EXT));
	}

	/// <summary>
	/// Loads a mod pak at the path provided
	/// </summary>
	/// <param name="pakName"></param>
	private static byte[] LoadPak(string pakName) {
		// We want to unzip it, but only after renaming every file to make sure they are all uppercase
		string noExtPakName = Path.GetFileNameWithoutExtension(pakName);
		// The game itself casts directories to uppercase. This is a convoluted consequence of my repacker.
		string strippedPrefix = Path.Combine(MOD_FOLDER_PATH.ToUpper(), noExtPakName);
		string outFolder = Path.Combine(TEMP_FOLDER_PATH, noExtPakName);

		// The extraction folder is named after the pak file without its extension, so two paks
		// with the same base name share one folder.
		if (!Directory.Exists(outFolder)) {
			Directory.CreateDirectory(outFolder);
		}

		byte[] packCRC16;
		ModPackInfo packInfo = null;
		EModState level = EModState.AUTONOMY;
		using (FileStream pakFs = new FileStream(pakName, FileMode.Open)) {
			using (var tempMs = new MemoryStream()) {
				pakFs.CopyTo(tempMs);
				// The checksum covers the raw bytes of the whole pak file, which is read fully
				// into memory once.
				packCRC16 = CRC16.ComputeChecksumBytes(tempMs.ToArray());
			}
			// CopyTo leaves the stream at its end. Without the rewind, the tar reader would find
			// no entries.
			pakFs.Seek(0, SeekOrigin.Begin); // Rewind

			using (var tarStream = new TarInputStream(pakFs, System.Text.Encoding.UTF8)) {
				TarEntry entry;
				while ((entry = tarStream.GetNextEntry()) != null) {
					if (entry.IsDirectory) {
						CreateArborescence(entry, outFolder);
						continue;
					} else {
						// This is a file declaration
						if (entry.Name == MOD_PACK_ENCRYPTED_META_FILE) {
							LowDebug.Log("Reading meta file for pak " + pakName + "...");
							string meta;
							using (var ms = new MemoryStream()) {
								tarStream.CopyEntryContents(ms);
								try {
									meta = new AES(MOD_PACK_KEY).Decode(ms.ToArray());
								} catch (AES.AESCryptographyOperationException e) {
									LowDebug.LogWarning($"Error while loading metafile for pack {pakName}\n{e}");
									continue;
								}
							}

							// After decryption, the meta text is the packer version on its first
							// line, followed by the pack info as YAML. A version mismatch only
							// logs; loading continues.
							List<string> metaLines = new List<string>(meta.Split('\n'));
							// We expect a mod version, a header version, and a compressor tool version.
							string packerVersion = metaLines[0];
							if (packerVersion != MOD_PACK_EXPECTED_VERSION) {
								LowDebug.LogWarning($"Unexpected modpack version {packerVersion} (expected PAK2) in pack {pakName}");
							}
							metaLines.RemoveAt(0);
							string infoYaml = string.Join("\n", metaLines);
							// If a pak has no meta entry, packInfo stays null, and
							// LoadedModPack.Name falls back to the pak's file name.
							packInfo = new Deserializer().Deserialize<ModPackInfo>(infoYaml);
							packInfo.packerVersion = packerVersion;
							continue;
						}
						// Tar entry names always use '/', so they are converted to the local
						// separator before any comparison with strippedPrefix.
						string fileName = entry.Name.Replace('/', Path.DirectorySeparatorChar);

						// Don't try to strip off the basePath ever. If the mod has a folder with the same name twice somehow,
						// we just get the SOFTDATA because it's not off-bounds.
						// One downside/drawback to this, the second folder outside of the bounds MUST NOT exist or it will create WEIRD shortpaths issues.
						if (fileName.StartsWith(strippedPrefix)) {
							// The +1 also drops the separator after the prefix.
							// "<MODS>/MYPAK/SOUND/A.XML" becomes "SOUND/A.XML".
							fileName = fileName.Substring(strippedPrefix.Length + 1);
						}

						string destFileName = Path.Combine(outFolder, fileName);
						// An entry whose resolved path leaves outFolder, for example through "..",
						// is skipped and never written.
						if (!IsInsideFolder(destFileName, outFolder)) {
							LowDebug.LogWarning($"Skipping entry {entry.Name} in pack {pakName}: it points outside of {outFolder}");
							continue;
						}
						using (var outStr = new FileStream(destFileName, FileMode.Create)) {
							tarStream.CopyEntryContents(outStr);
						}
					}
				}
			}
		}
		// Folder names are compared relative to outFolder, with '/' separators and exact case.
		// Only whole matches like "BUILDER/SKINS" count, not a bare "BUILDER".
		foreach (var dir in Directory.GetDirectories(outFolder, "*", SearchOption.AllDirectories)) {
			string folderName = dir.Substring(outFolder.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
			// Altered content is the highest level, so the scan stops at the first match.
			// Additional content can only raise the level from AUTONOMY.
			if (MOD_CRITICAL_ALTERED_FOLDERS.Contains(folderName)) {
				level = EModState.ALTERED_CONTENT;
				break;
			}
			if (MOD_CRITICAL_ADDITIONAL_FOLDERS.Contains(folderName)) {
				level = EModState.ADDITIONAL_CONTENT;
			}
		}
		loadedModPacks.Add(new LoadedModPack(packInfo, pakName, outFolder, level));
		// ModState only ever rises as packs load, because the byte values of EModState are
		// compared.
		ModState = (EModState)Math.Max((byte)ModState, (byte)level);

		VirtualFileSystem.MountRoot(new DirectoryInfo(outFolder));

		return packCRC16;
	}

	/// <summary>
	/// If the local tracks folder is empty, writes deployment base tracks into it
	/// </summary>
	private static void CopyBaseTracksIfNecessary() {
		// Base tracks are written only when the folder holds no files of any kind.
		if (Directory.GetFiles(LOCAL_TRACKS_PATH).Length == 0) {
			foreach (TextAsset t in Game.i.library.baseTracks) {
				SaveTrack(t.name, t.bytes);
			}
		}
	}

	/// <summary>
	/// Recursively make all folders and subfolders
	/// </summary>
	private static void CreateArborescence(TarEntry entry, string basePath) {
		if (entry.IsDirectory) {
			string nextPath = Path.Combine(basePath, entry.Name);
			if (!IsInsideFolder(nextPath, basePath)) {
				LowDebug.LogWarning($"Skipping directory entry {entry.Name}: it points outside of {basePath}");
				return;
			}
			Directory.CreateDirectory(nextPath);

			// Only directory entries are recursed into; file entries are extracted by LoadPak.
			foreach (var subdirEntry in entry.GetDirectoryEntries()) {
				if (subdirEntry.IsDirectory) {
					CreateArborescence(subdirEntry, nextPath);
				}
			}
			return;
		}
	}

	/// <summary>
	/// Returns true if the path resolves to a location inside the given folder (or the folder itself)
	/// </summary>
	private static bool IsInsideFolder(string path, string folder) {
		// A trailing separator is appended so that a sibling such as ".../RUNNINGX" does not count
		// as inside ".../RUNNING". The second test accepts the folder itself.
		string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
		string fullPath = Path.GetFullPath(path);
		// The comparison is ordinal, so it is case-sensitive.
		return fullPath.StartsWith(fullFolder, StringComparison.Ordinal) || (fullPath + Path.DirectorySeparatorChar) == fullFolder;
	}

	private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overwrite = false) {
		// Get the subdirectories for the specified directory.
		DirectoryInfo dir = new DirectoryInfo(sourceDirName);

		if (!dir.Exists) {
			throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
		}

		DirectoryInfo[] dirs = dir.GetDirectories();

		// If the destination directory doesn't exist, create it.	
		if (!Directory.Exists(destDirName)) {
			Directory.CreateDirectory(destDirName);
		}

		// Get the files in the directory and copy them to the new location.
		FileInfo[] files = dir.GetFiles();
		foreach (FileInfo file in files) {
			string temppath = Path.Combine(destDirName, file.Name);
			file.CopyTo(temppath, overwrite);
		}

		// If copying subdirectories, copy them and their contents to new location.
		if (copySubDirs) {
			foreach (DirectoryInfo subdir in dirs) {
				string temppath = Path.Combine(destDirName, subdir.Name);
				DirectoryCopy(subdir.FullName, temppath, copySubDirs, overwrite);
			}
		}
	}

	///////////// Ver 1.10

	private static readonly string V1_10_LOCAL_TRACKS_PATH;
	private static readonly string V1_10_DOWNLOADED_TRACKS_PATH;
	private const string V1_10_BASE_PATH = "ObvoTia";
	private const string V1_10_LOCAL_TRACKS_SUBPATH = "LCLTRAKS";
	private const string V1_10_DOWNLOADED_TRACKS_SUBPATH = "DWTRAKS";


	private static System.Collections.Generic.List<Disk.LoadedModPack> loadedModPacks;

	static System.Collections.Generic.Queue<string> modelsToLoad;
	static System.Collections.Generic.Queue<string> materialsToLoad;
	static System.Collections.Generic.Queue<TrackPartSheet> trackPartsToBuild;
	static System.Collections.Generic.Queue<VehicleSheet> vehiclesToBuild;
	/// <summary>
	/// A single counter is shared by the three builders, so the progression is measured against the
	/// combined total.
	/// </summary>
	static int builtAssets;
	/// <summary>
	/// Bytes, including order of applied mods, for the ability to let modders develop non-transformative mods,
	/// allowing players to race together with many mods, but not be able to confirm eachother has the same mods unless strictly equal.
	/// </summary>
	private static byte[] modStackSums;

	/// <summary>
	/// Contains : modpack_name.(version/4) by author_or_publisher
	/// For easy serializing.
	/// </summary>
	public class LoadedModPack {
		public ModPackInfo info;
		public string pakPath;
		public string mountPath;
		/// <summary>
		/// Falls back to the pak's file name when the pak had no meta info.
		/// </summary>
		public string Name => info?.Name ?? Path.GetFileName(pakPath);
        public EModState level = EModState.AUTONOMY;

        public LoadedModPack(ModPackInfo info, string pakPath, string mountPath, EModState level) {
			this.info = info;
			this.pakPath = pakPath;
			this.mountPath = mountPath;
			this.level = level;
		}

		/// <summary>
		/// These strings are what HasSameLoadedModsAsMe and HasAtLeastMyMods compare, so changing
		/// the format changes what matches. A Version of 7 prints as "v007", e.g. "Foo.v007 by Bar
		/// (ALTERED_CONTENT)".
		/// </summary>
		public override string ToString() => $"{Name}.v{info?.Version:D3} by {info?.Author} ({level})";
	}
}
