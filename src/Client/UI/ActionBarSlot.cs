/*
 * A single action bar cell that can hold at most one ToolboxSkillIcon, with a key-binding label
 * drawn over it. Initialize must run first: it records the slot index, finds the background Image,
 * builds the label and subscribes to GameKeybinds.Changed, which OnDestroy undoes. A module is
 * placed either by AssignModule, which builds a new icon from a module name and slot indices, or
 * by AdoptIcon, which reparents an icon that was dragged in. ClearAssignment destroys the icon.
 * The slot also takes ammunition items dropped on it and forwards them as magazine load requests.
 * ToggleActivation fires or toggles the module through the local player's
 * WeaponEngagementController. ToAssignment turns the slot's state into the record
 * ActionBarLayoutStorage saves.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Slot where a toolbox skill icon can be assigned.
    /// </summary>
    public class ActionBarSlot : MonoBehaviour, IItemDropTarget, IDropHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public const string SlotStorageId = "ActionBarModuleAmmo";

        public string StorageId => SlotStorageId;

        /// <summary>
        /// Accepts an item only if all of these hold: an icon is present and takes ammo drops, the
        /// item's definition exists and has the Ammunition subtype, and the icon accepts that exact
        /// definition id.
        /// </summary>
        public bool CanAcceptItem(ItemInstance item)
        {
            if (item == null || _skillIcon == null || !_skillIcon.AcceptsAmmoDrop())
            {
                return false;
            }

            ItemDefinition definition = ItemDatabase.GetItem(item.DefinitionId);
            if (definition == null || !definition.HasSubtype(ItemSubtype.Ammunition))
            {
                return false;
            }

            return _skillIcon.AcceptsAmmoDefinition(item.DefinitionId);
        }

        /// <summary>
        /// Only a load request is sent, keyed by the icon's magazine module. Nothing about the item
        /// is changed locally.
        /// </summary>
        public void OnItemDropped(ItemInstance item)
        {
            if (!CanAcceptItem(item) || _skillIcon == null)
            {
                return;
            }

            RocketMagazineStore.RequestLoad(_skillIcon.MagazineModuleKey, item.DefinitionId);
        }

        public int SlotIndex { get; private set; }
        /// <summary>
        /// Needs both a module name and an icon. While this slot's icon is being dragged out,
        /// OnDragStarted clears the icon but keeps the name, so this reads false.
        /// </summary>
        public bool HasAssignment => !string.IsNullOrEmpty(_moduleName) && _skillIcon != null;
        public string AssignedModuleName => _moduleName;
        public IReadOnlyList<byte> AssignedSlotIndices => _slotIndices;
        public ToolboxSkillIcon SkillIcon => _skillIcon;
        public Graphic SlotBackground => _background;
        public RectTransform SlotRect => transform as RectTransform;

        private string _moduleName = string.Empty;
        /// <summary>
        /// Module slot indices for the current assignment. They are copied in from callers and
        /// icons, and exposed read-only.
        /// </summary>
        private readonly List<byte> _slotIndices = new List<byte>();
        private Image _background;
        private TextMeshProUGUI _keyLabel;
        private ToolboxSkillIcon _skillIcon;
        /// <summary>
        /// Shown while a skill icon is dragged over the slot. EmptyColor marks a slot with no icon,
        /// and assigned slots use a separate inline colour.
        /// </summary>
        private static readonly Color HighlightColor = new Color(0.28f, 0.72f, 0.42f, 0.55f);
        private static readonly Color EmptyColor = new Color(0.12f, 0.14f, 0.18f, 0.82f);

        public void Initialize(int slotIndex, TMP_FontAsset font)
        {
            SlotIndex = slotIndex;
            _background = GetComponent<Image>();
            if (_background != null)
            {
                _background.color = EmptyColor;
            }

            // The label is a 22x14 box anchored top-left at offset (3, -2). It ignores raycasts so
            // pointer and drop events still reach the icon and the slot.
            var keyObject = new GameObject("KeyLabel", typeof(RectTransform));
            keyObject.transform.SetParent(transform, false);
            var rect = keyObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(3f, -2f);
            rect.sizeDelta = new Vector2(22f, 14f);

            _keyLabel = keyObject.AddComponent<TextMeshProUGUI>();
            _keyLabel.fontSize = 11f;
            _keyLabel.fontStyle = FontStyles.Bold;
            _keyLabel.color = new Color(0.82f, 0.86f, 0.92f, 0.95f);
            _keyLabel.alignment = TextAlignmentOptions.TopLeft;
            _keyLabel.raycastTarget = false;
            if (font != null)
            {
                _keyLabel.font = font;
            }

            RefreshKeyLabel();
            // The label follows rebinding from here on. The handler is removed in OnDestroy.
            GameKeybinds.Changed += RefreshKeyLabel;
        }

        /// <summary>
        /// Making the label the last sibling draws it above the icon, which is added as a later
        /// child.
        /// </summary>
        private void BringKeyLabelToFront()
        {
            _keyLabel?.transform.SetAsLastSibling();
        }

        private void OnDestroy()
        {
            GameKeybinds.Changed -= RefreshKeyLabel;
        }

        public void RefreshKeyLabel()
        {
            if (_keyLabel == null)
            {
                return;
            }

            // Shows the key currently bound to this slot's action-bar action.
            _keyLabel.text = GameKeybinds.FormatKey(GameKeybinds.GetKey(GameKeybinds.GetActionBarSlotAction(SlotIndex)));
        }

        public void ClearAssignment()
        {
            _moduleName = string.Empty;
            _slotIndices.Clear();
            if (_skillIcon != null)
            {
                Destroy(_skillIcon.gameObject);
                _skillIcon = null;
            }

            if (_background != null)
            {
                _background.color = EmptyColor;
            }
        }

        /// <summary>
        /// True when this slot holds the same module and at least one of the given indices. An
        /// empty or null query matches any slot holding that module with indices. For example, if
        /// the slot holds indices [2,3], a query of [3] returns true and a query of [4] returns
        /// false.
        /// </summary>
        public bool SharesAssignment(string moduleName, IReadOnlyList<byte> slotIndices)
        {
            if (string.IsNullOrEmpty(_moduleName) || _moduleName != moduleName)
            {
                return false;
            }

            if (slotIndices == null || slotIndices.Count == 0)
            {
                return _slotIndices.Count > 0;
            }

            foreach (byte slotIndex in slotIndices)
            {
                if (_slotIndices.Contains(slotIndex))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only the icon hosted by this slot, and only if it is this slot's current icon, is
        /// released. The module name and indices are kept.
        /// </summary>
        public void OnDragStarted(ToolboxSkillIcon icon)
        {
            if (icon == null || icon.ActionBarHostSlot != this)
            {
                return;
            }

            if (_skillIcon != null && _skillIcon != icon)
            {
                return;
            }

            _skillIcon = null;
            if (_background != null)
            {
                _background.color = EmptyColor;
            }
        }

        /// <summary>
        /// Takes over an existing icon. Any different icon already here is destroyed, the name and
        /// indices are copied from the new icon, and it is reparented and stretched to fill the
        /// slot.
        /// </summary>
        public void AdoptIcon(ToolboxSkillIcon icon)
        {
            if (icon == null)
            {
                return;
            }

            if (_skillIcon != null && _skillIcon != icon)
            {
                Destroy(_skillIcon.gameObject);
            }

            _moduleName = icon.ModuleName;
            _slotIndices.Clear();
            foreach (byte slotIndex in icon.SlotIndices)
            {
                _slotIndices.Add(slotIndex);
            }

            _skillIcon = icon;
            icon.SetActionBarHostSlot(this);
            icon.SetFloating(false);
            icon.transform.SetParent(transform, false);
            RectTransform rt = icon.GetComponent<RectTransform>();
            if (rt != null)
            {
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
            }

            BringKeyLabelToFront();

            if (_background != null)
            {
                _background.color = new Color(0.16f, 0.20f, 0.26f, 0.90f);
            }
        }

        /// <summary>
        /// Blank names and a null toolbox are ignored. Missing indices default to [0], so the first
        /// index always exists. That first index supplies both the marker label and the entry's
        /// index.
        /// </summary>
        public void AssignModule(string moduleName, IReadOnlyList<byte> slotIndices, ToolboxMenuUI toolbox)
        {
            if (string.IsNullOrWhiteSpace(moduleName) || toolbox == null)
            {
                return;
            }

            _moduleName = moduleName;
            _slotIndices.Clear();
            if (slotIndices != null && slotIndices.Count > 0)
            {
                _slotIndices.AddRange(slotIndices);
            }
            else
            {
                _slotIndices.Add(0);
            }

            byte markerIndex = _slotIndices[0];
            string shortLabel = ModuleMarkerUtility.ToLabel(markerIndex);
            Sprite moduleSprite = InventoryManager.Instance != null
                ? InventoryManager.Instance.GetItemIconByName(moduleName)
                : null;
            var entry = new ToolboxMenuUI.ToolboxMenuEntry(
                ToolboxMenuUI.ToolboxItemKind.ActiveSkill,
                shortLabel,
                moduleSprite,
                null,
                null,
                moduleName,
                markerIndex,
                ServiceType.Generic);

            // Any previous icon is destroyed before the new one is created, so the slot never
            // holds two.
            if (_skillIcon != null)
            {
                Destroy(_skillIcon.gameObject);
            }

            GameObject iconObj = new GameObject("ActionBar_" + shortLabel, typeof(RectTransform), typeof(Image), typeof(ToolboxSkillIcon));
            iconObj.transform.SetParent(transform, false);
            var rt = iconObj.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var image = iconObj.GetComponent<Image>();
            image.sprite = moduleSprite;
            image.preserveAspect = true;
            image.type = Image.Type.Simple;
            image.raycastTarget = true;
            // With no sprite found, the icon shows a translucent green fill so it stays visible
            // and clickable.
            if (moduleSprite == null)
            {
                image.color = new Color(0.20f, 0.85f, 0.40f, 0.35f);
            }

            _skillIcon = iconObj.GetComponent<ToolboxSkillIcon>();
            _skillIcon.Init(toolbox, entry, true, _slotIndices);
            _skillIcon.SetActionBarHostSlot(this);
            BringKeyLabelToFront();

            if (_background != null)
            {
                _background.color = new Color(0.16f, 0.20f, 0.26f, 0.90f);
            }
        }

        /// <summary>
        /// Empty or null lists are ignored, so an assigned slot never ends up with zero indices.
        /// </summary>
        public void UpdateSlotIndices(IReadOnlyList<byte> slotIndices)
        {
            if (string.IsNullOrEmpty(_moduleName) || _skillIcon == null || slotIndices == null || slotIndices.Count == 0)
            {
                return;
            }

            _slotIndices.Clear();
            _slotIndices.AddRange(slotIndices);
            _skillIcon.SetSlotIndices(_slotIndices);
        }

        /// <summary>
        /// The PlayerTracker is looked up on every call. Manual-fire modules fire a single shot.
        /// Engageable modules flip their combat-active state and notify the controller. Any other
        /// module, or a missing local player, does nothing.
        /// </summary>
        public void ToggleActivation()
        {
            if (_skillIcon == null)
            {
                return;
            }

            var tracker = FindAnyObjectByType<PlayerTracker>();
            var combat = tracker?.LocalPlayer?.GetComponent<WeaponEngagementController>();
            if (combat == null)
            {
                return;
            }

            if (combat.IsManualFireModule(_moduleName))
            {
                combat.FireManualShot(_skillIcon);
                return;
            }

            if (!combat.IsEngageableModule(_moduleName))
            {
                return;
            }

            bool activate = !_skillIcon.IsCombatActive;
            _skillIcon.SetCombatActive(activate);
            combat.OnWeaponToggled(_skillIcon, activate);
        }

        public void OnDrop(PointerEventData eventData)
        {
        }

        /// <summary>
        /// Highlights only during a drag, and only when the dragged object carries a
        /// ToolboxSkillIcon.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!eventData.dragging || _background == null)
            {
                return;
            }

            ToolboxSkillIcon draggedIcon = eventData.pointerDrag != null
                ? eventData.pointerDrag.GetComponent<ToolboxSkillIcon>()
                : null;
            if (draggedIcon != null)
            {
                _background.color = HighlightColor;
            }
        }

        /// <summary>
        /// On exit the colour is reset whether or not a drag was in progress, choosing the assigned
        /// or empty colour from HasAssignment.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            if (_background == null)
            {
                return;
            }

            _background.color = HasAssignment
                ? new Color(0.16f, 0.20f, 0.26f, 0.90f)
                : EmptyColor;
        }

        /// <summary>
        /// barSlot is this slot's index, and the indices are joined into the slotKeys text form
        /// that ParseSlots reads back.
        /// </summary>
        public ActionBarSlotAssignment ToAssignment()
        {
            return new ActionBarSlotAssignment
            {
                barSlot = SlotIndex,
                moduleName = _moduleName ?? string.Empty,
                slotKeys = ActionBarLayoutStorage.JoinSlots(_slotIndices)
            };
        }
    }
}
