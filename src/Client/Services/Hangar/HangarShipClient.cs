/*
 * Sends hangar ship requests (list, create, switch active, recycle, module edit) over the shared
 * NetClient and routes each server response back to the callback that made it. Every public
 * request method follows the same path: make sure the response handlers are registered, fail at
 * once if there is no NetClient, tag the packet with a new request id, park the callback under
 * that id, then send. Response handlers decode the MessagePack payload, look up and remove the
 * callback by the echoed request id, and call it. The component runs as one persistent instance,
 * and its handler registration is tied to one NetClient object at a time and is redone on each
 * connect.
 */
using System;
using System.Collections.Generic;
using MessagePack;
using UnityEngine;
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Client.Services.Hangar
{
    public class HangarShipClient : MonoBehaviour
    {
        private static HangarShipClient _instance;
        /// <summary>
        /// Reading Instance when none exists builds a new GameObject. AddComponent runs Awake at
        /// once, so by the time the getter returns, the handlers are already registered if a
        /// NetClient exists. DontDestroyOnLoad keeps the object across scene loads.
        /// </summary>
        public static HangarShipClient Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject go = new GameObject("HangarShipClient");
                    _instance = go.AddComponent<HangarShipClient>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Raised for every decoded list response. It fires before the per-request callback, and it
        /// fires whether or not this client holds a callback for that request id.
        /// </summary>
        public event Action<AccountShipListResponsePacket> OnShipListReceived;

        /// <summary>
        /// _handlersRegistered and _registeredNetClient are set together in EnsureHandlers and
        /// cleared together in UnregisterHandlers. The NetClient reference is kept so that
        /// unregistering targets the object the handlers were added to, even after
        /// NetClient.Instance has changed.
        /// </summary>
        private bool _handlersRegistered;
        private NetClient _registeredNetClient;

        private void Awake()
        {
            // Any second component destroys its own GameObject. Its OnDestroy then finds nothing
            // registered and a static field that is not its own, so the existing instance keeps
            // its registrations.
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
            // Calling the handler right after subscribing covers a connection that was already up
            // before Start. If NetClient.Instance is null here, no connect subscription is made at
            // all.
            if (NetClient.Instance != null)
            {
                NetClient.Instance.OnConnected += OnNetClientConnected;
                OnNetClientConnected();
            }
        }

        private void OnDestroy()
        {
            // Removing the subscription and handlers stops NetClient from calling into a destroyed
            // component. Only the live instance clears the static field.
            if (NetClient.Instance != null)
            {
                NetClient.Instance.OnConnected -= OnNetClientConnected;
            }
            UnregisterHandlers();
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void OnNetClientConnected()
        {
            // A full re-registration on every connect, even when the same NetClient is still in
            // use: the earlier registrations are removed first, so each response runs once.
            UnregisterHandlers();
            EnsureHandlers();
        }

        /// <summary>
        /// Returns early when the handlers are already registered with the current NetClient. If
        /// NetClient.Instance has been replaced, the registrations on the old object are removed
        /// first and all five handlers go onto the new one. With no NetClient it does nothing, and
        /// the request methods then report "Not connected.".
        /// </summary>
        private void EnsureHandlers()
        {
            if (NetClient.Instance == null)
            {
                return;
            }
            if (_registeredNetClient != null && _registeredNetClient != NetClient.Instance)
            {
                UnregisterHandlers();
            }
            if (_handlersRegistered && _registeredNetClient == NetClient.Instance)
            {
                return;
            }

            _registeredNetClient = NetClient.Instance;
            _registeredNetClient.RegisterHandler(NetMsgId.AccountShipListResponse, OnAccountShipListResponse);
            _registeredNetClient.RegisterHandler(NetMsgId.CreateAccountShipResponse, OnCreateAccountShipResponse);
            _registeredNetClient.RegisterHandler(NetMsgId.SwitchActiveShipResponse, OnSwitchActiveShipResponse);
            _registeredNetClient.RegisterHandler(NetMsgId.RecycleAccountShipResponse, OnRecycleAccountShipResponse);
            _registeredNetClient.RegisterHandler(NetMsgId.ApplyShipModuleEditResponse, OnApplyShipModuleEditResponse);
            _handlersRegistered = true;
        }

        /// <summary>
        /// Removes the five handlers from the NetClient they were added to and forgets that client,
        /// so the next EnsureHandlers registers fresh. Does nothing when nothing is registered.
        /// </summary>
        private void UnregisterHandlers()
        {
            if (_registeredNetClient == null || !_handlersRegistered)
            {
                return;
            }

            _registeredNetClient.UnregisterHandler(NetMsgId.AccountShipListResponse, OnAccountShipListResponse);
            _registeredNetClient.UnregisterHandler(NetMsgId.CreateAccountShipResponse, OnCreateAccountShipResponse);
            _registeredNetClient.UnregisterHandler(NetMsgId.SwitchActiveShipResponse, OnSwitchActiveShipResponse);
            _registeredNetClient.UnregisterHandler(NetMsgId.RecycleAccountShipResponse, OnRecycleAccountShipResponse);
            _registeredNetClient.UnregisterHandler(NetMsgId.ApplyShipModuleEditResponse, OnApplyShipModuleEditResponse);
            _handlersRegistered = false;
            _registeredNetClient = null;
        }

        /// <summary>
        /// Failure is reported to onComplete synchronously when there is no NetClient or the send
        /// throws. Otherwise onComplete runs later, when a list response echoing this request id is
        /// handled. Without a callback the request is still sent, and only OnShipListReceived sees
        /// the answer.
        /// </summary>
        public void RequestShipList(Action<AccountShipListResponsePacket> onComplete = null)
        {
            EnsureHandlers();
            if (NetClient.Instance == null)
            {
                Debug.LogWarning("[HangarShipClient] RequestShipList: NetClient not available.");
                onComplete?.Invoke(new AccountShipListResponsePacket { Success = false, ErrorMessage = "Not connected." });
                return;
            }

            string requestId = ClientGuid.NewGuidString();
            if (onComplete != null)
            {
                // The callback is stored before sending, so the entry exists by the time any
                // response for this id is handled. A failed send removes it again, so no entry is
                // left waiting for a reply to a request that never went out.
                _listCallbacks[requestId] = onComplete;
            }

            string errorMessage;
            if (!TrySend(NetMsgId.AccountShipListRequest, new AccountShipListRequestPacket { RequestId = requestId }, out errorMessage))
            {
                _listCallbacks.Remove(requestId);
                onComplete?.Invoke(new AccountShipListResponsePacket { Success = false, ErrorMessage = errorMessage });
            }
        }

        public void CreateShip(string shipName, Action<CreateAccountShipResponsePacket> onComplete = null)
        {
            EnsureHandlers();
            if (NetClient.Instance == null)
            {
                Debug.LogWarning("[HangarShipClient] CreateShip: NetClient not available.");
                onComplete?.Invoke(new CreateAccountShipResponsePacket { Success = false, ErrorMessage = "Not connected." });
                return;
            }

            string requestId = ClientGuid.NewGuidString();
            if (onComplete != null)
            {
                _createCallbacks[requestId] = onComplete;
            }

            string errorMessage;
            // A null name is sent as an empty string, so the packet never carries null.
            if (!TrySend(NetMsgId.CreateAccountShipRequest, new CreateAccountShipRequestPacket
                {
                    RequestId = requestId,
                    ShipName = shipName ?? string.Empty
                }, out errorMessage))
            {
                _createCallbacks.Remove(requestId);
                onComplete?.Invoke(new CreateAccountShipResponsePacket { Success = false, ErrorMessage = errorMessage });
            }
        }

        /// <summary>
        /// departingShipVisualDna is optional and is sent as an empty string when null; the request
        /// flow is the same as in RequestShipList.
        /// </summary>
        public void SwitchActiveShip(int shipSlotId, string departingShipVisualDna = null,
            Action<SwitchActiveShipResponsePacket> onComplete = null)
        {
            EnsureHandlers();
            if (NetClient.Instance == null)
            {
                Debug.LogWarning("[HangarShipClient] SwitchActiveShip: NetClient not available.");
                onComplete?.Invoke(new SwitchActiveShipResponsePacket { Success = false, ErrorMessage = "Not connected." });
                return;
            }

            string requestId = ClientGuid.NewGuidString();
            if (onComplete != null)
            {
                _switchCallbacks[requestId] = onComplete;
            }

            string errorMessage;
            if (!TrySend(NetMsgId.SwitchActiveShipRequest, new SwitchActiveShipRequestPacket
                {
                    RequestId = requestId,
                    ShipSlotId = shipSlotId,
                    DepartingShipVisualDna = departingShipVisualDna ?? string.Empty
                }, out errorMessage))
            {
                _switchCallbacks.Remove(requestId);
                onComplete?.Invoke(new SwitchActiveShipResponsePacket { Success = false, ErrorMessage = errorMessage });
            }
        }

        /// <summary>
        /// A null serviceProviderId is sent as an empty string; send failures are handed to
        /// onComplete with the exception message.
        /// </summary>
        public void RecycleShip(int shipSlotId, string serviceProviderId,
            Action<RecycleAccountShipResponsePacket> onComplete = null)
        {
            EnsureHandlers();
            if (NetClient.Instance == null)
            {
                Debug.LogWarning("[HangarShipClient] RecycleShip: NetClient not available.");
                onComplete?.Invoke(new RecycleAccountShipResponsePacket { Success = false, ErrorMessage = "Not connected." });
                return;
            }

            string requestId = ClientGuid.NewGuidString();
            if (onComplete != null)
            {
                _recycleCallbacks[requestId] = onComplete;
            }

            string errorMessage;
            if (!TrySend(NetMsgId.RecycleAccountShipRequest, new RecycleAccountShipRequestPacket
                {
                    RequestId = requestId,
                    ShipSlotId = shipSlotId,
                    ServiceProviderId = serviceProviderId ?? string.Empty
                }, out errorMessage))
            {
                _recycleCallbacks.Remove(requestId);
                onComplete?.Invoke(new RecycleAccountShipResponsePacket { Success = false, ErrorMessage = errorMessage });
            }
        }

        /// <summary>
        /// The new request id is written into the caller's own packet object, so the caller sees it
        /// changed after the call. Unlike the other request methods, this one logs nothing when
        /// NetClient is missing.
        /// </summary>
        public void ApplyShipModuleEdit(ApplyShipModuleEditRequestPacket request, Action<ApplyShipModuleEditResponsePacket> onComplete = null)
        {
            EnsureHandlers();
            if (NetClient.Instance == null)
            {
                onComplete?.Invoke(new ApplyShipModuleEditResponsePacket { Success = false, ErrorMessage = "Not connected." });
                return;
            }

            // Always generate a fresh requestId; overriding whatever the caller
            // might have left on the packet means there is no way to collide
            // with another in-flight edit using the same id.
            request.RequestId = ClientGuid.NewGuidString();

            if (onComplete != null)
            {
                _moduleEditCallbacks[request.RequestId] = onComplete;
            }

            string errorMessage;
            if (!TrySend(NetMsgId.ApplyShipModuleEditRequest, request, out errorMessage))
            {
                _moduleEditCallbacks.Remove(request.RequestId);
                onComplete?.Invoke(new ApplyShipModuleEditResponsePacket { Success = false, ErrorMessage = errorMessage });
            }
        }

        /// <summary>
        /// Turns any exception from Send into a false return plus the exception message, so each
        /// request method can hand the same text to its callback; errorMessage is empty on success.
        /// It reads NetClient.Instance directly, which is why every caller checks it for null
        /// first.
        /// </summary>
        private static bool TrySend<T>(NetMsgId msgId, T packet, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                NetClient.Instance.Send(msgId, packet);
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                Debug.LogError($"[HangarShipClient] Send {msgId} failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// The callback runs inside the try, so an exception thrown by it is also caught and logged
        /// as a list response error.
        /// </summary>
        private void OnAccountShipListResponse(byte[] payload)
        {
            try
            {
                AccountShipListResponsePacket packet = MessagePackSerializer.Deserialize<AccountShipListResponsePacket>(payload, PacketCodec.Options);
                if (packet == null)
                {
                    return;
                }

                OnShipListReceived?.Invoke(packet);

                // Removing before invoking means each id is answered at most once, and a callback
                // that issues a new request does not see its own stale entry.
                if (_listCallbacks.TryGetValue(packet.RequestId, out Action<AccountShipListResponsePacket> cb))
                {
                    _listCallbacks.Remove(packet.RequestId);
                    cb(packet);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[HangarShipClient] List response error: " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the other handlers, only decoding sits inside the try. A payload that fails to
        /// decode, or decodes to null, fails every pending create callback, since no request id can
        /// be read from it. An exception from the matched callback is not caught here.
        /// </summary>
        private void OnCreateAccountShipResponse(byte[] payload)
        {
            CreateAccountShipResponsePacket packet = null;
            try
            {
                packet = MessagePackSerializer.Deserialize<CreateAccountShipResponsePacket>(payload, PacketCodec.Options);
            }
            catch (Exception ex)
            {
                Debug.LogError("[HangarShipClient] Create response error: " + ex.Message);
            }

            if (packet == null)
            {
                FailPendingCreateCallbacks("Invalid server response.");
                return;
            }

            // A response whose id has no entry (no callback was given, or it was already answered)
            // is logged as a warning rather than silently dropped.
            if (_createCallbacks.TryGetValue(packet.RequestId, out Action<CreateAccountShipResponsePacket> cb))
            {
                _createCallbacks.Remove(packet.RequestId);
                cb(packet);
            }
            else
            {
                Debug.LogWarning("[HangarShipClient] Create response with no pending callback (RequestId=" + packet.RequestId + ").");
            }
        }

        /// <summary>
        /// Snapshots the callbacks and clears the map before invoking them, so a callback that
        /// calls CreateShip again adds a new entry that this pass does not fail. All callbacks
        /// share one failure packet: with two pending creates, both receive the same object with
        /// Success false and the given message.
        /// </summary>
        private void FailPendingCreateCallbacks(string errorMessage)
        {
            if (_createCallbacks.Count == 0)
            {
                return;
            }

            List<Action<CreateAccountShipResponsePacket>> callbacks = new List<Action<CreateAccountShipResponsePacket>>(_createCallbacks.Values);
            _createCallbacks.Clear();

            CreateAccountShipResponsePacket failure = new CreateAccountShipResponsePacket
            {
                Success = false,
                ErrorMessage = errorMessage ?? "Could not create ship."
            };

            for (int i = 0; i < callbacks.Count; i++)
            {
                callbacks[i]?.Invoke(failure);
            }
        }

        /// <summary>
        /// Uses the same lookup, remove and invoke steps as the list handler, without a broadcast
        /// event. A null decode or an unknown id is dropped silently, and any pending switch
        /// callbacks keep waiting.
        /// </summary>
        private void OnSwitchActiveShipResponse(byte[] payload)
        {
            try
            {
                SwitchActiveShipResponsePacket packet = MessagePackSerializer.Deserialize<SwitchActiveShipResponsePacket>(payload, PacketCodec.Options);
                if (packet == null)
                {
                    return;
                }

                if (_switchCallbacks.TryGetValue(packet.RequestId, out Action<SwitchActiveShipResponsePacket> cb))
                {
                    _switchCallbacks.Remove(packet.RequestId);
                    cb(packet);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[HangarShipClient] Switch response error: " + ex.Message);
            }
        }

        /// <summary>
        /// Follows the switch handler exactly, keyed into _recycleCallbacks; a decode error or a
        /// callback exception is logged, not rethrown.
        /// </summary>
        private void OnRecycleAccountShipResponse(byte[] payload)
        {
            try
            {
                RecycleAccountShipResponsePacket packet = MessagePackSerializer.Deserialize<RecycleAccountShipResponsePacket>(payload, PacketCodec.Options);
                if (packet == null)
                {
                    return;
                }

                if (_recycleCallbacks.TryGetValue(packet.RequestId, out Action<RecycleAccountShipResponsePacket> cb))
                {
                    _recycleCallbacks.Remove(packet.RequestId);
                    cb(packet);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[HangarShipClient] Recycle response error: " + ex.Message);
            }
        }

        /// <summary>
        /// Matches on the id that ApplyShipModuleEdit wrote into the request; unmatched or
        /// undecodable responses are logged or dropped without touching other pending edits.
        /// </summary>
        private void OnApplyShipModuleEditResponse(byte[] payload)
        {
            try
            {
                ApplyShipModuleEditResponsePacket packet = MessagePackSerializer.Deserialize<ApplyShipModuleEditResponsePacket>(payload, PacketCodec.Options);
                if (packet == null)
                {
                    return;
                }

                if (_moduleEditCallbacks.TryGetValue(packet.RequestId, out Action<ApplyShipModuleEditResponsePacket> cb))
                {
                    _moduleEditCallbacks.Remove(packet.RequestId);
                    cb(packet);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[HangarShipClient] ModuleEdit response error: " + ex.Message);
            }
        }

        /// <summary>
        /// Pending callbacks keyed by request id, one map per response type. An entry is added only
        /// when a caller passes a callback. It leaves when its response is handled, when its send
        /// fails, or, for create, when an undecodable create response arrives. Nothing else clears
        /// these maps, including reconnects.
        /// </summary>
        private readonly Dictionary<string, Action<AccountShipListResponsePacket>> _listCallbacks = new Dictionary<string, Action<AccountShipListResponsePacket>>();
        private readonly Dictionary<string, Action<CreateAccountShipResponsePacket>> _createCallbacks = new Dictionary<string, Action<CreateAccountShipResponsePacket>>();
        private readonly Dictionary<string, Action<SwitchActiveShipResponsePacket>> _switchCallbacks = new Dictionary<string, Action<SwitchActiveShipResponsePacket>>();
        private readonly Dictionary<string, Action<RecycleAccountShipResponsePacket>> _recycleCallbacks = new Dictionary<string, Action<RecycleAccountShipResponsePacket>>();
        private readonly Dictionary<string, Action<ApplyShipModuleEditResponsePacket>> _moduleEditCallbacks = new Dictionary<string, Action<ApplyShipModuleEditResponsePacket>>();
    }
}
