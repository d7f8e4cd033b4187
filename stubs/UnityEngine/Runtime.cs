// Stand-in for the Unity engine: Time (real or simulated clock), Screen, Application, SystemInfo,
// PlayerPrefs (a JSON file), Resources (a folder next to the game), TextAsset and Debug (stdout).
// Settings: PIP_DATA, PIP_RESOURCES, PIP_MONITORS, PIP_SIMCLOCK, PIP_PLATFORM (see the README).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        internal static bool simulated;
        static double _sim;
        static float _time, _dt = 1f / 60f;
        static int _frames;

        internal static double Real => Clock.Elapsed.TotalSeconds;
        internal static void Init(bool sim) => simulated = sim;
        internal static void Advance(double dt, double simStep)
        {
            _sim += simStep;
            _frames++;
            _dt = (float)Math.Min(dt, 1.0 / 3.0);
            _time += _dt;
        }

        public static float realtimeSinceStartup => simulated ? (float)_sim : (float)Real;
        public static float time => _time;
        public static float deltaTime => _dt;
        public static float unscaledDeltaTime => _dt;
        public static int frameCount => _frames;
        /// <summary>
        /// Only stored in this stub: time and deltaTime advance by the capped frame step whatever
        /// its value. In Unity, a timeScale of 0.5 halves deltaTime and how fast time grows.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
    }

    public struct Resolution
    {
        public int width, height;
        public int refreshRate;
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    // The render size is the window's; UniWindowController's stand-in sets it through SetResolution.
    public static class Screen
    {
        static int _w, _h;
        static bool _set;
        static Resolution? _monitor;

        public static int width => _set ? _w : currentResolution.width;
        public static int height => _set ? _h : currentResolution.height;
        public static bool fullScreen { get; set; }
        /// <summary>
        /// The fullscreen argument is ignored and fullScreen keeps its value, whereas Unity's
        /// SetResolution also switches the window to or from full screen.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            _w = width;
            _h = height;
            _set = true;
        }

        // The first monitor of PIP_MONITORS ("x,y,w,h;..."), 1920x1080 by default.
        public static Resolution currentResolution
        {
            get
            {
                if (_monitor.HasValue) return _monitor.Value;
                int w = 1920, h = 1080;
                var first = (Environment.GetEnvironmentVariable("PIP_MONITORS") ?? "").Split(';')[0].Split(',');
                if (first.Length == 4 && float.TryParse(first[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var fw)
                    && float.TryParse(first[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var fh) && fw > 0 && fh > 0)
                {
                    w = (int)fw;
                    h = (int)fh;
                }
                _monitor = new Resolution { width = w, height = h, refreshRate = 60 };
                return _monitor.Value;
            }
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English,
        Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian,
        Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian,
        Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified,
        ChineseTraditional, Unknown
    }

    public static class Application
    {
        internal static string Data
        {
            get
            {
                var d = Environment.GetEnvironmentVariable("PIP_DATA");
                return string.IsNullOrEmpty(d)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pip-standin") : d;
            }
        }

        static string Made(string dir)
        {
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static bool isPlaying => true;
        /// <summary>
        /// These are fixed here, while in Unity both come from the player settings. Version
        /// comparisons in this stub therefore always start from 1.0.0.
        /// </summary>
        public static string productName => "Pip";
        public static string version => "1.0.0";
        public static string persistentDataPath => Made(Path.Combine(Data, "persistent"));
        public static string temporaryCachePath => Made(Path.Combine(Data, "cache"));
        // The app bundle the player runs from is installed in the data folder.
        public static string dataPath => Made(Path.Combine(Data, "app", "Pip.app", "Contents"));
        public static string streamingAssetsPath => Path.Combine(dataPath, "Resources", "Data", "StreamingAssets");

        public static RuntimePlatform platform =>
            Enum.TryParse<RuntimePlatform>(Environment.GetEnvironmentVariable("PIP_PLATFORM"), true, out var p)
                ? p : RuntimePlatform.OSXPlayer;
        public static bool isEditor => platform is RuntimePlatform.OSXEditor or RuntimePlatform.WindowsEditor or RuntimePlatform.LinuxEditor;

        public static void Quit() => EngineHost.QuitRequested = true;
        /// <summary>
        /// The exit code is dropped, whereas a Unity player on Windows, macOS and Linux returns it
        /// to the system when it quits.
        /// </summary>
        public static void Quit(int exitCode) => Quit();
        /// <summary>
        /// This only writes the address to standard output, while Unity asks the system to open it.
        /// The tests find the page that was opened by reading these lines.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("[OpenURL] " + url);

        const string Codes = " af:Afrikaans ar:Arabic eu:Basque be:Belarusian bg:Bulgarian ca:Catalan zh:ChineseSimplified cs:Czech " +
            "da:Danish nl:Dutch en:English et:Estonian fo:Faroese fi:Finnish fr:French de:German el:Greek he:Hebrew " +
            "hu:Hungarian is:Icelandic id:Indonesian it:Italian ja:Japanese ko:Korean lv:Latvian lt:Lithuanian " +
            "nb:Norwegian nn:Norwegian no:Norwegian pl:Polish pt:Portuguese ro:Romanian ru:Russian sr:SerboCroatian " +
            "hr:SerboCroatian sk:Slovak sl:Slovenian es:Spanish sv:Swedish th:Thai tr:Turkish uk:Ukrainian vi:Vietnamese";

        // From LC_ALL, else LANG ("de_DE.UTF-8" is German); English when unset or unknown.
        public static SystemLanguage systemLanguage
        {
            get
            {
                var v = Environment.GetEnvironmentVariable("LC_ALL");
                if (string.IsNullOrEmpty(v)) v = Environment.GetEnvironmentVariable("LANG");
                if (string.IsNullOrEmpty(v)) return SystemLanguage.English;
                var code = v.Split('_', '.', '-', '@')[0].ToLowerInvariant();
                if (code == "zh" && (v.Contains("TW") || v.Contains("HK") || v.Contains("Hant"))) return SystemLanguage.ChineseTraditional;
                var at = Codes.IndexOf(" " + code + ":", StringComparison.Ordinal);
                return at < 0 ? SystemLanguage.English : Enum.Parse<SystemLanguage>(Codes.Substring(at + code.Length + 2).Split(' ')[0]);
            }
        }
    }

    public static class SystemInfo
    {
        public static string deviceName => Environment.MachineName;
        /// <summary>
        /// For OSXPlayer, the default platform, this gives a fixed macOS version string rather than
        /// the machine's, while Unity reports the running system. Any other platform gives the
        /// host's own description.
        /// </summary>
        public static string operatingSystem =>
            Application.platform == RuntimePlatform.OSXPlayer ? "Mac OS X 14.0.0" : System.Runtime.InteropServices.RuntimeInformation.OSDescription;
    }

    // Kept in $PIP_DATA/prefs.json as {"ints":{},"floats":{},"strings":{}}, read on first use.
    public static class PlayerPrefs
    {
        static Dictionary<string, object> _all;
        static readonly object Gate = new();
        static string FilePath => Path.Combine(Application.Data, "prefs.json");

        static Dictionary<string, object> All
        {
            get
            {
                if (_all != null) return _all;
                _all = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath) && JsonNode.Parse(File.ReadAllText(FilePath)) is JsonObject root)
                    {
                        Read(root["ints"], n => n.GetValue<int>());
                        Read(root["floats"], n => n.GetValue<float>());
                        Read(root["strings"], n => n.GetValue<string>());
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("PlayerPrefs unreadable: " + e.Message);
                }
                return _all;
            }
        }

        static void Read(JsonNode section, Func<JsonNode, object> value)
        {
            if (section is JsonObject o)
            {
                foreach (var pair in o) _all[pair.Key] = value(pair.Value);
            }
        }

        static T Get<T>(string key, T fallback)
        {
            lock (Gate) return All.TryGetValue(key, out var v) && v is T t ? t : fallback;
        }

        static void Set(string key, object value)
        {
            lock (Gate) All[key] = value;
        }

        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static bool HasKey(string key) { lock (Gate) return All.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (Gate) All.Remove(key); }
        public static void DeleteAll() { lock (Gate) All.Clear(); }

        public static void Save()
        {
            lock (Gate)
            {
                if (_all == null) return;
                var root = new JsonObject { ["ints"] = new JsonObject(), ["floats"] = new JsonObject(), ["strings"] = new JsonObject() };
                foreach (var pair in _all)
                {
                    root[pair.Value is int ? "ints" : pair.Value is float ? "floats" : "strings"][pair.Key] = pair.Value switch
                    {
                        int i => JsonValue.Create(i),
                        float f => JsonValue.Create(f),
                        _ => JsonValue.Create((string)pair.Value)
                    };
                }
                Directory.CreateDirectory(Application.Data);
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, FilePath, true);
            }
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] _bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { _bytes = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { _bytes = bytes; }
        public string text => System.Text.Encoding.UTF8.GetString(_bytes).TrimStart('\uFEFF');
        public byte[] bytes => _bytes;
        public override string ToString() => text;
    }

    // Resources/<name>.json|.txt|.bytes as TextAsset, .png as Texture2D (size from the header),
    // .glb as a GameObject prefab through EngineHost.ModelImporter. Loaded once, kept as assets.
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> Cache = new();

        static string Root
        {
            get
            {
                var r = Environment.GetEnvironmentVariable("PIP_RESOURCES");
                return string.IsNullOrEmpty(r) ? Path.Combine(AppContext.BaseDirectory, "Resources") : r;
            }
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type type)
        {
            if (Cache.TryGetValue((path, type), out var hit) && hit != null) return hit;
            Object found = null;
            try
            {
                found = Find(path, type);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Resources.Load(\"{path}\") failed: {e.Message}");
            }
            if (found != null)
            {
                found.name = Path.GetFileName(path);
                Cache[(path, type)] = found;
            }
            return found;
        }

        static Object Find(string path, Type type)
        {
            var basePath = Path.Combine(Root, path);
            if (type.IsAssignableFrom(typeof(TextAsset)))
            {
                foreach (var ext in new[] { ".json", ".txt", ".bytes" })
                {
                    if (File.Exists(basePath + ext)) return new TextAsset(File.ReadAllBytes(basePath + ext));
                }
            }
            if (type.IsAssignableFrom(typeof(Texture2D)) && File.Exists(basePath + ".png"))
            {
                var png = File.ReadAllBytes(basePath + ".png");
                int W(int at) => png.Length >= at + 4 ? (png[at] << 24) | (png[at + 1] << 16) | (png[at + 2] << 8) | png[at + 3] : 1;
                return new Texture2D(W(16), W(20));
            }
            if (type.IsAssignableFrom(typeof(GameObject)) && File.Exists(basePath + ".glb"))
            {
                if (EngineHost.ModelImporter == null)
                {
                    Debug.LogError("Resources: no model importer for " + path + ".glb");
                    return null;
                }
                var go = EngineHost.ModelImporter(File.ReadAllBytes(basePath + ".glb"), Path.GetFileName(path));
                if (go != null) EngineHost.MarkAsset(go);
                return go;
            }
            return null;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(Text(message));
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + Text(message));
        public static void LogError(object message) => Console.WriteLine("Error: " + Text(message));
        public static void LogException(Exception exception) => Console.WriteLine("Error: " + exception);
        static string Text(object m) => m == null ? "Null" : m is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : m.ToString();
    }
}
