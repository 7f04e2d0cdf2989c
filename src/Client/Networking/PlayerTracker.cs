/*
 * Keeps the client's copy of entity positions in step with server snapshots. The local ship's pose
 * goes into outgoing input commands and is nudged toward the server position. Remote players and
 * NPCs each get a buffer of tick-stamped snapshots, which FixedUpdate interpolates, extrapolates
 * or smooths into transforms. Update re-evaluates an activity tier every 3 seconds, asks the
 * server for it through NetClient, and falls back to the local guess when no answer comes. GM
 * structures are spawned, updated and destroyed from snapshot membership once per new server tick.
 * The many per-id dictionaries are cleared together by RemoveRemotePlayer, CleanupTimedOutEntities
 * and the session reset methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MessagePack;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Client.Gameplay;
using VelteDor.Client.VFX;
using VelteDor.Client.Services.Core;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Icons;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// Coordinates position synchronization for the local ship and all remote entities.
    /// 
    /// STRATEGY:
    /// - Local ship: reports its position and reconciles against the server position
    /// - Remote ships and NPCs: tick-based interpolation with capped extrapolation
    /// - Activity states select the reporting frequency (0.2Hz-60Hz)
    /// </summary>
    public class PlayerTracker : MonoBehaviour
    {
        /// <summary>
        /// interpolationBackTicks has no initializer, so it is 0 unless set in the inspector. With
        /// 0, renderTick equals the newest snapshot tick: an entity in that snapshot gets it as
        /// 'before' with no 'after', and lands in the extrapolation branch with zero ticks, so it
        /// renders at exactly the server position.
        /// </summary>
        [Header("Remote Player Settings")]
        [SerializeField] private int interpolationBackTicks;
        /// <summary>
        /// Extrapolation converts ticks to seconds at 30 per second below, so this cap of 6 ticks
        /// allows at most 0.2 s of velocity projection for entities that are not NPCs.
        /// </summary>
        [SerializeField] private int maxExtrapolationTicks = 6; // Cap extrapolation (~200ms, safety limit)

        /// <summary>
        /// NPC ids (members of _gmSpawnedRemoteIds) use this larger cap instead: 24 ticks is 0.8 s
        /// of coasting.
        /// </summary>
        [SerializeField] private int npcMaxExtrapolationTicks = 24; // GM NPCs can coast through rare update gaps
        /// <summary>
        /// Past 18 ticks of NPC extrapolation, velocity is eased linearly toward zero across the
        /// window up to npcMaxExtrapolationTicks. With the defaults the window is 6 ticks, so at 21
        /// ticks the weight is 1 - 3/6 = 0.5.
        /// </summary>
        [SerializeField] private int npcExpectedUpdateTicks = 18; // Rare NPC snapshot cadence before coast begins

        /// <summary>
        /// Compared against _lastSeenTime in CleanupTimedOutEntities. It applies to ships and NPCs
        /// only; GM structures leave when a snapshot no longer lists them.
        /// </summary>
        [SerializeField] private float timeoutDuration = 2f; // Despawn if no update for 2s

        /// <summary>
        /// When enableReconciliation is false, UpdateLocalPlayerReconciliation still measures drift
        /// but never moves the local ship.
        /// </summary>
        [Header("Reconciliation Settings")]
        [SerializeField] private bool enableReconciliation;
        [SerializeField] private bool enableActivityStateLogging;
        [SerializeField] private float reconciliationThreshold = 50f;
        [SerializeField] private float reconciliationSpeed = 15f;

        /// <summary>
        /// Distance in world units. A type-0 entity inside it makes Moderate the desired tier, and
        /// an engaged target inside it makes High the desired tier.
        /// </summary>
        [Header("Activity State System")]
        [SerializeField] private float proximityRadius = 5000f; // 5km = consider Moderate
        [Header("Local Player Settings")]
        #pragma warning disable CS0649
        [Tooltip("Cached reference to the local player ship GameObject")]
        private GameObject _localPlayer;
        #pragma warning restore CS0649

        // State
        public static PlayerTracker Instance { get; private set; }
        /// <summary>
        /// Gates the reconcile, render-tick and extrapolation logs only; activity-state logs use
        /// enableActivityStateLogging instead.
        /// </summary>
        public bool EnableLogging { get; set; }
        
        // Server-authoritative position cache
        private Vector3 _serverPosition = Vector3.zero;
        /// <summary>
        /// Written only when UpdateRemotePlayers reads the local entity's row. A Vector3.zero
        /// position doubles as "no server position yet", which is why reconciliation returns early
        /// on zero and the reconnect reset puts it back to zero.
        /// </summary>
        private Quaternion _serverRotation = Quaternion.identity;

        // Entity Management
        private Dictionary<int, GameObject> _remoteEntities = new Dictionary<int, GameObject>();
        /// <summary>
        /// Structures are tracked apart from ships, keyed by entity id, and rebuilt from each new
        /// snapshot tick by UpdateGmStructuresIfNewSnapshot.
        /// </summary>
        private readonly Dictionary<int, GameObject> _gmStructureEntities = new Dictionary<int, GameObject>();
        /// <summary>
        /// Last server tick whose structures were processed; starting at -1 lets the first snapshot
        /// with a non-negative tick through.
        /// </summary>
        private int _lastGmStructureSnapshotTick = -1;
        /// <summary>
        /// Time.time at which UpdateRemotePlayers last saw each non-local, non-debris,
        /// non-structure row in NetClient.LatestSnapshot. CleanupTimedOutEntities reads it.
        /// </summary>
        private Dictionary<int, float> _lastSeenTime = new Dictionary<int, float>();
        /// <summary>
        /// Each list is appended in arrival order and scanned in that order during interpolation,
        /// which relies on ticks ascending. The same snapshot is appended on every FixedUpdate that
        /// still sees it, so a tick can repeat.
        /// </summary>
        private Dictionary<int, List<EntitySnapshot>> _snapshotBuffer = new Dictionary<int, List<EntitySnapshot>>();
        /// <summary>
        /// Position written to each remote ship on the previous render step, used to derive an
        /// implied speed for thruster effects.
        /// </summary>
        private readonly Dictionary<int, Vector3> _remoteLastRenderPos = new Dictionary<int, Vector3>();
        /// <summary>
        /// Ids already torn down by RemoveRemotePlayer, which returns early for them so explosion,
        /// radar and log side effects run once. An id leaves this set when a snapshot shows it
        /// alive again, when it is respawned, or when it is reconstructed.
        /// </summary>
        private readonly HashSet<int> _removedDeadRemoteIds = new HashSet<int>();
        /// <summary>
        /// Filled with every NPC-type id seen. Membership selects smoothed rendering, the
        /// flight-visual component, the longer extrapolation cap and the velocity easing.
        /// </summary>
        private readonly HashSet<int> _gmSpawnedRemoteIds = new HashSet<int>();
        /// <summary>
        /// The next three maps only feed NpcHiccupDiag logging: last render delta per NPC, time of
        /// the last reversal log (rate-limited to one per second), and the last chosen 'before'
        /// tick.
        /// </summary>
        private readonly Dictionary<int, Vector3> _npcLastRenderDelta = new Dictionary<int, Vector3>();
        private readonly Dictionary<int, float> _npcLastHiccupLogTime = new Dictionary<int, float>();
        private readonly Dictionary<int, int> _npcLastSelectedBeforeTick = new Dictionary<int, int>();
        /// <summary>
        /// Time constant of the exponential NPC smoothing: factor = 1 - exp(-dt/0.15). At dt = 0.02
        /// that is about 0.125, so each physics step closes roughly an eighth of the remaining gap.
        /// </summary>
        private const float NpcPositionSmoothTime = 0.15f;
        
        // Local Player Reconciliation
        private List<HistoryFrame> _localHistory = new List<HistoryFrame>();

        // Remote Visual Data
        private Dictionary<int, List<GameObject>> _remoteModules = new Dictionary<int, List<GameObject>>();
        /// <summary>
        /// DNA received for an id with no live ship yet. It is consumed when that id spawns, or on
        /// a later update once the ship is live, and a newer call for the same id overwrites it.
        /// </summary>
        private Dictionary<int, string> _pendingDNA = new Dictionary<int, string>(); // DNA before actor exists
        /// <summary>
        /// DNA most recently applied per id, read when the ship is destroyed to pick the explosion
        /// effect.
        /// </summary>
        private Dictionary<int, string> _appliedDna = new Dictionary<int, string>();

        // Cached last-known state for entities that vanish from snapshots (despawn / destroy).
        private static readonly Dictionary<int, EntityState> _lastKnownEntityState = new Dictionary<int, EntityState>();

        /// <summary>Last authoritative state by combat entity id (may still be cached after removal).</summary>
        public static bool TryGetLastKnownEntityState(int entityId, out EntityState entity)
        {
            // The dictionary is static, so it is shared by all instances and outlives this
            // component. Snapshot rows add entries and only RemoveRemotePlayer deletes them, so
            // timed-out entities keep theirs.
            return _lastKnownEntityState.TryGetValue(entityId, out entity);
        }
        
        // Activity State System
        private ActivityState _requestedState = ActivityState.Low;
        /// <summary>
        /// _approvedState sets the reporting frequency and whether reconciliation runs.
        /// _requestedState can differ while a request is pending, or after a denial or timeout.
        /// </summary>
        private ActivityState _approvedState = ActivityState.Low;
        /// <summary>
        /// While true, UpdateActivityState sends no new request until an approval arrives or
        /// RequestTimeout passes.
        /// </summary>
        private bool _waitingForApproval = false;
        private float _requestSentTime = 0f;
        /// <summary>
        /// Time of the last send, used for the 5 s retry when requested and approved states differ.
        /// </summary>
        private float _lastRequestTime = 0f;
        private const float RequestTimeout = 2.0f; // Re-request if timeout
        private const float RetryInterval = 5.0f;  // Retry request every 5s if state mismatch

        /// <summary>
        /// Counts timeouts since the last handshake completion or forced resync. A second timeout
        /// triggers NetClient.ForceHandshakeResync and resets the count; approvals do not reset it.
        /// </summary>
        private int _activityStateTimeoutCount = 0;

        // Local player missing tracking (H1 fix: detect and log true loss)
        private float _localPlayerMissingTime = 0f;
        /// <summary>
        /// Set only through the LocalPlayer setter. It decides whether losing the ship logs a
        /// "lost" warning.
        /// </summary>
        private bool _hasEverHadLocalPlayer = false;
        /// <summary>
        /// Once the ship has been missing longer than this, every failed PopulateInputPosition call
        /// logs an error.
        /// </summary>
        private const float LocalPlayerRecoveryTimeout = 5f; // Seconds before considered lost

        // Combat target for HIGH activity state
        public int? CurrentTargetId { get; set; } = null;
        /// <summary>
        /// CurrentTargetId is set from outside this class, cleared by NotifyLocalWeaponsTargetLost,
        /// and feeds the High-tier check. CurrentWeaponId appears here only in a log line.
        /// </summary>
        public int? CurrentWeaponId { get; set; } = null;
        /// <summary>
        /// Found once in Start. ResolveNetClient replaces it with NetClient.Instance when it is
        /// null or differs.
        /// </summary>
        private NetClient _netClient;
        /// <summary>
        /// Zeroed on handshake completion so that the next Update evaluates immediately, provided
        /// Time.time is already at least 3.
        /// </summary>
        private float _lastActivityStateCheck;
        
        /// <summary>
        /// Raised with the new tier whenever ApplyActivityState changes _approvedState, and also
        /// raised unconditionally by OnSessionHandshakeComplete.
        /// </summary>
        public event Action<ActivityState> OnActivityStateChanged;

        /// <summary>
        /// Clears stale combat ids and unparents the previous session's local ship so
        /// <see cref="LocalPlayer"/> can reacquire after the server assigns a fresh player id.
        /// </summary>
        public void PrepareForSessionReconnect(int previousPlayerId)
        {
            // The local ship is destroyed first. The previous id is then removed explicitly,
            // because a remote copy could exist under it and RemoveRemotePlayer also clears radar
            // and identity caches for ids with no ship entry.
            DestroyLocalPlayerShip();
            if (previousPlayerId > 0)
            {
                RemoveRemotePlayer(previousPlayerId, "session-reconnect");
            }

            // Every removal adds its id to _removedDeadRemoteIds; a later snapshot row showing the
            // id alive takes it out again before rendering.
            ClearAllRemotePlayers();
            ClearAllGmStructures();
            // History, server pose and the missing timer reset, so reconciliation waits for the
            // new session's first local row (the zero position gates it).
            _localHistory.Clear();
            _serverPosition = Vector3.zero;
            _serverRotation = Quaternion.identity;
            _localPlayerMissingTime = 0f;

            Debug.Log($"[PlayerTracker] Session reconnect cleanup complete (previousPlayerId={previousPlayerId})");
        }

        /// <summary>
        /// Removes every session ship (including legacy unnamed instances) so they are not
        /// reparented under a stale player-id ship after handshake replay.
        /// </summary>
        private void DestroyLocalPlayerShip()
        {
            if (_localPlayer != null)
            {
                // Writes the field directly, so the LocalPlayer setter's null warning and other
                // side effects do not run.
                GameObject toDestroy = _localPlayer;
                _localPlayer = null;
                if (toDestroy)
                {
                    UnityEngine.Object.Destroy(toDestroy);
                }
            }

            try
            {
                // Also destroys every object tagged Player, catching ships not held in
                // _localPlayer. FindGameObjectsWithTag throws UnityException when the tag is not
                // defined, and the catch absorbs that.
                var taggedShips = GameObject.FindGameObjectsWithTag("Player");
                foreach (var ship in taggedShips)
                {
                    if (ship != null)
                    {
                        UnityEngine.Object.Destroy(ship);
                    }
                }
            }
            catch (UnityEngine.UnityException)
            {
                // Tag may not exist in project templates
            }

            // The named lookup uses NetClient.Instance's current PlayerId, or 0 when there is no
            // instance.
            GameObject fallback = GameObject.Find($"PlayerShip_{(NetClient.Instance?.PlayerId ?? 0)}");
            if (fallback != null)
            {
                UnityEngine.Object.Destroy(fallback);
            }
        }

        private void ClearAllRemotePlayers()
        {
            // Keys are copied first because RemoveRemotePlayer removes from _remoteEntities, which
            // would break a live enumeration.
            var entityIds = new List<int>(_remoteEntities.Keys);
            foreach (int id in entityIds)
            {
                RemoveRemotePlayer(id, "session-reconnect");
            }
        }

        private void ClearAllGmStructures()
        {
            foreach (var pair in _gmStructureEntities)
            {
                if (pair.Value != null)
                {
                    UnityEngine.Object.Destroy(pair.Value);
                }
            }

            // _gmSpawnedRemoteIds is emptied too, so NPC ids lose smoothed rendering until
            // snapshot rows add them back.
            _gmStructureEntities.Clear();
            _gmSpawnedRemoteIds.Clear();
        }

        public GameObject LocalPlayer 
        { 
            get => _localPlayer; 
            // Assigning a non-null ship resets the missing timer, marks that a ship was held, and
            // asks NetClient to apply any ship stats it is holding. Assigning null over a live
            // object logs a warning with a stack trace. Internal recovery paths write _localPlayer
            // directly and skip all of this.
            set 
            { 
                var oldObj = _localPlayer;
                _localPlayer = value; 
                if (_localPlayer != null)
                {
                    _localPlayerMissingTime = 0f;
                    _hasEverHadLocalPlayer = true;
                    NetClient.Instance?.TryApplyPendingShipStats();
                }
                else if (oldObj != null)
                {
                    // H1 fix: log exactly when and why local player becomes null
                    Debug.LogWarning($"[PlayerTracker] Local player SET TO NULL! (was: {oldObj.name})\n{Environment.StackTrace}");
                }
            }
        }

        public bool IsGmSpawnedEntity(int entityId) => _gmSpawnedRemoteIds.Contains(entityId);

        /// <summary>Authoritative position of the local player from the last snapshot.</summary>
        public Vector3 ServerPosition => _serverPosition;

        /// <summary>
        /// Live GM-spawned structures visible to the local player, entirely from the
        /// latest server snapshot plus the existing per-entity client views. The
        /// server already prunes out-of-view entities before writing the snapshot,
        /// so snapshot membership IS the visibility decision — no additional range
        /// filter runs here.
        /// </summary>
        public List<GmStructureInfo> GetSpawnedGmStructures()
        {
            // Merges the structure views this client spawned with the structure rows in the latest
            // snapshot, drops loot boxes, and returns the list sorted by entity id.
            var results = new List<GmStructureInfo>();
            var seen = new HashSet<int>();

            WorldSnapshot snapshot = _netClient != null ? _netClient.LatestSnapshot : null;
            // Owner names come only from the snapshot, so a spawned view whose id is absent from
            // it gets an empty owner.
            var snapshotOwnersById = new Dictionary<int, string>();
            if (snapshot?.Entities != null)
            {
                foreach (EntityState entity in snapshot.Entities)
                {
                    if (entity.EntityType != (byte)EntityType.Structure)
                    {
                        continue;
                    }

                    snapshotOwnersById[entity.EntityId] = entity.StructureOwnerName ?? string.Empty;
                }
            }

            // Pass 1: GM structures this client has spawned and tracks.
            foreach (KeyValuePair<int, GameObject> pair in _gmStructureEntities)
            {
                // Unity's equality makes destroyed objects compare equal to null, so views
                // destroyed this frame are skipped.
                if (pair.Value == null)
                {
                    continue;
                }

                var spawned = pair.Value.GetComponent<GmStructureEntityView>();
                // The view's PrefabName is preferred; otherwise the GameObject name is used, which
                // SpawnGmStructureEntity sets to "{prefab}_{id}".
                string name = spawned != null && !string.IsNullOrEmpty(spawned.PrefabName)
                    ? spawned.PrefabName
                    : pair.Value.name;
                // Loot boxes are still marked seen, so pass 2 does not report them from the
                // snapshot.
                if (IsLootBoxPrefabName(name))
                {
                    seen.Add(pair.Key);
                    continue;
                }

                results.Add(new GmStructureInfo
                {
                    EntityId = pair.Key,
                    PrefabName = name,
                    Position = pair.Value.transform.position,
                    OwnerName = snapshotOwnersById.TryGetValue(pair.Key, out string owner) ? owner : string.Empty
                });
                seen.Add(pair.Key);
            }

            // Pass 2: any Structure snapshot entities this client has not spawned yet.
            // Report them so the GM panel can list and manage them before their first
            // client-side spawn instance exists.
            if (snapshot?.Entities != null)
            {
                foreach (EntityState entity in snapshot.Entities)
                {
                    if (entity.EntityType != (byte)EntityType.Structure)
                    {
                        continue;
                    }

                    // Covers structures whose view does not exist, for example when the prefab
                    // lookup failed. If the snapshot lists id 42 with no view, it is reported with
                    // the snapshot position, and with the name "Structure_42" if the prefab name
                    // is empty.
                    if (!seen.Contains(entity.EntityId)
                        && !IsLootBoxPrefabName(entity.StructurePrefabName))
                    {
                        results.Add(new GmStructureInfo
                        {
                            EntityId = entity.EntityId,
                            PrefabName = string.IsNullOrEmpty(entity.StructurePrefabName)
                                ? $"Structure_{entity.EntityId}"
                                : entity.StructurePrefabName,
                            Position = new Vector3(entity.Position.X, entity.Position.Y, entity.Position.Z),
                            OwnerName = entity.StructureOwnerName ?? string.Empty
                        });
                    }
                }
            }

            // Sorting by id gives the same order on every call, whatever order the dictionary
            // enumerates in.
            results.Sort((a, b) => a.EntityId.CompareTo(b.EntityId));
            return results;
        }

        /// <summary>
        /// Null or empty names are not loot boxes. The prefix test ignores case, so "lootbox_small"
        /// counts as one.
        /// </summary>
        private static bool IsLootBoxPrefabName(string prefabName)
        {
            return !string.IsNullOrEmpty(prefabName)
                && prefabName.StartsWith("LootBox", StringComparison.OrdinalIgnoreCase);
        }
        
        /// <summary>Authoritative rotation of the local player from the last snapshot.</summary>
        public Quaternion ServerRotation => _serverRotation;

        // Activity State Properties
        /// <summary>Currently approved activity state (used by NetClient).</summary>
        public ActivityState CurrentActivityState => _approvedState;
        
        /// <summary>The activity state we're requesting (might not be approved yet).</summary>
        public ActivityState RequestedActivityState => _requestedState;
        
        /// <summary>Whether we're waiting for server approval of activity state change.</summary>
        public bool WaitingForApproval => _waitingForApproval;

        /// <summary>Current reporting frequency in Hz based on approved activity state.</summary>
        public float CurrentReportingFrequency
        {
            get
            {
                // 0.2 Hz means one report every 5 s. Any value outside the three named tiers maps
                // to 30 Hz, the same as Moderate.
                return _approvedState switch
                {
                    ActivityState.Low => 0.2f,
                    ActivityState.Moderate => 30f,
                    ActivityState.High => 60f,
                    _ => 30f
                };
            }
        }

        // Struct for history frames
        private struct HistoryFrame
        {
            /// <summary>
            /// One entry is recorded per FixedUpdate, stamped with Time.time.
            /// </summary>
            public float timestamp;
            public Vector3 position;
        }

        private void Start()
        {
            // Only the duplicate component is destroyed, not its GameObject. Instance is assigned
            // before the NetClient check, so even a disabled instance stays registered.
            if (Instance != null && Instance != this)
            {
                Debug.LogError("[PlayerTracker] DUPLICATE DETECTED! Destroying duplicate.");
                Destroy(this);
                return;
            }
            
            Instance = this;
            
            // Cache references
            _netClient = FindAnyObjectByType<NetClient>();
            
            // Without a NetClient the component disables itself, which stops Update and
            // FixedUpdate.
            if (_netClient == null)
            {
                Debug.LogError("[PlayerTracker] NetClient not found!");
                enabled = false;
                return;
            }

            Debug.Log("[PlayerTracker] Initialized - Master position sync controller active");
        }

        private void Update()
        {
            if (_netClient == null) return;

            if (_localPlayer != null && !_localPlayer)
            {
                Debug.LogWarning("[PlayerTracker] ZOMBIE NULL DETECTED! _localPlayer was destroyed but reference remained. Clearing.");
                _localPlayer = null;
            }

            // The activity-state loop runs at most once every 3 s of game time.
            if (Time.time - _lastActivityStateCheck >= 3f)
            {
                UpdateActivityState();
                _lastActivityStateCheck = Time.time;
            }

            // Cleanup old entities periodically
            CleanupTimedOutEntities();
        }

        /// <summary>
        /// Each physics step records local history, reconciles, then renders remotes.
        /// Reconciliation runs before UpdateRemotePlayers, so it uses the server position read on
        /// the previous step.
        /// </summary>
        private void FixedUpdate()
        {
            // Record Local Position History (Dumb Tracking) - happens every physics tick
            if (_localPlayer != null)
            {
                 _localHistory.Add(new HistoryFrame { 
                    timestamp = Time.time, 
                    position = _localPlayer.transform.position 
                });
                
                // Cleanup history older than 10s
                if (_localHistory.Count > 0 && Time.time - _localHistory[0].timestamp > 10f)
                {
                    // Only one old frame is trimmed per step while one is added per step, so once
                    // full the list stays at about 10 s of frames.
                    _localHistory.RemoveAt(0);
                }
            }

            // Process Lerps and Updates
            UpdateLocalPlayerReconciliation();
            UpdateRemotePlayers();
        }

        /// <summary>
        /// Process incoming snapshot from NetClient. (Handled by events now)
        /// </summary>
        public void ProcessSnapshot(WorldSnapshot snapshot)
        {
            // Only timeout cleanup happens here; snapshot contents are read from
            // NetClient.LatestSnapshot during FixedUpdate instead.
            if (snapshot == null) return;
            
            // Cleanup any entities that haven't been updated recently
            CleanupTimedOutEntities();
        }

        /// <summary>
        /// Populates local position into input command. Called by NetClient.
        /// </summary>
        public bool PopulateInputPosition(ref InputCmd input)
        {
            // Returns true after writing the ship's pose into the command. Returns false when no
            // ship can be found, and starts or continues the missing-time tracking.
            GameObject playerObj = _localPlayer;
            
            // Try to find local player if reference is lost
            if (playerObj == null)
            {
                // Try by tag
                playerObj = GameObject.FindGameObjectWithTag("Player");
                
                if (playerObj != null)
                {
                    // The tagged ship is cached straight into the field, so the setter's side
                    // effects, including setting _hasEverHadLocalPlayer, do not run on this
                    // recovery.
                    _localPlayer = playerObj;
                    Debug.Log("[PlayerTracker] Found and cached local player reference");
                }
            }
            
            // If found, send position
            if (playerObj != null)
            {
                // H1 fix: clear missing timer on recovery
                if (_localPlayerMissingTime != 0f)
                {
                    // A zero _localPlayerMissingTime means "not missing"; a nonzero start time is
                    // reported on recovery and then cleared.
                    float missingDuration = Time.time - _localPlayerMissingTime;
                    Debug.Log($"[PlayerTracker] Local player recovered after {missingDuration:F1}s");
                    _localPlayerMissingTime = 0f;
                }

                // Current position for sending
                Vector3 position = playerObj.transform.position;
                Quaternion rotation = playerObj.transform.rotation;
                // Converted field by field into the shared protocol types, with the quaternion in
                // x, y, z, w order.
                input.Position = new Vec3f(position.x, position.y, position.z);
                input.Rotation = new Quatf(rotation.x, rotation.y, rotation.z, rotation.w);
                
                // High Activity Combat Details
                PopulateCombatData();
                return true;
            }
            else
            {
                // Track how long local player has been missing
                if (_localPlayerMissingTime == 0f)
                {
                    // The first failed call records the start time. The warning is logged only if
                    // a ship was once assigned through the setter.
                    _localPlayerMissingTime = Time.time;
                    if (_hasEverHadLocalPlayer)
                    {
                        Debug.LogWarning("[PlayerTracker] Local player lost! Starting recovery timer.");
                    }
                }

                // Measured from the first failed call; the first failure gives 0.
                float missingFor = Time.time - _localPlayerMissingTime;

                // KEY FIX: Check if server snapshot contains our entity - indicates scene reload needed
                if (_netClient?.LatestSnapshot != null && _netClient.PlayerId > 0)
                {
                    // The warning needs a row whose id matches the assigned PlayerId, and it fires
                    // on every 60th frame only.
                    var localEntity = _netClient.LatestSnapshot.Entities.FirstOrDefault(e => e.EntityId == _netClient.PlayerId);
                    if (localEntity.EntityId == _netClient.PlayerId && Time.frameCount % 60 == 0)
                    {
                        Debug.LogWarning($"[PlayerTracker] Snapshot contains local entity {_netClient.PlayerId} " +
                            $"at ({localEntity.Position.X:F0},{localEntity.Position.Y:F0},{localEntity.Position.Z:F0}) but no local GameObject! " +
                            $"Scene may need respawn. Missing for {missingFor:F1}s");
                    }
                }

                // Log error after 5s of missing local player
                if (missingFor > LocalPlayerRecoveryTimeout)
                {
                     // Not rate-limited: once past the 5 s limit, each failed call logs this
                     // error.
                     Debug.LogError($"[PlayerTracker] Local player missing for {missingFor:F1}s. Clean disconnect may be required.");
                }

                // Only log sparsely
                if (Time.frameCount % 30 == 0)
                {
                    // Rate-limited to every 30th frame.
                    Debug.LogWarning("[PlayerTracker] Local player not found! Position not sent.");
                }
                return false;
            }
        }

        private void UpdateLocalPlayerReconciliation()
        {
            // Reconciliation needs a connected client with an assigned id.
            if (_netClient.State != NetClient.ConnectionState.Connected || _netClient.PlayerId == 0)
                return;

            var playerObj = _localPlayer;
            
            // A zero server position means no local row has been read this session.
            if (playerObj == null || _serverPosition == Vector3.zero) return;

            // 1. Calculate Render Time (Now - Latency/2)
            // Simple approach: Use latency/2 as half-RTT (approx one-way delay mostly)
            float oneWayDelay = (_netClient != null ? _netClient.Latency / 1000f : 0.1f) / 2f;
            // Latency is read in milliseconds, divided by 1000 and halved: 120 ms gives 0.06 s, so
            // the comparison uses where the ship was 60 ms ago.
            float renderTime = Time.time - oneWayDelay;

            // 2. Find closest history frame
            Vector3 predictedHistoryPos = Vector3.zero; // Where we WERE at that time
            // The backward scan takes the newest frame at or before renderTime. If every frame is
            // newer, nothing is corrected this step.
            bool foundHistory = false;

            // Search backwards for the frame that covers renderTime
            for (int i = _localHistory.Count - 1; i >= 0; i--)
            {
                if (_localHistory[i].timestamp <= renderTime)
                {
                    predictedHistoryPos = _localHistory[i].position;
                    foundHistory = true;
                    break;
                }
            }

            if (foundHistory)
            {
                // Activity State OPTIMIZATION: Skip reconciliation in LOW state
                // LOW state does not track other players, so drift is meaningless.
                if (_approvedState == ActivityState.Low)
                {
                    return; // Skip reconciliation
                }

                // Compare recorded position vs server position correction needed
                float drift = Vector3.Distance(predictedHistoryPos, _serverPosition);

                // If drift is significant, correct the CURRENT position proportional to delta
                if (enableReconciliation && drift > 2.0f) // > 2m drift
                {
                    // Shift the current position by the historical error
                    Vector3 correctionDelta = _serverPosition - predictedHistoryPos;
                    // Below 2 m drift nothing moves; from 2 to 10 m the lerp rate is 1; above 10 m
                    // it is 5. For 4 m of drift at a 0.02 s step, the ship moves 2% of the 4 m
                    // offset, 8 cm, this step.
                    Vector3 targetPos = playerObj.transform.position + correctionDelta;

                    // If drift is large (> 10m), catch up faster
                    float catchupSpeed = 1.0f;
                    
                    if (drift > 10.0f)
                    {
                        catchupSpeed = 5.0f;
                        
                        if (EnableLogging)
                        {
                            Debug.LogWarning($"[PlayerTracker] HARD Reconcile. Drift={drift:F1}m > 10m. Snapping back.");
                        }
                    }
                    else 
                    {
                         if (EnableLogging && Time.frameCount % 60 == 0)
                         {
                             Debug.Log($"[PlayerTracker] Soft Reconcile. Drift={drift:F1}m. Nudging...");
                         }
                    }

                    // Apply correction
                    playerObj.transform.position = Vector3.Lerp(
                        playerObj.transform.position, 
                        targetPos, 
                        Time.deltaTime * catchupSpeed
                    );
                }
            }
        }

        private void UpdateRemotePlayers()
        {
            // Nothing renders until the first snapshot arrives.
            if (_netClient.LatestSnapshot == null) return;

            int localId = _netClient.PlayerId;
            var snapshot = _netClient.LatestSnapshot;
            var entities = snapshot.Entities;
            if (entities == null)
            {
                return;
            }

            // The bolt cap is pushed only when positive, so a zero leaves the previous limit in
            // place.
            if (snapshot.VisibleBoltCap > 0)
            {
                WeaponRemoteShotRelay.MaxVisibleProjectiles = snapshot.VisibleBoltCap;
            }

            // Structures are processed first, once per new tick, and the ship loop below skips
            // them.
            UpdateGmStructuresIfNewSnapshot(snapshot);

            // Skip GM-spawned structures: they're handled separately in UpdateGmStructuresIfNewSnapshot
            // and should not participate in ship rendering/interpolation logic.
            for (int i = 0; i < entities.Length; i++)
            {
                if (entities[i].EntityType == (byte)EntityType.Structure)
                {
                    continue;
                }
                ref readonly EntityState entityRef = ref entities[i];

                // Extract state
                var entity = entityRef;
                
                // Heartbeat log to confirm update is running
                if (Time.frameCount % 600 == 0)
                {
                     // This sits inside the loop, so on a matching frame it logs once per
                     // non-structure entity.
                     Debug.Log($"[PlayerTracker] UpdateRemotePlayers running. Snapshot Tick={snapshot.ServerTick}. Entity Count={entities.Length}");
                }

                if (entity.EntityId == localId)
                {
                    // LOCAL PLAYER SYNCHRONIZATION - Server-authoritative reconciliation
                    // Server positions are ALWAYS accepted, client predictions are refined to match
                    var pos = new Vector3(entity.Position.X, entity.Position.Y, entity.Position.Z);
                    // The local row is never interpolated. Its pose is stored for reconciliation,
                    // and its energy, thermal, radiation and vitals go straight to the ship's
                    // CombatLogic.
                    var rot = new Quaternion(entity.Rotation.X, entity.Rotation.Y, entity.Rotation.Z, entity.Rotation.W);
                    
                    // Store server position for reconciliation
                    _serverPosition = pos;
                    _serverRotation = rot;
                    
                    if (_localPlayer != null)
                    {
                        var combat = _localPlayer.GetComponent<CombatLogic>();
                        if (combat != null)
                        {
                            combat.ApplyEnergyFromServer(entity.EnergyCurrentMj, entity.EnergyCapacityMj);
                            combat.ApplyThermalFromServer(
                                entity.Current_Heat,
                                entity.Thermal_Capacity,
                                entity.ThermalState,
                                entity.Net_Heat_Rate);
                            combat.ApplyRadiationFromServer(entity.CurrentRadiation, entity.RadiationCapacity);
                            combat.ApplyVitalsFromServer(
                                entity.StructureCurrent,
                                entity.StructureMax,
                                entity.ShieldCurrent,
                                entity.ShieldMax);
                        }
                    }
                    
                    // The local player must never also exist as a remote representation.
                    if (_remoteEntities.ContainsKey(localId))
                    {
                        // Any remote copy under the local id is destroyed and its buffer dropped,
                        // so the local ship is not drawn twice.
                        UnityEngine.Object.Destroy(_remoteEntities[localId]);
                        _remoteEntities.Remove(localId);
                        _snapshotBuffer.Remove(localId);
                    }
                    
                    continue; // Don't interpolate own player
                }

                // Debris rows are skipped before any tracking, so they get no last-seen time, no
                // cached state and no ship.
                if (entity.EntityType == (byte)EntityType.Debris)
                {
                    // Debris are destroyed visually elsewhere; don't spawn remote ship meshes during tick races.
                    continue;
                }

                // Update last seen to keep it alive
                _lastSeenTime[entity.EntityId] = Time.time;
                // These update even for dead rows. After the first removal, later steps re-add the
                // dead state here while RemoveRemotePlayer returns early, so the static cache
                // keeps it and the last-seen entry eventually times out.
                _lastKnownEntityState[entity.EntityId] = entity;

                // Dead means the IsDead flag is set or structure is at or below zero.
                if (entity.Flags.HasFlag(EntityFlags.IsDead) || entity.StructureCurrent <= 0f)
                {
                    RemoveRemotePlayer(entity.EntityId, "destroyed");
                    continue;
                }

                // A living row re-arms removal for this id, so a later death runs the full
                // teardown again.
                _removedDeadRemoteIds.Remove(entity.EntityId);

                if (entity.EntityType == (byte)EntityType.Npc)
                {
                    _gmSpawnedRemoteIds.Add(entity.EntityId);
                }

                if (entity.EntityType == (byte)EntityType.Player)
                {
                    SyncRemotePlayerDisplayName(entity.EntityId, entity.PlayerDisplayName);
                }

                // 1. Add to buffer
                if (!_snapshotBuffer.ContainsKey(entity.EntityId))
                {
                    // A buffer is created for each new non-local entity.
                    _snapshotBuffer[entity.EntityId] = new List<EntitySnapshot>();
                }

                var snap = new EntitySnapshot
                {
                    ServerTick = snapshot.ServerTick,
                    Position = new Vector3(entity.Position.X, entity.Position.Y, entity.Position.Z),
                    Rotation = new Quaternion(entity.Rotation.X, entity.Rotation.Y, entity.Rotation.Z, entity.Rotation.W),
                    Velocity = new Vector3(entity.Velocity.X, entity.Velocity.Y, entity.Velocity.Z)
                };

                // Pruning then drops entries more than 60 ticks older than the current tick: at
                // tick 1000, every entry below 940 goes.
                _snapshotBuffer[entity.EntityId].Add(snap);
                
                // Keep buffer small (60 ticks of history)
                PruneOldSnapshots(entity.EntityId, snapshot.ServerTick - 60);

                // Spawn if needed
                if (!TryGetLiveRemoteEntity(entity.EntityId, out _))
                {
                    if (_remoteEntities.ContainsKey(entity.EntityId))
                    {
                        _remoteEntities.Remove(entity.EntityId);
                        _remoteModules.Remove(entity.EntityId);
                    }
                    // New ships start bare. NPCs also get their flight mover and, when the row
                    // carries DNA, their modules straight away. Players wait for DNA through
                    // ApplyRemoteVisuals.
                    SpawnRemoteEntity(entity.EntityId, snap.Position, snap.Rotation, entity.EntityType);
                    if (entity.EntityType == (byte)EntityType.Npc)
                    {
                        EnsureNpcFlightVisual(entity.EntityId);
                    }

                    if (entity.EntityType == (byte)EntityType.Npc && !string.IsNullOrEmpty(entity.GmEntityShipDna))
                    {
                        ApplyRemoteVisuals(entity.EntityId, entity.GmEntityShipDna);
                    }
                }
                else
                {
                    // 2. Apply pending DNA if exists
                    if (_pendingDNA.TryGetValue(entity.EntityId, out string dna))
                    {
                        // DNA queued before the spawn takes precedence.
                        ApplyRemoteVisuals(entity.EntityId, dna);
                        _pendingDNA.Remove(entity.EntityId);
                    }
                    else if (entity.EntityType == (byte)EntityType.Npc
                        && !string.IsNullOrEmpty(entity.GmEntityShipDna)
                        && TryGetLiveRemoteEntity(entity.EntityId, out var npcShip)
                        && !RemoteEntityHasVisuals(npcShip))
                    {
                        // NPC DNA from the row is reapplied only while the ship has no VisualModel
                        // children and no renderers, so modules are not rebuilt every step.
                        ApplyRemoteVisuals(entity.EntityId, entity.GmEntityShipDna);
                    }
                }

                // In this loop, vitals from the row are pushed only to NPC ships.
                if (entity.EntityType == (byte)EntityType.Npc
                    && _remoteEntities.TryGetValue(entity.EntityId, out var npcCombatShip)
                    && npcCombatShip != null)
                {
                    var health = npcCombatShip.GetComponent<CombatLogic>();
                    health?.ApplyVitalsFromServer(
                        entity.StructureCurrent,
                        entity.StructureMax,
                        entity.ShieldCurrent,
                        entity.ShieldMax);
                }

                if (_remoteEntities.TryGetValue(entity.EntityId, out var remoteShip) && remoteShip != null)
                {
                    // Weapon-fire effects get this row, the snapshot's projectile data and the
                    // ship transform on every step the entity is present.
                    WeaponFireVfxDriver.OnEntityState(
                        entity,
                        snapshot.LiteProjectiles,
                        snapshot.LiteMaxShots,
                        remoteShip.transform);

                    if (entity.EntityType == (byte)EntityType.Npc)
                    {
                        // A null target lets the NPC visual cruise freely.
                        remoteShip.GetComponent<NpcClientFlightVisual>()?.SetCombatTarget(
                            ResolveAimTargetPosition(entity.FireTargetEntityId));
                    }
                }
            }
            
            // 3. Process Interpolation
            
            // CRITICAL FIX: Use ServerTick for rendering time, NOT Time.time!
            // Time.time is client uptime and has no relation to server ticks
            // Render time should be: current server tick - safety margin
            int currentServerTick = snapshot.ServerTick;
            // For example, with interpolationBackTicks at 3 and current tick 500, rendering
            // targets tick 497.
            int renderTick = currentServerTick - interpolationBackTicks;

            // DIAGNOSTIC: Log timing info periodically to verify sync
            if (EnableLogging && Time.frameCount % 60 == 0 && _remoteEntities.Count > 0)
            {
                Debug.Log($"[PlayerTracker] CurrentTick={currentServerTick}, RenderTick={renderTick}, " +
                    $"BackTicks={interpolationBackTicks}, RemoteEntities={_remoteEntities.Count}");
            }

            // Loops over every tracked remote, including ones missing from this snapshot, which
            // keep extrapolating from their last buffered entry until they time out.
            foreach (var kvp in _remoteEntities)
            {
                int entId = kvp.Key;
                GameObject obj = kvp.Value;
                if (obj == null) continue;

                // Interpolation Logic using ServerTick
                if (_snapshotBuffer.ContainsKey(entId))
                {
                    // The buffer could be empty after pruning if the entity has not appeared for
                    // more than 60 ticks.
                    var buffer = _snapshotBuffer[entId];
                    if (buffer.Count == 0)
                    {
                        if (Time.frameCount % 60 == 0)
                        {
                            Debug.LogWarning($"[PlayerTracker] Entity {entId} has ZERO snapshots in buffer!");
                        }
                        continue;
                    }

                    EntitySnapshot? before = null;
                    EntitySnapshot? after = null;

                    // 'before' ends as the last entry at or below renderTick, and 'after' as the
                    // first entry above it. With buffer ticks 494, 497, 500 and renderTick 498,
                    // before is 497 and after is 500.
                    for (int i = 0; i < buffer.Count; i++)
                    {
                        // Check if this snapshot is before our render point
                        if (buffer[i].ServerTick <= renderTick)
                        {
                            before = buffer[i];
                        }
                        else
                        {
                            // Found a future snapshot - this is our 'after' point
                            after = buffer[i];
                            break;
                        }
                    }

                    // Diagnostic only: logs an NPC whose selected 'before' tick moved backward
                    // since the previous step.
                    if (_gmSpawnedRemoteIds.Contains(entId) && before.HasValue)
                    {
                        if (_npcLastSelectedBeforeTick.TryGetValue(entId, out int lastBeforeTick)
                            && before.Value.ServerTick < lastBeforeTick)
                        {
                            string bufferSummary = string.Join(" | ",
                                buffer.ConvertAll(s => $"tick={s.ServerTick} pos=({s.Position.x:F1},{s.Position.y:F1},{s.Position.z:F1})"));
                            Debug.LogError(
                                $"[NpcHiccupDiag] entity={entId} t={Time.time:F2} BEFORE-TICK WENT BACKWARD " +
                                $"lastBeforeTick={lastBeforeTick} newBeforeTick={before.Value.ServerTick} renderTick={renderTick} " +
                                $"currentServerTick={currentServerTick} bufferCount={buffer.Count} buffer=[{bufferSummary}]");
                        }

                        _npcLastSelectedBeforeTick[entId] = before.Value.ServerTick;
                    }

                    if (before.HasValue && after.HasValue)
                    {
                        // Perfect interpolation - we have snapshots surrounding renderTick
                        float t = Mathf.InverseLerp(
                            (float)before.Value.ServerTick,
                            (float)after.Value.ServerTick,
                            (float)renderTick);

                        Vector3 pos = Vector3.Lerp(before.Value.Position, after.Value.Position, t);
                        Vector3 vel = Vector3.Lerp(before.Value.Velocity, after.Value.Velocity, t);
                        ApplyRemoteEntityTransform(entId, obj, pos,
                            Quaternion.Slerp(before.Value.Rotation, after.Value.Rotation, t),
                            vel);
                        
                        // Add detailed position logging periodically
                        if (Time.frameCount % 300 == 0)
                        {
                            Debug.Log($"[PlayerTracker] Entity {entId} INTERPOLATING: " +
                                $"Before(Tick={before.Value.ServerTick}, Pos={before.Value.Position}) " +
                                $"After(Tick={after.Value.ServerTick}, Pos={after.Value.Position}) " +
                                $"t={t:F2} Result={obj.transform.position}");
                        }
                    }
                    else if (before.HasValue && !after.HasValue)
                    {
                        // Extrapolation: rendering ahead of server data, predict forward
                        // This happens when we've consumed all buffered snapshots
                        // V.E.T.O. SAFETY: Cap extrapolation time to prevent indefinite drifting

                        int extrapolationTicks = renderTick - before.Value.ServerTick;

                        // Ticks of extrapolation: 10 when renderTick is 510 and 'before' is 500,
                        // which the player cap cuts to 6, or 0.2 s.
                        if (EnableLogging && Time.frameCount % 300 == 0)
                        {
                            Debug.LogWarning($"[PlayerTracker] Entity {entId} EXTRAPOLATING: " +
                                $"BeforeTick={before.Value.ServerTick}, RenderTick={renderTick}, " +
                                $"ExtrapolationTicks={extrapolationTicks}");
                        }

                        // NPC ids get the 24-tick cap; every other id gets the 6-tick cap.
                        int maxExtrapolationTicksForEntity = _gmSpawnedRemoteIds.Contains(entId)
                            ? npcMaxExtrapolationTicks
                            : maxExtrapolationTicks;

                        if (extrapolationTicks > maxExtrapolationTicksForEntity)
                        {
                            extrapolationTicks = maxExtrapolationTicksForEntity;
                            if (EnableLogging && Time.frameCount % 300 == 0)
                            {
                                Debug.LogWarning($"[PlayerTracker] Entity {entId} extrapolation capped at {maxExtrapolationTicksForEntity} ticks");
                            }
                        }

                        // Ticks become seconds at 30 per tick-second; 6 ticks is 0.2 s.
                        float extrapolationTime = extrapolationTicks / 30f; // Convert ticks to seconds
                        Vector3 extrapolationVelocity = before.Value.Velocity;
                        // NPC easing example with the defaults: at 22 ticks the remainder is 4 of
                        // a 6-tick window, so the weight is about 0.333 and the offset is v ×
                        // 0.333 × 22/30 s.
                        if (_gmSpawnedRemoteIds.Contains(entId) && extrapolationTicks > npcExpectedUpdateTicks)
                        {
                            float remainingTicks = extrapolationTicks - npcExpectedUpdateTicks;
                            float extrapolationWindow = Mathf.Max(1, npcMaxExtrapolationTicks - npcExpectedUpdateTicks);
                            float easeWeight = 1f - Mathf.Clamp01(remainingTicks / extrapolationWindow);
                            extrapolationVelocity *= easeWeight;
                        }

                        // Projected from the last known position along the possibly eased
                        // velocity.
                        Vector3 extrapolatedPos = before.Value.Position + extrapolationVelocity * extrapolationTime;

                        // Rotation stays at 'before', and the raw, uneased velocity is passed on
                        // for thrusters and the NPC flight visual.
                        ApplyRemoteEntityTransform(entId, obj, extrapolatedPos, before.Value.Rotation, before.Value.Velocity);
                    }
                    else if (!before.HasValue && after.HasValue)
                    {
                        // Render point is BEFORE all snapshots - snap to the earliest one
                        ApplyRemoteEntityTransform(entId, obj, after.Value.Position, after.Value.Rotation, after.Value.Velocity);
                    }
                    else if (before.HasValue)
                    {
                        // Fallback: hold last known state
                        ApplyRemoteEntityTransform(entId, obj, obj.transform.position, before.Value.Rotation, before.Value.Velocity);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the world position the NPC should visually face, or null to free-cruise.
        /// Checks the local player first, then other remote entities; returns null when no
        /// entity matches the server-authoritative fire-target id (e.g. destroyed or gone).
        /// </summary>
        private Vector3? ResolveAimTargetPosition(int fireTargetEntityId)
        {
            if (fireTargetEntityId <= 0)
            {
                return null;
            }

            bool targetingLocalPlayer = _netClient != null
                && fireTargetEntityId == _netClient.PlayerId;

            if (targetingLocalPlayer && _localPlayer != null)
            {
                return _localPlayer.transform.position;
            }

            if (_remoteEntities.TryGetValue(fireTargetEntityId, out var targetObj) && targetObj != null)
            {
                return targetObj.transform.position;
            }

            return null;
        }

        /// <summary>Attaches the lightweight client-side flight mover for NPC bots (no server corrections).</summary>
        private void EnsureNpcFlightVisual(int entityId)
        {
            if (!_remoteEntities.TryGetValue(entityId, out var ship) || ship == null)
            {
                return;
            }

            if (ship.GetComponent<NpcClientFlightVisual>() == null)
            {
                ship.AddComponent<NpcClientFlightVisual>();
            }
        }

        /// <summary>
        /// For NPCs, position is smoothed toward the target and rotation is left to
        /// NpcClientFlightVisual, so the rotation argument is not applied. Other entities snap to
        /// the given pose. Both paths then feed thrusters with the resulting position.
        /// </summary>
        private void ApplyRemoteEntityTransform(
            int entityId,
            GameObject obj,
            Vector3 position,
            Quaternion rotation,
            Vector3 velocity)
        {
            if (_gmSpawnedRemoteIds.Contains(entityId))
            {
                // Frame-rate independent exponential smoothing; at a 0.02 s step about 12.5% of
                // the gap is closed.
                float factor = 1f - Mathf.Exp(-Time.deltaTime / NpcPositionSmoothTime);
                Vector3 oldPos = obj.transform.position;
                Vector3 newPos = Vector3.Lerp(oldPos, position, factor);
                Vector3 newDelta = newPos - oldPos;

                // Flags a reversal when both deltas exceed 0.1 m (squared length 0.01) and their
                // directions are more than about 107 degrees apart (dot < -0.3).
                if (_npcLastRenderDelta.TryGetValue(entityId, out Vector3 lastDelta)
                    && lastDelta.sqrMagnitude > 0.01f
                    && newDelta.sqrMagnitude > 0.01f
                    && Vector3.Dot(lastDelta.normalized, newDelta.normalized) < -0.3f)
                {
                    float now = Time.time;
                    if (!_npcLastHiccupLogTime.TryGetValue(entityId, out float lastLog) || (now - lastLog) > 1f)
                    {
                        _npcLastHiccupLogTime[entityId] = now;
                        Debug.LogWarning(
                            $"[NpcHiccupDiag] entity={entityId} t={now:F2} POSITION REVERSED (post-Lerp) " +
                            $"oldPos={oldPos} newPos={newPos} rawTarget={position} " +
                            $"lastDelta={lastDelta} thisDelta={newDelta} rawVelocity={velocity}");
                    }
                }
                // Stored on every step so the next reversal check compares consecutive moves.
                _npcLastRenderDelta[entityId] = newDelta;

                obj.transform.position = newPos;
                EnsureNpcFlightVisual(entityId);
                // The flight visual gets the raw velocity and the unsmoothed target position.
                obj.GetComponent<NpcClientFlightVisual>()?.SetMotion(velocity, position);
            }
            else
            {
                obj.transform.position = position;
                obj.transform.rotation = rotation;
            }

            ApplyRemoteThrusterSpeed(entityId, obj, obj.transform.position, velocity);
        }

        private void ApplyRemoteThrusterSpeed(
            int entityId,
            GameObject remoteShip,
            Vector3 position,
            Vector3 snapshotVelocity)
        {
            if (remoteShip == null)
            {
                return;
            }

            // Speed is the larger of the snapshot velocity and the distance moved since the last
            // render divided by fixedDeltaTime. Moving 0.5 m in a 0.02 s step gives 25 units/s.
            // The 0.001 floor keeps the division away from zero.
            float effectiveSpeed = snapshotVelocity.magnitude;
            if (_remoteLastRenderPos.TryGetValue(entityId, out Vector3 prevPos))
            {
                float displacement = Vector3.Distance(position, prevPos);
                float impliedSpeed = displacement /
                    Mathf.Max(Time.fixedDeltaTime, 0.001f);
                if (impliedSpeed > effectiveSpeed)
                {
                    effectiveSpeed = impliedSpeed;
                }
            }

            // Stored even when the ship has no ThrusterSpeedProvider.
            _remoteLastRenderPos[entityId] = position;
            ThrusterSpeedProvider provider = remoteShip.GetComponent<ThrusterSpeedProvider>();
            if (provider != null)
            {
                provider.SetSpeed(effectiveSpeed);
            }
        }

        private void UpdateGmStructuresIfNewSnapshot(WorldSnapshot snapshot)
        {
            // Runs once per distinct ServerTick, so repeated FixedUpdates on the same snapshot
            // neither respawn nor re-diff structures.
            if (snapshot.ServerTick == _lastGmStructureSnapshotTick) return;
            _lastGmStructureSnapshotTick = snapshot.ServerTick;

            // Collects every structure id in this snapshot; anything tracked but not collected is
            // destroyed afterward.
            var seenIds = new HashSet<int>();
            if (snapshot.Entities != null)
            {
                foreach (var entity in snapshot.Entities)
                {
                    if (entity.EntityType != (byte)EntityType.Structure) continue;
                    seenIds.Add(entity.EntityId);
                    UpdateGmStructureFromSnapshot(entity);
                }
            }

            // This is the only way structures leave during play: being absent from a new snapshot.
            CleanupDespawnedGmStructures(seenIds);
        }

        private void UpdateGmStructureFromSnapshot(EntityState entity)
        {
            var pos = new Vector3(entity.Position.X, entity.Position.Y, entity.Position.Z);
            var rot = new Quaternion(entity.Rotation.X, entity.Rotation.Y, entity.Rotation.Z, entity.Rotation.W);

            // Position and rotation from the row are used only when spawning; later rows do not
            // move an existing structure.
            if (!_gmStructureEntities.TryGetValue(entity.EntityId, out var obj) || obj == null)
            {
                // A missing prefab returns null and nothing is stored, so the spawn is retried on
                // the next new tick.
                obj = SpawnGmStructureEntity(entity.EntityId, entity.StructurePrefabName, pos, rot);
                if (obj == null) return;
                _gmStructureEntities[entity.EntityId] = obj;
            }

            var spawned = obj.GetComponent<GmSpawnedStructure>();
            if (spawned != null)
            {
                spawned.ApplyFromServerIfChanged(
                    entity.EntityId,
                    entity.StructureCurrent,
                    entity.StructureMax,
                    entity.ShieldCurrent,
                    entity.ShieldMax);
            }

            var view = obj.GetComponent<GmStructureEntityView>();
            if (view != null)
            {
                // Loot-box access state from the server is copied onto the view on every new tick.
                view.LootBoxAccessState = entity.LootBoxAccessState;
            }
        }

        private GameObject SpawnGmStructureEntity(int entityId, string prefabName, Vector3 position, Quaternion rotation)
        {
            if (!GmStructurePrefabCatalog.TryGetPrefab(prefabName, out GameObject templatePrefab))
            {
                Debug.LogWarning($"[PlayerTracker] GM structure prefab not found: '{prefabName}' (entity {entityId})");
                return null;
            }

            var go = UnityEngine.Object.Instantiate(templatePrefab, position, rotation);
            go.name = $"{prefabName}_{entityId}";
            // Exact match: only a prefab named "LootBox" skips the Target tag and the radar-icon
            // warning, and is configured with the combat flag false.
            bool isLootBoxPrefab = prefabName == "LootBox";

            if (!isLootBoxPrefab)
            {
                // Assigning an undefined tag throws UnityException, which is ignored here.
                try { go.tag = "Target"; }
                catch (UnityEngine.UnityException) { }
            }

            if (go.GetComponent<GmSpawnedStructure>() == null)
                go.AddComponent<GmSpawnedStructure>();

            var info = go.GetComponent<EntityInfo>();
            if (info == null)
            {
                Debug.LogWarning($"[PlayerTracker] GM structure prefab '{prefabName}' has no EntityInfo. Add EntityInfo + RadarIcon on the prefab root.");
                info = go.AddComponent<EntityInfo>();
            }
            else if (info.RadarIcon == null && !isLootBoxPrefab)
            {
                Debug.LogWarning($"[PlayerTracker] GM structure prefab '{prefabName}' EntityInfo has no RadarIcon assigned.");
            }

            info.ConfigureCombatEntity(entityId, !isLootBoxPrefab);
            // A key already on the prefab is kept; otherwise the icon map is tried, then a default
            // chosen by loot box or structure.
            if (string.IsNullOrEmpty(info.RadarIconKey))
            {
                info.RadarIconKey = FaRadarIconMap.TryGetFaKeyForContact(info, out string faKey)
                    ? faKey
                    : isLootBoxPrefab ? "ui.radar.lootbox" : "ui.radar.structure";
            }

            var view = go.GetComponent<GmStructureEntityView>();
            if (view == null)
                view = go.AddComponent<GmStructureEntityView>();
            // The view carries the server id and prefab name that GetSpawnedGmStructures and the
            // cleanup logging read.
            view.ServerEntityId = entityId;
            view.PrefabName = prefabName;

            return go;
        }

        private void CleanupDespawnedGmStructures(HashSet<int> seenIds)
        {
            // Ids are collected first so the dictionary is not changed while it is being
            // enumerated.
            var toRemove = new List<int>();
            foreach (var kvp in _gmStructureEntities)
            {
                if (!seenIds.Contains(kvp.Key)) toRemove.Add(kvp.Key);
            }

            foreach (int id in toRemove)
            {
                string prefabName = null;
                string reason = "despawned";
                _gmStructureEntities.TryGetValue(id, out var staleObj);
                if (staleObj != null)
                {
                    var view = staleObj.GetComponent<GmStructureEntityView>();
                    if (view != null && !string.IsNullOrEmpty(view.PrefabName))
                        prefabName = view.PrefabName;
                    var spawned = staleObj.GetComponent<GmSpawnedStructure>();
                    // Reason is "destroyed" when the structure component last held zero or less,
                    // otherwise "despawned". The removal is logged even when the object is already
                    // gone, with a null name.
                    if (spawned != null && spawned.CurrentStructure <= 0f)
                        reason = "destroyed";
                    UnityEngine.Object.Destroy(staleObj);
                }
                CombatLog.LogTargetRemoved(id, prefabName, reason);
                _gmStructureEntities.Remove(id);
            }
        }

        /// <summary>
        /// Returns true only for a live object. A destroyed entry is pruned from _remoteEntities
        /// alone; the other per-id maps are left as they are.
        /// </summary>
        private bool TryGetLiveRemoteEntity(int entityId, out GameObject obj)
        {
            obj = null;
            if (!_remoteEntities.TryGetValue(entityId, out obj))
            {
                return false;
            }

            if (obj != null)
            {
                return true;
            }

            _remoteEntities.Remove(entityId);
            return false;
        }

        /// <summary>True when a cached remote ship root already has ship module visuals.</summary>
        private static bool RemoteEntityHasVisuals(GameObject shipObj)
        {
            if (shipObj == null)
            {
                return false;
            }

            // Transform.Find with a plain name searches direct children only. Once
            // ApplyRemoteVisuals has moved VisualModel under ShipVisualScaleRoot, the renderer
            // search below decides.
            Transform visualModel = shipObj.transform.Find("VisualModel");
            if (visualModel != null && visualModel.childCount > 0)
            {
                return true;
            }

            return shipObj.GetComponentsInChildren<Renderer>(true).Length > 0;
        }

        /// <summary>
        /// Creates a bare holder carrying EntityInfo, a tag, a radar icon and a
        /// ThrusterSpeedProvider. Module visuals arrive later through DNA.
        /// </summary>
        private void SpawnRemoteEntity(int entityId, Vector3 position, Quaternion rotation, byte entityType = (byte)EntityType.Player)
        {
            // Spawning re-arms the full teardown for this id.
            _removedDeadRemoteIds.Remove(entityId);
            bool isGmEntity = entityType == (byte)EntityType.Npc;
            if (isGmEntity)
            {
                _gmSpawnedRemoteIds.Add(entityId);
            }

            // Create a holder object. NPCs get the NPC tag, remote players stay untagged.
            GameObject remoteObj = new GameObject(isGmEntity ? $"GmEntity_{entityId}" : $"RemotePlayer_{entityId}");
            remoteObj.transform.position = position;
            remoteObj.transform.rotation = rotation;
            remoteObj.transform.localScale = Vector3.one;

            // Combat needs numeric IDs before the tag is assigned; factions set display name + affiliation.
            var info = remoteObj.AddComponent<EntityInfo>();
            info.ConfigureCombatEntity(entityId, true);

            string contactTag = isGmEntity ? "NPC" : "Untagged";
            try
            {
                remoteObj.tag = contactTag;
            }
            catch (UnityEngine.UnityException e)
            {
                Debug.LogWarning($"[PlayerTracker] Could not set {contactTag} tag on remote ship: " + e.Message);
            }

            // With no frame prefab yet, the icon falls back to the default key and the shuttle
            // texture.
            SyncShipRadarIcon(info, null);
            EntityInfo.RestoreHierarchyAfterReconstruction(remoteObj, entityId);
            remoteObj.AddComponent<ThrusterSpeedProvider>();

            // Add throws on a duplicate key. The only caller reaches here after
            // TryGetLiveRemoteEntity returned false, which means the key is absent.
            _remoteEntities.Add(entityId, remoteObj);
            Debug.Log($"[PlayerTracker] Spawned remote {(isGmEntity ? "NPC" : "player")} {entityId} at {position}");

            // NPCs get their client-side flight mover right after being registered.
            if (isGmEntity)
            {
                EnsureNpcFlightVisual(entityId);
            }
            
            // Apply pending DNA if we got it before the actor spawned
            if (_pendingDNA.TryGetValue(entityId, out string dna))
            {
                ApplyRemoteVisuals(entityId, dna);
                _pendingDNA.Remove(entityId);
            }
        }

        /// <summary>
        /// Called by NetClient when an entity dies.
        /// </summary>
        public void OnPlayerDestroyed(int entityId)
        {
            // The "destroyed" reason makes RemoveRemotePlayer play an explosion if the ship still
            // exists.
            RemoveRemotePlayer(entityId, "destroyed");
        }

        /// <summary>
        /// Called when a previously destroyed player comes back to life on the server.
        /// Re-arms client tracking so remote snapshots respawn and interpolate the avatar again.
        /// </summary>
        public void OnPlayerReconstructed(int entityId)
        {
            // Clears the removed mark so a later death runs the full teardown again.
            _removedDeadRemoteIds.Remove(entityId);

            // An entry whose object was destroyed has its per-id state wiped, so the next snapshot
            // row spawns a fresh ship with an empty buffer.
            if (_remoteEntities.TryGetValue(entityId, out var destroyed) && destroyed == null)
            {
                _remoteEntities.Remove(entityId);
                _snapshotBuffer.Remove(entityId);
                _lastSeenTime.Remove(entityId);
                _remoteLastRenderPos.Remove(entityId);
                _remoteModules.Remove(entityId);
            }

            // A ship that still exists is restored, made visible, and given any DNA queued while
            // it was down.
            if (TryGetLiveRemoteEntity(entityId, out var ship))
            {
                EntityInfo.RestoreHierarchyAfterReconstruction(ship, entityId);
                LocalShipVisibility.SetVisible(ship, true);
                if (_pendingDNA.TryGetValue(entityId, out string dna))
                {
                    ApplyRemoteVisuals(entityId, dna);
                    _pendingDNA.Remove(entityId);
                }
            }

            // The radar is created if needed before being told about the reconstruction.
            RadarUI.EnsureExists();
            RadarUI.Instance?.NotifyPlayerReconstructed(entityId);
        }

        /// <summary>Update cache and live remote contact labels with the server-resolved callsign.</summary>
        private void SyncRemotePlayerDisplayName(int entityId, string displayName)
        {
            // Ids at or below zero and blank names are ignored.
            if (entityId <= 0 || string.IsNullOrWhiteSpace(displayName))
            {
                return;
            }

            // The name is registered even when no ship exists yet, so it is available to the
            // identity cache before spawning.
            PlayerIdentity.RegisterName(entityId, displayName);

            if (_remoteEntities.TryGetValue(entityId, out var shipObj) && shipObj != null)
            {
                EntityInfo.SyncContactDisplayName(shipObj, entityId, displayName);
            }
        }

        /// <summary>
        /// Runs once per id until the id is re-armed. The order is: identity and barrel caches,
        /// explosion at the ship's position (destroyed reason only), radar and combat log,
        /// releasing weapon locks, then destroying the object and clearing the per-id maps.
        /// _pendingDNA is not touched.
        /// </summary>
        private void RemoveRemotePlayer(int entityId, string reason)
        {
            if (_removedDeadRemoteIds.Contains(entityId))
            {
                return;
            }

            _removedDeadRemoteIds.Add(entityId);
            PlayerIdentity.Remove(entityId);
            BarrelExitStateCache.ClearPlayer(entityId);

            // Captured before Destroy, because the explosion position and log name are read from
            // the live object.
            _remoteEntities.TryGetValue(entityId, out var removedShip);
            string removedName = removedShip != null ? removedShip.name : null;

            if (reason == "destroyed" && removedShip != null)
            {
                _appliedDna.TryGetValue(entityId, out string destroyedDna);
                ShipExplosionVfx.PlayForDna(removedShip.transform.position, destroyedDna);
            }

            RadarUI.EnsureExists();
            RadarUI.Instance?.NotifyPlayerDestroyed(entityId);
            CombatLog.LogTargetRemoved(entityId, removedName, reason);

            // Runs before the object is destroyed, while the radar's locked transform can still
            // resolve to this entity's EntityInfo.
            NotifyLocalWeaponsTargetLost(entityId);

            if (removedShip != null)
            {
                UnityEngine.Object.Destroy(removedShip);
            }

            // The id also leaves the NPC set, so a respawn under a new type is not smoothed.
            _remoteEntities.Remove(entityId);
            _gmSpawnedRemoteIds.Remove(entityId);

            if (_remoteModules.TryGetValue(entityId, out var modules))
            {
                foreach (var m in modules) if (m != null) UnityEngine.Object.Destroy(m);
                _remoteModules.Remove(entityId);
            }

            // Buffers, timers, cached state and fire-effect state for the id are dropped together.
            _snapshotBuffer.Remove(entityId);
            _lastSeenTime.Remove(entityId);
            _remoteLastRenderPos.Remove(entityId);
            _lastKnownEntityState.Remove(entityId);
            _appliedDna.Remove(entityId);
            WeaponFireVfxDriver.Forget(entityId);
            BarrelExitStateCache.ClearPlayer(entityId);
        }

        /// <summary>
        /// Drops client weapon/radar lock on a remote contact when it is destroyed or removed.
        /// Without this the lock ring can linger on a dead id until the weapon tick clears it.
        /// </summary>
        private void NotifyLocalWeaponsTargetLost(int entityId)
        {
            // Three sources are checked in turn: CurrentTargetId, the radar lock's entity id, and
            // the engagement controller's targets. Any match counts.
            bool matchesLock = (CurrentTargetId.HasValue && CurrentTargetId.Value == entityId);

            if (!matchesLock && RadarUI.Instance != null)
            {
                Transform lockedTransform = RadarUI.Instance.GetLockedTarget();
                if (lockedTransform != null)
                {
                    var lockedInfo = EntityInfo.FindForTransform(lockedTransform);
                    matchesLock = lockedInfo != null && lockedInfo.GetCombatEntityId() == entityId;
                }
            }

            if (!matchesLock && _localPlayer != null)
            {
                var engagement = _localPlayer.GetComponent<WeaponEngagementController>();
                matchesLock = engagement != null && engagement.IsTargetingEntity(entityId);
            }

            if (!matchesLock)
            {
                return;
            }

            // The radar lock is cleared even without a local ship; the remaining steps need the
            // ship.
            RadarUI.Instance?.ClearLockedTarget();

            if (_localPlayer == null)
            {
                return;
            }

            // Clearing the target id also takes away the High-tier condition at the next activity
            // check.
            CurrentTargetId = null;

            WeaponTargetingBridge bridge = _localPlayer.GetComponent<WeaponTargetingBridge>();
            bridge?.NotifyTargetCleared();

            WeaponEngagementController engagementToClear = _localPlayer.GetComponent<WeaponEngagementController>();
            engagementToClear?.DisarmAll();
        }

        /// <summary>
        /// A quieter path than RemoveRemotePlayer: no radar notice, combat log or explosion, and
        /// _removedDeadRemoteIds, modules and cached state are left untouched.
        /// </summary>
        private void CleanupTimedOutEntities()
        {
            var toRemove = new List<int>();
            foreach (var kvp in _lastSeenTime)
            {
                if (Time.time - kvp.Value > timeoutDuration)
                {
                    toRemove.Add(kvp.Key);
                }
            }

            // Ids are collected first so _lastSeenTime is not changed during enumeration.
            foreach (int id in toRemove)
            {
                if (_remoteEntities.TryGetValue(id, out var obj))
                {
                    Destroy(obj);
                }
                _remoteEntities.Remove(id);
                _lastSeenTime.Remove(id);
                _snapshotBuffer.Remove(id);
                _remoteLastRenderPos.Remove(id);
                Debug.Log($"[PlayerTracker] Despawned remote player {id} (Timeout)");
            }
        }

        /// <summary>
        /// Removes every entry older than the cutoff tick; entries exactly at the cutoff stay.
        /// </summary>
        private void PruneOldSnapshots(int entityId, int cutoffTick)
        {
            if (!_snapshotBuffer.ContainsKey(entityId)) return;
            
            // Remove snapshots older than cutoffTick
            _snapshotBuffer[entityId].RemoveAll(s => s.ServerTick < cutoffTick);
        }

        private void DestroyComponent(GameObject go, string componentName)
        {
            var comp = go.GetComponent(componentName);
            if (comp != null) Destroy(comp);
        }

        /// <summary>
        /// Each 3 s check may do three things: request a change when the desired tier differs,
        /// settle a timed-out request with the local estimate, and resend a mismatched request.
        /// </summary>
        private void UpdateActivityState()
        {
            // Detect what state we SHOULD be in
            var desiredState = DetectDesiredActivityState();

            // If desired state differs from approved AND we're not waiting, request change
            if (desiredState != _approvedState && !_waitingForApproval)
            {
                // A pending request blocks new ones even when the desired tier has changed since
                // it was sent.
                RequestActivityStateChange(desiredState);
            }

            // Check for timeout on pending request
            if (_waitingForApproval && Time.time - _requestSentTime > RequestTimeout)
            {
                // A request sent by one check and still unanswered at the next is more than 2 s
                // old, so it times out here. The local estimate is applied as unapproved, and
                // clearing the wait flag lets the retry below proceed.
                _activityStateTimeoutCount++;

                // Fallback to local estimate
                var fallbackState = DetectDesiredActivityState();

                if (enableActivityStateLogging)
                {
                    Debug.LogWarning($"[PlayerTracker] Activity state request timed out - using local estimate: {fallbackState}");
                }

                ApplyActivityState(fallbackState, approved: false, reason: "Timeout");
                _waitingForApproval = false;

                // Recover from stale PlayerId by forcing a fresh handshake on NetClient
                // instead of retrying the same ids.
                if (_activityStateTimeoutCount >= 2)
                {
                    // The counter resets before the resync, so the next resync needs two more
                    // timeouts.
                    _activityStateTimeoutCount = 0;
                    ResolveNetClient()?.ForceHandshakeResync(
                        "activity state approval timeout (stale PlayerId?)");
                }
            }

            // Check for state mismatch (we asked for X but have Y)
            // Retry every 5s
            if (_requestedState != _approvedState &&
                Time.time - _lastRequestTime > RetryInterval &&
                !_waitingForApproval)
            {
                if (enableActivityStateLogging)
                {
                    Debug.Log($"[PlayerTracker] Retrying activity state request: {_requestedState}");
                }

                // Resent only when not waiting and more than 5 s have passed since the last send;
                // with 3 s checks that is the second check after the send.
                RequestActivityStateChange(_requestedState);
            }
        }

        /// <summary>
        /// With no NetClient, nothing is sent and no state changes.
        /// </summary>
        private void RequestActivityStateChange(ActivityState state)
        {
            NetClient client = ResolveNetClient();
            if (client == null)
            {
                return;
            }

            // State is updated before sending, so an approval handled during the send still finds
            // the wait flag set.
            _requestedState = state;
            _waitingForApproval = true;
            _requestSentTime = Time.time;
            _lastRequestTime = Time.time;

            // Send to server
            client.SendActivityStateRequest(state);

            if (enableActivityStateLogging)
            {
                Debug.Log($"[PlayerTracker] Requesting activity state: {state}");
            }
        }

        /// <summary>
        /// Replaces the cached client when it is null or differs from NetClient.Instance, and
        /// returns null only when no instance exists.
        /// </summary>
        private NetClient ResolveNetClient()
        {
            if (_netClient == null || _netClient != NetClient.Instance)
            {
                _netClient = NetClient.Instance;
            }

            return _netClient;
        }

        /// <summary>
        /// Called after a session handshake completes: resets activity state to LOW
        /// and requests it from the server.
        /// </summary>
        public void OnSessionHandshakeComplete()
        {
            // Resets every tier field to Low and raises the event even if Low was already
            // approved, so listeners resync after the handshake.
            _waitingForApproval = false;
            _activityStateTimeoutCount = 0;
            _approvedState = ActivityState.Low;
            _requestedState = ActivityState.Low;
            // Raised before the request goes out, so listeners see Low at once.
            OnActivityStateChanged?.Invoke(_approvedState);
            _lastActivityStateCheck = 0f;
            RequestActivityStateChange(ActivityState.Low);
        }

        /// <summary>
        /// Called by NetClient when ActivityStateApproval is received.
        /// </summary>
        public void OnActivityStateApproval(ActivityState approvedState, bool approved, string reason)
        {
            // The denial reason is kept only for unapproved results; the server's state is applied
            // either way.
            _waitingForApproval = false;
            ApplyActivityState(approvedState, approved, approved ? null : reason);
        }

        /// <summary>
        /// Applies final activity state and fires events.
        /// </summary>
        private void ApplyActivityState(ActivityState state, bool approved, string reason)
        {
            // The event fires only on an actual change; an unchanged denial is just logged.
            if (state != _approvedState)
            {
                var oldState = _approvedState;
                _approvedState = state;

                if (enableActivityStateLogging)
                {
                    string mode = approved ? "SERVER APPROVED" : $"FALLBACK ({reason})";
                    Debug.Log($"[PlayerTracker] Activity State: {oldState} → {state} ({mode}, {CurrentReportingFrequency:F1}Hz)");
                }

                OnActivityStateChanged?.Invoke(state);
            }
            else if (!approved && enableActivityStateLogging)
            {
                Debug.LogWarning($"[PlayerTracker] Activity state denied: {reason}");
            }
        }

        /// <summary>
        /// Detects desired activity state based on client-side heuristics.
        /// Server will verify and may override.
        /// </summary>
        private ActivityState DetectDesiredActivityState()
        {
            // Priority runs High, then Moderate, then Low.
            if (IsInPlayerVsPlayerCombat())
            {
                return ActivityState.High;
            }

            if (HasOtherPlayerWithinProximity())
            {
                return ActivityState.Moderate;
            }

            return ActivityState.Low;
        }

        /// <summary>
        /// High needs a targeted id that belongs to another player, at least one active engagement,
        /// and that player within proximityRadius.
        /// </summary>
        private bool IsInPlayerVsPlayerCombat()
        {
            if (!CurrentTargetId.HasValue || _localPlayer == null)
            {
                return false;
            }

            int targetEntityId = CurrentTargetId.Value;
            if (!IsOtherPlayerEntityId(targetEntityId))
            {
                return false;
            }

            var engagement = _localPlayer.GetComponent<WeaponEngagementController>();
            if (engagement == null || !engagement.HasActiveEngagements)
            {
                return false;
            }

            return IsOtherPlayerWithinProximity(targetEntityId);
        }

        /// <summary>
        /// May first find the local ship by name or tag, then checks type-0 rows other than the
        /// local id against proximityRadius.
        /// </summary>
        private bool HasOtherPlayerWithinProximity()
        {
            EnsureLocalPlayerForActivityState();

            if (_netClient?.LatestSnapshot == null || _localPlayer == null)
            {
                return false;
            }

            Vector3 localPos = _localPlayer.transform.position;
            int localEntityId = _netClient.PlayerId;

            foreach (var entity in _netClient.LatestSnapshot.Entities)
            {
                // Only rows whose type byte is 0 are considered.
                if (entity.EntityType != 0)
                {
                    continue;
                }

                if (entity.EntityId == localEntityId)
                {
                    continue;
                }

                Vector3 remotePos = new Vector3(entity.Position.X, entity.Position.Y, entity.Position.Z);
                if (Vector3.Distance(localPos, remotePos) <= proximityRadius)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The target's row must be in the latest snapshot; if it is absent, the result is false.
        /// </summary>
        private bool IsOtherPlayerWithinProximity(int playerEntityId)
        {
            EnsureLocalPlayerForActivityState();

            if (_netClient?.LatestSnapshot == null || _localPlayer == null)
            {
                return false;
            }

            Vector3 localPos = _localPlayer.transform.position;

            foreach (var entity in _netClient.LatestSnapshot.Entities)
            {
                if (entity.EntityType != 0 || entity.EntityId != playerEntityId)
                {
                    continue;
                }

                Vector3 remotePos = new Vector3(entity.Position.X, entity.Position.Y, entity.Position.Z);
                return Vector3.Distance(localPos, remotePos) <= proximityRadius;
            }

            return false;
        }

        private bool IsOtherPlayerEntityId(int entityId)
        {
            // The local id comes from the cached client, then NetClient.Instance, then defaults to
            // 0.
            int localId = _netClient?.PlayerId ?? NetClient.Instance?.PlayerId ?? 0;
            if (entityId <= 0 || entityId == localId)
            {
                return false;
            }

            if (_netClient?.LatestSnapshot?.Entities != null)
            {
                foreach (var entity in _netClient.LatestSnapshot.Entities)
                {
                    if (entity.EntityId == entityId)
                    {
                        // When the snapshot has the id, its type byte decides. Otherwise any
                        // tracked remote entry, NPCs included, counts.
                        return entity.EntityType == 0;
                    }
                }
            }

            return _remoteEntities.ContainsKey(entityId);
        }

        /// <summary>
        /// Tries "PlayerShip_{id}" first, then any object tagged Player, and writes the field
        /// directly without the setter's side effects.
        /// </summary>
        private void EnsureLocalPlayerForActivityState()
        {
            if (_localPlayer != null)
            {
                return;
            }

            int localShipId = _netClient?.PlayerId ?? NetClient.Instance?.PlayerId ?? 0;
            if (localShipId > 0)
            {
                GameObject namedLocal = GameObject.Find($"PlayerShip_{localShipId}");
                if (namedLocal != null)
                {
                    _localPlayer = namedLocal;
                }
            }

            if (_localPlayer == null)
            {
                GameObject playerObj = GameObject.FindGameObjectWithTag("Player");
                if (playerObj != null)
                {
                    _localPlayer = playerObj;
                }
            }
        }

        /// <summary>
        /// Only logs the target distance, every 60th frame; nothing is written into the command.
        /// </summary>
        private void PopulateCombatData()
        {
            // Only populate combat details in HIGH activity state
            if (_approvedState != ActivityState.High || !CurrentTargetId.HasValue)
            {
                return;
            }

            // Target + weapon selection travel via WeaponFireCmd messages; this only logs target distance.
            if (_remoteEntities.TryGetValue(CurrentTargetId.Value, out var targetShip))
            {
                // A target with no remote ship entry is not logged.
                if (_localPlayer != null)
                {
                    float distanceToTarget = Vector3.Distance(_localPlayer.transform.position, targetShip.transform.position);

                    if (Time.frameCount % 60 == 0)
                    {
                        Debug.Log($"[PlayerTracker] HIGH ACTIVITY: Target={CurrentTargetId.Value}, " +
                            $"Distance={distanceToTarget:F1}m, Weapon={CurrentWeaponId}");
                    }
                }
            }
        }

        /// <summary>
        /// Public wrapper that also prunes a destroyed entry.
        /// </summary>
        public bool TryGetRemoteShip(int entityId, out GameObject shipObj)
        {
            return TryGetLiveRemoteEntity(entityId, out shipObj);
        }

        /// <summary>
        /// Applies DNA modules to a remote player entity.
        /// </summary>
        public void ApplyRemoteVisuals(int entityId, string dna)
        {
            // DNA for a missing or destroyed ship is queued and replaces any earlier queued DNA.
            if (!_remoteEntities.TryGetValue(entityId, out GameObject shipObj) || shipObj == null)
            {
                _pendingDNA[entityId] = dna;
                return;
            }

            // 1. Clear existing modules
            if (_remoteModules.TryGetValue(entityId, out var oldModules))
            {
                // Old module objects are destroyed first. Empty DNA then returns, leaving the ship
                // without modules and _appliedDna unchanged.
                foreach (var m in oldModules) if (m != null) UnityEngine.Object.Destroy(m);
                oldModules.Clear();
            }
            else
            {
                _remoteModules[entityId] = new List<GameObject>();
            }

            if (string.IsNullOrEmpty(dna)) return;
            _appliedDna[entityId] = dna;

            // 2. Decode modules
            var modules = ShipVisualDNA.DecodeModules(dna);
            
            // 3. Instantiate visual holder
            // We create a child object to hold the visual modules, which we can then scale
            // without affecting the actual physics/network transform.
            Transform innerRoot = EnsureRemoteVisualScaleRoot(shipObj.transform);
            
            // Find or create module holder inside inner root
            Transform holder = innerRoot.Find("VisualModel");
            // The holder is looked up under the scale root, so scaling the root never touches the
            // networked transform.
            if (holder == null)
            {
                var holderObj = new GameObject("VisualModel");
                holderObj.transform.SetParent(innerRoot, false);
                holderObj.transform.localPosition = Vector3.zero;
                holderObj.transform.localRotation = Quaternion.identity;
                holder = holderObj.transform;
            }

            // Clear existing visual children
            for (int i = holder.childCount - 1; i >= 0; i--)
            {
                // Children without ShipModuleMarker are removed. Marked ones were tracked in
                // _remoteModules and already queued for destruction above; Destroy takes effect at
                // frame end, so they may still be listed here.
                Transform child = holder.GetChild(i);
                if (child.GetComponent<ShipModuleMarker>() == null)
                {
                    Destroy(child.gameObject);
                }
            }

            // 4. Instantiate modules
            Transform legacyStacking = holder;

            // Modules whose prefab is unknown are skipped, but index i still advances, so
            // DnaModuleIndex matches the module's position in the DNA.
            for (int i = 0; i < modules.Count; i++)
            {
                var m = modules[i];
                GameObject prefab = ShipAssetManager.GetModule(m.PrefabName);
                
                if (prefab != null)
                {
                    GameObject instance = UnityEngine.Object.Instantiate(prefab, legacyStacking);
                    instance.transform.localPosition = new Vector3(m.PosX, m.PosY, m.PosZ);
                    instance.transform.localRotation = Quaternion.Euler(m.RotX, m.RotY, m.RotZ);
                    instance.transform.localScale = ModuleVisualApplicator.ResolveLocalScale(
                        m.PrefabName,
                        prefab.transform.localScale,
                        m);
                    ShipModuleMarker marker = instance.GetComponent<ShipModuleMarker>();
                    if (marker == null)
                    {
                        marker = instance.AddComponent<ShipModuleMarker>();
                    }

                    marker.DnaModuleIndex = i;
                    ModuleVisualApplicator.Apply(instance, m);
                    _remoteModules[entityId].Add(instance);
                }
            }

            // 5. Apply the uniform visual scale for this DNA.
            ShipVisualScaleApplicator.ApplyUniform(innerRoot, dna);

            // 6. Sync NetworkID
            EntityInfo.SyncHierarchyNetworkIds(shipObj, entityId, true);
            // Network ids are synced across the new children and the ship is made visible.
            LocalShipVisibility.SetVisible(shipObj, true);

            // 7. Sync radar icon with the primary module prefab.
            EntityInfo shipRootInfo = shipObj.GetComponent<EntityInfo>();
            // The radar icon comes from the first module whose prefab resolves.
            GameObject frame = ResolveRadarIconPrefab(modules);
            SyncShipRadarIcon(shipRootInfo, frame);
        }

        /// <summary>
        /// Returns the first resolvable module prefab, or the "Shuttle One" module when none
        /// resolves or the list is null.
        /// </summary>
        private static GameObject ResolveRadarIconPrefab(List<ShipModuleData> modules)
        {
            if (modules != null)
            {
                for (int i = 0; i < modules.Count; i++)
                {
                    string prefab = modules[i]?.PrefabName;
                    if (string.IsNullOrWhiteSpace(prefab))
                    {
                        continue;
                    }

                    GameObject module = ShipAssetManager.GetModule(prefab);
                    if (module != null)
                    {
                        return module;
                    }
                }
            }

            return ShipAssetManager.GetModule("Shuttle One");
        }

        /// <summary>
        /// Reuses an existing scale root. When a new one is made, a VisualModel sitting directly
        /// under the ship is moved into it with its world pose kept.
        /// </summary>
        private static Transform EnsureRemoteVisualScaleRoot(Transform shipRoot)
        {
            Transform existing = shipRoot.Find("ShipVisualScaleRoot");
            if (existing != null)
            {
                return existing;
            }

            GameObject scaleRoot = new GameObject("ShipVisualScaleRoot");
            scaleRoot.transform.SetParent(shipRoot, false);
            scaleRoot.transform.localPosition = Vector3.zero;
            scaleRoot.transform.localRotation = Quaternion.identity;
            scaleRoot.transform.localScale = Vector3.one;

            Transform legacyVisual = shipRoot.Find("VisualModel");
            if (legacyVisual != null && legacyVisual.parent == shipRoot)
            {
                legacyVisual.SetParent(scaleRoot.transform, true);
            }

            return scaleRoot.transform;
        }

        /// <summary>
        /// Sets a default key if none exists and keeps any icon already assigned. Otherwise it
        /// copies the frame prefab's icon, falling back to the shuttle texture.
        /// </summary>
        private static void SyncShipRadarIcon(EntityInfo rootInfo, GameObject framePrefab)
        {
            if (rootInfo == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(rootInfo.RadarIconKey))
            {
                rootInfo.RadarIconKey = "ui.radar.ship";
            }
            // An icon that is already assigned is kept, even after new DNA.
            if (rootInfo.RadarIcon != null)
            {
                return;
            }

            if (framePrefab != null)
            {
                EntityInfo frameInfo = framePrefab.GetComponent<EntityInfo>();
                if (frameInfo != null && frameInfo.RadarIcon != null)
                {
                    rootInfo.RadarIcon = frameInfo.RadarIcon;
                    return;
                }
            }

            Texture2D shuttleIcon = FaRadarIconMap.ShuttleOneRadarIcon;
            if (shuttleIcon != null)
            {
                rootInfo.RadarIcon = shuttleIcon;
            }
        }

        /// <summary>
        /// One buffered server sample per entity; ServerTick is the ordering key for interpolation
        /// and pruning.
        /// </summary>
        private struct EntitySnapshot
        {
            public int ServerTick;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Velocity;
        }

        /// <summary>
        /// Search order is the local ship (matched by its EntityInfo combat id), then live remote
        /// ships, then GM structures; ids at or below zero return null.
        /// </summary>
        public Transform TryGetEntityTransform(int entityId)
        {
            if (entityId <= 0)
            {
                return null;
            }

            if (_localPlayer != null)
            {
                EntityInfo localInfo = _localPlayer.GetComponent<EntityInfo>();
                if (localInfo != null && localInfo.GetCombatEntityId() == entityId)
                {
                    return _localPlayer.transform;
                }
            }

            if (TryGetLiveRemoteEntity(entityId, out GameObject remoteObj))
            {
                return remoteObj.transform;
            }

            if (_gmStructureEntities.TryGetValue(entityId, out var structObj) && structObj != null)
            {
                return structObj.transform;
            }

            return null;
        }

        /// <summary>
        /// Read-only row returned by GetSpawnedGmStructures; OwnerName is empty when the snapshot
        /// gives no owner.
        /// </summary>
        public readonly struct GmStructureInfo
        {
            public int EntityId { get; init; }
            public string PrefabName { get; init; }
            public Vector3 Position { get; init; }
            public string OwnerName { get; init; }
        }
    }
}
