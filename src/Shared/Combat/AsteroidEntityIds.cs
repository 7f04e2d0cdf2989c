namespace VelteDor.Shared.Combat
{
    /// <summary>
    /// Asteroids share the combat entity id space with negative ids: asteroid 1 is entity -1.
    /// </summary>
    public static class AsteroidEntityIds
    {
        public static int ToEntityId(int asteroidId) => -asteroidId;

        public static bool TryParseEntityId(int entityId, out int asteroidId)
        {
            asteroidId = entityId < 0 ? -entityId : 0;
            return entityId < 0;
        }
    }
}
