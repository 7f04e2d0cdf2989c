using System;

namespace VelteDor.Shared.Combat
{
    /// <summary>
    /// Rocket flight shared by client and server: straight out at boost speed while the boost timer
    /// runs, then homing on the target at cruise speed, turning at most TurnRateDegPerSec.
    /// </summary>
    public static class RocketFlight
    {
        public const float TurnRateDegPerSec = 180f;

        public static bool IsBoosting(float boostRemaining) => boostRemaining > 0f;

        public static void Step(ref CombatVec3 position, ref CombatVec3 direction, ref float boostTimer, ref float speed,
            CombatVec3 target, float cruiseSpeed, float boostSpeed, float dt)
        {
            if (dt <= 0f)
                return;

            if (IsBoosting(boostTimer))
            {
                boostTimer = Math.Max(0f, boostTimer - dt);
                speed = boostSpeed;
            }
            else
            {
                speed = cruiseSpeed;
                CombatVec3 toTarget = (target - position).Normalized();
                if (toTarget.Length > 0.5f)
                {
                    float angle = CombatVec3.AngleDeg(direction, toTarget);
                    float maxTurn = TurnRateDegPerSec * dt;
                    float t = angle <= maxTurn || angle <= 0f ? 1f : maxTurn / angle;
                    CombatVec3 turned = (direction * (1f - t) + toTarget * t).Normalized();
                    direction = turned.Length > 0.5f ? turned : toTarget;
                }
            }

            position = position + direction.Normalized() * (speed * dt);
        }
    }
}
