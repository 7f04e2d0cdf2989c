using UnityEngine;
using VelteDor.Client.Gameplay;
using VelteDor.Client.UI.Icons;

namespace VelteDor.Client.Services.CityBuilder
{
    /// <summary>
    /// Radar contact of a rendered city: an EntityInfo with the structure icon, named after the
    /// city and its owner.
    /// </summary>
    public class CityRadarContact : MonoBehaviour
    {
        public string CityName { get; private set; } = string.Empty;
        public string OwnerName { get; private set; } = string.Empty;

        public void SetCityName(string cityName, string ownerName)
        {
            CityName = cityName ?? string.Empty;
            OwnerName = ownerName ?? string.Empty;

            var info = GetComponent<EntityInfo>();
            if (info == null)
                info = gameObject.AddComponent<EntityInfo>();
            info.RadarIconKey = FaIconKeys.UiRadarStructure;

            string label = string.IsNullOrWhiteSpace(CityName) ? "City" : CityName;
            if (!string.IsNullOrWhiteSpace(OwnerName))
                label += $" ({OwnerName})";
            info.SetContactDisplayName(label);
        }
    }
}
