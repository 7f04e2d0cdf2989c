/*
 * Flat snapshot of a ship's stats tied to an account, with every property mapped to a camelCase
 * JSON name for System.Text.Json. Only StorageFree is computed. The rest are plain settable
 * values, so the type itself keeps no relation between current and max fields.
 */
using System;
using System.Text.Json.Serialization;

namespace VelteDor.Shared.Gameplay;

public class MasterStats
{
    [JsonPropertyName("accountId")]
    public Guid AccountId { get; set; }

    [JsonPropertyName("mass")]
    public float Mass { get; set; }

    [JsonPropertyName("thrust")]
    public float Thrust { get; set; }

    [JsonPropertyName("maxSpeed")]
    public float MaxSpeed { get; set; }

    [JsonPropertyName("structure")]
    public float Structure { get; set; }

    [JsonPropertyName("structureMax")]
    public float StructureMax { get; set; }

    [JsonPropertyName("shield")]
    public float Shield { get; set; }

    [JsonPropertyName("shieldMax")]
    public float ShieldMax { get; set; }

    [JsonPropertyName("resPem")]
    public float ResPem { get; set; }

    [JsonPropertyName("resKinetic")]
    public float ResKinetic { get; set; }

    [JsonPropertyName("resHeat")]
    public float ResHeat { get; set; }

    [JsonPropertyName("radiationCapacity")]
    public float RadiationCapacity { get; set; }

    [JsonPropertyName("maxEnergy")]
    public float MaxEnergy { get; set; }

    [JsonPropertyName("currentEnergy")]
    public float CurrentEnergy { get; set; }

    [JsonPropertyName("energyGeneration")]
    public float EnergyGeneration { get; set; }

    [JsonPropertyName("energyConsumption")]
    public float EnergyConsumption { get; set; }

    [JsonPropertyName("storageMax")]
    public float StorageMax { get; set; }

    [JsonPropertyName("storageUsed")]
    public float StorageUsed { get; set; }

    /// <summary>
    /// Derived on each read and clamped at zero, so StorageMax 50 with StorageUsed 60 gives 0
    /// rather than -10. Being get-only, it is written during serialization but never set during
    /// deserialization.
    /// </summary>
    [JsonPropertyName("storageFree")]
    public float StorageFree => Math.Max(0f, StorageMax - StorageUsed);

    [JsonPropertyName("harvestRate")]
    public float HarvestRate { get; set; }

    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "ship_stats" whenever no source is assigned.
    /// </summary>
    [JsonPropertyName("source")]
    public string Source { get; set; } = "ship_stats";
}
