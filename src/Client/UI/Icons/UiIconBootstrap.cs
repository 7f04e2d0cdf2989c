using UnityEngine;

namespace VelteDor.Client.UI.Icons
{
    /// <summary>Ensures icon registry is loaded before any UI reads keys.</summary>
    public static class UiIconBootstrap
    {
        /// <summary>
        /// Runs before the first scene loads, so components reading icon keys in Awake find the
        /// registry already loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            FaIconRegistry.Initialize();
        }
    }
}
