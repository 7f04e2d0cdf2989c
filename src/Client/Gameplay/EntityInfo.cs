/*
 * Holds per-object state that the radar, targeting and harvesting code reads: network id, combat
 * HP flag, harvest flags, destruction state and icon identity. IsAttackable, CanHarvest and
 * IsRadarContact are derived from that state. Ids come from the NetworkEntityId field first, then
 * from a GmStructureEntityView on the same object. Positive ids are combat or structure ids and
 * negative ones are asteroid harvest ids. Static helpers walk a transform's parents, then its root
 * and children, to pick the EntityInfo a click or contact means, and others push an id, name,
 * destruction or restore onto every EntityInfo under a root.
 */
using UnityEngine;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Icons;
using VelteDor.Shared.Combat;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Defines metadata for any entity on the radar (Npcs, structures, enemies).
    /// Resolves radar icons (Font Awesome SVGs when minimalistic icons are on, else authored textures).
    /// </summary>
    public class EntityInfo : MonoBehaviour
    {
        /// <summary>
        /// Positive values are combat or structure ids and negative values are asteroid harvest
        /// ids. GetCombatEntityId and GetNetworkEntityId both read this field before falling back
        /// to a GmStructureEntityView.
        /// </summary>
        [Header("Network")]
        [Tooltip("Server entity id for combat validation. 0 = not assigned.")]
        public int NetworkEntityId;

        [Tooltip("True when this entity has HP (structure/shield) and can be destroyed.")]
        public bool HasCombatHp;

        [Tooltip("Author flag — object can be mined when it also has a harvest network id.")]
        public bool IsHarvestable;

        [Header("Radar State")]
        [Tooltip("Icon to display on the Radar UI. When minimalistic icons are on, known textures (icon_ship, icon_artifact, icon_asteroid, etc.) swap to matching Font Awesome SVGs.")]
        public Texture2D RadarIcon;

        /// <summary>
        /// Set only by MarkDestroyed and cleared only by RestoreAfterReconstruction; while it is
        /// true the object is not attackable, not harvestable and not a radar contact.
        /// </summary>
        public bool IsDestroyed { get; private set; }
        /// <summary>
        /// Changed only through SetHarvestDepleted; it hides the object from CanHarvest and
        /// IsRadarContact without touching IsDestroyed.
        /// </summary>
        public bool IsHarvestDepleted { get; private set; }

        [Tooltip("Cached account username for player contacts (from snapshot / ship visuals).")]
        public string ContactDisplayName = string.Empty;

        [Tooltip("Canonical radar icon identity (FaIconKeys.UiRadar*). Takes priority over the legacy RadarIcon texture and keeps the contact on radar even if baked textures are destroyed.")]
        public string RadarIconKey = string.Empty;

        public bool IsHarvesting;
        public bool IsAggressive;
        public bool IsEngaged;
        public float CachedDistance;

        /// <summary>
        /// Needs live combat HP plus either a positive combat id or one of the tags Target, NPC or
        /// Player. Loot boxes are excluded first, so a loot box that has HP still returns false.
        /// </summary>
        public bool IsAttackable =>
            !IsLootBox(this) &&
            !IsDestroyed &&
            HasCombatHp &&
            (GetCombatEntityId() > 0 || CompareTag("Target") || CompareTag("NPC") || CompareTag("Player"));

        /// <summary>
        /// A loot box is recognised by a GmStructureEntityView whose PrefabName is exactly LootBox,
        /// or by the object name as a case-insensitive prefix after removing (Clone) and trimming.
        /// For example, LootBox_Small(Clone) becomes LootBox_Small and matches.
        /// </summary>
        public static bool IsLootBox(EntityInfo info)
        {
            if (info == null)
                return false;

            var view = info.GetComponent<GmStructureEntityView>();
            if (view != null && view.PrefabName == "LootBox")
                return true;

            var goName = info.gameObject.name;
            if (string.IsNullOrWhiteSpace(goName))
                return false;

            var trimmed = goName.Replace("(Clone)", string.Empty).Trim();
            return trimmed.StartsWith("LootBox", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Requires the author flag plus either an id that AsteroidEntityIds accepts or the
        /// Harvestable tag, so an object without a matching id can still qualify through its tag.
        /// </summary>
        public bool CanHarvest =>
            !IsDestroyed &&
            !IsHarvestDepleted &&
            IsHarvestable &&
            (AsteroidEntityIds.TryParseEntityId(GetNetworkEntityId(), out _) ||
             CompareTag("Harvestable"));

        /// <summary>Server entity id for combat (structure id from view or prefab metadata).</summary>
        public int GetCombatEntityId()
        {
            // A positive field wins. A negative field (an asteroid id) is skipped so the lookup
            // falls through to the view, which means the result is never negative.
            if (NetworkEntityId > 0)
                return NetworkEntityId;

            var view = GetComponent<GmStructureEntityView>();
            return view != null && view.ServerEntityId > 0 ? view.ServerEntityId : 0;
        }

        /// <summary>
        /// Server entity id used by HarvestSystem. Positive = player combat/structure, negative = asteroid (<see cref="AsteroidEntityIds"/>).
        /// </summary>
        public int GetNetworkEntityId()
        {
            // Unlike GetCombatEntityId, any non-zero value passes here, so negative asteroid ids
            // are returned. Zero means neither the field nor the view holds an id.
            if (NetworkEntityId != 0)
                return NetworkEntityId;

            var view = GetComponent<GmStructureEntityView>();
            return view != null && view.ServerEntityId != 0 ? view.ServerEntityId : 0;
        }
        /// <summary>
        /// A live, non-depleted object shows on radar when it is interactable (attackable,
        /// harvestable or a loot box) or when it has an icon key or an authored icon. The icon
        /// checks keep pure markers visible.
        /// </summary>
        public bool IsRadarContact =>
            !IsDestroyed &&
            !IsHarvestDepleted &&
            (IsAttackable ||
             CanHarvest ||
             IsLootBox(this) ||
             !string.IsNullOrEmpty(RadarIconKey) ||
             RadarIcon != null);

        /// <summary>
        /// Overwrites both values without checks and leaves IsDestroyed as it is.
        /// </summary>
        public void ConfigureCombatEntity(int networkEntityId, bool hasCombatHp)
        {
            NetworkEntityId = networkEntityId;
            HasCombatHp = hasCombatHp;
        }

        public void SetContactDisplayName(string displayName)
        {
            // Blank input is ignored, so an earlier name is kept rather than erased.
            if (!string.IsNullOrWhiteSpace(displayName))
                ContactDisplayName = displayName.Trim();
        }

        /// <summary>
        /// Syncs the display name onto the <see cref="EntityInfo"/> components under a spawned remote ship root that match the entity id or have none.
        /// </summary>
        public static void SyncContactDisplayName(GameObject root, int entityId, string displayName)
        {
            // Non-positive ids are rejected because the match below compares against combat ids,
            // which are never negative.
            if (root == null || entityId <= 0 || string.IsNullOrWhiteSpace(displayName))
                return;

            var infos = root.GetComponentsInChildren<EntityInfo>(true);
            for (int i = 0; i < infos.Length; i++)
            {
                // Children that have no combat id yet also take the name, so unassigned
                // sub-objects of a remote ship are labelled too.
                if (infos[i].GetCombatEntityId() == entityId || infos[i].GetCombatEntityId() <= 0)
                    infos[i].SetContactDisplayName(displayName);
            }
        }

        public static void SyncHierarchyNetworkIds(GameObject root, int networkEntityId, bool hasCombatHp = true)
        {
            // Every EntityInfo under the root, inactive ones included, receives the same id and HP
            // flag, overwriting any ids they held.
            if (root == null || networkEntityId <= 0)
                return;

            var infos = root.GetComponentsInChildren<EntityInfo>(true);
            for (int i = 0; i < infos.Length; i++)
                infos[i].ConfigureCombatEntity(networkEntityId, hasCombatHp);
        }

        /// <summary>Parses player id from remote ship root name <c>RemotePlayer_{id}</c>.</summary>
        public static bool TryParseRemotePlayerRootId(string rootName, out int entityId)
        {
            // The out value is reset first. For RemotePlayer_42 the suffix parses to 42 and the
            // method returns true; RemotePlayer_0 and RemotePlayer_x return false.
            entityId = 0;
            if (string.IsNullOrEmpty(rootName) ||
                !rootName.StartsWith("RemotePlayer_", System.StringComparison.Ordinal))
                return false;

            return int.TryParse(rootName.Substring("RemotePlayer_".Length), out entityId) && entityId > 0;
        }

        /// <summary>
        /// Resolves the combat entity id on a clicked transform up the hierarchy (and remote ship root names).
        /// </summary>
        public static int ResolveCombatEntityId(Transform t)
        {
            // Prefers a positive combat id from FindCombatEntityInfo. If the chosen component has
            // none, as with the root fallbacks, the remote player root name is parsed instead; 0
            // means the id could not be resolved.
            var info = FindCombatEntityInfo(t);
            if (info != null)
            {
                int combatId = info.GetCombatEntityId();
                if (combatId > 0)
                    return combatId;
            }

            if (t != null && TryParseRemotePlayerRootId(t.root.name, out int remoteId))
                return remoteId;

            return 0;
        }

        /// <summary>
        /// Shares NetworkEntityId with ConfigureCombatEntity, so whichever call runs later decides
        /// the id. A negative id set here makes GetCombatEntityId fall back to the view.
        /// </summary>
        public void ConfigureHarvestEntity(int networkEntityId, bool harvestable)
        {
            NetworkEntityId = networkEntityId;
            IsHarvestable = harvestable;
        }

        public void SetHarvestDepleted(bool depleted)
        {
            IsHarvestDepleted = depleted;
        }

        /// <summary>
        /// Besides setting IsDestroyed, this drops HasCombatHp and the engagement, aggression and
        /// harvesting flags; RestoreAfterReconstruction does not bring those three activity flags
        /// back.
        /// </summary>
        public void MarkDestroyed()
        {
            IsDestroyed = true;
            HasCombatHp = false;
            IsEngaged = false;
            IsAggressive = false;
            IsHarvesting = false;
        }

        /// <summary>
        /// Sets HasCombatHp to true whatever its earlier value was, and leaves IsHarvestDepleted
        /// unchanged.
        /// </summary>
        public void RestoreAfterReconstruction(int networkEntityId)
        {
            IsDestroyed = false;
            NetworkEntityId = networkEntityId;
            HasCombatHp = true;
        }

        /// <summary>
        /// Marks every EntityInfo under the root, inactive ones included, so all parts of a
        /// destroyed object drop off radar and targeting.
        /// </summary>
        public static void MarkHierarchyDestroyed(GameObject root)
        {
            if (root == null)
                return;

            var infos = root.GetComponentsInChildren<EntityInfo>(true);
            for (int i = 0; i < infos.Length; i++)
                infos[i].MarkDestroyed();
        }

        public static void RestoreHierarchyAfterReconstruction(GameObject root, int networkEntityId)
        {
            if (root == null)
                return;

            var infos = root.GetComponentsInChildren<EntityInfo>(true);
            for (int i = 0; i < infos.Length; i++)
                infos[i].RestoreAfterReconstruction(networkEntityId);
        }

        /// <summary>
        /// Alias for FindTargetEntityInfo; the transform overload of ResolveRadarIcon uses it.
        /// </summary>
        public static EntityInfo FindForTransform(Transform t)
        {
            return FindTargetEntityInfo(t);
        }

        /// <summary>
        /// Can return negative asteroid ids. When the found component has no id, the nearest
        /// GmStructureEntityView on the transform or its parents supplies ServerEntityId directly,
        /// and that value may itself be zero.
        /// </summary>
        public static int ResolveTargetEntityId(Transform t)
        {
            var generic = FindTargetEntityInfo(t);
            if (generic != null)
            {
                int networkId = generic.GetNetworkEntityId();
                if (networkId != 0)
                    return networkId;
            }

            var storageView = t != null ? t.GetComponentInParent<GmStructureEntityView>() : null;
            return storageView != null ? storageView.ServerEntityId : 0;
        }

        /// <summary>
        /// Walks from the transform up to its root. It remembers the nearest component with any
        /// non-zero id, and the outermost component with a positive id, because each later positive
        /// match overwrites best. For example, a child with -7 under a structure with 12 returns
        /// the structure. With no id anywhere, it falls back to a remote player root, then the
        /// transform itself, then the root, then the first EntityInfo under the root.
        /// </summary>
        public static EntityInfo FindTargetEntityInfo(Transform t)
        {
            if (t == null)
                return null;

            EntityInfo best = null;
            EntityInfo firstWithNetwork = null;
            Transform current = t;
            while (current != null)
            {
                var candidate = current.GetComponent<EntityInfo>();
                if (candidate != null)
                {
                    int networkId = candidate.GetNetworkEntityId();
                    if (networkId != 0)
                    {
                        if (firstWithNetwork == null)
                            firstWithNetwork = candidate;
                        if (networkId > 0)
                            best = candidate;
                    }
                }

                current = current.parent;
            }

            if (best != null)
                return best;
            if (firstWithNetwork != null)
                return firstWithNetwork;

            var root = t.root;
            if (TryParseRemotePlayerRootId(root.name, out _))
            {
                var remoteInfo = root.GetComponent<EntityInfo>();
                if (remoteInfo != null)
                    return remoteInfo;
            }

            var direct = t.GetComponent<EntityInfo>();
            if (direct != null)
                return direct;

            var viaRoot = root.GetComponent<EntityInfo>();
            if (viaRoot != null)
                return viaRoot;

            // GetComponentInChildren skips inactive objects here, so this can still return null.
            return root.GetComponentInChildren<EntityInfo>();
        }

        /// <summary>
        /// Keeps the candidate with the largest combat id along the parent chain, not the nearest
        /// one; ties keep the nearer one because the comparison is strict. For ids 5 on the clicked
        /// child and 9 on the root, 9 wins.
        /// </summary>
        public static EntityInfo FindCombatEntityInfo(Transform t)
        {
            if (t == null)
                return null;

            EntityInfo best = null;
            int bestId = 0;
            Transform current = t;
            while (current != null)
            {
                var candidate = current.GetComponent<EntityInfo>();
                if (candidate != null)
                {
                    int combatId = candidate.GetCombatEntityId();
                    if (combatId > bestId)
                    {
                        bestId = combatId;
                        best = candidate;
                    }
                }

                current = current.parent;
            }

            if (best != null)
                return best;

            var root = t.root;
            // A remote player root is returned even when its component has no combat id, which is
            // why ResolveCombatEntityId parses the root name afterwards.
            if (TryParseRemotePlayerRootId(root.name, out int remoteId) && remoteId > 0)
            {
                var remoteInfo = root.GetComponent<EntityInfo>();
                if (remoteInfo != null)
                    return remoteInfo;
            }

            var direct = t.GetComponent<EntityInfo>();
            if (direct != null)
                return direct;

            var viaRoot = root.GetComponent<EntityInfo>();
            if (viaRoot != null)
                return viaRoot;

            return root.GetComponentInChildren<EntityInfo>();
        }

        /// <summary>
        /// Resolves a radar icon (Font Awesome SVG when minimalistic mode is on, else legacy texture).
        /// </summary>
        public static Texture2D ResolveRadarIcon(Transform t, Texture2D fallback = null)
        {
            if (t == null)
                return fallback;

            var info = FindForTransform(t);
            if (info != null)
                return ResolveRadarIcon(info, fallback);

            // Only children with an authored RadarIcon are considered here, so a child that has
            // only a RadarIconKey is skipped.
            var childInfos = t.GetComponentsInChildren<EntityInfo>();
            for (int i = 0; i < childInfos.Length; i++)
            {
                if (childInfos[i].RadarIcon != null)
                    return ResolveRadarIcon(childInfos[i], fallback);
            }

            return fallback;
        }

        /// <summary>
        /// Resolves a radar icon from a contact's <see cref="EntityInfo"/> (Font Awesome when minimalistic, else <see cref="EntityInfo.RadarIcon"/>).
        /// </summary>
        public static Texture2D ResolveRadarIcon(EntityInfo info, Texture2D fallback = null)
        {
            if (info == null)
                return fallback;

            // Computed up front because every branch below may fall back to it. It can be the
            // object's own icon, a child's icon, the ShuttleOne icon or the fallback.
            var authored = ResolveAuthoredRadarIcon(info, fallback);

            // 1. Without a radar icon key, use the authored icon.
            if (!RadarIconService.TryGetKey(info, out var key))
                return authored;

            // 2. When minimalistic icons are disabled and an authored icon exists, prefer it.
            if (!GameSettings.MinimalisticIconsEnabled && authored != null)
                return authored;

            // 3. Ask RadarIconService for the icon texture of the key.
            var svgIcon = RadarIconService.GetTexture(key);
            if (svgIcon != null)
                return svgIcon;

            // 4. If no texture is available, fall back to the authored icon.
            return authored;
        }

        /// <summary>
        /// Draws a contact's radar icon into a UI rect: Font Awesome SVG when available, else EntityInfo.RadarIcon (e.g. Object-Empty markers).
        /// </summary>
        public static void DrawRadarIcon(Rect rect, EntityInfo info, Texture2D fallback, Color? tint = null)
        {
            // Uses the same order as ResolveRadarIcon, but the tint applies only on the key or
            // minimalistic path; the plain authored path ignores it.
            var authored = ResolveAuthoredRadarIcon(info, fallback);
            var color = tint ?? Color.white;

            // Plain untinted path when minimalistic icons are off and an authored icon exists.
            if (!GameSettings.MinimalisticIconsEnabled && authored != null)
            {
                UnityEngine.GUI.DrawTexture(rect, authored, ScaleMode.ScaleToFit, alphaBlend: true);
                return;
            }

            Texture2D iconToDraw = null;
            if (RadarIconService.TryGetKey(info, out var key))
                iconToDraw = RadarIconService.GetTexture(key);
            if (iconToDraw == null)
                iconToDraw = authored;
            // Nothing is drawn when there is no key texture and no authored or fallback icon.
            if (iconToDraw == null)
                return;

            // GUI.color is global immediate-mode state, so it is multiplied by the tint for this
            // one draw and then restored; without the restore, every later GUI draw would be
            // tinted.
            var originalColor = UnityEngine.GUI.color;
            UnityEngine.GUI.color = originalColor * color;
            UnityEngine.GUI.DrawTexture(rect, iconToDraw, ScaleMode.ScaleToFit, alphaBlend: true);
            UnityEngine.GUI.color = originalColor;
        }

        /// <summary>
        /// Checks in order: the object's own RadarIcon, then the first descendant (inactive
        /// included) that has one, then the ShuttleOne map icon for attackable objects, then the
        /// caller's fallback.
        /// </summary>
        private static Texture2D ResolveAuthoredRadarIcon(EntityInfo info, Texture2D fallback)
        {
            if (info == null)
                return fallback;

            if (info.RadarIcon != null)
                return info.RadarIcon;

            var childInfos = info.GetComponentsInChildren<EntityInfo>(true);
            for (int i = 0; i < childInfos.Length; i++)
            {
                var child = childInfos[i];
                if (child != info && child.RadarIcon != null)
                    return child.RadarIcon;
            }

            // Gives attackable contacts with no authored texture the ShuttleOne icon so they can
            // still be drawn; if the map has none, the fallback is used.
            if (info.IsAttackable && !IsLootBox(info))
            {
                var shuttleOneIcon = FaRadarIconMap.ShuttleOneRadarIcon;
                if (shuttleOneIcon != null)
                    return shuttleOneIcon;
            }

            return fallback;
        }

        /// <summary>True when two transforms share the same hierarchy root.</summary>
        public static bool IsSameContact(Transform a, Transform b)
        {
            // Compares hierarchy roots only, so any two parts of one ship count as the same
            // contact, and so do unrelated objects that sit under a shared parent.
            if (a == null || b == null)
                return false;
            if (a == b)
                return true;

            return a.root == b.root;
        }
    }
}
