using VelteDor.Client.Gameplay;
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Runtime cosmetic projectile.
    /// Home-on-target: if a target transform is supplied at launch and <c>trackTarget</c>
    /// is true, the bolt turns its direction toward the target each frame and advances along it.
    /// With <c>trackTarget=false</c> it flies straight along its launch direction regardless of
    /// where the target drifts.
    /// If no target is supplied, the bolt just advances along its launch direction.
    /// </summary>
    public class LaserBolt : MonoBehaviour
    {

        // When a target is tracked, the bolt checks each frame whether the segment it just flew
        // crosses the target's hit sphere ('Core' impact point, defaultHitRadius). If so, it
        // returns to the pool without impact effects.
        [SerializeField] private float speed = 360f;
        /// <summary>
        /// Seconds of flight before the bolt returns to the pool if it has hit nothing.
        /// </summary>
        [SerializeField] private float lifetime = 2f;
        /// <summary>
        /// Hit sphere radius around the target's Core point, in world units.
        /// </summary>
        [SerializeField] private float defaultHitRadius = 3f;

        /// <summary>
        /// A hit is ignored during this many seconds after launch, so a bolt spawned inside the hit
        /// sphere is not returned to the pool on its first frame.
        /// </summary>
        private const float MinFlightSecondsBeforeHit = 0.15f;

        private Vector3 _direction = Vector3.forward;
        private float _expiresAt;

        private Transform _target;

        /// <summary>
        /// Number of LaserBolt instances currently in flight across the whole scene.
        /// </summary>
        public static int LiveCount { get; private set; }

        /// <summary>
        /// True only when tracking was requested and a target was supplied.
        /// </summary>
        private bool _trackTarget;

        /// <summary>Pool bucket key while in flight.</summary>
        internal string PoolPath;

        /// <summary>
        /// Makes the LiveCount decrement happen once, whichever of pool return or destroy comes
        /// first.
        /// </summary>
        private bool _isLive;
        private void OnDestroy()
        {
            if (_isLive)
            {
                _isLive = false;
                // Clamped at zero so a counting slip can never make LiveCount negative.
                LiveCount = Mathf.Max(0, LiveCount - 1);
            }
        }

        /// <summary>Clears live accounting before the bolt returns to the inactive pool.</summary>
        internal void MarkReturnedToPool()
        {
            if (_isLive)
            {
                _isLive = false;
                LiveCount = Mathf.Max(0, LiveCount - 1);
            }
        }

        private float _launchedAt;

        private const string BillboardChildName = "Billboard";
        private ProjectileBillboard _billboard;

        private bool _billboardResolved;

        /// <summary>
        /// Looks up the Billboard child once per instance; a missing child is remembered as absent,
        /// not searched for again.
        /// </summary>
        private void EnsureBillboard()
        {
            if (_billboardResolved)
                return;

            _billboardResolved = true;
            var billboardTransform = transform.Find(BillboardChildName);
            if (billboardTransform == null)
                return;

            if (!billboardTransform.TryGetComponent(out _billboard))
                _billboard = billboardTransform.gameObject.AddComponent<ProjectileBillboard>();
        }

        /// <summary>
        /// Can be called again on a pooled bolt; the _isLive guard counts it only once in
        /// LiveCount.
        /// </summary>
        public void Launch(Vector3 direction, Transform target = null, bool trackTarget = true)
        {
            // A near-zero direction would normalize to garbage, so it falls back to world forward.
            _direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward;
            transform.rotation = WeaponProjectileSpawner.BoltRotation(_direction);
            EnsureBillboard();
            if (_billboard != null)
                _billboard.SetAxis(_direction);
            _expiresAt = Time.time + lifetime;
            // A null target forces straight flight even when trackTarget is true.
            _trackTarget = trackTarget && target != null;
            _target = _trackTarget ? target : null;
            _launchedAt = Time.time;
            if (!_isLive)
            {
                _isLive = true;
                LiveCount++;
            }

            // Logging only; a hit on spawn still waits for MinFlightSecondsBeforeHit.
            if (_trackTarget && TryResolveTargetHitSphere(_target, defaultHitRadius, out var launchCenter, out var launchRadius))
            {
                var launchDistanceToCenter = Vector3.Distance(transform.position, launchCenter);
                Debug.Log(
                    $"[BulletDiag] LaserBolt.Launch: distanceToTargetCenter={launchDistanceToCenter:F1} hitSphereRadius={launchRadius:F1} " +
                    $"willInstantHitOnSpawn={launchDistanceToCenter <= launchRadius}");
            }
        }

        private void Update()
        {
            if (_trackTarget && _target != null)
            {
                var toTarget = _target.position - transform.position;
                // Steering stops within 0.5 units (squared 0.25) so a near-zero vector is never
                // normalized; the bolt keeps its last heading.
                if (toTarget.sqrMagnitude > 0.25f)
                {
                    _direction = toTarget.normalized;
                    transform.rotation = WeaponProjectileSpawner.BoltRotation(_direction);
                    if (_billboard != null)
                        _billboard.SetAxis(_direction);
                }
            }

            // The swept segment from last position to new position is tested, not just the end
            // point, so a fast bolt can't skip the sphere. At speed 360 and 1/60 s a step is 6
            // units, twice the default radius.
            Vector3 segmentStart = transform.position;
            Vector3 segmentEnd = segmentStart + _direction * (speed * Time.deltaTime);
            transform.position = segmentEnd;

            // A target without a Core point logs an error each frame and never registers a hit, so
            // the bolt expires after its lifetime.
            if (_trackTarget && _target != null
                && Time.time - _launchedAt >= MinFlightSecondsBeforeHit
                && TryResolveTargetHitSphere(_target, defaultHitRadius, out var hitCenter, out var resolvedRadius)
                && SegmentHitsSphere(segmentStart, segmentEnd, hitCenter, resolvedRadius))
            {
                Debug.Log(
                    $"[BulletDiag] LaserBolt: hit-sphere despawn after {Time.time - _launchedAt:F3}s alive " +
                    $"(radius={resolvedRadius:F1}, prevPos={segmentStart}, nextPos={segmentEnd}, center={hitCenter})");
                WeaponProjectileSpawner.ReturnBoltToPool(this);
                return;
            }

            // Expiry is checked after the hit test, so a hit on the last frame still despawns
            // through the hit path.
            if (Time.time >= _expiresAt)
                WeaponProjectileSpawner.ReturnBoltToPool(this);
        }

        /// <summary>
        /// Uses the target's 'Core' impact point as the hit sphere center; the radius is the
        /// supplied default.
        /// </summary>
        private static bool TryResolveTargetHitSphere(Transform target, float hitRadius, out Vector3 center, out float radius)
        {
            // The radius is always the supplied default; the target does not change it.
            radius = hitRadius;

            // No fallback: a missing 'Core' is a setup error, so it is logged and the hit point
            // is treated as unresolvable.
            if (!CombatTargeting.TryFindImpactPoint(target, out var corePoint) || corePoint == null)
            {
                Debug.LogError($"[LaserBolt] No 'Core' impact point found on target '{(target != null ? target.name : "null")}' — cannot resolve a hit point.");
                center = default;
                return false;
            }

            center = corePoint.position;

            return true;
        }

        /// <summary>
        /// Closest-point-on-segment test against the sphere. 's' is clamped to [0, 1] so the
        /// segment length bounds the test and a long step can't pass through the sphere unseen.
        /// </summary>
        private static bool SegmentHitsSphere(Vector3 segStart, Vector3 segEnd, Vector3 center, float radius)
        {
            var seg = segEnd - segStart;
            var segLenSq = seg.sqrMagnitude;
            // A step shorter than 0.01 units (squared 0.0001) is treated as a point, avoiding a
            // divide by near zero.
            if (segLenSq < 0.0001f)
                return (segStart - center).sqrMagnitude <= radius * radius;

            // Example: start (0,0,0), end (10,0,0), center (4,2,0) gives s = 40/100 = 0.4, closest
            // (4,0,0), squared distance 4, a hit for radius 3.
            var s = Mathf.Clamp01(Vector3.Dot(center - segStart, seg) / segLenSq);
            var closest = segStart + seg * s;
            return (closest - center).sqrMagnitude <= radius * radius;
        }
    }
}
