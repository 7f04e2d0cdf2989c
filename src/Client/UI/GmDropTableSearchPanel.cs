/*
 * Adds a labelled dropdown for choosing a drop table, with a description line for the chosen entry
 * below it. BuildInLayout creates the controls, SetTables supplies the list, and SelectById or
 * ClearSelection set the choice from code. Each of these rebuilds the options, where the first
 * entry always means no table and table i appears at index i + 1. The user's choice is kept in
 * _selected and read back through SelectedDropTableId.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using VelteDor.Client.Auth;
using VelteDor.Client.Networking;
using VelteDor.Client.UI.Icons;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Drop table dropdown for GM entity editing. Lists the supplied drop tables
    /// and exposes the selected entry.
    /// </summary>
    public sealed class GmDropTableSearchPanel
    {
        private const string AngleDownSvg = "FontAwesome/svg/solid/angle-down-solid-full";

        private TMP_Dropdown _dropdown;
        private TextMeshProUGUI _selectedDesc;
        /// <summary>
        /// Null means no drop table is chosen, and SelectedDropTableId then returns an empty
        /// string.
        /// </summary>
        private DropTableDto _selected;
        private readonly List<DropTableDto> _tables = new List<DropTableDto>();

        /// <summary>Drop table id from Set Drop Table dropdown, or empty when none selected.</summary>
        public string SelectedDropTableId => _selected?.DropTableId ?? string.Empty;

        /// <summary>
        /// This must run before the dropdown can show anything. Until then, SetTables and
        /// SelectById still store tables and the selection, but RebuildOptions returns early.
        /// </summary>
        public void BuildInLayout(Transform parent)
        {
            var root = new GameObject("DropTablePicker", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            LayoutElement rootLayout = root.AddComponent<LayoutElement>();
            rootLayout.flexibleWidth = 1f;
            rootLayout.minHeight = 54f;
            rootLayout.preferredHeight = 54f;

            var column = root.AddComponent<VerticalLayoutGroup>();
            column.spacing = 4f;
            column.childControlWidth = true;
            column.childForceExpandWidth = true;
            column.childControlHeight = true;
            column.childForceExpandHeight = false;

            TextMeshProUGUI label = ServiceUIHelper.CreateText(
                root.transform,
                "Set Drop Table",
                13,
                Color.white);
            label.gameObject.name = "LblDropTable";
            label.raycastTarget = false;
            SetPreferredHeight(label.gameObject, 20f);

            _dropdown = CreateDropdown(root.transform);

            _selectedDesc = ServiceUIHelper.CreateText(
                root.transform,
                string.Empty,
                13,
                new Color(0.75f, 0.85f, 0.95f, 1f));
            _selectedDesc.gameObject.name = "SelectedDropTableDesc";
            ConfigureSelectedDescription();
            SetPreferredHeight(_selectedDesc.gameObject, 32f);
        }

        /// <summary>
        /// Starts from TMP's default dropdown and restyles it. It looks up children by the default
        /// hierarchy paths, and each lookup is null-checked, so a missing child just keeps its
        /// default look.
        /// </summary>
        private TMP_Dropdown CreateDropdown(Transform parent)
        {
            GameObject root = TMP_DefaultControls.CreateDropdown(new TMP_DefaultControls.Resources());
            root.name = "DropTableDropdown";
            root.transform.SetParent(parent, false);

            Image rootImage = root.GetComponent<Image>();
            if (rootImage != null)
            {
                rootImage.color = new Color(0.12f, 0.14f, 0.18f, 1f);
            }

            TMP_Dropdown dropdown = root.GetComponent<TMP_Dropdown>();
            if (dropdown.captionText != null)
            {
                dropdown.captionText.fontSize = 13f;
                dropdown.captionText.alignment = TextAlignmentOptions.MidlineLeft;
                dropdown.captionText.color = Color.white;
            }

            var arrow = root.transform.Find("Arrow") as RectTransform;
            Image arrowImage = arrow != null ? arrow.GetComponent<Image>() : null;
            if (arrowImage != null)
            {
                FaSvgDisplay.ApplyWhiteImage(arrowImage, AngleDownSvg);
                arrowImage.color = new Color(0.75f, 0.85f, 0.95f, 1f);
                arrow.sizeDelta = new Vector2(14f, 14f);
            }

            Transform labelTransform = root.transform.Find("Template/Viewport/Content/Item/Item Label");
            var popupLabel = labelTransform != null ? labelTransform.GetComponent<TextMeshProUGUI>() : null;
            if (popupLabel != null)
            {
                popupLabel.color = Color.white;
            }

            Transform template = root.transform.Find("Template");
            if (template != null && template.GetComponent<Image>() != null)
            {
                UIPanelBackground.Attach(template.gameObject,
                    UIPanelBackground.PanelRole.Active);
            }

            Transform itemBg = root.transform.Find("Template/Viewport/Content/Item/Item Background");
            if (itemBg != null)
            {
                UIPanelBackground.Attach(itemBg.gameObject, UIPanelBackground.PanelRole.Active);
            }

            dropdown.onValueChanged.AddListener(OnDropdownValueChanged);

            LayoutElement layout = root.AddComponent<LayoutElement>();
            layout.flexibleWidth = 1f;
            layout.minHeight = 26f;
            layout.preferredHeight = 26f;

            return dropdown;
        }

        private void ConfigureSelectedDescription()
        {
            if (_selectedDesc == null)
            {
                return;
            }

            _selectedDesc.fontSize = 13f;
            _selectedDesc.color = new Color(0.75f, 0.85f, 0.95f, 1f);
            _selectedDesc.textWrappingMode = TextWrappingModes.Normal;
            _selectedDesc.raycastTarget = false;
        }

        private static void SetPreferredHeight(GameObject go, float height)
        {
            LayoutElement layout = go.GetComponent<LayoutElement>();
            if (layout == null)
            {
                layout = go.AddComponent<LayoutElement>();
            }

            layout.preferredHeight = height;
            layout.minHeight = height;
        }

        /// <summary>
        /// A null list is treated as empty. The current selection is kept as it is.
        /// </summary>
        public void SetTables(IReadOnlyList<DropTableDto> tables)
        {
            _tables.Clear();
            if (tables != null)
            {
                _tables.AddRange(tables);
            }

            RebuildOptions();
        }

        /// <summary>
        /// The id is trimmed and matched without regard to case. A blank id, or one not found in
        /// the current tables, clears the selection.
        /// </summary>
        public void SelectById(string dropTableId)
        {
            _selected = string.IsNullOrWhiteSpace(dropTableId)
                ? null
                : _tables.Find(t => string.Equals(t.DropTableId, dropTableId.Trim(), System.StringComparison.OrdinalIgnoreCase));
            RebuildOptions();
        }

        public void ClearSelection()
        {
            _selected = null;
            RebuildOptions();
        }

        /// <summary>
        /// The listener is removed while the options are replaced, so rebuilding never counts as a
        /// user pick. It is added back once the shown value is set.
        /// </summary>
        private void RebuildOptions()
        {
            if (_dropdown == null)
            {
                return;
            }

            _dropdown.onValueChanged.RemoveListener(OnDropdownValueChanged);
            _dropdown.ClearOptions();

            var options = new List<string> { "(No drop table)" };
            foreach (DropTableDto table in _tables)
            {
                // Each option shows the trimmed description. If that is blank it shows the table
                // id, and "(No description)" only when the id is null.
                options.Add(!string.IsNullOrWhiteSpace(table.Description)
                    ? table.Description.Trim()
                    : table.DropTableId ?? "(No description)");
            }

            _dropdown.AddOptions(options);

            int selectedIndex = 0;
            if (_selected != null)
            {
                // The selected table is looked up by id without regard to case and shifted by one
                // to skip the "(No drop table)" entry. For example, with tables [A, B] and B
                // selected, index 2 is shown. A selection that is not in the list shows index 0.
                int tableIndex = _tables.FindIndex(t =>
                    string.Equals(t.DropTableId, _selected.DropTableId, System.StringComparison.OrdinalIgnoreCase));
                if (tableIndex >= 0)
                {
                    selectedIndex = tableIndex + 1;
                }
            }

            _dropdown.SetValueWithoutNotify(selectedIndex);
            _dropdown.RefreshShownValue();
            _dropdown.onValueChanged.AddListener(OnDropdownValueChanged);
            RefreshSelectedDescription();
        }

        /// <summary>
        /// Index 0, or any index past the end, clears the selection. Otherwise, index i picks table
        /// i - 1.
        /// </summary>
        private void OnDropdownValueChanged(int index)
        {
            _selected = index <= 0 || index - 1 >= _tables.Count
                ? null
                : _tables[index - 1];
            RefreshSelectedDescription();
        }

        private void RefreshSelectedDescription()
        {
            if (_selectedDesc == null)
            {
                return;
            }

            // The description line shows the selected table's trimmed description, or nothing when
            // there is no selection or no description.
            _selectedDesc.text = _selected == null
                ? string.Empty
                : _selected.Description?.Trim() ?? string.Empty;
        }
    }
}
