/*
 * Holds the settings for an SVG icon placed on a RectTransform: a pixel offset, which defaults to
 * zero, a size, which defaults to 24, a color and an optional ContinueWhile predicate. The spec is
 * readonly.
 */
using System;
using UnityEngine;

namespace VelteDor.Client.UI
{
    public readonly struct UiIndicatorIconSpec
    {
        public readonly RectTransform Target;
        public readonly string SvgResourcePath;
        public readonly Vector2 OffsetPixels;
        public readonly float SizePixels;
        public readonly Color Color;
        public readonly Func<bool> ContinueWhile;

        public UiIndicatorIconSpec(
            RectTransform target,
            string svgResourcePath,
            Vector2 offsetPixels = default,
            float sizePixels = 24f,
            Color color = default,
            Func<bool> continueWhile = null)
        {
            Target = target;
            // The path is stored as given and may be null.
            SvgResourcePath = svgResourcePath;
            OffsetPixels = offsetPixels;
            SizePixels = sizePixels;
            // A value equal to default(Color), including an explicit transparent black, is
            // replaced by the fixed default color.
            Color = color == default ? new Color(1f, 0.85f, 0.35f, 0.95f) : color;
            ContinueWhile = continueWhile;
        }
    }
}
