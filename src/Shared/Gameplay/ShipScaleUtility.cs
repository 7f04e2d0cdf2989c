/*
 * Converts ship scale classes to and from short text codes, picks a default class for a frame name
 * and maps each class to a visual multiplier.
 */
using System;

namespace VelteDor.Shared.Gameplay;

public static class ShipScaleUtility
{
    public const string MetaPrefix = "~s:";

    public static ShipScaleClass DefaultScale => ShipScaleClass.S;

    public static string ToCode(ShipScaleClass scale)
    {
        // Unknown enum values fall back to "S", the same as DefaultScale.
        return scale switch
        {
            ShipScaleClass.S => "S",
            ShipScaleClass.M => "M",
            ShipScaleClass.L => "L",
            ShipScaleClass.XL => "XL",
            ShipScaleClass.XXL => "XXL",
            _ => "S",
        };
    }

    /// <summary>
    /// Parsing ignores case after trimming, so " xl" parses as XL. On failure, the output is still
    /// S.
    /// </summary>
    public static bool TryParse(string? code, out ShipScaleClass scale)
    {
        scale = DefaultScale;
        if (string.IsNullOrWhiteSpace(code))
            return false;

        switch (code.Trim().ToUpperInvariant())
        {
            case "S":
                scale = ShipScaleClass.S;
                return true;
            case "M":
                scale = ShipScaleClass.M;
                return true;
            case "L":
                scale = ShipScaleClass.L;
                return true;
            case "XL":
                scale = ShipScaleClass.XL;
                return true;
            case "XXL":
                scale = ShipScaleClass.XXL;
                return true;
            default:
                return false;
        }
    }

    public static ShipScaleClass GetDefaultForFrame(string? frameName)
    {
        // Only the exact, case-sensitive name "Shuttle One" gets S. Every other name, including
        // null, gets M, unlike DefaultScale.
        if (string.Equals(frameName?.Trim(), "Shuttle One", StringComparison.Ordinal))
            return ShipScaleClass.S;

        return ShipScaleClass.M;
    }

    public static float GetVisualMultiplier(ShipScaleClass scale)
    {
        // These multipliers match ModuleVisualSizeUtility.GetVisualMultiplier for sizes 1 to 5.
        return scale switch
        {
            ShipScaleClass.S => 1.00f,
            ShipScaleClass.M => 1.25f,
            ShipScaleClass.L => 1.50f,
            ShipScaleClass.XL => 2.00f,
            ShipScaleClass.XXL => 2.50f,
            _ => 1f,
        };
    }
}
