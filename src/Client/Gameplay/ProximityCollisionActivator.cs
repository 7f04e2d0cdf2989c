using System.Collections.Generic;
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Asteroids and other harvestable entities often populate a large sector at once.
    /// Leaving every one of their colliders active makes flight collision checks scan
    /// hundreds of meshes even though the player can only hit nearby objects.
    ///
    /// The controller keeps harvestable colliders disabled and enables only those whose
    /// root lies within an AoI around the origin, sized from the current ship footprint
    /// plus a margin.
    /// </summary>
    [RequireComponent(typeof(ShipController))]
    public class ProximityCollisionActivator : MonoBehaviour
    {
        /// <summary>Extra distance added to the ship footprint for the collider AoI.</summary>
        public float Margin = 50f;

        /// <summary>Shortest rescan interval.</summary>
        public float MinRescanInterval = 0.5f;

        /// <summary>Largest idle rescan interval, for dense but motionless sectors.</summary>
        public float MaxRescanInterval = 10f;

        /// <summary>
        /// Optional centre override for diagnostic modes such as robot walk. Null keeps
        /// the activation AoI centred on the player's current ship.
        /// </summary>
        public Transform OriginOverride;

        /// <summary>
        /// Root is the harvestable view's transform, so distance is measured per entity, not per
        /// child collider.
        /// </summary>
        private struct TrackedCollider
        {
            public Collider Col;
            public Transform Root;
        }

        private ShipController _ship;
        private readonly List<TrackedCollider> _tracked = new List<TrackedCollider>();
        private float _rescanTimer;
        private float _shipBoundingRadius = 1f;

        private void Awake()
        {
            _ship = GetComponent<ShipController>();
        }

        private Vector3 Origin => OriginOverride != null ? OriginOverride.position : transform.position;

        // The ship's DNA/visual model can change after Awake during connect, reconnect, and
        // fleet-ship switching, so bounds are re-fitted whenever ApplyShipDNA rebuilds the model.
        private void OnEnable()
        {
            ShipController.OnShipDNAApplied += RefreshShipBounds;
            RefreshShipBounds();
            Rescan();
            // The first periodic rescan waits the longest interval, since the scan just ran.
            _rescanTimer = MaxRescanInterval;
        }

        private void OnDisable()
        {
            ShipController.OnShipDNAApplied -= RefreshShipBounds;

            // OnDisable is the disabled state's only restore point, so it must not depend
            // on the current distance.
            foreach (var entry in _tracked)
            {
                if (entry.Col != null)
                    entry.Col.enabled = true;
            }
        }

        private void RefreshShipBounds()
        {
            var modelRoot = _ship.visualModel != null ? _ship.visualModel : transform;
            if (ShipVisualBoundsUtility.TryCompute(transform, modelRoot, out var bounds))
                _shipBoundingRadius = bounds.BoundingRadius;
            else
                _shipBoundingRadius = 1f;
        }

        private float AoIRadius => _shipBoundingRadius + Margin;

        private float CurrentRescanInterval
        {
            get
            {
                // A fixed debug/search origin has no meaningful ship speed.
                if (OriginOverride != null)
                    return MinRescanInterval;

                float speed = _ship != null ? _ship.CurrentSpeed : 0f;
                if (speed < 0.1f)
                    return MaxRescanInterval;
                // Rescans roughly when the ship could cross the AoI; for example an AoI of 60 at
                // 30 units per second gives 2 seconds, clamped to the min and max.
                return Mathf.Clamp(AoIRadius / speed, MinRescanInterval, MaxRescanInterval);
            }
        }

        private void FixedUpdate()
        {
            _rescanTimer -= Time.fixedDeltaTime;
            if (_rescanTimer <= 0f)
            {
                Rescan();
                _rescanTimer = CurrentRescanInterval;
            }

            UpdateColliders();
        }

        /// <summary>
        /// The old set is disabled before clearing so colliders of entities no longer found are not
        /// left enabled.
        /// </summary>
        private void Rescan()
        {
            foreach (var entry in _tracked)
            {
                if (entry.Col != null)
                    entry.Col.enabled = false;
            }
            _tracked.Clear();

            // The default search skips inactive objects, so harvestables enabled after a scan are
            // picked up only at the next rescan.
            foreach (var view in FindObjectsByType<HarvestableEntityView>())
            {
                foreach (var collider in view.GetComponentsInChildren<Collider>(true))
                    _tracked.Add(new TrackedCollider { Col = collider, Root = view.transform });
            }
            // New colliders start disabled; UpdateColliders turns on the ones in range in the same
            // FixedUpdate.
            foreach (var entry in _tracked)
            {
                if (entry.Col != null)
                    entry.Col.enabled = false;
            }
        }

        private void UpdateColliders()
        {
            Vector3 origin = Origin;
            float aoi = AoIRadius;
            float sqAoi = aoi * aoi;
            foreach (var entry in _tracked)
            {
                if (entry.Col == null) continue;
                // Squared distances avoid a square root per collider each physics step.
                entry.Col.enabled = (entry.Root.position - origin).sqrMagnitude <= sqAoi;
            }
        }

        private void OnDrawGizmos()
        {
            // Only drawn while the screen logger is visible.
            if (!UI.ScreenLogger.IsVisible) return;
            foreach (var entry in _tracked)
            {
                if (entry.Col == null || entry.Root == null) continue;
                Gizmos.color = entry.Col.enabled ? Color.green : Color.yellow;
                Gizmos.DrawWireSphere(entry.Root.position, 0.5f);
            }
        }
    }
}
