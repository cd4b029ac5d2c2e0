/*
 * Hooks ChessManager and ChessPiece with Harmony so that MuseumChessSession controls the museum
 * board during a networked game. The Start postfix attaches the manager and adds the panel, while
 * MakeMove and piece handling go through the session. Bot toggles and bot start are forced off
 * while a session is active. A Harmony prefix that returns false skips the native method.
 */
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.UI;
using HarmonyLib;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Patches
{
    [HarmonyPatch(typeof(ChessManager), nameof(ChessManager.MakeMove))]
    internal static class CoopChessMovePatch
    {
        /// <summary>
        /// Returns false for local visual moves in a session, so the native move happens only once
        /// the host has committed it.
        /// </summary>
        private static bool Prefix(ChessManager __instance, ChessManager.MoveData moveData, bool updateVisuals) => MuseumChessSession.InterceptMove(__instance, moveData, updateVisuals);
    }

    [HarmonyPatch(typeof(ChessPiece), nameof(ChessPiece.PieceCanMove))]
    internal static class CoopChessPieceOwnershipPatch
    {
        /// <summary>
        /// Only narrows canMove: a piece the game already forbids stays forbidden.
        /// </summary>
        private static void Prefix(ChessPiece __instance, ref bool canMove) => canMove &= MuseumChessSession.CanManipulate(__instance);
    }

    [HarmonyPatch(typeof(ChessManager), nameof(ChessManager.SetupNewGame))]
    internal static class CoopChessNativeResetPatch
    {
        private static bool Prefix()
        {
            // A reset the session triggers itself runs normally. A player reset during a session
            // is blocked on clients; on the host it ends the session before the native reset runs.
            if (!MuseumChessSession.Active || MuseumChessSession.Applying) return true;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsHost) return false;
            MuseumChessSession.Stop(plugin); return true;
        }
    }

    [HarmonyPatch(typeof(ChessManager), nameof(ChessManager.ToggleWhiteBot))]
    internal static class CoopChessToggleWhiteBotPatch { private static void Prefix(ref bool isBot) { if (MuseumChessSession.Active) isBot = false; } }
    [HarmonyPatch(typeof(ChessManager), nameof(ChessManager.ToggleBlackBot))]
    internal static class CoopChessToggleBlackBotPatch { private static void Prefix(ref bool isBot) { if (MuseumChessSession.Active) isBot = false; } }
    [HarmonyPatch(typeof(ChessManager), nameof(ChessManager.WhiteIsBot))]
    internal static class CoopChessWhiteIsBotPatch { private static void Prefix(ref bool isBot) { if (MuseumChessSession.Active) isBot = false; } }
    [HarmonyPatch(typeof(ChessManager), nameof(ChessManager.BlackIsBot))]
    internal static class CoopChessBlackIsBotPatch { private static void Prefix(ref bool isBot) { if (MuseumChessSession.Active) isBot = false; } }
    [HarmonyPatch(typeof(ChessManager), "BotStartGame")]
    internal static class CoopChessBotStartPatch { private static bool Prefix() => !MuseumChessSession.Active; }

    [HarmonyPatch(typeof(ChessManager), nameof(ChessManager.ResetBoard))]
    internal static class CoopChessResetBoardPatch
    {
        private static bool Prefix()
        {
            // Same rule as the SetupNewGame patch: clients cannot reset a shared board, and a host
            // reset stops the session first.
            if (!MuseumChessSession.Active || MuseumChessSession.Applying) return true;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsHost) return false;
            MuseumChessSession.Stop(plugin); return true;
        }
    }

    [HarmonyPatch(typeof(ChessManager), "Start")]
    internal static class CoopChessPanelPatch
    {
        private static void Postfix(ChessManager __instance)
        {
            MuseumChessSession.Attach(__instance);
            // The component check keeps a repeated Start from adding a second panel.
            if (__instance.GetComponent<MuseumChessPanel>() == null) __instance.gameObject.AddComponent<MuseumChessPanel>();
        }
    }
}
