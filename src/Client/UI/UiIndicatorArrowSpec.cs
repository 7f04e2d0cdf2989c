/*
 * Holds the settings for an arrow indicator aimed at a RectTransform from a given side: pixel
 * offset and size, a color, an SVG resource path and an optional ContinueWhile predicate. All
 * fields are readonly, so a spec is fixed once it is built.
 */
using System;
using UnityEngine;

namespace VelteDor.Client.UI
{
    public readonly struct UiIndicatorArrowSpec
    {
        public readonly RectTransform Target;
        public readonly UiIndicatorSide Side;
        public readonly float OffsetPixels;
        public readonly float SizePixels;
        public readonly Color Color;
        public readonly string SvgResourcePath;
        public readonly Func<bool> ContinueWhile;

        public UiIndicatorArrowSpec(
            RectTransform target,
            UiIndicatorSide side,
            float offsetPixels = 14f,
            float sizePixels = 28f,
            Color color = default,
            string svgResourcePath = null,
            Func<bool> continueWhile = null)
        {
            Target = target;
            Side = side;
            OffsetPixels = offsetPixels;
            SizePixels = sizePixels;
            // Any value equal to default(Color) is replaced, so an explicit fully transparent
            // black also gets the fixed default color.
            Color = color == default ? new Color(1f, 0.72f, 0.18f, 0.95f) : color;
            // A null path becomes an empty string, so specs built by this constructor never carry
            // a null path.
            SvgResourcePath = svgResourcePath ?? string.Empty;
            ContinueWhile = continueWhile;
        }
    }
}
