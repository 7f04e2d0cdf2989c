/*
 * Defines rocket messages: per-module magazine entries gathered into a state list, a request to
 * load a chosen ammo definition into a module, and launch and detonation records. Magazine entries
 * and load requests both name the module by its ModuleKey string. Launch and detonation records
 * share an int RocketId.
 */
using MessagePack;
using System.Collections.Generic;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class RocketMagazineEntry
    {
        /// <summary>Authoritative ship-DNA identity, e.g. "GHOST_2_var0". Stable across sector transitions.</summary>
        [Key(0)] public string ModuleKey { get; set; } = string.Empty;
        /// <summary>
        /// A byte, so the loaded round count ranges from 0 to 255.
        /// </summary>
        [Key(1)] public byte RoundsLoaded { get; set; }
        [Key(2)] public int AmmoDefinitionId { get; set; }
        /// <summary>
        /// A long millisecond value, wide enough to hold an absolute UTC timestamp.
        /// </summary>
        [Key(3)] public long ReloadEndsUtcMs { get; set; }
    }

    [MessagePackObject]
    public class LoadModuleAmmoRequest
    {
        [Key(0)] public string ModuleKey { get; set; } = string.Empty;
        [Key(1)] public int AmmoDefinitionId { get; set; }
    }

    [MessagePackObject]
    public class RocketMagazinesState
    {
        /// <summary>
        /// Starts as an empty list, so a state with no magazines is sent as an empty array rather
        /// than nil.
        /// </summary>
        [Key(0)] public List<RocketMagazineEntry> Magazines { get; set; } = new List<RocketMagazineEntry>();
    }

    [MessagePackObject]
    public class RocketLaunch
    {
        [Key(0)] public int RocketId { get; set; }
        [Key(1)] public int ShooterEntityId { get; set; }
        [Key(2)] public int TargetEntityId { get; set; }
        [Key(3)] public int AmmoDefinitionId { get; set; }
        [Key(4)] public Vec3f Origin { get; set; }
        [Key(5)] public Vec3f Forward { get; set; }
        [Key(6)] public float CruiseSpeed { get; set; }
        [Key(7)] public float LifetimeSeconds { get; set; }
        [Key(8)] public float BoostSpeed { get; set; }
    }

    [MessagePackObject]
    public class RocketDetonate
    {
        /// <summary>
        /// Same RocketId as the matching RocketLaunch, so a receiver can pair the detonation with
        /// its launch.
        /// </summary>
        [Key(0)] public int RocketId { get; set; }
        [Key(1)] public Vec3f Position { get; set; }
        [Key(2)] public float BlastRadius { get; set; }
        /// <summary>
        /// A single byte, so at most 256 distinct reason codes fit.
        /// </summary>
        [Key(3)] public byte Reason { get; set; }
    }
}
