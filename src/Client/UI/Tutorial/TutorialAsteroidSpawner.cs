/*
 * Keeps the tutorial asteroid visual in step with the GameServer, creating it only from a
 * ship-action result that carries a tutorial spawn payload. TryEnsureSpawned first reuses any
 * TutorialAsteroid already in the scene. Otherwise it sends a spawn request anchored on the player
 * or the network spawn pose, and records the request id and time in static fields.
 * OnShipActionResult, subscribed to NetClient's ShipActionResultReceived, matches replies against
 * that id, clears or resets pending state on errors, and builds the visual through
 * AsteroidSpawner. A destroyed-target result for the asteroid's entity id, application quit and
 * PrepareForShutdown remove it.
 */
using UnityEngine;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Shared.Combat;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.UI.Tutorial
{
    /// <summary>
    /// Tutorial asteroid visual is authoritative only from GameServer ship-action responses.
    /// </summary>
    public static class TutorialAsteroidSpawner
    {
        private const string SessionRootName = "TutorialSession";
        /// <summary>
        /// Server asteroid id of the tutorial asteroid. TrySpawnFromServer rejects payloads with
        /// any other id, and AsteroidEntityIds.ToEntityId maps it to the entity id checked in
        /// destroy results.
        /// </summary>
        private const int TutorialAsteroidId = 501;
        private static GameObject _asteroidInstance;
        private static bool _quitHookRegistered;
        private static bool _spawnResultHookRegistered;
        /// <summary>
        /// A request is in flight while _spawnRequested is set and _pendingSpawnRequestId is
        /// non-zero; _lastSpawnRequestTime, in unscaled seconds, lets TryEnsureSpawned resend after
        /// the timeout.
        /// </summary>
        private static bool _spawnRequested;
        /// <summary>
        /// Latches that keep each warning to a single log until they are cleared again.
        /// </summary>
        private static bool _loggedSpawnFailure;
        private static bool _loggedSendBlocked;
        private static uint _pendingSpawnRequestId;
        private static float _lastSpawnRequestTime;
        /// <summary>
        /// Measured against Time.unscaledTime, so a zero timeScale does not stall resends.
        /// </summary>
        private const float SpawnRequestTimeoutSeconds = 2f;

        /// <summary>Live asteroid transform after server spawn. Null when not spawned.</summary>
        public static Transform AsteroidTransform =>
            _asteroidInstance != null ? _asteroidInstance.transform : null;

        /// <summary>EntityInfo on the authoritative asteroid.</summary>
        public static EntityInfo GetEntityInfo()
        {
            if (_asteroidInstance == null)
                return null;
            return _asteroidInstance.GetComponent<EntityInfo>();
        }

        /// <summary>
        /// Hooks are registered again here because EnsureSpawnResultHook subscribes nothing while
        /// NetClient.Instance is null.
        /// </summary>
        public static void OnSessionConnected()
        {
            EnsureQuitHook();
            EnsureSpawnResultHook();

            if (TutorialManager.IsAsteroidStepActive())
                TryEnsureSpawned();
        }

        /// <summary>
        /// Clears pending and log state so the next TryEnsureSpawned sends immediately; an existing
        /// visual is left in place.
        /// </summary>
        public static void PrepareForAsteroidStep()
        {
            EnsureQuitHook();
            EnsureSpawnResultHook();
            ResetSpawnState();
        }

        public static void TryEnsureSpawned()
        {
            EnsureQuitHook();
            EnsureSpawnResultHook();

            // Also finds inactive objects, so a visual already present is adopted rather than
            // requested again.
            if (_asteroidInstance == null)
                _asteroidInstance = FindExistingTutorialAsteroid();

            if (_asteroidInstance != null)
                return;

            // Waits while a request is pending and younger than the timeout. Example: sent at
            // t=10.0, a call at 11.5 returns here, while a call at 12.1 drops the old id and
            // resends.
            if (_spawnRequested && _pendingSpawnRequestId != 0 &&
                Time.unscaledTime - _lastSpawnRequestTime < SpawnRequestTimeoutSeconds)
            {
                return;
            }

            // After a timeout the old id is forgotten, so a late reply no longer matches; it is
            // still applied if it carries a spawn payload.
            if (_spawnRequested)
            {
                _spawnRequested = false;
                _pendingSpawnRequestId = 0;
            }

            TrySendSpawnRequest();
        }

        public static void RequestSpawnFromServer() => TryEnsureSpawned();

        /// <summary>Removes the local tutorial asteroid visual, if any, and resets spawn state.</summary>
        public static void DestroyIfExists()
        {
            // Searches the scene too, so a visual this class never recorded is also removed.
            if (_asteroidInstance == null)
                _asteroidInstance = FindExistingTutorialAsteroid();

            if (_asteroidInstance == null)
                return;

            UnityEngine.Object.Destroy(_asteroidInstance);
            _asteroidInstance = null;
            // State is reset only when something was actually destroyed.
            ResetSpawnState();
        }

        /// <summary>
        /// A name lookup finds the root again on later calls; a new one is marked DontDestroyOnLoad
        /// so it survives scene loads.
        /// </summary>
        public static Transform EnsureSessionRoot()
        {
            var existing = GameObject.Find(SessionRootName);
            if (existing != null)
                return existing.transform;

            var root = new GameObject(SessionRootName);
            UnityEngine.Object.DontDestroyOnLoad(root);
            return root.transform;
        }

        /// <summary>
        /// Unsubscribes both hooks before destroying, so later results are ignored; clearing the
        /// flags lets a later session register them again.
        /// </summary>
        public static void PrepareForShutdown()
        {
            if (_spawnResultHookRegistered && NetClient.Instance != null)
            {
                NetClient.Instance.ShipActionResultReceived -= OnShipActionResult;
                _spawnResultHookRegistered = false;
            }

            if (_quitHookRegistered)
            {
                Application.quitting -= DestroyIfExists;
                _quitHookRegistered = false;
            }

            DestroyIfExists();
            var sessionRoot = GameObject.Find(SessionRootName);
            if (sessionRoot != null)
                Object.Destroy(sessionRoot);
        }

        /// <summary>
        /// Routes results supplied directly by the caller through the same handler as the event.
        /// </summary>
        public static void HandleShipActionResult(ShipActionResult result)
        {
            OnShipActionResult(result);
        }

        private static void ResetSpawnState()
        {
            _spawnRequested = false;
            _loggedSpawnFailure = false;
            _loggedSendBlocked = false;
            _pendingSpawnRequestId = 0;
            _lastSpawnRequestTime = 0f;
        }

        /// <summary>
        /// Nothing is sent without a NetClient or a spawn frame. A zero id from the send counts as
        /// not sent and leaves state untouched, so the next call retries.
        /// </summary>
        private static void TrySendSpawnRequest()
        {
            var net = NetClient.Instance;
            if (net == null)
                return;

            if (!TryResolveSpawnFrame(out var anchor, out var forward))
            {
                if (!_loggedSendBlocked)
                {
                    _loggedSendBlocked = true;
                    Debug.LogWarning(
                        "[TutorialAsteroidSpawner] Waiting for player/spawn frame before tutorial asteroid spawn.");
                }
                return;
            }
            // Re-arms the warning for a later blocked period.
            _loggedSendBlocked = false;

            var requestId = net.SendTutorialAsteroidSpawnRequest(anchor, forward);
            if (requestId == 0)
                return;

            _spawnRequested = true;
            _pendingSpawnRequestId = requestId;
            _lastSpawnRequestTime = Time.unscaledTime;
        }

        private static void EnsureQuitHook()
        {
            if (_quitHookRegistered)
                return;
            _quitHookRegistered = true;
            Application.quitting += DestroyIfExists;
        }

        /// <summary>
        /// The flag is set only after subscribing, so calls made before NetClient exists retry on a
        /// later call.
        /// </summary>
        private static void EnsureSpawnResultHook()
        {
            if (_spawnResultHookRegistered)
                return;
            var net = NetClient.Instance;
            if (net == null)
                return;

            net.ShipActionResultReceived += OnShipActionResult;
            _spawnResultHookRegistered = true;
        }

        private static void OnShipActionResult(ShipActionResult result)
        {
            if (result == null)
                return;

            // Destruction is checked first and does not depend on any pending request.
            var asteroidEntityId = AsteroidEntityIds.ToEntityId(TutorialAsteroidId);
            if (result.TargetDestroyed && result.TargetEntityId == asteroidEntityId)
            {
                DestroyIfExists();
                return;
            }

            // A result is handled if it answers the pending request or carries a tutorial spawn
            // payload on its own.
            bool matchesPending = _pendingSpawnRequestId != 0 && result.RequestId == _pendingSpawnRequestId;
            if (!matchesPending && !result.HasTutorialAsteroidSpawn)
                return;

            if (!result.Success)
            {
                // NotReady clears only the pending request and keeps the log latches, so the next
                // TryEnsureSpawned resends without waiting for the timeout.
                if (result.Error == ShipActionError.NotReady)
                {
                    _spawnRequested = false;
                    _pendingSpawnRequestId = 0;
                    return;
                }

                // TargetInvalid resets everything, including both warning latches.
                if (result.Error == ShipActionError.TargetInvalid)
                {
                    ResetSpawnState();
                    return;
                }

                // For other errors, the pending request is cleared only if this result answers it.
                if (matchesPending)
                {
                    _spawnRequested = false;
                    _pendingSpawnRequestId = 0;
                }
                if (!_loggedSpawnFailure)
                {
                    _loggedSpawnFailure = true;
                    Debug.LogWarning(
                        $"[TutorialAsteroidSpawner] Server rejected tutorial asteroid spawn: {result.Error}. " +
                        "Ensure the game server includes TutorialAsteroidSpawn handling.");
                }
                return;
            }

            if (!result.HasTutorialAsteroidSpawn)
            {
                if (matchesPending)
                {
                    _spawnRequested = false;
                    _pendingSpawnRequestId = 0;
                }
                if (!_loggedSpawnFailure)
                {
                    _loggedSpawnFailure = true;
                    Debug.LogWarning(
                        "[TutorialAsteroidSpawner] Server accepted spawn but returned no asteroid payload.");
                }
                return;
            }

            // If the local spawn fails, the pending id is kept, so resends stay throttled until
            // the timeout.
            if (!TrySpawnFromServer(result.TutorialAsteroidSpawn))
                return;

            if (matchesPending)
            {
                _pendingSpawnRequestId = 0;
                _spawnRequested = false;
            }
        }

        /// <summary>
        /// Removes any current visual, then lets the scene's AsteroidSpawner create the new one
        /// into _asteroidInstance; on success the radar rescans and TutorialManager is told the
        /// visual is ready.
        /// </summary>
        private static bool TrySpawnFromServer(AsteroidData data)
        {
            if (data.Id != TutorialAsteroidId)
                return false;

            DestroyIfExists();
            _loggedSpawnFailure = false;

            var spawner = Object.FindAnyObjectByType<AsteroidSpawner>();
            if (spawner == null || !spawner.TrySpawnTutorialAsteroid(data, out _asteroidInstance))
            {
                Debug.LogWarning(
                    "[TutorialAsteroidSpawner] Failed to spawn server tutorial asteroid (AsteroidSpawner not ready).");
                return false;
            }

            Debug.Log(
                $"[TutorialAsteroidSpawner] Server spawned tutorial asteroid #{data.Id} at {_asteroidInstance.transform.position}.");

            RadarUI.Instance?.RequestImmediateScan();
            TutorialManager.NotifyTutorialAsteroidVisualReady();
            return true;
        }

        private static GameObject FindExistingTutorialAsteroid()
        {
            var tutorial = Object.FindAnyObjectByType<TutorialAsteroid>(FindObjectsInactive.Include);
            return tutorial != null ? tutorial.gameObject : null;
        }

        /// <summary>
        /// Prefers the live player pose and falls back to the server spawn pose only once connected
        /// with a non-zero player id. On both paths a forward with squared length under 0.0001
        /// becomes world forward.
        /// </summary>
        private static bool TryResolveSpawnFrame(out Vector3 anchor, out Vector3 forward)
        {
            var playerTransform = ResolvePlayerTransform();
            if (playerTransform != null)
            {
                anchor = playerTransform.position;
                forward = playerTransform.forward;
                if (forward.sqrMagnitude < 0.0001f)
                    forward = Vector3.forward;
                return true;
            }

            var net = NetClient.Instance;
            if (net != null &&
                net.State == NetClient.ConnectionState.Connected &&
                net.PlayerId != 0)
            {
                anchor = net.SpawnPosition;
                forward = net.SpawnRotation * Vector3.forward;
                if (forward.sqrMagnitude < 0.0001f)
                    forward = Vector3.forward;
                return true;
            }

            anchor = default;
            forward = Vector3.forward;
            return false;
        }

        /// <summary>
        /// Uses PlayerTracker's local player, else the first object tagged "Player".
        /// </summary>
        private static Transform ResolvePlayerTransform()
        {
            var tracker = PlayerTracker.Instance;
            if (tracker?.LocalPlayer != null)
                return tracker.LocalPlayer.transform;

            var player = GameObject.FindGameObjectWithTag("Player");
            return player != null ? player.transform : null;
        }
    }
}
