using System;
using UnityEngine;
using VelteDor.Client.Gameplay;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Holds the profile of the local player's ship (modules, stats, capabilities) for the ship
    /// panels. NetClient refreshes it when the server confirms a DNA, sends new ship stats or
    /// rebuilds the ship after a reconstruct; logout drops it.
    /// </summary>
    public sealed class ShipProfileService
    {
        private static ShipProfileService _instance;

        /// <summary>Null until the first Refresh, and again after logout.</summary>
        public ShipProfileSnapshot Current { get; private set; }

        /// <summary>Raised after every Refresh and when the profile is cleared.</summary>
        public event Action Changed;

        public static ShipProfileService Ensure()
        {
            return _instance ??= new ShipProfileService();
        }

        /// <summary>Rebuilds the snapshot from the local ship's current DNA and its CombatLogic.</summary>
        public void Refresh()
        {
            ShipController ship = LocalShipUtility.ResolveLocalShipController();
            if (ship == null)
            {
                Debug.Log("[ShipProfileService] No local ship yet; profile not refreshed.");
                return;
            }

            Current = ShipProfileSnapshot.BuildForLiveShip(ship.CurrentDNA, ship.GetComponent<CombatLogic>());
            Changed?.Invoke();
        }

        public static void ClearForLogout()
        {
            if (_instance == null)
                return;

            _instance.Current = null;
            _instance.Changed?.Invoke();
        }
    }
}
