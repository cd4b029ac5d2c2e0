/*
 * On the connected host, registers each waking ActivateNextWave with WaveIntegrityVerifier, so its
 * counted enemies are captured at wake time.
 */
using HarmonyLib;

namespace ULTRAKILL.Bloodlink.Levels;

[HarmonyPatch(typeof(ActivateNextWave), "Awake")]
internal static class ObserveWaveBeforeDeathsPatch
{
    private static void Postfix(ActivateNextWave __instance)
    {
        var p = Core.BloodlinkPlugin.Instance;
        if (p != null && p.IsConnected && p.IsHost) WaveIntegrityVerifier.Observe(__instance);
    }
}
