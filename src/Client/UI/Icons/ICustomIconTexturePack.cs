using UnityEngine;

namespace VelteDor.Client.UI.Icons
{
    /// <summary>
    /// External texture set that provides sprites by texture key.
    /// </summary>
    public interface ICustomIconTexturePack
    {
        /// <summary>Identifier of the pack.</summary>
        string PackId { get; }

        /// <summary>
        /// Returns false, with sprite left at its default, when the pack has no texture for the
        /// key.
        /// </summary>
        bool TryGetSprite(string textureKey, out Sprite sprite);
    }
}
