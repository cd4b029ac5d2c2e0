/*
 * Forces a session difficulty onto every loaded NewMovement and onto reads of the "difficulty"
 * preference while connected, and restores the replaced values when cleared. Apply stores the
 * value and stamps current players. ApplyToLoadedPlayers can run again for players loaded later,
 * and Clear writes each recorded original back.
 */
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Core;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels;

internal static class SessionDifficultyOverride
{
    /// <summary>
    /// Only the first value seen for each instance is kept, so repeated Apply calls never overwrite
    /// the true original.
    /// </summary>
    private static readonly Dictionary<NewMovement, int> previousDifficulties = new();
    private static bool active;
    private static int difficulty;

    public static bool IsActive => active;
    /// <summary>
    /// Reports 2 whenever no override is active.
    /// </summary>
    public static int Value => active ? difficulty : 2;

    public static void Apply(int value)
    {
        // Values outside 0..4 are ignored and leave any current override unchanged.
        if (value < 0 || value > 4)
        {
            return;
        }

        difficulty = value;
        active = true;
        ApplyToLoadedPlayers();
    }

    public static void ApplyToLoadedPlayers()
    {
        if (!active)
        {
            return;
        }

        foreach (var movement in Object.FindObjectsOfType<NewMovement>())
        {
            if (movement == null)
            {
                continue;
            }

            if (!previousDifficulties.ContainsKey(movement))
            {
                previousDifficulties.Add(movement, movement.difficulty);
            }
            movement.difficulty = difficulty;
        }
    }

    public static void Clear()
    {
        foreach (var previous in previousDifficulties)
        {
            if (previous.Key != null)
            {
                previous.Key.difficulty = previous.Value;
            }
        }

        previousDifficulties.Clear();
        active = false;
        difficulty = 2;
    }

    [HarmonyLib.HarmonyPatch(typeof(PrefsManager), nameof(PrefsManager.GetInt), new[] { typeof(string), typeof(int) })]
    private static class DifficultyPreferencePatch
    {
        // As a Harmony prefix, returning false skips the original GetInt and returns the override;
        // returning true lets the stored preference be read normally.
        private static bool Prefix(string key, ref int __result)
        {
            var plugin = BloodlinkPlugin.Instance;
            if (!active || plugin == null || !plugin.IsConnected || key != "difficulty")
            {
                return true;
            }

            __result = difficulty;
            return false;
        }
    }
}
