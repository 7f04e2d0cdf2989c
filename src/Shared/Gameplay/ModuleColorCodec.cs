using System.Globalization;

namespace VelteDor.Shared.Gameplay;

/// <summary>
/// Per-module slot colors on <see cref="ShipModuleData"/> and DB columns.
/// RGB is 0–0xFFFFFF; <see cref="Unset"/> means chain inherits from the prior slot.
/// </summary>
public static class ModuleColorCodec
{
    /// <summary>
    /// Any negative value counts as unset through IsSet, not just -1.
    /// </summary>
    public const int Unset = -1;

    public static bool TryParseHex(string? hex, out int rgb)
    {
        // On failure, rgb is left as Unset, so callers can use it directly.
        rgb = Unset;
        if (string.IsNullOrWhiteSpace(hex))
            return false;

        var s = hex.Trim();
        if (s.StartsWith("#", System.StringComparison.Ordinal))
            s = s[1..];

        // Only the six-digit form is accepted; "#FFF" and "FFFFFFFF" both fail.
        if (s.Length != 6)
            return false;

        if (!int.TryParse(
                s,
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out var value))
            return false;

        // The mask drops anything above 24 bits, so the result is always 0 to 0xFFFFFF.
        rgb = value & 0x00FFFFFF;
        return true;
    }

    public static string ToHex(int rgb)
    {
        // Masking first turns Unset (-1) into "FFFFFF" instead of an eight-digit string, so
        // callers must check IsSet before writing hex.
        rgb &= 0x00FFFFFF;
        return rgb.ToString("X6", CultureInfo.InvariantCulture);
    }

    public static bool IsSet(int rgb) => rgb >= 0;

    /// <summary>
    /// You cannot set secondary or accent without a primary chain start, and you cannot set
    /// accent without secondary.
    /// </summary>
    public static bool TryValidateColorChain(int primary, int secondary, int accent, out string error)
    {
        error = string.Empty;
        if (!IsSet(primary))
        {
            if (IsSet(secondary) || IsSet(accent))
            {
                error = "Invalid module color order.";
                return false;
            }
        }

        // Secondary-then-accent order is checked independently of primary, so unset primary with
        // set secondary is already caught above.
        if (!IsSet(secondary) && IsSet(accent))
        {
            error = "Invalid module color order.";
            return false;
        }

        return true;
    }
}
