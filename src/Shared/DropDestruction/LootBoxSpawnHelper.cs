using System;
using VelteDor.Shared.Protocol;

namespace VelteDor.Shared.DropDestruction
{
    /// <summary>
    /// Pure math for the death-drop loot box's spawn offset. No I/O, no Unity.
    /// </summary>
    public static class LootBoxSpawnHelper
    {
        /// <summary>
        /// Computes a position at a uniform-random point on a sphere of radius
        /// <paramref name="distanceMeters"/> centered at <paramref name="destroyedPosition"/>.
        /// Uses the azimuth + cos(elevation) formulation so samples are uniform on the
        /// sphere's surface (a naive (theta, phi) sample would crowd poles).
        /// Returns <paramref name="destroyedPosition"/> unchanged when distance &lt;= 0.
        /// </summary>
        public static Vec3f ComputeSpawnPosition(Vec3f destroyedPosition, float distanceMeters, Random rng)
        {
            if (distanceMeters <= 0f)
            {
                return destroyedPosition;
            }

            double u = rng.NextDouble();
            double v = rng.NextDouble();
            double theta = 2.0 * Math.PI * u;
            // Taking acos of a uniform value in -1 to 1 makes cos(phi) uniform, which spreads
            // points evenly over the sphere's area.
            double phi = Math.Acos(2.0 * v - 1.0);

            float sinPhi = (float)Math.Sin(phi);
            float dx = sinPhi * (float)Math.Cos(theta) * distanceMeters;
            // Y is the polar axis, so dy is the vertical component of the offset.
            float dy = (float)Math.Cos(phi) * distanceMeters;
            float dz = sinPhi * (float)Math.Sin(theta) * distanceMeters;

            return new Vec3f(destroyedPosition.X + dx, destroyedPosition.Y + dy, destroyedPosition.Z + dz);
        }
    }
}
