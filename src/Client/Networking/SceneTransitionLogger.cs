/*
 * Logs every scene load and unload together with the network client's connection state, warning
 * when the Login scene loads while still connected. Before the first scene loads, Unity calls
 * Init, which creates one GameObject holding this component and keeps it across scene changes.
 * OnEnable and OnDisable add and remove the SceneManager callbacks, so the handlers only fire
 * while that object is active.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// Logs scene transitions and warns about scene loads
    /// that might display login UI while the client is still connected to the server.
    /// </summary>
    public class SceneTransitionLogger : MonoBehaviour
    {
        private static SceneTransitionLogger _instance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Init()
        {
            // Guards against building a second logger object if Init runs again while the first
            // one is still alive.
            if (_instance != null) return;

            GameObject loggerObj = new GameObject("SceneTransitionLogger");
            _instance = loggerObj.AddComponent<SceneTransitionLogger>();
            // Without this the logger object would be destroyed on the first scene change, and its
            // OnDisable would stop all further logging.
            DontDestroyOnLoad(loggerObj);

            Debug.Log("[SceneTransitionLogger] Initialized - monitoring scene transitions");
        }

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // With no NetClient instance the null-conditional yields null, which is not equal to
            // Connected, so this reads false.
            bool isConnected = NetClient.Instance?.State == NetClient.ConnectionState.Connected;
            // This only finds active objects carrying the "Player" tag, so an inactive local
            // player reports false.
            bool hasLocalPlayer = GameObject.FindGameObjectWithTag("Player") != null;
            // A missing NetClient is logged as player id 0.
            int playerId = NetClient.Instance?.PlayerId ?? 0;
            string netState = NetClient.Instance?.State.ToString() ?? "NoInstance";

            if (scene.name == "Login" && isConnected)
            {
                Debug.LogWarning($"[SceneTransitionLogger] SUSPICIOUS: Login scene loaded while CONNECTED!\n" +
                    $"  Scene: {scene.name}, Mode: {mode}\n" +
                    $"  NetState: {netState}, PlayerId: {playerId}, LocalPlayerExists: {hasLocalPlayer}");
            }
            else
            {
                Debug.Log($"[SceneTransitionLogger] LOADED: {scene.name} (Mode: {mode})\n" +
                    $"  Connected: {isConnected}, PlayerId: {playerId}, LocalPlayerExists: {hasLocalPlayer}");
            }
        }

        private void OnSceneUnloaded(Scene scene)
        {
            bool isConnected = NetClient.Instance?.State == NetClient.ConnectionState.Connected;
            Debug.Log($"[SceneTransitionLogger] UNLOADED: {scene.name} (Connected: {isConnected})");
        }
    }
}
