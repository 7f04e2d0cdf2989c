// Stand-in for the Unity engine: Resources (text assets from <build output>/Resources, art as blank placeholders) and TextAsset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        private readonly byte[] m_Bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes, string name) { m_Bytes = bytes; m_Name = name; }
        public string text
        {
            get
            {
                int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
            }
        }
        public byte[] bytes => m_Bytes;
        public long dataSize => m_Bytes.Length;
        public override string ToString() => text;
    }

    public static class Resources
    {
        private static readonly string[] s_TextExtensions = { ".json", ".txt", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".md" };
        private static readonly Dictionary<(Type, string), Object> s_Cache = new Dictionary<(Type, string), Object>();

        /// <summary>Folder that holds the project's Resources files (default: &lt;build output&gt;/Resources).</summary>
        public static string RootFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        private static string FindTextFile(string path)
        {
            string basePath = Path.Combine(RootFolder, path.Replace('\\', '/'));
            foreach (var ext in s_TextExtensions)
                if (File.Exists(basePath + ext)) return basePath + ext;
            return null;
        }

        private static string LastSegment(string path)
        {
            path = path.TrimEnd('/');
            int i = path.LastIndexOf('/');
            return i < 0 ? path : path.Substring(i + 1);
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            if (path == null) return null;
            path = path.Trim();
            if (s_Cache.TryGetValue((type, path), out var cached) && cached != null) return cached;
            Object result = Create(path, type);
            if (result != null) s_Cache[(type, path)] = result;
            return result;
        }

        private static Object Create(string path, Type type)
        {
            if (type == typeof(TextAsset) || type == typeof(Object))
            {
                string file = FindTextFile(path);
                if (file != null) return new TextAsset(File.ReadAllBytes(file), LastSegment(path));
                return null;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) && type.Assembly != typeof(Object).Assembly)
            {
                string file = FindTextFile(path);
                if (file == null || type.IsAbstract) return null;
                // CreateInstance runs Awake and OnEnable before the JSON fields are written,
                // unlike a Unity asset load, which fills the serialized fields before those calls.
                var so = ScriptableObject.CreateInstance(type);
                so.m_Name = LastSegment(path);
                try { JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so); } catch (Exception e) { Debug.LogWarning($"[Resources] {path}: {e.Message}"); }
                return so;
            }
            return Placeholder(type, LastSegment(path));
        }

        /// <summary>A blank stand-in for an art asset (the art is not stored).</summary>
        internal static Object Placeholder(Type type, string name)
        {
            Object o;
            if (type == typeof(GameObject)) o = new GameObject(name, true, null);
            else if (type == typeof(Sprite) || type == typeof(Object)) o = Sprite.Create(Texture2D.Blank(name), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            else if (type == typeof(Texture2D) || type == typeof(Texture)) o = Texture2D.Blank(name);
            else if (type == typeof(Material)) o = new Material(Shader.Find("Standard"));
            else if (type == typeof(Component) || type.IsSubclassOf(typeof(Component)))
            {
                var go = new GameObject(name, true, null);
                return type == typeof(Transform) ? go.transform : go.AddComponent(type);
            }
            else if (type.IsAbstract || type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return null;
            else o = (Object)Activator.CreateInstance(type, true);
            o.m_Name = name;
            return o;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static Object[] LoadAll(string path, Type type)
        {
            path = (path ?? "").Trim().TrimEnd('/');
            string dir = Path.Combine(RootFolder, path);
            if (Directory.Exists(dir))
            {
                var names = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                    .Where(f => !f.EndsWith(".meta"))
                    .Select(f => Path.GetRelativePath(RootFolder, f).Replace('\\', '/'))
                    .Select(f => f.Substring(0, f.Length - Path.GetExtension(f).Length))
                    .Distinct().OrderBy(f => f, StringComparer.Ordinal);
                return names.Select(n => Load(n, type)).Where(o => o != null).ToArray();
            }
            // No folder of that name: the path names a single asset (e.g. a sprite sheet); art gives its placeholder.
            if (File.Exists(Path.Combine(RootFolder, path)) || FindTextFile(path) != null || !IsFolderLike(path, type))
            {
                var single = Load(path, type);
                return single != null ? new[] { single } : Array.Empty<Object>();
            }
            return Array.Empty<Object>();
        }

        /// <summary>LoadAll of GameObjects or of any type at a path with no folder and no file lists nothing, as for an empty folder.</summary>
        private static bool IsFolderLike(string path, Type type) => type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type);

        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        /// <summary>
        /// This reads from RootFolder like any other Load, unlike Unity, which takes built-in
        /// resources from the engine's own resource set.
        /// </summary>
        public static Object GetBuiltinResource(Type type, string path) => Load(path, type);
        /// <summary>
        /// Does nothing, and the Load cache keeps the asset alive, unlike Unity, which unloads the
        /// asset from memory.
        /// </summary>
        public static void UnloadAsset(Object asset) { }
        /// <summary>
        /// Returns an operation that is already complete and unloads nothing, unlike Unity, which
        /// frees unused assets asynchronously.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
    }
}
