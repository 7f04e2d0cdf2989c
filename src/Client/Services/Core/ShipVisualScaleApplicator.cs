using UnityEngine;
using VelteDor.Shared.Gameplay;

namespace VelteDor.Client.Services.Core
{
    /// <summary>
    /// Scales a ship's visual root uniformly by the scale class stored in its DNA ("~s:" segment):
    /// S 1×, M 1.25×, L 1.5×, XL 2×, XXL 2.5×. DNA without a scale segment counts as S.
    /// </summary>
    public static class ShipVisualScaleApplicator
    {
        public static void ApplyUniform(Transform visualRoot, string dna)
        {
            if (visualRoot == null)
                return;

            float multiplier = ShipScaleUtility.GetVisualMultiplier(ShipVisualDNA.GetShipScale(dna ?? string.Empty));
            visualRoot.localScale = Vector3.one * multiplier;
        }
    }
}
