// Stand-in for the Unity engine (UnityEngine.CoreModule): the player loop, Time, coroutines and their
// yield instructions, Application, Debug and SceneManager.
//
// Stand-in only (not Unity API): the static class UnityEngine.Engine drives the frames, since no Unity
// player hosts the game here:
//   Engine.RunFrame(float frameTime = 0.02f)  one frame: scenes asked by LoadSceneAsync, Start of new
//       scripts, FixedUpdate steps (then the rigidbodies' motion and WaitForFixedUpdate), Update,
//       coroutines (null, WaitForSeconds, nested IEnumerator, Coroutine, AsyncOperation), LateUpdate,
//       WaitForEndOfFrame, then the Destroy queue; a pending Application.Quit ends the frame.
//   Engine.Run(int frames = -1, float frameTime = 0.02f, bool realTime = true)  runs frames until that
//       count or until Application.Quit (frames < 0); realTime paces the frames to the clock.
//   Engine.Reset()  destroys everything, sets the clock back to zero and releases the input (for tests).
//   Engine.hasQuit  true once Application.Quit has run.
//   Engine.errorCount  the number of errors and exceptions logged so far.
// Exceptions thrown by messages and coroutines are logged (Debug.LogException) and the frame goes on,
// as in Unity.
//
// Application's paths are settable (stand-in addition): set Application.dataPath, persistentDataPath,
// streamingAssetsPath or temporaryCachePath, or the environment variables UNITY_DATA_PATH,
// UNITY_PERSISTENT_DATA_PATH, UNITY_STREAMING_ASSETS_PATH, UNITY_TEMPORARY_CACHE_PATH before first use.
// Defaults: dataPath = <program folder>/Data, streamingAssetsPath = dataPath/StreamingAssets,
// persistentDataPath = <local application data>/<companyName>/<productName>, temporaryCachePath =
// <temp>/<companyName>/<productName>. Application.version, productName and companyName are settable too
// (UNITY_VERSION_STRING, UNITY_PRODUCT_NAME, UNITY_COMPANY_NAME).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public static class Engine
	{
		internal static readonly List<GameObject> objects = new List<GameObject>();
		internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
		internal static readonly List<Action> pendingSceneLoads = new List<Action>();
		internal static bool quitRequested, inFrame;
		static float fixedAccumulator;

		public static int errorCount { get; internal set; }
		public static bool hasQuit { get; private set; }

		public static void Run(int frames = -1, float frameTime = 0.02f, bool realTime = true)
		{
			var clock = Stopwatch.StartNew();
			for (int i = 0; (frames < 0 || i < frames) && !hasQuit; i++)
			{
				RunFrame(frameTime);
				if (realTime)
				{
					int wait = (int)((i + 1) * frameTime * 1000f - clock.ElapsedMilliseconds);
					if (wait > 0) System.Threading.Thread.Sleep(wait);
				}
			}
		}

		public static void RunFrame(float frameTime = 0.02f)
		{
			if (hasQuit) return;
			inFrame = true;
			try
			{
				Time.frameCount++;
				Time.frameDeltaTime = frameTime;
				Time.frameTime += Time.frameDeltaTime;

				foreach (var load in pendingSceneLoads.ToArray())
				{
					pendingSceneLoads.Remove(load);
					load();
				}
				RunStarts();
				fixedAccumulator += Time.frameDeltaTime;
				while (Time.fixedDeltaTime > 0f && fixedAccumulator >= Time.fixedDeltaTime - 1E-6f)
				{
					fixedAccumulator -= Time.fixedDeltaTime;
					Time.fixedTime += Time.fixedDeltaTime;
					Time.inFixedStep = true;
					try
					{
						SendAll("FixedUpdate");
						Physics.Step(Time.fixedDeltaTime);
						StepCoroutines(Coroutine.Wait.FixedUpdate);
					}
					finally { Time.inFixedStep = false; }
				}
				RunStarts();
				SendAll("Update");
				StepCoroutines(Coroutine.Wait.Frame);
				SendAll("LateUpdate");
				StepCoroutines(Coroutine.Wait.EndOfFrame);
				ProcessDestroyQueue();
			}
			finally { inFrame = false; }
			if (quitRequested) Quit();
		}

		public static void Reset()
		{
			foreach (var g in objects.ToArray())
				if (!g.destroyed && g.transform.parent == null) DestroyNow(g);
			objects.Clear();
			behaviours.Clear();
			coroutines.Clear();
			destroyQueue.Clear();
			pendingSceneLoads.Clear();
			quitRequested = hasQuit = false;
			fixedAccumulator = 0f;
			errorCount = 0;
			Time.ResetClock();
			SceneManager.ResetScenes();
			Input.Reset();
		}

		// Application.Quit: OnApplicationQuit, then every object is destroyed.
		internal static void Quit()
		{
			quitRequested = false;
			if (hasQuit) return;
			hasQuit = true;
			foreach (var b in behaviours.ToArray())
				if (!b.destroyed && b.owner != null && b.owner.activeInHierarchy) Send(b, "OnApplicationQuit");
			foreach (var g in objects.ToArray())
				if (!g.destroyed && g.transform.parent == null) DestroyNow(g);
		}

		static void RunStarts()
		{
			bool again = true;
			while (again)
			{
				again = false;
				foreach (var b in behaviours.ToArray())
				{
					if (b.started || !b.running || b.destroyed) continue;
					b.started = true;
					again = true;
					object r = Send(b, "Start");
					if (r is IEnumerator e && !b.destroyed) b.StartCoroutine(e);
				}
			}
		}

		static void SendAll(string message)
		{
			foreach (var b in behaviours.ToArray())
				if (b.running && b.started && !b.destroyed) Send(b, message);
		}

		static void StepCoroutines(Coroutine.Wait phase)
		{
			foreach (var c in coroutines.ToArray())
				if (!c.done && c.Ready(phase)) c.Step();
			coroutines.RemoveAll(c => c.done);
		}

		internal static void Register(MonoBehaviour mb)
		{
			var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(mb.GetType(), typeof(DefaultExecutionOrder), true);
			mb.executionOrder = attr?.order ?? 0;
			int i = behaviours.Count;
			while (i > 0 && behaviours[i - 1].executionOrder > mb.executionOrder) i--;
			behaviours.Insert(i, mb);
		}

		// Messages: the most derived method of that name, public or not, taking no argument or the one given.
		static readonly Dictionary<(Type, string, int), MethodInfo> messageCache = new Dictionary<(Type, string, int), MethodInfo>();
		internal static MethodInfo FindMethod(Type type, string name, int argCount)
		{
			var key = (type, name, argCount);
			lock (messageCache)
			{
				if (messageCache.TryGetValue(key, out var m)) return m;
				for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
				{
					m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
						.FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argCount && !x.IsGenericMethodDefinition);
					if (m != null) break;
				}
				return messageCache[key] = m;
			}
		}
		internal static object Send(Object target, string name, object arg = null)
		{
			var m = FindMethod(target.GetType(), name, arg == null ? 0 : 1);
			if (m == null && arg != null) m = FindMethod(target.GetType(), name, 0);
			if (m == null) return null;
			try
			{
				return m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e);
				return null;
			}
		}

		internal static void RefreshTree(GameObject root)
		{
			foreach (var g in root.Tree(true).ToList())
				foreach (var c in g.components.ToArray())
					if (c is MonoBehaviour mb) mb.Refresh();
		}

		internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
		{
			var found = objects.Where(g => !g.destroyed && (includeInactive || g.activeInHierarchy));
			if (typeof(GameObject).IsAssignableFrom(type)) return found.ToArray();
			return found.SelectMany(g => g.components)
				.Where(c => !c.destroyed && type.IsInstanceOfType(c))
				.ToArray();
		}

		internal static void QueueDestroy(Object obj, float delay)
		{
			destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.frameTime + delay));
		}
		static void ProcessDestroyQueue()
		{
			foreach (var e in destroyQueue.ToArray())
				if (e.Value <= Time.frameTime + 1E-5f)
				{
					destroyQueue.Remove(e);
					DestroyNow(e.Key);
				}
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj.destroyed) return;
			if (obj is Transform t && !(t.gameObject?.destroyed ?? true))
			{
				Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
				return;
			}
			if (obj is GameObject go)
			{
				var tree = go.Tree(true).ToList();
				foreach (var g in tree)
					foreach (var c in g.components.ToArray())
						if (c is MonoBehaviour mb && mb.running)
						{
							mb.running = false;
							Send(mb, "OnDisable");
						}
				foreach (var g in tree)
					foreach (var c in g.components.ToArray())
						if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) Send(mb, "OnDestroy");
				go.transform.parent?.children.Remove(go.transform);
				go.transform.parentTransform = null;
				foreach (var g in tree)
				{
					foreach (var c in g.components) Forget(c);
					g.destroyed = true;
					objects.Remove(g);
				}
				return;
			}
			if (obj is Component comp)
			{
				if (comp is MonoBehaviour mb)
				{
					if (mb.running)
					{
						mb.running = false;
						Send(mb, "OnDisable");
					}
					if (mb.awoken) Send(mb, "OnDestroy");
				}
				comp.owner?.components.Remove(comp);
				Forget(comp);
				return;
			}
			if (obj is ScriptableObject) Send(obj, "OnDestroy");
			obj.destroyed = true;
			obj.OnDestroyedInternal();
		}
		static void Forget(Component c)
		{
			c.destroyed = true;
			c.OnDestroyedInternal();
			if (c is MonoBehaviour mb)
			{
				behaviours.Remove(mb);
				foreach (var co in coroutines)
					if (co.owner == mb) co.done = true;
			}
		}
	}

	public static class Time
	{
		internal static float frameTime, frameDeltaTime;
		internal static bool inFixedStep;

		public static float time => inFixedStep ? fixedTime : frameTime;
		public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDeltaTime;
		public static float fixedTime { get; internal set; }
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static int frameCount { get; internal set; }

		internal static void ResetClock()
		{
			frameTime = frameDeltaTime = fixedTime = 0f;
			frameCount = 0;
			fixedDeltaTime = 0.02f;
		}
	}

	public class YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}
	public sealed class WaitForEndOfFrame : YieldInstruction { }
	public sealed class WaitForFixedUpdate : YieldInstruction { }

	public class AsyncOperation : YieldInstruction
	{
		public bool isDone { get; internal set; }
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal enum Wait { Frame, FixedUpdate, EndOfFrame }
		internal readonly MonoBehaviour owner;
		internal readonly IEnumerator root;
		
		internal bool done;
		readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		Wait phase;
		int readyAfterFrame;
		float until;
		Coroutine waitFor;
		AsyncOperation waitOp;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			root = routine;
			stack.Push(routine);
		}

		internal bool Ready(Wait current)
		{
			if (owner.destroyed || owner.owner == null || !owner.owner.activeInHierarchy) { done = true; return false; }
			if (current != phase) return false;
			if (waitFor != null) return waitFor.done;
			if (waitOp != null) return waitOp.isDone;
			if (phase == Wait.Frame) return Time.frameCount > readyAfterFrame && Time.frameTime >= until - 1E-5f;
			return true;
		}

		internal void Stop() { done = true; }

		internal void Step()
		{
			waitFor = null;
			waitOp = null;
			while (!done)
			{
				if (stack.Count == 0) { done = true; return; }
				IEnumerator top = stack.Peek();
				bool more;
				try { more = top.MoveNext(); }
				catch (Exception e)
				{
					Debug.LogException(e);
					done = true;
					return;
				}
				if (done) return;
				if (!more) { stack.Pop(); continue; }
				object y = top.Current;
				if (y is IEnumerator nested) { stack.Push(nested); continue; }
				phase = Wait.Frame;
				readyAfterFrame = Time.frameCount;
				until = 0f;
				if (y is WaitForSeconds ws) until = Time.frameTime + ws.seconds;
				else if (y is WaitForEndOfFrame) { phase = Wait.EndOfFrame; readyAfterFrame = -1; }
				else if (y is WaitForFixedUpdate) phase = Wait.FixedUpdate;
				else if (y is Coroutine c) { if (!c.done) waitFor = c; else continue; }
				else if (y is AsyncOperation op) { if (!op.isDone) waitOp = op; else continue; }
				return;
			}
		}
	}

	enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

	public static class Application
	{
		static string dataPathValue, persistentDataPathValue, streamingAssetsPathValue, temporaryCachePathValue;

		static string Env(string name) { string v = Environment.GetEnvironmentVariable(name); return string.IsNullOrEmpty(v) ? null : v; }

		public static string dataPath
		{
			get => dataPathValue ??= Env("UNITY_DATA_PATH") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
			set => dataPathValue = value;
		}
		public static string streamingAssetsPath
		{
			get => streamingAssetsPathValue ??= Env("UNITY_STREAMING_ASSETS_PATH") ?? Path.Combine(dataPath, "StreamingAssets");
			set => streamingAssetsPathValue = value;
		}
		public static string persistentDataPath
		{
			// Unity's own persistent path differs by platform, on Windows using the LocalLow
			// folder rather than the local application data folder used here.
			get => persistentDataPathValue ??= Env("UNITY_PERSISTENT_DATA_PATH")
				?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), companyName, productName);
			set => persistentDataPathValue = value;
		}
		public static string temporaryCachePath
		{
			get => temporaryCachePathValue ??= Env("UNITY_TEMPORARY_CACHE_PATH") ?? Path.Combine(Path.GetTempPath(), companyName, productName);
			set => temporaryCachePathValue = value;
		}
		public static string version { get; set; } = Env("UNITY_VERSION_STRING") ?? "1.0";
		public static string productName { get; set; } = Env("UNITY_PRODUCT_NAME") ?? "ObvoTia";
		public static string companyName { get; set; } = Env("UNITY_COMPANY_NAME") ?? "DalnoVo";

		// Ends the frame loop at the end of the current frame (at once when called outside a frame).
		public static void Quit()
		{
			if (Engine.inFrame) Engine.quitRequested = true;
			else Engine.Quit();
		}
	}

	public static class Debug
	{
		static readonly object writeLock = new object();
		static void Write(LogType type, object message)
		{
			string text = message is null ? "Null" : message.ToString();
			lock (writeLock)
			{
				if (type == LogType.Log) Console.Out.WriteLine(text);
				else
				{
					string prefix = type == LogType.Warning ? "Warning: " : type == LogType.Exception ? "Exception: " : "Error: ";
					(type == LogType.Warning ? Console.Out : Console.Error).WriteLine(prefix + text);
					if (type != LogType.Warning) Engine.errorCount++;
				}
			}
		}
		public static void Log(object message) => Write(LogType.Log, message);
		public static void LogWarning(object message) => Write(LogType.Warning, message);
		public static void LogError(object message) => Write(LogType.Error, message);
		public static void LogException(Exception exception) => Write(LogType.Exception, exception);
		/// <summary>
		/// Both draw methods have empty bodies here; in Unity they draw lines visible in the
		/// editor's Scene view.
		/// </summary>
		public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
	}
}

namespace UnityEngine.SceneManagement
{
	public struct Scene : IEquatable<Scene>
	{
		readonly int handleValue;
		internal Scene(int handle) { handleValue = handle; }
		public string name => SceneManager.NameOf(handleValue);
		public GameObject[] GetRootGameObjects()
		{
			int h = handleValue;
			return Engine.objects.Where(g => !g.destroyed && g.transform.parent == null && g.sceneHandle == h).ToArray();
		}
		public static bool operator ==(Scene a, Scene b) => a.handleValue == b.handleValue;
		public static bool operator !=(Scene a, Scene b) => a.handleValue != b.handleValue;
		public bool Equals(Scene o) => handleValue == o.handleValue;
		public override bool Equals(object o) => o is Scene s && Equals(s);
		public override int GetHashCode() => handleValue;
	}

	// Scenes have no files here: a scene is a name, and loading one only unloads the active one.
	public static class SceneManager
	{
		internal const int DontDestroyOnLoadHandle = -1;
		static readonly Dictionary<int, string> names = new Dictionary<int, string>();
		static int nextHandle = 1;
		internal static int activeHandle = NewScene("Main");

		public static event Events.UnityAction<Scene, Scene> activeSceneChanged;

		static int NewScene(string name)
		{
			int h = nextHandle++;
			names[h] = name;
			return h;
		}
		internal static string NameOf(int handle) => handle == DontDestroyOnLoadHandle ? "DontDestroyOnLoad" : names.TryGetValue(handle, out var n) ? n : "";
		internal static void ResetScenes()
		{
			names.Clear();
			nextHandle = 1;
			activeHandle = NewScene("Main");
			activeSceneChanged = null;
		}

		public static Scene GetActiveScene() => new Scene(activeHandle);

		/// <summary>
		/// Any name is accepted here; Unity logs an error and returns null for a scene that is not
		/// in the build settings.
		/// </summary>
		public static AsyncOperation LoadSceneAsync(string sceneName)
		{
			var op = new AsyncOperation();
			Engine.pendingSceneLoads.Add(() =>
			{
				Load(sceneName);
				op.isDone = true;
			});
			return op;
		}

		/// <summary>
		/// Only activeSceneChanged is raised here; Unity also raises sceneUnloaded and sceneLoaded
		/// when a scene is loaded in single mode.
		/// </summary>
		static void Load(string sceneName)
		{
			Scene old = GetActiveScene();
			foreach (var g in old.GetRootGameObjects()) Engine.DestroyNow(g);
			names.Remove(activeHandle);
			activeHandle = NewScene(sceneName);
			activeSceneChanged?.Invoke(old, GetActiveScene());
		}
	}
}
