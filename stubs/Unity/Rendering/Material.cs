// Stand-in for the Unity engine: Shader and Material (keep every property set on them), MaterialPropertyBlock.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly List<string> s_Names = new List<string>();
        internal static readonly string[] s_CommonProperties =
        {
            "_Color", "_MainTex", "_BaseColor", "_BaseMap", "_EmissionColor", "_Cutoff", "_Glossiness", "_Metallic", "_Smoothness",
            "_TintColor", "_SrcBlend", "_DstBlend", "_ZWrite", "_ZTest", "_Cull", "_Surface", "_Blend", "_AlphaClip", "_BumpMap", "_EmissionMap"
        };

        private Shader() { }
        /// <summary>
        /// Any non-empty name gives a shader, created on first use and reused after that; Unity
        /// returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_Shaders.TryGetValue(name, out var s) || s == null) s_Shaders[name] = s = new Shader { m_Name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id)) { s_Ids[name] = id = s_Names.Count + 1; s_Names.Add(name); }
            return id;
        }
        internal static string NameOf(int id) => id > 0 && id <= s_Names.Count ? s_Names[id - 1] : "#" + id;
        /// <summary>
        /// isSupported is always true and renderQueue is always 2000 in this stub, while Unity
        /// reports whether the shader runs on the device and takes the queue from the shader.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue => 2000;
        public int maximumLOD { get; set; } = 600;
        /// <summary>
        /// The global setters and keyword calls on Shader do nothing in this stub, unlike Unity,
        /// which sets values and keywords for all shaders.
        /// </summary>
        public static void SetGlobalFloat(string name, float value) { }
        public static void SetGlobalColor(string name, Color value) { }
        public static void SetGlobalVector(string name, Vector4 value) { }
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_Props = new Dictionary<string, object>();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();
        private readonly Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader) { this.shader = shader; m_Name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader;
            m_Name = source.m_Name;
            CopyPropertiesFromMaterial(source);
        }
        private Material() { }

        public Shader shader { get; set; }
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : shader != null ? shader.renderQueue : 2000; set => m_RenderQueue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public string[] shaderKeywords { get => new List<string>(m_Keywords).ToArray(); set { m_Keywords.Clear(); if (value != null) foreach (var k in value) m_Keywords.Add(k); } }
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        private T Get<T>(string n, T def) => m_Props.TryGetValue(n, out var v) && v is T t ? t : def;
        /// <summary>
        /// A property counts as present if it was set on this material or is in the fixed list of
        /// common names, whatever the shader; Unity checks the properties the shader declares.
        /// </summary>
        public bool HasProperty(string n) => m_Props.ContainsKey(n) || Array.IndexOf(Shader.s_CommonProperties, n) >= 0;
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));
        public bool HasColor(string n) => HasProperty(n);
        public bool HasFloat(string n) => HasProperty(n);
        public bool HasTexture(string n) => HasProperty(n);

        public void SetColor(string n, Color v) => m_Props[n] = v;
        public void SetColor(int id, Color v) => SetColor(Shader.NameOf(id), v);
        public Color GetColor(string n) => Get(n, n == "_Color" || n == "_BaseColor" ? Color.white : Color.clear);
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetFloat(string n, float v) => m_Props[n] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.NameOf(id), v);
        public float GetFloat(string n) => Get(n, 0f);
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        public void SetInt(string n, int v) => m_Props[n] = (float)v;
        public void SetInt(int id, int v) => SetInt(Shader.NameOf(id), v);
        public int GetInt(string n) => (int)GetFloat(n);
        public int GetInt(int id) => GetInt(Shader.NameOf(id));
        public void SetInteger(string n, int v) => SetInt(n, v);
        public int GetInteger(string n) => GetInt(n);
        public void SetVector(string n, Vector4 v) => m_Props[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NameOf(id), v);
        public Vector4 GetVector(string n) => Get(n, Vector4.zero);
        public Vector4 GetVector(int id) => GetVector(Shader.NameOf(id));
        public void SetTexture(string n, Texture v) => m_Props[n] = v;
        public void SetTexture(int id, Texture v) => SetTexture(Shader.NameOf(id), v);
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id));
        public void SetTextureOffset(string n, Vector2 v) => m_Props[n + "_ST_Offset"] = v;
        public Vector2 GetTextureOffset(string n) => Get(n + "_ST_Offset", Vector2.zero);
        public void SetTextureScale(string n, Vector2 v) => m_Props[n + "_ST_Scale"] = v;
        public Vector2 GetTextureScale(string n) => Get(n + "_ST_Scale", Vector2.one);
        public void SetMatrix(string n, Matrix4x4 v) => m_Props[n] = v;
        public void EnableKeyword(string k) => m_Keywords.Add(k);
        public void DisableKeyword(string k) => m_Keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => m_Keywords.Contains(k);
        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;
        /// <summary>
        /// searchFallbacks is ignored, and only tags set through SetOverrideTag are seen; Unity
        /// also reads the tags of the shader's subshaders.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => m_Tags.TryGetValue(tag, out var v) ? v : defaultValue;
        public void SetShaderPassEnabled(string passName, bool enabled) { }
        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var kv in mat.m_Props) m_Props[kv.Key] = kv.Value;
            foreach (var k in mat.m_Keywords) m_Keywords.Add(k);
            foreach (var kv in mat.m_Tags) m_Tags[kv.Key] = kv.Value;
            m_RenderQueue = mat.m_RenderQueue;
        }
    }

    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> m_Props = new Dictionary<string, object>();
        public bool isEmpty => m_Props.Count == 0;
        public void Clear() => m_Props.Clear();
        public void SetColor(string n, Color v) => m_Props[n] = v;
        public void SetColor(int id, Color v) => SetColor(Shader.NameOf(id), v);
        public void SetFloat(string n, float v) => m_Props[n] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.NameOf(id), v);
        public void SetVector(string n, Vector4 v) => m_Props[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NameOf(id), v);
        public void SetTexture(string n, Texture v) => m_Props[n] = v;
        public void SetTexture(int id, Texture v) => SetTexture(Shader.NameOf(id), v);
        public Color GetColor(string n) => m_Props.TryGetValue(n, out var v) && v is Color c ? c : Color.clear;
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public float GetFloat(string n) => m_Props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        internal void CopyFrom(MaterialPropertyBlock o) { m_Props.Clear(); foreach (var kv in o.m_Props) m_Props[kv.Key] = kv.Value; }
    }
}
