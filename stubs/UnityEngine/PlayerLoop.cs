// Stand-in for the Unity engine, not Unity's code: the frame loop and the engine's statics (time,
// screen, input, log). The members marked "host side" are the engine's part that a host program
// or test plays: running frames, quitting, the screen size, the editor flag, keys and touches.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>
	/// Host side: runs the scene's frames. Messages (Awake, Start, Update, LateUpdate, OnDestroy,
	/// OnApplicationQuit, OnRectTransformDimensionsChange) are called by name whatever their
	/// visibility; an exception in one is logged (Application.logMessageReceived) and the frame goes on.
	/// </summary>
	public static class PlayerLoop
	{
		static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> methods = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

		/// <summary>
		/// One frame: Start on components that have not started, then Update, then LateUpdate, on
		/// objects active in the hierarchy. Time advances by deltaTime first.
		/// </summary>
		public static void RunFrame(float deltaTime) {
			Time.deltaTime = deltaTime;
			Time.time += deltaTime;
			List<GameObject> objects = new List<GameObject>(GameObject.scene);
			Pass(objects, "Start");
			Pass(objects, "Update");
			Pass(objects, "LateUpdate");
			Input.EndFrame();
		}

		/// <summary>
		/// Quitting: OnApplicationQuit on the active components, then every object is destroyed;
		/// time and input start again from zero.
		/// </summary>
		public static void Quit() {
			List<GameObject> objects = new List<GameObject>(GameObject.scene);
			foreach (Component component in Live(objects)) Send(component, "OnApplicationQuit");
			foreach (GameObject go in objects) {
				if (go.transform.parent == null) Object.Destroy(go);
			}
			Time.deltaTime = 0;
			Time.time = 0;
			Input.Reset();
		}

		static void Pass(List<GameObject> objects, string message) {
			foreach (Component component in Live(objects)) {
				// An object switched off earlier in the pass is skipped.
				if (!component.gameObject.activeInHierarchy) continue;
				if (message == "Start") {
					if (component.started) continue;
					component.started = true;
				} else if (!component.started) {
					continue;
				}
				Send(component, message);
			}
		}

		static List<Component> Live(List<GameObject> objects) {
			List<Component> live = new List<Component>();
			foreach (GameObject go in objects) {
				if (go.destroyed || !go.activeInHierarchy) continue;
				foreach (Component component in go.components) {
					if (component.awoken) live.Add(component);
				}
			}
			return live;
		}

		internal static void Awake(Component component) {
			if (component.awoken || component.gameObject.isAsset) return;
			component.awoken = true;
			Send(component, "Awake");
		}

		/// <summary>
		/// Awake on every component not yet awoken, down the active part of the hierarchy.
		/// </summary>
		internal static void AwakeTree(GameObject go) {
			if (go.isAsset || !go.activeSelf) return;
			foreach (Component component in go.components.ToArray()) Awake(component);
			foreach (Transform child in go.transform.children.ToArray()) AwakeTree(child.gameObject);
		}

		internal static void Destroyed(Component component) {
			if (component.awoken) Send(component, "OnDestroy");
			component.destroyed = true;
		}

		internal static void SendToObject(GameObject go, string message) {
			foreach (Component component in go.components.ToArray()) {
				if (component.awoken) Send(component, message);
			}
		}

		static void Send(Component component, string message) {
			if (component.destroyed) return;
			MethodInfo method = FindMessage(component.GetType(), message);
			if (method == null) return;
			try {
				method.Invoke(component, null);
			} catch (TargetInvocationException e) {
				Debug.LogException(e.InnerException);
			}
		}

		static MethodInfo FindMessage(Type type, string message) {
			KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(type, message);
			MethodInfo method;
			if (methods.TryGetValue(key, out method)) return method;
			for (Type t = type; t != null && method == null; t = t.BaseType) {
				method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
			}
			methods[key] = method;
			return method;
		}
	}

	public static class Time
	{
		/// <summary>
		/// Seconds the current frame advanced.
		/// </summary>
		public static float deltaTime { get; internal set; }

		/// <summary>
		/// Seconds since the start, at the beginning of the current frame.
		/// </summary>
		public static float time { get; internal set; }
	}

	public static class Screen
	{
		/// <summary>
		/// Host side setter: the window's size.
		/// </summary>
		public static int width { get; set; }

		public static int height { get; set; }
	}

	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		/// <summary>
		/// Host side setter: whether the game runs in the editor.
		/// </summary>
		public static bool isEditor { get; set; }

		/// <summary>
		/// Every logged message; without a handler messages go to the console.
		/// </summary>
		public static event LogCallback logMessageReceived;

		internal static void Log(string condition, string stackTrace, LogType type) {
			LogCallback handler = logMessageReceived;
			if (handler != null) {
				handler(condition, stackTrace, type);
			} else if (type == LogType.Exception) {
				Console.Error.WriteLine(condition + "\n" + stackTrace);
			} else {
				Console.WriteLine(condition);
			}
		}
	}

	public enum LogType
	{
		Log = 3,
		Exception = 4
	}

	public static class Debug
	{
		public static void Log(object message, Object context) {
			Application.Log(message == null ? "Null" : message.ToString(), string.Empty, LogType.Log);
		}

		public static void LogException(Exception exception) {
			Application.Log(exception.GetType().Name + ": " + exception.Message, exception.StackTrace, LogType.Exception);
		}
	}

	/// <summary>
	/// Nothing renders in the stand-in: the drawing calls do nothing.
	/// </summary>
	public static class GL
	{
		public const int LINES = 1;

		public static void Begin(int mode) {
		}

		public static void Color(Color c) {
		}

		public static void Vertex(Vector3 v) {
		}

		public static void End() {
		}
	}

	public class GUIUtility
	{
		/// <summary>
		/// The clipboard, kept in the process.
		/// </summary>
		public static string systemCopyBuffer { get; set; }
	}

	public enum KeyCode
	{
		L = 108,
		RightControl = 305,
		LeftControl = 306,
		RightAlt = 307,
		LeftAlt = 308
	}

	public enum TouchPhase
	{
		Began,
		Moved,
		Stationary,
		Ended,
		Canceled
	}

	public struct Touch
	{
		public int fingerId { get; set; }
		public Vector2 position { get; set; }
		public Vector2 deltaPosition { get; set; }
		public TouchPhase phase { get; set; }
	}

	public static class Input
	{
		static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
		static readonly HashSet<KeyCode> released = new HashSet<KeyCode>();
		static Touch[] touches = new Touch[0];

		public static int touchCount { get { return touches.Length; } }

		public static Touch GetTouch(int index) {
			return touches[index];
		}

		public static bool GetKey(KeyCode key) {
			return held.Contains(key);
		}

		/// <summary>
		/// True during the frame after the key was released.
		/// </summary>
		public static bool GetKeyUp(KeyCode key) {
			return released.Contains(key);
		}

		/// <summary>
		/// Host side: the player presses (true) or releases (false) a key.
		/// </summary>
		public static void SetKey(KeyCode key, bool down) {
			if (down) {
				held.Add(key);
			} else if (held.Remove(key)) {
				released.Add(key);
			}
		}

		/// <summary>
		/// Host side: the fingers on the screen during the next frame.
		/// </summary>
		public static void SetTouches(params Touch[] next) {
			touches = next;
		}

		internal static void EndFrame() {
			released.Clear();
			touches = new Touch[0];
		}

		internal static void Reset() {
			held.Clear();
			EndFrame();
		}
	}
}
