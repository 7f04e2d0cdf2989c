/*
 * Normalizes a module size to 1–5 and maps it to multipliers. Each getter falls back to size 1
 * when normalization fails.
 */
namespace VelteDor.Shared.Gameplay;

/// <summary>
/// Module visual scale (1–5).
/// </summary>
public static class ModuleVisualSizeUtility
{
    public const int MinSize = 1;
    public const int MaxSize = 5;

    public static bool TryNormalize(int size, out int normalized)
    {
        // Zero or negative sizes become 1. Values above 5, such as 7, are kept as given and fail.
        normalized = size <= 0 ? 1 : size;
        if (normalized < MinSize || normalized > MaxSize)
            return false;
        return true;
    }

    public static float GetVisualMultiplier(int size)
    {
        if (!TryNormalize(size, out var s))
            s = 1;
        return s switch
        {
            1 => 1f,
            2 => 1.25f,
            3 => 1.5f,
            4 => 2f,
            5 => 2.5f,
            _ => 1f,
        };
    }

    /// <summary>
    /// Structural size multiplier: 1.0 at size 1, plus 0.25 per size step.
    /// </summary>
    public static float GetStructuralSizeMultiplier(int size)
    {
        if (!TryNormalize(size, out var s))
            s = 1;
        // Size 4 gives 1.75 here, whereas the visual multiplier for size 4 is 2.
        return 1f + (s - 1) * 0.25f;
    }

    public static int GetInstallCostMultiplier(int size)
    {
        if (!TryNormalize(size, out var s))
            s = 1;
        return s;
    }
}
