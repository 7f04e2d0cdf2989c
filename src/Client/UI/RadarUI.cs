using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Auth;
using VelteDor.Client.Networking;
using VelteDor.Client.Services.Trading;
using VelteDor.Client.UI.Icons;
using VelteDor.Client.UI.Localization;
using VelteDor.Client.UI.Tutorial;
using VelteDor.Shared.Combat;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.UI
{
  public class RadarUI : MonoBehaviour
  {
    public static RadarUI Instance { get; private set; }

    /// <summary>HUD approach button rect for tutorial arrow pointing.</summary>
    public static RectTransform ApproachButtonRect =>
      Instance != null && Instance._hudView != null ? Instance._hudView.ApproachButtonRect : null;

    /// <summary>HUD loot button rect for tutorial arrow pointing.</summary>
    public static RectTransform LootButtonRect =>
      Instance != null && Instance._hudView != null ? Instance._hudView.LootButtonRect : null;

    public static void EnsureExists()
    {
      if (Instance != null) return;
      var go = new GameObject("RadarUI_AutoCreated");
      go.AddComponent<RadarUI>();
    }

    /// <summary>Shows a transient reloading banner in the radar HUD.</summary>
    public static void NotifyReloading()
    {
      EnsureExists();
      Instance?.ShowReloadingNotification();
    }

    public void ShowReloadingNotification()
    {
      EnsureHudView();
      _hudView?.ShowTransientBanner("RELOADING", new Color(1f, 0.55f, 0.12f, 1f), TransientBannerDuration);
    }

    [Header("Settings")]
    [SerializeField] private float scanRange = 1000.0f;
    [SerializeField] private float scanInterval = 1.0f;

    private float _lastScanTime;
    private const float UnderAttackBlinkPeriod = 0.5f;
    private const float UnderAttackHighlightSeconds = 6f;
    private List<EntityInfo> _cachedEntities = new List<EntityInfo>();
    private readonly Dictionary<int, float> _underAttackUntilByEntityId = new Dictionary<int, float>();
    private ShipAutopilot _autopilot;
    private Transform _playerTransform;
    private Transform _lockedTarget;
    private string _displayTargetName = "—";
    private string _displayTargetHp = "—";
    private bool _isMinimized = true;

    private RadarHudView _hudView;
    private EntityInfo _tutorialCellHighlight;
    private EntityInfo _tutorialGridPriorityEntity;
    private Vector2 _gridPanelOffset = Vector2.zero;
    private Vector2 _combatPanelOffset = Vector2.zero;
    private float _lastAlignmentEvalTime;
    private bool _cachedAligned;
    private bool _hasCachedAlignment;
    private float _lastTargetInfoRefreshTime;
    private const float LootRadarStatusSeconds = 3f;
    private const string LootOutOfReachMessage = "LOOT OUT OF REACH";
    private float _lootRadarStatusUntil;
    public const float TradeProximityMeters = 50f;
    private const float TradeRadarStatusSeconds = 3f;
    private const float TransientBannerDuration = 3f;
    private const string TradeOutOfRangeMessage = "GET CLOSER";
    private float _tradeRadarStatusUntil;
    private int _pendingTradeTargetId;
    private readonly List<Transform> _multiLockedTargets = new List<Transform>();
    private const float TargetInfoRefreshInterval = 1f;
    /// <summary>False until the player saves a contact-panel drag; then follows the grid panel.</summary>
    private bool _combatOffsetCustom;
    private string _layoutAccountId = "guest";

    private void Awake()
    {
      // This is a singleton that survives scene loads. A second copy destroys itself before
      // touching Instance.
      if (Instance != null && Instance != this)
      {
        Debug.Log("[RadarUI] Duplicate instance detected, destroying this one");
        Destroy(gameObject);
        return;
      }

      Instance = this;
      // DontDestroyOnLoad only works on root objects, so the object is detached first.
      transform.SetParent(null);
      DontDestroyOnLoad(gameObject);
    }

    private void Start()
    {
      _layoutAccountId = GuiLayoutStorage.ResolveAccountKey();
      ApplyStoredLayout();
      EnsureHudView();
      TokenStorage.ActiveAccountChanged += OnLayoutAccountChanged;
    }

    private void OnDestroy()
    {
      if (Instance == this)
        Instance = null;
      // The layout is saved even when this is the duplicate being destroyed. By then it has not
      // run Start, so it writes the default offsets under "guest".
      SaveStoredLayout();
      TokenStorage.ActiveAccountChanged -= OnLayoutAccountChanged;
    }

    private void OnLayoutAccountChanged(string previousAccountId, string newAccountId)
    {
      // Save under the old account key before switching, so one account's panel drag never lands
      // in another account's layout.
      if (!string.IsNullOrEmpty(_layoutAccountId))
        SaveStoredLayout();
      // An empty account id maps to "guest", the same key used before Start resolves the real one.
      _layoutAccountId = string.IsNullOrEmpty(newAccountId) ? "guest" : newAccountId;
      ApplyStoredLayout();
    }

    private void ApplyStoredLayout()
    {
      RadarLayoutData radarLayout = GuiLayoutStorage.LoadRadar(_layoutAccountId);
      // Older saves kept only offsetX/offsetY. A grid offset of exactly zero in both axes is
      // treated as unset, and the legacy pair is used instead. SaveStoredLayout writes both pairs
      // with the same value so either reader agrees.
      bool hasGridOffset = !Mathf.Approximately(radarLayout.gridOffsetX, 0f)
        || !Mathf.Approximately(radarLayout.gridOffsetY, 0f);
      _gridPanelOffset = hasGridOffset
        ? new Vector2(radarLayout.gridOffsetX, radarLayout.gridOffsetY)
        : new Vector2(radarLayout.offsetX, radarLayout.offsetY);
      _combatPanelOffset = new Vector2(radarLayout.combatOffsetX, radarLayout.combatOffsetY);
      _combatOffsetCustom = radarLayout.combatOffsetSet;
      _isMinimized = !radarLayout.isExpanded;
    }

    private void SaveStoredLayout()
    {
      GuiLayoutStorage.SaveRadarLayout(new RadarLayoutData
      {
        gridOffsetX = _gridPanelOffset.x,
        gridOffsetY = _gridPanelOffset.y,
        combatOffsetX = _combatPanelOffset.x,
        combatOffsetY = _combatPanelOffset.y,
        combatOffsetSet = _combatOffsetCustom,
        isExpanded = !_isMinimized,
        offsetX = _gridPanelOffset.x,
        offsetY = _gridPanelOffset.y
      }, _layoutAccountId);
    }

    /// <summary>Locked HUD target transform (may be null).</summary>
    public Transform GetLockedTarget() => _lockedTarget;

    public bool IsMultiTargetLockActive => _multiLockedTargets.Count > 0;

    public IReadOnlyList<Transform> GetMultiLockedTargets() => _multiLockedTargets;

    public bool IsMultiLocked(Transform target)
    {
      if (target == null) return false;
      for (int i = 0; i < _multiLockedTargets.Count; i++)
      {
        Transform locked = _multiLockedTargets[i];
        if (locked != null && EntityInfo.IsSameContact(locked, target))
          return true;
      }
      return false;
    }

    public Vector2 TargetIconScreenPosition { get; private set; }

    public void ClearLockedTarget()
    {
      Debug.Log($"[RadarUI] Target lock cleared");
      _lockedTarget = null;
      _hasCachedAlignment = false;
      _lootRadarStatusUntil = 0f;
      _tradeRadarStatusUntil = 0f;
      _pendingTradeTargetId = 0;
      _displayTargetName = "—";
      _displayTargetHp = "—";
      _lastTargetInfoRefreshTime = 0f;
      NotifyTargetingBridge();
    }

    private void ClearMultiTargetLocks()
    {
      _multiLockedTargets.Clear();
    }

    private void OnMultiLockButtonClicked()
    {
      if (_lockedTarget == null)
        return;

      if (IsMultiLocked(_lockedTarget))
      {
        TryRemoveMultiLockedTarget(_lockedTarget);
        return;
      }

      TryAddMultiLockedTarget(_lockedTarget);
    }

    private bool TryAddMultiLockedTarget(Transform target)
    {
      if (target == null)
        return false;

      // The lock transform is normalised first, so the duplicate check and the stored transform
      // use the same object that SetLockedTarget would use.
      target = CombatTargeting.ResolveLockTransform(target);
      EntityInfo info = EntityInfo.FindForTransform(target);
      if (info == null || !info.IsAttackable)
        return false;

      int numId = CombatTargeting.ResolveEntityId(target);
      if (numId <= 0)
        return false;

      if (IsMultiLocked(target))
        return false;

      // Store the EntityInfo's own transform rather than the passed one, so every multi-lock entry
      // points at a contact root.
      _multiLockedTargets.Add(info.transform);
      NotifyTargetingBridge();
      return true;
    }

    private bool TryRemoveMultiLockedTarget(Transform target)
    {
      if (target == null)
        return false;

      target = CombatTargeting.ResolveLockTransform(target);
      // Matching goes through IsSameContact, so any transform of the same contact removes its
      // entry, not only the stored root transform.
      int removed = _multiLockedTargets.RemoveAll(t => t != null && EntityInfo.IsSameContact(t, target));
      if (removed <= 0)
        return false;

      NotifyTargetingBridge();
      return true;
    }

    public void RemoveMultiLockedByEntityId(int entityId)
    {
      if (entityId <= 0) return;
      // Null entries and entries whose EntityInfo can no longer be found are also removed, so each
      // call prunes dead locks as well.
      _multiLockedTargets.RemoveAll(t =>
      {
        if (t == null) return true;
        EntityInfo info = EntityInfo.FindForTransform(t);
        return info == null || info.GetCombatEntityId() == entityId;
      });

      if (_lockedTarget != null)
      {
        EntityInfo lockedInfo = EntityInfo.FindForTransform(_lockedTarget);
        // If the primary lock is the one removed, promotion takes the first remaining multi-lock.
        // The primary is cleared only when none remain.
        if (lockedInfo == null || lockedInfo.GetCombatEntityId() == entityId)
          PromoteNextMultiLockAsPrimary();
      }
    }

    /// <summary>
    /// When the primary radar lock dies, promote the next valid multi-lock without
    /// clearing secondary locks. Clears entirely only when no other target is left.
    /// </summary>
    private void PromoteNextMultiLockAsPrimary()
    {
      PruneMultiLockedTargets();
      if (_multiLockedTargets.Count == 0)
      {
        ClearLockedTarget();
        return;
      }

      // The promoted target stays in the multi-lock list, so it is both primary and multi-locked.
      SetLockedTarget(_multiLockedTargets[0]);
    }

    private void PruneMultiLockedTargets()
    {
      _multiLockedTargets.RemoveAll(t => t == null || t.gameObject == null);
    }

    public void NotifyCombatTargetDestroyed(int entityId)
    {
      RemoveMultiLockedByEntityId(entityId);
      if (_multiLockedTargets.Count > 0)
        NotifyTargetingBridge();
    }

    /// <summary>Clears radar caches when the local ship is destroyed.</summary>
    public void NotifyPlayerDestroyed(int entityId)
    {
      if (entityId <= 0) return;
      // This drops the entry from the cached list at once, without waiting for the next scan.
      _cachedEntities.RemoveAll(e => e != null && e.GetCombatEntityId() == entityId);
      if (_lockedTarget == null)
        return;
      EntityInfo lockedInfo = EntityInfo.FindForTransform(_lockedTarget);
      if (lockedInfo != null && lockedInfo.GetCombatEntityId() == entityId)
        ClearLockedTarget();
      RemoveMultiLockedByEntityId(entityId);
    }

    /// <summary>Rescan radar after respawn.</summary>
    public void NotifyPlayerReconstructed(int entityId)
    {
      if (entityId <= 0) return;
      _lastScanTime = 0f;
    }

    /// <summary>Radar red blink on the attacker's cell.</summary>
    public void NotifyUnderAttack(int attackerEntityId)
    {
      if (attackerEntityId <= 0) return;
      _underAttackUntilByEntityId[attackerEntityId] = Time.unscaledTime + UnderAttackHighlightSeconds;
    }

    private void SetLockedTarget(Transform target)
    {
      _lockedTarget = CombatTargeting.ResolveLockTransform(target);
      _hasCachedAlignment = false;
      _lootRadarStatusUntil = 0f;
      _tradeRadarStatusUntil = 0f;
      _pendingTradeTargetId = 0;
      _lastTargetInfoRefreshTime = 0f;
      // The timestamp is zeroed and then refreshed directly, so the name and hull show on the same
      // frame as the lock instead of after the 1 s refresh interval.
      RefreshTargetInfoDisplay();
      _lastTargetInfoRefreshTime = Time.time;
      NotifyTargetingBridge();
      // Trade and loot status timers and any pending invite belong to the previous target, so they
      // are reset on every lock change.
      TutorialManager.NotifyRadarTargetLocked(_lockedTarget);
    }

    /// <summary>Tutorial expert: un-dock the HUD so contact intel row is visible.</summary>
    public void EnsureExpandedForTutorial()
    {
      if (!_isMinimized)
        return;
      _isMinimized = false;
      SaveStoredLayout();
    }

    public void RequestImmediateScan()
    {
      _lastScanTime = 0f;
    }

    public void SetTutorialCellHighlight(EntityInfo info)
    {
      _tutorialCellHighlight = info;
      EnsureHudView();
      _hudView?.SetTutorialCellHighlight(info);
    }

    public void ClearTutorialCellHighlight()
    {
      _tutorialCellHighlight = null;
      _hudView?.ClearTutorialCellHighlight();
    }

    public void SetTutorialGridPriorityEntity(EntityInfo info)
    {
      _tutorialGridPriorityEntity = info;
    }

    public void ClearTutorialGridPriorityEntity()
    {
      _tutorialGridPriorityEntity = null;
    }

    public bool TryGetGridCellRectTransform(EntityInfo info, out RectTransform cellRect)
    {
      EnsureHudView();
      if (_hudView == null)
      {
        cellRect = null;
        return false;
      }
      return _hudView.TryGetCellRectTransform(info, out cellRect);
    }

    private bool IsLootRadarStatusActive()
    {
      return _lootRadarStatusUntil > Time.unscaledTime;
    }

    private bool IsTradeRadarStatusActive()
    {
      return _tradeRadarStatusUntil > Time.unscaledTime;
    }

    private static bool TryGetPlayerEntityId(EntityInfo info, out int playerId)
    {
      playerId = 0;
      if (info == null)
        return false;

      playerId = info.GetCombatEntityId();
      // Remote player objects may lack a combat id; the id is then parsed from a "RemotePlayer_"
      // root name.
      if (playerId <= 0 &&
          EntityInfo.TryParseRemotePlayerRootId(info.transform.root.name, out int rootId))
        playerId = rootId;
      if (playerId <= 0)
        return false;

      // When the snapshot has the entity, its type decides the result. The GM, tag and root-name
      // checks below only apply without snapshot data.
      if (TryGetSnapshotEntity(playerId, out EntityState snapEntity))
        return snapEntity.EntityType == EntityTypes.Player;

      if (PlayerTracker.Instance != null && PlayerTracker.Instance.IsGmSpawnedEntity(playerId))
        return false;

      if (info.CompareTag("NPC"))
        return false;

      if (info.CompareTag("Player"))
        return true;

      string rootName = info.transform.root.name;
      return !string.IsNullOrEmpty(rootName) && rootName.StartsWith("RemotePlayer_", StringComparison.Ordinal);
    }

    private static bool IsOtherPlayerEntity(EntityInfo info)
    {
      if (!TryGetPlayerEntityId(info, out int playerId))
        return false;

      NetClient client = NetClient.Instance;
      // With no network client, every player contact counts as another player.
      return client == null || playerId != client.PlayerId;
    }

    private static string FormatPlayerNumber(int playerId)
    {
      return $"#{playerId}";
    }

    private void EnsureLocalPlayerTransform()
    {
      if (_playerTransform != null)
        return;
      PlayerTracker tracker = PlayerTracker.Instance;
      if (tracker?.LocalPlayer != null)
        _playerTransform = tracker.LocalPlayer.transform;
      else
      {
        NetClient net = NetClient.Instance;
        if (net != null && net.PlayerId > 0)
        {
          GameObject shipGo = GameObject.Find($"PlayerShip_{net.PlayerId}");
          if (shipGo != null)
            _playerTransform = shipGo.transform;
        }
      }
    }

    /// <summary>Prefer server player_name from snapshot over resolver cache.</summary>
    private static string ResolvePlayerAccountName(int entityId, EntityState entity = null)
    {
      if (entity != null && entity.EntityType == EntityTypes.Player &&
          !string.IsNullOrEmpty(entity.PlayerDisplayName))
        return entity.PlayerDisplayName;

      return PlayerIdentity.ResolveDisplayName(entityId);
    }

    private static bool TryGetLockedPlayerId(Transform target, out int playerId)
    {
      playerId = 0;
      if (target == null)
        return false;

      EntityInfo info = EntityInfo.FindForTransform(target);
      if (!TryGetPlayerEntityId(info, out playerId))
        return false;

      // Trade is only for other players, never for own ship.
      NetClient net = NetClient.Instance;
      // The local player's own ship never counts as a trade target.
      if (net != null && playerId == net.PlayerId)
        return false;

      return true;
    }

    private bool IsLockedOtherPlayer(Transform target)
    {
      return TryGetLockedPlayerId(target, out _);
    }

    /// <summary>Pending trade invite for the *current* radar-locked player only.</summary>
    private bool IsTradeInvitePendingForLockedTarget()
    {
      // A pending invite counts only for the player that is locked now. Switching to another
      // player hides the pending state without cancelling it.
      return _pendingTradeTargetId != 0 &&
             TryGetLockedPlayerId(_lockedTarget, out int lockedId) &&
             lockedId == _pendingTradeTargetId;
    }

    private float GetDistanceToLockedTarget()
    {
      // float.MaxValue makes every range check fail when the distance cannot be measured, so loot
      // and trade stay disabled.
      if (_lockedTarget == null)
        return float.MaxValue;
      if (_playerTransform == null)
        EnsureLocalPlayerTransform();
      if (_playerTransform == null)
        return float.MaxValue;
      return Vector3.Distance(_playerTransform.position, _lockedTarget.position);
    }

    private bool IsLockedLootBoxWithinReach()
    {
      // 20 m is the loot reach. OnLootClicked checks the same value.
      return IsLockedLootBox(_lockedTarget) && GetDistanceToLockedTarget() <= 20f;
    }

    private bool IsLockedPlayerWithinTradeRange()
    {
      return GetDistanceToLockedTarget() <= TradeProximityMeters;
    }

    private static bool IsLockedLootBox(Transform target)
    {
      if (target == null)
        return false;
      GmStructureEntityView view = target.GetComponentInParent<GmStructureEntityView>();
      return view != null && view.PrefabName == "LootBox" && view.ServerEntityId > 0;
    }

    private static bool TryGetLootBoxFromLocked(Transform target, out int entityId, out byte accessState)
    {
      entityId = 0;
      accessState = 0;
      if (target == null)
        return false;
      GmStructureEntityView view = target.GetComponentInParent<GmStructureEntityView>();
      if (view == null || view.PrefabName != "LootBox" || view.ServerEntityId <= 0)
        return false;
      entityId = view.ServerEntityId;
      accessState = view.LootBoxAccessState;
      return true;
    }

    private static void NotifyTargetingBridge()
    {
      PlayerTracker tracker = PlayerTracker.Instance;
      if (tracker?.LocalPlayer == null)
        return;

      var bridge = tracker.LocalPlayer.GetComponent<WeaponTargetingBridge>();
      bridge?.SyncFromRadarLock();
    }

    private bool IsTargetEngaged(EntityInfo info)
    {
      if (info == null) return false;
      if (info.IsEngaged) return true;

      if (_lockedTarget == null ||
          !EntityInfo.IsSameContact(info.transform, _lockedTarget))
        return false;

      PlayerTracker tracker = PlayerTracker.Instance;
      var engagement = tracker?.LocalPlayer?.GetComponent<WeaponEngagementController>();
      return engagement != null && engagement.IsAttackingTarget(info.transform);
    }

    private void RefreshAlignmentFromEngagement()
    {
      var engagement = ResolveWeaponEngagement();
      if (engagement == null || !engagement.HasActivatedWeapons)
      {
        _hasCachedAlignment = false;
        return;
      }

      _cachedAligned = engagement.IsAimAlignedWithLockedTarget;
      _hasCachedAlignment = true;
    }

    private static WeaponEngagementController ResolveWeaponEngagement()
    {
      PlayerTracker tracker = PlayerTracker.Instance;
      return tracker?.LocalPlayer != null
        ? tracker.LocalPlayer.GetComponent<WeaponEngagementController>()
        : null;
    }

    private static int ComputeGridRowCount(int entityCount)
    {
      if (entityCount <= 0)
        return 1;
      // Rows are ceil(min(count, 15) / 4), capped at 5. For example, 15 contacts give ceil(3.75) =
      // 4 rows and 5 contacts give 2 rows. Zero contacts still reserve one row so the grid keeps a
      // height.
      return Mathf.Min(
        5,
        Mathf.CeilToInt(Mathf.Min(entityCount, 15) / 4f));
    }

    private void EnsureHudView()
    {
      if (_hudView != null)
        return;

      _hudView = RadarHudView.Create(transform);
      // A cell click always replaces the primary lock; it does not add to the multi-lock list.
      _hudView.CellClicked = entry =>
      {
        if (entry != null)
          SetLockedTarget(entry.transform);
      };
      _hudView.OnApproach = OnApproachClicked;
      _hudView.OnOrbit = OnOrbitClicked;
      _hudView.OnLoot = OnLootClicked;
      // Range is checked at click time, so an out-of-range click starts the "GET CLOSER" status
      // instead of sending an invite.
      _hudView.OnTrade = () => OnTradeClicked(IsLockedPlayerWithinTradeRange());
      _hudView.OnMultiLock = OnMultiLockButtonClicked;
      _hudView.OnRelease = ReleaseLockedTarget;
      _hudView.GridDragEnded = OnGridDragEnded;
      _hudView.ContactDragEnded = OnContactDragEnded;
    }

    private void OnGridDragEnded()
    {
      if (_hudView == null)
        return;
      _gridPanelOffset = _hudView.CaptureGridOffset();
      SaveStoredLayout();
    }

    private void OnContactDragEnded()
    {
      if (_hudView == null)
        return;
      // After the first contact-panel drag, the contact panel keeps its own offset instead of
      // following the grid panel.
      _combatOffsetCustom = true;
      _combatPanelOffset = _hudView.CaptureContactOffset();
      SaveStoredLayout();
    }

    private void LateUpdate()
    {
      RefreshHudPresentation();
    }

    /// <summary>Called after shared HUD canvas visibility changes (wreck/respawn).</summary>
    public void ApplyVisibility()
    {
      RefreshHudPresentation();
    }

    private void RefreshHudPresentation()
    {
      EnsureHudView();

      Scene activeScene = SceneManager.GetActiveScene();
      // A minimised radar, the Login scene, or a hidden ship HUD hides the view and zeroes the
      // icon position that other code reads.
      if (activeScene.name == "Login" || _isMinimized ||
          !ShipHudVisibility.ShouldRender())
      {
        _hudView.SetHudVisible(false);
        TargetIconScreenPosition = Vector2.zero;
        return;
      }

      _hudView.SetHudVisible(true);

      int rowCount = ComputeGridRowCount(_cachedEntities.Count);
      bool hasLock = _lockedTarget != null;
      bool showLootOutOfReach = hasLock && IsLootRadarStatusActive() && IsLockedLootBox(_lockedTarget);
      bool showTradeOutOfRange = hasLock && IsTradeRadarStatusActive() && IsLockedOtherPlayer(_lockedTarget);
      EntityInfo lockedInfo = hasLock ? EntityInfo.FindForTransform(_lockedTarget) : null;
      bool activelyHarvesting = IsActivelyHarvestingLockedAsteroid(lockedInfo);
      // The status line is shown only with a lock, and only when there is something to report:
      // weapons active, mining, or a loot or trade range warning.
      bool includeStatusMessage = hasLock &&
        (IsWeaponEngaged() || activelyHarvesting || showLootOutOfReach || showTradeOutOfRange);

      _hudView.ApplyLayout(rowCount, _gridPanelOffset, _combatPanelOffset, _combatOffsetCustom, hasLock);
      _hudView.SetTutorialCellHighlight(_tutorialCellHighlight);
      _hudView.RefreshGrid(BuildGridPresentations());

      if (hasLock)
      {
        var engagement = ResolveWeaponEngagement();
        _hudView.RefreshContact(BuildContactPresentation(
          showLootOutOfReach, showTradeOutOfRange, engagement, includeStatusMessage, activelyHarvesting));
        TargetIconScreenPosition = _hudView.GetCombatIconScreenPosition();
      }
      else
        TargetIconScreenPosition = Vector2.zero;
    }

    private List<RadarHudView.GridCellPresentation> BuildGridPresentations()
    {
      var list = new List<RadarHudView.GridCellPresentation>();
      // The grid shows at most 15 cells, the same cap ComputeGridRowCount uses. Anything past the
      // 15 nearest (after the priority moves in Scan) stays cached but is not drawn.
      int displayEntityCount = Mathf.Min(
        15,
        _cachedEntities.Count);
      for (int i = 0; i < displayEntityCount; i++)
      {
        EntityInfo entry = _cachedEntities[i];
        if (entry == null) continue;
        string iconKey;
        RadarIconService.TryGetKey(entry, out iconKey);
        list.Add(new RadarHudView.GridCellPresentation
        {
          Info = entry,
          Tint = ResolveCellColor(entry),
          FaIconKey = iconKey,
          DistanceLabel = $"{entry.CachedDistance:F0}m"
        });
      }
      return list;
    }

    private RadarHudView.ContactPresentation BuildContactPresentation(
      bool showLootOutOfReach,
      bool showTradeOutOfRange,
      WeaponEngagementController engagement,
      bool includeStatusMessage,
      bool activelyHarvesting)
    {
      EntityInfo lockedInfo = EntityInfo.FindForTransform(_lockedTarget);
      string lockedIconKey;
      RadarIconService.TryGetKey(lockedInfo, out lockedIconKey);

      bool profile = lockedInfo != null && TryGetPlayerEntityId(lockedInfo, out int playerId);
      if (_autopilot == null && _playerTransform != null)
        _autopilot = _playerTransform.GetComponentInParent<ShipAutopilot>();

      string statusText = string.Empty;
      Color statusColor = Color.white;
      bool statusPulse = false;
      if (includeStatusMessage)
      {
        ResolveCombatStatus(
          engagement,
          showLootOutOfReach,
          showTradeOutOfRange,
          activelyHarvesting,
          _hasCachedAlignment && _cachedAligned,
          out statusText,
          out statusColor,
          out statusPulse);
      }

      float distMeters = GetDistanceToLockedTarget();

      return new RadarHudView.ContactPresentation
      {
        Name = _lockedTarget != null ? ResolveTargetName(_lockedTarget) : _displayTargetName,
        DistanceSpeedLine = FormatDistanceSpeedLine(_lockedTarget, distMeters),
        Hp = _displayTargetHp,
        Faction = ResolveTargetFaction(_lockedTarget),
        CenterTint = lockedInfo != null ? ResolveCellColor(lockedInfo) : RadarHudView.CellBaseFill,
        FaIconKey = lockedIconKey,
        ShowProfileAvatar = profile,
        ApproachActive = _autopilot != null && _autopilot.IsApproaching,
        OrbitActive = _autopilot != null && _autopilot.IsOrbiting,
        MultiLockActive = _lockedTarget != null && IsMultiLocked(_lockedTarget),
        ShowLootButton = IsLockedLootBox(_lockedTarget),
        LootActive = IsLockedLootBoxWithinReach(),
        ShowTradeButton = IsLockedOtherPlayer(_lockedTarget),
        TradeEnabled = IsLockedPlayerWithinTradeRange(),
        TradeInvitePending = IsTradeInvitePendingForLockedTarget(),
        StatusText = statusText,
        StatusColor = statusColor,
        StatusPulse = statusPulse
      };
    }

    private static void ResolveCombatStatus(
      WeaponEngagementController engagement,
      bool showLootOutOfReach,
      bool showTradeOutOfRange,
      bool activelyHarvesting,
      bool aligned,
      out string statusText,
      out Color statusColor,
      out bool statusPulse)
    {
      statusPulse = false;

      // The first matching rule wins. Mining beats the trade and loot range warnings, and those
      // beat weapon gate failures.
      if (activelyHarvesting)
      {
        statusText = "Mining";
        statusColor = new Color(0.35f, 1f, 0.45f, 1f);
        statusPulse = true;
        return;
      }

      if (showTradeOutOfRange)
      {
        statusText = TradeOutOfRangeMessage;
        statusColor = new Color(1f, 0.25f, 0.25f, 1f);
        return;
      }

      if (showLootOutOfReach)
      {
        statusText = LootOutOfReachMessage;
        statusColor = new Color(1f, 0.25f, 0.25f, 1f);
        return;
      }

      WeaponGateFailure? primaryFailure = engagement?.GetPrimaryRadarStatusFailure();
      if (primaryFailure == WeaponGateFailure.NoAmmo)
      {
        statusText = "OUT OF AMMO";
        statusColor = new Color(1f, 0.55f, 0.2f, 1f);
        return;
      }

      if (primaryFailure == WeaponGateFailure.InSafeZone)
      {
        statusText = "SAFE ZONE";
        statusColor = new Color(0.45f, 0.85f, 1f, 1f);
        return;
      }

      if (primaryFailure == WeaponGateFailure.OutOfRange)
      {
        statusText = "OUT OF REACH";
        statusColor = new Color(1f, 0.25f, 0.25f, 1f);
        return;
      }

      if (primaryFailure == WeaponGateFailure.InsufficientEnergy)
      {
        statusText = "OUT OF ENERGY";
        statusColor = new Color(1f, 0.85f, 0.25f, 1f);
        return;
      }

      if (primaryFailure == WeaponGateFailure.CargoFull)
      {
        statusText = "CARGO HOLD FULL";
        statusColor = new Color(1f, 0.55f, 0.25f, 1f);
        return;
      }

      if (primaryFailure == WeaponGateFailure.NotAligned)
      {
        statusText = "OUT OF VECTOR";
        statusColor = new Color(1f, 0.3f, 0.3f, 1f);
        return;
      }

      // With no gate failure, the text depends on the cached alignment. If alignment has not been
      // evaluated yet, it reads OUT OF VECTOR.
      if (aligned)
      {
        statusText = "TARGET LOCKED";
        statusColor = new Color(0.35f, 1f, 0.45f, 1f);
        return;
      }

      statusText = "OUT OF VECTOR";
      statusColor = new Color(1f, 0.3f, 0.3f, 1f);
    }

    private void RefreshTargetInfoDisplay()
    {
      if (_lockedTarget == null)
      {
        _displayTargetName = "—";
        _displayTargetHp = "—";
        return;
      }
      _displayTargetName = ResolveTargetName(_lockedTarget);
      if (TryResolveTargetVitals(_lockedTarget, out float current, out float max))
        _displayTargetHp = $"{current:F0}/{max:F0}";
      else
        _displayTargetHp = "—";
    }

    /// <summary>
    /// Localized distance and speed line for the locked contact.
    /// </summary>
    private static string FormatDistanceSpeedLine(Transform target, float distanceMeters)
    {
      if (target == null)
        return Loc.Get("radar.distance_speed_empty");
      float speed = ResolveTargetSpeedMps(target);
      return Loc.Get("radar.distance_speed")
        .Replace("{distance}", distanceMeters.ToString("F0"))
        .Replace("{speed}", speed.ToString("F0"));
    }

    /// <summary>
    /// Snapshot linear velocity magnitude first; then ship controller or rigidbody speed.
    /// </summary>
    private static float ResolveTargetSpeedMps(Transform target)
    {
      if (target == null)
        return 0f;
      int entityId = EntityInfo.ResolveCombatEntityId(target);
      if (entityId > 0 && TryGetSnapshotEntity(entityId, out EntityState e))
      {
        // This is the snapshot speed, computed manually from the velocity components. A magnitude
        // at or below 0.01 is treated as no data, so the ship controller or rigidbody speed is
        // used next.
        float sq = e.Velocity.X * e.Velocity.X + e.Velocity.Y * e.Velocity.Y + e.Velocity.Z * e.Velocity.Z;
        float mag = Mathf.Sqrt(sq);
        if (mag > 0.01f)
          return mag;
      }

      ShipController ship = target.GetComponentInParent<ShipController>();
      if (ship != null)
        return ship.CurrentSpeed;

      Rigidbody body = target.GetComponentInParent<Rigidbody>();
      if (body != null)
        return body.linearVelocity.magnitude;

      return 0f;
    }

    /// <summary>
    /// Faction string from the latest world snapshot (per player), or a resolved faction label.
    /// </summary>
    private static string ResolveTargetFaction(Transform target)
    {
      if (target == null)
        return Loc.Get("radar.no_faction");

      EntityInfo info = EntityInfo.FindCombatEntityInfo(target);
      int entityId = EntityInfo.ResolveCombatEntityId(target);
      // A faction name from the snapshot wins. GM-spawned entities without one get the fixed
      // label, as do NPC-tagged or GM-spawned contacts found without snapshot data.
      if (entityId > 0 && TryGetSnapshotEntity(entityId, out EntityState entityState))
      {
        if (!string.IsNullOrEmpty(entityState.FactionDisplayName))
          return entityState.FactionDisplayName;
        if (entityState.EntityType == EntityTypes.GmSpawnedEntity)
          return "Lars Piracy Org";
      }

      if (info != null)
      {
        bool isNpc = info.CompareTag("NPC");
        bool isGmSpawnedNpc = PlayerTracker.Instance != null &&
          PlayerTracker.Instance.IsGmSpawnedEntity(entityId);
        if (isNpc || isGmSpawnedNpc)
          return "Lars Piracy Org";
      }

      return Loc.Get("radar.no_faction");
    }

    private static string ResolveTargetName(Transform target)
    {
      if (target == null)
        return "—";

      // Structure prefab names and harvestable rocks are checked before any snapshot lookup, so
      // they never show a player or NPC name.
      GmStructureEntityView structureView = target.GetComponentInParent<GmStructureEntityView>();
      if (structureView != null && !string.IsNullOrEmpty(structureView.PrefabName))
        return structureView.PrefabName;

      EntityInfo rockInfo = EntityInfo.FindForTransform(target);
      if (rockInfo != null && rockInfo.CanHarvest)
        return "Asteroid";

      EntityInfo info = EntityInfo.FindCombatEntityInfo(target);
      int entityId = EntityInfo.ResolveCombatEntityId(target);
      if (entityId > 0 && TryGetSnapshotEntity(entityId, out EntityState entityState))
      {
        if (entityState.EntityType == EntityTypes.GmSpawnedEntity)
        {
          if (!string.IsNullOrEmpty(entityState.GmEntityDisplayName))
            return entityState.GmEntityDisplayName;
          if (!string.IsNullOrEmpty(entityState.GmEntityTemplateId))
            return entityState.GmEntityTemplateId;
        }

        if (entityState.EntityType == EntityTypes.GmStructure &&
            !string.IsNullOrEmpty(entityState.StructurePrefabName))
          return entityState.StructurePrefabName;

        if (entityState.EntityType == EntityTypes.Player)
        {
          string playerName = ResolvePlayerAccountName(entityId, entityState);
          // A "#id" placeholder from the name cache is skipped, so later sources can still supply
          // a real name before falling back to "#id".
          if (!IsPlayerIdFallback(playerName))
            return playerName;
        }

        if (entityState.EntityType == EntityTypes.Npc)
          return $"NPC #{entityId}";
      }

      if (info != null && info.CompareTag("NPC"))
        return target.root.name;

      if (info != null && TryGetPlayerEntityId(info, out int playerFromInfo))
      {
        string infoAccountName = ResolvePlayerAccountName(playerFromInfo);
        if (!IsPlayerIdFallback(infoAccountName))
          return infoAccountName;
      }

      if (info != null && !string.IsNullOrEmpty(info.ContactDisplayName))
        return info.ContactDisplayName;

      if (entityId > 0)
      {
        string accountName = PlayerIdentity.ResolveDisplayName(entityId);
        if (!IsPlayerIdFallback(accountName))
          return accountName;
      }

      // Contacts with no combat id show their root object name instead of "#0".
      if (entityId <= 0)
        return target.root.name;

      return FormatPlayerNumber(entityId);
    }

    /// <summary>True when the cache only has a #id placeholder (not a real player/server name).</summary>
    private static bool IsPlayerIdFallback(string value)
    {
      if (string.IsNullOrEmpty(value) || value[0] != '#')
        return false;
      for (int i = 1; i < value.Length; i++)
      {
        char c = value[i];
        if (c < '0' || c > '9')
          return false;
      }
      // The string "#" alone is not a placeholder; at least one digit is needed. "#42" matches,
      // and "#4a" does not.
      return value.Length > 1;
    }

    private static bool TryResolveTargetVitals(Transform target, out float current, out float max)
    {
      current = 0f;
      max = 0f;
      if (target == null)
        return false;
      CombatLogic combat = target.GetComponentInParent<CombatLogic>();
      // Components with a positive maximum win over snapshot data. A max of 0 is treated as
      // unknown, which keeps the "current/max" text from showing 0/0.
      if (combat != null && combat.TotalStructure > 0f)
      {
        current = combat.CurrentStructure;
        max = combat.TotalStructure;
        return true;
      }
      GmSpawnedStructure gmEntity = target.GetComponentInParent<GmSpawnedStructure>();
      if (gmEntity != null && gmEntity.MaxStructure > 0f)
      {
        current = gmEntity.CurrentStructure;
        max = gmEntity.MaxStructure;
        return true;
      }

      EntityInfo.FindCombatEntityInfo(target);
      int entityId = EntityInfo.ResolveCombatEntityId(target);
      if (entityId > 0 && TryGetSnapshotEntity(entityId, out EntityState entityState))
      {
        if (entityState.StructureMax > 0f)
        {
          current = entityState.StructureCurrent;
          max = entityState.StructureMax;
          return true;
        }
      }
      return false;
    }

    private static bool TryGetSnapshotEntity(int entityId, out EntityState entity)
    {
      entity = null;
      if (entityId <= 0) return false;
      WorldSnapshot snapshot = NetClient.Instance?.LatestSnapshot;
      if (snapshot?.Entities != null)
      {
        // This is a linear search of the latest snapshot. If the entity is absent, the tracker's
        // last known state is used, so contacts that dropped out of the snapshot still resolve.
        foreach (EntityState e in snapshot.Entities)
        {
          if (e.EntityId != entityId) continue;
          entity = e;
          return true;
        }
      }
      return PlayerTracker.TryGetLastKnownEntityState(entityId, out entity);
    }

    private void OnApproachClicked()
    {
      if (_lockedTarget == null)
        return;
      if (_autopilot == null && _playerTransform != null)
        _autopilot = _playerTransform.GetComponentInParent<ShipAutopilot>();
      _autopilot?.ApproachTarget(
        _lockedTarget,
        AutopilotApproachDistance.ResolveRadarApproachStopDistance(_lockedTarget));
      TutorialManager.NotifyRadarApproachClicked();
    }

    private void OnOrbitClicked()
    {
      if (_lockedTarget == null)
        return;
      if (_autopilot == null && _playerTransform != null)
        _autopilot = _playerTransform.GetComponentInParent<ShipAutopilot>();
      _autopilot?.OrbitTarget(_lockedTarget);
    }

    private void OnLootClicked()
    {
      if (_lockedTarget == null)
        return;
      if (!TryGetLootBoxFromLocked(_lockedTarget, out int entityId, out byte accessState))
        return;

      if (_playerTransform == null)
        EnsureLocalPlayerTransform();
      if (_playerTransform == null)
        return;
      // Recompute the distance here rather than trusting the button state. Out of reach shows
      // "LOOT OUT OF REACH" for 3 s and does not open the UI.
      if (Vector3.Distance(_playerTransform.position, _lockedTarget.position) > 20f)
      {
        _lootRadarStatusUntil = Time.unscaledTime + LootRadarStatusSeconds;
        return;
      }

      _lootRadarStatusUntil = 0f;
      LootBoxUI.EnsureExists();
      LootBoxUI.Show(entityId);
      TutorialManager.NotifyTutorialLootBoxOpened(entityId);
    }

    private void OnTradeClicked(bool inRange)
    {
      if (_lockedTarget == null)
        return;
      if (!TryGetLockedPlayerId(_lockedTarget, out int targetEntityId))
        return;
      if (!inRange)
      {
        _tradeRadarStatusUntil = Time.unscaledTime + TradeRadarStatusSeconds;
        return;
      }
      // A second click on the same player while an invite is pending sends nothing. The pending id
      // is cleared by a denial or by any session-state packet.
      if (_pendingTradeTargetId == targetEntityId)
        return;
      _tradeRadarStatusUntil = 0f;
      _pendingTradeTargetId = targetEntityId;
      TradeSessionUI.Instance.EnsureSubscribed();
      TradeClient.Instance.EnsureHandlers();
      // Unsubscribe before subscribing so repeated invites never stack duplicate handlers.
      TradeClient.Instance.OnInviteDenied -= OnTradeInviteDenied;
      TradeClient.Instance.OnInviteDenied += OnTradeInviteDenied;
      TradeClient.Instance.OnSessionState -= OnTradeSessionState;
      TradeClient.Instance.OnSessionState += OnTradeSessionState;
      TradeClient.Instance.SendPlayerTradeInvite(targetEntityId);
    }

    private void OnTradeInviteDenied(TradeInviteDeniedNotify notify)
    {
      _pendingTradeTargetId = 0;
    }

    private void OnTradeSessionState(TradeSessionStatePacket packet)
    {
      _pendingTradeTargetId = 0;
    }

    private void ReleaseLockedTarget()
    {
      // Releasing drops both the multi-locks and the primary lock, and stops autopilot.
      // ClearLockedTarget alone would leave the multi-locks in place.
      ClearMultiTargetLocks();
      ClearLockedTarget();
      if (_autopilot != null)
        _autopilot.ClearTarget();
    }

    public bool IsExpanded => !_isMinimized;

    public void ToggleFromToolbox()
    {
      if (_isMinimized)
        OpenFromToolbox();
      else
        DockToToolbox();
    }

    public void OpenFromToolbox()
    {
      _isMinimized = false;
      SaveStoredLayout();
      RefreshHudPresentation();
    }

    public void DockToToolbox()
    {
      _isMinimized = true;
      SaveStoredLayout();
    }

    public void ResetToDefault()
    {
      _gridPanelOffset = Vector2.zero;
      _combatPanelOffset = Vector2.zero;
      _combatOffsetCustom = false;
      _isMinimized = true;
      // The stored layout is cleared rather than saved. The next ApplyStoredLayout then loads
      // whatever GuiLayoutStorage returns when no stored layout exists.
      GuiLayoutStorage.ClearRadar(_layoutAccountId);
    }

    private void Update()
    {
      if (GameKeybinds.WasPressedThisFrame(GameKeybindAction.ToggleRadar) && !UiInputBlocker.ShouldBlockGameplayShortcuts() && ShipHudVisibility.IsSessionActive())
        ToggleFromToolbox();

      // The Unity null override makes a destroyed target compare equal to null. This catches a
      // locked object destroyed without a NotifyCombatTargetDestroyed call.
      if (_lockedTarget != null && _lockedTarget.gameObject == null)
        ClearLockedTarget();
      PruneMultiLockedTargets();
      PruneExpiredUnderAttackAlerts();

      // Time.time is scaled, so scans pause while timeScale is 0. Setting _lastScanTime to 0
      // forces a scan on the next frame.
      if (Time.time - _lastScanTime > scanInterval)
      {
        Scan();
        _lastScanTime = Time.time;
      }

      if (_lockedTarget != null &&
          Time.time - _lastTargetInfoRefreshTime >= TargetInfoRefreshInterval)
      {
        RefreshTargetInfoDisplay();
        _lastTargetInfoRefreshTime = Time.time;
      }

      if (!_isMinimized && _lockedTarget != null && IsWeaponEngaged())
      {
        // Alignment is polled every 0.1 s instead of every frame. When no cached value exists yet,
        // it is evaluated immediately.
        float alignInterval = 0.1f;
        if (!_hasCachedAlignment ||
          ClientUpdateBudget.ShouldTick(ref _lastAlignmentEvalTime, alignInterval))
          RefreshAlignmentFromEngagement();
      }
      else if (!_isMinimized && _lockedTarget != null)
        _hasCachedAlignment = false;
    }

    private bool IsWeaponEngaged()
    {
      var engagement = ResolveWeaponEngagement();
      return engagement != null && engagement.HasActivatedWeapons;
    }

    private void Scan()
    {
      EnsureLocalPlayerTransform();
      if (_playerTransform == null) return;
      if (_autopilot == null)
        _autopilot = _playerTransform.GetComponentInParent<ShipAutopilot>();

      EntityInfo[] allEntities = FindObjectsByType<EntityInfo>();
      var filtered = new List<EntityInfo>();
      Vector3 playerPos = _playerTransform.position;

      foreach (var info in allEntities)
      {
        if (info == null) continue;
        // Anything under the local ship's root is the player's own ship and is never listed.
        if (info.transform.root == _playerTransform.root) continue;
        if (!info.IsRadarContact) continue;

        // Only show root entities, not child colliders
        if (info.transform.parent != null &&
            info.transform.parent.GetComponentInParent<EntityInfo>() != null) continue;

        float distance = Vector3.Distance(info.transform.position, playerPos);
        if (distance > scanRange) continue;

        info.CachedDistance = distance;
        filtered.Add(info);
      }

      // Sort nearest first, then move special contacts to the front. Each later move inserts at
      // index 0, so the final order is tutorial priority entity, then tutorial rock, then locked
      // target. This keeps them inside the 15-cell grid even when they are far away.
      filtered.Sort((a, b) => a.CachedDistance.CompareTo(b.CachedDistance));

      if (_lockedTarget != null)
      {
        EntityInfo lockedInfo = filtered.Find(e => EntityInfo.IsSameContact(e.transform, _lockedTarget));
        if (lockedInfo != null)
        {
          filtered.Remove(lockedInfo);
          filtered.Insert(0, lockedInfo);
        }
      }

      EntityInfo tutorialRock = filtered.Find(e => e != null && TutorialAsteroid.IsTutorialTransform(e.transform));
      if (tutorialRock != null)
      {
        filtered.Remove(tutorialRock);
        filtered.Insert(0, tutorialRock);
      }

      // Tutorial guide: keep the priority sandbox contact in the grid when nearby.
      if (_tutorialGridPriorityEntity != null)
      {
        EntityInfo priorityEntry = filtered.Find(
          e => e != null && (e == _tutorialGridPriorityEntity ||
                              EntityInfo.IsSameContact(e.transform, _tutorialGridPriorityEntity.transform)));
        if (priorityEntry != null)
        {
          filtered.Remove(priorityEntry);
          filtered.Insert(0, priorityEntry);
        }
      }

      _cachedEntities = filtered;
    }

    private void PruneExpiredUnderAttackAlerts()
    {
      if (_underAttackUntilByEntityId.Count == 0) return;
      float now = Time.unscaledTime;
      // Keys are gathered first and removed afterwards, because removing them during the foreach
      // would invalidate the dictionary enumerator.
      var expired = new List<int>();
      foreach (var pair in _underAttackUntilByEntityId)
      {
        if (pair.Value <= now)
          expired.Add(pair.Key);
      }

      foreach (int entityId in expired)
        _underAttackUntilByEntityId.Remove(entityId);
    }

    private enum RadarCellState
    {
      Normal,
      Engaged,
      Aggressive,
      Targeted,
      UnderAttack,
      HarvestingActive
    }

    private bool IsUnderAttackHighlightActive(int entityId, out bool useEngagedPhase)
    {
      useEngagedPhase = false;
      if (entityId <= 0) return false;
      if (!_underAttackUntilByEntityId.TryGetValue(entityId, out float until) || until <= Time.unscaledTime)
        return false;

      // The blink phase is floor(unscaledTime / 0.5), so the engaged flag flips every half second;
      // at t = 3.7s the phase is 7, which is odd, so the engaged phase is used. Unscaled time
      // keeps the blink running while the game is paused or slowed.
      int phase = Mathf.FloorToInt(Time.unscaledTime / UnderAttackBlinkPeriod);
      useEngagedPhase = phase % 2 == 1;
      return true;
    }

    private RadarCellState ResolveCellState(EntityInfo info)
    {
      // The order of these checks sets priority. An under-attack blink beats mining, mining beats
      // engaged, and engaged beats aggressive and targeted. A locked hostile that is also
      // attacking shows red, not blue.
      if (info == null) return RadarCellState.Normal;

      int entityId = info.GetCombatEntityId();
      if (IsUnderAttackHighlightActive(entityId, out _))
        return RadarCellState.UnderAttack;

      if (IsActivelyHarvestingLockedAsteroid(info))
        return RadarCellState.HarvestingActive;

      if (IsTargetEngaged(info)) return RadarCellState.Engaged;
      if (info.IsAggressive) return RadarCellState.Aggressive;
      if (IsMultiLocked(info.transform))
        return RadarCellState.Targeted;
      if (EntityInfo.IsSameContact(info.transform, _lockedTarget))
        return RadarCellState.Targeted;
      return RadarCellState.Normal;
    }

    private bool IsActivelyHarvestingLockedAsteroid(EntityInfo info)
    {
      if (info == null || !info.CanHarvest)
        return false;
      if (_lockedTarget == null || !EntityInfo.IsSameContact(info.transform, _lockedTarget))
        return false;
      var engagement = ResolveWeaponEngagement();
      if (engagement == null || !engagement.IsActivelyMiningTarget(info.transform))
        return false;
      return true;
    }

    private Color ResolveCellColor(EntityInfo info)
    {
      RadarCellState state = ResolveCellState(info);
      switch (state)
      {
        case RadarCellState.UnderAttack:
          // The alpha follows sin(t * 6) mapped into 0..1, then lerped to 0.2..0.75, so one full
          // pulse takes 2π/6 ≈ 1.05 s. This runs independently of the half-second phase computed
          // in IsUnderAttackHighlightActive.
          float blink = (Mathf.Sin(Time.unscaledTime * 6f) + 1f) * 0.5f;
          return new Color(0.9f, 0.1f, 0.1f, Mathf.Lerp(0.2f, 0.75f, blink));
        case RadarCellState.HarvestingActive:
          // This is a slower pulse than the under-attack one: sin(t * 2) gives about a 3.1 s
          // cycle, with alpha between 0.25 and 0.7.
          float harvestBlink = (Mathf.Sin(Time.unscaledTime * 2f) + 1f) * 0.5f;
          return new Color(0.95f, 0.85f, 0.15f, Mathf.Lerp(0.25f, 0.7f, harvestBlink));
        case RadarCellState.Engaged:
          return new Color(0.85f, 0.1f, 0.1f, 0.6f);
        case RadarCellState.Aggressive:
          return new Color(0.75f, 0.35f, 0.05f, 0.6f);
        case RadarCellState.Targeted:
          return new Color(0.25f, 0.8f, 1f, 0.55f);
        default:
          return new Color(0, 0, 0, 0);
      }
    }
  }
}
