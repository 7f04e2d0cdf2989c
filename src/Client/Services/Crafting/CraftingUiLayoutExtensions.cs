using UnityEngine;

namespace VelteDor.Client.Services.Crafting
{
    /// <summary>
    /// Shared layout of the two-button confirm popups (the trade invite layout): accept left of
    /// the centre, cancel right of it, both on the bottom edge.
    /// </summary>
    public static class CraftingUiLayoutExtensions
    {
        private const float ButtonCenterOffsetX = 80f;
        private const float ButtonBottomInset = 16f;

        public static void ApplyTradeInviteButtonLayout(RectTransform rect, bool isAccept)
        {
            if (rect == null)
                return;

            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(isAccept ? -ButtonCenterOffsetX : ButtonCenterOffsetX, ButtonBottomInset);
        }
    }
}
