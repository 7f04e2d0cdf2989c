/*
 * Keeps the client's copy of crafting state and carries crafting requests and replies over the
 * shared NetClient. Each request method first makes sure three message handlers are registered on
 * the current NetClient, then sends a message carrying a fresh RequestId; research and craft
 * requests may store a callback under that id. Replies are deserialized with MessagePack, and
 * state is stored together with a server clock offset. Events are then raised, and a stored
 * callback is taken out and run once. TryDispatchResponse lets other code feed payloads to the
 * same handlers directly.
 */
using System;
using System.Collections.Generic;
using MessagePack;
using UnityEngine;
using VelteDor.Client.Networking;
using VelteDor.Shared.Crafting;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Client.Services.Crafting
{
    /// <summary>
    /// Singleton MonoBehaviour that handles crafting network messages.
    /// Dispatch is registered via EnsureHandlers from Start, Awake and RequestState.
    /// </summary>
    public class CraftingClient : MonoBehaviour
    {
        private static CraftingClient _instance;
        /// <summary>
        /// Together with _registeredNetClient, records which NetClient holds the three handlers, so
        /// they can be removed from that same object even after NetClient.Instance has changed.
        /// </summary>
        private bool _handlersRegistered;
        private NetClient _registeredNetClient;

        public static CraftingClient Instance
        {
            get
            {
                // Reading Instance creates the object on first use; AddComponent runs Awake at
                // once, which already sets _instance and tries to register handlers, and
                // DontDestroyOnLoad keeps it across scene loads.
                if (_instance == null)
                {
                    var go = new GameObject("CraftingClient");
                    _instance = go.AddComponent<CraftingClient>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        /// <summary>Last received crafting state from server.</summary>
        public CraftingStatePacket CurrentState { get; private set; }

        /// <summary>Server time offset: serverTimeMsUtc - clientUtcMs. Add to client UTC for estimated server time.</summary>
        public long ServerTimeOffsetMs { get; private set; }

        /// <summary>Fires when a new crafting state packet is received.</summary>
        public event Action<CraftingStatePacket> OnStateReceived;

        /// <summary>Fires when a research start response is received.</summary>
        public event Action<ResearchStartResponse> OnResearchResponse;

        /// <summary>Fires when a craft module response is received.</summary>
        public event Action<CraftModuleResponse> OnCraftResponse;

        /// <summary>
        /// Pending callbacks keyed by RequestId: an entry is added only when a callback is passed,
        /// and removed when a response with the same RequestId is handled.
        /// </summary>
        private readonly Dictionary<string, Action<ResearchStartResponse>> _researchCallbacks
            = new Dictionary<string, Action<ResearchStartResponse>>();

        private readonly Dictionary<string, Action<CraftModuleResponse>> _craftCallbacks
            = new Dictionary<string, Action<CraftModuleResponse>>();

        private void Awake()
        {
            // A second copy destroys itself before registering anything; its OnDestroy then finds
            // no handlers to remove and leaves _instance pointing at the first copy.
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
            if (NetClient.Instance != null)
            {
                NetClient.Instance.OnConnected += OnNetClientConnected;
                // Called once directly so the handlers are in place even if no connect event
                // follows the subscription.
                OnNetClientConnected();
            }
        }

        private void OnDestroy()
        {
            if (NetClient.Instance != null)
                NetClient.Instance.OnConnected -= OnNetClientConnected;
            UnregisterHandlers();
            if (_instance == this)
                _instance = null;
        }

        private void OnNetClientConnected()
        {
            // A connect event removes the three handlers first, so they are registered again on
            // the current NetClient exactly once, even if it is the same instance.
            UnregisterHandlers();
            EnsureHandlers();
        }

        private void EnsureHandlers()
        {
            if (NetClient.Instance == null)
                return;

            // If NetClient.Instance was swapped, e.g. from A to B, the handlers are taken off A
            // first, then registered on B below.
            if (_registeredNetClient != null && _registeredNetClient != NetClient.Instance)
                UnregisterHandlers();

            // Repeated calls on the same NetClient stop here, so handlers are never registered
            // twice.
            if (_handlersRegistered && _registeredNetClient == NetClient.Instance)
                return;

            _registeredNetClient = NetClient.Instance;
            _registeredNetClient.RegisterHandler(NetMsgId.CraftingStatePacket, OnCraftingStatePacket);
            _registeredNetClient.RegisterHandler(NetMsgId.ResearchStartResponse, OnResearchStartResponse);
            _registeredNetClient.RegisterHandler(NetMsgId.CraftModuleResponse, OnCraftModuleResponse);
            _handlersRegistered = true;
        }

        private void UnregisterHandlers()
        {
            if (_registeredNetClient == null || !_handlersRegistered)
                return;

            _registeredNetClient.UnregisterHandler(NetMsgId.CraftingStatePacket, OnCraftingStatePacket);
            _registeredNetClient.UnregisterHandler(NetMsgId.ResearchStartResponse, OnResearchStartResponse);
            _registeredNetClient.UnregisterHandler(NetMsgId.CraftModuleResponse, OnCraftModuleResponse);
            _handlersRegistered = false;
            // Clearing the reference makes the next EnsureHandlers register from scratch on
            // whatever NetClient is current.
            _registeredNetClient = null;
        }

        /// <summary>
        /// Estimated server time (UTC ms) using current clock offset from last state packet.
        /// </summary>
        public long GetEstimatedServerTimeMsUtc()
        {
            // Example: a packet stamped 1,000,500 handled at client time 1,000,000 gives an offset
            // of 500, so client time 1,002,000 yields 1,002,500; before any packet the offset is 0
            // and plain client time is returned.
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ServerTimeOffsetMs;
        }

        /// <summary>Request a full crafting state refresh from the server.</summary>
        public void RequestState()
        {
            // Registering before sending ensures a handler exists when the reply arrives; without
            // a NetClient the request is dropped silently.
            EnsureHandlers();
            if (NetClient.Instance == null)
                return;

            // Unlike research and craft requests, no callback is stored for this RequestId.
            var req = new CraftingStateRequest
            {
                RequestId = ClientGuid.NewGuidString()
            };
            NetClient.Instance.Send(NetMsgId.CraftingStateRequest, req);
        }

        /// <summary>Request to start research. Optional callback fires on response.</summary>
        public void StartResearch(
            string stackInstanceId,
            string serviceProviderId,
            Action<ResearchStartResponse> onComplete)
        {
            EnsureHandlers();
            if (NetClient.Instance == null)
                return;

            // The callback is stored before Send so a reply can find it; if there is no NetClient
            // the method returns earlier and onComplete never fires.
            var requestId = ClientGuid.NewGuidString();
            if (onComplete != null)
                _researchCallbacks[requestId] = onComplete;

            var req = new ResearchStartRequest
            {
                RequestId = requestId,
                StackInstanceId = stackInstanceId ?? string.Empty,
                ServiceProviderId = serviceProviderId ?? string.Empty
            };
            NetClient.Instance.Send(NetMsgId.ResearchStartRequest, req);
        }

        /// <summary>Request to craft a module. Optional callback fires on response.</summary>
        public void CraftModule(
            int moduleDefinitionId,
            int scaleIndex,
            string serviceProviderId,
            Action<CraftModuleResponse> onComplete)
        {
            EnsureHandlers();
            if (NetClient.Instance == null)
                return;

            // When normalization fails, whatever it wrote is discarded and scale index 1 is sent
            // instead.
            if (!ModuleCraftScaleUtility.TryNormalizeScaleIndex(scaleIndex, out scaleIndex))
                scaleIndex = 1;

            var requestId = ClientGuid.NewGuidString();
            if (onComplete != null)
                _craftCallbacks[requestId] = onComplete;

            var req = new CraftModuleRequest
            {
                RequestId = requestId,
                ModuleDefinitionId = moduleDefinitionId,
                ServiceProviderId = serviceProviderId ?? string.Empty,
                ScaleIndex = scaleIndex
            };
            NetClient.Instance.Send(NetMsgId.CraftModuleRequest, req);
        }

        /// <summary>
        /// Dispatch a crafting response directly to this client's handlers.
        /// </summary>
        public static bool TryDispatchResponse(NetMsgId msgId, byte[] payload)
        {
            // Payloads that are null or carry other message ids are rejected before Instance is
            // touched, so they never create the singleton.
            if (payload == null)
                return false;

            switch (msgId)
            {
                case NetMsgId.CraftingStatePacket:
                case NetMsgId.ResearchStartResponse:
                case NetMsgId.CraftModuleResponse:
                    break;
                default:
                    return false;
            }

            var client = Instance;
            // The handlers are called directly below, whether or not NetClient is registered;
            // EnsureHandlers also hooks up later messages that arrive through NetClient.
            client.EnsureHandlers();
            switch (msgId)
            {
                case NetMsgId.CraftingStatePacket:
                    client.OnCraftingStatePacket(payload);
                    return true;
                case NetMsgId.ResearchStartResponse:
                    client.OnResearchStartResponse(payload);
                    return true;
                case NetMsgId.CraftModuleResponse:
                    client.OnCraftModuleResponse(payload);
                    return true;
                default:
                    return false;
            }
        }

        private void ApplyState(CraftingStatePacket packet)
        {
            // A null packet leaves the previous state and clock offset untouched.
            if (packet == null)
                return;

            CurrentState = packet;

            var clientNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The offset is recomputed on every state packet, including those carried inside
            // research responses.
            ServerTimeOffsetMs = packet.ServerTimeMsUtc - clientNow;

            // Raised after state and offset are set, so subscribers that read CurrentState or
            // GetEstimatedServerTimeMsUtc see the new values.
            OnStateReceived?.Invoke(packet);
        }

        private void OnCraftingStatePacket(byte[] payload)
        {
            try
            {
                var packet = MessagePackSerializer.Deserialize<CraftingStatePacket>(payload, PacketCodec.Options);
                ApplyState(packet);
            }
            catch (Exception e)
            {
                // Deserialization errors and exceptions thrown by OnStateReceived subscribers both
                // end here and are only logged, so they do not reach the network dispatch code.
                Debug.LogError($"[CraftingClient] State packet error: {e.Message}");
            }
        }

        private void OnResearchStartResponse(byte[] payload)
        {
            try
            {
                var response = MessagePackSerializer.Deserialize<ResearchStartResponse>(payload, PacketCodec.Options);

                // The embedded state is applied first, so the event and callback below see the
                // updated CurrentState.
                if (response?.State != null)
                    ApplyState(response.State);

                // If a subscriber throws, control goes to the catch, and the per-request callback
                // below does not run.
                OnResearchResponse?.Invoke(response);

                if (response != null && _researchCallbacks.TryGetValue(response.RequestId, out var callback))
                {
                    // The entry is removed before the callback runs, so the callback fires at most
                    // once for a RequestId.
                    _researchCallbacks.Remove(response.RequestId);
                    callback(response);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[CraftingClient] Research response error: {e.Message}");
            }
        }

        private void OnCraftModuleResponse(byte[] payload)
        {
            try
            {
                var response = MessagePackSerializer.Deserialize<CraftModuleResponse>(payload, PacketCodec.Options);

                // Unlike research responses, a craft response does not update CurrentState or the
                // clock offset here.
                OnCraftResponse?.Invoke(response);

                if (response != null && _craftCallbacks.TryGetValue(response.RequestId, out var callback))
                {
                    _craftCallbacks.Remove(response.RequestId);
                    callback(response);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[CraftingClient] Craft response error: {e.Message}");
            }
        }
    }
}
