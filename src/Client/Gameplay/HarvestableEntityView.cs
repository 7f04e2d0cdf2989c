/*
 * Tracks whether a harvest target is depleted and shows or hides its renderers, colliders and
 * Floater together. ApplyDepleted hides them all, marks EntityInfo depleted and records a respawn
 * time in Unix milliseconds. Update compares that time with the wall clock each frame and calls
 * RestoreVisible once it is reached, which reverses both steps. Components are cached once in
 * Awake, so parts added later are never toggled.
 */
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Hides a depleted harvest target (renderers, colliders, floater) until its respawn time has passed.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HarvestableEntityView : MonoBehaviour
    {
        private Renderer[] _renderers;
        private Collider[] _colliders;
        private Floater _floater;
        private EntityInfo _info;
        /// <summary>
        /// Wall-clock UTC Unix milliseconds, not Time.time; zero or below means no automatic
        /// respawn.
        /// </summary>
        private long _respawnUtcMs;
        private bool _isDepleted;

        public bool IsDepleted => _isDepleted;

        private void Awake()
        {
            CacheComponents();
        }

        private void Update()
        {
            // A target depleted with a respawn of 0 stays hidden until something outside calls
            // RestoreVisible.
            if (!_isDepleted || _respawnUtcMs <= 0L)
                return;

            // For example, with a respawn of 1,000,000 the target stays hidden while the clock
            // reads 999,999 and restores on the first frame at 1,000,000 or later.
            if (System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < _respawnUtcMs)
                return;

            RestoreVisible();
        }

        public void ApplyDepleted(long respawnUtcMs)
        {
            _respawnUtcMs = respawnUtcMs;
            _isDepleted = true;
            if (_info != null)
                _info.SetHarvestDepleted(true);
            SetVisible(false);
        }

        public void RestoreVisible()
        {
            _isDepleted = false;
            _respawnUtcMs = 0L;
            if (_info != null)
                _info.SetHarvestDepleted(false);
            SetVisible(true);
        }

        private void CacheComponents()
        {
            _info = GetComponent<EntityInfo>();
            // The true argument includes inactive children, so parts that start inactive are still
            // toggled.
            _renderers = GetComponentsInChildren<Renderer>(true);
            _colliders = GetComponentsInChildren<Collider>(true);
            // Floater is looked up only on this object, not on its children.
            _floater = GetComponent<Floater>();
        }

        private void SetVisible(bool visible)
        {
            // Null checks skip entries destroyed after Awake cached them.
            if (_renderers != null)
            {
                for (int i = 0; i < _renderers.Length; i++)
                {
                    if (_renderers[i] != null)
                        _renderers[i].enabled = visible;
                }
            }

            if (_colliders != null)
            {
                for (int i = 0; i < _colliders.Length; i++)
                {
                    if (_colliders[i] != null)
                        _colliders[i].enabled = visible;
                }
            }

            if (_floater != null)
                _floater.enabled = visible;
        }
    }
}
