/*
 * Turns a slot byte (and, for slot 1, a kind byte) into friendly-fire damage and reach, and checks
 * whether a ray from origin passes within radius of a target sampled at three heights.
 */
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Combat;

internal static class FriendlyFirePolicy
{
    internal static int Damage(byte slot, byte kind)
    {
        switch (slot)
        {
            case 5: return 35;
            case 4: return 50;
            case 3: return 3;
            case 2: return 30;
            case 1: return kind == 1 ? 25 : 15;
            case 0: return 15;
            default: return 0;
        }
    }

    internal static float Range(byte slot)
    {
        switch (slot)
        {
            case 5: return 120f;
            case 3: return 100f;
            case 2: return 35f;
            case 0: return 3f;
            default: return 500f;
        }
    }

    internal static bool Intersects(Vector3 origin, Vector3 direction, Vector3 target, float range, float radius, out float distance)
    {
        distance = float.PositiveInfinity;
        // A sqrMagnitude below 0.9 rejects zero or short directions before normalising.
        if (direction.sqrMagnitude < 0.9f || range <= 0f || radius <= 0f)
        {
            return false;
        }
        direction.Normalize();
        Vector3[] points = new[] { Vector3.down * 0.65f, Vector3.zero, Vector3.up * 0.65f };
        foreach (Vector3 point in points)
        {
            Vector3 offset = target + point - origin;
            float along = Vector3.Dot(offset, direction);
            // Only samples ahead of origin and within range count; distance keeps the nearest,
            // e.g. along 10 with 0.5 sideways and radius 1 hits at 10.
            if (along <= 0f || along > range)
            {
                continue;
            }
            if ((offset - direction * along).sqrMagnitude <= radius * radius)
            {
                distance = Mathf.Min(distance, along);
            }
        }
        return !float.IsPositiveInfinity(distance);
    }
}
