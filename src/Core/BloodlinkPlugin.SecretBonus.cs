/*
 * Holds the plugin's secret-bonus helpers and the cleanup that runs when a session resets or a
 * player leaves. Secret bonus locations become text keys and are recorded in a collection that
 * skips duplicates, while the local player's collider is looked up with fallbacks.
 * ResetSecretBonusSession clears the shared bonus tables, the pending client bonus and the
 * sequence counter, along with several sync subsystems. OnPlayerLeft drops the leaving id from the
 * per-player tables, rate limiters and sync systems.
 */
using BepInEx;
using UnityEngine;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Combat;

namespace ULTRAKILL.Bloodlink.Core;

public sealed partial class BloodlinkPlugin : BaseUnityPlugin
{
    private static string SecretBonusKey(SecretBonusLocation location)
    {
        // The key joins scene, path and component index with colons, so scene "A", path "B/C" and
        // index 2 give "A:B/C:2"; SecretNumber is not part of the key.
        return location.SceneName + ":" + location.ObjectPath + ":" + location.ComponentIndex;
    }

    private static UnityEngine.Collider GetLocalPlayerCollider()
    {
        var plugin = Instance;
        // Uses the cached local player when both the plugin instance and its player exist,
        // otherwise searches the scene for a NewMovement.
        var player = plugin != null && plugin.localPlayer != null
            ? plugin.localPlayer
            : UnityEngine.Object.FindObjectOfType<NewMovement>();
        if (player == null) return null;
        // Prefers the player's assigned collider and falls back to any Collider on the same
        // object, which may still be null.
        if (player.playerCollider != null) return player.playerCollider;
        return player.GetComponent<UnityEngine.Collider>();
    }

    private void RecordCollectedSecretBonus(SecretBonusLocation location)
    {
        foreach (var existing in collectedSecretBonuses)
        {
            // An entry matches only when index, scene, path and SecretNumber are all equal, with
            // ordinal string comparison, and a match leaves the list unchanged.
            if (existing.ComponentIndex != location.ComponentIndex ||
                !string.Equals(existing.SceneName, location.SceneName, System.StringComparison.Ordinal) ||
                !string.Equals(existing.ObjectPath, location.ObjectPath, System.StringComparison.Ordinal) ||
                existing.SecretNumber != location.SecretNumber)
            {
                continue;
            }

            return;
        }

        collectedSecretBonuses.Add(location);
    }

    private void ResetSecretBonusSession()
    {
        MuseumChessSession.Reset();
        EncounterRecovery.Reset();
        LevelExitCoordinator.Reset();
        WaveIntegrityVerifier.Reset();
        ItemSync.Reset();
        NativeMechanisms.Reset();
        worldObjectSync.Reset();
        sceneObjectStateSync.Reset();
        worldAudioSync.Reset();
        secretBonusSequences.Clear();
        secretBonusRateLimiter.Clear();
        collectedSecretBonuses.Clear();
        pendingSecretBonusRelays.Clear();
        pendingClientSecretBonus = null;
        pendingClientSecretBonusKey = "";
        SecretMissionSync.Reset();
        // Sequence numbering starts again from zero for the next session.
        nextSecretBonusSequence = 0;
    }

    private void OnPlayerLeft(uint id)
    {
        cheatGod.Remove(id);
        cheatNoclip.Remove(id);
        cheatFly.Remove(id);
        cheatRate.Remove(id);
        ForgetVoice(id);
        WorldInputSync.Forget(id);
        SharedHookEvents.Forget(id);
        RoomStreaming.Forget(id);
        AddSystemChat("leave:" + id, "A player left the room.",
            "Um player saiu da sala.", 3f);
        terminalSteamIds.Remove(id);
        EnemyMeleeSync.ForgetPlayer(id);
        resyncRequestRateLimiter.Remove(id);
        sceneObjectStateSync.OnPlayerLeft(id);
        ItemSync.ForgetPlayer(network, id);
        pendingRemoteAnimations.Remove(id);
        SceneLoadPatch.OnPlayerLeft(id);
        LevelProgressionCoordinator.ForgetPlayer(id);
        NativeMechanisms.Forget(id);
        // Team markers owned by the leaving player are removed from the shared list, in addition
        // to that player's rate limiter and sequence entries.
        activeTeamMarkers.RemoveAll(marker => marker.OwnerPlayerId == id);
        teamMarkerRateLimiter.Remove(id);
        teamMarkerSequences.Remove(id);
        fireRateLimiter.Remove(id);
        animationRateLimiter.Remove(id);
        coinProjectileRateLimiter.Remove(id);
        nailProjectileRateLimiter.Remove(id);
        Players.PlayerSawSync.RemovePlayer(id);
        rocketProjectileRateLimiter.Remove(id);
        worldAudioSync.RemovePlayer(id);
        damageRequestSequences.Remove(id);
        playerVitalsRequestSequences.Remove(id);
        PlayerVitalsRequestAuthority.ForgetPlayer(id);
        damageRequestRateLimiter.Remove(id);
        playerVitalsRateLimiter.Remove(id);
        secretBonusSequences.Remove(id);
        secretBonusRateLimiter.Remove(id);
        traversalClaimSequences.Remove(id);
        traversalClaimRateLimiter.Remove(id);
        SecretMissionSync.Forget(id);
        SceneChangeAuthority.Forget(id);
        doorStateSync.RemovePlayer(id);
        enemyProjectileSync.RemovePlayer(id);
        weaponPickupSync.RemovePlayer(id);
        Logger.LogInfo($"Player left: #{id}");
    }
}
