/*
 * Decides which enemy deaths may happen on this machine. InstaKill, GoLimp(bool) and ProcessDeath
 * run only offline, on the host, or when EnemySyncRegistry authorizes the death for that enemy.
 * ProcessDeath also runs at most once per enemy, and the host records and announces each death it
 * completes.
 */
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Enemies;
using HarmonyLib;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Combat
{
    internal static class EnemyDeathAuthority
    {
        internal static bool CanApply(EnemyIdentifier enemy)
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            return plugin == null || !plugin.IsConnected || plugin.IsHost
                || EnemySyncRegistry.CanApplyAuthoritativeDeathFor(enemy);
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier), "InstaKill")]
    static class ReplicaInstantDeathPatch
    {
        static bool Prefix(EnemyIdentifier __instance)
        {
            return EnemyDeathAuthority.CanApply(__instance);
        }
    }

    [HarmonyPatch(typeof(global::Enemy), "GoLimp", new System.Type[] { typeof(bool) })]
    static class ReplicaLimpAuthorityPatch
    {
        static bool Prefix(global::Enemy __instance)
        {
            // GetComponent can return null, which is passed to CanApply as is.
            return EnemyDeathAuthority.CanApply(__instance.GetComponent<EnemyIdentifier>());
        }
    }

    // Only authorized deaths are processed, and each only once. The host
    // records them for wave tracking and informs the other players.
    [HarmonyPatch(typeof(EnemyIdentifier), "ProcessDeath")]
    static class ReplicaDeathCommitPatch
    {
        static bool Prefix(EnemyIdentifier __instance, out bool __state)
        {
            // __state records whether the enemy was already dead; such calls are skipped, and the
            // postfix ignores them.
            __state = __instance != null && __instance.dead;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (!__state && __instance != null && plugin != null && plugin.IsHost)
                WaveIntegrityVerifier.Observe(__instance.GetComponentInParent<ActivateNextWave>());
            return !__state && EnemyDeathAuthority.CanApply(__instance);
        }

        static void Postfix(EnemyIdentifier __instance, bool __state)
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            // Only a death that happened during this call, on a connected host, is recorded and
            // sent.
            if (__state || __instance == null || !__instance.dead || plugin == null || !plugin.IsConnected || !plugin.IsHost) return;
            WaveIntegrityVerifier.RecordDeath(__instance);
            plugin.NotifyHostEnemyDeath(__instance);
        }
    }
}
