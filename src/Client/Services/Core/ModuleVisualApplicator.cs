using UnityEngine;
using VelteDor.Client.Services.Hangar;
using VelteDor.Shared.Gameplay;

namespace VelteDor.Client.Services.Core
{
    /// <summary>
    /// Applies a DNA module's visual overrides to its spawned object: the size step
    /// (<see cref="ShipModuleData.Size"/>) and the three paint slots. Paint goes to the three-colour
    /// "colorize" materials (_PrimaryColor/_SecondaryColor/_TretiaryColor); single-colour materials
    /// take the primary colour through _BaseColor or _Color. An unset slot inherits the slot before
    /// it; with no primary colour the material keeps its own colours.
    /// </summary>
    public static class ModuleVisualApplicator
    {
        private static readonly int PrimaryColorId = Shader.PropertyToID("_PrimaryColor");
        private static readonly int SecondaryColorId = Shader.PropertyToID("_SecondaryColor");
        private static readonly int TretiaryColorId = Shader.PropertyToID("_TretiaryColor");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>The prefab's own scale times the module's visual size multiplier (1–2.5).</summary>
        public static Vector3 ResolveLocalScale(string prefabName, Vector3 prefabScale, ShipModuleData module)
        {
            int size = module != null ? module.Size : ModuleVisualSizeUtility.MinSize;
            return prefabScale * ModuleVisualSizeUtility.GetVisualMultiplier(size);
        }

        public static void Apply(GameObject moduleRoot, ShipModuleData module)
        {
            if (moduleRoot == null || module == null)
                return;

            // Nothing set means the module shows its authored colours.
            if (!ModuleColorCodec.IsSet(module.ColorPrimary))
                return;

            Color primary = ModulePaintUtility.ToColor(module.ColorPrimary);
            Color secondary = ModuleColorCodec.IsSet(module.ColorSecondary) ? ModulePaintUtility.ToColor(module.ColorSecondary) : primary;
            Color accent = ModuleColorCodec.IsSet(module.ColorAccent) ? ModulePaintUtility.ToColor(module.ColorAccent) : secondary;

            Renderer[] renderers = moduleRoot.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer renderer = renderers[r];
                if (renderer == null || !ShouldApplyPaintToRenderer(renderer))
                    continue;

                // renderer.materials gives this instance its own copies, so painting one ship does
                // not repaint the shared prefab material.
                Material[] materials = renderer.materials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material == null)
                        continue;

                    if (IsColorizeMaterial(material))
                    {
                        material.SetColor(PrimaryColorId, primary);
                        material.SetColor(SecondaryColorId, secondary);
                        material.SetColor(TretiaryColorId, accent);
                    }
                    else if (material.HasProperty(BaseColorId))
                        material.SetColor(BaseColorId, primary);
                    else if (material.HasProperty(ColorId))
                        material.SetColor(ColorId, primary);
                }
            }
        }

        /// <summary>
        /// Only hull meshes are painted: particle and line renderers (thruster flames, beams) and
        /// the hangar's glow overlays keep their own materials.
        /// </summary>
        public static bool ShouldApplyPaintToRenderer(Renderer renderer)
        {
            if (renderer == null)
                return false;
            if (renderer is ParticleSystemRenderer || renderer is LineRenderer)
                return false;
            return !renderer.gameObject.name.StartsWith("HangarGlow_");
        }

        /// <summary>A three-colour material carries all three slot properties.</summary>
        public static bool IsColorizeMaterial(Material material)
        {
            return material != null
                && material.HasProperty(PrimaryColorId)
                && material.HasProperty(SecondaryColorId)
                && material.HasProperty(TretiaryColorId);
        }

        /// <summary>Slot 0 primary, 1 secondary, 2 accent; any other slot reads the primary.</summary>
        public static int GetColorizePropertyId(int slot)
        {
            switch (slot)
            {
                case 1: return SecondaryColorId;
                case 2: return TretiaryColorId;
                default: return PrimaryColorId;
            }
        }
    }
}
