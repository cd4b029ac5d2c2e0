/*
 * Makes the Bloodlink panel take over input while IsUiInputLocked is set. The game's state getters
 * then report player and camera input as locked and the cursor as unlocked, and the EventSystem
 * update is skipped.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using BepInEx;
using BepInEx.Configuration;
using Object = UnityEngine.Object;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        static partial class EnforceMultiplayerPanelInputStatePatch
        {
            /// <summary>
            /// True when any of the UI, Movement, Fist, Weapon or HUD action maps is enabled; false
            /// only when all five are disabled.
            /// </summary>
            static bool ArePlayerActionsEnabled(InputActions actions)
            {
                return actions.UI.enabled || actions.Movement.enabled
                    || actions.Fist.enabled || actions.Weapon.enabled || actions.HUD.enabled;
            }
        }

        // The panel must restrain every downstream consumer, including code
        // reading the game's state properties while this panel is live.
        [HarmonyPatch(typeof(GameStateManager), "get_PlayerInputLocked")]
        static class MultiplayerPanelPlayerInputGetterPatch
        {
            /// <summary>
            /// These postfixes override the result only while the lock holds; otherwise the game's
            /// own value is returned.
            /// </summary>
            static void Postfix(ref bool __result)
            {
                BloodlinkPlugin plugin = Instance;
                if (plugin != null && plugin.IsUiInputLocked) __result = true;
            }
        }

        [HarmonyPatch(typeof(GameStateManager), "get_CameraLocked")]
        static class MultiplayerPanelCameraInputGetterPatch
        {
            static void Postfix(ref bool __result)
            {
                BloodlinkPlugin plugin = Instance;
                if (plugin != null && plugin.IsUiInputLocked) __result = true;
            }
        }

        [HarmonyPatch(typeof(GameStateManager), "get_CursorLocked")]
        static class MultiplayerPanelCursorGetterPatch
        {
            /// <summary>
            /// Here the result is forced to false, so the cursor is reported free while the panel
            /// holds input.
            /// </summary>
            static void Postfix(ref bool __result)
            {
                BloodlinkPlugin plugin = Instance;
                if (plugin != null && plugin.IsUiInputLocked) __result = false;
            }
        }

        [HarmonyPatch(typeof(EventSystem), "Update")]
        static class BlockUnderlyingGameUiWhileBloodlinkOpenPatch
        {
            static bool Prefix()
            {
                // While the Bloodlink panel holds input, the game's own
                // EventSystem does not update, so clicks cannot reach the UI
                // underneath it.
                BloodlinkPlugin plugin = Instance;
                return plugin == null || !plugin.IsUiInputLocked;
            }
        }
    }
}
