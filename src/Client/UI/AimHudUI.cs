using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Screen-centre aim crosshair. Weapons and the mining laser aim along the ray through the
    /// screen centre (ScreenAimEvaluator.TryGetAimVectors), so the crosshair marks that point.
    /// Shown with the combat HUD only.
    /// </summary>
    public class AimHudUI : MonoBehaviour
    {
        private const int SortOrder = 80;
        private const float ArmLength = 10f;
        private const float ArmThickness = 2f;
        /// <summary>Gap between the centre dot and each arm.</summary>
        private const float ArmGap = 6f;
        private static readonly Color CrosshairColor = new Color(1f, 1f, 1f, 0.75f);

        private static AimHudUI _instance;
        private GameObject _canvasGo;
        private bool _lastShown;
        private bool _applied;

        public static void EnsureExists()
        {
            if (_instance != null)
                return;

            var go = new GameObject("AimHudUI");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<AimHudUI>();
            _instance.Build();
        }

        private void Build()
        {
            _canvasGo = EnergyHudBootstrap.CreateHudCanvas("AimHudCanvas", transform, SortOrder);
            // The crosshair never takes clicks.
            _canvasGo.GetComponent<GraphicRaycaster>().enabled = false;

            var centre = new GameObject("Crosshair", typeof(RectTransform));
            centre.transform.SetParent(_canvasGo.transform, false);
            var centreRt = centre.GetComponent<RectTransform>();
            centreRt.anchorMin = centreRt.anchorMax = new Vector2(0.5f, 0.5f);
            centreRt.pivot = new Vector2(0.5f, 0.5f);
            centreRt.anchoredPosition = Vector2.zero;
            centreRt.sizeDelta = Vector2.zero;

            CreateMark(centre.transform, "Dot", Vector2.zero, new Vector2(ArmThickness, ArmThickness));
            float offset = ArmGap + ArmLength * 0.5f;
            CreateMark(centre.transform, "Up", new Vector2(0f, offset), new Vector2(ArmThickness, ArmLength));
            CreateMark(centre.transform, "Down", new Vector2(0f, -offset), new Vector2(ArmThickness, ArmLength));
            CreateMark(centre.transform, "Left", new Vector2(-offset, 0f), new Vector2(ArmLength, ArmThickness));
            CreateMark(centre.transform, "Right", new Vector2(offset, 0f), new Vector2(ArmLength, ArmThickness));
        }

        private static void CreateMark(Transform parent, string name, Vector2 position, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            var image = go.GetComponent<Image>();
            image.color = CrosshairColor;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Nothing signals hangar or inspect mode changes to this object, so the combat-HUD rule
        /// is re-checked each frame and applied only when it changes.
        /// </summary>
        private void LateUpdate()
        {
            bool show = ShipHudVisibility.ShouldShowCombatHud();
            if (_applied && show == _lastShown)
                return;

            _applied = true;
            _lastShown = show;
            ShipHudVisibility.ApplyRenderVisible(_canvasGo, show);
        }

        private void OnDestroy()
        {
            if (_instance == this)
                _instance = null;
        }
    }
}
