/*
 * While the Bloodlink UI holds input, the game is told that player input and the camera are locked
 * and that the cursor is free. EventSystem.Update is skipped, so the game's own UI ignores
 * navigation and clicks underneath. Each getter postfix overrides the result only while locked;
 * otherwise the game's value stands.
 */
using ULTRAKILL.Bloodlink.Combat;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace ULTRAKILL.Bloodlink.Core;

public partial class BloodlinkPlugin
{
    [HarmonyPatch(typeof(GameStateManager), "get_PlayerInputLocked")]
    private static class MultiplayerPanelPlayerInputGetterPatch
    {
        private static void Postfix(ref bool __result)
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin != null && plugin.IsUiInputLocked)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(GameStateManager), "get_CameraLocked")]
    private static class MultiplayerPanelCameraInputGetterPatch
    {
        private static void Postfix(ref bool __result)
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin != null && plugin.IsUiInputLocked)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(GameStateManager), "get_CursorLocked")]
    private static class MultiplayerPanelCursorGetterPatch
    {
        private static void Postfix(ref bool __result)
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin != null && plugin.IsUiInputLocked)
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(UnityEngine.EventSystems.EventSystem), "Update")]
    private static class BlockUnderlyingGameUiWhileBloodlinkOpenPatch
    {
        /// <summary>
        /// Skips the whole EventSystem update for that frame while locked, not just selected
        /// elements.
        /// </summary>
        private static bool Prefix()
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            return plugin == null || !plugin.IsUiInputLocked;
        }
    }
}
