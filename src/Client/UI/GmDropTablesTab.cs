/*
 * Builds a GM drop-table editor with two sides: a scrolling list of the server's tables on the
 * left, and a form on the right that has one input row per entry. Picking a table copies it into
 * `_editing`. Row inputs write back into that copy when editing ends. Save checks the copy and
 * sends it, while Delete sends only its id. A successful reply rebuilds the list from the tables
 * it carries and selects the edited table again by id, so the form shows the server's version. The
 * static helpers at the end place widgets at fixed pixel offsets, and the entity-template tab also
 * calls them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// GM tab: drop table editor. The server's drop tables are listed on the left; the selected (or
    /// a new) table is edited on the right — id, description, roll count and its entries (item,
    /// drop chance 0..1, quantity range, execution mode) — then saved or deleted through
    /// <see cref="GmDropDestructionClient"/>. Save and delete replies carry the full table list.
    /// </summary>
    public sealed class GmDropTablesTab
    {
        private const float ListWidth = 240f;
        /// <summary>
        /// The editor column starts 16 pixels right of the list, at x = 240 + 16 = 256.
        /// </summary>
        private const float EditorLeft = ListWidth + 16f;
        /// <summary>Leaves the developer window's 32-high status strip free.</summary>
        private const float BottomInset = 40f;

        private readonly Transform _parent;
        private readonly Action<string> _setStatus;
        /// <summary>
        /// This is the last table list the server sent. ApplyTables replaces it as a whole.
        /// </summary>
        private readonly List<DropTableDto> _tables = new List<DropTableDto>();
        private GameObject _listContent;
        private GameObject _entriesContent;
        private TMP_InputField _idField;
        private TMP_InputField _descriptionField;
        private TMP_InputField _rollsField;
        /// <summary>
        /// The form works on this detached copy. Entry rows write into its entry objects directly,
        /// so the objects in `_tables` change only through a server reply.
        /// </summary>
        private DropTableDto _editing;
        /// <summary>
        /// This is true for a blank table from New. It unlocks the id field and blocks Delete.
        /// </summary>
        private bool _isNew;

        public GameObject Panel { get; private set; }

        public GmDropTablesTab(Transform parent, Action<string> setStatus)
        {
            _parent = parent;
            _setStatus = setStatus;
            // Build ends with Edit(null), so once construction finishes, `_editing` holds a blank
            // table and is not null.
            Build();
        }

        public void OnTabShown()
        {
            // Each time the tab is shown, the list is fetched again and the table being edited is
            // selected again if it still exists.
            RefreshTables();
        }

        private void Build()
        {
            // CreateTabPanel returns the panel inactive, so the tab stays hidden until its owner
            // activates Panel.
            Panel = CreateTabPanel(_parent, "DropTablesTab");

            PlaceButton(Panel.transform, "Refresh", "Refresh", new Vector2(8f, -4f), new Vector2(80f, 26f), RefreshTables);
            PlaceButton(Panel.transform, "New", "New table", new Vector2(94f, -4f), new Vector2(90f, 26f), () => Edit(null));
            // The list is 240 wide from x = 8. It runs from 36 below the top, under the
            // Refresh/New strip, down to 40 above the bottom.
            _listContent = CreateList(Panel.transform, "TableList", 8f, ListWidth, 36f, BottomInset);

            _idField = PlaceInput(Panel.transform, "DropTableId", "Drop table id", new Vector2(EditorLeft, -4f), new Vector2(220f, 26f));
            _rollsField = PlaceInput(Panel.transform, "RollCount", "Rolls", new Vector2(EditorLeft + 226f, -4f), new Vector2(60f, 26f));
            _descriptionField = PlaceInput(Panel.transform, "Description", "Description", new Vector2(EditorLeft, -36f), new Vector2(440f, 26f));
            PlaceLabel(Panel.transform, "Item id        Chance (0-1)   Min     Max     Mode", new Vector2(EditorLeft, -66f), new Vector2(440f, 20f));
            // A width of 0 stretches the entries list to the right edge. Its top of 88 sits below
            // the column header, whose top is at 66 and whose height is 20. The extra 32 at the
            // bottom leaves room for the pinned button row.
            _entriesContent = CreateList(Panel.transform, "EntryList", EditorLeft, 0f, 88f, BottomInset + 32f);

            var add = PlaceButton(Panel.transform, "AddEntry", "Add entry", Vector2.zero, new Vector2(90f, 26f), AddEntry);
            // The three buttons sit on the line y = 40. Add spans 256–346, Save 352–432 and Delete
            // 438–518, which leaves 6-pixel gaps.
            PinBottomLeft(add, new Vector2(EditorLeft, BottomInset));
            var save = PlaceButton(Panel.transform, "Save", "Save", Vector2.zero, new Vector2(80f, 26f), Save);
            PinBottomLeft(save, new Vector2(EditorLeft + 96f, BottomInset));
            var delete = PlaceButton(Panel.transform, "Delete", "Delete", Vector2.zero, new Vector2(80f, 26f), Delete);
            PinBottomLeft(delete, new Vector2(EditorLeft + 182f, BottomInset));

            // This call must come after every field and list exists, because Edit writes to all of
            // them and renders the entries.
            Edit(null);
        }

        private void RefreshTables()
        {
            _setStatus("Loading drop tables…");
            GmDropDestructionClient.RequestDropTables(response =>
            {
                // The selection passes `_editing`'s id. A new table's id stays empty until Save,
                // so refreshing leaves an unsaved new table in the form. An existing table is
                // reloaded from the server, and any unsaved edits to it are replaced.
                if (!ReportFailure(response.Denied, response.Error))
                    ApplyTables(response.Tables, _editing?.DropTableId);
            });
        }

        private void ApplyTables(List<DropTableDto> tables, string selectId)
        {
            _tables.Clear();
            // A null table list leaves the list empty instead of failing.
            if (tables != null)
                _tables.AddRange(tables);

            // All old list buttons are removed before new ones are added, so the list always
            // matches `_tables`.
            foreach (Transform child in _listContent.transform)
                UnityEngine.Object.Destroy(child.gameObject);
            foreach (DropTableDto table in _tables)
            {
                DropTableDto captured = table;
                // For example, id "pirates" with description "Pirate loot" shows as "pirates —
                // Pirate loot". A blank description shows the id alone.
                string label = string.IsNullOrWhiteSpace(table.Description) ? table.DropTableId : table.DropTableId + " — " + table.Description;
                AddListButton(_listContent.transform, label, () => Edit(captured));
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(_listContent.GetComponent<RectTransform>());

            // The match ignores case, so "Pirates" selects "pirates" again. If no table matches,
            // the form keeps whatever it showed.
            DropTableDto selected = string.IsNullOrEmpty(selectId)
                ? null
                : _tables.Find(t => string.Equals(t.DropTableId, selectId, StringComparison.OrdinalIgnoreCase));
            if (selected != null)
                Edit(selected);
            _setStatus($"{_tables.Count} drop table(s).");
        }

        /// <summary>Edits a copy of <paramref name="table"/>, or a blank new table when null.</summary>
        private void Edit(DropTableDto table)
        {
            // This makes a deep copy: a new table object with new entry objects. A new table
            // starts with a roll count of 1 and no entries.
            _editing = new DropTableDto
            {
                DropTableId = table?.DropTableId ?? string.Empty,
                Description = table?.Description ?? string.Empty,
                RollCount = table != null ? table.RollCount : (byte)1,
                Entries = new List<DropTableEntryDto>()
            };
            if (table?.Entries != null)
            {
                foreach (DropTableEntryDto e in table.Entries)
                {
                    _editing.Entries.Add(new DropTableEntryDto
                    {
                        EntryId = e.EntryId,
                        ExecutionMode = e.ExecutionMode,
                        ItemId = e.ItemId,
                        DropChance = e.DropChance,
                        MinQuantity = e.MinQuantity,
                        MaxQuantity = e.MaxQuantity
                    });
                }
            }

            _idField.text = _editing.DropTableId;
            // An existing table keeps its id; only a new one can name it.
            _isNew = table == null;
            _idField.interactable = _isNew;
            _descriptionField.text = _editing.Description;
            // Invariant culture keeps the number format the same as the one ParseInt reads back.
            _rollsField.text = _editing.RollCount.ToString(CultureInfo.InvariantCulture);
            RenderEntries();
        }

        private void RenderEntries()
        {
            // Every row is rebuilt from `_editing.Entries`. Because each input is created fresh,
            // it shows the entry's current value.
            foreach (Transform child in _entriesContent.transform)
                UnityEngine.Object.Destroy(child.gameObject);

            foreach (DropTableEntryDto entry in _editing.Entries)
            {
                DropTableEntryDto e = entry;
                var row = CreateRow(_entriesContent.transform, "Entry");
                // Inputs commit when editing ends. Text that does not parse keeps the entry's
                // previous value, although the field still shows the typed text until the next
                // render.
                AddRowInput(row, e.ItemId.ToString(CultureInfo.InvariantCulture), 80f, v => e.ItemId = ParseInt(v, e.ItemId));
                // The chance shows with up to four decimals, so 0.25 shows as "0.25". Input is
                // clamped to 0..1: "1.5" stores 1, and "abc" keeps the old value.
                AddRowInput(row, e.DropChance.ToString("0.####", CultureInfo.InvariantCulture), 90f, v => e.DropChance = Mathf.Clamp01(ParseFloat(v, e.DropChance)));
                // Quantities below 0 are raised to 0. This row allows a min above the max, but
                // Save rejects it.
                AddRowInput(row, e.MinQuantity.ToString(CultureInfo.InvariantCulture), 56f, v => e.MinQuantity = Mathf.Max(0, ParseInt(v, e.MinQuantity)));
                AddRowInput(row, e.MaxQuantity.ToString(CultureInfo.InvariantCulture), 56f, v => e.MaxQuantity = Mathf.Max(0, ParseInt(v, e.MaxQuantity)));
                // A blank mode becomes "Loot", and any other text is stored trimmed.
                AddRowInput(row, e.ExecutionMode ?? "Loot", 70f, v => e.ExecutionMode = string.IsNullOrWhiteSpace(v) ? "Loot" : v.Trim());
                // The item name is looked up only while the rows are built. After the item id
                // changes, the label updates only when the rows are rebuilt, for example after Add
                // or Remove.
                ItemDefinition def = ItemDatabase.IsInitialized ? ItemDatabase.GetItem(e.ItemId) : null;
                var name = ServiceUIHelper.CreateText(row, def != null ? def.Name : "(unknown item)", 12, new Color(0.72f, 0.8f, 0.9f));
                // A flexible width of 1 lets the name label take the row width the fixed-width
                // inputs leave over.
                name.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                var remove = ServiceUIHelper.CreateButton(row, "Remove", "Remove", new Vector2(70f, 24f), () =>
                {
                    // Removal goes by object reference from the copy, and then the rows are
                    // rebuilt.
                    _editing.Entries.Remove(e);
                    RenderEntries();
                });
                remove.gameObject.AddComponent<LayoutElement>().preferredWidth = 70f;
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(_entriesContent.GetComponent<RectTransform>());
        }

        private void AddEntry()
        {
            // The new entry has item id 0, so Save refuses the table until an item id is entered.
            _editing.Entries.Add(new DropTableEntryDto { DropChance = 1f, MinQuantity = 1, MaxQuantity = 1 });
            RenderEntries();
        }

        private void Save()
        {
            string id = _idField.text?.Trim();
            if (string.IsNullOrEmpty(id))
            {
                _setStatus("A drop table needs an id.");
                return;
            }

            // The checks run before any field is written back, so a refused save leaves
            // `_editing`'s id, description and rolls as they were.
            foreach (DropTableEntryDto e in _editing.Entries)
            {
                // An item id of 0, or a min of 3 with a max of 2, refuses the whole save.
                if (e.ItemId <= 0 || e.MaxQuantity < e.MinQuantity)
                {
                    _setStatus("Every entry needs an item id and a max quantity not below its min.");
                    return;
                }
            }

            _editing.DropTableId = id;
            _editing.Description = _descriptionField.text?.Trim() ?? string.Empty;
            // The value is clamped to fit a byte and never to go below one roll. "0" gives 1,
            // "300" gives 255, and text that does not parse gives 1.
            _editing.RollCount = (byte)Mathf.Clamp(ParseInt(_rollsField.text, 1), 1, 255);
            _setStatus("Saving " + id + "…");
            // The reply handler selects the saved id again. For a table that was new, this runs
            // Edit on the server's copy, which clears `_isNew` and locks the id field.
            GmDropDestructionClient.SaveDropTable(_editing, response =>
            {
                // A failed reply leaves the list and the form untouched.
                if (ReportFailure(response.Denied, response.Error) || !response.Success)
                    return;
                ApplyTables(response.Tables, id);
                _setStatus("Saved drop table " + id + ".");
            });
        }

        private void Delete()
        {
            string id = _editing?.DropTableId;
            // A new table has no server copy, so it cannot be deleted.
            if (string.IsNullOrEmpty(id) || _isNew)
            {
                _setStatus("Select a saved drop table to delete.");
                return;
            }

            _setStatus("Deleting " + id + "…");
            GmDropDestructionClient.DeleteDropTable(id, response =>
            {
                if (ReportFailure(response.Denied, response.Error) || !response.Success)
                    return;
                // The form is cleared before the list is rebuilt. Because ApplyTables gets no id,
                // it selects nothing and the form stays blank.
                Edit(null);
                ApplyTables(response.Tables, null);
                _setStatus("Deleted drop table " + id + ".");
            });
        }

        /// <summary>Shows a denial or error and returns true when there was one.</summary>
        private bool ReportFailure(bool denied, string error)
        {
            // A denial takes precedence and uses the server's message if there is one. An error
            // without a denial still counts as a failure.
            if (denied)
            {
                _setStatus(string.IsNullOrEmpty(error) ? "Access denied." : error);
                return true;
            }
            if (!string.IsNullOrEmpty(error))
            {
                _setStatus(error);
                return true;
            }
            return false;
        }

        #region Shared GM tab helpers

        /// <summary>
        /// This trims first and uses invariant culture. Null, empty, non-numeric or out-of-range
        /// text returns the fallback.
        /// </summary>
        internal static int ParseInt(string text, int fallback) =>
            int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;

        /// <summary>
        /// Float style accepts a decimal point and an exponent but no thousands separator, so "0,5"
        /// returns the fallback.
        /// </summary>
        internal static float ParseFloat(string text, float fallback) =>
            float.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;

        /// <summary>A hidden panel filling the tab content area.</summary>
        internal static GameObject CreateTabPanel(Transform parent, string name)
        {
            var panel = new GameObject(name, typeof(RectTransform));
            panel.transform.SetParent(parent, false);
            var rect = panel.GetComponent<RectTransform>();
            // The anchors stretch from corner to corner and the offsets are zero, so the panel
            // exactly fills its parent.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            panel.SetActive(false);
            return panel;
        }

        /// <summary>Top-left anchored button; a negative y moves it down.</summary>
        internal static Button PlaceButton(Transform parent, string name, string label, Vector2 pos, Vector2 size, Action onClick)
        {
            var btn = ServiceUIHelper.CreateButton(parent, name, label, size, onClick);
            PinTopLeft(btn.GetComponent<RectTransform>(), pos, size);
            var txt = btn.GetComponentInChildren<TextMeshProUGUI>(true);
            // The label is set to 12 point only when the created button has a TextMeshPro child.
            if (txt != null) txt.fontSize = 12;
            return btn;
        }

        internal static TMP_InputField PlaceInput(Transform parent, string name, string placeholder, Vector2 pos, Vector2 size)
        {
            var go = ServiceUIHelper.CreateInputField(parent, name, placeholder);
            PinTopLeft(go.GetComponent<RectTransform>(), pos, size);
            return go.GetComponent<TMP_InputField>();
        }

        internal static TextMeshProUGUI PlaceLabel(Transform parent, string text, Vector2 pos, Vector2 size)
        {
            var label = ServiceUIHelper.CreateText(parent, text, 12, new Color(0.75f, 0.85f, 0.95f));
            label.textWrappingMode = TextWrappingModes.NoWrap;
            PinTopLeft(label.rectTransform, pos, size);
            return label;
        }

        internal static void PinTopLeft(RectTransform rect, Vector2 pos, Vector2 size)
        {
            // Anchors and pivot both sit at the top-left, so the position is measured from the
            // parent's top-left corner. Because the anchors coincide, sizeDelta is the exact size.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = pos;
            rect.sizeDelta = size;
        }

        internal static void PinBottomLeft(Button button, Vector2 pos)
        {
            var rect = button.GetComponent<RectTransform>();
            // Only the anchor and position change. The button keeps the size it was created with.
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.anchoredPosition = pos;
        }

        /// <summary>
        /// Scroll list from x = <paramref name="left"/>; a zero <paramref name="width"/> stretches
        /// it to the right edge. Returns the content, laid out vertically.
        /// </summary>
        internal static GameObject CreateList(Transform parent, string name, float left, float width, float top, float bottom)
        {
            var content = ServiceUIHelper.CreateScrollView(parent, name, new Vector2(width, 200f));
            // The object two levels above the returned content is the one placed on the panel.
            var root = content.transform.parent.parent.GetComponent<RectTransform>();
            root.anchorMin = Vector2.zero;
            // With a width, the x-anchors meet at the left edge and the rect spans left to left +
            // width. With a width of 0, it stretches to 8 pixels short of the right edge. In both
            // cases it fills vertically between the bottom and top insets.
            root.anchorMax = width > 0f ? new Vector2(0f, 1f) : Vector2.one;
            root.pivot = new Vector2(0f, 1f);
            root.offsetMin = new Vector2(left, bottom);
            root.offsetMax = width > 0f ? new Vector2(left + width, -top) : new Vector2(-8f, -top);

            var vlg = content.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 4;
            vlg.padding = new RectOffset(4, 4, 4, 4);
            // Heights come from each child's LayoutElement without extra stretching, while widths
            // fill the list.
            vlg.childControlHeight = true;
            vlg.childForceExpandHeight = false;
            vlg.childControlWidth = true;
            vlg.childForceExpandWidth = true;
            // Growing the content to its preferred height is what lets the scroll view scroll once
            // the rows overflow.
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return content;
        }

        internal static Button AddListButton(Transform list, string label, Action onClick)
        {
            // The width of 0 is overridden, because the list's layout group sets child widths. The
            // LayoutElement fixes the height at 26.
            var btn = ServiceUIHelper.CreateButton(list, "Item", label, new Vector2(0f, 26f), onClick);
            var le = btn.gameObject.AddComponent<LayoutElement>();
            le.minHeight = 26f;
            le.preferredHeight = 26f;
            var txt = btn.GetComponentInChildren<TextMeshProUGUI>(true);
            if (txt != null)
            {
                txt.fontSize = 12;
                txt.alignment = TextAlignmentOptions.MidlineLeft;
            }
            return btn;
        }

        /// <summary>A 28-high horizontal row for a list.</summary>
        internal static Transform CreateRow(Transform list, string name)
        {
            // The row's own LayoutElement fixes its height in the list at 28. Its children keep
            // their preferred widths and fill the height.
            var row = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(list, false);
            var le = row.GetComponent<LayoutElement>();
            le.minHeight = 28f;
            le.preferredHeight = 28f;
            var h = row.GetComponent<HorizontalLayoutGroup>();
            h.spacing = 6f;
            h.childAlignment = TextAnchor.MiddleLeft;
            h.childControlWidth = true;
            h.childForceExpandWidth = false;
            h.childControlHeight = true;
            h.childForceExpandHeight = true;
            return row.transform;
        }

        /// <summary>An input in a row; <paramref name="onCommit"/> gets the text when editing ends.</summary>
        internal static TMP_InputField AddRowInput(Transform row, string value, float width, Action<string> onCommit)
        {
            var go = ServiceUIHelper.CreateInputField(row, "Field", string.Empty);
            var le = go.AddComponent<LayoutElement>();
            le.preferredWidth = width;
            le.minWidth = width;
            var field = go.GetComponent<TMP_InputField>();
            field.text = value ?? string.Empty;
            // The handler gets the raw text only when editing ends, so a half-typed value is not
            // written into the entry.
            field.onEndEdit.AddListener(v => onCommit(v));
            return field;
        }

        #endregion
    }
}
