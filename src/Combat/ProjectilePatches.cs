/*
 * Reports each projectile to the plugin as it becomes active and again as it becomes inactive.
 */
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;

namespace ULTRAKILL.Bloodlink.Combat;

[HarmonyPatch(typeof(Projectile), "OnEnable")]
internal static class ProjectileEnabledPatch
{
    private static void Postfix(Projectile __instance) =>
        BloodlinkPlugin.Instance?.TrackEnemyProjectile(__instance, true);
}

[HarmonyPatch(typeof(Projectile), "OnDisable")]
internal static class ProjectileDisabledPatch
{
    /// <summary>
    /// A prefix, so the projectile is reported while still enabled, before OnDisable's native code
    /// runs.
    /// </summary>
    private static void Prefix(Projectile __instance) =>
        BloodlinkPlugin.Instance?.TrackEnemyProjectile(__instance, false);
}
