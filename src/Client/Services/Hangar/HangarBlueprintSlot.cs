/*
 * Provides the Hangar's blueprint drop slot, a set of static checks on blueprint items, an HSV
 * paint colour picker and a static store for the ship's parked pose. HangarBlueprintSlot calls
 * HangarBlueprintUtility.IsBlueprintItem to decide whether a dragged inventory item may be
 * highlighted and dropped, then hands accepted items to whoever set its delegates.
 * HangarPaintColorPicker builds its own UI in code; two nested drag handlers turn pointer
 * positions into saturation, value and hue, and the picker reports the resulting colour through
 * one callback. HangarParkingPose keeps one position and rotation in static fields, so a pose
 * captured from a ship stays available across scene loads until Clear is called.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using TMPro;
using Unity.VectorGraphics;
using VelteDor.Client.Gameplay;
using VelteDor.Client.UI;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Client.UI.Icons;

#pragma warning disable CS0168
#pragma warning disable CS0219

namespace VelteDor.Client.Services.Hangar
{
    /// <summary>
    /// A blueprint slot in the Hangar workshop.
    /// Drag a Blueprint item here.
    /// </summary>
    public class HangarBlueprintSlot : MonoBehaviour, IItemDropTarget, IDropHandler, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// StorageId returns this constant, so every slot instance reports the same storage
        /// identity.
        /// </summary>
        public const string SlotStorageId = "HangarBlueprintSlot";

        /// <summary>
        /// Receives each item that passes the blueprint check in OnDrop, or any item given directly
        /// to OnItemDropped.
        /// </summary>
        public Action<ItemInstance> OnBlueprintPlaced;
        /// <summary>
        /// Supplied by the owner, since the slot keeps no record of its contents; OnPointerClick
        /// treats a null delegate as "not empty".
        /// </summary>
        public Func<bool> IsSlotEmpty;
        public Action OnEmptySlotClicked;

        private Image _slotImage;
        /// <summary>
        /// The colour to restore when the pointer leaves. Awake captures it from the Image, and
        /// SetNormalColor replaces it.
        /// </summary>
        private Color _normalColor;
        private static readonly Color HighlightColor = new Color(0.28f, 0.48f, 0.62f, 0.95f);

        public string StorageId => SlotStorageId;

        /// <summary>
        /// Without an Image component, _slotImage stays null and every colour change in this class
        /// is skipped.
        /// </summary>
        private void Awake()
        {
            _slotImage = GetComponent<Image>();
            if (_slotImage != null)
            {
                _normalColor = _slotImage.color;
            }
        }

        /// <summary>
        /// Only a blueprint check is applied; storage state and slot occupancy are not considered
        /// here.
        /// </summary>
        public bool CanAcceptItem(ItemInstance item)
        {
            return HangarBlueprintUtility.IsBlueprintItem(item);
        }

        /// <summary>
        /// No check is made here, so callers other than OnDrop must call CanAcceptItem first.
        /// </summary>
        public void OnItemDropped(ItemInstance item)
        {
            OnBlueprintPlaced?.Invoke(item);
        }

        /// <summary>
        /// Handles a UI drop by reading the item from the dragged object's InventoryDragHandler.
        /// Drops with no dragged object, no handler, no item or a non-blueprint item are ignored.
        /// </summary>
        public void OnDrop(PointerEventData eventData)
        {
            if (eventData.pointerDrag == null)
            {
                return;
            }

            InventoryDragHandler drag = eventData.pointerDrag.GetComponent<InventoryDragHandler>();
            if (drag?.Item == null || !CanAcceptItem(drag.Item))
            {
                return;
            }

            OnItemDropped(drag.Item);
        }

        /// <summary>
        /// Highlights only while a drag is in progress and only if the dragged item would be
        /// accepted, giving the user the same answer OnDrop will give.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!eventData.dragging || _slotImage == null)
            {
                return;
            }

            InventoryDragHandler drag = eventData.pointerDrag != null
                ? eventData.pointerDrag.GetComponent<InventoryDragHandler>()
                : null;
            if (drag != null && drag.Item != null && CanAcceptItem(drag.Item))
            {
                _slotImage.color = HighlightColor;
            }
        }

        /// <summary>
        /// A click that ends a drag is ignored, so dropping onto the slot does not also count as a
        /// click.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null || eventData.dragging)
            {
                return;
            }

            // OnEmptySlotClicked fires only when both delegates are set and IsSlotEmpty returns
            // true.
            if (IsSlotEmpty != null && IsSlotEmpty() && OnEmptySlotClicked != null)
            {
                OnEmptySlotClicked();
            }
        }

        /// <summary>
        /// Always restores the normal colour, even if no highlight was applied, so leaving the slot
        /// never keeps a stale highlight.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            if (_slotImage != null)
            {
                _slotImage.color = _normalColor;
            }
        }

        /// <summary>
        /// Updates both the stored colour and the visible one, so a later pointer exit restores the
        /// new colour rather than the one read in Awake.
        /// </summary>
        public void SetNormalColor(Color color)
        {
            _normalColor = color;
            if (_slotImage != null)
            {
                _slotImage.color = color;
            }
        }
    }

    /// <summary>
    /// Blueprint checks for Hangar ship factories.
    /// </summary>
    public static class HangarBlueprintUtility
    {
        /// <summary>
        /// IsBlueprintItem can accept an item with this definition id, but
        /// HasValidFilledBlueprintDna always rejects it.
        /// </summary>
        private const int EmptyBlueprintDefinitionId = 467;

        public static bool IsBlueprintItem(ItemInstance item)
        {
            if (item == null)
            {
                return false;
            }

            return IsBlueprintDefinition(item.DefinitionId);
        }

        /// <summary>
        /// First asks BlueprintRegistryKeys. If that says no, it falls back to the item database
        /// and accepts a definition that requires DNA or whose name starts with "Blueprint" in any
        /// letter case. An id unknown to the database returns false.
        /// </summary>
        public static bool IsBlueprintDefinition(int defId)
        {
            if (BlueprintRegistryKeys.IsBlueprintDefinitionId(defId))
            {
                return true;
            }

            ItemDefinition def = ItemDatabase.GetItem(defId);
            if (def == null)
            {
                return false;
            }

            return def.RequiresDNA ||
                   def.Name.StartsWith("Blueprint", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike TryGetBlueprintRegistryId, this also requires the parsed id to be positive, so a
        /// stored id of 0 or below counts as unregistered.
        /// </summary>
        public static bool HasRegisteredBlueprint(ItemInstance item)
        {
            int blueprintId;
            return item != null &&
                   BlueprintRegistryKeys.TryGetBlueprintId(item.CustomData, out blueprintId) &&
                   blueprintId > 0;
        }

        /// <summary>
        /// blueprintId is set to 0 before any early return, so it holds a defined value even when
        /// the result is false.
        /// </summary>
        public static bool TryGetBlueprintRegistryId(ItemInstance item, out int blueprintId)
        {
            blueprintId = 0;
            if (item?.CustomData == null)
            {
                return false;
            }

            return BlueprintRegistryKeys.TryGetBlueprintId(item.CustomData, out blueprintId);
        }

        /// <summary>
        /// dna is set to null before any early return. A true result comes from
        /// BlueprintRegistryKeys alone; the string itself is not checked here.
        /// </summary>
        public static bool TryGetBlueprintDna(ItemInstance item, out string dna)
        {
            dna = null;
            if (item?.CustomData == null)
            {
                return false;
            }

            return BlueprintRegistryKeys.TryGetBlueprintDna(item.CustomData, out dna);
        }

        /// <summary>
        /// Passes only when all four checks hold: the item is a blueprint, it is not the
        /// EmptyBlueprintDefinitionId definition, its CustomData carries a DNA string, and that
        /// string decodes to at least one module.
        /// </summary>
        public static bool HasValidFilledBlueprintDna(ItemInstance item)
        {
            if (!IsBlueprintItem(item))
            {
                return false;
            }

            if (item.DefinitionId == EmptyBlueprintDefinitionId)
            {
                return false;
            }

            if (!TryGetBlueprintDna(item, out string dna))
            {
                return false;
            }

            return HasValidDnaString(dna);
        }

        /// <summary>
        /// Blank or whitespace strings are rejected before decoding. Otherwise the string is
        /// accepted only if ShipVisualDNA.Decode yields a non-null module list in Item2 with at
        /// least one entry.
        /// </summary>
        public static bool HasValidDnaString(string dna)
        {
            if (string.IsNullOrWhiteSpace(dna))
            {
                return false;
            }

            List<ShipModuleData> layout = ShipVisualDNA.Decode(dna).Item2;
            return layout != null && layout.Count > 0;
        }
    }

    /// <summary>
    /// Compact SV square + hue strip picker for ship paint (Hangar Paint tab).
    /// </summary>
    public sealed class HangarPaintColorPicker : MonoBehaviour
    {
        /// <summary>
        /// Pixel sizes of the generated saturation/value and hue textures; each colour picker draws
        /// these onto its images.
        /// </summary>
        private const int SvTextureWidth = 128;
        private const int SvTextureHeight = 96;
        private const int HueTextureWidth = 16;
        private const int HueTextureHeight = 96;

        public const float MinPickerWidth = 278f;
        public const float MinPickerHeight = 128f;

        /// <summary>
        /// One hue gradient texture serves all picker instances, because it never depends on the
        /// current colour. Each picker wraps it in its own sprite.
        /// </summary>
        private static Texture2D _sharedHueTexture;
        private Image _svImage;
        private Image _hueImage;
        private Image _previewSwatch;
        private TextMeshProUGUI _hexLabel;
        private RectTransform _svRect;
        private RectTransform _hueRect;
        private Action<Color> _onColorChanged;
        private float _hue;
        private float _sat;
        private float _val;
        /// <summary>
        /// While this is true, ApplyColorFromHsv skips the change callback. SetColor sets it around
        /// its own refresh and then notifies separately, only if asked to.
        /// </summary>
        private bool _suppressCallbacks;

        private const string CopySvgPath = "FontAwesome/svg/solid/copy-solid-full";
        private const string PasteSvgPath = "FontAwesome/svg/solid/paste-solid-full";

        /// <summary>
        /// Builds a row containing the SV square, the hue strip and a side column, then attaches
        /// the picker. BuildUi must run before SetColor so that the images and label exist to
        /// refresh. The callback is stored before SetColor, but notify is false, so creating a
        /// picker never triggers onChanged.
        /// </summary>
        public static HangarPaintColorPicker Create(Transform parent, Color initial, Action<Color> onChanged)
        {
            GameObject root = new GameObject(
                "PaintColorPicker",
                typeof(RectTransform),
                typeof(HorizontalLayoutGroup),
                typeof(LayoutElement));
            root.transform.SetParent(parent, false);

            LayoutElement rootLayout = root.GetComponent<LayoutElement>();
            rootLayout.minHeight = MinPickerHeight;
            rootLayout.preferredHeight = MinPickerHeight;

            HorizontalLayoutGroup group = root.GetComponent<HorizontalLayoutGroup>();
            group.spacing = 8f;
            group.childAlignment = TextAnchor.MiddleLeft;
            group.childControlWidth = false;
            group.childControlHeight = false;

            HangarPaintColorPicker picker = root.AddComponent<HangarPaintColorPicker>();
            picker.BuildUi(root.transform);
            picker._onColorChanged = onChanged;
            picker.SetColor(initial, false);
            return picker;
        }

        private void BuildUi(Transform root)
        {
            GameObject svObj = new GameObject(
                "SvField",
                typeof(RectTransform),
                typeof(Image),
                typeof(SvDragHandler));
            svObj.transform.SetParent(root, false);
            _svRect = svObj.GetComponent<RectTransform>();
            // The SV field is sized 128 by 96, the same as MinPickerHeight by SvTextureHeight and
            // matching the SV texture's 128 by 96 pixels.
            _svRect.sizeDelta = new Vector2(MinPickerHeight, 96f);
            LayoutElement svLayout = svObj.AddComponent<LayoutElement>();
            svLayout.minWidth = MinPickerHeight;
            svLayout.preferredWidth = MinPickerHeight;
            svLayout.minHeight = 96f;
            svLayout.preferredHeight = 96f;
            _svImage = svObj.GetComponent<Image>();
            _svImage.raycastTarget = true;
            svObj.GetComponent<SvDragHandler>().Owner = this;

            GameObject hueObj = new GameObject(
                "HueStrip",
                typeof(RectTransform),
                typeof(Image),
                typeof(HueDragHandler));
            hueObj.transform.SetParent(root, false);
            _hueRect = hueObj.GetComponent<RectTransform>();
            _hueRect.sizeDelta = new Vector2(16f, 96f);
            LayoutElement hueLayout = hueObj.AddComponent<LayoutElement>();
            hueLayout.minWidth = 16f;
            hueLayout.preferredWidth = 16f;
            hueLayout.minHeight = 96f;
            hueLayout.preferredHeight = 96f;
            _hueImage = hueObj.GetComponent<Image>();
            _hueImage.raycastTarget = true;
            // The sprite rectangle covers the whole 16 by 96 shared hue texture.
            _hueImage.sprite = Sprite.Create(
                EnsureHueTexture(),
                new Rect(0f, 0f, 16f, 96f),
                new Vector2(0.5f, 0.5f));
            hueObj.GetComponent<HueDragHandler>().Owner = this;

            GameObject side = new GameObject(
                "SideColumn",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup));
            side.transform.SetParent(root, false);
            LayoutElement sideLayout = side.AddComponent<LayoutElement>();
            sideLayout.minWidth = 118f;
            sideLayout.preferredWidth = 118f;
            sideLayout.minHeight = 96f;
            sideLayout.preferredHeight = 96f;

            VerticalLayoutGroup sideGroup = side.GetComponent<VerticalLayoutGroup>();
            sideGroup.spacing = 4f;
            sideGroup.childAlignment = TextAnchor.UpperLeft;
            sideGroup.childControlWidth = true;
            sideGroup.childControlHeight = true;
            sideGroup.childForceExpandWidth = false;
            sideGroup.childForceExpandHeight = false;

            GameObject previewObj = new GameObject(
                "Preview",
                typeof(RectTransform),
                typeof(Image),
                typeof(LayoutElement));
            previewObj.transform.SetParent(side.transform, false);
            LayoutElement previewLayout = previewObj.GetComponent<LayoutElement>();
            previewLayout.minHeight = 32f;
            previewLayout.preferredHeight = 32f;
            _previewSwatch = previewObj.GetComponent<Image>();

            GameObject hexObj = new GameObject(
                "HexDisplay",
                typeof(RectTransform),
                typeof(Image),
                typeof(LayoutElement));
            hexObj.transform.SetParent(side.transform, false);
            Image hexBg = hexObj.GetComponent<Image>();
            hexBg.color = new Color(0.1f, 0.1f, 0.1f, 1f);
            LayoutElement hexLayout = hexObj.GetComponent<LayoutElement>();
            hexLayout.minHeight = 24f;
            hexLayout.preferredHeight = 24f;
            hexLayout.flexibleWidth = 1f;

            _hexLabel = ServiceUIHelper.CreateText(
                hexObj.transform,
                "#FFFFFF",
                13,
                Color.white);
            _hexLabel.alignment = TextAlignmentOptions.Center;
            _hexLabel.textWrappingMode = TextWrappingModes.NoWrap;
            RectTransform hexLabelRect = _hexLabel.rectTransform;
            hexLabelRect.anchorMin = Vector2.zero;
            hexLabelRect.anchorMax = Vector2.one;
            hexLabelRect.offsetMin = new Vector2(4f, 0f);
            hexLabelRect.offsetMax = new Vector2(-4f, 0f);

            GameObject actions = new GameObject(
                "HexActions",
                typeof(RectTransform),
                typeof(HorizontalLayoutGroup),
                typeof(LayoutElement));
            actions.transform.SetParent(side.transform, false);
            LayoutElement actionsLayout = actions.GetComponent<LayoutElement>();
            actionsLayout.minHeight = 24f;
            actionsLayout.preferredHeight = 24f;
            actionsLayout.flexibleWidth = 1f;

            HorizontalLayoutGroup actionsGroup = actions.GetComponent<HorizontalLayoutGroup>();
            actionsGroup.spacing = 4f;
            actionsGroup.childAlignment = TextAnchor.MiddleCenter;
            actionsGroup.childControlWidth = true;
            actionsGroup.childControlHeight = true;
            actionsGroup.childForceExpandWidth = true;
            actionsGroup.childForceExpandHeight = false;

            CreateSvgIconButton(
                actions.transform,
                "CopyHex",
                CopySvgPath,
                CopyHexToClipboard);
            CreateSvgIconButton(
                actions.transform,
                "PasteHex",
                PasteSvgPath,
                PasteHexFromClipboard);

            // Draws an SV square for the current hue right away; Create then redraws it once
            // SetColor has set the real hue.
            RefreshSvTexture();
        }

        /// <summary>
        /// Builds a button whose own Image is the tint target and an SVG child icon inset 6 pixels
        /// on each side. The icon is not a raycast target, so clicks land on the button's Image.
        /// </summary>
        private static Button CreateSvgIconButton(
            Transform parent,
            string name,
            string svgResourcePath,
            Action onClick)
        {
            GameObject buttonObj = new GameObject(
                name,
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(LayoutElement));
            buttonObj.transform.SetParent(parent, false);
            LayoutElement layout = buttonObj.GetComponent<LayoutElement>();
            layout.minHeight = 24f;
            layout.preferredHeight = 24f;
            layout.flexibleWidth = 1f;
            layout.minWidth = 24f;

            Image image = buttonObj.GetComponent<Image>();
            image.color = new Color(0.2f, 0.2f, 0.2f, 1f);
            Button button = buttonObj.GetComponent<Button>();
            button.targetGraphic = image;
            if (onClick != null)
            {
                // The lambda wraps the Action so that it can be passed as a UnityAction listener.
                button.onClick.AddListener(() => onClick());
            }

            GameObject iconObj = new GameObject(
                "Icon",
                typeof(RectTransform),
                typeof(SVGImage));
            iconObj.transform.SetParent(buttonObj.transform, false);
            SVGImage icon = iconObj.GetComponent<SVGImage>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            RectTransform iconRt = iconObj.GetComponent<RectTransform>();
            iconRt.anchorMin = Vector2.zero;
            iconRt.anchorMax = Vector2.one;
            iconRt.offsetMin = new Vector2(6f, 6f);
            iconRt.offsetMax = new Vector2(-6f, -6f);
            // FaSvgDisplay loads the SVG from svgResourcePath and draws it in white.
            FaSvgDisplay.Apply(icon, svgResourcePath, Color.white, false);

            return button;
        }

        /// <summary>
        /// Copies the label text, which UpdateHexField keeps in step with the current colour as "#"
        /// followed by six hex digits.
        /// </summary>
        private void CopyHexToClipboard()
        {
            if (_hexLabel == null)
            {
                return;
            }

            GUIUtility.systemCopyBuffer = _hexLabel.text;
        }

        /// <summary>
        /// If the clipboard text does not parse, nothing changes. A valid paste goes through
        /// SetColor with notify set, so listeners hear about it.
        /// </summary>
        private void PasteHexFromClipboard()
        {
            if (!TryParseHexField(GUIUtility.systemCopyBuffer, out Color color))
            {
                return;
            }

            SetColor(color, true);
        }

        /// <summary>
        /// Converts the colour to HSV and redraws the SV square, preview and hex label. The
        /// callback fires only when notify is true, and it receives GetColor(), the value rebuilt
        /// from HSV.
        /// </summary>
        public void SetColor(Color color, bool notify)
        {
            Color.RGBToHSV(color, out _hue, out _sat, out _val);
            _suppressCallbacks = true;
            RefreshSvTexture();
            UpdatePreview();
            UpdateHexField();
            _suppressCallbacks = false;
            if (notify)
            {
                _onColorChanged?.Invoke(GetColor());
            }
        }

        public Color GetColor()
        {
            return Color.HSVToRGB(_hue, _sat, _val);
        }

        /// <summary>
        /// localPoint is taken relative to the rect's pivot, and adding half the size assumes that
        /// pivot is centred. For example, with w = 128, local x = -64 gives x = 0 and saturation 0,
        /// while local x = 32 gives x = 96 and saturation 0.75. Value is 1 at the bottom edge and 0
        /// at the top, matching the texture rows.
        /// </summary>
        internal void PickSv(Vector2 localPoint)
        {
            if (_svRect == null)
            {
                return;
            }

            float w = _svRect.rect.width;
            float h = _svRect.rect.height;
            // Clamping keeps picks from outside the rect, while dragging, pinned to the nearest
            // edge.
            float x = Mathf.Clamp(localPoint.x + w * 0.5f, 0f, w);
            float y = Mathf.Clamp(localPoint.y + h * 0.5f, 0f, h);
            // The 0.001 guards prevent division by zero when the rect has not been laid out yet
            // and has zero size.
            _sat = w > 0.001f ? x / w : 0f;
            _val = h > 0.001f ? 1f - (y / h) : 1f;
            ApplyColorFromHsv(true);
        }

        /// <summary>
        /// Hue runs from 1 at the bottom of the strip to 0 at the top, matching EnsureHueTexture.
        /// For example, with h = 96, local y = 0 gives y = 48 and hue 0.5.
        /// </summary>
        internal void PickHue(Vector2 localPoint)
        {
            if (_hueRect == null)
            {
                return;
            }

            float h = _hueRect.rect.height;
            float y = Mathf.Clamp(localPoint.y + h * 0.5f, 0f, h);
            _hue = h > 0.001f ? 1f - (y / h) : 0f;
            // A hue change alters every pixel of the SV square, so it is redrawn before the
            // preview, label and callback are updated.
            RefreshSvTexture();
            ApplyColorFromHsv(true);
        }

        /// <summary>
        /// Saturation and value picks skip RefreshSvTexture, because the SV square depends only on
        /// hue.
        /// </summary>
        private void ApplyColorFromHsv(bool notify)
        {
            UpdatePreview();
            UpdateHexField();
            if (notify && !_suppressCallbacks)
            {
                _onColorChanged?.Invoke(GetColor());
            }
        }

        private void UpdateHexField()
        {
            if (_hexLabel == null)
            {
                return;
            }

            Color color = GetColor();
            int rgb = ModulePaintUtility.FromColor(color);
            // "X6" gives uppercase hex padded to six digits; for example, an rgb of 0x00FF80
            // displays as "#00FF80".
            _hexLabel.text = "#" + rgb.ToString("X6", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// color is set to white before any early return. A leading "#" is added when missing, so
        /// pasted text with or without one is accepted if ModuleColorCodec can parse it.
        /// </summary>
        private static bool TryParseHexField(string text, out Color color)
        {
            color = Color.white;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            if (!trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                trimmed = "#" + trimmed;
            }

            int parsed;
            if (!ModuleColorCodec.TryParseHex(trimmed, out parsed))
            {
                return false;
            }

            color = ModulePaintUtility.ToColor(parsed);
            return true;
        }

        private void UpdatePreview()
        {
            if (_previewSwatch != null)
            {
                _previewSwatch.color = GetColor();
            }
        }

        /// <summary>
        /// A new texture and sprite are built on every call, including each hue drag step, and the
        /// previous texture and sprite are released first.
        /// </summary>
        private void RefreshSvTexture()
        {
            if (_svImage == null)
            {
                return;
            }

            Sprite oldSprite = _svImage.sprite;
            if (oldSprite != null)
            {
                Texture2D oldTex = oldSprite.texture;
                _svImage.sprite = null;
                Destroy(oldSprite);
                if (oldTex != null)
                {
                    Destroy(oldTex);
                }
            }

            Texture2D tex = new Texture2D(SvTextureWidth, SvTextureHeight, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };

            // Texture row 0 is the bottom in Unity, so value runs from 1 at the bottom to 0 at the
            // top, with saturation 0 on the left and 1 on the right. Dividing by size minus one
            // makes the last row and column reach exactly 0 and 1.
            for (int y = 0; y < SvTextureHeight; y++)
            {
                float v = 1f - (y / (float)(SvTextureHeight - 1));
                for (int x = 0; x < SvTextureWidth; x++)
                {
                    float s = x / (float)(SvTextureWidth - 1);
                    tex.SetPixel(x, y, Color.HSVToRGB(_hue, s, v));
                }
            }

            tex.Apply();
            _svImage.sprite = Sprite.Create(
                tex,
                new Rect(0f, 0f, MinPickerHeight, SvTextureHeight),
                new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Built lazily on first use and then returned for every later call.
        /// </summary>
        private static Texture2D EnsureHueTexture()
        {
            if (_sharedHueTexture != null)
            {
                return _sharedHueTexture;
            }

            Texture2D tex = new Texture2D(HueTextureWidth, HueTextureHeight, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };

            // Each row holds one hue, from 1 at row 0 down to 0 at the top row; every pixel in a
            // row gets the same fully saturated, full-value colour.
            for (int y = 0; y < HueTextureHeight; y++)
            {
                float h = 1f - (y / (float)(HueTextureHeight - 1));
                Color c = Color.HSVToRGB(h, 1f, 1f);
                for (int x = 0; x < HueTextureWidth; x++)
                {
                    tex.SetPixel(x, y, c);
                }
            }

            tex.Apply();
            _sharedHueTexture = tex;
            return _sharedHueTexture;
        }

        /// <summary>
        /// Forwards pointer-down as well as drag events, so a plain click on the SV square picks a
        /// colour without needing any movement.
        /// </summary>
        private sealed class SvDragHandler : MonoBehaviour, IPointerDownHandler, IDragHandler
        {
            public HangarPaintColorPicker Owner;

            public void OnPointerDown(PointerEventData eventData)
            {
                Drag(eventData);
            }

            public void OnDrag(PointerEventData eventData)
            {
                Drag(eventData);
            }

            private void Drag(PointerEventData eventData)
            {
                if (Owner == null)
                {
                    return;
                }

                RectTransform rt = transform as RectTransform;
                if (rt == null)
                {
                    return;
                }

                Vector2 local;
                // The conversion uses the press camera, and its result is relative to this rect's
                // pivot, which is what PickSv expects. If the point cannot be mapped onto the
                // rect's plane, the event is ignored.
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                        rt,
                        eventData.position,
                        eventData.pressEventCamera,
                        out local))
                {
                    Owner.PickSv(local);
                }
            }
        }

        /// <summary>
        /// Same handling as SvDragHandler, but the mapped point is sent to PickHue.
        /// </summary>
        private sealed class HueDragHandler : MonoBehaviour, IPointerDownHandler, IDragHandler
        {
            public HangarPaintColorPicker Owner;

            public void OnPointerDown(PointerEventData eventData)
            {
                Drag(eventData);
            }

            public void OnDrag(PointerEventData eventData)
            {
                Drag(eventData);
            }

            private void Drag(PointerEventData eventData)
            {
                if (Owner == null)
                {
                    return;
                }

                RectTransform rt = transform as RectTransform;
                if (rt == null)
                {
                    return;
                }

                Vector2 local;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                        rt,
                        eventData.position,
                        eventData.pressEventCamera,
                        out local))
                {
                    Owner.PickHue(local);
                }
            }
        }
    }

    /// <summary>
    /// Session-only ship pose for Hangar ↔ Ship scene transitions.
    /// </summary>
    public static class HangarParkingPose
    {
        /// <summary>
        /// Held in static fields, the pose lives for the whole application session and survives
        /// scene changes. _hasPose guards against applying the default values.
        /// </summary>
        private static bool _hasPose;
        private static Vector3 _position;
        private static Quaternion _rotation;

        public static bool HasPose => _hasPose;

        /// <summary>
        /// A null ship leaves any earlier pose untouched.
        /// </summary>
        public static void CaptureFromShip(ShipController ship)
        {
            if (ship == null)
            {
                return;
            }

            Transform t = ship.transform;
            _position = t.position;
            _rotation = t.rotation;
            _hasPose = true;
        }

        /// <summary>
        /// Does nothing until a pose has been captured, or after Clear.
        /// </summary>
        public static void ApplyToShip(ShipController ship)
        {
            if (ship == null || !_hasPose)
            {
                return;
            }

            ship.transform.SetPositionAndRotation(_position, _rotation);
            // The Rigidbody's own position and rotation are set as well, so the next physics step
            // does not move the ship back to where it was.
            Rigidbody rb = ship.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = _position;
                rb.rotation = _rotation;
                // Zeroing both velocities stops the ship from keeping motion from before the
                // transition.
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Only the flag is reset. The stored position and rotation remain, but ApplyToShip will
        /// ignore them until the next capture.
        /// </summary>
        public static void Clear()
        {
            _hasPose = false;
        }
    }
}
