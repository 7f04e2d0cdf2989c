// Stand-in for the Unity engine: Application, Screen, SystemInfo and PlayerPrefs (kept in a file in persistentDataPath).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's Application, Screen, SystemInfo and PlayerPrefs for a headless run, and
    /// most properties return fixed values. persistentDataPath falls back to XDG_CONFIG_HOME, or
    /// the user's .config folder, followed by unity3d, company and product. PlayerPrefs reads its
    /// JSON file on first access, keeps the values in memory, and writes them on Save;
    /// RaiseQuitting calls Save before raising the quitting event.
    /// </summary>
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }
    public enum SystemLanguage { English = 10, Unknown = 43 }
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class Application
    {
        private static string s_PersistentDataPath;
        internal static bool s_IsFocused = true;

        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        public static event Action<string, string, LogType> logMessageReceived;
        public static event Action<string, string, LogType> logMessageReceivedThreaded;
        private static int s_MainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        internal static void SetMainThread() => s_MainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == s_MainThread) logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => false;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused => s_IsFocused;
        /// <summary>
        /// isBatchMode is always true here, whereas Unity reports true only when the player was
        /// started in batch mode.
        /// </summary>
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string productName { get; set; } = "VelteDor";
        public static string companyName { get; set; } = "DefaultCompany";
        public static string identifier { get; set; } = "com.DefaultCompany.VelteDor";
        public static string version { get; set; } = "0.1.0";
        public static string unityVersion => "6000.0.0f1";
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        /// <summary>
        /// Reachability is fixed at local network here, while Unity reports the device's actual
        /// connection, including NotReachable when offline.
        /// </summary>
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), companyName, productName);
        public static string absoluteURL => "";

        /// <summary>Folder for saved data and PlayerPrefs. The start may set it (e.g. from a command-line option).</summary>
        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                {
                    string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                    if (string.IsNullOrEmpty(config)) config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                    s_PersistentDataPath = Path.Combine(config, "unity3d", companyName, productName);
                }
                Directory.CreateDirectory(s_PersistentDataPath);
                return s_PersistentDataPath;
            }
            // Unity's persistentDataPath is read-only, so this setter is an addition. It drops the
            // loaded PlayerPrefs, and the next access reads PlayerPrefs.json from the new folder.
            set
            {
                s_PersistentDataPath = value;
                PlayerPrefs.Reload();
            }
        }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList()) if (!f()) return;
            ExitCode = exitCode;
            EngineLoop.RequestQuit();
        }
        /// <summary>Exit code passed to Quit.</summary>
        public static int ExitCode { get; private set; }

        /// <summary>
        /// This only logs the URL, unlike Unity, which opens it with the system's default handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("[Application] OpenURL " + url);

        internal static void RaiseQuitting()
        {
            PlayerPrefs.Save();
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }
        internal static void RaiseFocusChanged(bool focus) => focusChanged?.Invoke(focus);
    }

    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
        public int refreshRate => 60;
    }
    public struct RefreshRate { public uint numerator, denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static Resolution currentResolution => new Resolution { width = width, height = height };
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static int sleepTimeout { get; set; }
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }

    public static class SystemInfo
    {
        private static string s_DeviceId;
        public const string unsupportedIdentifier = "n/a";
        /// <summary>Stable per machine and user: a hash of the machine and user names.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (s_DeviceId == null)
                {
                    var bytes = SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
                    s_DeviceId = Convert.ToHexString(bytes).ToLowerInvariant();
                }
                return s_DeviceId;
            }
        }
        public static string deviceName => Environment.MachineName;
        public static string deviceModel => "PC";
        public static string operatingSystem => Environment.OSVersion.ToString();
        /// <summary>
        /// This is fixed at 16384 MB here, while Unity reports the machine's actual memory.
        /// </summary>
        public static int systemMemorySize => 16384;
        public static int processorCount => Environment.ProcessorCount;
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
    }

    /// <summary>
    /// Key/value preferences, kept as JSON in persistentDataPath/PlayerPrefs.json (written on Save and at quit).
    /// Each value keeps its type: reading a key with another type's getter gives the default, as in the engine.
    /// </summary>
    public static class PlayerPrefs
    {
        private sealed class Entry { public string type { get; set; } public JsonElement value { get; set; } }
        private static Dictionary<string, Entry> s_Values;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, Entry> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, Entry>();
                try
                {
                    if (File.Exists(FilePath))
                    {
                        var raw = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath));
                        foreach (var kv in raw ?? new Dictionary<string, JsonElement>())
                        {
                            var e = kv.Value;
                            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("type", out var t) && e.TryGetProperty("value", out var v))
                                s_Values[kv.Key] = new Entry { type = t.GetString(), value = v.Clone() };
                            else if (e.ValueKind == JsonValueKind.String)
                                s_Values[kv.Key] = new Entry { type = "string", value = e.Clone() };
                            else if (e.ValueKind == JsonValueKind.Number)
                                s_Values[kv.Key] = new Entry { type = e.TryGetInt32(out _) ? "int" : "float", value = e.Clone() };
                        }
                    }
                }
                catch (Exception e) { Debug.LogWarning("[PlayerPrefs] could not read " + FilePath + ": " + e.Message); }
                return s_Values;
            }
        }

        internal static void Reload() { s_Values = null; }

        private static void Set<T>(string key, string type, T v) => Values[key] = new Entry { type = type, value = JsonSerializer.SerializeToElement(v) };
        private static bool TryGet(string key, string type, out JsonElement v)
        {
            v = default;
            if (!Values.TryGetValue(key, out var e) || e.type != type) return false;
            v = e.value;
            return true;
        }
        public static void SetInt(string key, int value) => Set(key, "int", value);
        public static void SetFloat(string key, float value) => Set(key, "float", value);
        public static void SetString(string key, string value) => Set(key, "string", value ?? "");
        public static int GetInt(string key, int defaultValue = 0) => TryGet(key, "int", out var v) ? v.GetInt32() : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => TryGet(key, "float", out var v) ? v.GetSingle() : defaultValue;
        public static string GetString(string key, string defaultValue = "") => TryGet(key, "string", out var v) ? v.GetString() : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void DeleteAll() => Values.Clear();
        public static void Save()
        {
            if (s_Values == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonSerializer.Serialize(s_Values, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception e) { Debug.LogWarning("[PlayerPrefs] could not write " + FilePath + ": " + e.Message); }
        }
    }
}
