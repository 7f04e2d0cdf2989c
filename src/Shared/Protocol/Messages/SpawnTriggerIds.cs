/*
 * Holds string constants naming spawn triggers, each value matching its constant's name.
 */
namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>Well-known spawn trigger id values.</summary>
    public static class SpawnTriggerIds
    {
        public const string Shooting = "Shooting";
        public const string CityPresence = "CityPresence";
        public const string EntityDeath = "EntityDeath";
    }
}
