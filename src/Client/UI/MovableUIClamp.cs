/*
 * Keeps a panel inside a bounding rectangle, either by moving a RectTransform so its world corners
 * fit inside its parent's corners, or by clamping a top-left pixel position to given or
 * screen-sized bounds. ClampToScreen clamps to the panel's direct parent, and
 * ClampPanelTopLeftToScreen uses Screen size with y counted downward.
 */
using UnityEngine;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// 드래그 중 패널이 부모 영역 밖으로 나가지 않도록 위치를 보정한다.
    /// </summary>
    public static class MovableUIClamp
    {
        public static void ClampToParent(RectTransform panel, RectTransform parent, float edgePad = 0f)
        {
            if (panel == null || parent == null)
                return;
            // A parent under one unit wide or tall is treated as not laid out yet, so nothing
            // moves.
            if (parent.rect.width < 1f || parent.rect.height < 1f)
                return;

            // GetWorldCorners fills index 0 with bottom-left and index 2 with top-right, which the
            // checks below rely on.
            var corners = new Vector3[4];
            panel.GetWorldCorners(corners);
            var parentCorners = new Vector3[4];
            parent.GetWorldCorners(parentCorners);

            var minX = parentCorners[0].x + edgePad;
            var maxX = parentCorners[2].x - edgePad;
            var minY = parentCorners[0].y + edgePad;
            var maxY = parentCorners[2].y - edgePad;

            var left = corners[0].x;
            var right = corners[2].x;
            var bottom = corners[0].y;
            var top = corners[2].y;

            float shiftX = 0f;
            float shiftY = 0f;

            // The left and bottom edges win, so a panel larger than the region ends up aligned to
            // its left or bottom limit.
            if (left < minX) shiftX = minX - left;
            else if (right > maxX) shiftX = maxX - right;

            if (bottom < minY) shiftY = minY - bottom;
            else if (top > maxY) shiftY = maxY - top;

            // Shifts of 0.001 or less are skipped, so the position is not rewritten when nothing
            // visibly changes.
            if (Mathf.Abs(shiftX) > 0.001f || Mathf.Abs(shiftY) > 0.001f)
                panel.position += new Vector3(shiftX, shiftY, 0f);
        }

        /// <summary>부모 사각 경계 안으로 패널을 보정한다.</summary>
        public static void ClampToScreen(RectTransform panel, float edgePad = 0f)
        {
            if (panel == null)
                return;

            var parent = panel.parent as RectTransform;
            if (parent == null)
                return;

            ClampToParent(panel, parent, edgePad);
        }

        /// <summary>픽셀(top-left 기준) 좌표 패널을 화면 범위로 클램프한다. 모바일 주 경로(y-down).</summary>
        public static Vector2 ClampPanelTopLeftToScreen(Vector2 topLeft, float width, float height, float edgePad = 0f)
        {
            return ClampPanelTopLeftToBounds(topLeft, width, height, Screen.width, Screen.height, edgePad);
        }

        /// <summary>주어진 경계 크기 기준으로 패널 top-left를 클램프한다.</summary>
        public static Vector2 ClampPanelTopLeftToBounds(
            Vector2 topLeft,
            float width,
            float height,
            float boundsWidth,
            float boundsHeight,
            float edgePad = 0f)
        {
            if (width <= 0f || height <= 0f || boundsWidth <= 0f || boundsHeight <= 0f)
                return topLeft;

            // Max keeps the upper limit at or above edgePad, so Clamp gets a valid range; with
            // bounds 800, width 900 and pad 8, maxX is 8 and x becomes 8.
            float maxX = Mathf.Max(edgePad, boundsWidth - width - edgePad);
            float maxY = Mathf.Max(edgePad, boundsHeight - height - edgePad);
            return new Vector2(
                Mathf.Clamp(topLeft.x, edgePad, maxX),
                Mathf.Clamp(topLeft.y, edgePad, maxY));
        }
    }
}
