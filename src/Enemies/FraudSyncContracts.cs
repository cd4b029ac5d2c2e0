/*
 * Geometry and damage rules for native Fraud attacks, and a component holding an Actor reference.
 */
using System;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies
{
    internal static class NativeAttackContactPolicy
    {
        internal static float DistanceSquared(Vector3 point, Vector3 a, Vector3 b)
        {
            Vector3 delta = b - a;
            // Projection onto segment ab, clamped to its ends; near-zero length uses a. Example: a
            // (0,0,0), b (10,0,0), point (12,3,0) gives 1.2, clamped to 1, so 4+9=13.
            float unit = delta.sqrMagnitude <= .000001f ? 0f :
                Math.Max(0f, Math.Min(1f, Vector3.Dot(point - a, delta) / delta.sqrMagnitude));
            return (point - a - delta * unit).sqrMagnitude;
        }

        internal static bool TouchesBeam(Vector3 player, Vector3 a, Vector3 b, float width)
        {
            // Width plus 0.72, kept within 0.75 to 3, tested at three heights 0.9 apart.
            float range = Math.Max(.75f, Math.Min(3f, width + .72f));
            return DistanceSquared(player, a, b) <= range * range ||
                DistanceSquared(player + Vector3.up * .9f, a, b) <= range * range ||
                DistanceSquared(player - Vector3.up * .9f, a, b) <= range * range;
        }

        internal static int BlackHoleDamage(int health)
        {
            // Example: 100 gives 99, 8 gives 10.
            return health <= 10 ? 10 : health - 1;
        }
    }

    internal sealed class NativeAttackSource : MonoBehaviour
    {
        internal MonoBehaviour Actor;
    }
}
