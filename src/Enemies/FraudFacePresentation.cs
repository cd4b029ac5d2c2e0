/*
 * Two MaliciousFace postfixes report to FraudAttackSync.RegisterFaceEffect, after ChargeBeam and
 * after Enrage. Each passes the face plus its current and configured effect fields, read after the
 * native method ran.
 */
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Patches;

namespace ULTRAKILL.Bloodlink.Enemies
{
    [HarmonyPatch(typeof(MaliciousFace), "ChargeBeam")]
    internal static class MaliciousFaceChargePresentationPatch
    {
        private static void Postfix(MaliciousFace __instance)
        {
            FraudAttackSync.RegisterFaceEffect(
                __instance, __instance.currentCE, __instance.chargeEffect);
        }
    }

    [HarmonyPatch(typeof(MaliciousFace), "Enrage")]
    internal static class MaliciousFaceEnragePresentationPatch
    {
        private static void Postfix(MaliciousFace __instance)
        {
            FraudAttackSync.RegisterFaceEffect(__instance, __instance.currentEnrageEffect,
                __instance.enrageEffect);
        }
    }
}
