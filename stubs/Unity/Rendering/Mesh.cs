// Stand-in for the Unity engine: Mesh (keeps its data, recalculates normals and bounds) and rendering enums.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base = 0, Overlay = 1 }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    [Serializable]
    public struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }

    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector4[] m_Tangents = Array.Empty<Vector4>();
        private readonly Vector2[][] m_UVs = { Array.Empty<Vector2>(), Array.Empty<Vector2>(), Array.Empty<Vector2>(), Array.Empty<Vector2>(), Array.Empty<Vector2>(), Array.Empty<Vector2>(), Array.Empty<Vector2>(), Array.Empty<Vector2>() };
        private Color[] m_Colors = Array.Empty<Color>();
        private BoneWeight[] m_BoneWeights = Array.Empty<BoneWeight>();
        private List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };
        private List<MeshTopology> m_Topology = new List<MeshTopology> { MeshTopology.Triangles };
        private Bounds m_Bounds;

        public Mesh() { }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;
        public int blendShapeCount => 0;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = (Vector4[])(value ?? Array.Empty<Vector4>()).Clone(); }
        public Vector2[] uv { get => GetUV(0); set => SetUV(0, value); }
        public Vector2[] uv2 { get => GetUV(1); set => SetUV(1, value); }
        public Vector2[] uv3 { get => GetUV(2); set => SetUV(2, value); }
        public Vector2[] uv4 { get => GetUV(3); set => SetUV(3, value); }
        private Vector2[] GetUV(int c) => (Vector2[])m_UVs[c].Clone();
        private void SetUV(int c, Vector2[] v) => m_UVs[c] = (Vector2[])(v ?? Array.Empty<Vector2>()).Clone();
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])(value ?? Array.Empty<Color>()).Clone(); }
        public Color32[] colors32 { get => m_Colors.Select(c => (Color32)c).ToArray(); set => m_Colors = (value ?? Array.Empty<Color32>()).Select(c => (Color)c).ToArray(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = (BoneWeight[])(value ?? Array.Empty<BoneWeight>()).Clone(); }
        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(s => s).ToArray();
            set { m_SubMeshes = new List<int[]> { (int[])(value ?? Array.Empty<int>()).Clone() }; m_Topology = new List<MeshTopology> { MeshTopology.Triangles }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) { m_SubMeshes.Add(Array.Empty<int>()); m_Topology.Add(MeshTopology.Triangles); }
                while (m_SubMeshes.Count > Math.Max(1, value)) { m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); m_Topology.RemoveAt(m_Topology.Count - 1); }
            }
        }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = Array.Empty<Vector3>(); m_Normals = Array.Empty<Vector3>(); m_Tangents = Array.Empty<Vector4>();
            for (int i = 0; i < m_UVs.Length; i++) m_UVs[i] = Array.Empty<Vector2>();
            m_Colors = Array.Empty<Color>(); m_BoneWeights = Array.Empty<BoneWeight>();
            m_SubMeshes = new List<int[]> { Array.Empty<int>() }; m_Topology = new List<MeshTopology> { MeshTopology.Triangles };
            m_Bounds = default;
        }
        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        public void SetVertices(Vector3[] v) { vertices = v; }
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(m_Vertices); }
        public void SetNormals(List<Vector3> v) { normals = v.ToArray(); }
        public void SetNormals(Vector3[] v) { normals = v; }
        public void GetNormals(List<Vector3> v) { v.Clear(); v.AddRange(m_Normals); }
        public void SetTangents(List<Vector4> v) { tangents = v.ToArray(); }
        public void SetTangents(Vector4[] v) { tangents = v; }
        public void SetColors(List<Color> v) { colors = v.ToArray(); }
        public void SetColors(Color[] v) { colors = v; }
        public void SetColors(List<Color32> v) { colors32 = v.ToArray(); }
        public void SetUVs(int channel, List<Vector2> v) => SetUV(channel, v?.ToArray());
        public void SetUVs(int channel, Vector2[] v) => SetUV(channel, v);
        public void GetUVs(int channel, List<Vector2> v) { v.Clear(); v.AddRange(m_UVs[channel]); }
        public void SetTriangles(int[] t, int submesh) => SetIndices(t, MeshTopology.Triangles, submesh);
        /// <summary>
        /// calculateBounds is ignored, since SetIndices always recalculates bounds; Unity leaves
        /// the bounds as they were when it is false.
        /// </summary>
        public void SetTriangles(int[] t, int submesh, bool calculateBounds) => SetIndices(t, MeshTopology.Triangles, submesh);
        public void SetTriangles(List<int> t, int submesh) => SetIndices(t.ToArray(), MeshTopology.Triangles, submesh);
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds) => SetIndices(t.ToArray(), MeshTopology.Triangles, submesh);
        /// <summary>
        /// No index is checked against the vertex count here. Unity rejects indices that point past
        /// the last vertex and logs an error, while this stub stores them as given.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            if (submesh >= m_SubMeshes.Count) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = (int[])indices.Clone();
            m_Topology[submesh] = topology;
            RecalculateBounds();
        }
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh) => SetIndices(indices.ToArray(), topology, submesh);
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public void GetTriangles(List<int> t, int submesh) { t.Clear(); t.AddRange(m_SubMeshes[submesh]); }
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public MeshTopology GetTopology(int submesh) => m_Topology[submesh];

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            var mn = m_Vertices[0]; var mx = m_Vertices[0];
            foreach (var v in m_Vertices) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            m_Bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_SubMeshes.Count; s++)
            {
                if (m_Topology[s] != MeshTopology.Triangles) continue;
                var t = m_SubMeshes[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var a = m_Vertices[t[i]]; var b = m_Vertices[t[i + 1]]; var c = m_Vertices[t[i + 2]];
                    var fn = Vector3.Cross(b - a, c - a);
                    n[t[i]] += fn; n[t[i + 1]] += fn; n[t[i + 2]] += fn;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
        /// <summary>
        /// Tangents come from the normals alone: each normal is crossed with up, or with right when
        /// it is nearly vertical, and w is fixed at 1. Unity derives tangents from the normals and
        /// the first UV channel.
        /// </summary>
        public void RecalculateTangents()
        {
            var t = new Vector4[m_Vertices.Length];
            for (int i = 0; i < t.Length; i++)
            {
                var nrm = i < m_Normals.Length ? m_Normals[i] : Vector3.up;
                var tan = Vector3.Cross(nrm, Mathf.Abs(nrm.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                t[i] = new Vector4(tan.x, tan.y, tan.z, 1f);
            }
            m_Tangents = t;
        }
        public void MarkDynamic() { }
        /// <summary>
        /// UploadMeshData does nothing, so isReadable stays true even after markNoLongerReadable is
        /// passed; in Unity the mesh data would no longer be readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }

        /// <summary>
        /// Only a flat 4-vertex plane or quad, or else an 8-vertex box, is built here, with no UVs.
        /// Sphere, Capsule and Cylinder become boxes, two units tall for the last two. Unity's
        /// Plane is a 10 by 10 grid, its Cube has separate vertices per face, and its round
        /// primitives are true round meshes.
        /// </summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { m_Name = type.ToString() };
            float h = 0.5f;
            if (type == PrimitiveType.Plane || type == PrimitiveType.Quad)
            {
                float s = type == PrimitiveType.Plane ? 5f : 0.5f;
                m.vertices = type == PrimitiveType.Plane
                    ? new[] { new Vector3(-s, 0, -s), new Vector3(s, 0, -s), new Vector3(-s, 0, s), new Vector3(s, 0, s) }
                    : new[] { new Vector3(-s, -s, 0), new Vector3(s, -s, 0), new Vector3(-s, s, 0), new Vector3(s, s, 0) };
                m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            }
            else
            {
                float hy = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? 1f : h;
                var v = new List<Vector3>();
                for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -h : h, (i & 2) == 0 ? -hy : hy, (i & 4) == 0 ? -h : h));
                m.vertices = v.ToArray();
                m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            }
            m.RecalculateNormals();
            return m;
        }
    }
}
