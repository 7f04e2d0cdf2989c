// Stand-in for the Unity engine: scenes built through a table the start registers (SceneManager.RegisterScene).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal string m_Name;
        internal int m_BuildIndex;
        public int handle => m_Handle;
        public string name => m_Name ?? "";
        /// <summary>
        /// A fixed folder plus the name in this stub, unlike Unity, which returns the scene asset's
        /// real path.
        /// </summary>
        public string path => m_Handle == 0 ? "" : "Assets/Scenes/" + name + ".unity";
        public int buildIndex => m_Handle == 0 ? -1 : m_BuildIndex;
        public bool isLoaded => m_Handle != 0;
        public bool isDirty => false;
        public bool IsValid() => m_Handle != 0;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return EngineLoop.LiveGameObjects().Where(g => g.m_Transform.m_Parent == null && SceneManager.SceneFor(g).m_Handle == h).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> roots) { roots.Clear(); roots.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        private static readonly List<(string name, Action build)> s_Table = new List<(string, Action)>();
        private static Scene s_Active;
        private static readonly Scene s_DontDestroy = new Scene { m_Handle = -1, m_Name = "DontDestroyOnLoad", m_BuildIndex = -1 };
        private static int s_NextHandle;
        private static readonly List<(string name, AsyncOperation op)> s_Pending = new List<(string, AsyncOperation)>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        /// <summary>Registers a scene: <paramref name="build"/> creates its objects when the scene loads. Registration order gives the build index.</summary>
        public static void RegisterScene(string name, Action build)
        {
            s_Table.RemoveAll(e => e.name == name);
            s_Table.Add((name, build));
        }

        /// <summary>Loads a scene at once (the start's first scene); LoadScene itself completes at the start of the next frame, as the engine does.</summary>
        public static void LoadSceneNow(string name) => DoLoad(name);

        public static int sceneCount => s_Active.IsValid() ? 1 : 0;
        public static int sceneCountInBuildSettings => s_Table.Count;
        public static Scene GetActiveScene() => s_Active;
        /// <summary>
        /// The active scene never changes here, and the result is true only if the scene is already
        /// active. Unity makes the given loaded scene active and raises activeSceneChanged.
        /// </summary>
        public static bool SetActiveScene(Scene scene) => scene == s_Active;
        /// <summary>
        /// The index is ignored in this stub, unlike Unity, which returns the scene at that index
        /// among the loaded scenes.
        /// </summary>
        public static Scene GetSceneAt(int index) => s_Active;
        public static Scene GetSceneByName(string name) => s_Active.name == name ? s_Active : default;
        public static Scene GetSceneByBuildIndex(int index) => s_Active.buildIndex == index ? s_Active : default;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// The mode is ignored in this stub, so an Additive load still replaces the active scene,
        /// and sceneLoaded always reports Single. Unity keeps the scenes already loaded when the
        /// mode is Additive.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Queue(sceneName);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(NameOf(sceneBuildIndex));
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(NameOf(sceneBuildIndex));
        public static AsyncOperation LoadSceneAsync(string sceneName) => Queue(sceneName);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Queue(sceneName);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => Queue(NameOf(sceneBuildIndex));
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => Queue(NameOf(sceneBuildIndex));

        private static string NameOf(int index) => index >= 0 && index < s_Table.Count ? s_Table[index].name : "#" + index;

        private static AsyncOperation Queue(string name)
        {
            if (!s_Table.Any(e => e.name == name))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new AsyncOperation();
            s_Pending.Add((name, op));
            return op;
        }

        internal static void ProcessPending()
        {
            while (s_Pending.Count > 0)
            {
                var (name, op) = s_Pending[0];
                s_Pending.RemoveAt(0);
                DoLoad(name);
                op.Complete();
            }
        }

        internal static Scene SceneFor(GameObject go)
        {
            var root = go.m_Transform.root.m_GameObject;
            if (root.m_DontDestroyOnLoad) return s_DontDestroy;
            if (go.m_IsAsset) return default;
            return root.m_SceneHandle == s_Active.m_Handle || root.m_SceneHandle == 0 ? s_Active : new Scene { m_Handle = root.m_SceneHandle };
        }

        private static void DoLoad(string name)
        {
            int index = s_Table.FindIndex(e => e.name == name);
            if (index < 0) { Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings."); return; }
            var old = s_Active;
            if (old.IsValid())
            {
                EngineLoop.DestroySceneObjects();
                try { sceneUnloaded?.Invoke(old); } catch (Exception e) { Debug.LogException(e); }
            }
            s_Active = new Scene { m_Handle = ++s_NextHandle, m_Name = name, m_BuildIndex = index };
            foreach (var g in EngineLoop.RawGameObjects) if (g.m_SceneHandle == 0 || g.m_SceneHandle == old.m_Handle) g.m_SceneHandle = s_Active.m_Handle;
            Time.LevelLoaded();
            try { s_Table[index].build?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            try { activeSceneChanged?.Invoke(old, s_Active); } catch (Exception e) { Debug.LogException(e); }
            try { sceneLoaded?.Invoke(s_Active, LoadSceneMode.Single); } catch (Exception e) { Debug.LogException(e); }
        }

        internal static int ActiveHandle => s_Active.m_Handle;
    }
}
