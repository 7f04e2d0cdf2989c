/*
 * Restarts the tutorial from its first step, but only when the active ship's cargo hold has at
 * least RequiredCargoFreeVolumeM3 free; otherwise it shows a warning window instead. The warning
 * is one canvas held in a static field, so opening it again first removes the old one. The
 * window's close control and its accept button both call the same hide method.
 */
using UnityEngine;
using UnityEngine.Events;
using VelteDor.Client.Gameplay;
using VelteDor.Client.UI.Localization;

namespace VelteDor.Client.UI.Tutorial
{
    public static class TutorialRestart
    {
        /// <summary>
        /// Checked with &gt;=, so exactly 10 m³ free is enough.
        /// </summary>
        public const float RequiredCargoFreeVolumeM3 = 10f;
        private const string CargoSpaceWarningMessage =
            "Make sure to have at least 10 Cubic meters of free space on the cargohold for this tutorial";
        private static readonly Color PanelAccent = new Color(0.35f, 0.7f, 1f, 1f);
        private static GameObject _cargoWarningCanvas;

        public static void StartFromBeginning()
        {
            if (!HasRequiredCargoSpace())
            {
                ShowCargoSpaceWarning();
                return;
            }

            // Progress is cleared and the play-tutorial setting turned on before the manager
            // prepares the replay.
            TutorialProgress.ClearAll();
            GameSettings.SetPlayTutorialEnabled(true);
            TutorialManager.PrepareReplay();
        }

        public static bool HasRequiredCargoSpace()
        {
            return InventoryManager.Instance.GetActiveShipCargoFreeVolumeM3() >= RequiredCargoFreeVolumeM3;
        }

        private static void ShowCargoSpaceWarning()
        {
            // Removes any warning already open, so at most one warning canvas exists.
            HideCargoSpaceWarning();

            _cargoWarningCanvas = ServiceUIHelper.CreateCanvas("TutorialCargoWarningCanvas");
            GameObject panel = ServiceUIHelper.CreatePanel(
                _cargoWarningCanvas.transform,
                "WarningPanel",
                new Vector2(460f, 200f),
                ServiceUIHelper.PanelColor);
            ServiceUIHelper.CreateWindowChrome(panel, "TUTORIAL", PanelAccent, HideCargoSpaceWarning);

            var warningText = ServiceUIHelper.CreateText(
                panel.transform,
                CargoSpaceWarningMessage,
                20,
                Color.white);
            warningText.alignment = TMPro.TextAlignmentOptions.Center;
            warningText.textWrappingMode = TMPro.TextWrappingModes.Normal;
            RectTransform warningRt = warningText.rectTransform;
            // The text spans 22%–82% of the panel's height. This leaves the bottom for the accept
            // button, and the -36 top offset keeps it clear of the window chrome.
            warningRt.anchorMin = new Vector2(0f, 0.22f);
            warningRt.anchorMax = new Vector2(1f, 0.82f);
            warningRt.offsetMin = new Vector2(16f, 0f);
            warningRt.offsetMax = new Vector2(-16f, -36f);

            var acceptButton = ServiceUIHelper.CreateButton(
                panel.transform,
                "AcceptBtn",
                Loc.Get("common.accept"),
                new Vector2(140f, 36f),
                HideCargoSpaceWarning);
            RectTransform acceptRt = acceptButton.GetComponent<RectTransform>();
            // The button is anchored at the horizontal centre, 8% up from the bottom, then raised
            // a further 24 units.
            acceptRt.anchorMin = new Vector2(0.5f, 0.08f);
            acceptRt.anchorMax = new Vector2(0.5f, 0.08f);
            acceptRt.anchoredPosition = new Vector2(0f, 24f);

            ServiceUIHelper.NotifyWindowOpened(_cargoWarningCanvas);
        }

        private static void HideCargoSpaceWarning()
        {
            // Returns early when no warning is shown, so the close control and the accept button
            // can each call it.
            if (_cargoWarningCanvas == null)
                return;

            // Closing is reported before the canvas is destroyed. The field is then cleared so the
            // next warning starts fresh.
            ServiceUIHelper.NotifyWindowClosed(_cargoWarningCanvas);
            UnityEngine.Object.Destroy(_cargoWarningCanvas);
            _cargoWarningCanvas = null;
        }
    }
}
