using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ObvoTia.Shared;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Online content (accounts, shared tracks, records, statistics, badges) from the game's start
/// against the content server stand-in, through the game's windows and its ContentServerHTTPClient.
/// </summary>
public class OnlineContentTests
{
	const int NETWORK_FRAMES = 1500; // the token is checked every 4 s; frames are paced at 5 ms or more

	static void Launch(GameHarness game, ContentServerProcess server)
	{
		server.PointAt(game);
		game.Start(g => g.GetComponent<MonoNetwork>().useBroadcast = false);
	}

	/// <summary>Registers an account on the welcome screen, then waits for the token check.</summary>
	static void LogIn(GameHarness game)
	{
		game.Do(OnlineScene.MakeWelcome);
		game.Until(OnlineScene.FormShown);
		game.Do(() => OnlineScene.Click(OnlineScene.welcome.registerButton));
		game.Do(OnlineScene.Type, "player\npassword");
		game.Do(() => OnlineScene.Click(OnlineScene.welcome.submitButton));
		game.Until(() => Game.network.isLoggedIn, NETWORK_FRAMES);
		game.Do(() => UnityEngine.Object.Destroy(OnlineScene.welcome.gameObject));
	}

	/// <summary>Frames until the condition, read in the tests' domain, holds.</summary>
	static void WaitFor(GameHarness game, Func<bool> condition)
	{
		for (int i = 0; i < 400 && !condition(); i++)
		{
			game.Frames(1);
			System.Threading.Thread.Sleep(10);
		}
		Assert.True(condition());
	}

	[Fact]
	public void RegisterLogInAndTokenCheckAtStart()
	{
		using (var server = new ContentServerProcess())
		using (var game = new GameHarness())
		{
			Launch(game, server);
			game.Do(OnlineScene.MakeWelcome);
			game.Until(OnlineScene.FormShown);
			game.Do(() => OnlineScene.Click(OnlineScene.welcome.registerButton));
			game.Do(OnlineScene.Type, "Tester1\n secret-pw ");
			game.Do(() => OnlineScene.Click(OnlineScene.welcome.submitButton));
			game.Until(() => OnlineScene.welcome.pressStartContainer.activeSelf, NETWORK_FRAMES);
			string token = game.Get(() => Game.i.localPlayer.token);
			Assert.Matches("^[0-9a-f]{32}$", token);
			game.Until(() => Game.network.isLoggedIn, NETWORK_FRAMES);

			// The next start logs in with the token kept in Driver.dat
			game.Quit();
			game.Start(g => g.GetComponent<MonoNetwork>().useBroadcast = false);
			Assert.Equal(token, game.Get(() => Game.i.localPlayer.token));
			game.Until(() => Game.network.isLoggedIn, NETWORK_FRAMES);
			Assert.Equal(Environment.UserName, game.Get(() => Game.i.localPlayer.playerName));

			// A wrong password is refused; the right one, spaces and all, gives the account's token
			game.Do(() => Game.i.localPlayer.token = "");
			game.Until(() => !Game.network.isLoggedIn, NETWORK_FRAMES);
			game.Do(OnlineScene.MakeWelcome);
			game.Until(OnlineScene.FormShown);
			game.Do(OnlineScene.Type, "tester1\nwrong-pw");
			game.Do(() => OnlineScene.Click(OnlineScene.welcome.submitButton));
			game.Until(() => OnlineScene.welcome.registerBadText.text != "", NETWORK_FRAMES);
			Assert.Equal(game.Get(() => Localization.Get("errors/UNKNOWN_USER")), game.Get(() => OnlineScene.welcome.registerBadText.text));
			Assert.Equal("", game.Get(() => Game.i.localPlayer.token));
			game.Do(OnlineScene.Type, "tester1\n secret-pw ");
			game.Do(() => OnlineScene.Click(OnlineScene.welcome.submitButton));
			game.Until(() => OnlineScene.welcome.pressStartContainer.activeSelf, NETWORK_FRAMES);
			Assert.Equal(token, game.Get(() => Game.i.localPlayer.token));
			Assert.Equal(1, server.Count("GET /check_password -> 400"));

			// The client registers an account without a Steam id or a callback too
			int errors = game.Errors;
			game.Do(OnlineScene.RegisterWithDefaults, "tester2");
			WaitFor(game, () => server.Count("POST /register_account -> 200") == 2);
			System.Threading.Thread.Sleep(200);
			game.Frames(5);
			Assert.Equal(errors, game.Errors);

			// Playing offline stops the token checks
			game.Do(() => OnlineScene.Click(OnlineScene.welcome.offlineButton));
			System.Threading.Thread.Sleep(300);
			int checks = server.Count("GET /check_token");
			System.Threading.Thread.Sleep(4500);
			game.Frames(5);
			Assert.Equal(checks, server.Count("GET /check_token"));
		}
	}

	[Fact]
	public void FlagClickedOnTheWelcomeScreenIsTheLanguageAfterARestart()
	{
		using (var server = new ContentServerProcess())
		using (var game = new GameHarness())
		{
			GameHarness.Copy(Path.Combine(game.SoftData, "LOCALZTN", "ENGLISH"), Path.Combine(game.SoftData, "LOCALZTN", "FRENCH"));
			Launch(game, server);
			game.Do(OnlineScene.MakeWelcome);
			game.Until(OnlineScene.FormShown);
			// Not the language that a start without options takes
			string language = game.Get(() => Localization.GetLanguages().First(o => o != Localization.currentLanguage).name);
			game.Do(OnlineScene.ClickFlag, language);
			Assert.Equal(language, game.Get(() => Localization.currentLanguage.name));

			game.Quit();
			game.Start(g => g.GetComponent<MonoNetwork>().useBroadcast = false);
			Assert.Equal(language, game.Get(() => Localization.currentLanguage.name));
		}
	}

	[Fact]
	public void SaveAndUploadShowsTheServersCode()
	{
		using (var server = new ContentServerProcess())
		using (var game = new GameHarness())
		{
			Launch(game, server);
			LogIn(game);
			game.Do(Editing.Open);
			game.Do(Editing.BuildCircuit, ObvoTia.Example.Gameplay.ROAD);
			game.Do(OnlineScene.MakeBrowser);
			game.Do(() => OnlineScene.browser.Open(FileBrowserWindow.EMode.SAVE));
			game.Until(() => OnlineScene.browser.IsNet && !Disk.IsUpdatingTrackList, NETWORK_FRAMES);
			game.Do(() => OnlineScene.browser.inputField.text = "LOOP");
			// Submit held down for the whole upload
			game.Do(() => Input.SetButton("Submit", true));

			// The code shown is the one the server wrote into the track, which comes back in the online list
			game.Until(() => OnlineScene.browser.uploadWindow.codeText.text != "" && Disk.tracks.Count == 1 && !Disk.IsUpdatingTrackList, NETWORK_FRAMES);
			string code = game.Get(() => Disk.tracks[0].track.onlineID);
			Assert.Matches("^[A-I]{4}$", code);
			Assert.Equal(ContentServerHTTPClient.AlphaCodeToDocomoRichText(code), game.Get(() => OnlineScene.browser.uploadWindow.codeText.text));
			Assert.Equal("LOOP", game.Get(() => Disk.tracks[0].track.trackName));
			Assert.Equal(1, server.Count("POST /add_track"));

			// Logged in with an empty token, the track is saved on disk
			Assert.True(game.Get(() =>
			{
				Input.SetButton("Submit", false);
				(Game.i.localPlayer.token, OnlineScene.browser.inputField.text) = ("", "KEPT");
				OnlineScene.Click(OnlineScene.browser.submitButton);
				return Game.network.isLoggedIn;
			}));
			Assert.True(File.Exists(Path.Combine(game.Player, "My tracks", "KEPT.PNG")));
		}
	}

	[Fact]
	public void FetchByCodeSavesTheTrackAndAnUnknownCodeShowsNotFound()
	{
		using (var server = new ContentServerProcess())
		using (var game = new GameHarness())
		{
			Launch(game, server);
			LogIn(game);
			string code = Upload(game, "SHARED");
			game.Do(OnlineScene.MakeBrowser);
			game.Do(() => OnlineScene.browser.Open(FileBrowserWindow.EMode.LOAD));
			game.Until(() => OnlineScene.browser.IsNet && Disk.tracks.Count == 1 && !Disk.IsUpdatingTrackList, NETWORK_FRAMES);

			game.Do(() => OnlineScene.Click(OnlineScene.browser.enterCode));
			game.Do(OnlineScene.TypeCode, code);
			game.Until(() => OnlineScene.browser.SelectedFile != null, NETWORK_FRAMES);
			Assert.Equal((code, true, "Downloaded tracks"), game.Get(() => (OnlineScene.browser.SelectedFile.track.onlineID, OnlineScene.browser.SelectedFile.file.Exists, OnlineScene.browser.SelectedFile.file.Directory.Name)));

			// Another code, then the same with the server gone: "not found", and the code can be sent again
			game.Do(OnlineScene.TypeCode, code == "IIII" ? "AAAA" : "IIII");
			game.Until(() => OnlineScene.browser.codeTyper.questionMark.enabled && OnlineScene.browser.codeTyper.onSubmitButton.interactable, NETWORK_FRAMES);
			server.Dispose();
			game.Do(() => OnlineScene.browser.codeTyper.questionMark.enabled = false);
			game.Do(() => OnlineScene.Click(OnlineScene.browser.codeTyper.onSubmitButton));
			game.Until(() => OnlineScene.browser.codeTyper.questionMark.enabled && OnlineScene.browser.codeTyper.onSubmitButton.interactable, NETWORK_FRAMES);
		}
	}

	[Fact]
	public void OnlineListReplacesDownloadedTracksButKeepsPinnedOnes()
	{
		using (var server = new ContentServerProcess())
		using (var game = new GameHarness())
		{
			Launch(game, server);
			LogIn(game);
			Upload(game, "ONLINE");
			game.Do(OnlineScene.SaveDownloaded, "PINNED");
			game.Do(OnlineScene.SaveDownloaded, "OLD");
			game.Do(OnlineScene.MakeBrowser);
			game.Do(() => OnlineScene.browser.Open(FileBrowserWindow.EMode.LOAD));
			game.Until(() => OnlineScene.browser.IsNet && Disk.tracks.Count == 2 && !Disk.IsUpdatingTrackList, NETWORK_FRAMES);

			Assert.Equal("ONLINE:False PINNED:True", game.Get(() => string.Join(" ", Disk.tracks.Select(o => o.track.trackName + ":" + o.track.isProtected).OrderBy(o => o))));
			Assert.Equal(new[] { "ONLINE.PNG", "PINNED.PNG" }, Directory.GetFiles(Path.Combine(game.Player, "Downloaded tracks")).Select(Path.GetFileName).OrderBy(o => o));
		}
	}

	[Fact]
	public void NewRecordIsUploadedOrOverwritesTheLocalTrackByGuid()
	{
		using (var server = new ContentServerProcess())
		using (var game = new GameHarness())
		{
			Launch(game, server);
			LogIn(game);
			string code = Upload(game, "RECORD");
			game.Do(OnlineScene.LoadFromServer, code);
			game.Until(() => TrackMaster.HasOnlineId(TrackMaster.trackInfo), NETWORK_FRAMES);
			game.Do(OnlineScene.FinishIn, 30000.0);
			WaitFor(game, () => server.Count("POST /new_record -> 200") == 1);
			game.Do(OnlineScene.LoadFromServer, code);
			game.Until(() => TrackMaster.trackInfo.BestFinishTime == 30000, NETWORK_FRAMES);
			Assert.Equal(game.Get(() => Game.i.localPlayer.playerName), game.Get(() => TrackMaster.trackInfo.BestScoreHolder));

			// A track with no share code keeps its record on disk, in the file with its GUID
			game.Do(() => { TrackMaster.trackInfo.onlineID = null; TrackMaster.trackInfo.trackName = "MINE"; Disk.SaveTrack("MINE", TrackMaster.Serialize()); });
			game.Do(OnlineScene.FinishIn, 20000.0);
			string mine = Path.Combine(game.Player, "My tracks", "MINE.PNG");
			WaitFor(game, () => File.Exists(mine) && TrackDecoder.ParseHeaders(File.ReadAllBytes(mine)).BestFinishTime == 20000);
			Assert.Single(Directory.GetFiles(Path.Combine(game.Player, "My tracks"), "MINE*"));
			Assert.Equal(1, server.Count("POST /new_record"));
		}
	}

	[Fact]
	public void StatisticsAndBadgesAreSentOnlyWhenLoggedInAndAllowed()
	{
		using (var server = new ContentServerProcess())
		using (var game = new GameHarness())
		{
			Launch(game, server);
			game.Do(OnlineScene.SendStatAndBadge);
			LogIn(game);
			game.Do(OnlineScene.SendStatAndBadge);
			WaitFor(game, () => server.Count("POST /increment_statistic -> 200") == 1 && server.Count("POST /unlock_badge -> 200") == 1);
			game.Do(() => { Game.i.disableStatistics = true; OnlineScene.SendStatAndBadge(); });
			game.Frames(20);
			System.Threading.Thread.Sleep(500);
			Assert.Equal((1, 1), (server.Count("POST /increment_statistic"), server.Count("POST /unlock_badge")));
		}
	}

	[Fact]
	public void WithTheServerDownATokenCheckAndAnUploadAnswerOnTheMainThread()
	{
		using (var server = new ContentServerProcess())
		using (var game = new GameHarness())
		{
			Launch(game, server);
			server.Dispose();
			game.Do(OnlineScene.CheckTokenAndUpload);
			game.Until(() => OnlineScene.answers.Count == 2, NETWORK_FRAMES);
			Assert.Equal("token False True, upload  True", game.Get(() => string.Join(", ", OnlineScene.answers.OrderBy(o => o))));
		}
	}

	/// <summary>A circuit made in the editor, uploaded by the game's client; gives its share code.</summary>
	static string Upload(GameHarness game, string name)
	{
		game.Do(Editing.Open);
		game.Do(Editing.BuildCircuit, ObvoTia.Example.Gameplay.ROAD);
		game.Do(OnlineScene.Upload, name);
		game.Until(() => OnlineScene.code != null, NETWORK_FRAMES);
		return game.Get(() => OnlineScene.code);
	}
}

/// <summary>
/// Runs in the game's domain: the front end's windows as their scene holds them, with blank art.
/// </summary>
public static class OnlineScene
{
	public static FrontEndWelcomeScreen welcome;
	public static FileBrowserWindow browser;
	public static string code, typed = "AAAA";

	public static void MakeBrowser()
	{
		browser = Make<FileBrowserWindow>(b =>
		{
			b.frontEnd = null;
			b.uploadWindow = Make<UploadWindow>(o => { o.fileBrowser = b; o.isUploading = false; });
			b.codeTyper = Make<FileBrowserCodeTyper>(o => o.fileBrowser = b);
			b.trackListElementExample = Make<TrackThumbnailElement>(o => o.browser = b).gameObject;
			b.trackListElementExample.SetActive(false);
		});
	}

	/// <summary>The code typer's up buttons from the code it shows (AAAA at first) to this one, then submit.</summary>
	public static void TypeCode(string code)
	{
		for (int letter = 0; letter < 4; letter++)
			for (int i = 0; i < (code[letter] - typed[letter] + 9) % 9; i++) Click(browser.codeTyper.upDownControls[letter * 2]);
		typed = code;
		Click(browser.codeTyper.onSubmitButton);
	}

	public static void Upload(string name)
	{
		code = null;
		TrackMaster.trackInfo.trackName = name;
		Game.network.contentServerClient.AddTrack(Game.i.localPlayer.token, TrackMaster.Serialize(), (shareCode, error) => code = shareCode);
	}

	/// <summary>The editor's track under another name and GUID, pinned or not, in Downloaded tracks.</summary>
	public static void SaveDownloaded(string name)
	{
		TrackMaster.trackInfo.trackName = name;
		TrackMaster.trackInfo.id = Guid.NewGuid();
		TrackMaster.trackInfo.onlineID = name == "PINNED" ? "IIII" : "HHHH";
		TrackMaster.trackInfo.isProtected = name == "PINNED";
		Disk.SaveTrack(name, TrackMaster.Serialize(), true);
	}

	public static void LoadFromServer(string code) =>
		Game.network.contentServerClient.GetMapByID(code, item => TrackMaster.LoadFrom(item.data));

	/// <summary>The local driver crosses the finish line of TrackMaster's track in that time (Driver.cs:517 calls this).</summary>
	public static void FinishIn(double milliseconds) =>
		typeof(Driver).GetMethod("WriteIfBestTime", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Game.i.localPlayer, new object[] { TimeSpan.FromMilliseconds(milliseconds) });

	public static void RegisterWithDefaults(string login) =>
		Game.network.contentServerClient.RegisterUser(login, Convert.ToBase64String(ObvoTia.Shared.Encryption.Encrypter.Encrypt("password")), login);

	public static System.Collections.Generic.List<string> answers;

	/// <summary>A token check and an upload; each answer says whether it came on the main thread.</summary>
	public static void CheckTokenAndUpload()
	{
		var main = System.Threading.Thread.CurrentThread;
		answers = new System.Collections.Generic.List<string>();
		Game.network.contentServerClient.CheckToken("", "???", user => answers.Add("token " + user.HasValue + " " + (System.Threading.Thread.CurrentThread == main)));
		Game.network.contentServerClient.AddTrack("", new byte[0], (shareCode, error) => answers.Add("upload " + shareCode + " " + (System.Threading.Thread.CurrentThread == main)));
	}

	public static void SendStatAndBadge()
	{
		Game.network.contentServerClient.IncrementStat(ContentServerHTTPClient.EStat.REPLACED_COUNT);
		Game.network.contentServerClient.UnlockBadge(ContentServerHTTPClient.EBadge.CLOSE_ONE);
	}

	public static bool FormShown() => welcome.registerContainer.activeSelf && !welcome.bankLoadingContainer.activeSelf;

	public static void MakeWelcome()
	{
		if (welcome) UnityEngine.Object.Destroy(welcome.gameObject);
		welcome = Make<FrontEndWelcomeScreen>(w =>
		{
			w.frontEnd = null;
			// As the scene holds it: the flag's Image is its outline, its Button shows the child Image
			w.flagExample = new GameObject("FLAG", typeof(Image), typeof(Button));
			var image = new GameObject("IMAGE", typeof(Image));
			image.transform.SetParent(w.flagExample.transform);
			w.flagExample.GetComponent<Button>().targetGraphic = image.GetComponent<Image>();
			w.flagExample.transform.SetParent(w.languageBar);
		});
	}

	public static void ClickFlag(string language) =>
		Click(welcome.flagOutlines.First(o => o.Key.name == language).Value.outline.GetComponent<Button>());

	/// <summary>Login and password, one a line, into the welcome screen's form.</summary>
	public static void Type(string form)
	{
		welcome.loginTextMesh.text = form.Split('\n')[0];
		welcome.passwordTextMesh.text = form.Split('\n')[1];
	}

	public static void Click(Button button) =>
		button.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });

	/// <summary>
	/// The component on an object of its own, each of its unset engine fields given a blank object
	/// (a button with its image, eight of an array), then set and woken up.
	/// </summary>
	static T Make<T>(Action<T> set) where T : MonoBehaviour
	{
		var holder = new GameObject(typeof(T).Name, typeof(RectTransform));
		holder.SetActive(false);
		T component = holder.AddComponent<T>();
		Fill(component);
		set(component);
		holder.SetActive(true);
		return component;
	}

	static void Fill(object target)
	{
		foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
		{
			Type type = field.FieldType;
			if ((!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) || field.GetValue(target) != null) continue;
			if (type.IsArray && Blank(type.GetElementType()) != null)
			{
				Array array = Array.CreateInstance(type.GetElementType(), 8);
				for (int i = 0; i < 8; i++) array.SetValue(Blank(type.GetElementType()), i);
				field.SetValue(target, array);
			}
			else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>))
				field.SetValue(target, Activator.CreateInstance(type));
			else
				field.SetValue(target, Blank(type));
		}
	}

	static object Blank(Type type)
	{
		if (type == typeof(GameObject)) return new GameObject("BLANK", typeof(RectTransform));
		if (!typeof(Component).IsAssignableFrom(type) || !(type.Namespace ?? "").StartsWith("UnityEngine") && type.Namespace != "TMPro") return null;
		var blank = new GameObject(type.Name, typeof(RectTransform));
		if (typeof(Transform).IsAssignableFrom(type)) return blank.transform;
		if (typeof(Selectable).IsAssignableFrom(type)) blank.AddComponent<Image>();
		Component component = blank.AddComponent(type.IsAbstract ? typeof(Image) : type);
		if (component is Slider slider) slider.handleRect = (RectTransform)new GameObject("HANDLE", typeof(RectTransform)).transform;
		return component;
	}
}
