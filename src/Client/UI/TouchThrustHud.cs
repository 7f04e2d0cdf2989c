using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Bottom-row flight card with two pointer-draggable bars: thrust (0–100 %) and cruise speed
    /// (0–100 % of max speed). The bars edit <see cref="GameSettings"/>; keyboard, gamepad and
    /// autopilot changes flow back through <see cref="SyncFromSettings"/>. A drag on a bar counts
    /// as a user adjustment, which cancels the autopilot and keeps tutorial defaults away.
    /// </summary>
    public class TouchThrustHud : MonoBehaviour
    {
        /// <summary>GuiLayoutReset's bottom row assumes a 100-wide thrust card.</summary>
        private const float PanelWidth = 100f;
        private static readonly Vector2 DefaultPosition = new Vector2(24f, 24f);
        private const int SortOrder = 85;
        private static readonly Color ThrustColor = new Color(1f, 0.6f, 0.2f, 1f);
        private static readonly Color CruiseColor = new Color(0.3f, 0.7f, 1f, 1f);

        /// <summary>Time.time of the last user drag; negative until the player first touches a bar.</summary>
        private static float _lastUserAdjustTime = -1f;

        public static TouchThrustHud Instance { get; private set; }

        public RectTransform PanelRect { get; private set; }

        private GameObject _canvasGo;
        private Image _thrustFill;
        private Image _cruiseFill;
        private TextMeshProUGUI _thrustText;
        private TextMeshProUGUI _cruiseText;

        public static void EnsureExists()
        {
            if (Instance != null)
            {
                Instance.ApplyVisibility();
                return;
            }

            var go = new GameObject("TouchThrustHud");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<TouchThrustHud>();
            Instance.Build();
            Instance.SyncFromSettings();
            Instance.ApplyVisibility();
        }

        /// <summary>Moves the card back to its default slot (saved positions are cleared by the caller).</summary>
        public static void ResetPanelPosition()
        {
            if (Instance != null && Instance.PanelRect != null)
                Instance.PanelRect.anchoredPosition = DefaultPosition;
        }

        /// <summary>True when the player dragged a bar at or after <paramref name="time"/> (Time.time).</summary>
        public static bool WasAdjustedByUserSince(float time)
        {
            return _lastUserAdjustTime >= 0f && _lastUserAdjustTime >= time;
        }

        private void Build()
        {
            _canvasGo = EnergyHudBootstrap.CreateHudCanvas("TouchThrustHudCanvas", transform, SortOrder);
            PanelRect = EnergyHudBootstrap.CreateCard(_canvasGo.transform, "ThrustPanel",
                new Vector2(PanelWidth, EnergyHudBootstrap.CardHeight), DefaultPosition, "thrust", out _);
            EnergyHudBootstrap.CreateTitle(PanelRect, "THRUST");

            _thrustFill = CreateDragBar("ThrustBar", ThrustColor, 22f, OnThrustDragged);
            _thrustText = EnergyHudBootstrap.CreateLabel(PanelRect, string.Empty, UiTextSize.Small, Color.white,
                TextAlignmentOptions.MidlineRight, 20f, 14f);
            _cruiseFill = CreateDragBar("CruiseBar", CruiseColor, 40f, OnCruiseDragged);
            _cruiseText = EnergyHudBootstrap.CreateLabel(PanelRect, string.Empty, UiTextSize.Small, Color.white,
                TextAlignmentOptions.MidlineRight, 38f, 14f);

            GameSettings.Changed += SyncFromSettings;
        }

        /// <summary>A bar inset 8 left and 40 right, leaving room for its percent label.</summary>
        private Image CreateDragBar(string name, Color color, float top, Action<float> onDragged)
        {
            Image fill = EnergyHudBootstrap.CreateBar(PanelRect, name, color, top, 10f);
            var track = fill.transform.parent;
            var trackRt = (RectTransform)track;
            trackRt.offsetMax = new Vector2(-40f, trackRt.offsetMax.y);
            // The dark track takes the pointer, so the whole bar is a drag surface.
            track.GetComponent<Image>().raycastTarget = true;
            var surface = track.gameObject.AddComponent<BarDragSurface>();
            surface.OnValue = onDragged;
            return fill;
        }

        private void OnThrustDragged(float fraction01)
        {
            _lastUserAdjustTime = Time.time;
            GameSettings.SetThrustPercent(fraction01 * 100f);
            SyncFromSettings();
        }

        private void OnCruiseDragged(float fraction01)
        {
            _lastUserAdjustTime = Time.time;
            GameSettings.SetCruiseSpeedPercent(fraction01 * 100f);
            SyncFromSettings();
        }

        /// <summary>Redraws both bars from the current settings; does not count as a user adjustment.</summary>
        public void SyncFromSettings()
        {
            float thrust = Mathf.Clamp(GameSettings.ThrustPercent, 0f, 100f);
            float cruise = Mathf.Clamp(GameSettings.CruiseSpeedPercent, 0f, 100f);
            HudBarFill.Set(_thrustFill, thrust / 100f);
            HudBarFill.Set(_cruiseFill, cruise / 100f);
            if (_thrustText != null)
                _thrustText.text = Mathf.RoundToInt(thrust) + "%";
            if (_cruiseText != null)
                _cruiseText.text = Mathf.RoundToInt(cruise) + "%";
        }

        public void ApplyVisibility()
        {
            ShipHudVisibility.ApplyRenderVisible(_canvasGo, ShipHudVisibility.ShouldShowCombatHud());
        }

        private void OnDestroy()
        {
            GameSettings.Changed -= SyncFromSettings;
            if (Instance == this)
                Instance = null;
        }

        /// <summary>Turns a press or drag on the bar into a 0..1 fraction of its width.</summary>
        private sealed class BarDragSurface : MonoBehaviour, IPointerDownHandler, IDragHandler
        {
            public Action<float> OnValue;

            public void OnPointerDown(PointerEventData eventData) => Report(eventData);

            public void OnDrag(PointerEventData eventData) => Report(eventData);

            private void Report(PointerEventData eventData)
            {
                var rt = (RectTransform)transform;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                        rt, eventData.position, eventData.pressEventCamera, out Vector2 local))
                    return;

                Rect rect = rt.rect;
                if (rect.width <= 0f)
                    return;
                OnValue?.Invoke(Mathf.Clamp01((local.x - rect.xMin) / rect.width));
            }
        }
    }
}
