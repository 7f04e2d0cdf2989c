/*
 * Shows gain toasts from one scene-surviving object with its own HUD canvas. Its raycaster and
 * every toast graphic are set to ignore raycasts, so toasts do not take clicks. NotifyAcquired is
 * the entry point: it creates the object on first use. Show then merges the gain into an existing
 * toast for that definition id, or builds a new one, evicting the oldest toast when five are on
 * screen. Update ages each toast on unscaled time, fading it over the last half second and
 * removing it after three seconds. Layout restacks the toasts whenever the list changes.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Shared.Items;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Short "+5 Iron Ore" toasts stacked above the bottom HUD row whenever the inventory gains
    /// units of an item. A repeat gain of an item that is still on screen adds to its toast and
    /// restarts its timer instead of stacking a second one.
    /// </summary>
    public class ItemAcquisitionToastUI : MonoBehaviour
    {
        /// <summary>
        /// Sorting order given to the toast canvas by CreateHudCanvas.
        /// </summary>
        private const int SortOrder = 88;
        /// <summary>
        /// A sixth distinct item evicts the toast at index 0, which is the oldest one.
        /// </summary>
        private const int MaxToasts = 5;
        private const float ToastSeconds = 3f;
        /// <summary>
        /// Alpha is (3 − age) / 0.5 clamped to 0..1, so a toast aged 2.75 s shows at alpha 0.5.
        /// </summary>
        private const float FadeSeconds = 0.5f;
        /// <summary>
        /// Also sizes the icon (32 − 8 = 24 square) and sets the label's left offset (32 + 2 = 34).
        /// </summary>
        private static readonly Vector2 ToastSize = new Vector2(240f, 32f);
        private const float ToastGap = 4f;
        /// <summary>Above the 60-high bottom row at y 24.</summary>
        private const float StackBottomY = 100f;

        /// <summary>
        /// One on-screen toast: the running quantity, the time of its latest gain, and handles to
        /// its root rect, fade group and text.
        /// </summary>
        private sealed class Toast
        {
            public int DefinitionId;
            public int Quantity;
            /// <summary>
            /// Read from Time.unscaledTime, so toasts still age and fade while the time scale is 0.
            /// </summary>
            public float ShownAt;
            public RectTransform Rect;
            public CanvasGroup Group;
            public TextMeshProUGUI Label;
        }

        private static ItemAcquisitionToastUI _instance;
        private readonly List<Toast> _toasts = new List<Toast>();
        private GameObject _canvasGo;

        public static void EnsureExists()
        {
            if (_instance != null)
                return;

            var go = new GameObject("ItemAcquisitionToastUI");
            // Keeps the stack across scene loads; OnDestroy clears the static if the object is
            // destroyed anyway.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<ItemAcquisitionToastUI>();
            _instance._canvasGo = EnergyHudBootstrap.CreateHudCanvas("ItemToastCanvas", go.transform, SortOrder);
            _instance._canvasGo.GetComponent<GraphicRaycaster>().enabled = false;
        }

        /// <summary>Ignored for non-positive gains or while the HUD is not rendered.</summary>
        public static void NotifyAcquired(int definitionId, int delta)
        {
            // Checked before EnsureExists, so no toast object is created while the HUD is hidden.
            if (delta <= 0 || !ShipHudVisibility.ShouldRender())
                return;

            EnsureExists();
            _instance.Show(definitionId, delta);
        }

        private void Show(int definitionId, int delta)
        {
            // Lookup by definition id keeps at most one toast per item, which is how repeat gains
            // merge.
            Toast toast = _toasts.Find(t => t.DefinitionId == definitionId);
            if (toast == null)
            {
                // The oldest toast makes room when the stack is full.
                if (_toasts.Count >= MaxToasts)
                    Remove(_toasts[0]);
                toast = CreateToast(definitionId);
                _toasts.Add(toast);
            }

            // Quantity accumulates, so +3 followed by +2 within three seconds reads "+5".
            toast.Quantity += delta;
            // Resetting the time restarts the three-second life, and the next Update restores full
            // alpha.
            toast.ShownAt = Time.unscaledTime;
            ItemDefinition def = ItemDatabase.GetItem(definitionId);
            // Unknown or unnamed definitions read like "Item #42".
            string name = def != null && !string.IsNullOrEmpty(def.Name) ? def.Name : "Item #" + definitionId;
            toast.Label.text = "+" + toast.Quantity + "  " + name;
            Layout();
        }

        private Toast CreateToast(int definitionId)
        {
            var go = new GameObject("Toast_" + definitionId, typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            go.transform.SetParent(_canvasGo.transform, false);
            var rt = go.GetComponent<RectTransform>();
            // Anchored at the bottom centre, so the y value from Layout is the height above the
            // canvas's bottom edge.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = ToastSize;
            var bg = go.GetComponent<Image>();
            bg.color = new Color(0.08f, 0.1f, 0.13f, 0.88f);
            bg.raycastTarget = false;

            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(go.transform, false);
            var iconRt = iconGo.GetComponent<RectTransform>();
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(0f, 0.5f);
            iconRt.pivot = new Vector2(0f, 0.5f);
            iconRt.anchoredPosition = new Vector2(4f, 0f);
            // A 24×24 icon placed 4 units in from the left edge, vertically centred.
            iconRt.sizeDelta = new Vector2(ToastSize.y - 8f, ToastSize.y - 8f);
            var icon = iconGo.GetComponent<Image>();
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            Sprite sprite = InventoryManager.Instance != null ? InventoryManager.Instance.GetItemIcon(definitionId) : null;
            icon.sprite = sprite;
            // The Image is disabled without a sprite, because an Image with no sprite draws a
            // plain white box.
            icon.enabled = sprite != null;

            var label = ServiceUIHelper.CreateText(go.transform, string.Empty, UiTextSize.Normal, Color.white);
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.raycastTarget = false;
            var labelRt = label.rectTransform;
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            // The label begins 34 units in, past the icon's right edge at 4 + 24 = 28.
            labelRt.offsetMin = new Vector2(ToastSize.y + 2f, 0f);
            labelRt.offsetMax = new Vector2(-6f, 0f);

            // Quantity starts at 0 and ShownAt is unset; Show fills both straight after creation.
            return new Toast
            {
                DefinitionId = definitionId,
                Rect = rt,
                Group = go.GetComponent<CanvasGroup>(),
                Label = label
            };
        }

        /// <summary>Newest toast at the bottom of the stack.</summary>
        private void Layout()
        {
            // The oldest toast (index 0) goes highest; with three toasts the y values are 100 for
            // the newest, then 136 and 172.
            for (int i = 0; i < _toasts.Count; i++)
            {
                int fromBottom = _toasts.Count - 1 - i;
                _toasts[i].Rect.anchoredPosition = new Vector2(0f, StackBottomY + fromBottom * (ToastSize.y + ToastGap));
            }
        }

        private void Remove(Toast toast)
        {
            // Dropping the toast from the list first keeps Layout from positioning a destroyed
            // rect.
            _toasts.Remove(toast);
            if (toast.Rect != null)
                Destroy(toast.Rect.gameObject);
        }

        private void Update()
        {
            bool removed = false;
            // Iterates backwards because Remove deletes entries from the list during the loop.
            for (int i = _toasts.Count - 1; i >= 0; i--)
            {
                Toast toast = _toasts[i];
                float age = Time.unscaledTime - toast.ShownAt;
                if (age >= ToastSeconds)
                {
                    Remove(toast);
                    removed = true;
                    continue;
                }

                // Fully visible until the last half second, then fades out.
                toast.Group.alpha = Mathf.Clamp01((ToastSeconds - age) / FadeSeconds);
            }

            // Relayout runs only after a removal, so the remaining toasts move down to close the
            // gap.
            if (removed)
                Layout();
        }

        private void OnDestroy()
        {
            // A duplicate component being destroyed leaves the live instance registered.
            if (_instance == this)
                _instance = null;
        }
    }
}
