// Stand-in for the game engine (UnityEngine): Application paths, PlayerPrefs kept in a file, Debug to the console, Screen, Cursor and Resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Application
    {
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Game_Data");
        public static string persistentDataPath => Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "persistent")).FullName;
        public static string version => "1.0";
        /// <summary>
        /// Both are fixed at true here, whereas Unity reports whether the player has focus and
        /// whether it is in play mode.
        /// </summary>
        public static bool isFocused => true;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// True for any non-empty name here, whereas Unity checks that the level is in the build.
        /// </summary>
        public static bool CanStreamedLevelBeLoaded(string levelName) => !string.IsNullOrEmpty(levelName);
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, object> values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.txt");

        private static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                if (!File.Exists(FilePath)) return values;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] parts = line.Split('\t');
                    if (parts.Length != 3) continue;
                    string key = Uri.UnescapeDataString(parts[1]), text = Uri.UnescapeDataString(parts[2]);
                    if (parts[0] == "i" && int.TryParse(text, out int i)) values[key] = i;
                    else if (parts[0] == "f" && float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f)) values[key] = f;
                    else if (parts[0] == "s") values[key] = text;
                }
                return values;
            }
        }

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        /// <summary>
        /// Values set here reach the file only through Save, unlike Unity, which also writes
        /// preferences when the application quits.
        /// </summary>
        public static void SetFloat(string key, float value) => Values[key] = value;

        public static void Save()
        {
            IEnumerable<string> lines = Values.Select(p => (p.Value is int ? "i" : p.Value is float ? "f" : "s") + "\t" + Uri.EscapeDataString(p.Key) + "\t"
                + Uri.EscapeDataString(p.Value is float f ? f.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : p.Value.ToString()));
            File.WriteAllLines(FilePath, lines);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.Out.WriteLine("[Unity] Warning: " + message);
        public static void LogError(object message) => Console.Out.WriteLine("[Unity] Error: " + message);
        public static void LogException(Exception exception) => Console.Out.WriteLine("[Unity] Exception: " + exception);
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindLive(typeof(T), true).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindLive(type, true).ToArray();
        /// <summary>
        /// Both return null whatever the path, whereas Unity loads the asset.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static T GetBuiltinResource<T>(string path) where T : Object => null;
    }
}
