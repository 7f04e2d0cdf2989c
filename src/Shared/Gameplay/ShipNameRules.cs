/*
 * Validates and normalizes ship names: at most 30 characters, from a fixed character set, with
 * runs of spaces collapsed. It also builds the default starter name by stripping disallowed
 * characters from the player name and shortening the player part if the result would be too long.
 */
using System;
using System.Text;

namespace VelteDor.Shared.Gameplay;

public static class ShipNameRules
{
    public const int MaxLength = 30;

    /// <summary>Appended after the player name: <c>{Player}'s New ship</c>.</summary>
    public const string DefaultNewShipSuffix = "'s New ship";

    /// <summary>
    /// Default blueprint name for server-created starter ships.
    /// </summary>
    public static string BuildDefaultNewShipName(string? playerDisplayName)
    {
        var owner = SanitizeOwnerFragment(playerDisplayName);
        if (string.IsNullOrEmpty(owner))
            owner = "Player";

        if (TryNormalize(owner + DefaultNewShipSuffix, out var withSuffix))
            return withSuffix;

        // The suffix is 11 characters, which leaves 19 for the owner. For example, a 25-character
        // name is cut to 19, so the whole name is exactly 30.
        var maxOwner = MaxLength - DefaultNewShipSuffix.Length;
        if (maxOwner < 1)
            return "New ship";

        if (owner.Length > maxOwner)
            owner = owner.Substring(0, maxOwner);

        if (!TryNormalize(owner + DefaultNewShipSuffix, out var fallback))
            return "New ship";

        return fallback;
    }

    private static string SanitizeOwnerFragment(string? playerDisplayName)
    {
        if (string.IsNullOrWhiteSpace(playerDisplayName))
            return string.Empty;

        var sb = new StringBuilder();
        var trimmed = playerDisplayName.Trim();
        for (var i = 0; i < trimmed.Length; i++)
        {
            var ch = trimmed[i];
            if (IsAllowedChar(ch))
                sb.Append(ch);
        }

        // Trims again because removing characters can expose leading or trailing spaces.
        return sb.ToString().Trim();
    }

    public static bool TryNormalize(string input, out string normalized)
    {
        return TryNormalize(input, out normalized, out _);
    }

    public static bool TryNormalize(string input, out string normalized, out string error)
    {
        normalized = string.Empty;
        error = string.Empty;

        // Blank input succeeds with an empty name and no error, so callers decide whether an empty
        // name is acceptable.
        if (string.IsNullOrWhiteSpace(input))
            return true;

        var trimmed = input.Trim();
        // The length limit is applied before spaces are collapsed. "a", then 30 spaces, then "b"
        // fails, even though it would normalize to "a b".
        if (trimmed.Length > MaxLength)
        {
            error = $"Ship name must be {MaxLength} characters or fewer.";
            return false;
        }

        var sb = new StringBuilder(trimmed.Length);
        var lastWasSpace = false;
        for (var i = 0; i < trimmed.Length; i++)
        {
            var ch = trimmed[i];
            if (!IsAllowedChar(ch))
            {
                error = "Ship name may only use letters, numbers, spaces, and .-+/*|_'";
                return false;
            }

            // Each run of spaces becomes a single space, so "Red   Fox" becomes "Red Fox".
            if (ch == ' ')
            {
                if (!lastWasSpace)
                    sb.Append(ch);

                lastWasSpace = true;
                continue;
            }

            sb.Append(ch);
            lastWasSpace = false;
        }

        normalized = sb.ToString();
        return true;
    }

    public static bool IsAllowedChar(char c)
    {
        // char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII. Tabs and other
        // whitespace besides the plain space are rejected.
        return char.IsLetterOrDigit(c)
               || c is ' ' or '.' or '-' or '+' or '/' or '*' or '|' or '_' or '\'';
    }
}
