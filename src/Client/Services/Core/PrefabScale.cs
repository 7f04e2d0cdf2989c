using UnityEngine;
using VelteDor.Shared.Gameplay;

namespace VelteDor.Client.Services.Core
{
    /// <summary>
    /// Scale for a ship frame spawned from its prefab alone (no DNA): the frame's default scale
    /// class multiplier, the same one <see cref="ShipVisualScaleApplicator"/> uses for DNA ships.
    /// </summary>
    public class PrefabScale
    {
        public static PrefabScale Instance { get; } = new PrefabScale();

        public Vector3 GetFrameScale(string prefabName)
        {
            ShipScaleClass scale = ShipScaleUtility.GetDefaultForFrame(prefabName);
            return Vector3.one * ShipScaleUtility.GetVisualMultiplier(scale);
        }
    }
}
