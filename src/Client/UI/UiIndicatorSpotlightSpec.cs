/*
 * Holds the settings for a spotlight around a target RectTransform: padding, minimum radius and
 * edge softness in pixels, a dim color and an optional ContinueWhile predicate. The spec is
 * readonly.
 */
using System;
using UnityEngine;

namespace VelteDor.Client.UI
{
    public readonly struct UiIndicatorSpotlightSpec
    {
        public readonly RectTransform Target;
        public readonly float PaddingPixels;
        public readonly float MinRadiusPixels;
        public readonly float EdgeSoftnessPixels;
        public readonly Color DimColor;
        public readonly Func<bool> ContinueWhile;

        public UiIndicatorSpotlightSpec(
            RectTransform target,
            float paddingPixels = 72f,
            float minRadiusPixels = 96f,
            float edgeSoftnessPixels = 28f,
            Color dimColor = default,
            Func<bool> continueWhile = null)
        {
            Target = target;
            PaddingPixels = paddingPixels;
            MinRadiusPixels = minRadiusPixels;
            EdgeSoftnessPixels = edgeSoftnessPixels;
            // default(Color) becomes black at 0.70 alpha. Any other color, including one with its
            // own alpha, is kept unchanged.
            DimColor = dimColor == default ? new Color(0f, 0f, 0f, 0.70f) : dimColor;
            ContinueWhile = continueWhile;
        }
    }
}
