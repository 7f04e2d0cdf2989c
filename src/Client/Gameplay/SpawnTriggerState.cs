/*
 * Keeps one shared, case-insensitive map from trimmed trigger ids to expiry times in UTC Unix
 * milliseconds. Callers can mark a trigger active, test whether it is still active, and remove
 * entries that have lapsed. Every mark, and every prune that removes something, raises Changed so
 * listeners can refresh. Lapsed entries stay in the map until PruneExpired runs, and Snapshot runs
 * it first.
 */
using System;
using System.Collections.Generic;

namespace VelteDor.Client.Gameplay
{
    public static class SpawnTriggerState
    {
        public const int DefaultIndicatorSeconds = 60;

        private static readonly Dictionary<string, long> ActiveUntilUtcMs = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        public static event Action Changed;

        public static void MarkActive(string triggerId, long activeUntilUtcMs)
        {
            if (string.IsNullOrWhiteSpace(triggerId))
            {
                return;
            }

            string key = triggerId.Trim();
            // A stored expiry is only ever moved later, never shortened, yet Changed still fires
            // when the stored value is kept.
            if (!ActiveUntilUtcMs.TryGetValue(key, out long current) || activeUntilUtcMs > current)
            {
                ActiveUntilUtcMs[key] = activeUntilUtcMs;
            }

            Changed?.Invoke();
        }

        public static void MarkActiveForSeconds(string triggerId, int durationSeconds)
        {
            if (durationSeconds <= 0)
            {
                return;
            }

            // For example, 60 seconds becomes the current time plus 60,000 ms.
            long expiresAt = DateTimeOffset.UtcNow.AddSeconds(durationSeconds).ToUnixTimeMilliseconds();
            MarkActive(triggerId, expiresAt);
        }

        public static bool IsActive(string triggerId)
        {
            if (string.IsNullOrWhiteSpace(triggerId))
            {
                return false;
            }

            if (!ActiveUntilUtcMs.TryGetValue(triggerId.Trim(), out long expiresAt))
            {
                return false;
            }

            // The expiry is exclusive: at exactly expiresAt the trigger counts as inactive, which
            // matches the <= check in PruneExpired.
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < expiresAt;
        }

        public static IReadOnlyDictionary<string, long> Snapshot()
        {
            PruneExpired();
            // Returns the live map itself, not a copy.
            return ActiveUntilUtcMs;
        }

        public static void PruneExpired()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The list is allocated only once an expired entry turns up, and keys are removed in a
            // second pass.
            List<string> expired = null;
            foreach (KeyValuePair<string, long> entry in ActiveUntilUtcMs)
            {
                if (entry.Value <= now)
                {
                    expired ??= new List<string>();
                    expired.Add(entry.Key);
                }
            }

            if (expired == null || expired.Count == 0)
            {
                return;
            }

            foreach (string key in expired)
            {
                ActiveUntilUtcMs.Remove(key);
            }

            Changed?.Invoke();
        }
    }
}
