/*
 * Geometry tests that decide whether a point is cut off from the arena anchor by a door box.
 * CrossesGate clips the straight segment against the box axis by axis through Clip. OutsideGate
 * adds a looser test for a path that passes beside a thin door rather than through it.
 */
using System;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels
{
    internal static class EncounterRecoveryPolicy
    {
        internal static bool CanRecover(bool alive, bool levelOver, bool exiting, bool transitioning, bool snapshotsReady)
            => alive && !levelOver && !exiting && !transitioning && snapshotsReady;

        /// <summary>
        /// Segment test with t from 0 to 1; segments shorter than 3 (9 squared) or longer than 160
        /// (25600 squared) never count. Example: (0,0,-5) to (0,0,5) against a box with z from -.5
        /// to .5 gives enter .45 and leave .55, so it crosses. The .98 and .001 limits stop a box
        /// that only touches an endpoint from counting.
        /// </summary>
        internal static bool CrossesGate(Vector3 from, Vector3 to, Vector3 minimum, Vector3 maximum)
        {
            Vector3 delta = to - from;
            float distance = delta.sqrMagnitude;
            if (float.IsNaN(distance) || float.IsInfinity(distance)
                || distance < 9f || distance > 25600f) return false;
            float enter = 0f, leave = 1f;
            return Clip(from.x, delta.x, minimum.x, maximum.x, ref enter, ref leave)
                && Clip(from.y, delta.y, minimum.y, maximum.y, ref enter, ref leave)
                && Clip(from.z, delta.z, minimum.z, maximum.z, ref enter, ref leave)
                && enter < .98f && leave > .001f;
        }

        internal static bool OutsideGate(Vector3 from, Vector3 inside,
                                         Vector3 minimum, Vector3 maximum)
        {
            // Otherwise takes the box's thinner horizontal axis as the crossing direction. The two
            // points must sit at least .4 on opposite sides of the centre, with the start within
            // 12 of the opening along the door and the heights within 24.
            if (CrossesGate(from, inside, minimum, maximum)) return true;
            Vector3 delta = inside - from;
            float distance = delta.sqrMagnitude;
            if (float.IsNaN(distance) || float.IsInfinity(distance)
                || distance > 25600f) return false;
            Vector3 center = (minimum + maximum) * .5f;
            Vector3 size = maximum - minimum;
            bool acrossAlongX = size.x < size.z;
            float before = acrossAlongX ? from.x - center.x : from.z - center.z;
            float after = acrossAlongX ? inside.x - center.x : inside.z - center.z;
            if (before * after >= 0f || Math.Abs(before) < .4f || Math.Abs(after) < .4f)
                return false;
            float along = acrossAlongX ? from.z : from.x;
            float openingMin = acrossAlongX ? minimum.z : minimum.x;
            float openingMax = acrossAlongX ? maximum.z : maximum.x;
            return along >= openingMin - 12f && along <= openingMax + 12f
                && Math.Abs(from.y - inside.y) < 24f;
        }

        /// <summary>
        /// A near-zero direction means the segment runs parallel to this slab, so it passes only if
        /// the origin lies inside; otherwise the slab narrows the running interval and fails once
        /// it empties.
        /// </summary>
        private static bool Clip(float origin, float direction, float minimum,
                                 float maximum, ref float enter, ref float leave)
        {
            if (Math.Abs(direction) < 1E-05f) return origin >= minimum && origin <= maximum;
            float first = (minimum - origin) / direction;
            float second = (maximum - origin) / direction;
            if (first > second) { float swap = first; first = second; second = swap; }
            enter = Math.Max(enter, first);
            leave = Math.Min(leave, second);
            return enter <= leave;
        }
    }
}
