/*
 * Helpers for smoothing networked effect motion between updates. Interval clamps the update
 * spacing, Fraction turns the time since receipt into a 0–1 blend weight, and Component and
 * Rotation blend positions and quaternions by that weight.
 */
using System;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal static class EffectInterpolation
    {
        /// <summary>
        /// Clamps to 0.025–0.2 seconds, and non-finite input falls back to 0.05.
        /// </summary>
        internal static float Interval(float elapsed)
        {
            return float.IsNaN(elapsed) || float.IsInfinity(elapsed)
                ? 0.05f
                : Math.Max(0.025f, Math.Min(0.2f, elapsed));
        }

        /// <summary>
        /// The interval is clamped through Interval first. For example, with an interval of 0.1, an
        /// elapsed time of 0.05 gives 0.5. A non-finite elapsed time gives 1, which snaps to the
        /// current value.
        /// </summary>
        internal static float Fraction(float now, float received, float interval)
        {
            float elapsed = now - received;
            return float.IsNaN(elapsed) || float.IsInfinity(elapsed)
                ? 1f
                : Math.Max(0f, Math.Min(1f, elapsed / Interval(interval)));
        }

        internal static float Component(float previous, float current,
            float fraction)
        {
            return previous + (current - previous) * fraction;
        }

        internal static void Rotation(float ax, float ay, float az, float aw,
            float bx, float by, float bz, float bw, float fraction,
            out float x, out float y, out float z, out float w)
        {
            // Negating one quaternion when the dot product is negative makes the blend take the
            // shorter arc.
            if (ax * bx + ay * by + az * bz + aw * bw < 0f)
            {
                bx = -bx; by = -by; bz = -bz; bw = -bw;
            }
            x = Component(ax, bx, fraction);
            y = Component(ay, by, fraction);
            z = Component(az, bz, fraction);
            w = Component(aw, bw, fraction);
            double length = Math.Sqrt(
                (double)x * x + (double)y * y + (double)z * z + (double)w * w);
            // A result too short or non-finite to normalize becomes the identity rotation.
            if (length < 0.000001 || double.IsNaN(length) || double.IsInfinity(length))
            {
                x = y = z = 0f; w = 1f;
            }
            else
            {
                x = (float)(x / length);
                y = (float)(y / length);
                z = (float)(z / length);
                w = (float)(w / length);
            }
        }
    }
}
