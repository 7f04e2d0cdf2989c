/*
 * Runs one shared loot window that persists across scene loads. Show builds it on first use,
 * resets it, and sends a contents request; OnContents then fills the list from the reply. Each
 * row's Take button and the Loot all button go through Loot, and a busy flag allows only one loot
 * request in flight at a time. OnLooted clears that flag, shows what was taken, rebuilds the list
 * from the remaining stacks and closes the window once nothing is left. SetStacks is the only
 * place rows are rebuilt and Loot all is enabled.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.UI.Tutorial;
using VelteDor.Shared.DropDestruction;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Loot box window, opened from the radar's loot button: asks the server for the box's stacks
    /// (<see cref="LootBoxInteractClient.RequestContents"/>), lists them with a Take button each,
    /// and offers Loot all (<see cref="LootBoxInteractClient.TryLoot"/>). The list follows the
    /// server's remaining stacks; an emptied box closes the window.
    /// </summary>
    public class LootBoxUI : MonoBehaviour
    {
        private const float WindowWidth = 420f;
        private const float WindowHeight = 420f;
        /// <summary>
        /// Height of each stack row. The icon is sized from it as 48 − 8 = 40 units square, and the
        /// label starts 48 + 6 = 54 units from the left.
        /// </summary>
        private const float RowHeight = 48f;

        /// <summary>
        /// The one window reused across opens: EnsureExists sets it and OnDestroy clears it.
        /// </summary>
        private static LootBoxUI _instance;

        /// <summary>
        /// Unity's overloaded null check also treats a destroyed instance or canvas as absent here.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._canvas != null && _instance._canvas.activeSelf;

        private GameObject _canvas;
        private Transform _listContent;
        private Button _lootAllButton;
        private TextMeshProUGUI _statusText;
        /// <summary>
        /// The box currently shown. OnContents drops replies for any other non-zero id, and a value
        /// of 0 or less makes Loot return without sending.
        /// </summary>
        private int _lootBoxEntityId;
        /// <summary>
        /// Starts at 1 and advances by one for every contents or loot request passed to
        /// LootBoxInteractClient.
        /// </summary>
        private uint _nextRequestId = 1;
        /// <summary>
        /// Set while a loot request is pending so that further clicks send nothing. OnLooted, Show
        /// and ResetForSession clear it.
        /// </summary>
        private bool _busy;

        public static void EnsureExists()
        {
            // Later calls reuse the existing window instead of building a second one.
            if (_instance != null) return;
            var go = new GameObject("LootBoxUI");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<LootBoxUI>();
            _instance.Build();
        }

        /// <summary>Opens the window for the given loot box and fetches its contents.</summary>
        public static void Show(int lootBoxEntityId)
        {
            EnsureExists();
            LootBoxUI ui = _instance;
            ui._lootBoxEntityId = lootBoxEntityId;
            // A loot reply still pending for the previous box no longer blocks looting this one.
            ui._busy = false;
            // Passing null removes the old rows and disables Loot all without adding the empty
            // note, which leaves the list blank until the reply arrives.
            ui.SetStacks(null);
            ui._statusText.text = "Opening…";
            ui._canvas.SetActive(true);
            ServiceUIHelper.NotifyWindowOpened(ui._canvas);

            // The post-increment sends the current id and advances the counter: the first open
            // sends 1 and leaves 2 for the next request.
            LootBoxInteractClient.RequestContents(lootBoxEntityId, ui._nextRequestId++, ui.OnContents);
        }

        /// <summary>Closes the window and drops any reply still pending from the last session.</summary>
        public static void ResetForSession()
        {
            // Runs even if the window was never built, so the client-side pending state is reset
            // either way.
            LootBoxInteractClient.ResetForSession();
            if (_instance == null) return;
            // With the id at 0, Loot returns early until Show assigns a new box.
            _instance._lootBoxEntityId = 0;
            _instance._busy = false;
            _instance.Close();
        }

        /// <summary>The Loot all button (its background and rect), while the window is open.</summary>
        public static bool TryGetLootAllButtonVisuals(out Graphic graphic, out RectTransform rect)
        {
            graphic = null;
            rect = null;
            // Also fails while the button is inactive in the hierarchy, so callers get no rect for
            // a hidden button.
            if (!IsOpen || _instance._lootAllButton == null || !_instance._lootAllButton.gameObject.activeInHierarchy)
                return false;
            graphic = _instance._lootAllButton.targetGraphic;
            rect = _instance._lootAllButton.GetComponent<RectTransform>();
            return graphic != null && rect != null;
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the static field, so destroying a stray copy
            // leaves the live window reachable.
            if (_instance == this)
                _instance = null;
        }

        private void Close()
        {
            // A second Close on a window that is already hidden sends no further
            // NotifyWindowClosed.
            if (_canvas == null || !_canvas.activeSelf) return;
            _canvas.SetActive(false);
            ServiceUIHelper.NotifyWindowClosed(_canvas);
        }

        private void Build()
        {
            ServiceUIHelper.EnsureEventSystem();
            _canvas = ServiceUIHelper.CreateCanvas("LootBoxCanvas");
            // As a child of the DontDestroyOnLoad object, the canvas survives scene loads along
            // with it.
            _canvas.transform.SetParent(transform, false);

            GameObject panel = ServiceUIHelper.CreatePanel(_canvas.transform, "LootBoxPanel",
                new Vector2(WindowWidth, WindowHeight), ServiceUIHelper.PanelColor);
            Outline outline = panel.AddComponent<Outline>();
            outline.effectColor = ServiceUIHelper.PanelOutline;
            outline.effectDistance = new Vector2(2f, -2f);
            ServiceUIHelper.CreateWindowChrome(panel, "LOOT BOX", ServiceUIHelper.AccentColor, Close);

            GameObject list = ServiceUIHelper.CreateScrollView(panel.transform, "Contents", Vector2.zero);
            _listContent = list.transform;
            // The returned object serves as the list content. Its grandparent is the rect that is
            // stretched here over the panel.
            RectTransform scrollRect = list.transform.parent.parent.GetComponent<RectTransform>();
            scrollRect.anchorMin = Vector2.zero;
            scrollRect.anchorMax = Vector2.one;
            // The bottom inset of 86 keeps the list above the Loot all button, which ends 40 + 38
            // = 78 units up. The top inset clears the title bar by 10.
            scrollRect.offsetMin = new Vector2(10f, 86f);
            scrollRect.offsetMax = new Vector2(-10f, -(ServiceUIHelper.TitleBarHeight + 10f));
            VerticalLayoutGroup layout = list.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.padding = new RectOffset(4, 4, 4, 4);
            layout.childControlWidth = true;
            // Each row's height comes from its LayoutElement. The size fitter then grows the
            // content to the rows' total height so the view can scroll.
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fitter = list.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _lootAllButton = ServiceUIHelper.CreateButton(panel.transform, "LootAllButton", "Loot all", new Vector2(160f, 38f), OnLootAllPressed);
            RectTransform lootAllRect = _lootAllButton.GetComponent<RectTransform>();
            lootAllRect.anchorMin = new Vector2(0.5f, 0f);
            lootAllRect.anchorMax = new Vector2(0.5f, 0f);
            lootAllRect.pivot = new Vector2(0.5f, 0f);
            lootAllRect.anchoredPosition = new Vector2(0f, 40f);
            // Multiplying by 0.7 darkens the accent's RGB channels and keeps its alpha at full.
            _lootAllButton.GetComponent<Image>().color = ServiceUIHelper.AccentColor * new Color(0.7f, 0.7f, 0.7f, 1f);

            _statusText = ServiceUIHelper.CreateText(panel.transform, string.Empty, 13, new Color(0.8f, 0.85f, 0.9f, 1f));
            _statusText.gameObject.name = "Status";
            _statusText.alignment = TextAlignmentOptions.Center;
            RectTransform statusRect = _statusText.rectTransform;
            statusRect.anchorMin = new Vector2(0f, 0f);
            statusRect.anchorMax = new Vector2(1f, 0f);
            statusRect.pivot = new Vector2(0.5f, 0f);
            // The status line sits 10 units above the panel's bottom edge, below Loot all, with a
            // 10-unit margin on each side.
            statusRect.anchoredPosition = new Vector2(0f, 10f);
            statusRect.sizeDelta = new Vector2(-20f, 24f);

            // Built hidden; Show activates it.
            _canvas.SetActive(false);
        }

        private void OnContents(LootBoxContentsGetResponse response)
        {
            // A reply for a box that is no longer shown is ignored.
            if (response == null || !IsOpen || (response.LootBoxEntityId != 0 && response.LootBoxEntityId != _lootBoxEntityId))
                return;
            if (!response.Success)
            {
                // The server's error text is shown when present; otherwise a generic line is.
                _statusText.text = string.IsNullOrEmpty(response.Error) ? "The loot box could not be opened." : response.Error;
                return;
            }
            _statusText.text = string.Empty;
            // A successful reply with null Contents leaves the list blank and Loot all disabled.
            SetStacks(response.Contents);
        }

        private void OnLootAllPressed()
        {
            TutorialManager.NotifyLootAllClicked();
            // −1 is passed as the stack index because Loot all is true.
            Loot(true, -1);
        }

        private void Loot(bool lootAll, int stackIndex)
        {
            // Returns while a loot request is pending or when no box is set.
            if (_busy || _lootBoxEntityId <= 0) return;
            _busy = true;
            _statusText.text = "Looting…";
            LootBoxInteractClient.TryLoot(_lootBoxEntityId, lootAll, stackIndex, _nextRequestId++, OnLooted);
        }

        private void OnLooted(LootBoxInteractResponse response)
        {
            // Cleared before any other check, so a null, failed or late reply still lets the next
            // click through.
            _busy = false;
            if (response == null || !IsOpen) return;
            if (!response.Success)
            {
                _statusText.text = string.IsNullOrEmpty(response.Error) ? "Could not loot." : response.Error;
                return;
            }

            // If the item database is not initialized, two stacks read as "Looted Item 7  ×1,200,
            // Item 9  ×3".
            _statusText.text = response.LootedStacks == null || response.LootedStacks.Length == 0
                ? string.Empty
                : "Looted " + string.Join(", ", response.LootedStacks.Select(StackLabel));
            // The list is rebuilt first. A null or empty RemainingStacks then closes the window.
            SetStacks(response.RemainingStacks);
            if (response.RemainingStacks == null || response.RemainingStacks.Length == 0)
                Close();
        }

        private void SetStacks(LootItemStack[] stacks)
        {
            // Every existing row, including the empty note, is destroyed before the new content is
            // added.
            for (int i = _listContent.childCount - 1; i >= 0; i--)
                Destroy(_listContent.GetChild(i).gameObject);
            // Loot all is enabled whenever the array has entries, even if every entry is null.
            _lootAllButton.interactable = stacks != null && stacks.Length > 0;
            if (stacks == null) return;

            if (stacks.Length == 0)
            {
                TextMeshProUGUI note = ServiceUIHelper.CreateText(_listContent, "The loot box is empty.", 14, new Color(0.7f, 0.75f, 0.8f, 1f));
                note.alignment = TextAlignmentOptions.Center;
                note.gameObject.AddComponent<LayoutElement>().preferredHeight = RowHeight;
                return;
            }

            for (int i = 0; i < stacks.Length; i++)
            {
                // Null entries are skipped but i still advances, so each row keeps its stack's
                // position in the server's array.
                if (stacks[i] == null) continue;
                CreateRow(stacks[i], i);
            }
        }

        private static string StackLabel(LootItemStack stack)
        {
            // Falls back to "Item <id>" when the database is not initialized or has no definition
            // for the id.
            ItemDefinition def = ItemDatabase.IsInitialized ? ItemDatabase.GetItem(stack.DefinitionId) : null;
            string name = def != null ? def.Name : $"Item {stack.DefinitionId}";
            // N0 groups thousands with no decimals, so 1200 units show as ×1,200 in the current
            // culture's format.
            return $"{name}  ×{stack.Units:N0}";
        }

        private void CreateRow(LootItemStack stack, int index)
        {
            var row = new GameObject("Stack_" + index, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            row.transform.SetParent(_listContent, false);
            row.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.04f);
            LayoutElement layout = row.GetComponent<LayoutElement>();
            layout.preferredHeight = RowHeight;
            layout.minHeight = RowHeight;

            var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(row.transform, false);
            RectTransform iconRect = icon.GetComponent<RectTransform>();
            iconRect.anchorMin = new Vector2(0f, 0.5f);
            iconRect.anchorMax = new Vector2(0f, 0.5f);
            iconRect.pivot = new Vector2(0f, 0.5f);
            iconRect.anchoredPosition = new Vector2(6f, 0f);
            iconRect.sizeDelta = new Vector2(RowHeight - 8f, RowHeight - 8f);
            Image iconImage = icon.GetComponent<Image>();
            iconImage.preserveAspect = true;
            iconImage.raycastTarget = false;
            // No icon is applied when InventoryManager has no instance.
            InventoryManager.Instance?.ApplyItemIcon(iconImage, stack.DefinitionId);

            TextMeshProUGUI label = ServiceUIHelper.CreateText(row.transform, StackLabel(stack), 14, Color.white);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            // The label begins past the 6-unit gap and 40-unit icon. It stops 96 units short of
            // the right edge, clearing the 80-wide Take button placed 8 units in (88 in total).
            label.rectTransform.offsetMin = new Vector2(RowHeight + 6f, 0f);
            label.rectTransform.offsetMax = new Vector2(-96f, 0f);

            int stackIndex = index;
            // Take sends only this stack, identified by its position in the array the server sent.
            Button take = ServiceUIHelper.CreateButton(row.transform, "TakeButton", "Take", new Vector2(80f, RowHeight - 12f), () => Loot(false, stackIndex));
            RectTransform takeRect = take.GetComponent<RectTransform>();
            takeRect.anchorMin = new Vector2(1f, 0.5f);
            takeRect.anchorMax = new Vector2(1f, 0.5f);
            takeRect.pivot = new Vector2(1f, 0.5f);
            takeRect.anchoredPosition = new Vector2(-8f, 0f);
        }
    }
}
