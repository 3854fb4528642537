using UnityEngine;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// The geometry a computer pilot flies by: leading a target, turning toward a heading,
    /// reading an orbit and getting out of a bad one. Plain math in the play plane.
    /// </summary>
    public static class AiSteering
    {
        /// <summary>
        /// The aim, from the shooter, that meets a target moving at <paramref name="targetVelocity"/>
        /// with a shot of <paramref name="shotSpeed"/>; <paramref name="time"/> is the flight time.
        /// With no solution the shot goes straight at the target.
        /// </summary>
        public static Vector2 Intercept(Vector2 toTarget, Vector2 targetVelocity, float shotSpeed, out float time)
        {
            // |toTarget + v t| = s t, a quadratic in t.
            float a = Vector2.Dot(targetVelocity, targetVelocity) - shotSpeed * shotSpeed;
            float b = 2f * Vector2.Dot(toTarget, targetVelocity);
            float c = Vector2.Dot(toTarget, toTarget);
            time = -1f;
            if (Mathf.Abs(a) < 1e-6f)
            {
                if (b < 0f) time = -c / b;
            }
            else
            {
                float disc = b * b - 4f * a * c;
                if (disc >= 0f)
                {
                    float root = Mathf.Sqrt(disc);
                    float t1 = (-b - root) / (2f * a), t2 = (-b + root) / (2f * a);
                    float low = Mathf.Min(t1, t2), high = Mathf.Max(t1, t2);
                    time = low > 0f ? low : high;
                }
            }
            if (time <= 0f)
            {
                time = shotSpeed > 0f ? toTarget.magnitude / shotSpeed : float.PositiveInfinity;
                return toTarget;
            }
            return toTarget + targetVelocity * time;
        }

        /// <summary>The vector turned counter-clockwise by the given degrees.</summary>
        public static Vector2 Rotate(Vector2 v, float degrees)
        {
            float radians = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(radians), sin = Mathf.Sin(radians);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }

        /// <summary>Whether the segment from a to b passes within the radius of the centre.</summary>
        public static bool SegmentHitsCircle(Vector2 a, Vector2 b, Vector2 centre, float radius)
        {
            Vector2 ab = b - a;
            float lengthSqr = ab.sqrMagnitude;
            float t = lengthSqr > 0f ? Mathf.Clamp01(Vector2.Dot(centre - a, ab) / lengthSqr) : 0f;
            return (a + ab * t - centre).sqrMagnitude < radius * radius;
        }

        /// <summary>
        /// Turn input toward the wanted heading, full at <paramref name="fullTurnAngle"/> degrees
        /// off; positive is a right (clockwise) turn, as ShipController reads it.
        /// </summary>
        public static float TurnInput(Vector2 heading, Vector2 wanted, float fullTurnAngle)
        {
            float signed = Mathf.Atan2(heading.x * wanted.y - heading.y * wanted.x, Vector2.Dot(heading, wanted)) * Mathf.Rad2Deg;
            return Mathf.Clamp(-signed / Mathf.Max(fullTurnAngle, 0.01f), -1f, 1f);
        }

        /// <summary>
        /// The nearest two bodies come on their present courses; <paramref name="at"/> is when,
        /// negative when that moment has passed.
        /// </summary>
        public static float ClosestApproach(Vector2 relative, Vector2 relativeVelocity, out float at)
        {
            float speedSqr = relativeVelocity.sqrMagnitude;
            at = speedSqr > 1e-8f ? -Vector2.Dot(relative, relativeVelocity) / speedSqr : 0f;
            return (relative + relativeVelocity * Mathf.Max(0f, at)).magnitude;
        }

        /// <summary>The lowest distance from the planet's centre the present orbit reaches.</summary>
        public static float Periapsis(Vector2 relative, Vector2 velocity, float gravitationalParameter)
        {
            float r = relative.magnitude;
            if (gravitationalParameter <= 0f || r <= 0f) return r;
            float h = relative.x * velocity.y - relative.y * velocity.x;
            float energy = velocity.sqrMagnitude * 0.5f - gravitationalParameter / r;
            float e = Mathf.Sqrt(Mathf.Max(0f, 1f + 2f * energy * h * h / (gravitationalParameter * gravitationalParameter)));
            return h * h / (gravitationalParameter * (1f + e));
        }

        /// <summary>Halfway between straight up from the planet and the way the ship already goes round it.</summary>
        public static Vector2 EscapeDirection(Vector2 relative, Vector2 velocity)
        {
            Vector2 up = relative.normalized;
            Vector2 along = velocity - up * Vector2.Dot(velocity, up);
            if (along.sqrMagnitude < 1e-6f) along = new Vector2(-up.y, up.x);
            return (up + along.normalized).normalized;
        }
    }
}
