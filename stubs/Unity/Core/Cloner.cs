// Stand-in for the Unity engine: Instantiate's deep copy (hierarchy, components, serialized fields, remapped references).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly Assembly s_Engine = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return CloneAsset(original);

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone;
            Lifecycle.s_Suppress++;
            try
            {
                clone = CloneTree(srcGo, map);
                foreach (var pair in map.ToArray())
                    if (pair.Key is Component sc && !(sc is Transform)) CopyFields(sc, (Component)pair.Value, map);
                clone.m_Name = srcGo.m_Name + "(Clone)";
                var t = clone.m_Transform;
                var srcT = srcGo.m_Transform;
                if (position.HasValue)
                {
                    if (parent != null) t.SetParent(parent, false);
                    t.position = position.Value;
                    t.rotation = rotation ?? Quaternion.identity;
                }
                else if (parent != null)
                {
                    if (worldSpace)
                    {
                        t.SetParent(parent, false);
                        t.position = srcT.position;
                        t.rotation = srcT.rotation;
                    }
                    else t.SetParent(parent, false);
                }
                else if (srcT.m_Parent != null && !srcGo.m_IsAsset)
                {
                    t.position = srcT.position;
                    t.rotation = srcT.rotation;
                }
            }
            finally { Lifecycle.s_Suppress--; }

            if (clone.activeInHierarchy) Lifecycle.HierarchyActivationChanged(clone, true);
            if (original is Component oc) return (Object)map[oc];
            return clone;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var types = src.m_Transform is RectTransform ? new[] { typeof(RectTransform) } : null;
            var go = new GameObject(src.m_Name, false, types);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.tag = src.tag;
            go.layer = src.layer;
            go.isStatic = src.isStatic;
            map[src] = go;
            CopyTransform(src.m_Transform, go.m_Transform);
            map[src.m_Transform] = go.m_Transform;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.m_GameObject = go;
                go.m_Components.Add(nc);
                nc.EngineAttached();
                if (nc is MonoBehaviour mb) EngineLoop.RegisterBehaviour(mb);
                if (c is Behaviour b) ((Behaviour)nc).m_Enabled = b.m_Enabled;
                map[c] = nc;
            }
            foreach (var ch in src.m_Transform.m_Children)
            {
                var cc = CloneTree(ch.m_GameObject, map);
                cc.m_Transform.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(cc.m_Transform);
            }
            return go;
        }

        private static void CopyTransform(Transform s, Transform d)
        {
            d.m_LocalRotation = s.m_LocalRotation;
            d.m_LocalScale = s.m_LocalScale;
            if (s is RectTransform sr && d is RectTransform dr)
            {
                dr.anchorMin = sr.anchorMin; dr.anchorMax = sr.anchorMax; dr.pivot = sr.pivot;
                dr.sizeDelta = sr.sizeDelta; dr.anchoredPosition3D = sr.anchoredPosition3D;
            }
            else d.m_LocalPosition = s.m_LocalPosition;
        }

        private static Object CloneAsset(Object original)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            map[original] = copy;
            CopyFields(original, copy, map);
            copy.m_Name = original.m_Name + "(Clone)";
            return copy;
        }

        private static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (f.FieldType.IsSubclassOf(typeof(Delegate))) return false;
            if (f.DeclaringType.Assembly == s_Engine) return true;
            if (f.IsInitOnly) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false);
        }

        internal static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth = 0)
        {
            for (var t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(f)) continue;
                    bool engine = f.DeclaringType.Assembly == s_Engine;
                    if (!CopyValue(f.GetValue(src), f.FieldType, map, engine, depth, out var v)) continue;
                    f.SetValue(dst, v);
                }
        }

        private static bool CopyValue(object v, Type declared, Dictionary<object, object> map, bool engine, int depth, out object result)
        {
            result = v;
            if (v == null) return true;
            var type = v.GetType();
            if (v is Object o) { result = map.TryGetValue(o, out var m) ? m : o; return true; }
            // Structs are copied whole, so an Object reference inside a serialized struct still
            // points into the source hierarchy, while Unity remaps such a reference to the clone
            // like any other serialized reference.
            if (type.IsPrimitive || type.IsEnum || v is string || type.IsValueType) return true;
            if (depth > 10) return engine;
            // The clone gets a new, empty event, so listeners set up in the inspector are lost;
            // Unity's Instantiate copies those persistent listeners and remaps their targets into
            // the clone.
            if (v is UnityEngine.Events.UnityEventBase)
            {
                result = Activator.CreateInstance(type, true);
                return true;
            }
            if (v is Array arr)
            {
                var et = type.GetElementType();
                var na = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++)
                {
                    if (!CopyValue(arr.GetValue(i), et, map, engine, depth + 1, out var e)) return engine;
                    na.SetValue(e, i);
                }
                result = na;
                return true;
            }
            if (engine && v is IDictionary dict)
            {
                var nd = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry e in dict) nd[e.Key] = e.Value;
                result = nd;
                return true;
            }
            if (engine && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(HashSet<>))
            {
                result = Activator.CreateInstance(type, v);
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = type.GetGenericArguments()[0];
                var nl = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v)
                {
                    if (!CopyValue(item, et, map, engine, depth + 1, out var e)) return engine;
                    nl.Add(e);
                }
                result = nl;
                return true;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                && !(v is IDictionary) && !(type.Namespace ?? "").StartsWith("System"))
            {
                var copy = Activator.CreateInstance(type, true);
                CopyFields(v, copy, map, depth + 1);
                result = copy;
                return true;
            }
            return engine;
        }
    }
}
