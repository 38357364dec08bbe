// GameHarness: starts the game as its example does (ObvoTia.Example.Scene.Load: the Kickstarter with its game
// prefab, then frames of the engine stand-in), each launch in an AppDomain of its own, so that the game's statics
// (Disk's folders, the VFS, languages, Game.i) are those of a new process.
//
//   using (var game = new GameHarness())           // new temp folders: game.SoftData (a copy of the shipped SOFTDATA,
//   {                                               // to change before a launch), game.Player (persistentDataPath),
//                                                   // game.Cache (temporaryCachePath), game.LogFile (the game's log)
//       game.Start();                               // frames until the start is done (custom content built, sounds loaded)
//       game.Start(g => g.disableSound = true);     // or with what the game prefab's inspector would set first
//       game.Frames(10);                            // more frames of 0.02 s game time each
//       int n = game.Get(() => Disk.tracks.Count);  // runs in the game's domain, on its main thread; the result is serialized back
//       game.Do(() => Disk.WriteOptions());
//       game.Do(name => Localization.SetLanguage(name), "ENGLISH");  // one serializable argument
//       game.Until(() => !Disk.IsUpdatingTrackList);                // frames until true, paced for worker threads
//       game.Quit();                                // Application.Quit (the game's quit path), engine reset, domain unloaded
//       game.Start();                               // a new launch on the same folders
//   }                                               // Dispose: quits if running, deletes the folders
//
// Lambdas given to Start/Get/Do/Until run in the game's domain: they must capture nothing (no locals, no `this`);
// pass a value as the argument instead. An exception there comes back as an Exception with its full text.
// game.Errors: the errors and exceptions the engine logged in this launch (Engine.errorCount).
// Games share the process (environment, ports), so the tests of this assembly run one at a time.
using System;
using System.IO;
using System.Threading;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public sealed class GameHarness : IDisposable
{
	public readonly string Root, SoftData, Player, Cache, LogFile;
	AppDomain domain;
	Launcher launcher;

	public GameHarness()
	{
		Root = Path.Combine(Path.GetTempPath(), "ObvoTia.Tests", Guid.NewGuid().ToString("N"));
		SoftData = Path.Combine(Root, "StreamingAssets", "SOFTDATA");
		Player = Path.Combine(Root, "Player");
		Cache = Path.Combine(Root, "Cache");
		LogFile = Path.Combine(Root, "logs", "ObvoTia.log");
		Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "StreamingAssets", "SOFTDATA"), SoftData);
	}

	public void Start(Action<Game> inspector = null)
	{
		if (domain != null) throw new InvalidOperationException("The game is running");
		domain = AppDomain.CreateDomain("ObvoTia", null, AppDomain.CurrentDomain.SetupInformation);
		launcher = (Launcher)domain.CreateInstanceAndUnwrap(typeof(Launcher).Assembly.FullName, typeof(Launcher).FullName);
		launcher.Launch(Root, inspector);
		Until(() => Game.i && !Disk.IsBuildingContent && SoundPlayer.IsLoaded, 1000);
	}

	public void Frames(int count) => launcher.Run(null, count);
	public void Until(Func<bool> condition, int maxFrames = 500)
	{
		if (!launcher.Run(condition, maxFrames)) throw new TimeoutException("Not true after " + maxFrames + " frames");
	}

	public T Get<T>(Func<T> f) => (T)launcher.Invoke(f, null);
	public T Get<A, T>(Func<A, T> f, A arg) => (T)launcher.Invoke(f, arg);
	public void Do(Action a) => launcher.Invoke(a, null);
	public void Do<A>(Action<A> a, A arg) => launcher.Invoke(a, arg);
	public int Errors => launcher.Errors;
	public string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";

	public void Quit()
	{
		if (domain == null) return;
		try { launcher.Quit(); }
		finally
		{
			AppDomain.Unload(domain);
			domain = null;
		}
	}

	public void Dispose()
	{
		Quit();
		try { Directory.Delete(Root, true); } catch (IOException) { }
	}

	public static void Copy(string from, string to)
	{
		Directory.CreateDirectory(to);
		foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
		foreach (string dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
	}

	// Lives in the game's domain
	sealed class Launcher : MarshalByRefObject
	{
		public int Errors => Engine.errorCount;

		public void Launch(string root, Action<Game> inspector)
		{
			Environment.SetEnvironmentVariable("DALNOVO_LOG_PATH", Path.Combine(root, "logs"));
			Application.streamingAssetsPath = Path.Combine(root, "StreamingAssets");
			Application.persistentDataPath = Path.Combine(root, "Player");
			Application.temporaryCachePath = Path.Combine(root, "Cache");
			ObvoTia.Example.Scene.Load(inspector);
		}

		public bool Run(Func<bool> condition, int frames)
		{
			for (int i = 0; i < frames; i++)
			{
				if (condition != null && (bool)Invoke(condition, null)) return true;
				Engine.RunFrame();
				if (condition != null) Thread.Sleep(5);
			}
			return condition == null || (bool)Invoke(condition, null);
		}

		public object Invoke(Delegate f, object arg)
		{
			try { return f.DynamicInvoke(arg == null && f.Method.GetParameters().Length == 0 ? null : new[] { arg }); }
			catch (System.Reflection.TargetInvocationException e) { throw new Exception(e.InnerException.ToString()); }
		}

		public void Quit()
		{
			Application.Quit();
			Engine.Reset();
		}

		public override object InitializeLifetimeService() => null;
	}
}
