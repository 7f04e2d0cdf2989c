/*
 * Builds Windows 11-style window chrome out of Unity UI pieces. Win11RoundedGraphic generates its
 * own mesh: a filled outline whose corners are each either an arc or a square point, plus an
 * optional border ring. Win11TabFlowLayout places tab children left to right, wraps them into
 * rows, draws divider lines between rows and publishes the resulting height. Win11TabBar creates
 * the tab buttons, restyles them when the active tab changes, and after each change resizes the
 * strip to the flow's height, then moves a separator line and the content area to sit just below
 * it. Win11WindowChrome holds the shared palette and builds the whole tab strip, HUD frames and
 * HUD title bars from these types.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// UI Graphic with per-corner rounding, border, and independent alpha (for Windows 11-style chrome).
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public class Win11RoundedGraphic : Graphic
    {
        /// <summary>
        /// Stored unclamped; OnPopulateMesh limits it to half the shorter side, so a 100x20 rect
        /// asking for 20 draws 10 and gets fully round ends.
        /// </summary>
        [SerializeField] private float _radius = 8f;
        /// <summary>
        /// The border is a ring drawn inside the edge, over the fill; it is skipped when this is at
        /// most 0.01 or the border alpha is at most 0.001.
        /// </summary>
        [SerializeField] private float _borderWidth = 1f;
        [SerializeField] private Color _borderColor = new Color(1f, 1f, 1f, 0.12f);
        /// <summary>
        /// Each flag chooses, per corner, between an 8-segment arc and a single square point; tabs
        /// and HUD title bars switch off the bottom pair.
        /// </summary>
        [SerializeField] private bool _roundTopLeft = true;
        [SerializeField] private bool _roundTopRight = true;
        [SerializeField] private bool _roundBottomLeft = true;
        [SerializeField] private bool _roundBottomRight = true;

        /// <summary>
        /// Radius and BorderWidth setters clamp negatives to zero and mark the vertices dirty so
        /// the mesh is regenerated on the next canvas update.
        /// </summary>
        public float Radius
        {
            get => _radius;
            set
            {
                _radius = Mathf.Max(0f, value);
                SetVerticesDirty();
            }
        }

        public float BorderWidth
        {
            get => _borderWidth;
            set
            {
                _borderWidth = Mathf.Max(0f, value);
                SetVerticesDirty();
            }
        }

        public Color BorderColor
        {
            get => _borderColor;
            set
            {
                _borderColor = value;
                SetVerticesDirty();
            }
        }

        /// <summary>
        /// Arguments run top-left, top-right, bottom-left, bottom-right, while BuildPerimeter takes
        /// bottom-right before bottom-left; OnPopulateMesh does the reordering.
        /// </summary>
        public void SetCornerRadii(bool topLeft, bool topRight, bool bottomLeft, bool bottomRight)
        {
            _roundTopLeft = topLeft;
            _roundTopRight = topRight;
            _roundBottomLeft = bottomLeft;
            _roundBottomRight = bottomRight;
            SetVerticesDirty();
        }

        /// <summary>
        /// A plain white texture means the vertex colours alone decide what is drawn, so fill and
        /// border can carry different colours and alphas.
        /// </summary>
        public override Texture mainTexture => s_WhiteTexture;

        /// <summary>
        /// The geometry depends on the rect size, so enabling and resizing both force a new mesh.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            SetVerticesDirty();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            SetVerticesDirty();
        }

        /// <summary>
        /// Writes the fill first, then the border ring after it in the same mesh, all in the rect's
        /// local coordinates.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect rect = rectTransform.rect;
            // A zero or negative size leaves the mesh empty rather than building degenerate
            // triangles.
            if (rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }

            float maxRadius = Mathf.Min(rect.width, rect.height) * 0.5f;
            float radius = Mathf.Clamp(_radius, 0f, maxRadius);

            List<Vector2> outer = BuildPerimeter(rect, radius, _roundTopLeft, _roundTopRight, _roundBottomRight, _roundBottomLeft);
            FillPolygon(vh, outer, color);

            if (_borderWidth > 0.01f && _borderColor.a > 0.001f)
            {
                Rect innerRect = new Rect(
                    rect.x + _borderWidth,
                    rect.y + _borderWidth,
                    rect.width - _borderWidth * 2f,
                    rect.height - _borderWidth * 2f);
                // The inner arcs keep the outer arcs' centres: with radius 8 and border 1 the
                // inner corner is radius 7 about the same point, so the ring is 1 unit thick along
                // curves and straight edges alike.
                float innerRadius = Mathf.Max(0f, radius - _borderWidth);
                List<Vector2> inner = BuildPerimeter(
                    innerRect, innerRadius, _roundTopLeft, _roundTopRight, _roundBottomRight, _roundBottomLeft);
                RingPolygon(vh, outer, inner, _borderColor);
            }
        }

        /// <summary>
        /// Walks clockwise from the top-left corner (y grows upward). A rounded corner contributes
        /// 9 points and a square one contributes 1, so a fully rounded outline has 36 points and a
        /// tab with square bottom corners has 20.
        /// </summary>
        private static List<Vector2> BuildPerimeter(Rect rect, float radius, bool tl, bool tr, bool br, bool bl)
        {
            List<Vector2> pts = new List<Vector2>(64);

            float left = rect.xMin;
            float bottom = rect.yMin;
            float right = rect.xMax;
            float top = rect.yMax;

            // At 180 degrees the point is the left edge, at 90 the top edge, so this arc climbs
            // from the left side onto the top side.
            AppendArc(pts, new Vector2(left + radius, top - radius), radius, 180f, 90f, tl, new Vector2(left, top));
            AppendArc(pts, new Vector2(right - radius, top - radius), radius, 90f, 0f, tr, new Vector2(right, top));
            // Written as 360 to 270 rather than 0 to 270 so the sweep is -90 like the other
            // corners instead of +270.
            AppendArc(pts, new Vector2(right - radius, bottom + radius), radius, 360f, 270f, br, new Vector2(right, bottom));
            AppendArc(pts, new Vector2(left + radius, bottom + radius), radius, 270f, 180f, bl, new Vector2(left, bottom));

            return pts;
        }

        private static void AppendArc(
            List<Vector2> pts,
            Vector2 center,
            float radius,
            float startDeg,
            float endDeg,
            bool rounded,
            Vector2 sharpCorner)
        {
            if (!rounded || radius <= 0.01f)
            {
                pts.Add(sharpCorner);
                return;
            }

            const int segments = 8;
            float delta = endDeg - startDeg;
            // Keeps the sweep to the short way round, within plus or minus 180; for the four calls
            // above it is always -90.
            if (delta > 180f) delta -= 360f;
            if (delta < -180f) delta += 360f;

            // Using <= gives segments + 1 points including both ends of the arc; consecutive
            // corners are then joined by straight edges.
            for (int i = 0; i <= segments; i++)
            {
                float t = i / (float)segments;
                float angle = (startDeg + delta * t) * Mathf.Deg2Rad;
                pts.Add(center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
            }
        }

        /// <summary>
        /// Draws a triangle fan from the average of the outline points, which lies inside the
        /// convex outlines produced here.
        /// </summary>
        private static void FillPolygon(VertexHelper vh, List<Vector2> poly, Color col)
        {
            if (poly.Count < 3)
            {
                return;
            }

            // Indices are offset by the vertices already in the helper, so this can append after
            // other geometry.
            int start = vh.currentVertCount;
            float cx = 0f;
            float cy = 0f;
            for (int i = 0; i < poly.Count; i++)
            {
                cx += poly[i].x;
                cy += poly[i].y;
            }

            cx /= poly.Count;
            cy /= poly.Count;

            vh.AddVert(new Vector3(cx, cy), col, Vector2.zero);
            for (int i = 0; i < poly.Count; i++)
            {
                vh.AddVert(new Vector3(poly[i].x, poly[i].y), col, Vector2.zero);
            }

            // One triangle per outline edge; the modulo closes the last edge back to the first
            // point. Four square corners give 5 vertices and 4 triangles.
            for (int i = 0; i < poly.Count; i++)
            {
                int a = start;
                int b = start + 1 + i;
                int c = start + 1 + ((i + 1) % poly.Count);
                vh.AddTriangle(a, b, c);
            }
        }

        /// <summary>
        /// Pairs outer[i] with inner[i] by index, which requires both outlines to be built with the
        /// same corner choices so their points line up.
        /// </summary>
        private static void RingPolygon(VertexHelper vh, List<Vector2> outer, List<Vector2> inner, Color col)
        {
            int n = Mathf.Min(outer.Count, inner.Count);
            if (n < 3)
            {
                return;
            }

            // Every edge gets its own quad of four unshared vertices: a 36-point outline adds 144
            // vertices and 72 triangles.
            for (int i = 0; i < n; i++)
            {
                int baseIdx = vh.currentVertCount;
                Vector2 o0 = outer[i];
                Vector2 o1 = outer[(i + 1) % n];
                Vector2 i1 = inner[(i + 1) % n];
                Vector2 i0 = inner[i];

                vh.AddVert(new Vector3(o0.x, o0.y), col, Vector2.zero);
                vh.AddVert(new Vector3(o1.x, o1.y), col, Vector2.zero);
                vh.AddVert(new Vector3(i1.x, i1.y), col, Vector2.zero);
                vh.AddVert(new Vector3(i0.x, i0.y), col, Vector2.zero);

                // The quad is split along the outer-start to inner-end diagonal.
                vh.AddTriangle(baseIdx, baseIdx + 1, baseIdx + 2);
                vh.AddTriangle(baseIdx, baseIdx + 2, baseIdx + 3);
            }
        }
    }

    /// <summary>
    /// Tab strip: tabs fill rows left-to-right, wrap to a second row when space runs out.
    /// </summary>
    public class Win11TabBar : MonoBehaviour
    {
        public RectTransform ContentInsetTarget { get; set; }

        /// <summary>
        /// Groups a tab's button, rounded background and label so restyling touches all three
        /// together.
        /// </summary>
        private sealed class Win11TabEntry
        {
            public Button Button;
            public Win11RoundedGraphic Background;
            public TextMeshProUGUI Label;
        }

        /// <summary>
        /// Kept in creation order, which also matches the order in which their GameObjects were
        /// parented under the strip.
        /// </summary>
        private readonly List<Win11TabEntry> _tabs = new List<Win11TabEntry>();
        private Win11TabEntry _active;
        /// <summary>
        /// Distance from the window's top edge to the strip's top edge; the separator and content
        /// area are placed relative to it.
        /// </summary>
        private float _stripTop;
        private RectTransform _contentInset;
        private RectTransform _separator;

        /// <summary>
        /// Applies the layout at once; before any tab exists the flow reports only its top padding,
        /// so the strip starts 6 high.
        /// </summary>
        public void ConfigureLayout(RectTransform contentInset, RectTransform separator, float stripTop)
        {
            _contentInset = contentInset;
            _separator = separator;
            _stripTop = stripTop;
            RefreshStripLayout();
        }

        public Button AddTab(string label, Action onSelected)
        {
            Win11TabEntry tab = CreateTabButton(label, onSelected);
            _tabs.Add(tab);
            // The first tab added becomes active automatically, without invoking its onSelected
            // callback.
            if (_active == null)
            {
                SetActive(tab);
            }

            RefreshStripLayout();
            // Re-meshes the new tab's background after the layout pass has given it its size.
            tab.Background.SetVerticesDirty();
            return tab.Button;
        }

        /// <summary>
        /// Matches by button reference; an unknown button changes nothing. Unlike a click, this
        /// does not invoke the tab's onSelected callback.
        /// </summary>
        public void SetActiveTab(Button button)
        {
            for (int i = 0; i < _tabs.Count; i++)
            {
                if (_tabs[i].Button == button)
                {
                    SetActive(_tabs[i]);
                    return;
                }
            }
        }

        /// <summary>
        /// Restyles every tab, not only the previous and new active ones, so all tabs always agree
        /// with _active.
        /// </summary>
        private void SetActive(Win11TabEntry entry)
        {
            _active = entry;
            for (int i = 0; i < _tabs.Count; i++)
            {
                ApplyTabVisual(_tabs[i], _tabs[i] == entry);
            }

            RefreshStripLayout();
        }

        private void RefreshStripLayout()
        {
            RectTransform strip = transform as RectTransform;
            if (strip == null)
            {
                return;
            }

            // This first rebuild makes the flow layout compute PreferredHeight for the strip's
            // current width.
            LayoutRebuilder.ForceRebuildLayoutImmediate(strip);
            Win11TabFlowLayout flow = GetComponent<Win11TabFlowLayout>();
            // Falls back to 34, one 28-high tab row plus 6 of padding, when there is no flow
            // component or it reports a non-positive height.
            float stripHeight = flow != null ? flow.PreferredHeight : 34f;
            if (stripHeight <= 0f)
            {
                stripHeight = 34f;
            }

            strip.sizeDelta = new Vector2(strip.sizeDelta.x, stripHeight);
            // Must rebuild again so child tab tops are computed for this height (offset space only; no anchor edits).
            LayoutRebuilder.ForceRebuildLayoutImmediate(strip);

            if (_contentInset != null)
            {
                // Example: stripTop 30 and one row (6 padding + 28) gives 65, leaving a 1-unit gap
                // for the separator; wrapping to two rows (6 + 28 + 4 + 28 = 66) gives 97.
                float sepBottom = _stripTop + stripHeight + 1f;
                Vector2 inset = _contentInset.offsetMax;
                _contentInset.offsetMax = new Vector2(inset.x, -sepBottom);
            }

            if (_separator != null)
            {
                // The separator pivots on its top edge, so its top sits exactly on the strip's
                // bottom and its 1-unit height ends where the content area starts.
                _separator.anchoredPosition = new Vector2(0f, -(_stripTop + stripHeight));
            }
        }

        /// <summary>
        /// A width change can re-wrap tabs into more or fewer rows, so the strip height and
        /// everything below it is recomputed.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            RefreshStripLayout();
        }

        private void ApplyTabVisual(Win11TabEntry entry, bool active)
        {
            // Palette values are read on every restyle, so changes to the shared colours show up
            // the next time a tab is activated.
            entry.Background.color = active ? Win11WindowChrome.ActiveTabColor : Win11WindowChrome.InactiveTabColor;
            entry.Label.color = active ? Win11WindowChrome.TabTextActive : Win11WindowChrome.TabTextInactive;
            entry.Label.fontStyle = active ? FontStyles.Bold : FontStyles.Normal;
            // Only the top corners are rounded, so tab bottoms stay square against the separator
            // line.
            entry.Background.SetCornerRadii(true, true, false, false);
        }

        private Win11TabEntry CreateTabButton(string label, Action onSelected)
        {
            // About 9 units per character plus 40, at least 80: "Map" gets 80 and "Inventory" gets
            // 121.
            float width = Mathf.Max(80f, label.Length * 9f + 40f);

            GameObject tabObject = new GameObject("Tab_" + label, typeof(RectTransform), typeof(Win11RoundedGraphic), typeof(Button), typeof(LayoutElement));
            tabObject.transform.SetParent(transform, false);

            // The flow layout reads these sizes, and a LayoutElement is also what makes a child
            // count as a tab there.
            LayoutElement layout = tabObject.GetComponent<LayoutElement>();
            layout.preferredWidth = width;
            layout.minWidth = width;
            layout.preferredHeight = 28f;
            layout.minHeight = 28f;

            RectTransform rect = tabObject.GetComponent<RectTransform>();
            // Initial size before any layout pass; the flow layout overwrites position and size.
            rect.sizeDelta = new Vector2(width, 28f);

            Win11RoundedGraphic bg = tabObject.GetComponent<Win11RoundedGraphic>();
            bg.color = Win11WindowChrome.InactiveTabColor;
            bg.Radius = 8f;
            bg.BorderWidth = 1f;
            bg.BorderColor = Win11WindowChrome.BorderColor;
            bg.SetCornerRadii(true, true, false, false);
            bg.raycastTarget = true;

            Button button = tabObject.GetComponent<Button>();
            button.targetGraphic = bg;
            // Button tints multiply the background's own colour: white leaves the colour set by
            // ApplyTabVisual unchanged, while hover drops alpha to 0.92 and press darkens to 85%.
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 1f, 1f, 0.92f);
            colors.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            colors.selectedColor = Color.white;
            button.colors = colors;

            // Label is filled in further down; the click handler captures this same entry object,
            // so it is complete before any click can reach it.
            Win11TabEntry entry = new Win11TabEntry { Button = button, Background = bg };
            button.onClick.AddListener(() =>
            {
                // Restyles before the caller's callback runs, so the callback already sees the new
                // active tab.
                SetActive(entry);
                onSelected?.Invoke();
            });

            GameObject labelObject = new GameObject("Label", typeof(RectTransform));
            labelObject.transform.SetParent(tabObject.transform, false);
            TextMeshProUGUI text = labelObject.AddComponent<TextMeshProUGUI>();
            text.text = label;
            text.fontSize = 13f;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            // When this TextMeshPro resource is not found, the text keeps whatever font it was
            // created with.
            TMP_FontAsset font = Resources.Load<TMP_FontAsset>("Fonts & Materials/LiberationSans SDF");
            if (font != null)
            {
                text.font = font;
            }

            // Stretches the label over the whole tab, less 6 units on each side.
            RectTransform labelRect = labelObject.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(6f, 0f);
            labelRect.offsetMax = new Vector2(-6f, 0f);

            entry.Label = text;
            return entry;
        }
    }

    /// <summary>
    /// Tab bar layout: fills each row left-to-right; children share row height; rows wrap when width is full.
    /// </summary>
    public class Win11TabFlowLayout : LayoutGroup
    {
        /// <summary>Distance between tabs on the same row.</summary>
        public float SpacingX = 4f;
        /// <summary>Vertical gap between wrapped rows (includes separator space when enabled).</summary>
        public float SpacingY = 4f;
        /// <summary>When true, draws a full-width line between wrapped rows.</summary>
        public bool ShowRowSeparators = true;
        /// <summary>Height of the row divider line in pixels.</summary>
        public float RowSeparatorHeight = 1f;

        /// <summary>
        /// Written by both vertical passes and read by Win11TabBar to size the strip after forcing
        /// a rebuild.
        /// </summary>
        public float PreferredHeight { get; private set; }

        /// <summary>
        /// Pool of divider lines between rows; it only grows, and unused entries are deactivated.
        /// </summary>
        private readonly List<RectTransform> _rowSeparators = new List<RectTransform>();

        private struct Row
        {
            public List<RectTransform> Children;
            public float Height;
        }

        /// <summary>
        /// Reports the current width as both minimum and preferred, so the strip's width comes from
        /// its parent and never from its tabs.
        /// </summary>
        public override void CalculateLayoutInputHorizontal()
        {
            float width = GetLayoutWidth();
            SetLayoutInputForAxis(width, width, -1f, 0);
        }

        /// <summary>
        /// Height depends on wrapping, which depends on width, so it is computed here after the
        /// horizontal pass.
        /// </summary>
        public override void CalculateLayoutInputVertical()
        {
            float width = GetLayoutWidth();
            PreferredHeight = ComputeHeight(width);
            SetLayoutInputForAxis(PreferredHeight, PreferredHeight, -1f, 1);
        }

        /// <summary>
        /// ApplyLayout positions children on both axes, so each set pass places every tab fully.
        /// </summary>
        public override void SetLayoutHorizontal()
        {
            ApplyLayout(GetLayoutWidth());
        }

        public override void SetLayoutVertical()
        {
            PreferredHeight = ApplyLayout(GetLayoutWidth());
        }

        /// <summary>
        /// Before the first layout the rect can be 0 wide; the layout system's preferred width is
        /// used then.
        /// </summary>
        private float GetLayoutWidth()
        {
            float w = rectTransform.rect.width;
            if (w > 0f)
            {
                return w;
            }

            return LayoutUtility.GetPreferredWidth(rectTransform);
        }

        private float ComputeHeight(float width)
        {
            BuildRows(width, out _, out float totalHeight);
            return totalHeight;
        }

        private float ApplyLayout(float width)
        {
            BuildRows(width, out List<Row> rows, out float totalHeight);
            // One divider per gap between rows: three rows need two, a single row needs none.
            EnsureRowSeparatorCount(ShowRowSeparators && rows.Count > 1 ? rows.Count - 1 : 0);

            int separatorIndex = 0;
            // y counts downward from the top, matching how SetChildAlongAxis measures the vertical
            // axis from the top edge.
            float y = padding.top;
            for (int r = 0; r < rows.Count; r++)
            {
                Row row = rows[r];
                float x = padding.left;
                for (int i = 0; i < row.Children.Count; i++)
                {
                    RectTransform child = row.Children[i];
                    float preferredWidth = LayoutUtility.GetPreferredWidth(child);
                    SetChildAlongAxis(child, 0, x, preferredWidth);
                    // Every child in a row is given the row height, so shorter tabs stretch to the
                    // tallest in their row.
                    SetChildAlongAxis(child, 1, y, row.Height);
                    x += preferredWidth + SpacingX;
                }

                if (r < rows.Count - 1)
                {
                    if (ShowRowSeparators)
                    {
                        // Centres the divider in the row gap: with padding 6 and 28-high rows, it
                        // sits at 6 + 28 + 1.5 = 35.5 and the next row starts at 38.
                        float separatorY = y + row.Height + (SpacingY - RowSeparatorHeight) * 0.5f;
                        PositionRowSeparator(separatorIndex, separatorY);
                        separatorIndex++;
                    }

                    y += row.Height + SpacingY;
                }
                else
                {
                    y += row.Height;
                }
            }

            return totalHeight;
        }

        /// <summary>
        /// Groups flow children into rows and sums the height. The first tab of a row is always
        /// placed there, even if it is wider than the strip, so no row is ever empty.
        /// </summary>
        private void BuildRows(float width, out List<Row> rows, out float totalHeight)
        {
            rows = new List<Row>();
            if (width <= 0f)
            {
                width = LayoutUtility.GetPreferredWidth(rectTransform);
            }

            Row currentRow = new Row { Children = new List<RectTransform>(), Height = 0f };
            float x = padding.left;
            int childCount = rectTransform.childCount;

            for (int i = 0; i < childCount; i++)
            {
                RectTransform child = rectTransform.GetChild(i) as RectTransform;
                if (!IsFlowChild(child))
                {
                    continue;
                }

                float tabWidth = LayoutUtility.GetPreferredWidth(child);
                float tabHeight = LayoutUtility.GetPreferredHeight(child);
                // Wrap when this tab does not fit in the remaining width of a non-empty row.
                if (currentRow.Children.Count > 0 && x + tabWidth > width - padding.right)
                {
                    // Example: width 300 and tabs 121, 80, 121; after two tabs x is 209, and 209 +
                    // 121 = 330 exceeds 300, so the third starts a new row.
                    rows.Add(currentRow);
                    currentRow = new Row { Children = new List<RectTransform>(), Height = 0f };
                    x = padding.left;
                }

                currentRow.Children.Add(child);
                currentRow.Height = Mathf.Max(currentRow.Height, tabHeight);
                // x includes the spacing after each tab, so the fit test above already accounts
                // for the gap before the next one.
                x += tabWidth + SpacingX;
            }

            if (currentRow.Children.Count > 0)
            {
                rows.Add(currentRow);
            }

            // Padding plus each row's height plus SpacingY between rows: 6 + 28 + 4 + 28 = 66 for
            // two rows; with no tabs only the padding remains.
            totalHeight = padding.top + padding.bottom;
            for (int r = 0; r < rows.Count; r++)
            {
                totalHeight += rows[r].Height;
                if (r > 0)
                {
                    totalHeight += SpacingY;
                }
            }
        }

        /// <summary>
        /// Only active children with a LayoutElement and a name not starting with "RowSeparator"
        /// are laid out as tabs.
        /// </summary>
        private static bool IsFlowChild(RectTransform child)
        {
            if (child == null || !child.gameObject.activeInHierarchy)
            {
                return false;
            }

            if (child.name.StartsWith("RowSeparator"))
            {
                return false;
            }

            return child.GetComponent<LayoutElement>() != null;
        }

        private void EnsureRowSeparatorCount(int count)
        {
            while (_rowSeparators.Count < count)
            {
                GameObject separatorObject = new GameObject("RowSeparator", typeof(RectTransform), typeof(Image));
                separatorObject.transform.SetParent(rectTransform, false);
                // Divider lines sit early among the strip's children, so later siblings such as
                // the tabs draw over them; tab order is unaffected because dividers are not flow
                // children.
                separatorObject.transform.SetSiblingIndex(1);
                Image image = separatorObject.GetComponent<Image>();
                image.color = Win11WindowChrome.BorderColor;
                image.raycastTarget = false;
                _rowSeparators.Add(separatorObject.GetComponent<RectTransform>());
            }

            for (int i = 0; i < _rowSeparators.Count; i++)
            {
                _rowSeparators[i].gameObject.SetActive(i < count);
            }
        }

        private void PositionRowSeparator(int index, float yFromTop)
        {
            // Anchored across the strip's full width, ignoring padding, with its top edge at the
            // given distance from the strip's top.
            RectTransform sep = _rowSeparators[index];
            sep.anchorMin = new Vector2(0f, 1f);
            sep.anchorMax = new Vector2(1f, 1f);
            sep.pivot = new Vector2(0.5f, 1f);
            sep.anchoredPosition = new Vector2(0f, -yFromTop);
            sep.sizeDelta = new Vector2(0f, RowSeparatorHeight);
        }
    }

    /// <summary>
    /// Windows 11-style chrome shared by the windows and HUD panels: palette, the wrapping tab
    /// strip (<see cref="Win11TabBar"/>), rounded HUD frames and the HUD title bar.
    /// </summary>
    public static class Win11WindowChrome
    {
        /// <summary>
        /// Mutable statics read whenever a visual is built or restyled; changing them does not
        /// recolour existing elements until those are restyled.
        /// </summary>
        public static Color BorderColor = new Color(1f, 1f, 1f, 0.12f);
        public static Color PanelBackgroundColor = new Color(0.09f, 0.10f, 0.13f, 0.94f);
        public static Color ActiveTabColor = new Color(0.22f, 0.25f, 0.31f, 1f);
        public static Color InactiveTabColor = new Color(0.12f, 0.13f, 0.17f, 0.92f);
        public static Color TabTextActive = Color.white;
        public static Color TabTextInactive = new Color(0.70f, 0.73f, 0.78f, 1f);

        /// <summary>Gap between the title bar (or the window top) and the tab strip.</summary>
        private const float StripGap = 6f;
        /// <summary>Side and bottom inset of the tab strip and of the content area.</summary>
        private const float SideInset = 8f;

        /// <summary>
        /// Adds a wrapping tab strip under the window's title bar and a content area filling the
        /// rest of the window. Tabs are added with <see cref="Win11TabBar.AddTab"/>; the bar keeps
        /// the content area below the strip as it wraps into more rows.
        /// </summary>
        public static Win11TabBar BuildTabStrip(GameObject window, out RectTransform tabContent)
        {
            // The strip starts under ServiceUIHelper's title bar when the window has one.
            Transform titleBar = window.transform.Find("TitleBar");
            float stripTop = StripGap;
            // The rect height is used once the title bar has been laid out, otherwise its
            // sizeDelta; a 24-high title bar puts the strip at 30.
            if (titleBar is RectTransform titleRect)
                stripTop += titleRect.rect.height > 0f ? titleRect.rect.height : titleRect.sizeDelta.y;

            // Created before the separator and strip so those later siblings render on top of it.
            GameObject content = new GameObject("TabContent", typeof(RectTransform));
            content.transform.SetParent(window.transform, false);
            tabContent = content.GetComponent<RectTransform>();
            tabContent.anchorMin = Vector2.zero;
            tabContent.anchorMax = Vector2.one;
            tabContent.pivot = new Vector2(0.5f, 0.5f);
            tabContent.offsetMin = new Vector2(SideInset, SideInset);
            // Provisional top inset assuming a 34-high strip plus the 1-unit separator;
            // ConfigureLayout below replaces it with the real value.
            tabContent.offsetMax = new Vector2(-SideInset, -(stripTop + 35f));

            GameObject separatorObject = new GameObject("TabSeparator", typeof(RectTransform), typeof(Image));
            separatorObject.transform.SetParent(window.transform, false);
            RectTransform separator = separatorObject.GetComponent<RectTransform>();
            separator.anchorMin = new Vector2(0f, 1f);
            separator.anchorMax = new Vector2(1f, 1f);
            separator.pivot = new Vector2(0.5f, 1f);
            // A -16 width with stretched anchors insets the line by 8 on each side, matching the
            // strip and content area.
            separator.sizeDelta = new Vector2(-SideInset * 2f, 1f);
            Image separatorImage = separatorObject.GetComponent<Image>();
            separatorImage.color = BorderColor;
            separatorImage.raycastTarget = false;

            GameObject strip = new GameObject("TabStrip", typeof(RectTransform), typeof(Win11TabFlowLayout), typeof(Win11TabBar));
            strip.transform.SetParent(window.transform, false);
            RectTransform stripRect = strip.GetComponent<RectTransform>();
            stripRect.anchorMin = new Vector2(0f, 1f);
            stripRect.anchorMax = new Vector2(1f, 1f);
            stripRect.pivot = new Vector2(0.5f, 1f);
            stripRect.anchoredPosition = new Vector2(0f, -stripTop);
            stripRect.sizeDelta = new Vector2(-SideInset * 2f, 34f);

            Win11TabFlowLayout flow = strip.GetComponent<Win11TabFlowLayout>();
            // The 6 units of top padding sit above the first row of tabs and are part of the
            // height the flow reports.
            flow.padding = new RectOffset(0, 0, 6, 0);
            flow.childAlignment = TextAnchor.UpperLeft;

            Win11TabBar bar = strip.GetComponent<Win11TabBar>();
            bar.ContentInsetTarget = tabContent;
            // Runs last so the flow layout, separator and content area all exist when the first
            // layout pass positions them.
            bar.ConfigureLayout(tabContent, separator, stripTop);
            return bar;
        }

        /// <summary>The usual HUD frame: panel background with the standard border.</summary>
        public static void ApplyStandardHudFrame(GameObject target)
        {
            ApplyHudFrame(target, PanelBackgroundColor, BorderColor);
        }

        /// <summary>
        /// Gives <paramref name="target"/> a rounded frame (8 radius, 1 border). A
        /// <see cref="Win11RoundedGraphic"/> is used when present (or added when there is no
        /// graphic); any other graphic only takes the fill colour.
        /// </summary>
        public static void ApplyHudFrame(GameObject target, Color fill, Color border)
        {
            // A null target is ignored.
            if (target == null) return;

            Win11RoundedGraphic rounded = target.GetComponent<Win11RoundedGraphic>();
            // A GameObject can hold only one Graphic, so a rounded graphic is added only when no
            // other graphic is present.
            if (rounded == null && target.GetComponent<Graphic>() == null)
                rounded = target.AddComponent<Win11RoundedGraphic>();

            if (rounded != null)
            {
                rounded.color = fill;
                rounded.Radius = 8f;
                rounded.BorderWidth = 1f;
                rounded.BorderColor = border;
                rounded.SetCornerRadii(true, true, true, true);
                rounded.raycastTarget = true;
                return;
            }

            // Existing non-rounded graphics keep their shape and only take the fill colour; the
            // border colour is not used for them.
            target.GetComponent<Graphic>().color = fill;
        }

        /// <summary>
        /// Title bar for a HUD panel laid out by a vertical layout group: a fixed-height row with a
        /// bold title and an accent line along its bottom. It takes raycasts so a drag handler on it
        /// can move the panel. With <paramref name="roundTopCorners"/> its top corners follow the
        /// rounded panel frame.
        /// </summary>
        public static GameObject BuildHudTitleBar(Transform parent, string title, Color accent, float height, bool roundTopCorners)
        {
            GameObject bar = new GameObject("TitleBar", typeof(RectTransform), typeof(Win11RoundedGraphic), typeof(LayoutElement));
            bar.transform.SetParent(parent, false);
            RectTransform barRect = bar.GetComponent<RectTransform>();
            barRect.sizeDelta = new Vector2(0f, height);

            // Fixed height and flexible width, so a vertical layout group stretches the bar across
            // the panel without growing it taller.
            LayoutElement layout = bar.GetComponent<LayoutElement>();
            layout.minHeight = height;
            layout.preferredHeight = height;
            layout.flexibleHeight = 0f;
            layout.flexibleWidth = 1f;

            Win11RoundedGraphic background = bar.GetComponent<Win11RoundedGraphic>();
            // The accent darkened to 20% at 0.9 alpha: an accent of (1, 0.5, 0) gives (0.2, 0.1,
            // 0, 0.9).
            background.color = new Color(accent.r * 0.2f, accent.g * 0.2f, accent.b * 0.2f, 0.9f);
            background.Radius = 8f;
            background.BorderWidth = 0f;
            // Bottom corners stay square so the bar meets the panel content below it with a
            // straight edge.
            background.SetCornerRadii(roundTopCorners, roundTopCorners, false, false);
            background.raycastTarget = true;

            GameObject line = new GameObject("AccentLine", typeof(RectTransform), typeof(Image));
            line.transform.SetParent(bar.transform, false);
            RectTransform lineRect = line.GetComponent<RectTransform>();
            // A 1-unit line anchored to the bar's bottom edge and stretched across its full width.
            lineRect.anchorMin = new Vector2(0f, 0f);
            lineRect.anchorMax = new Vector2(1f, 0f);
            lineRect.pivot = new Vector2(0.5f, 0f);
            lineRect.anchoredPosition = Vector2.zero;
            lineRect.sizeDelta = new Vector2(0f, 1f);
            Image lineImage = line.GetComponent<Image>();
            lineImage.color = accent;
            lineImage.raycastTarget = false;

            GameObject labelObject = new GameObject("Title", typeof(RectTransform));
            labelObject.transform.SetParent(bar.transform, false);
            TextMeshProUGUI text = labelObject.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset font = Resources.Load<TMP_FontAsset>("Fonts & Materials/LiberationSans SDF");
            if (font != null)
            {
                text.font = font;
            }

            // A 16-high bar computes 8.8, rounds to 9 and is raised to the 10 pt floor.
            text.text = title;
            // The font follows the bar: a 22-high bar gets 12 pt text.
            text.fontSize = Mathf.Max(10f, Mathf.Round(height * 0.55f));
            text.fontStyle = FontStyles.Bold;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            // Long titles stay on one line and end in an ellipsis instead of wrapping past the
            // fixed bar height.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            // The label ignores raycasts so presses and drags land on the bar's background.
            text.raycastTarget = false;
            RectTransform labelRect = labelObject.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            // 8 units of side padding and 1 at the bottom keep the text clear of the accent line.
            labelRect.offsetMin = new Vector2(8f, 1f);
            labelRect.offsetMax = new Vector2(-8f, 0f);
            return bar;
        }
    }
}
