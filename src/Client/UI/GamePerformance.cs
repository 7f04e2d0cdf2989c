namespace VelteDor.Client.UI
{
    /// <summary>
    /// Performance budget for the sector scene: how many asteroids are instantiated (nearest
    /// first) and how fast, the space dust particle count, and the asteroid visual scale base.
    /// </summary>
    public static class GamePerformance
    {
        /// <summary>The nearest this many asteroids of a field are instantiated; the rest are dropped.</summary>
        public static int MaxAsteroidInstances => 200;

        /// <summary>Asteroids instantiated per frame before the spawn routine yields.</summary>
        public static int AsteroidsPerSpawnFrame => 20;

        /// <summary>Dust motes around the camera (the SpaceDust inspector default).</summary>
        public static int DustParticleCount => 300;

        /// <summary>Server asteroid scale (0.625–5) times this gives the uniform local scale.</summary>
        public static float AsteroidBaseVisualScale => 50f;

        /// <summary>Asteroids get a Floater so they drift and spin once tugged.</summary>
        public static bool AsteroidFloatersEnabled => true;
    }
}
