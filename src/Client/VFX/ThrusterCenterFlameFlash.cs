/*
 * Blinks the renderers under a named descendant object while the sibling ThrusterFlameScaler
 * reports the flame as moving, and shows them steadily otherwise. The target is found by name with
 * a depth-first search that is retried each LateUpdate until it succeeds. Its renderers, inactive
 * ones included, are cached. Enabling and disabling the component both restore visibility, so the
 * target is not left hidden.
 */
using UnityEngine;

namespace VelteDor.Client.VFX
{
    public sealed class ThrusterCenterFlameFlash : MonoBehaviour
    {
        private const string DefaultTargetName = "thruster-center 2";

        [SerializeField]
        private string targetObjectName = DefaultTargetName;

        [SerializeField]
        private float flashHz = 10f;

        private Transform _target;
        private Renderer[] _renderers;
        private ThrusterFlameScaler _flameScaler;
        private float _timer;
        private bool _visible = true;

        private void Awake()
        {
            _flameScaler = GetComponent<ThrusterFlameScaler>();
        }

        private void OnEnable()
        {
            ResolveTarget();
            _timer = 0f;
            _visible = true;
            SetTargetVisible(true);
        }

        private void OnDisable()
        {
            SetTargetVisible(true);
        }

        private void LateUpdate()
        {
            if (_target == null)
            {
                ResolveTarget();
                if (_target == null)
                    return;
            }

            if (_flameScaler == null)
                _flameScaler = GetComponent<ThrusterFlameScaler>();

            // When no ThrusterFlameScaler is found this check is skipped and the target keeps
            // flashing.
            if (_flameScaler != null && !_flameScaler.IsMoving)
            {
                _timer = 0f;
                if (!_visible)
                {
                    _visible = true;
                    SetTargetVisible(true);
                }
                return;
            }

            // Each toggle takes half a period: at 10 Hz the interval is 0.05 s, which gives ten
            // on-off cycles a second. flashHz is floored at 0.01 so the division never uses zero.
            float interval = 0.5f / Mathf.Max(flashHz, 0.01f);
            _timer += Time.deltaTime;
            if (_timer < interval)
                return;

            // Subtracting instead of resetting carries leftover time into the next interval, so
            // the rate does not drift with frame time.
            _timer -= interval;
            _visible = !_visible;
            SetTargetVisible(_visible);
        }

        private void ResolveTarget()
        {
            string name = string.IsNullOrWhiteSpace(targetObjectName) ? DefaultTargetName : targetObjectName.Trim();
            _target = FindDeepChild(transform, name);
            _renderers = _target != null
                ? _target.GetComponentsInChildren<Renderer>(true)
                : null;
        }

        private void SetTargetVisible(bool visible)
        {
            if (_renderers == null)
                return;

            for (int i = 0; i < _renderers.Length; i++)
            {
                if (_renderers[i] != null)
                    _renderers[i].enabled = visible;
            }
        }

        /// <summary>
        /// Depth-first search that checks each child, then that child's subtree, before moving to
        /// the next child; it returns the first match and never matches the parent itself.
        /// </summary>
        private static Transform FindDeepChild(Transform parent, string objectName)
        {
            if (parent == null || string.IsNullOrEmpty(objectName))
                return null;

            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == objectName)
                    return child;

                Transform found = FindDeepChild(child, objectName);
                if (found != null)
                    return found;
            }

            return null;
        }
    }
}
