/*
 * Caches the two on-screen joystick sprites from Resources so touch controls can check IsLoaded or
 * call TryLoad before building visuals.
 */
using UnityEngine;

namespace VelteDor.Client.UI
{
    /// <summary>Loads the on-screen joystick sprites from Resources.</summary>
    internal static class TouchControlSprites
    {
        private const string OuterPath = "UI/controller_out";
        private const string InnerPath = "UI/controller_in";

        public static Sprite Outer { get; private set; }
        public static Sprite Inner { get; private set; }

        public static bool IsLoaded => Outer != null && Inner != null;

        /// <summary>
        /// Returns at once when both are cached; otherwise loads both, and if either is missing
        /// logs the expected paths.
        /// </summary>
        public static bool TryLoad()
        {
            if (IsLoaded)
                return true;

            Outer = Resources.Load<Sprite>(OuterPath);
            Inner = Resources.Load<Sprite>(InnerPath);
            if (IsLoaded)
                return true;

            Debug.LogError(
                "[TouchControls] Required sprites not found. Expected:\n"
                + "  Resources/UI/controller_out\n"
                + "  Resources/UI/controller_in\n"
                + "Place controller_out.png and controller_in.png under Assets/Global Library/Resources/UI/.");
            // Both are reset so a half-loaded pair is never kept.
            Outer = null;
            Inner = null;
            return false;
        }
    }
}
