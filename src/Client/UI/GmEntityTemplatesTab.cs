/*
 * Builds the GM entity-template editor: a template list on the left, and a scrolling form on the
 * right that holds a drop-table picker and a stat-override grid. Below it, a bottom row holds
 * Save, Delete and Spawn with inputs for life and respawn minutes. There is no kept copy of the
 * template here: the form fields are the state, and ReadForm builds a new object from them for
 * each save. Save and delete replies carry the full template list, and ApplyTemplates uses it to
 * rebuild the list and refill the form. Deleting first opens a confirmation panel on the canvas.
 * Spawning needs a template picked from the list and a local ship.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// GM tab: entity template editor. Templates are listed on the left; the selected (or a new)
    /// template is edited on the right — id, name, description, behaviour, combat style, ammunition
    /// ids, ship DNA, drop table (<see cref="GmDropTableSearchPanel"/>) and stat overrides
    /// (<see cref="GmEntityStatsTablePanel"/>) — then saved, deleted, or spawned in front of the
    /// player's ship through <see cref="GmEntitySpawnClient"/>.
    /// </summary>
    public sealed class GmEntityTemplatesTab
    {
        private const float ListWidth = 220f;
        /// <summary>
        /// The editor column starts at x = 220 + 16 = 236.
        /// </summary>
        private const float EditorLeft = ListWidth + 16f;
        private const float BottomInset = 40f;
        /// <summary>Spawns land this far ahead of the player's ship.</summary>
        private const float SpawnDistance = 60f;

        private readonly Transform _parent;
        /// <summary>
        /// The confirmation prompt is parented here, not to the tab panel.
        /// </summary>
        private readonly Transform _canvas;
        private readonly Action<string> _setStatus;
        private readonly List<EntityTemplateDto> _templates = new List<EntityTemplateDto>();
        /// <summary>
        /// The picker and the stats grid belong to this tab and are built into the form in Build.
        /// </summary>
        private readonly GmDropTableSearchPanel _dropTablePicker = new GmDropTableSearchPanel();
        private readonly GmEntityStatsTablePanel _stats = new GmEntityStatsTablePanel();
        private GameObject _listContent;
        private TMP_InputField _idField, _nameField, _descriptionField, _behaviorField, _combatStyleField, _ammoField, _dnaField;
        private TMP_InputField _lifeField, _respawnField;
        /// <summary>
        /// This is set while a confirmation prompt is open, and a second prompt is refused while it
        /// is.
        /// </summary>
        private GameObject _confirmDelete;
        private bool _isNew = true;
        /// <summary>The edited template's drop table, re-selected once the picker has its tables.</summary>
        private string _editingDropTableId;

        public GameObject Panel { get; private set; }

        public GmEntityTemplatesTab(Transform parent, Transform canvas, Action<string> setStatus)
        {
            _parent = parent;
            _canvas = canvas;
            _setStatus = setStatus;
            Build();
        }

        /// <summary>Reloads the templates and the drop tables the picker offers.</summary>
        public void OnTabShown()
        {
            // The two requests run on their own, and neither handler depends on the other replying
            // first.
            RefreshTemplates();
            GmDropDestructionClient.RequestDropTables(response =>
            {
                // A failed drop-table load is ignored here and leaves the status line to the
                // template refresh.
                if (response.Denied || !string.IsNullOrEmpty(response.Error))
                    return;
                _dropTablePicker.SetTables(response.Tables);
                // A template may have been loaded before the picker had its tables, so its drop
                // table is selected again once they arrive.
                if (!string.IsNullOrWhiteSpace(_editingDropTableId))
                    _dropTablePicker.SelectById(_editingDropTableId);
            });
            _stats.EnsureRendered();
        }

        private void Build()
        {
            Panel = GmDropTablesTab.CreateTabPanel(_parent, "EntityTemplatesTab");
            Transform p = Panel.transform;

            GmDropTablesTab.PlaceButton(p, "Refresh", "Refresh", new Vector2(8f, -4f), new Vector2(80f, 26f), RefreshTemplates);
            GmDropTablesTab.PlaceButton(p, "New", "New", new Vector2(94f, -4f), new Vector2(70f, 26f), () => Edit(null));
            // The list is 220 wide from x = 8, and runs from 36 below the top to 40 above the
            // bottom.
            _listContent = GmDropTablesTab.CreateList(p, "TemplateList", 8f, ListWidth, 36f, BottomInset);

            // The editor is one scrolling column, so the stats grid can take the space it needs.
            var form = GmDropTablesTab.CreateList(p, "TemplateForm", EditorLeft, 0f, 4f, BottomInset + 32f);
            // The form's vertical layout stacks its children in the order they are created, so
            // these calls set the order from top to bottom.
            _idField = AddFormInput(form.transform, "Template id");
            _nameField = AddFormInput(form.transform, "Name");
            _descriptionField = AddFormInput(form.transform, "Description");
            _behaviorField = AddFormInput(form.transform, "Behavior (e.g. Defensive)");
            _combatStyleField = AddFormInput(form.transform, "Combat style (e.g. FullLaser)");
            _ammoField = AddFormInput(form.transform, "Ammunition item ids, comma separated");
            _dnaField = AddFormInput(form.transform, "Ship DNA");
            var dnaRow = GmDropTablesTab.CreateRow(form.transform, "DnaActions");
            AddRowButton(dnaRow, "Use my ship", UseMyShip);
            // The DNA field is read when the button is clicked, so typed or pasted DNA is used.
            AddRowButton(dnaRow, "Stats from DNA", () => _stats.LoadFromDna(_dnaField.text));
            // The picker and the stats grid are added last, so they appear below the DNA buttons.
            _dropTablePicker.BuildInLayout(form.transform);
            _stats.Build(form.transform);

            var save = GmDropTablesTab.PlaceButton(p, "Save", "Save", Vector2.zero, new Vector2(80f, 26f), Save);
            // The bottom row sits on y = 40. Save spans 236–316, Delete 322–402, Spawn 436–536,
            // Life 542–612 and Respawn from 618.
            GmDropTablesTab.PinBottomLeft(save, new Vector2(EditorLeft, BottomInset));
            var delete = GmDropTablesTab.PlaceButton(p, "Delete", "Delete", Vector2.zero, new Vector2(80f, 26f), AskDelete);
            GmDropTablesTab.PinBottomLeft(delete, new Vector2(EditorLeft + 86f, BottomInset));
            var spawn = GmDropTablesTab.PlaceButton(p, "Spawn", "Spawn ahead", Vector2.zero, new Vector2(100f, 26f), Spawn);
            GmDropTablesTab.PinBottomLeft(spawn, new Vector2(EditorLeft + 200f, BottomInset));
            _lifeField = GmDropTablesTab.PlaceInput(p, "LifeMinutes", "Life min", Vector2.zero, new Vector2(70f, 26f));
            PinBottomLeft(_lifeField.GetComponent<RectTransform>(), new Vector2(EditorLeft + 306f, BottomInset));
            _respawnField = GmDropTablesTab.PlaceInput(p, "RespawnMinutes", "Respawn min", Vector2.zero, new Vector2(84f, 26f));
            PinBottomLeft(_respawnField.GetComponent<RectTransform>(), new Vector2(EditorLeft + 382f, BottomInset));

            // The form starts blank with the default behaviour and combat style, and `_isNew` is
            // true.
            Edit(null);
        }

        private static TMP_InputField AddFormInput(Transform form, string placeholder)
        {
            // The placeholder also serves as the object name.
            var go = ServiceUIHelper.CreateInputField(form, placeholder, placeholder);
            var le = go.AddComponent<LayoutElement>();
            // The LayoutElement fixes the height, because the form's layout group controls child
            // heights.
            le.minHeight = 26f;
            le.preferredHeight = 26f;
            return go.GetComponent<TMP_InputField>();
        }

        private static void AddRowButton(Transform row, string label, Action onClick)
        {
            var btn = ServiceUIHelper.CreateButton(row, label, label, new Vector2(120f, 26f), onClick);
            btn.gameObject.AddComponent<LayoutElement>().preferredWidth = 120f;
        }

        /// <summary>
        /// This is the RectTransform version of the shared button helper, used here for the input
        /// fields.
        /// </summary>
        private static void PinBottomLeft(RectTransform rect, Vector2 pos)
        {
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.anchoredPosition = pos;
        }

        private void RefreshTemplates()
        {
            _setStatus("Loading entity templates…");
            GmDropDestructionClient.RequestEntityTemplates(response =>
            {
                if (!ReportFailure(response.Denied, response.Error))
                    ApplyTemplates(response.Templates, _isNew ? null : _idField.text);
            });
        }

        private void ApplyTemplates(List<EntityTemplateDto> templates, string selectId)
        {
            _templates.Clear();
            if (templates != null)
                _templates.AddRange(templates);

            foreach (Transform child in _listContent.transform)
                UnityEngine.Object.Destroy(child.gameObject);
            foreach (EntityTemplateDto template in _templates)
            {
                EntityTemplateDto captured = template;
                // For example, name "Raider" with id "raider_01" shows as "Raider (raider_01)". A
                // blank name shows the id alone.
                string label = string.IsNullOrWhiteSpace(template.Name) ? template.EntityId : template.Name + " (" + template.EntityId + ")";
                GmDropTablesTab.AddListButton(_listContent.transform, label, () => Edit(captured));
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(_listContent.GetComponent<RectTransform>());

            EntityTemplateDto selected = string.IsNullOrEmpty(selectId)
                ? null
                : _templates.Find(t => string.Equals(t.EntityId, selectId, StringComparison.OrdinalIgnoreCase));
            if (selected != null)
                Edit(selected);
            _setStatus($"{_templates.Count} entity template(s).");
        }

        /// <summary>Fills the form from <paramref name="template"/>, or clears it for a new template.</summary>
        private void Edit(EntityTemplateDto template)
        {
            // This is set first and then locks or unlocks the id field.
            _isNew = template == null;
            _idField.text = template?.EntityId ?? string.Empty;
            _idField.interactable = _isNew;
            _nameField.text = template?.Name ?? string.Empty;
            _descriptionField.text = template?.Description ?? string.Empty;
            // A new template starts as "Defensive" and "FullLaser", the same defaults ReadForm
            // applies to blank fields.
            _behaviorField.text = template?.Behavior ?? "Defensive";
            _combatStyleField.text = template?.CombatStyle ?? "FullLaser";
            // Ammo ids are joined without spaces, so [12, 15] shows as "12,15".
            _ammoField.text = template?.AmmoInventory != null ? string.Join(",", template.AmmoInventory) : string.Empty;
            _dnaField.text = template?.DnaTemplateJson ?? string.Empty;
            // The id is kept so OnTabShown can select it in the picker again after the picker's
            // tables reload.
            _editingDropTableId = template?.DropTableId;
            if (string.IsNullOrWhiteSpace(template?.DropTableId))
                _dropTablePicker.ClearSelection();
            else
                _dropTablePicker.SelectById(template.DropTableId);
            // With no override JSON, the stats grid gets an empty string.
            _stats.LoadFromJson(template?.OverriddenStatsJson ?? string.Empty);
        }

        private void UseMyShip()
        {
            ShipController ship = LocalShipUtility.ResolveLocalShipController();
            // With no local ship or no DNA on it, neither the field nor the stats grid changes.
            if (ship == null || string.IsNullOrEmpty(ship.CurrentDNA))
            {
                _setStatus("No local ship DNA to copy.");
                return;
            }

            _dnaField.text = ship.CurrentDNA;
            _stats.LoadFromDna(ship.CurrentDNA);
        }

        private EntityTemplateDto ReadForm()
        {
            var ammo = new List<int>();
            // Each part is trimmed and kept only if it is a positive integer. "12, x, -3,15" gives
            // [12, 15], and an empty field gives an empty list.
            foreach (string part in (_ammoField.text ?? string.Empty).Split(','))
            {
                if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) && id > 0)
                    ammo.Add(id);
            }

            return new EntityTemplateDto
            {
                EntityId = _idField.text?.Trim() ?? string.Empty,
                Name = _nameField.text?.Trim() ?? string.Empty,
                Description = _descriptionField.text?.Trim() ?? string.Empty,
                DropTableId = _dropTablePicker.SelectedDropTableId,
                DnaTemplateJson = _dnaField.text?.Trim() ?? string.Empty,
                OverriddenStatsJson = _stats.SerializeToJson(),
                Behavior = string.IsNullOrWhiteSpace(_behaviorField.text) ? "Defensive" : _behaviorField.text.Trim(),
                AmmoInventory = ammo,
                CombatStyle = string.IsNullOrWhiteSpace(_combatStyleField.text) ? "FullLaser" : _combatStyleField.text.Trim()
            };
        }

        private void Save()
        {
            EntityTemplateDto template = ReadForm();
            // Only the id is checked before the template is sent.
            if (string.IsNullOrEmpty(template.EntityId))
            {
                _setStatus("A template needs an id.");
                return;
            }

            _setStatus("Saving " + template.EntityId + "…");
            GmDropDestructionClient.SaveEntityTemplate(template, response =>
            {
                if (ReportFailure(response.Denied, response.Error) || !response.Success)
                    return;
                // Selecting the saved id again runs Edit on the server's copy. For a new template,
                // this clears `_isNew` and locks the id field.
                ApplyTemplates(response.Templates, template.EntityId);
                _setStatus("Saved entity template " + template.EntityId + ".");
            });
        }

        /// <summary>Deleting asks first, in a small prompt over the whole developer window.</summary>
        private void AskDelete()
        {
            string id = _idField.text?.Trim();
            if (_isNew || string.IsNullOrEmpty(id))
            {
                _setStatus("Select a saved template to delete.");
                return;
            }
            // If a prompt is already open, the click does nothing.
            if (_confirmDelete != null)
                return;

            _confirmDelete = ServiceUIHelper.CreatePanel(_canvas, "ConfirmDeleteTemplate", new Vector2(360f, 120f), ServiceUIHelper.PanelColor);
            var question = ServiceUIHelper.CreateText(_confirmDelete.transform, "Delete entity template '" + id + "'?", 14, Color.white);
            question.alignment = TextAlignmentOptions.Center;
            // The text fills the panel with a 10-pixel margin and leaves 50 pixels at the bottom
            // for the buttons.
            question.rectTransform.offsetMin = new Vector2(10f, 50f);
            question.rectTransform.offsetMax = new Vector2(-10f, -10f);
            // The id is captured when the prompt opens. The prompt closes before the request is
            // sent.
            var yes = ServiceUIHelper.CreateButton(_confirmDelete.transform, "Confirm", "Delete", new Vector2(100f, 28f), () =>
            {
                CloseConfirm();
                Delete(id);
            });
            // The two buttons sit 60 pixels left and right of the panel's anchor point.
            yes.GetComponent<RectTransform>().anchoredPosition = new Vector2(-60f, -30f);
            var no = ServiceUIHelper.CreateButton(_confirmDelete.transform, "Cancel", "Cancel", new Vector2(100f, 28f), CloseConfirm);
            no.GetComponent<RectTransform>().anchoredPosition = new Vector2(60f, -30f);
        }

        private void CloseConfirm()
        {
            if (_confirmDelete != null)
                UnityEngine.Object.Destroy(_confirmDelete);
            // Clearing the field lets a later Delete click open a new prompt.
            _confirmDelete = null;
        }

        private void Delete(string id)
        {
            _setStatus("Deleting " + id + "…");
            GmDropDestructionClient.DeleteEntityTemplate(id, response =>
            {
                if (ReportFailure(response.Denied, response.Error) || !response.Success)
                    return;
                // The form is cleared first, and the rebuilt list gets no id to select.
                Edit(null);
                ApplyTemplates(response.Templates, null);
                _setStatus("Deleted entity template " + id + ".");
            });
        }

        private void Spawn()
        {
            string id = _idField.text?.Trim();
            // The request sends only the template id, so unsaved changes in the form are not part
            // of a spawn.
            if (_isNew || string.IsNullOrEmpty(id))
            {
                _setStatus("Save the template before spawning it.");
                return;
            }

            Transform ship = LocalShipUtility.LocalShipRoot;
            if (ship == null)
            {
                _setStatus("No local ship to spawn in front of.");
                return;
            }

            // For example, a ship at (0, 0, 0) facing +z spawns the entity at (0, 0, 60).
            Vector3 at = ship.position + ship.forward * SpawnDistance;
            _setStatus("Spawning " + id + "…");
            // Blank or non-numeric minute fields send 0, and negative values are raised to 0.
            GmEntitySpawnClient.TrySend(new GmEntitySpawnRequest
            {
                TemplateId = id,
                Position = new Vec3f(at.x, at.y, at.z),
                LifeCycleMinutes = Mathf.Max(0f, GmDropTablesTab.ParseFloat(_lifeField.text, 0f)),
                RespawnDelayMinutes = Mathf.Max(0f, GmDropTablesTab.ParseFloat(_respawnField.text, 0f))
            }, response =>
            {
                if (ReportFailure(response.Denied, response.Error) || !response.Success)
                    return;
                _setStatus($"Spawned {id} as entity {response.EntityId}.");
            });
        }

        /// <summary>
        /// This uses the same rules as the drop-table tab: a denial comes first with a default
        /// message, and any error also counts as a failure.
        /// </summary>
        private bool ReportFailure(bool denied, string error)
        {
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
    }
}
