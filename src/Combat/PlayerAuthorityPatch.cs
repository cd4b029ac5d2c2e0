/*
 * Harmony hooks that hand local player animation, parry, respawn, checkpoint, damage, heal and
 * supercharge calls to the plugin singleton. Each hook leaves the game's behaviour unchanged when
 * BloodlinkPlugin.Instance is null. When a prefix returns false, Harmony skips the game's own
 * method, so each Intercept or Prepare call decides whether native behaviour runs. Postfixes run
 * afterwards, and Harmony still runs them when a prefix skipped the original.
 */
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;
using HarmonyLib;

namespace ULTRAKILL.Bloodlink.Combat;

[HarmonyPatch(typeof(PlayerAnimations), nameof(PlayerAnimations.Punch))]
internal static class PlayerPunchAnimationPatch
{
    /// <summary>
    /// __0 binds by position to the original's first argument and is forwarded unchanged as the
    /// punch value.
    /// </summary>
    private static void Postfix(float __0) =>
        BloodlinkPlugin.Instance?.NotifyLocalPlayerAnimation(PlayerAnimationAction.Punch, __0);
}

[HarmonyPatch(typeof(PlayerAnimations), nameof(PlayerAnimations.CoinToss))]
internal static class PlayerCoinTossAnimationPatch
{
    private static void Postfix() =>
        BloodlinkPlugin.Instance?.NotifyLocalPlayerAnimation(PlayerAnimationAction.CoinToss, 1f);
}

[HarmonyPatch(typeof(PlayerAnimations), nameof(PlayerAnimations.Jump))]
internal static class PlayerJumpAnimationPatch
{
    private static void Postfix() =>
        BloodlinkPlugin.Instance?.NotifyLocalPlayerAnimation(PlayerAnimationAction.Jump, 1f);
}

[HarmonyPatch(typeof(PlayerAnimations), nameof(PlayerAnimations.Land))]
internal static class PlayerLandAnimationPatch
{
    /// <summary>
    /// The first argument is clamped to the range 0.25 to 2 before it is sent, so 3 arrives as 2
    /// and 0.1 arrives as 0.25.
    /// </summary>
    private static void Postfix(float __0) =>
        BloodlinkPlugin.Instance?.NotifyLocalPlayerAnimation(PlayerAnimationAction.Land, Mathf.Clamp(__0, 0.25f, 2f));
}

[HarmonyPatch(typeof(NewMovement), nameof(NewMovement.Parry))]
internal static class PlayerParryAnimationPatch
{
    private static void Postfix(NewMovement __instance) => BloodlinkPlugin.Instance?.NotifyLocalParry(__instance);
}

[HarmonyPatch(typeof(NewMovement), nameof(NewMovement.Respawn))]
internal static class CoopPlayerRespawnPatch
{
    /// <summary>
    /// The game's respawn runs only when PrepareCoopRespawn returns true. FinishCoopRespawn in the
    /// postfix runs either way.
    /// </summary>
    private static bool Prefix(NewMovement __instance)
    {
        var plugin = BloodlinkPlugin.Instance;
        return plugin == null || plugin.PrepareCoopRespawn(__instance);
    }

    private static void Postfix(NewMovement __instance) =>
        BloodlinkPlugin.Instance?.FinishCoopRespawn(__instance);
}

[HarmonyPatch(typeof(OptionsManager), nameof(OptionsManager.RestartCheckpoint))]
internal static class CoopCheckpointButtonPatch
{
    /// <summary>
    /// Outside a connected session the button behaves natively. While connected, the menu is
    /// unpaused and the native restart is always skipped, whatever InterceptNativeCheckpointRespawn
    /// returns.
    /// </summary>
    private static bool Prefix(OptionsManager __instance)
    {
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected) return true;
        __instance.UnPause();
        plugin.InterceptNativeCheckpointRespawn();
        return false;
    }
}

[HarmonyPatch(typeof(CheckPoint), nameof(CheckPoint.OnRespawn))]
internal static class CoopCheckpointRespawnPatch
{
    private static bool Prefix()
    {
        var plugin = BloodlinkPlugin.Instance;
        return plugin == null || !plugin.InterceptNativeCheckpointRespawn();
    }
}

[HarmonyPatch(typeof(NewMovement), "GetHurt")]
internal static class PlayerDamageAuthorityPatch
{
    /// <summary>
    /// The method is named by string, and Harmony binds damage, invincible and ignoreInvincibility
    /// by name, so they must match the original's parameter names.
    /// </summary>
    private static bool Prefix(NewMovement __instance, int damage, bool invincible, bool ignoreInvincibility)
    {
        var plugin = BloodlinkPlugin.Instance;
        return plugin == null || !plugin.InterceptLocalPlayerDamage(__instance, damage, invincible, ignoreInvincibility);
    }

    /// <summary>
    /// Vitals are reported after every call, including calls whose native damage was intercepted.
    /// </summary>
    private static void Postfix(NewMovement __instance) => BloodlinkPlugin.Instance?.OnLocalPlayerVitalsChanged(__instance);
}

[HarmonyPatch(typeof(NewMovement), nameof(NewMovement.GetHealth))]
internal static class PlayerHealAuthorityPatch
{
    private static bool Prefix(NewMovement __instance, int health)
    {
        var plugin = BloodlinkPlugin.Instance;
        return plugin == null || !plugin.InterceptLocalPlayerHeal(__instance, health);
    }

    private static void Postfix(NewMovement __instance) => BloodlinkPlugin.Instance?.OnLocalPlayerVitalsChanged(__instance);
}

[HarmonyPatch(typeof(NewMovement), nameof(NewMovement.SuperCharge))]
internal static class PlayerSuperChargeAuthorityPatch
{
    private static bool Prefix(NewMovement __instance)
    {
        var plugin = BloodlinkPlugin.Instance;
        return plugin == null || !plugin.InterceptLocalPlayerSuperCharge(__instance);
    }

    private static void Postfix(NewMovement __instance) => BloodlinkPlugin.Instance?.OnLocalPlayerVitalsChanged(__instance);
}
