/*
 * Installs the client's spawn-trigger network handlers and reports the moment the local player
 * starts firing, so the server can react. A persistent SpawnEvents object, created by a load-time
 * bootstrap outside login scenes, polls once per second: it re-runs handler registration for spawn
 * triggers and dynamic asteroids, then watches the local player's weapon controller for the start
 * of a firing burst. SpawnTriggerClient keeps its registration state in static fields, sends
 * trigger and catalog requests, and decodes both responses. It first tries the MessagePack
 * serializer and then a manual array read, so a bad payload becomes an error response instead of
 * an exception.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Lightweight ambient bootstrap: installs global spawn-trigger packet handlers and keeps the
    /// reliable firing triggers wired up. Deliberately NOT a world spawner, so this never
    /// duplicates anything authoritative.
    ///
    /// Auto-loads for every valid scene except login scenes.
    /// </summary>
    public sealed class SpawnEvents : MonoBehaviour
    {
        /// <summary>
        /// One second between polls; Update skips every frame before _nextPollTime, and the first
        /// poll runs at once because the field starts at zero.
        /// </summary>
        private const float PollIntervalSeconds = 1f;
        /// <summary>
        /// Static guard that keeps a single SpawnEvents alive across scene loads.
        /// </summary>
        private static SpawnEvents _instance;
        private float _nextPollTime;
        /// <summary>
        /// True while the weapon has been seen active on consecutive polls; it drops to false only
        /// on a poll that finds it inactive.
        /// </summary>
        private bool _shootingActive;
        /// <summary>
        /// Set only after a send succeeds, and cleared together with _shootingActive when the burst
        /// ends.
        /// </summary>
        private bool _shootingTriggerSent;

        /// <summary>
        /// BeforeSceneLoad runs before the first scene loads, when the active scene may not be
        /// valid yet; the sceneLoaded subscription covers that scene and every later one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
            SceneManager.sceneLoaded += delegate
            {
                // Called on every scene load, but EnsureExists returns at once when an instance
                // already exists.
                EnsureExists();
            };

            EnsureExists();
        }

        private static void EnsureExists()
        {
            if (_instance != null)
                return;

            var activeScene = SceneManager.GetActiveScene();
            // The name match is a case-insensitive substring test, so a scene named "MainLogin" or
            // "loginScreen" gets no instance.
            if (!activeScene.IsValid() || activeScene.name.IndexOf("Login", StringComparison.OrdinalIgnoreCase) >= 0)
                return;

            var go = new GameObject("SpawnEvents");
            _instance = go.AddComponent<SpawnEvents>();
            // Keeps the object across scene changes, so the static instance stays valid and no
            // duplicate is made.
            DontDestroyOnLoad(go);
        }

        private void OnEnable()
        {
            // Registers handlers as soon as the component is enabled instead of waiting up to a
            // second for the first poll.
            SpawnTriggerClient.EnsureHandlers();
        }

        private void Update()
        {
            if (Time.time < _nextPollTime)
                return;

            _nextPollTime = Time.time + PollIntervalSeconds;
            // Re-run on each poll so the handlers come back if NetClient.Instance is replaced or
            // appears after startup.
            SpawnTriggerClient.EnsureHandlers();
            DynamicAsteroidClient.EnsureHandlers();
            PollShootingTrigger();
        }

        /// <summary>
        /// Watch the existing firing pipeline rather than adding a parallel input reader.
        /// Fires once per burst - this sends on the first active poll only.
        /// </summary>
        private void PollShootingTrigger()
        {
            var weaponEngagement = ResolveWeaponEngagement();
            var active = weaponEngagement != null && weaponEngagement.HasActiveAmmunitionWeapon();
            // Only the inactive-to-active edge sends. If that send fails, later polls in the same
            // burst do not retry; the next attempt comes after the weapon reads inactive and then
            // active again.
            if (active && !_shootingActive)
            {
                _shootingActive = true;
                TryFireShootingTrigger();
                return;
            }

            // Any inactive poll, including one with no local player or no controller, ends the
            // burst and re-arms the trigger.
            if (!active)
            {
                _shootingActive = false;
                _shootingTriggerSent = false;
            }
        }

        private void TryFireShootingTrigger()
        {
            if (_shootingTriggerSent)
                return; // already fired this burst; a second send is a wasted packet

            var playerTracker = PlayerTracker.Instance;
            if (playerTracker == null || playerTracker.LocalPlayer == null)
                return;

            if (NetClient.Instance == null || !NetClient.Instance.IsConnected)
                return;

            var p = playerTracker.LocalPlayer.transform.position;
            var pos = new Vec3f { X = p.x, Y = p.y, Z = p.z };
            // Returns early when the client refuses to send, leaving _shootingTriggerSent false.
            if (!SpawnTriggerClient.NotifyTriggerFired("Shooting", pos))
                return;

            _shootingTriggerSent = true;
            Debug.Log("[SpawnEvents] Shooting trigger sent to server.");
        }

        private static WeaponEngagementController ResolveWeaponEngagement()
        {
            var pt = PlayerTracker.Instance;
            if (pt == null || pt.LocalPlayer == null)
                return null;

            // Returns null when the local player has no WeaponEngagementController, which
            // PollShootingTrigger treats as not firing.
            return pt.LocalPlayer.GetComponent<WeaponEngagementController>();
        }
    }

    /// <summary>
    /// Client API for the spawn-event catalog: fire a trigger, receive its response, and one global
    /// response dispatch point.
    /// </summary>
    public static class SpawnTriggerClient
    {
        /// <summary>
        /// Registration is tracked per NetClient instance, so a replaced client gets handlers
        /// registered again.
        /// </summary>
        private static bool _handlerRegistered;
        private static NetClient _handlersNetClient;
        private static Action<SpawnTriggerCatalogGetResponse> _pendingCatalogCallback;

        public static event Action<SpawnTriggerFiredResponse> TriggerFiredResponseReceived;
        public static event Action<SpawnTriggerCatalogGetResponse> CatalogResponseReceived;

        public static void EnsureHandlers()
        {
            if (NetClient.Instance == null)
                return;

            // Skips only when handlers were registered on this same NetClient; a new instance goes
            // through registration again.
            if (_handlerRegistered && _handlersNetClient == NetClient.Instance)
                return;

            _handlersNetClient = NetClient.Instance;
            NetClient.Instance.RegisterHandler(NetMsgId.SpawnTriggerFiredResponse, OnTriggerFiredPayload);
            NetClient.Instance.RegisterHandler(NetMsgId.SpawnTriggerCatalogGetResponse, OnCatalogPayload);
            _handlerRegistered = true;
        }

        public static bool NotifyTriggerFired(string triggerId, Vec3f playerPosition)
        {
            EnsureHandlers();
            if (NetClient.Instance == null || !NetClient.Instance.IsConnected)
                return false;

            var request = new SpawnTriggerFiredRequest
            {
                TriggerId = triggerId ?? string.Empty,
                PlayerPosition = playerPosition
            };
            // Done before the send, so local state reflects the trigger even if no response ever
            // arrives.
            SpawnTriggerState.MarkActiveForSeconds(request.TriggerId, 60); // optimistic; server authoritative
            NetClient.Instance.Send(NetMsgId.SpawnTriggerFiredRequest, request);
            return true;
        }

        public static bool RequestCatalog(Action<SpawnTriggerCatalogGetResponse> onComplete)
        {
            EnsureHandlers();
            if (NetClient.Instance == null || !NetClient.Instance.IsConnected)
            {
                // The callback runs right away with an error response, so callers get one
                // completion path whether or not a request went out.
                onComplete?.Invoke(new SpawnTriggerCatalogGetResponse { Error = "Not connected to server." });
                return false;
            }

            // Only one callback is held: a second request made before the first response replaces
            // it, and the earlier caller is never called back.
            _pendingCatalogCallback = onComplete;
            NetClient.Instance.Send(NetMsgId.SpawnTriggerCatalogGetRequest, new SpawnTriggerCatalogGetRequest());
            return true;
        }

        /// <summary>
        /// Dispatches a spawn-trigger response received through an external receive loop, so
        /// responses that arrive before the handlers are registered are not dropped.
        /// </summary>
        public static bool TryDispatchResponse(NetMsgId msgId, byte[] payload)
        {
            EnsureHandlers();
            if (msgId == NetMsgId.SpawnTriggerFiredResponse)
            {
                OnTriggerFiredPayload(payload);
                return true;
            }

            if (msgId == NetMsgId.SpawnTriggerCatalogGetResponse)
            {
                OnCatalogPayload(payload);
                return true;
            }

            // Any other message id is left for the caller to handle.
            return false;
        }

        private static void OnTriggerFiredPayload(byte[] payload)
        {
            var response = DecodeTriggerFiredResponse(payload);
            TriggerFiredResponseReceived?.Invoke(response);
        }

        private static void OnCatalogPayload(byte[] payload)
        {
            var callback = _pendingCatalogCallback;
            // Cleared before the callback runs, so each callback fires at most once, even if the
            // callback starts a new request.
            _pendingCatalogCallback = null;

            var response = DecodeCatalogResponse(payload);
            // The event fires for every catalog response, while the stored callback belongs only
            // to the request that set it.
            CatalogResponseReceived?.Invoke(response);
            callback?.Invoke(response);
        }

        private static SpawnTriggerFiredResponse DecodeTriggerFiredResponse(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
                return new SpawnTriggerFiredResponse { Success = false, Error = "Empty trigger response." };

            try
            {
                return MessagePack.MessagePackSerializer.Deserialize<SpawnTriggerFiredResponse>(payload, Shared.Protocol.Serialization.PacketCodec.Options);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[SpawnTriggerClient] Trigger response decode failed: {ex.Message}");
            }

            // Fallback read of the response as a positional array: success flag, trigger id,
            // error, active-until time in UTC milliseconds, then spawned entity id, in that exact
            // order.
            try
            {
                var reader = new MessagePack.MessagePackReader(payload);
                reader.ReadArrayHeader();
                return new SpawnTriggerFiredResponse
                {
                    Success = reader.ReadBoolean(),
                    TriggerId = reader.ReadString() ?? string.Empty,
                    Error = reader.ReadString() ?? string.Empty,
                    ActiveUntilUtcMs = reader.ReadInt64(),
                    SpawnedEntityId = reader.ReadInt32()
                };
            }
            catch (Exception ex)
            {
                Debug.LogError($"[SpawnTriggerClient] Trigger response fallback failed: {ex.Message}");
                // Any failure in the manual read becomes a failed response, so callers never see
                // an exception from decoding.
                return new SpawnTriggerFiredResponse { Success = false, Error = "Invalid trigger response." };
            }
        }

        private static SpawnTriggerCatalogGetResponse DecodeCatalogResponse(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
                return new SpawnTriggerCatalogGetResponse { Error = "Empty catalog response." };

            try
            {
                return MessagePack.MessagePackSerializer.Deserialize<SpawnTriggerCatalogGetResponse>(payload, Shared.Protocol.Serialization.PacketCodec.Options);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[SpawnTriggerClient] Catalog decode failed: {ex.Message}");
            }

            try
            {
                // Fallback reads the catalog array as entries, then error text, then the denied
                // flag.
                var reader = new MessagePack.MessagePackReader(payload);
                reader.ReadArrayHeader();
                return new SpawnTriggerCatalogGetResponse
                {
                    Triggers = ReadCatalogEntries(ref reader),
                    Error = reader.ReadString() ?? string.Empty,
                    Denied = reader.ReadBoolean()
                };
            }
            catch (Exception ex)
            {
                Debug.LogError($"[SpawnTriggerClient] Catalog fallback failed: {ex.Message}");
                return new SpawnTriggerCatalogGetResponse { Error = "Invalid catalog response." };
            }
        }

        private static System.Collections.Generic.List<SpawnTriggerCatalogEntryDto> ReadCatalogEntries(ref MessagePack.MessagePackReader reader)
        {
            var entries = new System.Collections.Generic.List<SpawnTriggerCatalogEntryDto>();
            // A nil entry field yields an empty list rather than null.
            if (reader.TryReadNil())
                return entries;

            int count = reader.ReadArrayHeader();
            for (int i = 0; i < count; i++)
            {
                // Each entry is its own three-element array of trigger id, display name and
                // description; null strings become empty.
                reader.ReadArrayHeader();
                entries.Add(new SpawnTriggerCatalogEntryDto
                {
                    TriggerId = reader.ReadString() ?? string.Empty,
                    DisplayName = reader.ReadString() ?? string.Empty,
                    Description = reader.ReadString() ?? string.Empty
                });
            }

            return entries;
        }
    }
}
