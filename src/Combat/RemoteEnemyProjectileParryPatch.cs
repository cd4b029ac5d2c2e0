/*
 * Intercepts punch parries: a projectile carrying RemoteEnemyProjectile is handed to the plugin as
 * a parry request, and returning false skips the game's own parry; other projectiles parry
 * normally.
 */
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Enemies;

namespace ULTRAKILL.Bloodlink.Combat
{
    [HarmonyPatch(typeof(Punch), "ParryProjectile")]
    internal static class RemoteEnemyProjectileParryPatch
    {
        private static bool Prefix(Projectile proj)
        {
            if (proj != null && proj.GetComponent<RemoteEnemyProjectile>() != null)
            {
                BloodlinkPlugin.Instance?.RequestEnemyProjectileParry(proj);
                return false;
            }
            return true;
        }
    }
}
