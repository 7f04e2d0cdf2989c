// Stand-in for the Unity engine: Canvas (root canvases sized to the screen), CanvasGroup, CanvasRenderer,
// CanvasScaler, GraphicRaycaster (hit test on world rects) and RectTransformUtility.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's canvas types for code that runs without the engine: root screen-space
    /// canvases are laid out to the screen size divided by the scale factor, and GraphicRaycaster
    /// hit-tests graphics against their world rects. A CanvasScaler supplies that scale factor.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private RenderMode m_RenderMode;
        private float m_ScaleFactor = 1f;
        private static readonly List<Canvas> s_Canvases = new List<Canvas>();
        public static event Action willRenderCanvases;

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; Drive(); } }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }
        public bool pixelPerfect { get; set; }
        public int targetDisplay { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float scaleFactor { get => m_ScaleFactor; set { m_ScaleFactor = Mathf.Max(0.0001f, value); Drive(); } }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
        public Canvas rootCanvas { get { var c = this; for (var p = transform.parent; p != null; p = p.parent) { var pc = p.GetComponent<Canvas>(); if (pc != null) c = pc; } return c; } }
        /// <summary>
        /// Always the full screen here; Unity gives the camera's pixel rect for a ScreenSpaceCamera
        /// canvas.
        /// </summary>
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
        public int renderOrder => s_Canvases.IndexOf(this);

        internal override void EngineAttached() { s_Canvases.Add(this); Drive(); }
        internal override void EngineDetached() { s_Canvases.Remove(this); }

        public static void ForceUpdateCanvases() { DriveAll(); willRenderCanvases?.Invoke(); }

        /// <summary>Sizes every root screen-space canvas to the screen (world units = screen pixels).</summary>
        internal static void DriveAll() { foreach (var c in s_Canvases.ToArray()) if (!c.m_Destroyed) c.Drive(); }

        internal void Drive()
        {
            if (m_GameObject == null || !(transform is RectTransform rt) || m_RenderMode == RenderMode.WorldSpace || !isRootCanvas) return;
            var scaler = GetComponent<CanvasScaler>();
            if (scaler != null) m_ScaleFactor = scaler.ComputeScale();
            float s = m_ScaleFactor;
            rt.m_LocalRotation = Quaternion.identity;
            rt.m_LocalScale = new Vector3(s, s, s);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.zero; rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width / s, Screen.height / s);
            rt.anchoredPosition3D = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;
        public bool cull { get; set; }
        public bool cullTransparentMesh { get; set; }
        public int materialCount { get; set; }
        /// <summary>
        /// absoluteDepth is fixed at 0 and hasMoved at false in this stub, while Unity reports the
        /// renderer's depth in its canvas and whether it moved.
        /// </summary>
        public int absoluteDepth => 0;
        public bool hasMoved => false;
        public void SetColor(Color c) => m_Color = c;
        public Color GetColor() => m_Color;
        public void SetAlpha(float a) => m_Color.a = a;
        public float GetAlpha() => m_Color.a;
        public float GetInheritedAlpha() { float a = m_Color.a; foreach (var g in GetComponentsInParent<CanvasGroup>()) if (g.enabled) { a *= g.alpha; if (g.ignoreParentGroups) break; } return a; }
        /// <summary>
        /// These bodies are empty in this stub, so no material, texture or mesh is kept, unlike
        /// Unity, which hands them to the renderer.
        /// </summary>
        public void SetMaterial(Material m, int index) { }
        public void SetTexture(Texture t) { }
        public void SetMesh(Mesh m) { }
        public void Clear() { }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            if (rect == null) return false;
            Canvas.DriveAll();
            if (cam == null) { var p = rect.position; worldPoint = new Vector3(screenPoint.x, screenPoint.y, p.z); return true; }
            var ray = cam.ScreenPointToRay(screenPoint);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float enter) && enter == 0f) return false;
            worldPoint = ray.GetPoint(enter);
            return true;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        public static Ray ScreenPointToRay(Camera cam, Vector2 screenPos) => cam != null ? cam.ScreenPointToRay(screenPos) : new Ray(new Vector3(screenPos.x, screenPos.y, -100f), Vector3.forward);
        /// <summary>
        /// Both return their input unchanged, whereas Unity snaps to pixels on a pixel-perfect
        /// canvas.
        /// </summary>
        public static Vector2 PixelAdjustPoint(Vector2 point, Transform elementTransform, Canvas canvas) => point;
        public static Rect PixelAdjustRect(RectTransform rectTransform, Canvas canvas) => rectTransform.rect;
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rts = child.GetComponentsInChildren<RectTransform>(false);
            if (rts.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var corners = new Vector3[4];
            var m = root.worldToLocalMatrix;
            var b = new Bounds();
            bool first = true;
            foreach (var rt in rts)
            {
                rt.GetWorldCorners(corners);
                foreach (var c in corners)
                {
                    var p = m.MultiplyPoint3x4(c);
                    if (first) { b = new Bounds(p, Vector3.zero); first = false; } else b.Encapsulate(p);
                }
            }
            return b;
        }
        public static Bounds CalculateRelativeRectTransformBounds(Transform trans) => CalculateRelativeRectTransformBounds(trans, trans);
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters = 0, Millimeters = 1, Inches = 2, Points = 3, Picas = 4 }

        private ScaleMode m_Mode;
        private Vector2 m_Reference = new Vector2(800, 600);
        private float m_Match, m_ScaleFactor = 1f;
        private ScreenMatchMode m_ScreenMatchMode;
        public ScaleMode uiScaleMode { get => m_Mode; set { m_Mode = value; Apply(); } }
        public Vector2 referenceResolution { get => m_Reference; set { m_Reference = value; Apply(); } }
        public float matchWidthOrHeight { get => m_Match; set { m_Match = value; Apply(); } }
        public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set { m_ScreenMatchMode = value; Apply(); } }
        public float scaleFactor { get => m_ScaleFactor; set { m_ScaleFactor = Mathf.Max(0.01f, value); Apply(); } }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public Unit physicalUnit { get; set; } = Unit.Points;
        public float fallbackScreenDPI { get; set; } = 96f;
        public float defaultSpriteDPI { get; set; } = 96f;
        public float dynamicPixelsPerUnit { get; set; } = 1f;

        private void Apply() { var c = GetComponent<Canvas>(); if (c != null) c.Drive(); }
        protected override void OnEnable() { base.OnEnable(); Apply(); }

        internal float ComputeScale()
        {
            if (!isActiveAndEnabled && m_Awoken) return 1f;
            switch (m_Mode)
            {
                case ScaleMode.ScaleWithScreenSize:
                    float lw = Mathf.Log(Screen.width / m_Reference.x, 2f), lh = Mathf.Log(Screen.height / m_Reference.y, 2f);
                    switch (m_ScreenMatchMode)
                    {
                        case ScreenMatchMode.Expand: return Mathf.Min(Screen.width / m_Reference.x, Screen.height / m_Reference.y);
                        case ScreenMatchMode.Shrink: return Mathf.Max(Screen.width / m_Reference.x, Screen.height / m_Reference.y);
                        default: return Mathf.Pow(2f, Mathf.Lerp(lw, lh, m_Match));
                    }
                // Here the screen DPI is divided by defaultSpriteDPI, ignoring physicalUnit and
                // fallbackScreenDPI; Unity divides the screen DPI by the DPI of physicalUnit and
                // uses fallbackScreenDPI when the screen DPI is 0.
                case ScaleMode.ConstantPhysicalSize: return Screen.dpi / defaultSpriteDPI;
                default: return m_ScaleFactor;
            }
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }
        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; }
        public LayerMask blockingMask { get; set; } = -1;
        public Canvas canvas => GetComponent<Canvas>();
        public override Camera eventCamera
        {
            get
            {
                var c = canvas;
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay || (c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera == null)) return null;
                return c.worldCamera != null ? c.worldCamera : Camera.main;
            }
        }
        public override int sortOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : int.MinValue;

        /// <summary>
        /// blockingObjects, blockingMask and ignoreReversedGraphics are not read here, and depth is
        /// the child index. Unity uses these flags and sorts its hits by renderer depth.
        /// </summary>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var c = canvas;
            if (c == null || !c.isActiveAndEnabled) return;
            var cam = eventCamera;
            var graphics = GetComponentsInChildren<Graphic>(false);
            var corners = new Vector3[4];
            for (int i = 0; i < graphics.Length; i++)
            {
                var g = graphics[i];
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.GetComponentInParent<Canvas>() != c && !IsNested(g, c)) continue;
                if (!g.Raycast(eventData.position, cam)) continue;
                g.rectTransform.GetWorldCorners(corners);
                var center = (corners[0] + corners[2]) * 0.5f;
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject,
                    module = this,
                    distance = cam != null ? Vector3.Distance(cam.transform.position, center) : 0f,
                    depth = i,
                    sortingLayer = c.sortingLayerID,
                    sortingOrder = SortingOrder(g),
                    screenPosition = eventData.position,
                    worldPosition = center,
                    worldNormal = -g.transform.forward
                });
            }
        }

        private bool IsNested(Graphic g, Canvas c)
        {
            var own = g.GetComponentInParent<Canvas>();
            return own != null && !own.overrideSorting && own.transform.IsChildOf(c.transform);
        }

        private int SortingOrder(Graphic g)
        {
            var own = g.GetComponentInParent<Canvas>();
            return own != null && own.overrideSorting ? own.sortingOrder : canvas.sortingOrder;
        }
    }
}
