using VelteDor.Shared.Gameplay;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Key numbers are not in source order. Members keep their original numbers so the wire layout
    /// does not change when fields are grouped in the file.
    /// </summary>
    [MessagePackObject]
    public class EntityState
    {
        [Key(0)] public int EntityId { get; set; }
        /// <summary>
        /// EntityType is a single byte, so it can hold at most 256 distinct kinds.
        /// </summary>
        [Key(1)] public byte EntityType { get; set; }
        [Key(2)] public Vec3f Position { get; set; }
        [Key(3)] public Quatf Rotation { get; set; }
        [Key(4)] public Vec3f Velocity { get; set; }
        /// <summary>
        /// Hp and Shields are ushort, so each is limited to 0 to 65535.
        /// </summary>
        [Key(5)] public ushort Hp { get; set; }
        [Key(6)] public ushort Shields { get; set; }
        [Key(7)] public EntityFlags Flags { get; set; }

        [Key(8)] public float EnergyCurrentMj { get; set; }
        [Key(9)] public float EnergyCapacityMj { get; set; }

        /// <summary>Station / indestructible station: 0-100.</summary>
        [Key(10)] public float StructureCurrent { get; set; }
        /// <summary>
        /// For stations this pairs with StructureCurrent, which is a percentage from 0 to 100.
        /// </summary>
        [Key(11)] public float StructureMax { get; set; }
        /// <summary>Station / indestructible station: regen shield percent 0-100 (not N.O.V.A. HP).</summary>
        [Key(12)] public float ShieldCurrent { get; set; }
        [Key(13)] public float ShieldMax { get; set; }

        [Key(14)] public string StructurePrefabName { get; set; } = string.Empty;

        /// <summary>
        /// GM-only server-authored prefab template id for server entities
        /// such as spawned asteroids. Empty means the entity has no spawn-menu
        /// template and should not expose placeholder GM actions.
        /// </summary>
        [Key(26)] public string GmEntityTemplateId { get; set; } = string.Empty;

        /// <summary>
        /// GM-only server-authored shipByDNA input used when reloading a
        /// remote player ship in-place. Empty for non-ship entities.
        /// </summary>
        [Key(27)] public string GmEntityShipDna { get; set; } = string.Empty;

        /// <summary>
        /// GM-only server-authored display name for the current remote entity,
        /// such as a node name or asteroid name. Empty when the current sector
        /// runtime has no stable name for that entity.
        /// </summary>
        [Key(28)] public string GmEntityDisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Client-controlled remote player display name. v6 no longer
        /// recovers a GDK player id from a v8-era name suffix.
        /// </summary>
        [Key(29)] public string PlayerDisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Client-controlled faction display name. v6 no longer recovers a
        /// GDK faction id from a v8-era name suffix.
        /// </summary>
        [Key(30)] public string FactionDisplayName { get; set; } = string.Empty;

        /// <summary>
        /// This byte wraps after 255, so a receiver should treat a changed value as a new shot
        /// event, not compare sizes.
        /// </summary>
        [Key(15)] public byte WeaponFireSeq { get; set; }
        [Key(16)] public int FireTargetEntityId { get; set; }
        [Key(17)] public int FireAmmoDefId { get; set; }
        [Key(31)] public uint FireHitMask { get; set; }
        [Key(32)] public byte FireShotCount { get; set; }
        /// <summary>
        /// These parallel arrays are indexed by shot, so entry i of each array describes the same
        /// shot. They may be null when no fire event is sent.
        /// </summary>
        [Key(33)] public int[] FireEventTargetIds { get; set; }
        [Key(34)] public int[] FireEventAmmoIds { get; set; }
        [Key(35)] public uint[] FireEventHitMasks { get; set; }
        // Jagged shot groups flattened for MessagePack compatibility:
        // counts[i] is the number of module indices in shot i; flat contains
        // those indices in order across all shots.
        [Key(36)] public int[] FireEventModuleIndexCounts { get; set; }
        /// <summary>
        /// Example: counts {2,1} with flat {4,7,3} means shot 0 used modules 4 and 7, and shot 1
        /// used module 3.
        /// </summary>
        [Key(37)] public int[] FireEventModuleIndicesFlat { get; set; }

        /// <summary>
        /// Legacy thermal statistics (pre-Part 11f).
        /// External Station entities (player-buildable structures) carry
        /// these as 0 / ThermalState.Normal — the server still tracks
        /// thermal capacity for the owner's HUD readouts but those fields
        /// have no current consumer on the client.
        /// </summary>
        [Key(18)] public float Current_Heat { get; set; }
        [Key(19)] public float Thermal_Capacity { get; set; }
        [Key(20)] public VelteDor.Shared.Gameplay.ThermalState ThermalState { get; set; }
        [Key(21)] public float Net_Heat_Rate { get; set; }

        [Key(22)] public float CurrentRadiation { get; set; }
        [Key(23)] public float RadiationCapacity { get; set; }

        /// <summary>Owner name for Structure entities.</summary>
        [Key(38)] public string StructureOwnerName { get; set; } = string.Empty;

        /// <summary>
        /// The loot box fields come after the radiation fields in the file but keep keys 24 and 25.
        /// </summary>
        [Key(24)] public int LootBoxOwnerPlayerId { get; set; }
        [Key(25)] public byte LootBoxAccessState { get; set; }
    }
}
