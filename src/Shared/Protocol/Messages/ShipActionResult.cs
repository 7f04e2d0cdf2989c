/*
 * Defines the server's reply to a ship action. It holds the RequestId, a Success flag with an
 * error code, and the acting ship's energy, structure, shield and heat after the action. It also
 * holds the target's id, state and damage taken, plus harvest and tutorial asteroid data. Three
 * computed flags marked IgnoreMember are not serialized, so receivers evaluate them from the
 * received fields.
 */
using MessagePack;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Combat;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class ShipActionResult
    {
        [Key(0)] public uint RequestId { get; set; }
        [Key(1)] public bool Success { get; set; }
        [Key(2)] public ShipActionError Error { get; set; }
        [Key(3)] public float EnergyCurrentMj { get; set; }
        [Key(4)] public float EnergyCapacityMj { get; set; }
        [Key(5)] public float StructureCurrent { get; set; }
        [Key(6)] public float StructureMax { get; set; }
        [Key(7)] public float ShieldCurrent { get; set; }
        [Key(8)] public float ShieldMax { get; set; }
        [Key(9)] public int TargetEntityId { get; set; }
        [Key(10)] public float DamageDealt { get; set; }
        [Key(11)] public float TargetStructureCurrent { get; set; }
        [Key(12)] public float TargetStructureMax { get; set; }
        [Key(13)] public float TargetShieldCurrent { get; set; }
        [Key(14)] public float TargetShieldMax { get; set; }
        [Key(15)] public bool TargetDestroyed { get; set; }
        [Key(16)] public string TargetDisplayName { get; set; } = string.Empty;
        [Key(17)] public float Current_Heat { get; set; }
        [Key(18)] public float Thermal_Capacity { get; set; }
        [Key(19)] public float Net_Heat_Rate { get; set; }
        [Key(20)] public ThermalState ThermalState { get; set; }
        /// <summary>
        /// A long millisecond value, wide enough for an absolute UTC timestamp.
        /// </summary>
        [Key(21)] public long HarvestRespawnUtcMs { get; set; }

        /// <summary>Tutorial-only authoritative asteroid respawn payload.</summary>
        [Key(22)] public AsteroidData TutorialAsteroidSpawn { get; set; }
        [Key(23)] public long TutorialAsteroidExpiresUtcMs { get; set; }

        /// <summary>Server-authored cluster mask for local tracer gating.</summary>
        [Key(24)] public uint WeaponHitMask { get; set; }
        /// <summary>
        /// Bytes, so both the fired count and the loaded rounds are capped at 255.
        /// </summary>
        [Key(25)] public byte WeaponFiredCount { get; set; }
        [Key(26)] public byte RoundsLoaded { get; set; }

        /// <summary>
        /// True only for a successful result with a positive target id and damage above zero; for
        /// example Success true, TargetEntityId 12 and DamageDealt 0 gives false.
        /// </summary>
        [IgnoreMember]
        public bool HasCombatHit => Success && TargetEntityId > 0 && DamageDealt > 0f;

        [IgnoreMember]
        public bool HasTutorialAsteroidSpawn => Success && TutorialAsteroidSpawn.Id == 501;

        /// <summary>
        /// Unlike HasCombatHit, this needs no positive id: the target id must pass
        /// AsteroidEntityIds.TryParseEntityId, whose parsed value is discarded, and damage must be
        /// above zero.
        /// </summary>
        [IgnoreMember]
        public bool HasHarvestHit => Success
            && AsteroidEntityIds.TryParseEntityId(TargetEntityId, out _)
            && DamageDealt > 0f;
    }
}
