// Stand-in for the Unity engine (UnityEngine.CoreModule, InputLegacyModule, AnimationModule): Input,
// KeyCode, TextAsset, Animator, ISerializationCallbackReceiver.
// No device is read here. Input answers from a state that a host or a test sets (stand-in additions:
// Input.SetAxis, SetButton, SetKey, SetMouseButton, SetInputString and the settable mousePosition);
// a button or key set down counts as "down" in the frame that follows (or the current one, when set
// during a frame). No joystick is connected. An Animator keeps its parameters and runs no animation.
// TextAsset(byte[]) is a stand-in addition, so that a host can give binary assets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
	public enum KeyCode
	{
		None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
		Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		Delete = 127, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
		F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
		RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
		Mouse0 = 323, Mouse1, Mouse2
	}

	public static class Input
	{
		class Press { public bool held; public int downFrame = -1; }
		static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
		static readonly Dictionary<string, Press> buttons = new Dictionary<string, Press>();

		static int EventFrame => Engine.inFrame ? Time.frameCount : Time.frameCount + 1;
		static Press Get(string key) => buttons.TryGetValue(key, out var p) ? p : null;
		static void Set(string key, bool down)
		{
			if (!buttons.TryGetValue(key, out var p)) buttons[key] = p = new Press();
			if (p.held == down) return;
			p.held = down;
			if (down) p.downFrame = EventFrame;
		}

		public static void SetAxis(string axisName, float value) => axes[axisName] = Mathf.Clamp(value, -1f, 1f);
		public static void SetButton(string buttonName, bool down) => Set("button:" + buttonName, down);
		public static void SetKey(KeyCode key, bool down) => Set("key:" + key, down);
		public static void SetMouseButton(int button, bool down) => Set("key:" + (KeyCode)((int)KeyCode.Mouse0 + button), down);

		internal static void Reset() { axes.Clear(); buttons.Clear(); typed = ""; mousePosition = Vector3.zero; }
		public static Vector3 mousePosition { get; set; }
		static string typed = "";
		static int typedFrame = -1;
		// Text typed in the frame that follows (or the current one, when set during a frame).
		public static void SetInputString(string text) { typed = text ?? ""; typedFrame = EventFrame; }
		public static string inputString => typedFrame == Time.frameCount ? typed : "";
		public static string[] GetJoystickNames() => new string[0];
		public static bool anyKeyDown => buttons.Values.Any(p => p.held && p.downFrame == Time.frameCount);

		public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float v) ? v : 0f;
		public static bool GetButton(string buttonName) => Get("button:" + buttonName)?.held ?? false;
		public static bool GetButtonDown(string buttonName) => Get("button:" + buttonName) is Press p && p.held && p.downFrame == Time.frameCount;
		public static bool GetKey(KeyCode key) => Get("key:" + key)?.held ?? false;
		public static bool GetKeyDown(KeyCode key) => Get("key:" + key) is Press p && p.held && p.downFrame == Time.frameCount;
		public static bool GetMouseButton(int button) => GetKey((KeyCode)((int)KeyCode.Mouse0 + button));
		public static bool GetMouseButtonDown(int button) => GetKeyDown((KeyCode)((int)KeyCode.Mouse0 + button));
	}

	public class TextAsset : Object
	{
		[SerializeField] byte[] data;
		public TextAsset() : this("") { }
		public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); name = ""; }
		public TextAsset(byte[] bytes) { data = (byte[])bytes.Clone(); name = ""; }
		public string text => Encoding.UTF8.GetString(data);
		public byte[] bytes => (byte[])data.Clone();
		public override string ToString() => text;
	}

	public class Animator : Behaviour
	{
		[NonSerialized] readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
		public void SetTrigger(string name) => parameters[name] = true;
	}

	public class UnassignedReferenceException : SystemException
	{
		public UnassignedReferenceException() { }
		public UnassignedReferenceException(string message) : base(message) { }
	}

	public interface ISerializationCallbackReceiver
	{
		void OnBeforeSerialize();
		void OnAfterDeserialize();
	}
}
