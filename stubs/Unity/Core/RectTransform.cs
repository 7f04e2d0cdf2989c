// Stand-in for the Unity engine: RectTransform (anchors, pivot, sizeDelta, anchoredPosition, rect, world corners).
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }

        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_AnchoredPosition;

        /// <summary>
        /// Only this class can raise this event, and nothing in it does, so subscribers are never
        /// called, unlike Unity, which raises it when driven properties must be reapplied.
        /// </summary>
        public static event Action<RectTransform> reapplyDrivenProperties;

        public Vector2 anchorMin { get => m_AnchorMin; set { var r = rect; m_AnchorMin = value; Changed(r); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { var r = rect; m_AnchorMax = value; Changed(r); } }
        public Vector2 pivot { get => m_Pivot; set { var r = rect; m_Pivot = value; Changed(r); } }
        public Vector2 sizeDelta { get => m_SizeDelta; set { var r = rect; m_SizeDelta = value; Changed(r); } }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set { m_AnchoredPosition = value; hasChanged = true; } }
        public Vector3 anchoredPosition3D
        {
            get => new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_LocalPosition.z);
            set { m_AnchoredPosition = value; m_LocalPosition.z = value.z; hasChanged = true; }
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                var r = rect;
                var offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
                Changed(r);
            }
        }
        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                var r = rect;
                var offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
                Changed(r);
            }
        }

        internal Rect ParentRect()
        {
            if (m_Parent is RectTransform p) return p.rect;
            return new Rect(0, 0, 0, 0);
        }

        public Rect rect
        {
            get
            {
                var pr = ParentRect();
                var size = Vector2.Scale(pr.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorReference()
        {
            var pr = ParentRect();
            var a = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
            return pr.position + Vector2.Scale(pr.size, a);
        }

        public override Vector3 localPosition
        {
            get { var r = AnchorReference() + m_AnchoredPosition; return new Vector3(r.x, r.y, m_LocalPosition.z); }
            set { m_AnchoredPosition = (Vector2)value - AnchorReference(); m_LocalPosition = value; hasChanged = true; }
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            var m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) corners[i] = m.MultiplyPoint3x4(corners[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var sd = m_SizeDelta;
            sd[i] = size - ParentRect().size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            sizeDelta = sd;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            var before = rect;
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float a = end ? 1f : 0f;
            var amin = m_AnchorMin; amin[axis] = a; var amax = m_AnchorMax; amax[axis] = a;
            m_AnchorMin = amin; m_AnchorMax = amax;
            var sd = m_SizeDelta; sd[axis] = size; m_SizeDelta = sd;
            var ap = m_AnchoredPosition;
            ap[axis] = end ? -inset - size * (1f - m_Pivot[axis]) : inset + size * m_Pivot[axis];
            m_AnchoredPosition = ap;
            Changed(before);
        }
        /// <summary>
        /// The rect is recomputed on every read here, so this empty body leaves nothing stale.
        /// </summary>
        public void ForceUpdateRectTransforms() { }

        [NonSerialized] private bool m_Notifying;

        /// <summary>Sends OnRectTransformDimensionsChange when the rect really changed (to this object and to children whose
        /// rect follows it), never re-entering the same object.</summary>
        private void Changed(Rect before)
        {
            hasChanged = true;
            if (rect != before) NotifyDimensions();
        }

        internal void NotifyDimensions()
        {
            if (m_GameObject == null || m_Notifying || m_GameObject.m_IsAsset) return;
            m_Notifying = true;
            try
            {
                foreach (var c in m_GameObject.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed && mb.m_Enabled && m_GameObject.activeInHierarchy) Messages.Call(mb, "OnRectTransformDimensionsChange");
                foreach (var ch in m_Children.ToArray())
                    if (ch is RectTransform crt && crt.m_AnchorMin != crt.m_AnchorMax) crt.NotifyDimensions();
            }
            finally { m_Notifying = false; }
        }
    }
}
