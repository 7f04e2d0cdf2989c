/*
 * Keeps an application-wide record of scripts that report their name, version and category,
 * stamped with the phase current at report time. The record lives on one persistent GameObject
 * created before the first scene loads. Every static method goes through Instance, which creates
 * the object on demand and returns null once the application is quitting, so each then returns
 * early, null or false. Reports can be printed grouped by category, and checkpoints warn about
 * expected names that never reported. PreInitializeUIWindows also forces several UI singletons
 * into existence before play, with failures isolated per step.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace VelteDor.Client.Core
{
    /// <summary>
    /// Specialized logger for scripts that reports their versions and initialization status.
    /// This script is designed to be attached to any other GameObject or used as a static utility.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public class ScriptManager : MonoBehaviour
    {
        /// <summary>
        /// ScriptInfo holds one record per reported name. InitTime is in seconds of
        /// realtimeSinceStartup, and InitEvent holds the phase current when the script reported.
        /// </summary>
        public class ScriptInfo
        {
            public string Name;
            public string Version;
            public string Category;
            public string Description;
            public float InitTime;
            public string InitEvent; // The phase when this script reported
        }

        /// <summary>
        /// Keyed by script name. A repeated report replaces the earlier record.
        /// </summary>
        private Dictionary<string, ScriptInfo> _reportedScripts = new Dictionary<string, ScriptInfo>();
        /// <summary>
        /// Holds the names a checkpoint expects. Any name not found in _reportedScripts is logged
        /// as missing.
        /// </summary>
        private HashSet<string> _expectedScripts = new HashSet<string>();
        private string _currentPhase = "PreLogin";

        private static ScriptManager _instance;
        /// <summary>
        /// Set in OnApplicationQuit. Afterwards Instance returns null instead of creating a new
        /// object during shutdown.
        /// </summary>
        private static bool _quitting;
        
        public static ScriptManager Instance
        {
            get
            {
                if (_quitting)
                {
                    return null;
                }

                // Unity's == treats a destroyed object as null, so an instance destroyed with its
                // scene object is replaced by a fresh one here.
                if (_instance == null)
                {
                    var go = new GameObject("[ScriptManager]");
                    _instance = go.AddComponent<ScriptManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Runs before any scene object's Awake, so the singleton exists before scripts start
        /// reporting.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void InitializeBeforeSceneLoad()
        {
            _ = Instance;
        }

        private void OnApplicationQuit()
        {
            _quitting = true;
        }
        
        private void Awake()
        {
            // A second copy placed in a scene destroys its whole GameObject. The copy created by
            // AddComponent runs Awake while _instance is still null, so it claims the slot itself.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        
        public static void ReportInitialization(string scriptName, string version, string category = "Unknown", string description = "")
        {
            if (Instance == null) return;
            
            var info = new ScriptInfo
            {
                Name = scriptName,
                Version = version,
                Category = category,
                Description = description,
                InitTime = Time.realtimeSinceStartup,
                InitEvent = Instance._currentPhase
            };
            
            // The last report wins. Reporting "X" twice keeps the second version and phase.
            Instance._reportedScripts[scriptName] = info;
        }
        
        public static void LogAllScriptVersions()
        {
            if (Instance == null) return;

            var report = new StringBuilder();
            report.AppendLine("[ScriptManager] === SCRIPT VERSION REPORT ===");
            
            // Group by Category
            var grouped = new Dictionary<string, List<ScriptInfo>>();
            // Category is used as a dictionary key, so a null category passed by a caller would
            // throw here.
            foreach(var script in Instance._reportedScripts.Values)
            {
                if (!grouped.ContainsKey(script.Category)) grouped[script.Category] = new List<ScriptInfo>();
                grouped[script.Category].Add(script);
            }

            // Categories print in the dictionary's enumeration order, not sorted.
            foreach (var kvp in grouped)
            {
                report.AppendLine($"--- {kvp.Key} ---");
                foreach (var script in kvp.Value)
                {
                    report.AppendLine($"  • {script.Name}: v{script.Version}");
                }
            }
            
            report.AppendLine("================================");
            Debug.Log(report.ToString());
        }
        
        /// <summary>
        /// Sets the current game phase, recorded as the init event of scripts that report afterwards.
        /// Call this from GameManager when transitioning states.
        /// </summary>
        public static void SetPhase(string phaseName)
        {
            if (Instance == null) return;
            // Only later reports pick up the new phase. Existing entries keep the phase they were
            // stamped with.
            Instance._currentPhase = phaseName;
        }
        

        
        /// <summary>
        /// Logs a checkpoint with current script status. Use at key initialization points.
        /// </summary>
        public static void TriggerCheckpoint(string checkpointName)
        {
            if (Instance == null) return;
            Instance.LogCheckpointStatus(checkpointName);
        }
        
        private void LogCheckpointStatus(string checkpointName)
        {
            // Group by Category
            var byCategory = new Dictionary<string, List<ScriptInfo>>();
            foreach(var script in _reportedScripts.Values)
            {
                string category = script.Category;
                if (!byCategory.ContainsKey(category)) byCategory[category] = new List<ScriptInfo>();
                byCategory[category].Add(script);
            }

            foreach(var kvp in byCategory)
            {
               foreach(var s in kvp.Value) { }
            }
            
            // Check for missing expected scripts
            if (_expectedScripts.Count > 0)
            {
                var missing = new List<string>();
                foreach (var expected in _expectedScripts)
                    if (!_reportedScripts.ContainsKey(expected))
                        missing.Add(expected);
                // Nothing is logged when every expected name has reported.
                if (missing.Count > 0)
                {
                    Debug.LogWarning($"[ScriptManager] ⚠ MISSING SCRIPTS ({missing.Count}):");
                    foreach (var m in missing)
                        Debug.LogWarning($"[ScriptManager]   ✗ {m}");
                }
            }
        }
        
        public static IReadOnlyDictionary<string, ScriptInfo> GetReportedScripts()
        {
            // Returns null while the application is quitting.
            return Instance?._reportedScripts;
        }
        
        public static bool HasInitialized(string scriptName)
        {
            return Instance?._reportedScripts.ContainsKey(scriptName) ?? false;
        }

        /// <summary>
        /// Pre-initializes all UI windows to ensure they are registered and ready to respond.
        /// Call this after world generation (game ready) but before gameplay starts.
        /// </summary>
        public static void PreInitializeUIWindows()
        {
            // First ensure EventSystem exists (required for UI button clicks)
            VelteDor.Client.UI.ServiceUIHelper.EnsureEventSystem();

            // Storage window - create it and run a show/hide cycle
            try 
            {
                // Reading Instance first creates the window. The Show and Hide cycle then leaves
                // it built and hidden. Each block below has its own try/catch, so one failure does
                // not stop the rest.
                var storageInstance = VelteDor.Client.UI.StorageUI.Instance;
                VelteDor.Client.UI.StorageUI.Show();
                VelteDor.Client.UI.StorageUI.Hide();
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[ScriptManager] Failed to pre-init StorageUI: {ex.Message}");
            }

            // Aim crosshair - ensure it exists
            try
            {
                VelteDor.Client.UI.AimHudUI.EnsureExists();
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[ScriptManager] Failed to pre-init AimHudUI: {ex.Message}");
            }

            // Read Instance to trigger lazy creation.
            try
            {
                _ = VelteDor.Client.UI.GameHUD.Instance;
                _ = VelteDor.Client.UI.GameMenuUI.Instance;
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[ScriptManager] Failed to pre-init HUD/menu: {ex.Message}");
            }

            // Pre-initialize the inventory manager.
            try
            {
                _ = VelteDor.Client.Gameplay.InventoryManager.Instance;
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[ScriptManager] Failed to pre-init InventoryManager: {ex.Message}");
            }

            // The version report is printed after the pre-initialization steps, so it includes
            // anything they registered.
            LogAllScriptVersions();
        }
    }
}
