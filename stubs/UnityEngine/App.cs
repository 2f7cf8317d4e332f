// Stand-in for the Unity engine: Time, Application, Debug, PlayerPrefs, Screen, Cursor and scenes,
// written from the game's callers. PlayerPrefs live in a file in the data path; logs go to Player.log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class Time
    {
        static float _timeScale = 1f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// Here this is the sum of the simulated frame steps and stands still within a frame. In
        /// Unity it reads the real clock.
        /// </summary>
        public static float realtimeSinceStartup { get { return unscaledTime; } }
        public static int frameCount { get; private set; }
        public static float timeScale { get { return _timeScale; } set { _timeScale = Mathf.Max(0f, value); } }

        internal static void Reset()
        {
            _timeScale = 1f;
            deltaTime = unscaledDeltaTime = time = unscaledTime = 0f;
            frameCount = 0;
        }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * _timeScale;
            unscaledTime += dt;
            time += deltaTime;
        }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static string persistentDataPath { get; internal set; } = "";
        public static string consoleLogPath { get; internal set; } = "";
        /// <summary>Stand-in only: the folder that holds Assets/Resources (the build output).</summary>
        public static string StandInSourceDir { get { return AppContext.BaseDirectory; } }
        /// <summary>
        /// Always LinuxPlayer here on any machine, whereas Unity reports the platform it actually
        /// runs on.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
        public static string productName { get { return "Meltavik"; } }
        public static string companyName { get { return "Garrevia"; } }
        public static string unityVersion { get { return "6000.0.0f1"; } }
        public static int targetFrameRate { get; set; } = -1;
        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static void Quit() { Quit(0); }

        /// <summary>Ends the player with the code once the current frame is over.</summary>
        public static void Quit(int exitCode)
        {
            if (StandIn.QuitRequested) return;
            StandIn.QuitRequested = true;
            StandIn.ExitCode = exitCode;
        }

        internal static void ResetEvents() { logMessageReceived = null; quitting = null; }
        internal static void RaiseQuitting() { quitting?.Invoke(); }

        static readonly object _logLock = new object();

        internal static void Log(string message, string stack, LogType type)
        {
            lock (_logLock)
            {
                StandIn.Out.WriteLine(message);
                StandIn.Out.Flush();
                if (!string.IsNullOrEmpty(consoleLogPath))
                    File.AppendAllText(consoleLogPath, message + "\n" + (string.IsNullOrEmpty(stack) ? "" : stack + "\n") + "\n");
            }
            logMessageReceived?.Invoke(message, stack, type);
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Always false here. In Unity it is true in the Editor and in development builds.
        /// </summary>
        public static bool isDebugBuild { get { return false; } }
        public static void Log(object message) { Application.Log(Text(message), "", LogType.Log); }
        public static void LogWarning(object message) { Application.Log(Text(message), "", LogType.Warning); }
        public static void LogException(Exception ex) { Application.Log(ex.GetType().FullName + ": " + ex.Message, ex.StackTrace ?? "", LogType.Exception); }
        static string Text(object message) { return message == null ? "Null" : message.ToString(); }
    }

    /// <summary>Preferences kept in memory and written to &lt;data path&gt;/PlayerPrefs.txt on Save and at quit.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> _prefs = new Dictionary<string, object>();
        /// <summary>
        /// Unity keeps prefs in a platform-specific store of its own. This stub uses a
        /// tab-separated text file in the persistent data path, and Save writes nothing when that
        /// path is empty.
        /// </summary>
        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); } }

        internal static void Load()
        {
            _prefs.Clear();
            if (!File.Exists(FilePath)) return;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string[] p = line.Split('\t');
                if (p.Length != 3) continue;
                string key = Unescape(p[1]), v = Unescape(p[2]);
                if (p[0] == "i") _prefs[key] = int.Parse(v, CultureInfo.InvariantCulture);
                else if (p[0] == "f") _prefs[key] = float.Parse(v, CultureInfo.InvariantCulture);
                else _prefs[key] = v;
            }
        }

        public static void Save()
        {
            if (string.IsNullOrEmpty(Application.persistentDataPath)) return;
            var sb = new StringBuilder();
            foreach (var kv in _prefs)
            {
                string kind = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
                string v = kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                sb.Append(kind).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(v)).Append('\n');
            }
            File.WriteAllText(FilePath, sb.ToString());
        }

        static string Escape(string s) { return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }
        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }

        public static void DeleteKey(string key) { _prefs.Remove(key); }
        public static void SetInt(string key, int value) { _prefs[key] = value; }
        public static void SetFloat(string key, float value) { _prefs[key] = value; }
        public static void SetString(string key, string value) { _prefs[key] = value ?? ""; }
        public static int GetInt(string key, int defaultValue = 0) { return _prefs.TryGetValue(key, out var v) && v is int i ? i : defaultValue; }
        public static float GetFloat(string key, float defaultValue = 0f) { return _prefs.TryGetValue(key, out var v) && v is float f ? f : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { return _prefs.TryGetValue(key, out var v) && v is string s ? s : defaultValue; }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1280;
        public static int height { get; internal set; } = 720;
        public static bool fullScreen { get; set; }
        /// <summary>
        /// Fixed at 96 here. Unity reports the display's actual DPI, or 0 when it cannot tell.
        /// </summary>
        public static float dpi { get { return 96f; } }
    }

    /// <summary>
    /// Only None exists here. Unity's enum also has Locked and Confined.
    /// </summary>
    public enum CursorLockMode { None }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() { return new Scene { buildIndex = 0, name = "Main" }; }

        /// <summary>At the end of this frame every object not kept by DontDestroyOnLoad goes and scene 0 is built again.</summary>
        public static void LoadScene(int sceneBuildIndex) { StandIn.RequestSceneLoad(); }
    }
}
