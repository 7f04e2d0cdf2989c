/*
 * Caches, per player id, barrel exit offsets in ship-local space keyed by DNA module index, and
 * maps them back to world positions against a given ship transform. Apply writes a player's table,
 * the two lookups read it, and ClearPlayer drops it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    public class BarrelExitMarker : MonoBehaviour
    {
    }

    public static class BarrelExitStateCache
    {
        /// <summary>
        /// Static, so a player's offsets persist across ship objects until ClearPlayer removes
        /// them.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<byte, Vector3>> _offsetsByPlayer
            = new Dictionary<int, Dictionary<byte, Vector3>>();

        public static void Apply(int playerId, byte[] dnaIndices, float[] offsetsFromShip)
        {
            if (playerId <= 0 || dnaIndices == null || offsetsFromShip == null)
                return;

            // Offsets are x,y,z triples: index i reads offsetsFromShip[3i..3i+2], and surplus
            // floats are ignored. An empty or too-short input returns before the clear, leaving
            // earlier offsets in place.
            int count = dnaIndices.Length;
            if (count == 0 || offsetsFromShip.Length < count * 3)
                return;

            Dictionary<byte, Vector3> map;
            if (!_offsetsByPlayer.TryGetValue(playerId, out map))
            {
                map = new Dictionary<byte, Vector3>();
                _offsetsByPlayer[playerId] = map;
            }

            // Each accepted call replaces the whole table, and a repeated DNA index keeps its last
            // triple.
            map.Clear();
            for (int i = 0; i < count; i++)
            {
                int b = i * 3;
                map[dnaIndices[i]] = new Vector3(
                    offsetsFromShip[b],
                    offsetsFromShip[b + 1],
                    offsetsFromShip[b + 2]);
            }
        }

        public static bool TryResolveWorldPosition(
            int playerId,
            Transform shipTransform,
            byte dnaModuleIndex,
            out Vector3 worldPosition)
        {
            worldPosition = default;
            if (shipTransform == null)
                return false;

            Dictionary<byte, Vector3> map;
            if (_offsetsByPlayer.TryGetValue(playerId, out map)
                && map.TryGetValue(dnaModuleIndex, out Vector3 local))
            {
                // Offsets are local, so the result follows the ship's current position, rotation
                // and scale.
                worldPosition = shipTransform.TransformPoint(local);
                return true;
            }

            return false;
        }

        public static int GetBarrelWorldPositions(
            int playerId,
            Transform shipTransform,
            List<Vector3> results)
        {
            // Results are cleared first, so the count covers this player only, in dictionary
            // order.
            results.Clear();
            if (shipTransform == null)
                return 0;

            Dictionary<byte, Vector3> map;
            if (_offsetsByPlayer.TryGetValue(playerId, out map))
            {
                foreach (KeyValuePair<byte, Vector3> kvp in map)
                    results.Add(shipTransform.TransformPoint(kvp.Value));
            }

            return results.Count;
        }

        public static void ClearPlayer(int playerId)
        {
            _offsetsByPlayer.Remove(playerId);
        }
    }
}
