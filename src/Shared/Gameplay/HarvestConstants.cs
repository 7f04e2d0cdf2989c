using System;

namespace VelteDor.Shared.Gameplay;

/// <summary>
///     Server-authoritative harvest / alpha-pool constants.
/// </summary>
public static class HarvestConstants
{
    /// <summary>Default mining laser range in meters.</summary>
    public const float DefaultMiningRangeMeters = 500f;

    /// <summary>Default mining cone half-angle in degrees.</summary>
    public const float DefaultConeHalfAngleDeg = 18f;

    /// <summary>
    ///     Each transfer cycle yields <c>HarvestSpeed * 5 sec / 60 sec/min</c>
    ///     cubic metres.
    /// </summary>
    public const float TransferCycleSeconds = 5f;

    /// <summary>Per-cycle yield (m³) for a warehouse-resolved ship.</summary>
    public static float ComputeCycleYieldM3(float harvestSpeedM3PerMin)
    {
        // The 0.01 floor keeps a zero or negative speed from stalling harvesting; for example, 12
        // m³/min gives 12 * 5/60 = 1 m³ per cycle.
        return Math.Max(harvestSpeedM3PerMin, 0.01f) * (TransferCycleSeconds / 60f);
    }

    /// <summary>Nominal asteroid volume (m³) before scale multiplier.</summary>
    public const float AsteroidCapacityM3 = 100f;

    /// <summary>
    /// Respawn delay and tutorial lifetime are in seconds, so 300 is five minutes and 600 is ten.
    /// </summary>
    public const float AsteroidRespawnSeconds = 300f;

    /// <summary>
    /// This id is also listed among the beta material ids, so both checks accept it.
    /// </summary>
    public const int TutorialAsteroidMaterialDefinitionId = 18;

    public const int TutorialAsteroidStoneCapacity = 10;

    public const float TutorialAsteroidLifetimeSeconds = 600f;

    /// <summary>
    ///     DB <c>items.definition_id</c> values that beta asteroids can yield.
    /// </summary>
    public static readonly int[] BetaAsteroidMaterialDefinitionIds = new[]
    {
        18,
        19,
        20,
        24,
        25,
        26,
        30,
        31,
        32,
        36,
        37,
        38,
        42,
        43,
        44,
        48,
        49,
        50
    };

    /// <summary>
    /// Each listed id has an equal chance; an empty table yields 0, which IsBetaAsteroidMaterialId
    /// rejects.
    /// </summary>
    public static int PickBetaAsteroidMaterialId(Random random)
    {
        if (BetaAsteroidMaterialDefinitionIds.Length == 0)
            return 0;
        var idx = random.Next(BetaAsteroidMaterialDefinitionIds.Length);
        return BetaAsteroidMaterialDefinitionIds[idx];
    }

    public static bool IsBetaAsteroidMaterialId(int definitionId)
    {
        // Non-positive ids are rejected before the scan, which is a linear search over the table.
        if (definitionId <= 0) return false;
        for (var i = 0; i < BetaAsteroidMaterialDefinitionIds.Length; i++)
        {
            if (BetaAsteroidMaterialDefinitionIds[i] == definitionId)
                return true;
        }

        return false;
    }

    public static bool IsTutorialHarvestMaterialId(int definitionId)
    {
        return definitionId == TutorialAsteroidMaterialDefinitionId;
    }
}
