using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Spawns controllable characters from Resources/Characters/&lt;characterId&gt;. The only
    /// characters are builder robots (e.g. "ER1"), so a spawned character always carries a
    /// <see cref="BuilderRobotController"/>, added when the prefab has none.
    /// </summary>
    public static class CharacterSpawner
    {
        private const string CharacterFolder = "Characters/";

        /// <summary>Returns null for a blank id or a missing prefab.</summary>
        public static GameObject Spawn(string characterId, Vector3 position, Quaternion rotation)
        {
            if (string.IsNullOrWhiteSpace(characterId))
                return null;

            var prefab = Resources.Load<GameObject>(CharacterFolder + characterId.Trim());
            if (prefab == null)
            {
                Debug.LogError($"[CharacterSpawner] No character prefab at Resources/{CharacterFolder}{characterId}.");
                return null;
            }

            GameObject character = Object.Instantiate(prefab, position, rotation);
            character.name = characterId.Trim();
            if (character.GetComponent<BuilderRobotController>() == null)
                character.AddComponent<BuilderRobotController>();
            return character;
        }
    }
}
