/*
 * After each coin's native Start runs, reports that coin to the plugin instance when one exists.
 */
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;

namespace ULTRAKILL.Bloodlink.Combat
{
    [HarmonyPatch(typeof(Coin), "Start")]
    static class CoinProjectilePatch
    {
        static void Postfix(Coin __instance)
        {
            BloodlinkPlugin.Instance?.NotifyLocalCoinSpawn(__instance);
        }
    }
}
