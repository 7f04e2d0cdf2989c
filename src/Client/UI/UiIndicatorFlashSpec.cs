/*
 * Holds the settings for pulsing a Graphic between a base color and a highlight color at
 * PulseSpeed, which defaults to 7, with an optional ContinueWhile predicate. The spec is readonly.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI
{
    public readonly struct UiIndicatorFlashSpec
    {
        public readonly Graphic Graphic;
        public readonly Color BaseColor;
        public readonly Color HighlightColor;
        public readonly float PulseSpeed;
        public readonly Func<bool> ContinueWhile;

        public UiIndicatorFlashSpec(
            Graphic graphic,
            Color baseColor,
            Color highlightColor,
            float pulseSpeed = 7f,
            Func<bool> continueWhile = null)
        {
            Graphic = graphic;
            // Both colors are stored exactly as passed, with no substitution when default(Color)
            // is given.
            BaseColor = baseColor;
            HighlightColor = highlightColor;
            PulseSpeed = pulseSpeed;
            ContinueWhile = continueWhile;
        }
    }
}
