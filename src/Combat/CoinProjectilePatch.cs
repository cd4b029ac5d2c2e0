/*
 * Harmony postfix on Coin.Start that hands each coin to the plugin once the coin has initialized.
 */
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;

namespace ULTRAKILL.Bloodlink.Combat;

// Every spawned coin is reported to the plugin, which decides how it is tracked in co-op.
[HarmonyPatch(typeof(Coin), "Start")]
internal static class CoinProjectilePatch
{
    private static void Postfix(Coin __instance)
    {
        // Null-conditional, so no report is made before the plugin instance exists.
        BloodlinkPlugin.Instance?.NotifyLocalCoinSpawn(__instance);
    }
}
