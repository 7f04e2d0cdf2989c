/*
 * Builds a GM panel that fires cosmetic projectiles from just ahead of the local ship, or the main
 * camera when there is no ship, so projectile visuals can be checked. The constructor builds every
 * widget and preselects the laser entry (definition id 0). OnTabShown refills the ammo list from
 * the item database and writes the override field into the static
 * WeaponProjectileSpawner.TestPrefabOverride. OnTabHidden clears that static again. The override
 * is also re-applied when the field finishes editing and right before each volley, so the spawner
 * uses the current text. Fire compares the live bolt count before and after spawning to report how
 * many bolts actually appeared.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using VelteDor.Client.Gameplay;
using VelteDor.Shared.Items;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// GM tab: projectile render lab. Fires cosmetic bolts (the same path remote shots use,
    /// <see cref="WeaponProjectileSpawner.SpawnShot"/>) from just ahead of the player's ship for a
    /// chosen ammunition, or for a prefab path typed into the override field, so projectile art
    /// can be checked without combat. The override is only in force while the tab is shown.
    /// </summary>
    public sealed class GmProjectileTestTab
    {
        private const float BottomInset = 40f;
        /// <summary>
        /// Distance in world units ahead of the source's position where bolts start; a ship at the
        /// origin facing +z fires from (0, 0, 10).
        /// </summary>
        private const float MuzzleAhead = 10f;

        private readonly Transform _parent;
        private readonly Action<string> _setStatus;
        private GameObject _ammoList;
        private TMP_InputField _overrideField;
        private TMP_InputField _distanceField;
        private TextMeshProUGUI _selectedLabel;
        /// <summary>
        /// Set only by SelectAmmo and passed unchanged to SpawnShot; 0 stands for the laser entry,
        /// which needs no ammo.
        /// </summary>
        private int _ammoDefinitionId;

        public GameObject Panel { get; private set; }

        public GmProjectileTestTab(Transform parent, Action<string> setStatus)
        {
            _parent = parent;
            _setStatus = setStatus;
            // Building in the constructor means Panel and every field exist before any tab
            // callback can use them.
            Build();
        }

        public void OnTabShown()
        {
            // The list is only filled here, so definitions loaded after construction appear the
            // next time the tab is shown.
            RenderAmmoList();
            ApplyOverride();
        }

        /// <summary>The override must not leak into real remote shots.</summary>
        public void OnTabHidden()
        {
            WeaponProjectileSpawner.TestPrefabOverride = null;
        }

        private void Build()
        {
            Panel = GmDropTablesTab.CreateTabPanel(_parent, "ProjectileTestTab");
            Transform p = Panel.transform;

            GmDropTablesTab.PlaceLabel(p, "Ammunition", new Vector2(8f, -4f), new Vector2(240f, 20f));
            _ammoList = GmDropTablesTab.CreateList(p, "AmmoList", 8f, 240f, 28f, BottomInset);

            const float x = 260f;
            _selectedLabel = GmDropTablesTab.PlaceLabel(p, string.Empty, new Vector2(x, -4f), new Vector2(420f, 20f));
            GmDropTablesTab.PlaceLabel(p, "Prefab override (Resources path, empty = ammo prefab)", new Vector2(x, -30f), new Vector2(420f, 20f));
            _overrideField = GmDropTablesTab.PlaceInput(p, "PrefabOverride", "Projectiles/…", new Vector2(x, -52f), new Vector2(320f, 26f));
            // Editing applies the override at once, without waiting for a Fire click.
            _overrideField.onEndEdit.AddListener(_ => ApplyOverride());
            GmDropTablesTab.PlaceLabel(p, "Target distance (m)", new Vector2(x, -86f), new Vector2(200f, 20f));
            _distanceField = GmDropTablesTab.PlaceInput(p, "Distance", "200", new Vector2(x, -108f), new Vector2(100f, 26f));
            // Starts with a real value equal to the placeholder and to the fallback that Fire
            // passes to ParseFloat.
            _distanceField.text = "200";

            GmDropTablesTab.PlaceButton(p, "Fire1", "Fire 1", new Vector2(x, -146f), new Vector2(90f, 28f), () => Fire(1));
            GmDropTablesTab.PlaceButton(p, "Fire5", "Fire 5", new Vector2(x + 96f, -146f), new Vector2(90f, 28f), () => Fire(5));
            GmDropTablesTab.PlaceButton(p, "Fire20", "Fire 20", new Vector2(x + 192f, -146f), new Vector2(90f, 28f), () => Fire(20));
            // Matches the first list entry, so firing before anything is picked uses the laser.
            SelectAmmo(0, "Laser");
        }

        private void RenderAmmoList()
        {
            // Clears the old rows so that showing the tab again does not duplicate entries.
            foreach (Transform child in _ammoList.transform)
                UnityEngine.Object.Destroy(child.gameObject);

            // Added before the initialization check so the laser can be chosen even while
            // definitions are missing.
            GmDropTablesTab.AddListButton(_ammoList.transform, "Laser (no ammo)", () => SelectAmmo(0, "Laser"));
            if (!ItemDatabase.IsInitialized)
            {
                _setStatus("Item definitions are not loaded yet.");
                return;
            }

            var ammo = new List<ItemDefinition>();
            foreach (ItemDefinition def in ItemDatabase.GetAll())
            {
                if (def != null && ItemDatabase.IsAmmoDefinition(def.Id))
                    ammo.Add(def);
            }
            // Case-insensitive alphabetical order by name; List.Sort is unstable, so items with
            // equal names have no fixed order.
            ammo.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            foreach (ItemDefinition def in ammo)
            {
                ItemDefinition captured = def;
                GmDropTablesTab.AddListButton(_ammoList.transform, $"{def.Name} (#{def.Id})", () => SelectAmmo(captured.Id, captured.Name));
            }
            // Forces the layout now so the list has its new size in this frame, not after the next
            // layout pass.
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_ammoList.GetComponent<RectTransform>());
        }

        private void SelectAmmo(int definitionId, string name)
        {
            _ammoDefinitionId = definitionId;
            _selectedLabel.text = "Selected: " + name;
        }

        private void ApplyOverride()
        {
            // The null-conditional guards null text, and text made only of spaces trims to empty,
            // which clears the override so the ammo's own prefab is used.
            string path = _overrideField.text?.Trim();
            WeaponProjectileSpawner.TestPrefabOverride = string.IsNullOrEmpty(path) ? null : path;
        }

        /// <summary>
        /// Fires <paramref name="count"/> bolts from a point just ahead of the ship toward a point
        /// straight ahead; several bolts fan out a little so each one can be seen.
        /// </summary>
        private void Fire(int count)
        {
            // The ship takes priority; the main camera is the fallback source.
            Transform from = LocalShipUtility.LocalShipRoot;
            if (from == null && Camera.main != null)
                from = Camera.main.transform;
            if (from == null)
            {
                _setStatus("No ship or camera to fire from.");
                return;
            }

            ApplyOverride();
            // A parse failure falls back to 200, and the result is held at 1 or more, so "-5" or
            // "0" gives a distance of 1.
            float distance = Mathf.Max(1f, GmDropTablesTab.ParseFloat(_distanceField.text, 200f));
            Vector3 muzzle = from.position + from.forward * MuzzleAhead;
            Vector3 target = from.position + from.forward * distance;
            // Snapshot taken so the difference after the loop counts only this volley's bolts.
            int before = LaserBolt.LiveCount;
            for (int i = 0; i < count; i++)
            {
                // Offsets spread on a small circle around the aim point (radius 2 % of distance).
                float angle = count > 1 ? i * Mathf.PI * 2f / count : 0f;
                // For example, 4 bolts at distance 200 give a radius of 4 and angles of 0°, 90°,
                // 180° and 270°, which puts the aim points 4 right, 4 up, 4 left and 4 down of the
                // target.
                Vector3 offset = count > 1
                    ? (from.right * Mathf.Cos(angle) + from.up * Mathf.Sin(angle)) * (distance * 0.02f)
                    : Vector3.zero;
                WeaponProjectileSpawner.SpawnShot(_ammoDefinitionId, muzzle, null, trackTarget: false,
                    fallbackTargetPosition: target + offset);
            }

            // A zero difference selects the failure message below.
            int spawned = LaserBolt.LiveCount - before;
            _setStatus(spawned > 0
                ? $"Fired {spawned} bolt(s); {LaserBolt.LiveCount} live."
                : "No bolt spawned (projectile ammo is simulated by the server, or no prefab was found).");
        }
    }
}
