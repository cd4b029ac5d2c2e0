/*
 * Harmony postfixes on weapon shoot methods turn each completed shot into a one-byte kind and send
 * it through WeaponFirePatchRelay to the plugin, doing nothing when no plugin instance exists.
 * Codes are fixed per patched method; magnet, zapper and rocket launcher shots all send 7, so this
 * byte alone cannot tell them apart.
 */
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;

namespace ULTRAKILL.Bloodlink.Combat
{
    internal static class WeaponFirePatchRelay
    {
        internal static void Fire(byte kind)
        {
            var instance = BloodlinkPlugin.Instance;
            if (instance != null) instance.NotifyLocalWeaponFire(kind);
        }
    }

    [HarmonyPatch(typeof(Revolver), "Shoot")]
    internal static class RevolverFirePatch
    {
        /// <summary>
        /// Harmony fills shotType from Revolver.Shoot's parameter of that name; shot type 2 maps to
        /// 1 and every other value to 0.
        /// </summary>
        private static void Postfix(int shotType) => WeaponFirePatchRelay.Fire(shotType == 2 ? (byte)1 : (byte)0);
    }

    [HarmonyPatch(typeof(Shotgun), "Shoot")]
    internal static class ShotgunFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(2);
    }

    [HarmonyPatch(typeof(Shotgun), "ShootSinks")]
    internal static class ShotgunSinksFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(3);
    }

    /// <summary>
    /// The type array selects the ShootSaw overload that takes a single bool.
    /// </summary>
    [HarmonyPatch(typeof(Shotgun), "ShootSaw", new System.Type[] { typeof(bool) })]
    internal static class ShotgunSawFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(4);
    }

    [HarmonyPatch(typeof(Railcannon), "Shoot")]
    internal static class RailcannonFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(5);
    }

    [HarmonyPatch(typeof(Nailgun), "Shoot")]
    internal static class NailgunFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(6);
    }

    [HarmonyPatch(typeof(Nailgun), "ShootMagnet")]
    internal static class NailgunMagnetFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(7);
    }

    [HarmonyPatch(typeof(Nailgun), "ShootZapper")]
    internal static class NailgunZapperFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(7);
    }

    [HarmonyPatch(typeof(RocketLauncher), "Shoot")]
    internal static class RocketLauncherFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(7);
    }

    [HarmonyPatch(typeof(RocketLauncher), "ShootCannonball")]
    internal static class RocketCannonballFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(8);
    }

    [HarmonyPatch(typeof(RocketLauncher), "ShootNapalm")]
    internal static class RocketNapalmFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(9);
    }
}
