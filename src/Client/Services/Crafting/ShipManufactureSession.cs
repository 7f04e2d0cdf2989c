using System;

namespace VelteDor.Client.Services.Crafting
{
    /// <summary>
    /// Local tracking of the one ship being manufactured from a blueprint: its name, the server's
    /// ready time and the phase. The server is authoritative; Restore applies its report.
    /// </summary>
    public static class ShipManufactureSession
    {
        public static event Action OnChanged;

        public static ShipManufactureTrackPhase Phase { get; private set; } = ShipManufactureTrackPhase.None;
        public static string ShipName { get; private set; } = string.Empty;
        public static long ReadyAtUtcTicks { get; private set; }
        public static string FailureMessage { get; private set; } = string.Empty;

        /// <summary>A tracked build in any phase, including a failed one still waiting to be dismissed.</summary>
        public static bool HasPendingManufacture => Phase != ShipManufactureTrackPhase.None;

        /// <summary>A build that is still running (not failed).</summary>
        public static bool IsActive => Phase == ShipManufactureTrackPhase.Preparing
            || Phase == ShipManufactureTrackPhase.Countdown
            || Phase == ShipManufactureTrackPhase.Building;

        /// <summary>The build request has been sent and the server has not answered yet.</summary>
        public static void BeginPreparing(string shipName)
        {
            ShipName = shipName ?? string.Empty;
            ReadyAtUtcTicks = 0;
            FailureMessage = string.Empty;
            Phase = ShipManufactureTrackPhase.Preparing;
            OnChanged?.Invoke();
        }

        /// <summary>
        /// Applies the server's session report. The phase text is the enum name (any case); an
        /// unknown text counts as Countdown while the ready time lies ahead, Building after it.
        /// </summary>
        public static void Restore(string shipName, long readyAtUtcTicks, string phase, string failureMessage)
        {
            ShipName = shipName ?? string.Empty;
            ReadyAtUtcTicks = readyAtUtcTicks;
            FailureMessage = failureMessage ?? string.Empty;
            if (!Enum.TryParse(phase, true, out ShipManufactureTrackPhase parsed) || parsed == ShipManufactureTrackPhase.None)
                parsed = readyAtUtcTicks > DateTime.UtcNow.Ticks ? ShipManufactureTrackPhase.Countdown : ShipManufactureTrackPhase.Building;
            Phase = parsed;
            OnChanged?.Invoke();
        }

        public static void Fail(string failureMessage)
        {
            FailureMessage = failureMessage ?? string.Empty;
            Phase = ShipManufactureTrackPhase.Failed;
            OnChanged?.Invoke();
        }

        /// <summary>The countdown ran out: the ship is now assembled on the server.</summary>
        public static void BeginBuilding()
        {
            if (Phase == ShipManufactureTrackPhase.Building)
                return;
            Phase = ShipManufactureTrackPhase.Building;
            OnChanged?.Invoke();
        }

        public static void Clear()
        {
            bool had = HasPendingManufacture;
            Phase = ShipManufactureTrackPhase.None;
            ShipName = string.Empty;
            ReadyAtUtcTicks = 0;
            FailureMessage = string.Empty;
            if (had)
                OnChanged?.Invoke();
        }

        /// <summary>Milliseconds until the ready time; never below zero.</summary>
        public static long GetRemainingMs()
        {
            long remainingTicks = ReadyAtUtcTicks - DateTime.UtcNow.Ticks;
            return remainingTicks > 0 ? remainingTicks / TimeSpan.TicksPerMillisecond : 0L;
        }

        /// <summary>Short status for the My Ships row, e.g. "02:15" during the countdown.</summary>
        public static string GetPendingRowStatusText()
        {
            switch (Phase)
            {
                case ShipManufactureTrackPhase.Preparing:
                    return "Preparing…";
                case ShipManufactureTrackPhase.Countdown:
                    long totalSeconds = (GetRemainingMs() + 999) / 1000;
                    return totalSeconds >= 3600
                        ? $"{totalSeconds / 3600}:{totalSeconds / 60 % 60:00}:{totalSeconds % 60:00}"
                        : $"{totalSeconds / 60:00}:{totalSeconds % 60:00}";
                case ShipManufactureTrackPhase.Building:
                    return "Building…";
                case ShipManufactureTrackPhase.Failed:
                    return string.IsNullOrEmpty(FailureMessage) ? "Failed" : FailureMessage;
                default:
                    return string.Empty;
            }
        }

        /// <summary>One line for the crafting window while a ship is manufactured.</summary>
        public static string GetStatusLine()
        {
            if (!HasPendingManufacture)
                return string.Empty;
            string name = string.IsNullOrWhiteSpace(ShipName) ? "New Ship" : ShipName;
            return $"Manufacturing {name}: {GetPendingRowStatusText()}";
        }
    }
}
