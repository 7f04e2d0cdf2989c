/*
 * Keeps one persistent component that sends blueprint save, ship build, blueprint DNA and
 * manufacture-session requests over NetClient, and routes each decoded reply back to the callback
 * stored for it. Save, build and session callbacks are keyed by a new request id sent with the
 * request, and DNA callbacks by the blueprint registry id. Each entry is removed before it runs,
 * so a reply fires its callback at most once. Handlers follow whichever NetClient is current and
 * are registered again on every connect. Every decoded session reply is also applied to
 * ShipManufactureSession, which can start a coroutine that counts down and then polls the server
 * while the phase is Building.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MessagePack;
using UnityEngine;
using VelteDor.Client.Networking;
using VelteDor.Client.Services.Crafting;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Client.Services.Hangar
{
    /// <summary>
    /// Client-side handler for the blueprint save/build and manufacture session flow.
    /// </summary>
    public class HangarBlueprintClient : MonoBehaviour
    {
        /// <summary>
        /// The single live instance. Awake destroys any later copy, and OnDestroy clears this field
        /// only when the copy being destroyed is this one.
        /// </summary>
        private static HangarBlueprintClient _instance;

        /// <summary>
        /// Pending save callbacks keyed by the request id sent with the request.
        /// DispatchSaveResponse removes an entry before it calls it.
        /// </summary>
        private readonly Dictionary<string, Action<SaveBlueprintResponsePacket>> _saveCallbacks = new Dictionary<string, Action<SaveBlueprintResponsePacket>>();
        private readonly Dictionary<string, Action<BuildShipFromBlueprintResponsePacket>> _buildCallbacks = new Dictionary<string, Action<BuildShipFromBlueprintResponsePacket>>();
        /// <summary>
        /// Keyed by blueprint registry id rather than a request id. Two requests for the same id
        /// keep only the later callback, and one reply serves it.
        /// </summary>
        private readonly Dictionary<int, Action<BlueprintDnaResponsePacket>> _dnaCallbacks = new Dictionary<int, Action<BlueprintDnaResponsePacket>>();
        private readonly Dictionary<string, Action<GetManufactureSessionResponsePacket>> _getManufactureCallbacks = new Dictionary<string, Action<GetManufactureSessionResponsePacket>>();
        /// <summary>
        /// Together with _registeredNetClient, records which NetClient holds this object's four
        /// handlers. UnregisterHandlers resets both fields.
        /// </summary>
        private bool _handlersRegistered;
        private NetClient _registeredNetClient;
        private const float CompletionPollIntervalSeconds = 2f;
        /// <summary>
        /// The running retry coroutine, or null. ScheduleSessionRestoreRetry starts at most one at
        /// a time.
        /// </summary>
        private Coroutine _sessionRestoreRetry;
        /// <summary>
        /// The running completion watcher, or null. The coroutine sets this back to null itself
        /// when its loops end.
        /// </summary>
        private Coroutine _completionWatcher;

        public static HangarBlueprintClient Instance
        {
            get
            {
                // Creates the host object on first access and keeps it across scene loads.
                // AddComponent runs Awake at once, so _instance is set and the handlers are
                // registered before this getter returns.
                if (_instance == null)
                {
                    var go = new GameObject("HangarBlueprintClient");
                    _instance = go.AddComponent<HangarBlueprintClient>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Request session state after handlers are registered.
        /// </summary>
        public static void EnsureSessionRestore()
        {
            UnityEngine.Debug.Log("[BuildDiag] EnsureSessionRestore: polling GetManufactureSessionRequest (only fires on connect/reconnect)");
            var client = Instance;
            client.EnsureHandlers();
            // No callback is passed, so the reply only goes through
            // ApplyManufactureSessionResponse. Nothing is sent while NetClient is missing or
            // disconnected.
            client.RequestManufactureSession();
        }

        private void Awake()
        {
            // A second copy destroys its GameObject and returns before it registers anything.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            EnsureHandlers();
        }

        private void Start()
        {
            // OnConnected is subscribed only when a NetClient already exists at Start.
            if (NetClient.Instance != null)
                NetClient.Instance.OnConnected += OnNetClientConnected;
        }

        private void OnDestroy()
        {
            if (NetClient.Instance != null)
                NetClient.Instance.OnConnected -= OnNetClientConnected;

            // Removes the handlers from the NetClient they were registered with, which may not be
            // the current one.
            UnregisterHandlers();
            if (_instance == this)
                _instance = null;
        }

        private void OnNetClientConnected()
        {
            // Registers afresh on every connect: the handlers of the previous connection are
            // removed first, since NetClient keeps them and would run each one twice.
            UnregisterHandlers();
            EnsureHandlers();

            // Only poll session on connect/reconnect, and not while manufacturing is in progress.
            if (!ShipManufactureUI.IsManufacturing)
                EnsureSessionRestore();
        }

        /// <summary>
        /// Registers the four response handlers with the current NetClient and can be called
        /// repeatedly. It first moves them off an earlier NetClient, and returns unchanged when no
        /// NetClient exists or the handlers are already on the current one.
        /// </summary>
        private void EnsureHandlers()
        {
            if (NetClient.Instance == null)
                return;

            // NetClient.Instance has been replaced, so the old registration is removed and the old
            // client stops holding these handlers.
            if (_registeredNetClient != null && _registeredNetClient != NetClient.Instance)
                UnregisterHandlers();

            if (_handlersRegistered && _registeredNetClient == NetClient.Instance)
                return;

            _registeredNetClient = NetClient.Instance;
            _registeredNetClient.RegisterHandler(
                NetMsgId.SaveBlueprintResponse,
                OnSaveBlueprintResponse);
            _registeredNetClient.RegisterHandler(
                NetMsgId.BuildShipFromBlueprintResponse,
                OnBuildShipResponse);
            _registeredNetClient.RegisterHandler(
                NetMsgId.BlueprintDnaResponse,
                OnBlueprintDnaResponse);
            _registeredNetClient.RegisterHandler(
                NetMsgId.GetManufactureSessionResponse,
                OnGetManufactureSessionResponse);

            _handlersRegistered = true;
            Debug.Log("[HangarBlueprintClient] Blueprint response handlers registered.");
        }

        private void UnregisterHandlers()
        {
            if (_registeredNetClient == null || !_handlersRegistered)
                return;

            _registeredNetClient.UnregisterHandler(
                NetMsgId.SaveBlueprintResponse,
                OnSaveBlueprintResponse);
            _registeredNetClient.UnregisterHandler(
                NetMsgId.BuildShipFromBlueprintResponse,
                OnBuildShipResponse);
            _registeredNetClient.UnregisterHandler(
                NetMsgId.BlueprintDnaResponse,
                OnBlueprintDnaResponse);
            _registeredNetClient.UnregisterHandler(
                NetMsgId.GetManufactureSessionResponse,
                OnGetManufactureSessionResponse);

            _handlersRegistered = false;
            _registeredNetClient = null;
        }

        /// <summary>
        /// Also the step OnSaveBlueprintResponse takes after decoding. It takes out the callback
        /// for the packet's RequestId and runs it once. When nothing is pending, because no
        /// callback was given or the id was already answered, it logs a warning instead.
        /// </summary>
        public void DispatchSaveResponse(SaveBlueprintResponsePacket packet)
        {
            if (packet == null)
            {
                Debug.LogWarning("[HangarBlueprintClient] Save response packet was null.");
                return;
            }

            Debug.Log(
                $"[HangarBlueprintClient] Save response received " +
                $"(success={packet.Success}, requestId={packet.RequestId}).");

            if (_saveCallbacks.TryGetValue(packet.RequestId, out var callback))
            {
                // The entry is removed before the call, so even if the callback throws, a repeated
                // reply with the same id finds nothing.
                _saveCallbacks.Remove(packet.RequestId);
                callback(packet);
            }
            else
            {
                Debug.LogWarning(
                    $"[HangarBlueprintClient] Save response with no matching callback " +
                    $"(requestId={packet.RequestId}).");
            }
        }

        /// <summary>
        /// Sends the save under a new request id, and a null dna goes out as an empty string. A
        /// missing NetClient or any exception is only logged, and onComplete is then not called.
        /// </summary>
        public void SaveBlueprint(string dna, Action<SaveBlueprintResponsePacket> onComplete)
        {
            try
            {
                EnsureHandlers();
                if (NetClient.Instance == null)
                {
                    Debug.LogError("[HangarBlueprintClient] SaveBlueprint: NetClient not available.");
                    return;
                }

                string requestId = ClientGuid.NewGuidString();
                // Stored before sending, so the entry exists by the time any reply is handled.
                if (onComplete != null)
                    _saveCallbacks[requestId] = onComplete;

                NetClient.Instance.Send(NetMsgId.SaveBlueprintRequest, new SaveBlueprintRequestPacket
                {
                    RequestId = requestId,
                    DnaString = dna ?? string.Empty
                });
                Debug.Log(
                    $"[HangarBlueprintClient] SaveBlueprint request sent " +
                    $"(requestId={requestId}).");
            }
            catch (Exception e)
            {
                Debug.LogError($"[HangarBlueprintClient] SaveBlueprint failed: {e}");
            }
        }

        /// <summary>
        /// Example: requestId "  " gets a new id, while requestId "abc" is sent as given and its
        /// callback is stored under "abc", replacing any earlier one. Unlike SaveBlueprint, the
        /// callback is stored before the NetClient check, so without a NetClient it stays pending.
        /// </summary>
        public void BuildShip(
            string stackInstanceId,
            string serviceProviderId,
            string shipName,
            Action<BuildShipFromBlueprintResponsePacket> onComplete,
            string requestId = null)
        {
            EnsureHandlers();
            string rid = string.IsNullOrWhiteSpace(requestId) ? ClientGuid.NewGuidString() : requestId;
            if (onComplete != null)
                _buildCallbacks[rid] = onComplete;

            if (NetClient.Instance == null)
                return;

            NetClient.Instance.Send(NetMsgId.BuildShipFromBlueprintRequest, new BuildShipFromBlueprintRequestPacket
            {
                StackInstanceId = stackInstanceId,
                RequestId = rid,
                ServiceProviderId = serviceProviderId ?? string.Empty,
                ShipName = shipName ?? string.Empty
            });
        }

        /// <summary>
        /// When not connected, nothing is sent, and onComplete is neither stored nor called. The
        /// completion watcher calls this without a callback on each poll.
        /// </summary>
        public void RequestManufactureSession(Action<GetManufactureSessionResponsePacket> onComplete = null)
        {
            EnsureHandlers();
            if (NetClient.Instance == null || !NetClient.Instance.IsConnected)
                return;

            string requestId = ClientGuid.NewGuidString();
            if (onComplete != null)
                _getManufactureCallbacks[requestId] = onComplete;

            NetClient.Instance.Send(NetMsgId.GetManufactureSessionRequest, new GetManufactureSessionRequestPacket
            {
                RequestId = requestId
            });
        }

        /// <summary>
        /// The callback is stored even when no NetClient exists. In that case no request goes out
        /// and the entry waits for a reply with that registry id.
        /// </summary>
        public void RequestBlueprintDna(int blueprintRegistryId, Action<BlueprintDnaResponsePacket> onComplete)
        {
            EnsureHandlers();
            if (onComplete != null)
                _dnaCallbacks[blueprintRegistryId] = onComplete;

            if (NetClient.Instance == null)
                return;

            NetClient.Instance.Send(NetMsgId.BlueprintDnaRequest, new BlueprintDnaRequestPacket
            {
                BlueprintRegistryId = blueprintRegistryId
            });
        }

        /// <summary>
        /// Decode errors and exceptions thrown by the save callback are both caught here and logged
        /// with their message only.
        /// </summary>
        private void OnSaveBlueprintResponse(byte[] payload)
        {
            try
            {
                var response = MessagePackSerializer.Deserialize<SaveBlueprintResponsePacket>(payload, PacketCodec.Options);
                DispatchSaveResponse(response);
            }
            catch (Exception e)
            {
                Debug.LogError($"[HangarBlueprintClient] Save response error: {e.Message}");
            }
        }

        private void OnBuildShipResponse(byte[] payload)
        {
            try
            {
                var response = MessagePackSerializer.Deserialize<BuildShipFromBlueprintResponsePacket>(payload, PacketCodec.Options);
                // A null packet, or an id with no pending callback, is dropped without a log.
                if (response != null && _buildCallbacks.TryGetValue(response.RequestId, out var callback))
                {
                    _buildCallbacks.Remove(response.RequestId);
                    callback(response);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[HangarBlueprintClient] Build response error: {e.Message}");
            }
        }

        private void OnBlueprintDnaResponse(byte[] payload)
        {
            try
            {
                var response = MessagePackSerializer.Deserialize<BlueprintDnaResponsePacket>(payload, PacketCodec.Options);
                if (response != null && _dnaCallbacks.TryGetValue(response.BlueprintRegistryId, out var callback))
                {
                    _dnaCallbacks.Remove(response.BlueprintRegistryId);
                    callback(response);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[HangarBlueprintClient] DNA response error: {e.Message}");
            }
        }

        private void OnGetManufactureSessionResponse(byte[] payload)
        {
            try
            {
                var response = MessagePackSerializer.Deserialize<GetManufactureSessionResponsePacket>(payload, PacketCodec.Options);
                if (response != null)
                {
                    if (_getManufactureCallbacks.TryGetValue(response.RequestId, out var callback))
                    {
                        _getManufactureCallbacks.Remove(response.RequestId);
                        callback(response);
                    }

                    // Applied whether or not a callback matched, after the callback runs, so
                    // replies to the callback-less restore and watcher requests still update
                    // session state.
                    ApplyManufactureSessionResponse(response);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[HangarBlueprintClient] Get manufacture session response error: {e.Message}");
            }
        }

        private void ApplyManufactureSessionResponse(GetManufactureSessionResponsePacket packet)
        {
            if (packet == null)
                return;

            Debug.Log(
                $"[BuildDiag] ApplyManufactureSessionResponse: success={packet.Success} phase={packet.Phase} " +
                $"readyAtUtcTicks={packet.ReadyAtUtcTicks} error={packet.Error} isManufacturing={ShipManufactureUI.IsManufacturing}");

            if (!packet.Success)
            {
                // Only the exact error text "Not ready." schedules a retry 2 seconds later. Any
                // other failure changes nothing.
                if (string.Equals(packet.Error, "Not ready.", StringComparison.Ordinal))
                    ScheduleSessionRestoreRetry();
                return;
            }

            // An empty or "None" phase (case-insensitive) means the server reports no session. A
            // local pending session is cleared unless the manufacture UI is active, and the ship
            // list is refreshed only if a session existed.
            if (string.IsNullOrWhiteSpace(packet.Phase) ||
                string.Equals(packet.Phase, "None", StringComparison.OrdinalIgnoreCase))
            {
                bool hadSession = ShipManufactureSession.HasPendingManufacture;
                if (hadSession && !ShipManufactureUI.IsManufacturing)
                    ShipManufactureSession.Clear();
                if (hadSession)
                    HangarUI.RefreshAccountShipList();
                return;
            }

            // Any other phase restores the local session from the reply, with a null
            // FailureMessage becoming empty. The UI then refreshes, and a watcher starts if none
            // is running.
            ShipManufactureSession.Restore(
                packet.ShipName,
                packet.ReadyAtUtcTicks,
                packet.Phase,
                packet.FailureMessage ?? string.Empty);

            HangarUI.RefreshManufactureSessionUi();
            EnsureCompletionWatcher();
        }

        /// <summary>
        /// At most one watcher runs at a time. The field holds the coroutine until the coroutine
        /// resets it on exit.
        /// </summary>
        public void EnsureCompletionWatcher()
        {
            if (_completionWatcher != null)
                return;

            _completionWatcher = StartCoroutine(WatchForCompletion());
        }

        /// <summary>
        /// Works in two stages. While the local phase is Countdown, it checks the remaining time
        /// each frame and calls BeginBuilding once it reaches zero or below. While the phase is
        /// Building, it then asks the server for session state every 2 seconds. If the phase starts
        /// in neither state, it ends at once.
        /// </summary>
        private IEnumerator WatchForCompletion()
        {
            while (ShipManufactureSession.Phase == ShipManufactureTrackPhase.Countdown)
            {
                if (ShipManufactureSession.GetRemainingMs() <= 0)
                {
                    ShipManufactureSession.BeginBuilding();
                    break;
                }

                yield return null;
            }

            while (ShipManufactureSession.Phase == ShipManufactureTrackPhase.Building)
            {
                RequestManufactureSession();
                // Realtime wait, so polling keeps the same pace even when Time.timeScale is
                // changed or set to zero.
                yield return new WaitForSecondsRealtime(CompletionPollIntervalSeconds);
            }

            // Cleared on exit so that EnsureCompletionWatcher can start a new watcher later.
            _completionWatcher = null;
        }

        private void ScheduleSessionRestoreRetry()
        {
            if (_sessionRestoreRetry != null)
                return;

            _sessionRestoreRetry = StartCoroutine(RetrySessionRestoreSoon());
        }

        private IEnumerator RetrySessionRestoreSoon()
        {
            yield return new WaitForSecondsRealtime(2f);
            // Cleared before the checks, so a later "Not ready." reply can schedule another retry.
            // The retry is dropped while disconnected or while the manufacture UI is active.
            _sessionRestoreRetry = null;
            if (NetClient.Instance == null || !NetClient.Instance.IsConnected)
                yield break;
            if (ShipManufactureUI.IsManufacturing)
                yield break;

            RequestManufactureSession();
        }
    }
}
