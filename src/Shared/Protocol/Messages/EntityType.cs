namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Byte codes of EntityState.EntityType as the client's trackers name them. Structure is the
    /// structure entity that carries StructurePrefabName and StructureOwnerName (EntityTypes.GmStructure).
    /// </summary>
    public static class EntityType
    {
        public const byte Player = EntityTypes.Player;
        public const byte Npc = EntityTypes.Npc;
        public const byte Structure = EntityTypes.GmStructure;
        public const byte GmStructure = EntityTypes.GmStructure;
        public const byte Debris = 6;
    }
}
