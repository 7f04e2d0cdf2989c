/*
 * Engine-free float vector arithmetic for the shared combat code. Normalized returns the zero
 * vector below a length of 1e-6, and AngleDeg depends on that: a zeroed input has length under 0.5
 * and yields 180 degrees, so a zero direction counts as pointing fully away.
 */
using System;

namespace VelteDor.Shared.Combat
{
    /// <summary>
    /// Engine-free vector for the shared combat rules.
    /// </summary>
    public struct CombatVec3
    {
        public float X;
        public float Y;
        public float Z;

        public CombatVec3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float Length => (float)Math.Sqrt(X * X + Y * Y + Z * Z);

        public static CombatVec3 operator -(CombatVec3 a, CombatVec3 b) => new CombatVec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static CombatVec3 operator +(CombatVec3 a, CombatVec3 b) => new CombatVec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static CombatVec3 operator *(CombatVec3 a, float s) => new CombatVec3(a.X * s, a.Y * s, a.Z * s);

        public static float Dot(CombatVec3 a, CombatVec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>The unit vector, or zero for a (near) zero vector.</summary>
        public CombatVec3 Normalized()
        {
            float length = Length;
            // The 1e-6 threshold avoids dividing by a near-zero length; default is (0, 0, 0).
            return length > 1e-6f ? this * (1f / length) : default;
        }

        /// <summary>Degrees between two directions; 180 when either is zero.</summary>
        public static float AngleDeg(CombatVec3 a, CombatVec3 b)
        {
            CombatVec3 na = a.Normalized();
            CombatVec3 nb = b.Normalized();
            // A normalized vector has length near 1 or exactly 0, so 0.5 reliably separates the
            // two cases.
            if (na.Length < 0.5f || nb.Length < 0.5f)
                return 180f;
            // Rounding can push the dot of two unit vectors just past ±1, where Acos gives NaN;
            // clamping keeps the result in 0 to 180, e.g. (1,0,0) and (0,1,0) give dot 0 and 90
            // degrees.
            float dot = Math.Clamp(Dot(na, nb), -1f, 1f);
            return (float)(Math.Acos(dot) * 180.0 / Math.PI);
        }
    }
}
