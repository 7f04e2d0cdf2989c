/*
 * Lays out six HUD panels left to right along the bottom of the screen and saves each position
 * through HudDragHandle's per-account keys. ApplyDefaultsIfFirstRun can be called repeatedly. It
 * waits until the HUD roots exist, then places only the panels that have no saved position, once
 * per account per session. ResetAll wipes the saved positions, rebuilds the whole row, and also
 * resets the toolbox modules and the radar layout.
 */
using VelteDor.Client.Auth;
using UnityEngine;

namespace VelteDor.Client.UI
{
    public static class GuiLayoutReset
    {
        /// <summary>
        /// Records which account the first-run check last ran for. It is static, so it lasts for
        /// the session, and a different account triggers the check again.
        /// </summary>
        static string _defaultsAppliedForAccount = string.Empty;

        /// <summary>First login per account: place HUD cards without a saved position into the default bottom row.</summary>
        public static void ApplyDefaultsIfFirstRun()
        {
            string acc = TokenStorage.AccountId;
            if (string.IsNullOrEmpty(acc)) return;
            if (_defaultsAppliedForAccount == acc) return;

            // Returning here without setting the marker lets a later call retry once these objects
            // exist. Only StructureRect is checked among the three energy rects.
            if (TouchThrustHud.Instance?.PanelRect == null) return;
            if (ShipSpeedHud.Instance?.PanelRect == null) return;
            if (ActionBarUI.Instance?.BarRect == null) return;
            if (EnergyHudBootstrap.Instance?.StructureRect == null) return;

            _defaultsAppliedForAccount = acc;

            if (HudDragHandle.HasSavedPosition("thrust")
                && HudDragHandle.HasSavedPosition("speed")
                && HudDragHandle.HasSavedPosition("actionbar")
                && HudDragHandle.HasSavedPosition("structure")
                && HudDragHandle.HasSavedPosition("thermal")
                && HudDragHandle.HasSavedPosition("energy"))
                return;

            ApplyBottomRowLayout(onlyMissing: true);
        }

        /// <summary>Clear saved HUD positions and reload flight + radar layout.</summary>
        public static void ResetAll()
        {
            HudDragHandle.ClearSavedPosition("thrust");
            HudDragHandle.ClearSavedPosition("speed");
            HudDragHandle.ClearSavedPosition("actionbar");
            HudDragHandle.ClearSavedPosition("structure");
            HudDragHandle.ClearSavedPosition("thermal");
            HudDragHandle.ClearSavedPosition("energy");

            TouchThrustHud.EnsureExists();
            TouchThrustHud.ResetPanelPosition();

            // Setting onlyMissing to false overwrites and saves every panel, because the keys were
            // just cleared.
            ApplyBottomRowLayout(onlyMissing: false);

            ToolboxMenuUI.ResetFloatingModulesToToolbox();

            GuiLayoutStorage.ClearRadar();
            if (RadarUI.Instance != null)
                RadarUI.Instance.ResetToDefault();
        }

        /// <summary>Bottom row: thrust | speed | actionbar, then structure | thermal | energy.</summary>
        public static void ApplyBottomRowLayout(bool onlyMissing = false)
        {
            const float margin = 24f;
            const float gap = 2f;
            const float bottomY = 24f;

            // Each placed panel moves x right by its width plus the gap. For example, a 200-wide
            // thrust panel at 24 puts speed at 226.
            float x = margin;
            PlacePanel(TouchThrustHud.Instance?.PanelRect, "thrust", ref x, bottomY, gap, onlyMissing);
            PlacePanel(ShipSpeedHud.Instance?.PanelRect, "speed", ref x, bottomY, gap, onlyMissing);
            PlacePanel(ActionBarUI.Instance?.BarRect, "actionbar", ref x, bottomY, gap, onlyMissing);
            PlacePanel(EnergyHudBootstrap.Instance?.StructureRect, "structure", ref x, bottomY, gap, onlyMissing);
            PlacePanel(EnergyHudBootstrap.Instance?.ThermalRect, "thermal", ref x, bottomY, gap, onlyMissing);
            PlacePanel(EnergyHudBootstrap.Instance?.EnergyRect, "energy", ref x, bottomY, gap, onlyMissing);
        }

        static void PlacePanel(RectTransform rt, string hudKey, ref float x, float y, float gap, bool onlyMissing)
        {
            // A null panel is skipped without moving x, so the panels after it shift left into its
            // space.
            if (rt == null) return;
            // With onlyMissing set, a panel that has a saved position keeps it. x still moves past
            // its width, so the missing panels land in their full-row slots.
            if (!onlyMissing || !HudDragHandle.HasSavedPosition(hudKey))
            {
                rt.anchoredPosition = new Vector2(x, y);
                HudDragHandle.SavePosition(rt, hudKey);
            }
            x += rt.sizeDelta.x + gap;
        }
    }
}
