// Stand-in for the Unity engine: time, preferences, application, screen and quality services.
// It draws nothing; it keeps what the game sets and computes what the game reads back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>Frame time, advanced by StandIn.RunFrame.</summary>
    public static class Time
    {
        /// <summary>
        /// This stub has no timeScale, so deltaTime never differs from unscaledDeltaTime, whereas
        /// Unity scales deltaTime and time by Time.timeScale.
        /// </summary>
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>Key/value preferences kept in a file under Application.persistentDataPath.</summary>
    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, string> values;
        static string loadedFrom;

        /// <summary>
        /// Values are kept in a tab-separated text file in the data folder, whereas Unity keeps
        /// them in the registry, a plist or a platform file.
        /// </summary>
        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "playerprefs.txt"); } }

        // Loads the file on first use, and again whenever the data folder changes.
        static Dictionary<string, string> Values()
        {
            string path = FilePath;
            if (values != null && loadedFrom == path) return values;
            values = new Dictionary<string, string>();
            loadedFrom = path;
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0) values[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
                }
            return values;
        }

        static string Escape(string s) { return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }
        static string Unescape(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        static void Set(string key, string v) { lock (gate) Values()[key] = v; }
        static string Get(string key) { lock (gate) return Values().TryGetValue(key, out string v) ? v : null; }

        public static void SetFloat(string key, float value) { Set(key, "f" + value.ToString("R", CultureInfo.InvariantCulture)); }
        public static void SetInt(string key, int value) { Set(key, "i" + value.ToString(CultureInfo.InvariantCulture)); }
        public static void SetString(string key, string value) { Set(key, "s" + value); }

        public static float GetFloat(string key, float defaultValue)
        {
            string v = Get(key);
            return v != null && v[0] == 'f' ? float.Parse(v.Substring(1), CultureInfo.InvariantCulture) : defaultValue;
        }
        public static int GetInt(string key, int defaultValue)
        {
            string v = Get(key);
            return v != null && v[0] == 'i' ? int.Parse(v.Substring(1), CultureInfo.InvariantCulture) : defaultValue;
        }
        public static string GetString(string key, string defaultValue)
        {
            string v = Get(key);
            return v != null && v[0] == 's' ? v.Substring(1) : defaultValue;
        }

        /// <summary>Writes all values to the file.</summary>
        public static void Save()
        {
            lock (gate)
            {
                Dictionary<string, string> d = Values();
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in d) sb.Append(Escape(kv.Key)).Append('\t').Append(Escape(kv.Value)).Append('\n');
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
        }

        /// <summary>Forgets the values in memory (the file stays); the next use reads the file again.</summary>
        internal static void Forget() { lock (gate) { values = null; loadedFrom = null; } }
    }

    public static class Application
    {
        /// <summary>Set by Quit; the Player stops when it sees it.</summary>
        internal static bool quitRequested;

        /// <summary>
        /// Folder for saves and preferences: $WOO_DATA_PATH if set, otherwise WorldOfObmerex under
        /// the local application data folder (or the home folder). Created when missing.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                // The folder comes from WOO_DATA_PATH or a fixed folder name, whereas Unity
                // derives persistentDataPath from the company and product names.
                string p = Environment.GetEnvironmentVariable("WOO_DATA_PATH");
                if (string.IsNullOrEmpty(p))
                {
                    string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    if (string.IsNullOrEmpty(baseDir)) baseDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    p = Path.Combine(baseDir, "WorldOfObmerex");
                }
                Directory.CreateDirectory(p);
                return p;
            }
        }

        /// <summary>Saves the preferences and asks the Player to stop.</summary>
        public static void Quit()
        {
            try { PlayerPrefs.Save(); } catch (IOException) { }
            quitRequested = true;
        }
    }

    public static class Debug
    {
        /// <summary>Writes to standard error.</summary>
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
        internal static void LogException(Exception e) { Console.Error.WriteLine(e); }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct Resolution
    {
        public int width, height;
        public override string ToString() { return width + " x " + height; }
    }

    /// <summary>The window: 1280x720 unless SetResolution changes it.</summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static bool fullScreen
        {
            get { return fullScreenMode != FullScreenMode.Windowed; }
            set { fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        }
        /// <summary>
        /// This stub gives the window size, whereas Unity reports the desktop resolution when
        /// windowed.
        /// </summary>
        public static Resolution currentResolution { get { return new Resolution { width = width, height = height }; } }
        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            // The change takes effect at once in this stub, whereas Unity applies a resolution
            // change only after the current frame.
            width = w; height = h; fullScreenMode = mode;
        }
    }

    public static class QualitySettings
    {
        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        static int level = 3;
        public static int GetQualityLevel() { return level; }
        /// <summary>
        /// applyExpensiveChanges is ignored in this stub.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { level = Mathf.Clamp(index, 0, names.Length - 1); }
    }
}
