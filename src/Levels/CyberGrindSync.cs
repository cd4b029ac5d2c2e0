/*
 * Keeps a client's Cyber Grind arena matched to the host's. The host polls its grid and broadcasts
 * the wave, a hashed pattern key and the number of enemies left whenever one of them changes.
 * SendCurrent pushes the same state to a single player. A client keeps the newest state it has
 * received and rebuilds its arena from the local pattern with the same key. The Harmony prefixes
 * stop a client's own grid from updating, spawning enemies or advancing waves, so only host
 * messages move it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels;

// Syncs Cyber Grind with the host's current wave and pattern.
internal static class CyberGrindSync
{
    /// <summary>
    /// The published fields hold the last broadcast, the pending fields the newest state received
    /// and the applied fields what the arena was last rebuilt to. displayedRemaining is -1 after
    /// Reset, so the first count is always written.
    /// </summary>
    private static int publishedWave, publishedRemaining, pendingWave, pendingRemaining, appliedWave, displayedRemaining;
    private static uint publishedPattern, pendingPattern, appliedPattern;
    private static float nextCheck;
    /// <summary>
    /// Holds a key that matched no local pattern, so Apply does not rescan and warn again on every
    /// poll while the host stays on that pattern.
    /// </summary>
    private static uint missingPattern;
    private static readonly Dictionary<ArenaPattern, uint> patternKeys = new();

    internal static bool Connected => (BloodlinkPlugin.Instance?.IsConnected == true)
        && SceneObjectIdentity.IsCurrentScene("Endless");

    internal static bool IsReplica => Connected && BloodlinkPlugin.Instance.IsHost == false;

    internal static void Reset()
    {
        patternKeys.Clear(); appliedWave = pendingRemaining = pendingWave = publishedRemaining = publishedWave = 0;
        missingPattern = appliedPattern = pendingPattern = publishedPattern = 0;
        displayedRemaining = -1; nextCheck = 0;
    }

    private static uint GetPatternKey(ArenaPattern pattern)
    {
        if (!pattern) return 0;
        if (!patternKeys.TryGetValue(pattern, out uint key))
        {
            // Hashes name, heights and prefabs joined by newlines, so host and client get the same
            // key only when all three match. 0 means no pattern.
            key = EnemyIdentityKey.HashPath(pattern.name + "\n" + pattern.heights + "\n" + pattern.prefabs);
            patternKeys[pattern] = key;
        }
        return key;
    }

    internal static void Receive(byte[] payload)
    {
        if (!IsReplica) return;
        CyberGrindStateCodec.Decode(payload, out int wave, out uint pattern, out int remaining);
        // Older waves are dropped but an equal wave is accepted, which lets enemy-count updates
        // within a wave through.
        if (wave < pendingWave) return;
        pendingWave = wave; pendingPattern = pattern; pendingRemaining = remaining;
    }

    internal static void Update(NetworkService network)
    {
        if (!Connected || network.SceneSnapshotSyncReady == false || SceneLoadPatch.BlocksSharedWorldSimulation) return;
        if (Time.unscaledTime < nextCheck || !MonoSingleton<EndlessGrid>.TryGetInstance(out EndlessGrid grid) || !grid) return;
        nextCheck = Time.unscaledTime + 0.15f;
        // Checks run at most every 0.15 s of unscaled time. The host publishes only when another
        // player is present. A client applies only after some state has arrived and its cubes
        // exist.
        if (network.IsHost && network.Players.Count > 1) Publish(network, grid);
        else if (!network.IsHost && pendingWave > 0 && grid.cubes != null) Apply(grid);
    }

    internal static void SendCurrent(NetworkService network, uint recipient)
    {
        if (network.IsHost && Connected && MonoSingleton<EndlessGrid>.TryGetInstance(out EndlessGrid grid) && grid)
            Publish(network, grid, recipient);
    }

    private static void Publish(NetworkService network, EndlessGrid grid, uint recipient = 0)
    {
        int wave = grid.currentWave;
        uint pattern = GetPatternKey(grid.currentPattern);
        if (wave <= 0 || pattern == 0 || !grid.anw) return;
        // For example, 12 enemies with 5 dead sends 7. The result is floored at 0.
        int remaining = Math.Max(0, grid.tempEnemyAmount - grid.anw.deadEnemies);
        // Unchanged broadcasts are skipped, but targeted sends always go out.
        if (recipient == 0 && wave == publishedWave && pattern == publishedPattern && remaining == publishedRemaining) return;
        byte[] payload = CyberGrindStateCodec.Encode(wave, pattern, remaining);
        // A targeted send leaves the published fields alone, so the next broadcast still compares
        // against what everyone else last got.
        if (recipient != 0) { network.SendToPlayer(recipient, MessageType.CyberGrindState, payload); return; }
        network.BroadcastReliable(MessageType.CyberGrindState, payload);
        publishedWave = wave; publishedPattern = pattern; publishedRemaining = remaining;
    }

    private static void Apply(EndlessGrid grid)
    {
        if (appliedWave != pendingWave || appliedPattern != pendingPattern)
        {
            if (missingPattern == pendingPattern) return;
            ArenaPattern pattern = null;
            if (grid.patterns != null)
                foreach (ArenaPattern candidate in grid.patterns)
                    if (GetPatternKey(candidate) == pendingPattern) { pattern = candidate; break; }
            if (!pattern)
            {
                missingPattern = pendingPattern;
                BloodlinkPlugin.Instance.LogPresentationWarning("Cyber Grind pattern is unavailable in this installation.");
                return;
            }
            // Stops pending cube movement, reverses existing prefabs and zeroes counters before
            // LoadPattern builds the host's wave.
            foreach (EndlessCube[] row in grid.cubes)
                foreach (EndlessCube cube in row) { cube.CancelInvoke("StartMoving"); cube.active = false; }
            foreach (GameObject spawned in grid.spawnedPrefabs)
                if (spawned && spawned.TryGetComponent(out EndlessPrefabAnimator animator)) animator.reverse = true;
            grid.spawnedPrefabs.Clear();
            grid.incompletePrefabs = grid.incompleteBlocks = 0;
            grid.points = 0;
            grid.currentWave = pendingWave;
            if (grid.TryGetComponent(out Collider arenaCollider)) arenaCollider.enabled = false;
            bool previousMode = grid.customPatternMode;
            grid.customPatternMode = false;
            // customPatternMode is off only for the load and is restored in finally, even if
            // LoadPattern throws.
            try { grid.LoadPattern(pattern); }
            finally { grid.customPatternMode = previousMode; }
            // Wave 10 gives 10 % 5 == 0 and so SetGlowColor(false). Wave 7 gives true.
            grid.SetGlowColor(pendingWave % 5 != 0);
            foreach (var material in grid.mats)
                if (material) material.SetColor(UKShaderProperties.EmissiveColor, grid.targetColor);
            appliedWave = pendingWave;
            appliedPattern = pendingPattern;
            if (grid.waveNumberText)
            {
                grid.waveNumberText.transform.parent.parent.gameObject.SetActive(true);
                grid.waveNumberText.text = pendingWave.ToString();
            }
        }
        // Runs apart from the rebuild, so count changes within a wave still show.
        if (grid.enemiesLeftText && displayedRemaining != pendingRemaining)
        {
            grid.enemiesLeftText.text = pendingRemaining.ToString();
            displayedRemaining = pendingRemaining;
        }
    }
}

/// <summary>
/// A prefix returning false skips the original, so on a client the grid's own Update does not run.
/// </summary>
[HarmonyPatch(typeof(EndlessGrid), "Update")]
internal static class CyberGrindNativeUpdatePatch { private static bool Prefix() => !CyberGrindSync.IsReplica; }

[HarmonyPatch(typeof(EndlessGrid), "OnTriggerEnter")]
internal static class CyberGrindArenaEntryPatch
{
    private static bool Prefix() => !CyberGrindSync.IsReplica;
}

[HarmonyPatch(typeof(EndlessGrid), "GetEnemies")]
internal static class CyberGrindEnemyRosterPatch { private static bool Prefix() => !CyberGrindSync.IsReplica; }

[HarmonyPatch(typeof(EndlessGrid), "NextWave")]
internal static class CyberGrindWavePatch
{
    /// <summary>
    /// __state is saved before any early return, so the finalizer restores the starting value.
    /// Finalizers run even if NextWave throws.
    /// </summary>
    private static bool Prefix(EndlessGrid __instance, out bool __state)
    {
        __state = __instance.customPatternMode;
        if (CyberGrindSync.IsReplica) return false;
        if (CyberGrindSync.Connected) __instance.customPatternMode = false;
        return true;
    }

    private static void Finalizer(EndlessGrid __instance, bool __state) =>
        __instance.customPatternMode = __state;
}

/// <summary>
/// Every connected player, the host included, skips GameOver.
/// </summary>
[HarmonyPatch(typeof(FinalCyberRank), "GameOver")]
internal static class CyberGrindScorePatch { private static bool Prefix() => !CyberGrindSync.Connected; }

[HarmonyPatch(typeof(SandboxArm), "Update")]
internal static class SandboxArmOwnershipPatch
{
    /// <summary>
    /// Lets the arm run except for a connected non-host in the uk_construct scene.
    /// </summary>
    internal static bool Prefix()
    {
        var plugin = BloodlinkPlugin.Instance;
        return plugin == null || !plugin.IsConnected || plugin.IsHost || !SceneObjectIdentity.IsCurrentScene("uk_construct");
    }
}

[HarmonyPatch(typeof(SandboxArm), "FixedUpdate")]
internal static class SandboxArmPhysicsOwnershipPatch
{
    // The editor feature is host-owned. Clients remain normal level participants,
    // so local constructor/arm state must not advance or replace shared objects.
    private static bool Prefix() => SandboxArmOwnershipPatch.Prefix();
}
