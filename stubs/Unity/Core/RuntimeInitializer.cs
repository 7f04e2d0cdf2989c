// Stand-in for the Unity engine: runs [RuntimeInitializeOnLoadMethod] hooks in the engine's order.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// The start calls Boot(assembly, firstScene): SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen,
    /// BeforeSceneLoad, then the first scene is loaded, then AfterSceneLoad.
    /// </summary>
    public static class RuntimeInitializer
    {
        public static void Run(Assembly assembly, RuntimeInitializeLoadType loadType)
        {
            var methods = assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == loadType && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
                .ToArray();
            foreach (var m in methods)
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        public static void RunBeforeSceneLoad(Assembly assembly)
        {
            Run(assembly, RuntimeInitializeLoadType.SubsystemRegistration);
            Run(assembly, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            Run(assembly, RuntimeInitializeLoadType.BeforeSplashScreen);
            Run(assembly, RuntimeInitializeLoadType.BeforeSceneLoad);
        }

        public static void RunAfterSceneLoad(Assembly assembly) => Run(assembly, RuntimeInitializeLoadType.AfterSceneLoad);

        /// <summary>Runs the hooks before the first scene, loads it at once, then runs the AfterSceneLoad hooks.</summary>
        public static void Boot(Assembly assembly, string firstScene)
        {
            RunBeforeSceneLoad(assembly);
            if (firstScene != null) SceneManager.LoadSceneNow(firstScene);
            RunAfterSceneLoad(assembly);
        }
    }
}
