/*
 * Keeps one beam per module index as children of this object, creating each on first activation
 * and reusing it afterwards. Each SetBeamActive call resolves the barrel exit and the target's
 * visual centre and pushes them to the beam. It hides the beam instead when inactive or when the
 * ship or target is missing. Beams are only hidden, never destroyed, including by OnDisable.
 */
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Client.Gameplay;

namespace VelteDor.Client.VFX
{
    /// <summary>
    /// Manages one mining beam per DNA module index on the local player ship.
    /// </summary>
    public sealed class MiningLaserVfxController : MonoBehaviour
    {
        private readonly Dictionary<int, MiningLaserBeamVfx> _beams = new();

        public void SetBeamActive(int dnaModuleIndex, Transform shipRoot, Transform target, bool active)
        {
            if (dnaModuleIndex < 0)
            {
                return;
            }

            if (!active || shipRoot == null || target == null)
            {
                HideBeam(dnaModuleIndex);
                return;
            }

            // Without a resolvable hardpoint, the beam starts from the ship root position.
            if (!WeaponHardpointResolver.TryGetBarrelExitWorldPosition(shipRoot, dnaModuleIndex, out var barrel))
            {
                barrel = shipRoot.position;
            }

            var targetPoint = MiningTargetUtility.ResolveVisualCenter(target);
            var beam = GetOrCreateBeam(dnaModuleIndex);
            beam.SetEndpoints(barrel, targetPoint);
            beam.SetVisible(true);
        }

        public void HideBeam(int dnaModuleIndex)
        {
            if (!_beams.TryGetValue(dnaModuleIndex, out var beam) || beam == null)
            {
                return;
            }

            beam.SetVisible(false);
        }

        public void HideAll()
        {
            foreach (var kvp in _beams)
            {
                if (kvp.Value != null)
                {
                    kvp.Value.SetVisible(false);
                }
            }
        }

        private MiningLaserBeamVfx GetOrCreateBeam(int dnaModuleIndex)
        {
            // A destroyed beam compares equal to null, so it is replaced and its dictionary entry
            // overwritten.
            if (_beams.TryGetValue(dnaModuleIndex, out var existing) && existing != null)
            {
                return existing;
            }

            // Constructing the object with the component runs the beam's Awake at once, so it is
            // configured and hidden before SetEndpoints is called.
            var go = new GameObject($"MiningBeam_{dnaModuleIndex}", typeof(LineRenderer), typeof(MiningLaserBeamVfx));
            go.transform.SetParent(transform, false);
            var beam = go.GetComponent<MiningLaserBeamVfx>();
            _beams[dnaModuleIndex] = beam;
            return beam;
        }

        private void OnDisable()
        {
            HideAll();
        }
    }
}
