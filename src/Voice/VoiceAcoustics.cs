/*
 * Casts physics rays to judge how a voice should sound: whether level geometry lies between two
 * points, and how many of six axis directions hit geometry within 24 units. Hits on the local
 * player, remote player visuals or enemies are ignored.
 */
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Voice;

internal static class VoiceAcoustics
{
    private static readonly Vector3[] rays = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
    private static readonly RaycastHit[] hits = new RaycastHit[32];
    private static bool Geometry(Collider c) => c != null && c.GetComponentInParent<NewMovement>() == null &&
        c.GetComponentInParent<Players.RemotePlayerVisual>() == null && c.GetComponentInParent<EnemyIdentifier>() == null;
    internal static bool Blocked(Vector3 from, Vector3 to)
    {
        Vector3 d = to - from; float distance = d.magnitude; if (distance < .1f) return false;
        // Mask ~4 skips layer 2 and triggers; any qualifying hit among up to 32 results counts.
        int count = Physics.RaycastNonAlloc(from, d / distance, hits, distance, ~4, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++) if (Geometry(hits[i].collider)) return true;
        return false;
    }
    internal static float Enclosure(Vector3 at)
    {
        int hit = 0;
        foreach (Vector3 ray in rays)
        {
            int count = Physics.RaycastNonAlloc(at, ray, hits, 24f, ~4, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++) if (Geometry(hits[i].collider)) { hit++; break; }
        }
        return hit / 6f;
    }
}
