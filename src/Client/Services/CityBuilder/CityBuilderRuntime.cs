using UnityEngine;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;

namespace VelteDor.Client.Services.CityBuilder
{
    /// <summary>
    /// Per-frame upkeep of the city client: re-sends an unanswered state request inside a poll
    /// window, re-renders the own city when its geometry was lost and maintains visited cities.
    /// </summary>
    public static class CityBuilderRuntime
    {
        private const float PollWindowSeconds = 30f;
        private const float ResendIntervalSeconds = 3f;

        private static Host _host;
        private static float _pollUntil;
        private static float _nextResend;

        /// <summary>A state request went out: opens the poll window and starts the runtime.</summary>
        public static void NotifyStateRequested()
        {
            EnsureHost();
            _pollUntil = Time.unscaledTime + PollWindowSeconds;
            _nextResend = Time.unscaledTime + ResendIntervalSeconds;
        }

        private static void EnsureHost()
        {
            if (_host != null)
                return;
            var go = new GameObject("CityBuilderRuntime");
            Object.DontDestroyOnLoad(go);
            _host = go.AddComponent<Host>();
        }

        private sealed class Host : MonoBehaviour
        {
            private void Update()
            {
                var net = NetClient.Instance;
                if (net == null || !net.IsConnected)
                    return;

                float now = Time.unscaledTime;
                if (CityBuilderClient.AwaitingState && now < _pollUntil && now >= _nextResend)
                {
                    _nextResend = now + ResendIntervalSeconds;
                    CityBuilderClient.ResendStateRequest();
                }

                CityBuilderClient.ReRenderIfNeeded();
                var ship = LocalShipUtility.LocalShipRoot;
                VisitingCityRenderer.Maintain(ship != null ? ship.position : (Vector3?)null);
            }

            private void OnDestroy()
            {
                if (_host == this)
                    _host = null;
            }
        }
    }
}
