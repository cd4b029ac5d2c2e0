/*
 * Neutralizes enemy explosions on clients, and reports explosions and projectile lifetimes to the
 * plugin.
 */
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Enemies;

namespace ULTRAKILL.Bloodlink.Combat
{
    // On clients, enemy explosions keep their visuals but are made harmless.
    [HarmonyPatch(typeof(Explosion), "Start")]
    static class EnemyExplosionPatch
    {
        static void Prefix(Explosion __instance)
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            // These fields are set before Start runs, so the explosion starts with zero damage and
            // no player damage override. Non-enemy explosions, the host and offline play are left
            // untouched.
            if (plugin == null || !plugin.IsConnected || plugin.IsHost || __instance == null || !__instance.enemy) return;
            __instance.harmless = true;
            __instance.damage = 0;
            __instance.playerDamageOverride = 0;
        }

        static void Postfix(Explosion __instance)
        {
            // Called for every explosion, enemy or not, on both host and client.
            BloodlinkPlugin.Instance?.NotifyEnemyExplosion(__instance);
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnEnable")]
    static class ProjectileEnabledPatch
    {
        static void Postfix(Projectile __instance)
        {
            BloodlinkPlugin.Instance?.TrackEnemyProjectile(__instance, true);
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnDisable")]
    static class ProjectileDisabledPatch
    {
        /// <summary>
        /// Disable and destroy both report the projectile as inactive. As prefixes, they run before
        /// the projectile's own handlers.
        /// </summary>
        static void Prefix(Projectile __instance)
        {
            BloodlinkPlugin.Instance?.TrackEnemyProjectile(__instance, false);
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnDestroy")]
    static class ProjectileDestroyedPatch
    {
        static void Prefix(Projectile __instance)
        {
            BloodlinkPlugin.Instance?.TrackEnemyProjectile(__instance, false);
        }
    }
}
