/*
 * Builds a seeded asteroid field: Generate draws points uniformly inside a sphere and rejects any
 * point too near an asteroid already placed. Each accepted point then gets a rotation, a weighted
 * scale from RollScale and a type. All randomness comes from one Random built from the seed, so
 * the same seed yields the same list as long as the order of draws stays unchanged.
 */
using System;
using System.Collections.Generic;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Gameplay;

public static class AsteroidGenerator
{
    private const int ASTEROID_COUNT = 500;
    private const float ASTEROID_MIN_DIST = 100f;
    private const float ASTEROID_WORLD_RADIUS = 4000f;

    private static readonly float[] SizeMultipliers = { 0.625f, 1.25f, 1.875f, 3.125f, 5f };
    private static readonly float[] SizeWeights = { 50f, 30f, 14f, 4f, 2f };

    /// <summary>
    /// Maps one draw in [0, 100) onto the cumulative weights 50, 80, 94, 98, 100, which sum to the
    /// roll range. For example, a roll of 85 passes 50 and 80, stops under 94 and returns 1.875.
    /// </summary>
    public static float RollScale(Random rnd)
    {
        double roll = rnd.NextDouble() * 100.0;
        double cumulative = 0;
        for (int i = 0; i < SizeWeights.Length; i++)
        {
            cumulative += SizeWeights[i];
            if (roll < cumulative)
                return SizeMultipliers[i];
        }

        return SizeMultipliers[SizeMultipliers.Length - 1];
    }

    public static List<AsteroidData> Generate(int seed)
    {
        var asteroids = new List<AsteroidData>();
        var rnd = new Random(seed);

        int attempts = 0;
        // Caps the loop at 5000 candidates, so a crowded field can end with fewer than 500
        // asteroids rather than looping on.
        const int MAX_ATTEMPTS = ASTEROID_COUNT * 10;

        while (asteroids.Count < ASTEROID_COUNT && attempts < MAX_ATTEMPTS)
        {
            attempts++;

            // Uniform-in-sphere sampling for position — cbrt() gives uniform radial volume distribution
            double u = rnd.NextDouble();
            double theta = rnd.NextDouble() * 2 * Math.PI;
            double phi = Math.Acos(2 * rnd.NextDouble() - 1);
            double r = Math.Pow(u, 1.0 / 3.0) * ASTEROID_WORLD_RADIUS;

            float x = (float)(r * Math.Sin(phi) * Math.Cos(theta));
            float y = (float)(r * Math.Sin(phi) * Math.Sin(theta));
            float z = (float)(r * Math.Cos(phi));

            var position = new Vec3f(x, y, z);

            // Compares squared distances against 100 squared (10000) to avoid a square root,
            // checking each candidate against every accepted asteroid.
            bool tooClose = false;
            foreach (var existing in asteroids)
            {
                var dx = existing.Position.X - position.X;
                var dy = existing.Position.Y - position.Y;
                var dz = existing.Position.Z - position.Z;
                var distSq = dx * dx + dy * dy + dz * dz;
                if (distSq < ASTEROID_MIN_DIST * ASTEROID_MIN_DIST)
                {
                    tooClose = true;
                    break;
                }
            }

            // A rejected candidate has already used three draws, and those draws are part of the
            // seeded sequence.
            if (tooClose) continue;

            // Deterministic order: Rotation first, then size, then TypeId.
            var rotation = new Quatf(
                (float)rnd.NextDouble(),
                (float)rnd.NextDouble(),
                (float)rnd.NextDouble(),
                (float)rnd.NextDouble());
            var scale = RollScale(rnd);
            var typeId = rnd.Next(0, 10);

            // Ids run 1..n in order of acceptance, with no gaps left by rejected candidates.
            var asteroid = new AsteroidData
            {
                Id = asteroids.Count + 1,
                Position = position,
                Rotation = rotation,
                Scale = scale,
                TypeId = typeId
            };

            asteroids.Add(asteroid);
        }

        return asteroids;
    }
}
