// Stand-in for the Unity engine: component creation, Awake/OnEnable/OnDisable and message lookup by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        internal static int s_Suppress;

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == null || go == null || go.m_Destroyed) return null;
            if (!typeof(Component).IsAssignableFrom(type)) { Debug.LogError($"AddComponent asking for invalid type '{type.Name}'"); return null; }
            if (type == typeof(Transform)) return go.m_Transform;
            if (type == typeof(RectTransform)) return go.m_Transform is RectTransform rt0 ? rt0 : ReplaceWithRect(go);
            if (type.IsAbstract) { Debug.LogError($"Cannot add abstract component '{type.Name}'"); return null; }
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                if (t.IsDefined(typeof(DisallowMultipleComponent), false) && go.GetComponent(t) != null)
                {
                    Debug.LogWarning($"Can't add component '{type.Name}' to {go.name} because such a component is already added to the game object!");
                    return null;
                }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (r != null && !r.IsAbstract && go.GetComponent(r) == null) AddComponent(go, r);

            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            c.EngineAttached();
            if (c is MonoBehaviour mb)
            {
                EngineLoop.RegisterBehaviour(mb);
                if (!go.m_IsAsset && s_Suppress == 0 && go.activeInHierarchy)
                {
                    Awake(mb);
                    Enable(mb);
                }
            }
            return c;
        }

        private static RectTransform ReplaceWithRect(GameObject go)
        {
            var old = go.m_Transform;
            var rt = new RectTransform { m_GameObject = go };
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            rt.m_Children.AddRange(old.m_Children);
            foreach (var ch in rt.m_Children) ch.m_Parent = rt;
            go.m_Components[0] = rt;
            go.m_Transform = rt;
            rt.localPosition = old.m_LocalPosition;
            old.m_Destroyed = true;
            return rt;
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.m_Awoken || mb.m_Destroyed) return;
            mb.m_Awoken = true;
            Messages.Call(mb, "Awake");
        }

        internal static void Enable(MonoBehaviour mb)
        {
            if (mb.m_OnEnableCalled || mb.m_Destroyed || !mb.m_Awoken || !mb.m_Enabled || !mb.m_GameObject.activeInHierarchy) return;
            mb.m_OnEnableCalled = true;
            Messages.Call(mb, "OnEnable");
        }

        internal static void Disable(MonoBehaviour mb)
        {
            if (!mb.m_OnEnableCalled) return;
            mb.m_OnEnableCalled = false;
            Messages.Call(mb, "OnDisable");
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (!mb.m_Awoken || mb.m_GameObject == null || mb.m_GameObject.m_IsAsset) return;
            if (mb.m_Enabled) Enable(mb); else Disable(mb);
        }

        internal static void HierarchyActivationChanged(GameObject root, bool nowActive)
        {
            if (root.m_IsAsset || s_Suppress > 0) return;
            var list = new List<GameObject>();
            Collect(root, root, list);
            foreach (var g in list)
                foreach (var c in g.m_Components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.m_Destroyed) continue;
                    if (nowActive)
                    {
                        if (!g.activeInHierarchy) break;
                        Awake(mb);
                        Enable(mb);
                    }
                    else
                    {
                        Disable(mb);
                        EngineLoop.StopAllCoroutines(mb);
                    }
                }
        }

        private static void Collect(GameObject g, GameObject root, List<GameObject> list)
        {
            if (g != root && !g.m_ActiveSelf) return;
            list.Add(g);
            foreach (var ch in g.m_Transform.m_Children.ToArray()) Collect(ch.m_GameObject, root, list);
        }
    }

    internal static class Messages
    {
        private static readonly Dictionary<(Type, string, int), MethodInfo> s_Cache = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(key, out var m)) return m;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                {
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argCount && !x.IsGenericMethodDefinition);
                    if (m != null) break;
                }
                s_Cache[key] = m;
                return m;
            }
        }

        internal static Action Delegate(object target, string name)
        {
            var m = Find(target.GetType(), name, 0);
            if (m == null || m.ReturnType != typeof(void)) return null;
            return (Action)System.Delegate.CreateDelegate(typeof(Action), target, m);
        }

        internal static bool Call(object target, string name)
        {
            var m = Find(target.GetType(), name, 0);
            if (m == null) return false;
            var result = Run(target, m, null);
            if (result is System.Collections.IEnumerator e && target is MonoBehaviour mb && mb.isActiveAndEnabled)
                EngineLoop.StartCoroutine(mb, e, null);
            return true;
        }

        internal static bool CallWithArg(object target, string name, object arg)
        {
            var m = Find(target.GetType(), name, 1);
            if (m == null) return false;
            Run(target, m, new[] { arg });
            return true;
        }

        internal static object Invoke(object target, string name)
        {
            var m = Find(target.GetType(), name, 0);
            return m == null ? null : Run(target, m, null);
        }

        internal static object InvokeWithArg(object target, string name, object arg)
        {
            var m = Find(target.GetType(), name, 1);
            return m == null ? null : Run(target, m, new[] { arg });
        }

        private static object Run(object target, MethodInfo m, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }
    }
}
