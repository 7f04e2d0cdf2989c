/*
 * Show builds the whole dialog in one call: it closes any open one, then places a full-stretch
 * overlay with its own canvas under the given parent and lays out the panel and controls on it.
 * The chosen quantity is a local captured by the button and field callbacks, and each edit goes
 * through one clamping helper that also rewrites the field. The only shared state is the static
 * root reference, which Close destroys and clears. Confirm reads the field once more, closes the
 * overlay and only then calls back with the amount.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.UI.Localization;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Asks how many units to move: item icon, a quantity field with −/+ and Max buttons, and
    /// confirm / cancel. The quantity stays between the minimum and <c>maxUnits</c>; confirm hands
    /// it to the callback. One dialog at a time; it covers the window it is opened over.
    /// </summary>
    public static class TransferQuantityDialog
    {
        /// <summary>
        /// Used with overrideSorting, so the overlay sorts on its own instead of inheriting its
        /// parent canvas order.
        /// </summary>
        private const int SortingOrder = 1000;

        /// <summary>
        /// Root of the dialog now shown; Show replaces it and Close clears it.
        /// </summary>
        private static GameObject _current;

        public static bool IsOpen => _current != null;

        public static void Show(Transform parent, Sprite icon, int maxUnits, Action<int> onConfirm, int minQuantity = 1)
        {
            // Close runs before the null check, so Show with a null parent still removes an open
            // dialog and opens none.
            Close();
            if (parent == null) return;

            // Bounds are fixed up so min is at least 1 and max never below min: minQuantity 0 and
            // maxUnits 0 give 1..1, minQuantity 5 and maxUnits 3 give 5..5.
            int min = Mathf.Max(1, minQuantity);
            int max = Mathf.Max(min, maxUnits);
            int quantity = min;

            // A full-size layer with its own canvas: it dims the window under it, takes its
            // clicks and draws above it.
            GameObject root = new GameObject("TransferQuantityDialog", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(Image));
            root.transform.SetParent(parent, false);
            // Stored at once so that Close, which the window chrome gets below, can remove this
            // overlay.
            _current = root;
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = SortingOrder;
            RectTransform rootRect = root.GetComponent<RectTransform>();
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;
            root.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.45f);

            GameObject panel = ServiceUIHelper.CreatePanel(root.transform, "QuantityPanel", new Vector2(360f, 230f), ServiceUIHelper.PanelColor);
            Outline outline = panel.AddComponent<Outline>();
            outline.effectColor = ServiceUIHelper.PanelOutline;
            outline.effectDistance = new Vector2(2f, -2f);
            ServiceUIHelper.CreateWindowChrome(panel, "QUANTITY", ServiceUIHelper.AccentColor, Close);

            float top = ServiceUIHelper.TitleBarHeight + 14f;
            GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(panel.transform, false);
            RectTransform iconRect = iconGo.GetComponent<RectTransform>();
            PlaceTopLeft(iconRect, new Vector2(16f, -top), new Vector2(72f, 72f));
            Image iconImage = iconGo.GetComponent<Image>();
            iconImage.sprite = icon;
            iconImage.preserveAspect = true;
            iconImage.raycastTarget = false;
            // Without a sprite the slot stays as a faint square rather than a white block.
            if (icon == null)
                iconImage.color = new Color(1f, 1f, 1f, 0.08f);

            // Shows the adjusted bounds, so a request of 5 with only 3 units reads "5 – 5".
            TextMeshProUGUI rangeText = ServiceUIHelper.CreateText(panel.transform, $"{min} – {max}", 13, new Color(0.7f, 0.78f, 0.86f, 1f));
            PlaceTopLeft(rangeText.rectTransform, new Vector2(104f, -top), new Vector2(240f, 22f));

            GameObject inputGo = ServiceUIHelper.CreateInputField(panel.transform, "QuantityInput", string.Empty);
            PlaceTopLeft(inputGo.GetComponent<RectTransform>(), new Vector2(140f, -(top + 30f)), new Vector2(110f, 34f));
            TMP_InputField input = inputGo.GetComponent<TMP_InputField>();
            // This content type still lets a leading minus be typed; the clamp in SetQuantity
            // takes negatives back to min.
            input.contentType = TMP_InputField.ContentType.IntegerNumber;
            input.text = quantity.ToString();

            // Every control edits through here, so the quantity never leaves min..max and the
            // field always shows the clamped value.
            void SetQuantity(int value)
            {
                quantity = Mathf.Clamp(value, min, max);
                input.text = quantity.ToString();
            }

            // Text that does not parse, such as an empty field, keeps the last quantity; 999 typed
            // with max 40 becomes 40.
            input.onEndEdit.AddListener(text => SetQuantity(int.TryParse(text, out int typed) ? typed : quantity));

            // At min, minus clamps back to min, and plus at max stays at max.
            Button minus = ServiceUIHelper.CreateButton(panel.transform, "MinusButton", "−", new Vector2(32f, 34f), () => SetQuantity(quantity - 1));
            PlaceTopLeft(minus.GetComponent<RectTransform>(), new Vector2(104f, -(top + 30f)), new Vector2(32f, 34f));
            Button plus = ServiceUIHelper.CreateButton(panel.transform, "PlusButton", "+", new Vector2(32f, 34f), () => SetQuantity(quantity + 1));
            PlaceTopLeft(plus.GetComponent<RectTransform>(), new Vector2(254f, -(top + 30f)), new Vector2(32f, 34f));
            Button maxButton = ServiceUIHelper.CreateButton(panel.transform, "MaxButton", "Max", new Vector2(52f, 34f), () => SetQuantity(max));
            PlaceTopLeft(maxButton.GetComponent<RectTransform>(), new Vector2(290f, -(top + 30f)), new Vector2(52f, 34f));

            Button confirm = ServiceUIHelper.CreateButton(panel.transform, "ConfirmButton", Loc.Get("common.accept"), new Vector2(140f, 36f), () =>
            {
                // A value still being typed counts, as if the field had been left first.
                if (int.TryParse(input.text, out int typed))
                    quantity = Mathf.Clamp(typed, min, max);
                // Closing before the callback lets it open a new dialog; done the other way round,
                // this Close would destroy that new one.
                Close();
                onConfirm?.Invoke(quantity);
            });
            RectTransform confirmRect = confirm.GetComponent<RectTransform>();
            confirmRect.anchorMin = new Vector2(0.5f, 0f);
            confirmRect.anchorMax = new Vector2(0.5f, 0f);
            // Pivots at right and left with offsets of -6 and 6 put confirm left and cancel right
            // of centre, 12 apart.
            confirmRect.pivot = new Vector2(1f, 0f);
            confirmRect.anchoredPosition = new Vector2(-6f, 14f);
            confirm.GetComponent<Image>().color = ServiceUIHelper.AccentColor * new Color(0.7f, 0.7f, 0.7f, 1f);

            Button cancel = ServiceUIHelper.CreateButton(panel.transform, "CancelButton", Loc.Get("common.cancel"), new Vector2(140f, 36f), Close);
            RectTransform cancelRect = cancel.GetComponent<RectTransform>();
            cancelRect.anchorMin = new Vector2(0.5f, 0f);
            cancelRect.anchorMax = new Vector2(0.5f, 0f);
            cancelRect.pivot = new Vector2(0f, 0f);
            cancelRect.anchoredPosition = new Vector2(6f, 14f);
        }

        public static void Close()
        {
            if (_current == null) return;
            // Destroy takes effect later in the frame, so the reference is cleared now and IsOpen
            // is false at once.
            UnityEngine.Object.Destroy(_current);
            _current = null;
        }

        private static void PlaceTopLeft(RectTransform rect, Vector2 position, Vector2 size)
        {
            // Anchor and pivot at top-left, so position is measured from that corner and a
            // negative y moves the element down.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }
    }
}
