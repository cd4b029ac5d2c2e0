/*
 * Stops a client's replica Wicked from running its own collision and hit logic, leaving those
 * outcomes to the host. Returning false from a Harmony prefix skips the original method.
 */
using ULTRAKILL.Bloodlink.Core;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies;

internal static class WickedAuthority
{
    /// <summary>
    /// True only on a connected client for an actor carrying the replica authority marker; the host
    /// and offline play keep vanilla behaviour.
    /// </summary>
    internal static bool IsReplica(Wicked actor)
    {
        BloodlinkPlugin manager = BloodlinkPlugin.Instance;
        return manager != null && manager.IsConnected && !manager.IsHost && actor != null &&
            actor.GetComponent<EnemyReplicaAuthority>() != null;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Wicked), "OnCollisionEnter")]
internal static class WickedReplicaCollisionPatch
{
    private static bool Prefix(Wicked __instance) => !WickedAuthority.IsReplica(__instance);
}

[HarmonyLib.HarmonyPatch(typeof(Wicked), "GetHit")]
internal static class WickedReplicaHitPatch
{
    private static bool Prefix(Wicked __instance) => !WickedAuthority.IsReplica(__instance);
}
