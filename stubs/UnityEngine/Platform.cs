// Stand-in for Unity's platform services: Time (fixed 1/60 s frames), Application (data path, version, Quit),
// Debug (console), PlayerPrefs (kept in a file), Screen, Cursor, and Input (set by the start from typed lines).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
	public static class Time
	{
		public const float FrameStep = 1f / 60f;
		public static float deltaTime => FrameStep * timeScale;
		public static float unscaledDeltaTime => FrameStep;
		public static float time { get; private set; }
		public static float unscaledTime { get; private set; }
		/// <summary>
		/// Counts 1/60 s per frame rather than wall-clock time, unlike Unity, where this is real
		/// elapsed time since startup.
		/// </summary>
		public static float realtimeSinceStartup => unscaledTime;
		public static int frameCount { get; private set; }
		public static float timeScale { get; set; } = 1f;
		internal static void Advance() { frameCount++; time += deltaTime; unscaledTime += FrameStep; }
		internal static void Reset() { time = unscaledTime = 0; frameCount = 0; timeScale = 1f; }
	}

	public static class Application
	{
		public static string persistentDataPath
		{
			get
			{
				string env = Environment.GetEnvironmentVariable("PROGRAM_DATA");
				string path = !string.IsNullOrEmpty(env) ? env
					: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Program");
				Directory.CreateDirectory(path);
				return path;
			}
		}
		public static string dataPath => Path.GetDirectoryName(Resources.Root);
		public static string version => "1.0";
		public static bool isEditor => false;
		public static bool isPlaying => true;
		public static int targetFrameRate { get; set; } = -1;
		/// <summary>
		/// Logs and sets Player.QuitRequested, and the process keeps running, unlike a Unity
		/// player, which shuts down.
		/// </summary>
		public static void Quit() { Debug.Log("Application.Quit"); Player.QuitRequested = true; }
		public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
	}

	public static class Debug
	{
		/// Where log lines go; the console unless a test or the start points it elsewhere.
		public static Action<string> Sink = Console.WriteLine;
		public static bool isDebugBuild => false;
		public static void Log(object message) => Sink(message?.ToString() ?? "Null");
		public static void Log(object message, Object context) => Log(message);
		public static void LogWarning(object message) => Sink("Warning: " + message);
		public static void LogWarning(object message, Object context) => LogWarning(message);
		public static void LogError(object message) => Sink("Error: " + message);
		public static void LogError(object message, Object context) => LogError(message);
		public static void LogException(Exception exception) => Sink("Exception: " + exception);
		public static void DrawLine(Vector3 start, Vector3 end) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
	}

	public static class PlayerPrefs
	{
		static Dictionary<string, object> prefs;
		static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

		static Dictionary<string, object> Prefs
		{
			get
			{
				if (prefs == null)
					prefs = File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) : new Dictionary<string, object>();
				return prefs;
			}
		}

		/// <summary>
		/// Every change is written to the file at once; Unity holds changes in memory until Save or
		/// quit.
		/// </summary>
		static void Set(string key, object value) { Prefs[key] = value; Save(); }
		public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(Prefs));
		/// Forgets what was read, so the next call reads the file again (a new start).
		public static void Reload() => prefs = null;

		public static void SetInt(string key, int value) => Set(key, value);
		public static void SetFloat(string key, float value) => Set(key, value);
		public static void SetString(string key, string value) => Set(key, value);
		public static int GetInt(string key, int defaultValue = 0) => Prefs.TryGetValue(key, out object v) && v is long l ? (int)l : v is int i ? i : defaultValue;
		public static float GetFloat(string key, float defaultValue = 0f) => Prefs.TryGetValue(key, out object v) && (v is double || v is float) ? Convert.ToSingle(v) : defaultValue;
		public static string GetString(string key, string defaultValue = "") => Prefs.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
		public static bool HasKey(string key) => Prefs.ContainsKey(key);
		public static void DeleteKey(string key) { Prefs.Remove(key); Save(); }
		public static void DeleteAll() { Prefs.Clear(); Save(); }
	}

	public static class Screen
	{
		/// <summary>
		/// Settable here, with 1920 x 1080 by default; in Unity these are read-only and give the
		/// window's size.
		/// </summary>
		public static int width { get; set; } = 1920;
		public static int height { get; set; } = 1080;
		/// Kept across starts, as Unity keeps the player's screen mode.
		public static bool fullScreen { get => PlayerPrefs.GetInt("Screenmanager Fullscreen mode", 1) == 1; set => PlayerPrefs.SetInt("Screenmanager Fullscreen mode", value ? 1 : 0); }
	}

	public enum CursorMode { Auto, ForceSoftware }
	public enum CursorLockMode { None, Locked, Confined }

	public static class Cursor
	{
		public static bool visible { get; set; } = true;
		public static CursorLockMode lockState { get; set; }
		public static Texture2D current { get; private set; }
		public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) => current = texture;
	}

	public enum KeyCode
	{
		None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Comma = 44, Minus = 45, Period = 46,
		Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
		UpArrow = 273, DownArrow, RightArrow, LeftArrow,
		F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
		RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
		Mouse0 = 323, Mouse1, Mouse2
	}

	/// Input as the player gives it: the start calls Press/Hold/Release/MoveMouse/Scroll between frames.
	public static class Input
	{
		static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
		static readonly HashSet<KeyCode> nextDown = new HashSet<KeyCode>(), nextUp = new HashSet<KeyCode>(), releaseAfter = new HashSet<KeyCode>();
		static float nextScroll;

		/// Where the pointer is on the screen; it starts in the middle.
		public static Vector3 mousePosition { get; set; } = new Vector3(Screen.width / 2, Screen.height / 2);
		public static Vector2 mouseScrollDelta { get; private set; }

		public static bool GetKey(KeyCode key) => held.Contains(key);
		public static bool GetKeyDown(KeyCode key) => down.Contains(key);
		public static bool GetKeyUp(KeyCode key) => up.Contains(key);
		public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
		public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
		public static bool GetMouseButtonUp(int button) => up.Contains(KeyCode.Mouse0 + button);
		/// <summary>
		/// Any axis but the scroll wheel reads 0 here; in Unity, named axes such as Horizontal
		/// follow their keys, and an unknown name throws.
		/// </summary>
		public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? mouseScrollDelta.y / 10f : 0f;

		/// Pressed in the next frame and let go in the one after.
		public static void Press(KeyCode key) { nextDown.Add(key); releaseAfter.Add(key); }
		public static void Hold(KeyCode key) => nextDown.Add(key);
		public static void Release(KeyCode key) => nextUp.Add(key);
		public static void Scroll(float delta) => nextScroll += delta;

		internal static void BeginFrame()
		{
			down.Clear(); up.Clear();
			foreach (KeyCode k in nextDown) if (held.Add(k)) down.Add(k);
			foreach (KeyCode k in nextUp) if (held.Remove(k)) up.Add(k);
			nextDown.Clear(); nextUp.Clear();
			nextUp.UnionWith(releaseAfter); releaseAfter.Clear();
			mouseScrollDelta = new Vector2(0, nextScroll); nextScroll = 0;
		}
		internal static void Reset() { held.Clear(); down.Clear(); up.Clear(); nextDown.Clear(); nextUp.Clear(); releaseAfter.Clear(); nextScroll = 0; mousePosition = new Vector3(Screen.width / 2, Screen.height / 2); }
	}
}

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode { Single, Additive }

	public static class SceneManager
	{
		public static event Action<Scene, LoadSceneMode> sceneLoaded;
		/// <summary>
		/// Always reports Single, because no additive load exists here; Unity passes the mode the
		/// scene was loaded with.
		/// </summary>
		internal static void RaiseSceneLoaded(Scene s) => sceneLoaded?.Invoke(s, LoadSceneMode.Single);

		public static Scene GetActiveScene() => Player.ActiveScene;
		/// Loads at the end of this frame, as Unity does.
		public static void LoadScene(int sceneBuildIndex) => Player.QueueScene(sceneBuildIndex, null);
		/// <summary>
		/// An unregistered name throws ArgumentException here, from SceneIndex; Unity only logs
		/// that message as an error.
		/// </summary>
		public static void LoadScene(string sceneName) => Player.QueueScene(Player.SceneIndex(sceneName), null);
		public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) { var op = new AsyncOperation(); Player.QueueScene(sceneBuildIndex, op); return op; }
		public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(Player.SceneIndex(sceneName));
	}
}
