/*
 * Forces one difficulty on local players while a session override is active. Apply stores the
 * value and remembers each NewMovement's own difficulty the first time it is overwritten; Clear
 * puts those back. A Harmony prefix on PrefsManager.GetInt answers the "difficulty" key with the
 * override while connected.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;

namespace ULTRAKILL.Bloodlink.Levels
{
    internal static class SessionDifficultyOverride
    {
        private static bool active;
        private static int difficulty;
        private static readonly Dictionary<NewMovement, int> previousDifficulties = new Dictionary<NewMovement, int>();

        public static bool IsActive => active;
        /// <summary>
        /// Falls back to 2 when no override is active.
        /// </summary>
        public static int Value => active ? difficulty : 2;

        public static void Apply(int value)
        {
            // Values outside 0 to 4 are ignored, leaving any earlier override in place.
            if (value < 0 || value > 4)
                return;
            difficulty = value;
            active = true;
            ApplyToLoadedPlayers();
        }

        public static void ApplyToLoadedPlayers()
        {
            if (!active)
                return;
            foreach (NewMovement movement in Object.FindObjectsOfType<NewMovement>())
            {
                if (movement == null)
                    continue;
                // Only the first value is kept, so repeated applies still restore the pre-session
                // difficulty.
                if (!previousDifficulties.ContainsKey(movement))
                    previousDifficulties.Add(movement, movement.difficulty);
                movement.difficulty = difficulty;
            }
        }

        public static void Clear()
        {
            foreach (var entry in previousDifficulties)
            {
                // Skips players Unity has since destroyed.
                if (entry.Key != null)
                    entry.Key.difficulty = entry.Value;
            }
            previousDifficulties.Clear();
            active = false;
            difficulty = 2;
        }

        [HarmonyPatch(typeof(PrefsManager), "GetInt", new System.Type[] { typeof(string), typeof(int) })]
        private static class DifficultyPreferencePatch
        {
            private static bool Prefix(string key, ref int __result)
            {
                BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
                if (!active || plugin == null || !plugin.IsConnected || key != "difficulty")
                    return true;
                __result = difficulty;
                // Returning false skips the game's GetInt, so the override replaces the stored
                // preference.
                return false;
            }
        }
    }
}
