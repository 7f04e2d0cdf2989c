using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Keeps a panel's background graphic in the theme panel colour, following the accent and
    /// the window transparency setting (re-applied whenever <see cref="GameSettings.Changed"/> fires).
    /// </summary>
    [DisallowMultipleComponent]
    public class UIPanelBackground : MonoBehaviour
    {
        public enum PanelRole
        {
            /// <summary>Focused / foreground panel: <see cref="UITheme.DynamicPanelColor"/>.</summary>
            Active,
            /// <summary>Dimmed background panel: <see cref="UITheme.DynamicInactivePanelColor"/>.</summary>
            Inactive
        }

        public PanelRole Role = PanelRole.Active;

        /// <summary>
        /// Adds (or reuses) the component on <paramref name="target"/> and colours its graphic.
        /// An object without a graphic gets an Image.
        /// </summary>
        public static UIPanelBackground Attach(GameObject target, PanelRole role)
        {
            if (target == null) return null;
            if (target.GetComponent<Graphic>() == null)
                target.AddComponent<Image>();

            var background = target.GetComponent<UIPanelBackground>();
            if (background == null)
                background = target.AddComponent<UIPanelBackground>();
            background.Role = role;
            background.Apply();
            return background;
        }

        private void OnEnable()
        {
            GameSettings.Changed += Apply;
            Apply();
        }

        private void OnDisable()
        {
            GameSettings.Changed -= Apply;
        }

        public void Apply()
        {
            var graphic = GetComponent<Graphic>();
            if (graphic == null) return;
            graphic.color = Role == PanelRole.Active ? UITheme.DynamicPanelColor : UITheme.DynamicInactivePanelColor;
        }
    }
}
