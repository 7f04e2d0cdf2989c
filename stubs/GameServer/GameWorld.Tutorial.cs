// Stand-in for the game's servers: the sector's own loot boxes, which the new-player tutorial loots.
using System.Collections.Generic;

namespace VelteDor.Stubs.GameServer
{
    public sealed partial class GameWorld
    {
        /// <summary>The loot boxes placed from the data file, by entity id.</summary>
        private readonly Dictionary<int, LootBoxData> _seededLootBoxes = new Dictionary<int, LootBoxData>();

        /// <summary>An emptied box from the data file comes back full at once (each new pilot's tutorial loots one).</summary>
        private void RestockSeededLootBox(int emptiedId)
        {
            if (!_seededLootBoxes.Remove(emptiedId, out var seed)) return;
            var e = SpawnLootBox(V(seed.Position), 0, seed.Items);
            e.DespawnAtMs = 0;
            _seededLootBoxes[e.Id] = seed;
        }
    }
}
