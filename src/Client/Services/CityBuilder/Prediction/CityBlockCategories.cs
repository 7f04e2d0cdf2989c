using System;
using System.Collections.Generic;
using UnityEngine;

namespace VelteDor.Client.Services.CityBuilder.Prediction
{
    /// <summary>
    /// Maps the Block Library's category folders — the artist-facing taxonomy every block already
    /// carries — to the suggester's CityBuildRole. Folder NAMES, not enum names, are the contract
    /// here: adding a category means adding a folder and one line below.
    ///
    /// Anything unmapped, including an empty folder name, yields CityBuildRole.Unknown.
    /// </summary>
    public static class CityBlockCategories
    {
        /// <summary>
        /// Names must match in spelling and spacing, but not case: "floor &amp; roof" maps the same
        /// as "Floor &amp; Roof".
        /// </summary>
        private static readonly Dictionary<string, CityBuildRole> ByFolder =
            new Dictionary<string, CityBuildRole>(StringComparer.OrdinalIgnoreCase)
            {
                { "Floor & Roof", CityBuildRole.Floor },
                { "Platform", CityBuildRole.Platform },
                { "Underblock", CityBuildRole.Underblock },
                { "Border Wall", CityBuildRole.BorderWall },
                { "Interior Wall", CityBuildRole.InteriorWall },
                { "Fence", CityBuildRole.Fence },
                { "Doors", CityBuildRole.Door },
                { "Ramps & stairs", CityBuildRole.Ramp },
                { "Buildings", CityBuildRole.Building },
                { "Elevation", CityBuildRole.Elevation },
                { "Details", CityBuildRole.Detail },
            };

        public static CityBuildRole FromFolder(string folderName)
        {
            // The empty check comes first because TryGetValue throws on a null key.
            return !string.IsNullOrEmpty(folderName) && ByFolder.TryGetValue(folderName, out var role)
                ? role
                : CityBuildRole.Unknown;
        }
    }
}
