/*
 * Adjusts explosions as they start during co-op. On the host it reclassifies one specific
 * explosion as enemy-owned. On a replica it zeroes enemy explosions so only the host's copy deals
 * damage. In every case the postfix reports the explosion to the plugin.
 */
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;

namespace ULTRAKILL.Bloodlink.Combat;

[HarmonyPatch(typeof(Explosion), "Start")]
internal static class EnemyExplosionPatch
{
    private static void Prefix(Explosion __instance)
    {
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || __instance == null) return;
        if (plugin.IsHost)
        {
            // Sisyphus Prime's charged explosion spawns with enemy=false; mark it as an enemy
            // explosion. Every other host explosion keeps its native owner semantics.
            if (!__instance.enemy && IsSisyphusCharged(__instance)) __instance.enemy = true;
            return;
        }
        if (!__instance.enemy) return;

        // On a replica, enemy explosions deal no damage; the host resolves it.
        __instance.harmless = true;
        __instance.damage = 0;
        __instance.playerDamageOverride = 0;
    }

    private static bool IsSisyphusCharged(Explosion explosion)
    {
        // Walks from the explosion through every ancestor, so the name may sit on any parent. The
        // comparison is ordinal and case-sensitive.
        for (var t = explosion.transform; t != null; t = t.parent)
            // Only the charged attack hierarchy qualifies.
            if (t.name.StartsWith("Explosion Sisyphus Prime Charged", System.StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>
    /// Runs after native Start and after the prefix's changes, so the explosion is reported in its
    /// adjusted form.
    /// </summary>
    private static void Postfix(Explosion __instance) =>
        BloodlinkPlugin.Instance?.NotifyEnemyExplosion(__instance);
}
