/*
 * Builds one on-screen item-details window for an item definition id and tears it down again. Show
 * looks the definition up in ItemDatabase and creates a canvas with a fixed-size panel. It then
 * lays out an icon column on the left, with name, mass and volume text to its right, an optional
 * deploy button, and a description card along the bottom. The canvas is kept in one static field,
 * so only one window exists at a time. Show calls Close first, and the title-bar close callback
 * and the deploy button also end in Close, which notifies ServiceUIHelper before destroying the
 * canvas.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Services.CityBuilder;
using VelteDor.Client.UI.Localization;
using VelteDor.Shared.Items;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Rounded window (same ServiceUIHelper style) opened from the context menu:
    /// shows a large icon, name, mass, volume and description, plus a Deploy
    /// button for the City-Building Service item.
    /// </summary>
    public static class ItemInfoUI
    {
        /// <summary>
        /// Fixed panel size in canvas units. The horizontal offsets below assume the 520 width: the
        /// 178 text column plus 328 of text width leaves a 14 margin on the right.
        /// </summary>
        private const float PanelWidth = 520f;
        private const float PanelHeight = 360f;

        /// <summary>
        /// Root canvas of the open window, or null when none is open; Close uses it to know what to
        /// notify about and destroy.
        /// </summary>
        private static GameObject _current;

        public static void Show(int definitionId)
        {
            // The earlier window closes before the id is checked, so an unknown id or an
            // uninitialised database still ends with no window open.
            Close();

            ItemDefinition def = ItemDatabase.IsInitialized ? ItemDatabase.GetItem(definitionId) : null;
            if (def == null)
                return;

            GameObject canvas = ServiceUIHelper.CreateCanvas("ItemInfoCanvas");
            _current = canvas;
            GameObject panel = ServiceUIHelper.CreatePanel(canvas.transform, "ItemInfoPanel",
                new Vector2(PanelWidth, PanelHeight), ServiceUIHelper.PanelColor);
            // ServiceUIHelper is told about the canvas here and again in Close, so every path that
            // removes the window must go through Close to keep the two calls paired.
            ServiceUIHelper.NotifyWindowOpened(canvas);

            // Rounded title bar in the shared window-chrome look.
            ServiceUIHelper.CreateWindowChrome(panel, def.Name, ServiceUIHelper.AccentColor, Close);
            // Height the layout reserves for the title bar; each top-anchored element below starts
            // a 14 margin under it, at y = -50.
            float chromeHeight = 36f;

            // Large icon, left side.
            GameObject iconObj = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconObj.transform.SetParent(panel.transform, false);
            RectTransform iconRect = iconObj.GetComponent<RectTransform>();
            // Top-left anchors and pivot make anchoredPosition a plain offset from the panel's
            // top-left corner, with negative y going down.
            iconRect.anchorMin = new Vector2(0f, 1f);
            iconRect.anchorMax = new Vector2(0f, 1f);
            iconRect.pivot = new Vector2(0f, 1f);
            iconRect.anchoredPosition = new Vector2(14f, -(chromeHeight + 14f));
            iconRect.sizeDelta = new Vector2(150f, 150f);
            Image iconImage = iconObj.GetComponent<Image>();
            iconImage.preserveAspect = true;
            iconImage.raycastTarget = false;
            // Without an InventoryManager the image is left with no sprite.
            if (InventoryManager.Instance != null)
                iconImage.sprite = InventoryManager.Instance.GetItemIcon(definitionId);

            TextMeshProUGUI nameText = ServiceUIHelper.CreateText(panel.transform, def.Name, 16, Color.white);
            nameText.alignment = TextAlignmentOptions.TopLeft;
            nameText.textWrappingMode = TextWrappingModes.Normal;
            RectTransform nameRect = nameText.rectTransform;
            nameRect.anchorMin = new Vector2(0f, 1f);
            nameRect.anchorMax = new Vector2(0f, 1f);
            nameRect.pivot = new Vector2(0f, 1f);
            // x = 178 is the icon's 14 left margin plus its 150 width plus a 14 gap.
            nameRect.anchoredPosition = new Vector2(178f, -(chromeHeight + 14f));
            nameRect.sizeDelta = new Vector2(328f, 44f);

            // Missing module stats, or a mass or volume of zero or less, become -1 and then show
            // the localised n/a text. Otherwise "0.##" keeps at most two decimals, so 12.5 shows
            // as "12.5" and 3.0 as "3".
            float mass = def.ModuleStats != null && def.ModuleStats.Mass > 0f ? def.ModuleStats.Mass : -1f;
            float volume = def.VolumePerUnit > 0 ? def.VolumePerUnit : -1f;
            string naValue = Loc.Get("item_info.na");
            string massStr = mass >= 0f ? mass.ToString("0.##") : naValue;
            string volumeStr = volume >= 0f ? volume.ToString("0.##") + " m³" : naValue;

            TextMeshProUGUI massText = ServiceUIHelper.CreateText(panel.transform,
                Loc.Get("item_info.mass") + " " + massStr, 13, Color.white);
            massText.alignment = TextAlignmentOptions.TopLeft;
            RectTransform massRect = massText.rectTransform;
            massRect.anchorMin = new Vector2(0f, 1f);
            massRect.anchorMax = new Vector2(0f, 1f);
            massRect.pivot = new Vector2(0f, 1f);
            // Mass sits 48 below the name's top (its 44 height plus 4), at y = -98; volume follows
            // 22 lower, at -120.
            massRect.anchoredPosition = new Vector2(178f, -(chromeHeight + 14f + 48f));
            massRect.sizeDelta = new Vector2(328f, 22f);

            TextMeshProUGUI volumeText = ServiceUIHelper.CreateText(panel.transform,
                Loc.Get("item_info.volume") + " " + volumeStr, 13, Color.white);
            volumeText.alignment = TextAlignmentOptions.TopLeft;
            RectTransform volumeRect = volumeText.rectTransform;
            volumeRect.anchorMin = new Vector2(0f, 1f);
            volumeRect.anchorMax = new Vector2(0f, 1f);
            volumeRect.pivot = new Vector2(0f, 1f);
            volumeRect.anchoredPosition = new Vector2(178f, -(chromeHeight + 14f + 70f));
            volumeRect.sizeDelta = new Vector2(328f, 22f);

            // The deploy button appears only for definition id 267 and only while
            // CityBuilderClient reports no city; it is placed at y = -154, below the volume line.
            if (definitionId == 267
                && !CityBuilderClient.HasCity)
            {
                GameObject deployBtn = ServiceUIHelper.CreateButton(panel.transform, "DeployBtn",
                    Loc.Get("city_builder.deploy"),
                    new Vector2(130f, 36f),
                    () =>
                    {
                        // The request is sent before Close, because Close destroys the canvas that
                        // holds this button.
                        CityBuilderClient.SendDeployRequest();
                        Close();
                    }).gameObject;
                RectTransform deployRect = deployBtn.GetComponent<RectTransform>();
                deployRect.anchorMin = new Vector2(0f, 1f);
                deployRect.anchorMax = new Vector2(0f, 1f);
                deployRect.pivot = new Vector2(0f, 1f);
                deployRect.anchoredPosition = new Vector2(178f, -(chromeHeight + 14f + 104f));
            }

            // Rounded inset card presenting the description, anchored to the bottom.
            GameObject descCard = new GameObject("DescriptionBg",
                typeof(RectTransform), typeof(Win11RoundedGraphic));
            descCard.transform.SetParent(panel.transform, false);
            Win11RoundedGraphic descCardImage = descCard.GetComponent<Win11RoundedGraphic>();
            descCardImage.color = new Color(1f, 1f, 1f, 0.04f);
            descCardImage.Radius = 6f;
            descCardImage.BorderWidth = 1f;
            descCardImage.BorderColor = Win11WindowChrome.BorderColor;
            descCardImage.raycastTarget = false;
            RectTransform descRect = descCard.GetComponent<RectTransform>();
            // With bottom-stretched anchors the width is the panel width minus 28 (14 each side)
            // and the height is 120. Raised 14 from the bottom edge, the card spans 14 to 134 up
            // from the bottom of the 360-high panel.
            descRect.anchorMin = new Vector2(0f, 0f);
            descRect.anchorMax = new Vector2(1f, 0f);
            descRect.pivot = new Vector2(0.5f, 0f);
            descRect.anchoredPosition = new Vector2(0f, 14f);
            descRect.sizeDelta = new Vector2(-28f, 120f);

            // Null, empty or whitespace-only descriptions fall back to the same n/a text used for
            // mass and volume.
            string description = string.IsNullOrWhiteSpace(def.Description)
                ? Loc.Get("item_info.na")
                : def.Description;
            TextMeshProUGUI descText = ServiceUIHelper.CreateText(descCard.transform, description, 13, Color.white);
            descText.alignment = TextAlignmentOptions.TopLeft;
            descText.textWrappingMode = TextWrappingModes.Normal;
            // Text that does not fit the card's 120 height, less 8 top and bottom insets, is cut
            // off rather than growing the card.
            descText.overflowMode = TextOverflowModes.Truncate;
            RectTransform descTextRect = descText.rectTransform;
            descTextRect.anchorMin = Vector2.zero;
            descTextRect.anchorMax = Vector2.one;
            descTextRect.offsetMin = new Vector2(10f, 8f);
            descTextRect.offsetMax = new Vector2(-10f, -8f);
        }

        /// <summary>
        /// Does nothing when no window is open, so repeated calls are harmless. Destroying the
        /// canvas removes the panel and all its children, and clearing the field lets the next Show
        /// start fresh.
        /// </summary>
        public static void Close()
        {
            if (_current == null)
                return;

            ServiceUIHelper.NotifyWindowClosed(_current);
            UnityEngine.Object.Destroy(_current);
            _current = null;
        }
    }
}
