/*
 * Holds static checks with no state of their own: CanRecover combines five state flags, and
 * CrossesGate and OutsideGate test a move from one point to another against an axis-aligned gate
 * box. CrossesGate clips the segment against the box one axis at a time through Clip, which
 * narrows a shared entry and exit interval. OutsideGate first tries that test. If it fails, it
 * falls back to a side-of-gate check along the box's thinner horizontal axis.
 */
using System;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels
{
    // Recovery is valid only while the level still exists and snapshot replay
    // is active.
    internal static class EncounterRecoveryPolicy
    {
        internal static bool CanRecover(bool alive, bool levelOver,
            bool exiting, bool transitioning, bool snapshotsReady)
        {
            return alive && !levelOver && !exiting && !transitioning
                && snapshotsReady;
        }

        internal static bool CrossesGate(Vector3 from, Vector3 to,
            Vector3 minimum, Vector3 maximum)
        {
            Vector3 direction = to - from;
            // Segments shorter than 3 units (squared 9), longer than 160 units (squared 25600), or
            // of non-finite length are never treated as crossings.
            if (float.IsNaN(direction.sqrMagnitude)
                || float.IsInfinity(direction.sqrMagnitude)
                || direction.sqrMagnitude < 9f
                || direction.sqrMagnitude > 25600f)
            {
                return false;
            }
            // enter and leave bound the part of the segment inside the box, as a fraction from 0
            // at from to 1 at to, and each Clip call narrows them. Example: from (0,0,-5) to
            // (0,0,5) against a box from (-1,-1,-1) to (1,1,1) leaves them unchanged on x and y
            // and narrows them to 0.4..0.6 on z, so the result is true.
            float enter = 0f;
            float leave = 1f;
            // The final bounds require the box to be entered before the last 2% of the segment and
            // left after its first 0.1%.
            return Clip(from.x, direction.x, minimum.x, maximum.x, ref enter, ref leave)
                && Clip(from.y, direction.y, minimum.y, maximum.y, ref enter, ref leave)
                && Clip(from.z, direction.z, minimum.z, maximum.z, ref enter, ref leave)
                && enter < 0.98f
                && leave > 0.001f;
        }

        internal static bool OutsideGate(Vector3 from, Vector3 inside,
            Vector3 minimum, Vector3 maximum)
        {
            if (CrossesGate(from, inside, minimum, maximum)) return true;
            Vector3 direction = inside - from;
            // Unlike CrossesGate there is no minimum length here, only the 160-unit cap.
            if (float.IsNaN(direction.sqrMagnitude)
                || float.IsInfinity(direction.sqrMagnitude)
                || direction.sqrMagnitude > 25600f)
            {
                return false;
            }
            Vector3 center = (minimum + maximum) * 0.5f;
            Vector3 size = maximum - minimum;
            // The side test uses x when the box is thinner along x than along z, otherwise z.
            // Example: a box from (-0.5,0,-4) to (0.5,6,4) uses x, and from.x -3 with inside.x 2
            // gives a negative product with both points at least 0.4 from the centre, so the check
            // goes on.
            bool alongX = size.x < size.z;
            float startPosition = alongX ? from.x - center.x : from.z - center.z;
            float endPosition = alongX ? inside.x - center.x : inside.z - center.z;
            // Both points must lie clearly on opposite sides of the gate, and
            // the start must lie within the gate's span on the other axis.
            if (startPosition * endPosition >= 0f
                || Math.Abs(startPosition) < .4f
                || Math.Abs(endPosition) < .4f)
            {
                return false;
            }
            // The start may overhang the box on the other horizontal axis by up to 12 units either
            // side, and the two points must differ in height by less than 24.
            float startPlane = alongX ? from.z : from.x;
            float planeMinimum = alongX ? minimum.z : minimum.x;
            float planeMaximum = alongX ? maximum.z : maximum.x;
            return startPlane >= planeMinimum - 12f
                && startPlane <= planeMaximum + 12f
                && Math.Abs(from.y - inside.y) < 24f;
        }

        private static bool Clip(float origin, float direction, float minimum,
            float maximum, ref float enter, ref float leave)
        {
            // A near-zero direction cannot move the interval, so the axis passes only if the
            // origin already lies within the slab.
            if (Math.Abs(direction) < .00001f)
                return origin >= minimum && origin <= maximum;
            float first = (minimum - origin) / direction;
            float second = (maximum - origin) / direction;
            // Swapping keeps first as the entry parameter when the direction along this axis is
            // negative.
            if (first > second)
            {
                float swap = first;
                first = second;
                second = swap;
            }
            enter = Math.Max(enter, first);
            leave = Math.Min(leave, second);
            // An empty interval means the segment misses the box.
            return enter <= leave;
        }
    }
}
