/*
 * Works out how many paint colours a module supports, picks the colour to show per slot, and
 * stores edited colours as packed 24-bit RGB ints. Slots 0, 1 and 2 map to ColorPrimary,
 * ColorSecondary and ColorAccent. A slot with no stored value shows the colour read from the
 * module's materials. Before a later slot is stored, unset earlier slots are filled from the
 * materials, so saved colours never leave a gap below the highest edited slot.
 */
using UnityEngine;
using VelteDor.Shared.Gameplay;
using VelteDor.Client.Services.Core;

namespace VelteDor.Client.Services.Hangar
{
    public static class ModulePaintUtility
    {
        private static readonly int PrimaryColorId = Shader.PropertyToID("_PrimaryColor");
        private static readonly int SecondaryColorId = Shader.PropertyToID("_SecondaryColor");
        private static readonly int TretiaryColorId = Shader.PropertyToID("_TretiaryColor");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Every paintable renderer's materials are scanned, including inactive children. One
        /// three-slot material makes the whole module Three even if others are single-colour;
        /// otherwise any single-colour material gives One.
        /// </summary>
        public static ModulePaintSlotCount GetPaintSlotCount(GameObject moduleRoot)
        {
            if (moduleRoot == null)
                return ModulePaintSlotCount.None;

            bool hasCustomizable = false;
            bool hasLegacy = false;
            Renderer[] renderers = moduleRoot.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer renderer = renderers[r];
                if (renderer == null || !ModuleVisualApplicator.ShouldApplyPaintToRenderer(renderer))
                    continue;

                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    ModulePaintSlotCount slots = ClassifyMaterial(materials[i]);
                    if (slots == ModulePaintSlotCount.Three)
                        hasCustomizable = true;
                    else if (slots == ModulePaintSlotCount.One)
                        hasLegacy = true;
                }
            }

            if (hasCustomizable)
                return ModulePaintSlotCount.Three;
            if (hasLegacy)
                return ModulePaintSlotCount.One;
            return ModulePaintSlotCount.None;
        }

        /// <summary>
        /// Three needs all of _PrimaryColor, _SecondaryColor and _TretiaryColor; a material with
        /// only some of them falls through to the _BaseColor/_Color check.
        /// </summary>
        private static ModulePaintSlotCount ClassifyMaterial(Material material)
        {
            if (material == null || material.shader == null)
                return ModulePaintSlotCount.None;

            if (material.HasProperty(PrimaryColorId)
                && material.HasProperty(SecondaryColorId)
                && material.HasProperty(TretiaryColorId))
                return ModulePaintSlotCount.Three;

            if (material.HasProperty(BaseColorId) || material.HasProperty(ColorId))
                return ModulePaintSlotCount.One;

            return ModulePaintSlotCount.None;
        }

        /// <summary>
        /// A stored colour wins when ModuleColorCodec marks it set; otherwise the value is read
        /// from the materials, falling back to white.
        /// </summary>
        public static Color ResolveDisplayColor(ShipModuleData module, GameObject moduleRoot, int slotIndex)
        {
            if (module != null)
            {
                int stored = GetStoredRgb(module, slotIndex);
                if (ModuleColorCodec.IsSet(stored))
                    return ToColor(stored);
            }

            return ReadMaterialColor(moduleRoot, slotIndex);
        }

        /// <summary>
        /// For example, writing slot 2 with moduleRoot given first stores the material colours of
        /// slots 0 and 1 if they are unset, then stores the new colour. Without moduleRoot only the
        /// requested slot is written.
        /// </summary>
        public static void WriteColor(ShipModuleData module, int slotIndex, Color color, GameObject moduleRoot = null)
        {
            if (module == null)
                return;

            if (moduleRoot != null)
            {
                for (int i = 0; i < slotIndex; i++)
                {
                    if (!ModuleColorCodec.IsSet(GetStoredRgb(module, i)))
                        WriteColorValue(module, i, ReadMaterialColor(moduleRoot, i));
                }
            }

            WriteColorValue(module, slotIndex, color);
        }

        /// <summary>
        /// Finds the highest set slot. Only when it is slot 1 or 2 are the unset lower slots
        /// filled, from the materials or with white if there is no root. For example, with only the
        /// accent set, primary and secondary get filled.
        /// </summary>
        public static void EnsureColorChainBeforeSave(ShipModuleData module, GameObject moduleRoot)
        {
            if (module == null)
                return;

            int edited = -1;
            if (ModuleColorCodec.IsSet(module.ColorAccent))
                edited = 2;
            else if (ModuleColorCodec.IsSet(module.ColorSecondary))
                edited = 1;
            else if (ModuleColorCodec.IsSet(module.ColorPrimary))
                edited = 0;

            if (edited <= 0)
                return;

            for (int i = 0; i < edited; i++)
            {
                if (!ModuleColorCodec.IsSet(GetStoredRgb(module, i)))
                {
                    Color fill = moduleRoot != null ? ReadMaterialColor(moduleRoot, i) : Color.white;
                    WriteColorValue(module, i, fill);
                }
            }
        }

        /// <summary>
        /// Slot indices outside 0–2 are ignored here.
        /// </summary>
        private static void WriteColorValue(ShipModuleData module, int slotIndex, Color color)
        {
            int encoded = FromColor(color);
            switch (slotIndex)
            {
                case 0: module.ColorPrimary = encoded; break;
                case 1: module.ColorSecondary = encoded; break;
                case 2: module.ColorAccent = encoded; break;
            }
        }

        /// <summary>
        /// The slot count only decides whether painting happens; ModuleVisualApplicator applies the
        /// stored colours.
        /// </summary>
        public static void ApplyToModule(GameObject moduleRoot, ShipModuleData module, ModulePaintSlotCount slotCount)
        {
            if (moduleRoot == null || module == null || slotCount == ModulePaintSlotCount.None)
                return;

            ModuleVisualApplicator.Apply(moduleRoot, module);
        }

        /// <summary>
        /// Any index other than 1 or 2, including negatives, reads the primary colour.
        /// </summary>
        private static int GetStoredRgb(ShipModuleData module, int slotIndex)
        {
            switch (slotIndex)
            {
                case 1: return module.ColorSecondary;
                case 2: return module.ColorAccent;
                default: return module.ColorPrimary;
            }
        }

        /// <summary>
        /// Only each renderer's first shared material is read, and the first renderer with a
        /// recognized property decides the result. Colorize materials use the slot's own property.
        /// _PrimaryColor is used only for slot 0; other slots of such a material fall to _BaseColor
        /// or _Color, or on to later renderers, and finally to white.
        /// </summary>
        private static Color ReadMaterialColor(GameObject moduleRoot, int slotIndex)
        {
            if (moduleRoot == null)
                return Color.white;

            Renderer[] renderers = moduleRoot.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer renderer = renderers[r];
                if (renderer == null || !ModuleVisualApplicator.ShouldApplyPaintToRenderer(renderer))
                    continue;

                Material material = renderer.sharedMaterial;
                if (material == null)
                    continue;

                if (ModuleVisualApplicator.IsColorizeMaterial(material))
                    return material.GetColor(ModuleVisualApplicator.GetColorizePropertyId(slotIndex));

                if (slotIndex == 0 && material.HasProperty(PrimaryColorId))
                    return material.GetColor(PrimaryColorId);

                if (material.HasProperty(BaseColorId))
                    return material.GetColor(BaseColorId);

                if (material.HasProperty(ColorId))
                    return material.GetColor(ColorId);
            }

            return Color.white;
        }

        /// <summary>
        /// Reads the low 24 bits as 8-bit red, green and blue with alpha 1. For example, 0xFF8000
        /// gives (1, about 0.502, 0).
        /// </summary>
        public static Color ToColor(int rgb)
        {
            float r = ((rgb >> 16) & 0xFF) / 255f;
            float g = ((rgb >> 8) & 0xFF) / 255f;
            float b = (rgb & 0xFF) / 255f;
            return new Color(r, g, b, 1f);
        }

        /// <summary>
        /// Each channel is scaled to 0–255, rounded and clamped, and alpha is dropped. For example,
        /// (1, 0.5, 0) gives 255, 128, 0, packed as 0xFF8000.
        /// </summary>
        public static int FromColor(Color color)
        {
            int r = Mathf.Clamp(Mathf.RoundToInt(color.r * 255f), 0, 255);
            int g = Mathf.Clamp(Mathf.RoundToInt(color.g * 255f), 0, 255);
            int b = Mathf.Clamp(Mathf.RoundToInt(color.b * 255f), 0, 255);
            return (r << 16) | (g << 8) | b;
        }
    }
}
