/*
 * Postfixes on MinosPrime attack and movement methods that publish each step through
 * PrimeAttackEffectSync.Publish. Each step is sent as a byte code, with an optional limb index and
 * up to two positions. Every patch reads the boss after the native method has run; Teleport also
 * captures the position from before the move.
 */
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Patches;

namespace ULTRAKILL.Bloodlink.Enemies
{
    [HarmonyPatch(typeof(MinosPrime), "SnakeSwingStart")]
    internal static class MinosSnakeEffectPatch
    {
        private static void Postfix(MinosPrime __instance, int limb)
        {
            // Passes the swinging limb and the stored playerPos as the second vector; the first
            // vector is left at zero.
            PrimeAttackEffectSync.Publish(__instance, (byte)2, limb,
                default(Vector3), __instance.playerPos);
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "UppercutActivate")]
    internal static class MinosUppercutEffectPatch
    {
        private static void Postfix(MinosPrime __instance)
        {
            // Code-only publishes leave the limb and both vectors at their defaults.
            PrimeAttackEffectSync.Publish(__instance, (byte)13);
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "DamageStop")]
    internal static class MinosSnakeStopEffectPatch
    {
        private static void Postfix(MinosPrime __instance)
        {
            PrimeAttackEffectSync.Publish(__instance, (byte)3);
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "ProjectileCharge")]
    internal static class MinosProjectileChargeEffectPatch
    {
        private static void Postfix(MinosPrime __instance)
        {
            PrimeAttackEffectSync.Publish(__instance, (byte)4);
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "ProjectileShoot")]
    internal static class MinosProjectileShootEffectPatch
    {
        private static void Postfix(MinosPrime __instance)
        {
            PrimeAttackEffectSync.Publish(__instance, (byte)5);
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "Teleport")]
    internal static class MinosTeleportEffectPatch
    {
        /// <summary>
        /// Harmony hands __state from this prefix to the postfix, so the pre-teleport position
        /// survives the move.
        /// </summary>
        private static void Prefix(MinosPrime __instance, out Vector3 __state)
        {
            __state = __instance.transform.position;
        }

        private static void Postfix(MinosPrime __instance, Vector3 __state)
        {
            // The new position goes first and the old one second.
            PrimeAttackEffectSync.Publish(__instance, (byte)6, 0,
                __instance.transform.position, __state);
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "Parryable")]
    internal static class MinosParryFlashEffectPatch
    {
        private static void Postfix(MinosPrime __instance)
        {
            if (!__instance.enraged)
            {
                // Falls back to the root position when head is unset.
                PrimeAttackEffectSync.Publish(__instance, (byte)9, 0,
                    __instance.head != null ? __instance.head.position : __instance.transform.position);
            }
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "WarningFlash")]
    internal static class MinosWarningFlashEffectPatch
    {
        private static void Postfix(MinosPrime __instance)
        {
            PrimeAttackEffectSync.Publish(__instance, (byte)10, 0,
                __instance.head != null ? __instance.head.position : __instance.transform.position);
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "Rubble")]
    internal static class MinosRubbleEffectPatch
    {
        private static void Postfix(MinosPrime __instance)
        {
            Transform t = __instance.transform;
            // The first vector is one unit ahead of the boss; the second is its facing direction.
            PrimeAttackEffectSync.Publish(__instance, (byte)11, 0,
                t.position + t.forward, t.forward);
        }
    }
}
