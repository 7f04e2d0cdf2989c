using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>Local mirror of a GM-spawned structure that exists on the game server.</summary>
    public class GmStructureEntityView : MonoBehaviour
    {
        public int ServerEntityId;
        public string PrefabName;
        /// <summary>
        /// Holds whatever the server sends; nothing shown reads this value.
        /// </summary>
        public byte LootBoxAccessState;
    }
}
