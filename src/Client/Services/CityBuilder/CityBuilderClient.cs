/*
 * Keeps the client's copy of the player's city and exchanges city requests and replies with the
 * server. Each sender first makes sure the two reply handlers are registered on the current
 * NetClient. City-state replies are decoded, cached in CurrentCity on success, drawn by
 * CityRenderer and passed to OnCityState listeners, while nearby-city payloads go straight to
 * VisitingCityRenderer. Two flags tie outgoing requests to the next reply: _deployPending marks a
 * reply that follows a deploy, and _stateReceived drives AwaitingState. CityBuilderNotice shows a
 * short centred message on a canvas of its own and removes it after four seconds.
 */
using System;
using MessagePack;
using UnityEngine;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Localization;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Client.Services.CityBuilder
{
    public static class CityBuilderClient
    {
        public const int GravitationalAnchorItemId = 267;

        /// <summary>
        /// Set by EnsureSubscribed so handlers are registered only once per NetClient, even across
        /// ResetSession; the NetClient is rebuilt after each return to the login screen.
        /// </summary>
        private static bool _subscribed;
        /// <summary>
        /// Compared by reference, so a rebuilt NetClient instance makes EnsureSubscribed register
        /// the handlers again.
        /// </summary>
        private static NetClient _subscribedClient;
        /// <summary>
        /// Set by SendDeployRequest and cleared by the next decoded city-state reply, whichever
        /// request that reply answers.
        /// </summary>
        private static bool _deployPending;
        /// <summary>
        /// Cleared when a state request goes out or the session resets. Set by any decoded
        /// city-state reply, whether it succeeded or failed.
        /// </summary>
        private static bool _stateReceived;

        public static CityStateResponse CurrentCity { get; private set; }

        /// <summary>
        /// CurrentCity is only assigned from successful replies, so after a failure this still
        /// reflects the last good state.
        /// </summary>
        public static bool HasCity { get { return CurrentCity != null && CurrentCity.Success && CurrentCity.HasCity; } }

        /// <summary>
        /// Raised after rendering for every decoded city-state reply, failures included, but not
        /// when decoding throws.
        /// </summary>
        public static event Action<CityStateResponse> OnCityState;

        // True while subscribed and no state response has been received yet.
        public static bool AwaitingState { get { return _subscribed && !_stateReceived; } }

        public static void EnsureSubscribed()
        {
            // Returns early only when already subscribed to this exact instance.
            if (_subscribed && _subscribedClient == NetClient.Instance) return;
            _subscribed = true;
            _subscribedClient = NetClient.Instance;
            NetClient.Instance.RegisterHandler(NetMsgId.CityStateResponse, OnCityStatePayload);
            NetClient.Instance.RegisterHandler(NetMsgId.NearbyCityState, OnNearbyCityPayload);
        }

        /// <summary>
        /// Nearby cities are not cached here. A payload that fails to decode is logged and dropped.
        /// </summary>
        private static void OnNearbyCityPayload(byte[] data)
        {
            try
            {
                var state = MessagePackSerializer.Deserialize<CityStateResponse>(data, PacketCodec.Options);
                VisitingCityRenderer.OnCityReceived(state);
            }
            catch (Exception e)
            {
                Debug.LogError("[CityBuilderClient] Failed to decode NearbyCityState: " + e.Message);
            }
        }

        public static void RequestCityState()
        {
            EnsureSubscribed();
            // Cleared before sending so that AwaitingState reads true until a reply arrives.
            _stateReceived = false;
            CityBuilderRuntime.NotifyStateRequested();
            NetClient.Instance.Send(NetMsgId.GetCityStateRequest, new GetCityStateRequest());
        }

        // Re-sends the state request without restarting the poll window.
        public static void ResendStateRequest()
        {
            NetClient.Instance.Send(NetMsgId.GetCityStateRequest, new GetCityStateRequest());
        }

        // Re-render the cached city if it is no longer rendered.
        public static void ReRenderIfNeeded()
        {
            if (HasCity && !CityRenderer.IsRendered) CityRenderer.Render(CurrentCity);
        }

        public static void SendDeployRequest()
        {
            EnsureSubscribed();
            _deployPending = true;
            // A new GUID per call gives every deploy request a distinct RequestId.
            NetClient.Instance.Send(NetMsgId.DeployCityAnchorRequest, new DeployCityAnchorRequest
            {
                RequestId = Guid.NewGuid().ToString()
            });
        }

        public static void SendRenameRequest(string newName)
        {
            EnsureSubscribed();
            // A null name is sent as an empty string, and no other checks are made on the client.
            NetClient.Instance.Send(NetMsgId.RenameCityRequest, new RenameCityRequest
            {
                RequestId = Guid.NewGuid().ToString(),
                NewName = newName ?? string.Empty
            });
        }

        public static void SendSaveDnaRequest(string cityDna)
        {
            EnsureSubscribed();
            // A null DNA string is sent as empty.
            NetClient.Instance.Send(NetMsgId.SaveCityDnaRequest, new SaveCityDnaRequest
            {
                RequestId = Guid.NewGuid().ToString(),
                CityDna = cityDna ?? string.Empty
            });
        }

        private static void OnCityStatePayload(byte[] data)
        {
            CityStateResponse response;
            try
            {
                response = MessagePackSerializer.Deserialize<CityStateResponse>(data, PacketCodec.Options);
            }
            catch (Exception e)
            {
                Debug.LogError("[CityBuilderClient] Failed to decode CityStateResponse: " + e.Message);
                return;
            }

            // The flag is read and cleared before branching, so both paths see it. The follow-up
            // RequestCityState below is then not treated as a deploy reply.
            bool wasDeployRequest = _deployPending;
            _deployPending = false;
            _stateReceived = true;

            // On failure CurrentCity and the rendered city are left unchanged, and the server's
            // error text is shown to the player.
            if (!response.Success)
            {
                Debug.LogWarning("[CityBuilderClient] City request failed: " + response.Error);
                CityBuilderNotice.Show(response.Error);

                // After a failed deploy, refresh the state from the server once.
                if (wasDeployRequest) RequestCityState();
                // Listeners get the failed reply after the refresh request has already been sent.
                if (OnCityState != null) OnCityState(response);
                return;
            }

            CurrentCity = response;
            CityRenderer.Render(response);

            // The deployed notice appears only for a successful reply to a deploy that reports a
            // city.
            if (wasDeployRequest && response.HasCity)
                CityBuilderNotice.Show(Loc.Get("city_builder.deployed"));

            if (OnCityState != null) OnCityState(response);
        }

        public static void ResetSession()
        {
            // _subscribed stays set, so AwaitingState reads true after a reset until the next
            // city-state reply.
            CurrentCity = null;
            _stateReceived = false;
            CityRenderer.Clear();
            VisitingCityRenderer.ClearAll();
        }
    }

    /// <summary>
    /// Each Show call builds a separate canvas, so notices shown close together stack on screen.
    /// </summary>
    public class CityBuilderNotice : MonoBehaviour
    {
        private const float Lifetime = 4f;

        public static void Show(string message)
        {
            var canvas = ServiceUIHelper.CreateCanvas("CityBuilderNoticeCanvas");
            var go = canvas;
            var notice = go.AddComponent<CityBuilderNotice>();

            var label = ServiceUIHelper.CreateText(go.transform, message, 16, Color.white);
            label.alignment = TMPro.TextAlignmentOptions.Center;
            label.textWrappingMode = TMPro.TextWrappingModes.Normal;

            var rect = label.rectTransform;
            // The box is anchored at the horizontal centre, 72% up the screen, and measures 640 by
            // 80. Text wraps inside that width.
            rect.anchorMin = new Vector2(0.5f, 0.72f);
            rect.anchorMax = new Vector2(0.5f, 0.72f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(640f, 80f);

            // The coroutine runs on a component attached to the canvas it destroys, so it ends
            // together with the canvas.
            notice.StartCoroutine(notice.DestroyAfterDelay(go));
        }

        private System.Collections.IEnumerator DestroyAfterDelay(GameObject canvas)
        {
            yield return new WaitForSeconds(Lifetime);
            // Unity's overloaded null check treats an already destroyed canvas as null.
            if (canvas != null) Destroy(canvas);
        }
    }
}
