/*
 * Finds a child whose name contains Muzzleflash and hides it on Awake. Each Flash shows it for
 * flashSeconds, then hides it again. A new Flash while one is running stops the old coroutine and
 * restarts the timer, so rapid fire keeps the flash visible.
 */
using System.Collections;
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Shows the child named Muzzleflash on ship modules for a short burst.
    /// </summary>
    public sealed class ModuleMuzzleFlash : MonoBehaviour
    {
        [SerializeField] private float flashSeconds = 0.1f;

        private const float DefaultFlashSeconds = 0.1f;

        private GameObject _flashRoot;

        private Coroutine _flashRoutine;

        private void Awake()
        {
            _flashRoot = ResolveFlashRoot(gameObject);
            if (_flashRoot != null)
                _flashRoot.SetActive(false);
        }

        public static GameObject ResolveFlashRoot(GameObject moduleRoot)
        {
            if (moduleRoot == null)
                return null;

            Transform best = null;
            var all = moduleRoot.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                var t = all[i];
                // The module root itself is never chosen, even if its name matches.
                if (t == null || t == moduleRoot.transform)
                    continue;
                if (t.name.IndexOf("Muzzleflash", System.StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // Any name containing Muzzleflash qualifies, but an exact case-insensitive match
                // replaces a partial one. The result is the last exact match, or else the first
                // partial match.
                if (best == null || t.name.Equals("Muzzleflash", System.StringComparison.OrdinalIgnoreCase))
                    best = t;
            }

            return best != null ? best.gameObject : null;
        }

        public void Flash()
        {
            // Retries the lookup when Awake found nothing, for example if the child was added
            // later.
            if (_flashRoot == null)
            {
                _flashRoot = ResolveFlashRoot(gameObject);
                if (_flashRoot == null)
                    return;
            }

            if (_flashRoutine != null)
                StopCoroutine(_flashRoutine);
            _flashRoutine = StartCoroutine(FlashRoutine());
        }

        private IEnumerator FlashRoutine()
        {
            _flashRoot.SetActive(true);
            // Clamped to at least 0.02 seconds, so a zero or negative setting still shows a brief
            // flash.
            yield return new WaitForSeconds(Mathf.Max(0.02f, flashSeconds));
            // The null check covers the flash object being destroyed during the wait.
            if (_flashRoot != null)
                _flashRoot.SetActive(false);
            _flashRoutine = null;
        }
    }
}
