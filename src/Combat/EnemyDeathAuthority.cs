/*
 * Gates the native kill paths on replicas. CanApply allows native death when disconnected, on the
 * host, or when the registry permits an authoritative death for that enemy. The InstaKill, GoLimp
 * and ProcessDeath prefixes all return that result. ProcessDeath also, on the host, lets
 * WaveIntegrityVerifier observe the enemy's wave before the death. After the death it records the
 * kill for the wave and notifies the other players.
 */
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Combat;

internal static class EnemyDeathAuthority
{
    internal static bool CanApply(EnemyIdentifier enemy)
    {
        var plugin = BloodlinkPlugin.Instance;
        return plugin == null || !plugin.IsConnected || plugin.IsHost ||
               EnemySyncRegistry.CanApplyAuthoritativeDeathFor(enemy);
    }
}

// Replicas may run InstaKill only while an authoritative death from the host is being applied.
[HarmonyPatch(typeof(EnemyIdentifier), "InstaKill")]
internal static class ReplicaInstantDeathPatch
{
    private static bool Prefix(EnemyIdentifier __instance) => EnemyDeathAuthority.CanApply(__instance);
}

// GoLimp is another kill path: a no-op on a replica unless an authoritative death is being
// applied, and native on a host.
[HarmonyPatch(typeof(global::Enemy), "GoLimp", typeof(bool))]
internal static class ReplicaLimpAuthorityPatch
{
    private static bool Prefix(global::Enemy __instance) =>
        EnemyDeathAuthority.CanApply(__instance.GetComponent<EnemyIdentifier>());
}

[HarmonyPatch(typeof(EnemyIdentifier), "ProcessDeath")]
internal static class ReplicaDeathCommitPatch
{
    /// <summary>
    /// __state is true when the enemy was already dead on entry. Such a repeated ProcessDeath is
    /// always skipped and the postfix ignores it, so a death is recorded once.
    /// </summary>
    private static bool Prefix(EnemyIdentifier __instance, out bool __state)
    {
        __state = __instance != null && __instance.dead;
        var plugin = BloodlinkPlugin.Instance;
        if (!__state && __instance != null && plugin != null && plugin.IsHost)
            WaveIntegrityVerifier.Observe(__instance.GetComponentInParent<ActivateNextWave>());
        return !__state && EnemyDeathAuthority.CanApply(__instance);
    }

    // After a host-side death, record it for wave tracking and notify the other players.
    private static void Postfix(EnemyIdentifier __instance, bool __state)
    {
        var plugin = BloodlinkPlugin.Instance;
        // Only a connected host whose enemy went from alive to dead during this call reaches the
        // recording step.
        if (__state || __instance == null || !__instance.dead ||
            plugin == null || !plugin.IsConnected || !plugin.IsHost) return;
        WaveIntegrityVerifier.RecordDeath(__instance);
        plugin.NotifyHostEnemyDeath(__instance);
    }
}
