/*
 * Marks a spawned ship module with its index in the DNA and finds its muzzle point and muzzle
 * flash when asked. The muzzle lookup first looks for a BarrelExitMarker component among the
 * children, including inactive ones, and falls back to a child transform named Barrel Exit.
 * Callers can ask for the muzzle's world position or for its offset from the ship. FlashMuzzle
 * adds a ModuleMuzzleFlash component the first time it is called if the module has none.
 */
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Marker component on spawned ship module GameObjects.
    /// Identifies a module as belonging to a registered ship and
    /// stores its index within the DNA module array.
    /// </summary>
    public class ShipModuleMarker : MonoBehaviour
    {
        /// <summary>Index within the ship's DNA module list.</summary>
        public int DnaModuleIndex;

        public const string BarrelExitObjectName = "Barrel Exit";

        private BarrelExitMarker _barrelExit;
        private Transform _barrelExitTransform;
        private ModuleMuzzleFlash _muzzleFlash;

        private void Awake()
        {
            ResolveBarrelExit();
        }

        /// <summary>Authored muzzle on ray/cannon modules; resolved once (child markers avoid per-frame GetComponentInChildren).</summary>
        private void ResolveBarrelExit()
        {
            if (_barrelExit != null) return;
            _barrelExit = GetComponentInChildren<BarrelExitMarker>(true);
            if (_barrelExit != null)
            {
                _barrelExitTransform = _barrelExit.transform;
                return;
            }

            // The name-based fallback covers modules without the marker component; the search
            // includes the module root itself and inactive children.
            _barrelExitTransform = FindBarrelExitTransform(transform);
        }

        private static Transform FindBarrelExitTransform(Transform? moduleRoot)
        {
            if (moduleRoot == null) return null;
            foreach (var t in moduleRoot.GetComponentsInChildren<Transform>(true))
            {
                if (t != null && t.name == BarrelExitObjectName)
                    return t;
            }

            return null;
        }

        public bool TryGetBarrelExitWorldPosition(out Vector3 worldPosition)
        {
            ResolveBarrelExit();
            if (_barrelExitTransform != null)
            {
                worldPosition = _barrelExitTransform.position;
                return true;
            }

            // On failure, the module's own position is still returned, so a caller that ignores
            // the result still gets a usable point.
            worldPosition = transform.position;
            return false;
        }

        public bool TryGetBarrelExitOffsetFromShip(Vector3 shipWorldPosition, out Vector3 offsetFromShip)
        {
            if (!TryGetBarrelExitWorldPosition(out var muzzleWorld))
            {
                offsetFromShip = Vector3.zero;
                return false;
            }

            // The offset is a plain world-space difference; it is not rotated into the ship's
            // local frame.
            offsetFromShip = muzzleWorld - shipWorldPosition;
            return true;
        }

        public void FlashMuzzle()
        {
            ResolveMuzzleFlash();
            _muzzleFlash?.Flash();
        }

        private void ResolveMuzzleFlash()
        {
            if (_muzzleFlash != null)
                return;
            _muzzleFlash = GetComponent<ModuleMuzzleFlash>();
            // The flash component is created on demand, so any module can flash even if none was
            // authored.
            if (_muzzleFlash == null)
                _muzzleFlash = gameObject.AddComponent<ModuleMuzzleFlash>();
        }
    }
}
