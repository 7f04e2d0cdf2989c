/*
 * Byte codes for entity kinds, held as constants rather than an enum, numbered 0 to 5.
 */
namespace VelteDor.Shared.Protocol
{
    public static class EntityTypes
    {
        public const byte Player = 0;
        public const byte Npc = 1;
        public const byte Poi = 2;
        public const byte Portal = 3;
        public const byte GmStructure = 4;
        public const byte GmSpawnedEntity = 5;
    }
}
