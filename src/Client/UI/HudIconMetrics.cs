using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Shared icon/slot/radar-cell dimensions.
    /// HUD icon size is the 54.857147 px slot (shield / radar portrait / heat row tiles).
    /// </summary>
    public static class HudIconMetrics
    {
        public static readonly Vector2 ReferenceResolution = new Vector2(1920f, 1080f);
        public const float StandardSlotSize = 48f;
        public const float ToolboxClosedSize = 56f;
        public const float ToolboxClosedButtonSize = 64f;
        public const float RadarCellExtraHeight = 10f;

        /// <summary>Ammo / shield picker icon size relative to the HUD slot.</summary>
        public const float AmmoPickerIconScale = 1f;

        /// <summary>
        /// The slot size is fixed and does not follow StandardSlotSize.
        /// </summary>
        public static float HudIconSlotSize => 54.857147f;

        /// <summary>
        /// 54.857147 + 10 ≈ 64.86 px per radar cell.
        /// </summary>
        public static float RadarCellSize => HudIconSlotSize + RadarCellExtraHeight;

        /// <summary>Radar contact type chip (half of HUD slot; includes border inset in icon code).</summary>
        public static float RadarIconSize => HudIconSlotSize * 0.5f;

        /// <summary>Entity/player photo in radar combat strip and combat target box (2× chip).</summary>
        public static float RadarContactPortraitSize => HudIconSlotSize;

        /// <summary>Ammo / shield icon squares and their selection slots; tile = square + slot margins.</summary>
        public static float AmmoPickerIconSize => HudIconSlotSize * AmmoPickerIconScale;

        /// <summary>
        /// About 62.86 px per cell, which is a 4 px margin on each side of the icon.
        /// </summary>
        public static float AmmoPickerCellWidth => AmmoPickerIconSize + 8f;

        public static float AmmoPickerCellHeight => AmmoPickerIconSize + 8f;

        /// <summary>
        /// Cell height plus 12, about 74.86 px for the whole bar.
        /// </summary>
        public static float AmmoPickerBarHeight => AmmoPickerCellHeight + 12f;

        /// <summary>Let UIScaleManager drive overlay sizing.</summary>
        public static void ConfigureHudCanvasScaler(CanvasScaler scaler, bool touchFriendly = false)
        {
            if (scaler == null) return;

            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = ReferenceResolution;
            // A match of 0 scales by width only. Touch mode blends width and height equally, so
            // tall screens do not shrink the HUD as much.
            scaler.matchWidthOrHeight = touchFriendly ? 0.5f : 0f;
            UIScaleManager.Register(scaler);
        }

        /// <summary>Design size for layout presets across the whole client.</summary>
        public static Vector2 ResolveCanvasLayoutSize(RectTransform canvasRoot)
        {
            if (canvasRoot != null)
            {
                var rect = canvasRoot.rect;
                // Before the first layout pass the rect can be zero-sized, so anything 1 px or
                // smaller falls back to 1920×1080.
                if (rect.width > 1f && rect.height > 1f)
                    return rect.size;
            }

            return ReferenceResolution;
        }
    }
}
