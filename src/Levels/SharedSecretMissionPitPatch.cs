/*
 * Hooks SecretMissionPit.OnTriggerEnter: the prefix lets SecretMissionSync.Enter decide whether
 * the game's trigger runs, and the postfix lets AfterEnter report a host completion.
 */
using HarmonyLib;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels
{
    [HarmonyPatch(typeof(SecretMissionPit), "OnTriggerEnter")]
    internal static class SharedSecretMissionPitPatch
    {
        private static bool Prefix(SecretMissionPit __instance, Collider other)
        {
            return SecretMissionSync.Enter(__instance, other);
        }

        private static void Postfix(SecretMissionPit __instance)
        {
            SecretMissionSync.AfterEnter(__instance);
        }
    }
}
