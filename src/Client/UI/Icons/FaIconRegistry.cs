/*
 * Maps logical icon keys to SVG resource paths, checking an optional FaIconCatalog asset first and
 * a fixed built-in table second. The catalog is loaded from Resources once, on the first
 * TryResolve or HasMapping call. Both lookups ignore key case and surrounding whitespace.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VelteDor.Client.UI.Icons
{
    /// <summary>Resolves logical icon keys to Font Awesome Solid SVG assets (Resources path, no extension).</summary>
    public static class FaIconRegistry
    {
        public const string CatalogResourcePath = "FontAwesome/FaIconCatalog";

        private static FaIconCatalog _catalog;
        /// <summary>
        /// Set before the load attempt, so a missing catalog is not searched for again. Nothing
        /// here resets it, so _catalog stays null for the rest of the process.
        /// </summary>
        private static bool _initialized;

        private static readonly Dictionary<string, string> BuiltInSvgPaths = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { FaIconKeys.UiHangar, "FontAwesome/svg/solid/warehouse-solid-full" },
            { FaIconKeys.UiStorage, "FontAwesome/svg/solid/box-open-solid-full" },
            { FaIconKeys.UiCrafting, "FontAwesome/svg/solid/hammer" },
            { FaIconKeys.UiStore, "FontAwesome/svg/solid/store" },
            { FaIconKeys.UiRadar, "FontAwesome/svg/solid/satellite-dish-solid-full" },
            { FaIconKeys.UiRadarShip, "FontAwesome/svg/solid/shuttle-space-solid-full" },
            { FaIconKeys.UiRadarStructure, "FontAwesome/svg/solid/landmark-dome-solid-full" },
            { FaIconKeys.UiRadarAsteroid, "UI/icon_asteroid" },
            { FaIconKeys.UiRadarLootBox, "FontAwesome/svg/solid/box-solid-full" },
            { FaIconKeys.UiRadarPracticeTarget, "FontAwesome/svg/solid/mobile-retro-solid-full" },
            { FaIconKeys.UiMenu, "FontAwesome/svg/solid/bars-solid-full" },
            { FaIconKeys.UiSocial, "FontAwesome/svg/solid/award-solid-full" },
            { FaIconKeys.UiRepair, "FontAwesome/svg/solid/screwdriver-wrench" },
            { FaIconKeys.SampleUser, "FontAwesome/svg/solid/user" },
            { FaIconKeys.HudThrust, "FontAwesome/svg/solid/gauge-solid-full" },
            { FaIconKeys.HudCruise, "FontAwesome/svg/solid/life-ring-regular-full" },
        };

        public static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            _catalog = Resources.Load<FaIconCatalog>(CatalogResourcePath);
            if (_catalog == null)
            {
                Debug.Log("[FaIconRegistry] No FaIconCatalog asset found; using built-in Font Awesome mappings where available.");
            }
        }

        public static bool TryResolve(string key, out string svgResourcePath)
        {
            Initialize();
            svgResourcePath = string.Empty;

            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            string trimmed = key.Trim();
            // A catalog entry overrides a built-in mapping with the same key. For example,
            // "ui.store" resolves to the built-in store path unless the catalog maps it elsewhere.
            if (_catalog != null && _catalog.TryGetSvgResourcePath(trimmed, out svgResourcePath))
            {
                return true;
            }

            // Keys such as UiInventory, UiEnergy and UiTrading have no entry in this table and
            // resolve only through the catalog.
            return BuiltInSvgPaths.TryGetValue(trimmed, out svgResourcePath);
        }

        public static bool HasMapping(string key)
        {
            return TryResolve(key, out _);
        }
    }
}
