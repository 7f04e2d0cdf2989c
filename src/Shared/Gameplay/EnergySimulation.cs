namespace VelteDor.Shared.Gameplay
{
    public static class EnergySimulation
    {
        /// <summary>
        /// Game time step for fixed energy drain (seconds).
        /// </summary>
        public const float DrainIntervalSeconds = 1.0f;
    }
}
