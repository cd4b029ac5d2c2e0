/*
 * Tests whether a straight move between two points, given relative to a portal at the z = 0 plane,
 * passes through the portal's rectangle. CrossesWithFlips tries every allowed mix of flipped and
 * unflipped start and end points and passes each to Crosses. Crosses rejects bad input, moves that
 * are too long and moves not heading toward +z, then checks the crossing point against the padded
 * rectangle.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Levels
{
    internal static class PortalWarpPolicy
    {
        internal static bool CrossesWithFlips(
            float ax,
            float ay,
            float az,
            float bx,
            float by,
            float bz,
            float width,
            float height,
            float budget,
            bool entryFlips,
            bool exitFlips)
        {
            // With both flips allowed this tries four combinations; with neither, only the
            // unflipped pair.
            for (int enter = 0; enter <= (entryFlips ? 1 : 0); enter++)
            for (int exit = 0; exit <= (exitFlips ? 1 : 0); exit++)
            {
                // A flip negates x and z. entrySign applies to the start point and exitSign to the end point.
                float entrySign = enter == 0 ? 1f : -1f;
                float exitSign = exit == 0 ? 1f : -1f;
                if (Crosses(ax * entrySign, ay, az * entrySign, bx * exitSign, by, bz * exitSign,
                    width, height, budget)) return true;
            }
            return false;
        }
        internal static bool Crosses(
            float ax,
            float ay,
            float az,
            float bx,
            float by,
            float bz,
            float width,
            float height,
            float movementBudget)
        {
            if (!Finite(ax) || !Finite(ay) || !Finite(az) || !Finite(bx)
                || !Finite(by) || !Finite(bz) || !Finite(width)
                || !Finite(height) || !Finite(movementBudget)
                || width <= 0f || height <= 0f || movementBudget <= 0f)
                return false;

            double dx = bx - ax;
            double dy = by - ay;
            double dz = bz - az;
            // The move length is capped at 66 plus 2 of slack, so a budget of 100 allows at most
            // 68.
            double budget = System.Math.Min(66d, movementBudget) + 2d;
            // Only moves toward +z count, starting no more than 2 past the plane and ending no
            // more than 2 before it.
            if ((dx * dx) + (dy * dy) + (dz * dz) > budget * budget
                || dz <= 0.0001 || az > 2d || bz < -2d)
                return false;

            // This is where z reaches zero, clamped to the segment; for az = -1 and dz = 4 it is
            // 0.25.
            double fraction = System.Math.Max(0d, System.Math.Min(1d, -az / dz));
            double x = ax + dx * fraction;
            double y = ay + dy * fraction;
            // The half-width gets 0.75 of padding and the half-height gets 2.
            return System.Math.Abs(x) <= width * 0.5 + 0.75
                && System.Math.Abs(y) <= height * 0.5 + 2d;
        }
        private static bool Finite(float value)
            => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
