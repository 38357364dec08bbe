/*
 * Tests of the game's data. Each test starts the game through GameHarness, offline except for the
 * mod pack test, after it writes files into the player or soft-data folders. Game.Do and Game.Get
 * then run calls inside the game, and the tests check what the game read, wrote or logged.
 * ListTracks waits on the static flag that the track-list callback raises. Browsing builds a
 * minimal games browser so that the mod pack test can count the lobby rows it shows.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using DalnoVo.Cryptography;
using ICSharpCode.SharpZipLib.Tar;
using ObvoTia.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

/// <summary>
/// The jobs of the game's data, each from the game's start (GameHarness), offline.
/// </summary>
public class DataTests
{
	/// <summary>
	/// A Wavefront OBJ with four vertices and one four-sided face. It is the smallest model the mod
	/// pack, the custom track part and the custom vehicle can each load.
	/// </summary>
	const string Quad = "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nf 1 2 3 4\n";
	/// <summary>
	/// Raised by the callback of Disk.UpdateTrackList and polled by ListTracks.
	/// </summary>
	static bool listed;

	static void ListTracks(GameHarness game, bool downloaded)
	{
		// The flag is cleared in the same call that starts the update, so a true value left from
		// an earlier listing cannot end the wait below early. downloaded is passed in as an
		// argument rather than captured.
		game.Do(d => { listed = false; Disk.UpdateTrackList(d, () => listed = true); }, downloaded);
		game.Until(() => listed);
	}

	[Fact]
	public void OptionsSavedReadBackAtTheNextStart()
	{
		using (var game = new GameHarness())
		{
			game.Start(EditorTests.Offline);
			// WriteOptions is called here; the restart below can only show what it put on disk.
			game.Do(() => { Game.options.sfxVolume = 0.25f; Game.options.languageName = "ENGLISH"; Disk.WriteOptions(); });
			game.Quit();
			game.Start(EditorTests.Offline);
			Assert.Equal((0.25f, "ENGLISH"), game.Get(() => (Game.options.sfxVolume, Game.options.languageName)));
		}
	}

	[Fact]
	public void OldPreferencesDatIsMigrated()
	{
		using (var game = new GameHarness())
		{
			string old = Path.Combine(game.Player, "Preferences.dat");
			// File.Create throws if the folder is missing, and before the first start nothing has
			// made it.
			Directory.CreateDirectory(game.Player);
			using (var file = File.Create(old)) new BinaryFormatter().Serialize(file, new Options { musicVolume = 0.3f, useHinting = false });
			game.Start(EditorTests.Offline);
			Assert.Equal((0.3f, false), game.Get(() => (Game.options.musicVolume, Game.options.useHinting)));
			// After the start the old file is gone, and its values reappear in the YAML file.
			Assert.False(File.Exists(old));
			Assert.Contains("musicVolume: 0.3", File.ReadAllText(Path.Combine(game.Player, "Preferences.yml")));
		}
	}

	[Fact]
	public void LanguagesLoadFromXmlYamlAndJsonAndSwitch()
	{
		using (var game = new GameHarness())
		{
			string root = Path.Combine(game.SoftData, "LOCALZTN"), flag = Path.Combine(root, "ENGLISH", "FLAG.PNG");
			// Each new language gets ENGLISH's flag. That way the two new languages differ from
			// ENGLISH only in format: XML for FRENCH, JSON for GERMAN, and ENGLISH stays in its
			// own YAML.
			foreach (string lang in new[] { "FRENCH", "GERMAN" })
			{
				Directory.CreateDirectory(Path.Combine(root, lang));
				File.Copy(flag, Path.Combine(root, lang, "FLAG.PNG"));
			}
			File.WriteAllText(Path.Combine(root, "FRENCH", "LANGUAGE.XML"), "<language ISO6392Name=\"fra\"><r1><FRONTEND><LOADING>Chargement</LOADING></FRONTEND></r1></language>");
			File.WriteAllText(Path.Combine(root, "GERMAN", "LANGUAGE.JSON"), "{\"Version\":1,\"ISO6392Name\":\"deu\",\"Revisions\":[{\"Revision\":1,\"Categories\":[{\"Category\":\"FRONTEND\",\"Lines\":{\"LOADING\":\"Laden\"}}]}]}");
			// A folder inside a language's folder is no language
			Directory.CreateDirectory(Path.Combine(root, "GERMAN", "OLD"));
			// OLD gets a flag too, so only its nesting keeps it out of the lists.
			File.Copy(flag, Path.Combine(root, "GERMAN", "OLD", "FLAG.PNG"));
			game.Start(EditorTests.Offline);
			Assert.Equal(new[] { "ENGLISH", "FRENCH", "GERMAN" }, game.Get(() => VirtualFileSystem.GetDirectories("LOCALZTN").Select(Path.GetFileName).OrderBy(o => o).ToArray()));

			// name + "" turns a null name into an empty string before sorting.
			Assert.Equal(new[] { "ENGLISH", "FRENCH", "GERMAN" }, game.Get(() => Localization.GetLanguages().Select(o => o.name + "").OrderBy(o => o).ToArray()));
			// The lowercase key finds the FRONTEND/LOADING line, so key lookup ignores case. A
			// missing key comes back as "[LOC:" plus the key in upper case and "]".
			string Say(string lang) => game.Get(l => { Localization.SetLanguage(l); return Localization.Get("frontend/loading"); }, lang);
			Assert.Equal(("Chargement", "Laden", "Loading"), (Say("FRENCH"), Say("GERMAN"), Say("ENGLISH")));
			Assert.Equal("[LOC:FRONTEND/NOTHING]", game.Get(() => Localization.Get("FRONTEND/NOTHING")));

			// An unknown name keeps the current language; a language loaded again takes the place of the earlier one
			Assert.Equal((false, "Loading"), game.Get(() => (Localization.SetLanguage("KLINGON"), Localization.Get("frontend/loading"))));
			game.Do(() => Localization.LoadLegacyLanguageFromXML(new Language(Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), Vector2.one * .5f), "FRENCH"),
				"<language ISO6392Name=\"fra\"><r1><FRONTEND><LOADING>Chargement...</LOADING></FRONTEND></r1></language>"));
			// After the reload, FRENCH reads the new text and the count stays at 3: the second
			// load replaced FRENCH rather than adding a fourth language.
			Assert.Equal(("Chargement...", 3), (Say("FRENCH"), game.Get(() => Localization.GetLanguages().Count)));
		}
	}

	[Fact]
	public void ModPackIsMountedOverSoftData()
	{
		using (var game = new GameHarness())
		{
			Directory.CreateDirectory(Path.Combine(game.Player, "Mods"));
			// The soft data's own English file with one line changed, so the mounted copy wins
			// only if the pack is read over the soft data.
			string english = File.ReadAllText(Path.Combine(game.SoftData, "LOCALZTN", "ENGLISH", "LANGUAGE.YML")).Replace("LOADING: Loading", "LOADING: Loading in the sun");
			using (var tar = new TarOutputStream(File.Create(Path.Combine(game.Player, "Mods", "SUNNY.PAK")), Encoding.UTF8))
			{
				// The meta entry, encrypted with Disk.MOD_PACK_KEY: the packer version, then ModPackInfo's YAML
				Entry(tar, "?", new AES("So you found the key, huh").Encode("PAK2\nName: Sunny\nVersion: 3\nAuthor: Ana"));
				// Directory entries come before the file they hold, one per path level.
				Entry(tar, "LOCALZTN/", null);
				Entry(tar, "LOCALZTN/ENGLISH/", null);
				Entry(tar, "LOCALZTN/ENGLISH/LANGUAGE.YML", Encoding.UTF8.GetBytes(english));
			}
			// A pack that alters only a builder's subfolder
			using (var tar = new TarOutputStream(File.Create(Path.Combine(game.Player, "Mods", "CARS.PAK")), Encoding.UTF8))
			{
				Entry(tar, "?", new AES("So you found the key, huh").Encode("PAK2\nName: Cars\nVersion: 1\nAuthor: Bo"));
				Entry(tar, "BUILDER/", null);
				Entry(tar, "BUILDER/VEHICLE/", null);
				Entry(tar, "BUILDER/VEHICLE/STANDARD.OBJ", Encoding.UTF8.GetBytes(Quad));
			}
			// Online, with the lobbies that MonoNetwork makes up for the games browser, which have no mods
			game.Start(g => g.GetComponent<MonoNetwork>().simulateBroadcastLobbies = true);

			// Each mod is listed as name, "v" and the version in three digits, then "by" and the
			// author, then the state in brackets. For example, Version: 3 gives "Sunny.v003 by Ana
			// (ALTERED_CONTENT)".
			Assert.Equal(new[] { "Cars.v001 by Bo (ALTERED_CONTENT)", "Sunny.v003 by Ana (ALTERED_CONTENT)" }, game.Get(() => Disk.GetLoadedMods().OrderBy(o => o).ToArray()));
			Assert.Equal(Disk.EModState.ALTERED_CONTENT, game.Get(() => Disk.ModState));
			Assert.Equal("Loading in the sun", game.Get(() => Localization.Get("FRONTEND/LOADING")));

			// A player whose mods alter the game cannot join vanilla games, so the browser shows no lobby without mods
			Assert.False(game.Get(() => Game.network.CanJoinVanilla));
			// No lobby directory is running: the start has logged its one error
			int errors = game.Errors;
			// Two frames let the browser build its rows. An enabled row would be a lobby shown to
			// this modded player. The error count must not grow from opening it.
			game.Do(Browsing.Open);
			game.Frames(2);
			Assert.Equal(0, game.Get(() => UnityEngine.Object.FindObjectsOfType<FrontEndLobbyElement>().Count(o => !o.IsDisabled())));
			Assert.Equal(errors, game.Errors);
		}
	}

	/// <summary>
	/// A null data marks a directory: size 0 and the LF_DIR type flag, with no bytes written. For a
	/// file, the size set here must equal the bytes written before CloseEntry ends the entry.
	/// </summary>
	static void Entry(TarOutputStream tar, string name, byte[] data)
	{
		TarEntry entry = TarEntry.CreateTarEntry(name);
		entry.Size = data?.Length ?? 0;
		if (data == null) entry.TarHeader.TypeFlag = TarHeader.LF_DIR;
		tar.PutNextEntry(entry);
		if (data != null) tar.Write(data, 0, data.Length);
		tar.CloseEntry();
	}

	[Fact]
	public void TracksAreSavedListedLoadedPinnedAndDeleted()
	{
		using (var game = new GameHarness())
		{
			game.Start(EditorTests.Offline);
			// Three bytes that cannot be decoded. The listing keeps them as a track with "???"
			// fields and DECODING_ERROR rather than failing.
			File.WriteAllBytes(Path.Combine(game.Player, "My tracks", "BROKEN.PNG"), new byte[] { 1, 2, 3 });
			Assert.Equal("LOOP.PNG", game.Get(() =>
			{
				TrackMaster.Initialize();
				TrackMaster.trackInfo.author = "ANA";
				// SaveTrack returns the file name made from its first argument. The track's name
				// inside the file stays the one Initialize gave it, so LOOP.PNG lists as TRACK1.
				return Disk.SaveTrack("LOOP", TrackMaster.Serialize());
			}));

			ListTracks(game, false);
			Assert.Equal(new[] { "???/???/DECODING_ERROR", "CIRCUIT/OBVOTIA/", "TRACK1/ANA/" }, game.Get(() => Disk.tracks.Select(o => o.track.trackName + "/" + o.track.author + "/" + (o.track.validity == TrackInfo.EValidity.DECODING_ERROR ? "DECODING_ERROR" : "")).ToArray()));
			// Index 1 is CIRCUIT in the order just checked; loading it gives its 6 parts.
			game.Do(() => Disk.LoadTrack(Disk.tracks[1]));
			Assert.Equal(("CIRCUIT", 6), game.Get(() => (TrackMaster.trackInfo.trackName, TrackMaster.allTrackParts.Count)));

			// A downloaded copy, pinned then unpinned as FileBrowserWindow's pin button does
			game.Do(() => Disk.SaveTrack("LOOP", Disk.tracks[2].contents, true));
			// The flag is flipped both in the parsed info and in the file's bytes. The file is
			// then destroyed and saved again, so the next listing reads the new state from disk.
			Func<bool> pin = () =>
			{
				Disk.TrackFile file = Disk.tracks[0];
				file.track.isProtected = !file.track.isProtected;
				TrackDecoder.SetTrackProtection(file.contents, file.track.isProtected);
				Disk.DestroyTrack(file.file.FullName);
				Disk.SaveTrack(file.track.trackName, file.contents, true);
				return file.track.isProtected;
			};
			// The first pass pins (true) and the second unpins (false). Each is checked again
			// after a fresh listing.
			foreach (bool pinned in new[] { true, false })
			{
				ListTracks(game, true);
				Assert.Equal(pinned, game.Get(pin));
				ListTracks(game, true);
				Assert.Equal(pinned, game.Get(() => Disk.tracks.Single().track.isProtected));
			}

			// Fetched by code while the local list is loaded, a track with a local one's GUID leaves My tracks alone;
			// a name holding a separator keeps its file in its folder
			ListTracks(game, false);
			// The fetched data is TRACK1's own bytes, so it carries the GUID of LOOP.PNG. My
			// tracks keeps exactly its three files.
			game.Do(() => Disk.SaveTrackFromOnline(new ContentServer.API.Items.TrackItem { id = "ABCD", data = Disk.tracks[2].contents }));
			Assert.Equal(new[] { "BROKEN.PNG", "CIRCUIT.PNG", "LOOP.PNG" }, Directory.GetFiles(Path.Combine(game.Player, "My tracks")).Select(Path.GetFileName).OrderBy(o => o));
			// The part after the separator becomes the file name: "AC/DC" gives "DC.PNG".
			Assert.Equal("DC.PNG", game.Get(() => Disk.SaveTrack("AC/DC", Disk.tracks[2].contents, true)));

			// A bare file name is enough to remove LOOP.PNG from My tracks.
			game.Do(() => Disk.DestroyTrack("LOOP.PNG"));
			Assert.Equal(new[] { "BROKEN.PNG", "CIRCUIT.PNG" }, Directory.GetFiles(Path.Combine(game.Player, "My tracks")).Select(Path.GetFileName).OrderBy(o => o));
		}
	}

	[Fact]
	public void DriverProfileIsCreatedThenReadBack()
	{
		using (var game = new GameHarness())
		{
			game.Start(EditorTests.Offline);
			Assert.True(game.Get(() => Disk.wasDriverJustCreated));
			Assert.True(File.Exists(Path.Combine(game.Player, "Driver.dat")));
			game.Do(() =>
			{
				Driver me = Game.i.localPlayer;
				(me.playerName, me.token, me.horn, me.colors) = ("Ana", "T0K3N", 3, new byte[] { 4, 7 });
				Disk.WriteLocalDriver();
			});
			game.Quit();
			game.Start(EditorTests.Offline);
			// The colors are joined into "4,7" because tuple equality compares arrays by
			// reference, so a fresh byte array would never match.
			Assert.Equal(("Ana", "T0K3N", (byte)3, "4,7", false), game.Get(() =>
			{
				Driver me = Game.i.localPlayer;
				return (me.playerName, me.token, me.horn, string.Join(",", me.colors), Disk.wasDriverJustCreated);
			}));
		}
	}

	[Fact]
	public void SoundBanksLoadAndPlay()
	{
		using (var game = new GameHarness())
		{
			game.Start(EditorTests.Offline);
			// Splitting on "<sound " gives one more piece than there are matches. A bank with two
			// entries splits into three pieces, which gives 2.
			int registered = File.ReadAllText(Path.Combine(game.SoftData, "SOUND", "SOUNDBANK.XML")).Split(new[] { "<sound " }, StringSplitOptions.None).Length - 1;
			// Only sounds whose clips are all loaded count, so every registered sound must have
			// loaded every clip.
			Assert.Equal(registered, game.Get(() => Game.i.library.sounds.Count(o => o.clips.All(c => c != null))));
			Assert.True(game.Get(() => { AudioSource source = SoundPlayer.Play("sfx_horn_1"); return source.clip != null && source.isPlaying; }));
			// The failure reaches the test as a plain Exception whose message names the game's
			// exception type. Assert.Throws needs that exact type.
			Assert.Contains("MissingSoundException", Assert.Throws<Exception>(() => game.Do(() => SoundPlayer.Play("sfx_nothing"))).Message);
		}
	}

	[Fact]
	public void TypedCheatCodesRun()
	{
		using (var game = new GameHarness())
		{
			game.Start(EditorTests.Offline);
			// Each string is fed in its own frame, so the game reads them one after another.
			foreach (string typed in new[] { "hide", "bots", " debug" })
			{
				game.Do(t => Input.SetInputString(t), typed);
				game.Frames(1);
			}
			Assert.Equal((true, true), game.Get(() => (Game.i.cheats.disableCPUPrefixes, Game.i.enableDebugWindow)));
			game.Do(() => Game.i.ReloadCheats());
			// ReloadCheats resets disableCPUPrefixes to false. enableDebugWindow is not checked
			// again.
			Assert.False(game.Get(() => Game.i.cheats.disableCPUPrefixes));
		}
	}

	/// <summary>
	/// Beside the good ones, a part naming a missing model and a vehicle without a model are skipped with
	/// their warnings; the good part, without ambient sound, runs its frames once placed.
	/// </summary>
	[Fact]
	public void CustomTrackPartsAndVehiclesJoinTheLibrary()
	{
		using (var game = new GameHarness())
		{
			string parts = Path.Combine(game.SoftData, "TRACKPCS"), cars = Path.Combine(game.SoftData, "VEHICLES");
			Directory.CreateDirectory(parts);
			// WidthOnGrid 2 becomes the part's sizeZ. GONE.OBJ does not exist, which brings the
			// "Skipping model" warning. The single light gives one Light under VISUALS.
			File.WriteAllText(Path.Combine(parts, "LAMP.YML"), "Id: mod.lamp\nWidthOnGrid: 2\nCanBeBuiltUpon: true\nModels:\n- Path: LAMP.OBJ\n  Collision: Box\n- Path: GONE.OBJ\nLights:\n- Intensity: 5\n");
			File.WriteAllText(Path.Combine(parts, "LAMP.OBJ"), Quad);
			// Saved as the vehicle editor saves (mainwindow.xaml.cs, SaveButton_Click)
			var vehicle = new ObvoTia.VehicleEditor.CustomVehicleDefinition { Id = "MyCar_7", ModelPath = "mycar.obj", Weight = 7.5f, EngineType = ObvoTia.VehicleEditor.EEngine.HEAVY, MaxSpeed = 31 };
			// Only green is set. The expected color below is (1, 0.5, 1, 1), so the other channels
			// keep a default of 1.
			vehicle.HeadlightsColor.g = 0.5f;
			// PascalCase names, so the YAML keys match the ones the game reads.
			var serializer = new SerializerBuilder().WithNamingConvention(PascalCaseNamingConvention.Instance).Build();
			File.WriteAllText(Path.Combine(cars, "MYCAR.YML"), serializer.Serialize(vehicle));
			File.WriteAllText(Path.Combine(cars, "MYCAR.OBJ"), Quad);
			// No ModelPath, so the game logs and skips this vehicle. Only MyCar_7 is left as a
			// custom sheet.
			File.WriteAllText(Path.Combine(cars, "NOMODEL.YML"), serializer.Serialize(new ObvoTia.VehicleEditor.CustomVehicleDefinition { Id = "NoModel" }));
			game.Start(EditorTests.Offline);
			Assert.Contains("Skipping model", game.Log);
			Assert.Contains("Skipping vehicle NoModel because no model is defined", game.Log);

			Assert.Equal(("mod.lamp", TrackPartSheet.ECategory.MODPACK, 2, true, 1, true), game.Get(() =>
			{
				TrackPartSheet part = Game.i.library.trackParts.Single(o => o.IsCustom);
				// The prefab's TrackPart must point back at this same sheet.
				return (part.name, part.category, part.sizeZ, part.isBuildableUpon, part.prefab.transform.Find("VISUALS").GetComponentsInChildren<Light>().Length, part.prefab.GetComponent<TrackPart>().sheet == part);
			}));
			Assert.Equal(("MyCar_7", 7.5f, VehicleSheet.EEngine.HEAVY, 31f, 1f, 0.5f, 1f, 1f, 1, 2), game.Get(() =>
			{
				VehicleSheet car = Game.i.library.sheets.Single(o => o.IsCustom);
				var references = car.vehiclePrefab.GetComponent<VehicleBuilderReferences>();
				return (car.name, car.weight, car.engine, car.maxSpeed, car.headlightsColor.r, car.headlightsColor.g, car.headlightsColor.b, car.headlightsColor.a,
					references.body.childCount, references.frontTires.Count(o => o.childCount == 1));
			}));

			game.Do(Editing.Open);
			// The start line comes first, then the custom part at (2, 2) with the id
			// byte.MaxValue. At(2, 2) below shows that id reaches mod.lamp.
			game.Do(() => { Editing.Place(0, 4, 5, 0); Editing.Place(byte.MaxValue, 2, 2, 0); });
			// Ten frames let the placed lamp run without an ambient sound; no error may be logged.
			game.Frames(10);
			Assert.Equal("mod.lamp", game.Get(() => Editing.At(2, 2).sheet.name));
			Assert.Equal(0, game.Errors);
		}
	}
}

/// <summary>
/// Runs in the game's domain: the games browser as the front end's scene holds it, with blank art
/// </summary>
public static class Browsing
{
	/// <summary>
	/// The game's own helper makes each component on the given parent.
	/// </summary>
	static T Make<T>(Transform parent) where T : Component => Garage.Make<T>(parent);

	public static void Open()
	{
		// The screen stays inactive while its fields are wired. Unity defers Awake and OnEnable on
		// inactive objects until activation, so the browser never runs with unset references.
		var screen = new GameObject("GamesBrowser", typeof(RectTransform));
		screen.SetActive(false);
		var browser = screen.AddComponent<GamesBrowser>();
		(browser.refreshButton, browser.backButton, browser.connectingText) = (Make<Button>(screen.transform), Make<Button>(screen.transform), Make<TextMeshProUGUI>(screen.transform));
		(browser.connectingGraphic, browser.containerGraphic) = (new GameObject("Connecting"), new GameObject("Container"));
		var row = new GameObject("Lobby", typeof(RectTransform));
		// The row stays inactive under the screen as the lobby template the browser reads through
		// lobbyExample.
		row.SetActive(false);
		row.transform.SetParent(screen.transform);
		browser.lobbyExample = row.AddComponent<FrontEndLobbyElement>();
		browser.lobbyExample.browser = browser;
		browser.lobbyExample.selectButton = Make<Button>(row.transform);
		(browser.lobbyExample.selectionBackground, browser.lobbyExample.tod, browser.lobbyExample.environment) = (Make<Image>(row.transform), Make<Image>(row.transform), Make<Image>(row.transform));
		browser.lobbyExample.text = Make<TextMeshProUGUI>(row.transform);
		// Activation runs the browser's start-up with every reference in place.
		screen.SetActive(true);
	}
}
