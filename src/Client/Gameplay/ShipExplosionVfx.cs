/*
 * Plays a ship explosion sized by cockpit size: a size from the caller, or one read from a ship's
 * DNA, goes through TryNormalize and multiplies the rocket explosion's baseline scale. If reading
 * or normalizing fails, size 1 is used instead.
 */
using UnityEngine;
using VelteDor.Shared.Gameplay;

namespace VelteDor.Client.Gameplay
{
    /// <summary>Ship explosion bloom scaled by cockpit visual size (1–5) vs rocket baseline.</summary>
    public static class ShipExplosionVfx
    {
        public static void Play(Vector3 position, int cockpitSize)
        {
            if (!ModuleVisualSizeUtility.TryNormalize(cockpitSize, out var normalized))
                normalized = 1;
            RocketExplosionVfx.PlayAtScale(position, RocketExplosionVfx.BaselineScale * normalized);
        }

        public static void PlayForDna(Vector3 position, string? dna)
        {
            if (!CombatTargeting.TryGetCockpitDnaSize(dna, out var cockpitSize))
                cockpitSize = 1;
            Play(position, cockpitSize);
        }
    }
}
