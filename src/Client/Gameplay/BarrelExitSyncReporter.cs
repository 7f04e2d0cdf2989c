/*
 * Reports to the server where each ship module's barrel exit sits relative to this ship. Update
 * sends an unforced sync once a second. When ShipController raises OnShipDNAApplied, a forced sync
 * goes out at once and the next periodic send is pushed a full interval later. TryBuildPayload
 * gathers ShipModuleMarker children, including inactive ones, and packs their positions as a list
 * of indices plus x,y,z triples, the layout BarrelExitStateCache.Apply reads.
 */
using System.Collections.Generic;
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol.Messages;
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    public class BarrelExitSyncReporter : MonoBehaviour
    {
        private const float SyncIntervalSeconds = 1f;

        private Transform _shipRoot;
        private float _nextSyncTime;

        private void Awake()
        {
            _shipRoot = transform;
        }

        private void OnEnable()
        {
            ShipController.OnShipDNAApplied += OnShipDnaApplied;
            // Zero makes the first Update after enabling send immediately.
            _nextSyncTime = 0f;
        }

        private void OnDisable()
        {
            ShipController.OnShipDNAApplied -= OnShipDnaApplied;
        }

        private void OnShipDnaApplied()
        {
            _nextSyncTime = Time.time + SyncIntervalSeconds;
            TrySendSync(force: true);
        }

        private void Update()
        {
            if (Time.time < _nextSyncTime)
                return;

            _nextSyncTime = Time.time + SyncIntervalSeconds;
            TrySendSync(force: false);
        }

        private void TrySendSync(bool force)
        {
            NetClient net = NetClient.Instance;
            if (net == null || !net.IsConnected)
                return;

            if (!TryBuildPayload(out BarrelExitSync payload))
                return;

            net.SendBarrelExitSync(payload, force);
        }

        private bool TryBuildPayload(out BarrelExitSync payload)
        {
            payload = null;
            ShipModuleMarker[] markers = _shipRoot.GetComponentsInChildren<ShipModuleMarker>(true);
            if (markers == null || markers.Length == 0)
                return false;

            var indices = new List<byte>(markers.Length);
            var offsets = new List<float>(markers.Length * 3);

            for (int i = 0; i < markers.Length; i++)
            {
                ShipModuleMarker marker = markers[i];
                // Indices must fit in a byte for the message, and markers with no barrel exit
                // position are skipped.
                if (marker == null || marker.DnaModuleIndex < 0 || marker.DnaModuleIndex > byte.MaxValue)
                    continue;
                if (!marker.TryGetBarrelExitWorldPosition(out Vector3 world))
                    continue;

                indices.Add((byte)marker.DnaModuleIndex);
                // The world position is converted into ship-local space so the receiver can
                // rebuild it with the ship's TransformPoint.
                Vector3 local = _shipRoot.InverseTransformPoint(world);
                offsets.Add(local.x);
                offsets.Add(local.y);
                offsets.Add(local.z);
            }

            if (indices.Count == 0)
                return false;

            payload = new BarrelExitSync
            {
                PlayerId = NetClient.Instance != null ? NetClient.Instance.PlayerId : 0,
                DnaModuleIndices = indices.ToArray(),
                OffsetsFromShip = offsets.ToArray()
            };

            // A missing client or non-positive player id reports failure, so nothing is sent.
            return payload.PlayerId > 0;
        }
    }
}
