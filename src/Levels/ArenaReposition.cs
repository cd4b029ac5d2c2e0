/*
 * Replicates arena activations and wave advances so that the host decides when each one happens
 * and clients follow. On a client, the Harmony prefixes block `ActivateArena.Activate` and
 * `ActivateNextWave.FixedUpdate`. A blocked arena activation becomes a request that `Update`
 * resends to the host until it is confirmed. The host checks each request against the sender's
 * position and rate, then activates the arena itself. Its postfix then broadcasts the change.
 * Clients apply host events in `Receive`, or park them in `deferred` until the target object
 * resolves. The host keeps the latest payload per object in `committed` and replays it to players
 * who join later.
 */
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Core;
using UnityEngine;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Levels;

internal static class LevelProgressionCoordinator
{
    /// <summary>
    /// True only while `Receive` calls `Activate` for a host event, so the client prefix lets that
    /// one call through instead of turning it back into a request.
    /// </summary>
    private static bool applyingRemoteArenaActivation;
    /// <summary>
    /// Set to the health wave whose `Update` is being driven by a host event, and cleared in a
    /// `finally` so it never outlives that call.
    /// </summary>
    internal static ActivateNextWaveHP PermittedHealthWave;
    /// <summary>
    /// Unscaled time before which `Update` does nothing, which spaces resends and deferred retries
    /// one second apart.
    /// </summary>
    private static float retryAt;

    /// <summary>
    /// Waves allowed to run exactly one client `FixedUpdate`; each entry is consumed by
    /// `ShouldRunWaveTick`.
    /// </summary>
    private static readonly HashSet<ActivateNextWave> authorizedRemoteWaves = new();
    /// <summary>
    /// Client-side time of the last successful request per arena, used for the one-second throttle.
    /// </summary>
    private static readonly Dictionary<ActivateArena, float> lastArenaRequestAt = new();
    private static readonly Networking.DamageRequestRateLimiter hostArenaRequestLimiter = new(2f, 1.5f);
    /// <summary>
    /// Host-side: the last broadcast payload per `EventKey`, so a repeated event for the same
    /// object and kind overwrites rather than accumulates.
    /// </summary>
    private static readonly Dictionary<string, byte[]> committed = new();
    /// <summary>
    /// Client-side host events whose target did not resolve yet, keyed like `committed`.
    /// </summary>
    private static readonly Dictionary<string, Deferred> deferred = new();
    /// <summary>
    /// Client-side pending arena requests, keyed by scene, path and component without the kind,
    /// matching the removal in `Receive`.
    /// </summary>
    private static readonly Dictionary<string, byte[]> requested = new();

    private sealed class Deferred
    {
        public byte[] Payload = null!;
        public float ExpiresAt;
    }

    /// <summary>
    /// The key includes the kind, so an arena activation and a wave advance on the same component
    /// are tracked separately.
    /// </summary>
    private static string EventKey(Networking.LevelProgressionEventData data) =>
        data.SceneName + "|" + data.ObjectPath + "|" + data.ComponentIndex + "|" + data.Kind;

    private static void Broadcast(Networking.NetworkService network, byte[] payload)
    {
        // Re-decodes the payload only to build its key, so callers pass just the encoded bytes.
        var data = Networking.LevelProgressionEventCodec.Decode(payload);
        committed[EventKey(data)] = payload;
        network.BroadcastReliable(Networking.MessageType.LevelProgression, payload);
    }

    /// <summary>
    /// Sends every committed event to one player, letting a late joiner catch up on arenas and
    /// waves already advanced in this scene.
    /// </summary>
    internal static void SendCurrentToPlayer(Networking.NetworkService network, uint playerId)
    {
        foreach (var payload in committed.Values)
            network.SendToPlayer(playerId, Networking.MessageType.LevelProgression, payload);
    }

    internal static void Update()
    {
        var plugin = BloodlinkPlugin.Instance;
        // Runs only on a connected client; the host never resends or defers.
        if (plugin == null || !plugin.IsConnected || plugin.IsHost || Time.unscaledTime < retryAt)
            return;
        retryAt = Time.unscaledTime + 1f;
        // Resend pending requests until the host confirms them.
        foreach (var payload in requested.Values)
            plugin.Network.SendToHost(Networking.MessageType.LevelProgression, payload);

        // Iterates over a copy of the keys because `Receive` can remove the entry being processed.
        foreach (var key in new List<string>(deferred.Keys))
        {
            var item = deferred[key];
            if (item.ExpiresAt < Time.unscaledTime)
            {
                deferred.Remove(key);
                continue;
            }
            // Replays under sender id 1, the only id `Receive` accepts host events from, so the
            // deferred event passes that check. For example, an entry deferred at time 10 is
            // retried each second and dropped once time passes 40.
            Receive(1, item.Payload);
        }
    }

    /// <summary>
    /// Full teardown; unlike `OnSceneChanged`, it also clears the host's per-player request
    /// limiter.
    /// </summary>
    internal static void Reset()
    {
        authorizedRemoteWaves.Clear();
        PermittedHealthWave = null;
        lastArenaRequestAt.Clear();
        hostArenaRequestLimiter.Clear();
        applyingRemoteArenaActivation = false;
        committed.Clear();
        deferred.Clear();
        requested.Clear();
        retryAt = 0f;
    }

    /// <summary>
    /// Same as `Reset` except the request limiter is kept across scenes.
    /// </summary>
    internal static void OnSceneChanged()
    {
        authorizedRemoteWaves.Clear();
        PermittedHealthWave = null;
        lastArenaRequestAt.Clear();
        applyingRemoteArenaActivation = false;
        // Replicated activation state is intentionally not carried into
        // the destination scene.
        committed.Clear();
        deferred.Clear();
        requested.Clear();
        retryAt = 0f;
    }

    /// <summary>
    /// Drops a departed player's rate-limit state on the host.
    /// </summary>
    internal static void ForgetPlayer(uint playerId)
    {
        hostArenaRequestLimiter.Remove(playerId);
    }

    internal static void RequestArenaActivation(ActivateArena arena)
    {
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || plugin.IsHost || arena == null) return;
        if (!SceneObjectIdentity.TryBuild(arena, out var scene, out var path, out var component))
            return;
        // Bound request frequency for every accepted arena.
        if (lastArenaRequestAt.TryGetValue(arena, out var requestedAt) &&
            Time.unscaledTime - requestedAt < 1f)
            return;
        // The payload is stored before sending so that `Update` keeps resending it even if this
        // send fails.
        var payload = Networking.LevelProgressionEventCodec.Encode(
            Networking.LevelProgressionEventKind.ArenaActivationRequest,
            scene, path, component);
        requested[scene + "|" + path + "|" + component] = payload;
        // The throttle time is recorded only when the send succeeds, so a failed send can be
        // retried on the next call.
        if (plugin.Network.SendToHost(Networking.MessageType.LevelProgression, payload))
            lastArenaRequestAt[arena] = Time.unscaledTime;
    }

    internal static bool ShouldRunArenaActivation(ActivateArena arena)
    {
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || plugin.IsHost) return true;
        // Scenario application by `ItemSync` and host-driven activation bypass the request path;
        // any other client activation is replaced by a request and skipped.
        if (ItemSync.IsApplyingScenario || applyingRemoteArenaActivation) return true;
        RequestArenaActivation(arena);
        return false;
    }

    internal static void ArenaActivationCompleted(ActivateArena arena, bool wasActivated)
    {
        var plugin = BloodlinkPlugin.Instance;
        // Acts only on the host and only for a real transition: not activated before the call,
        // activated after it.
        if (plugin == null || !plugin.IsHost || !plugin.IsConnected || wasActivated || arena == null ||
            !arena.activated) return;
        // Reposition permission is granted to all players before the activation is broadcast.
        foreach (var player in plugin.Network.Players.Values)
            plugin.Network.AllowPlayerReposition(player.PlayerId);
        plugin.RelocateLocalPlayerIntoArena(arena);
        if (!SceneObjectIdentity.TryBuild(arena, out var scene, out var path, out var component))
            return;
        var payload = Networking.LevelProgressionEventCodec.Encode(
            Networking.LevelProgressionEventKind.ArenaActivated, scene, path, component);
        Broadcast(plugin.Network, payload);
    }

    internal static bool ShouldRunWaveTick(ActivateNextWave wave, out bool wasActivated)
    {
        wasActivated = wave != null && wave.activated;
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected) return true;
        if (plugin.IsHost)
        {
            WaveIntegrityVerifier.Observe(wave);
            return true;
        }
        // This is the only client path allowed to activate the next wave.
        if (wave == null || !authorizedRemoteWaves.Remove(wave)) return false;
        // Raises `deadEnemies` to at least `enemyCount` before the one permitted client tick.
        wave.deadEnemies = Mathf.Max(wave.deadEnemies, wave.enemyCount);
        return true;
    }

    /// <summary>
    /// Broadcasts a wave advance only when this host tick changed `activated` from false to true.
    /// </summary>
    internal static void WaveTickCompleted(ActivateNextWave wave, bool wasActivated)
    {
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsHost || !plugin.IsConnected || wasActivated || wave == null ||
            !wave.activated) return;
        if (!SceneObjectIdentity.TryBuild(wave, out var scene, out var path, out var component))
            return;
        var payload = Networking.LevelProgressionEventCodec.Encode(
            Networking.LevelProgressionEventKind.WaveAdvanced, scene, path, component);
        Broadcast(plugin.Network, payload);
    }

    internal static void Receive(uint senderId, byte[] payload)
    {
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected) return;
        var data = Networking.LevelProgressionEventCodec.Decode(payload);
        if (!SceneObjectIdentity.IsCurrentScene(data.SceneName)) return;
        if (plugin.IsHost)
        {
            // The host acts only on activation requests; any other kind sent to it is ignored.
            if (data.Kind != Networking.LevelProgressionEventKind.ArenaActivationRequest) return;
            // The sender must have a player snapshot no older than 0.5 seconds, so the position
            // checked below is recent.
            if (!plugin.Network.HasFreshPlayerSnapshot(senderId, 0.5f)) return;
            if (!hostArenaRequestLimiter.TryAccept(senderId, plugin.Network.NetworkTimeSeconds)) return;
            if (!plugin.Network.Players.TryGetValue(senderId, out var requester) ||
                (requester.MovementFlags & PlayerMovementFlags.Dead) != 0) return;
            var arena = SceneObjectIdentity.Resolve<ActivateArena>(
                data.SceneName, data.ObjectPath, data.ComponentIndex);
            // Rejects unknown or already active arenas, and requesters not near an active trigger
            // collider.
            if (arena == null || arena.activated || !IsPlayerInsideArenaTrigger(arena, requester.Position))
                return;
            // When the arena waits on a status value, the parent `ArenaStatus` must have reached
            // it; for example, with `waitForStatus` 2 and `currentStatus` 1 the request is
            // dropped.
            if (arena.waitForStatus > 0)
            {
                var status = arena.GetComponentInParent<ArenaStatus>();
                if (status == null || status.currentStatus < arena.waitForStatus) return;
            }
            // On the host the prefix allows this call, and the postfix then broadcasts
            // `ArenaActivated` to everyone.
            arena.Activate();
            return;
        }
        // Clients accept host events only from sender id 1.
        if (senderId != 1) return;
        var key = EventKey(data);
        if (data.Kind == Networking.LevelProgressionEventKind.ArenaActivated)
        {
            // Defer the event until the target component exists.
            // This avoids losing a client activation that races a scene load.
            var target = SceneObjectIdentity.Resolve<ActivateArena>(
                data.SceneName, data.ObjectPath, data.ComponentIndex);
            if (target == null)
            {
                // Only the first deferred copy is kept, so its 30-second expiry is not extended by
                // repeats.
                if (!deferred.ContainsKey(key))
                    deferred[key] = new Deferred { Payload = payload, ExpiresAt = Time.unscaledTime + 30f };
                return;
            }
            deferred.Remove(key);
            // A confirmed activation ends the matching request and its throttle, stopping the
            // resends in `Update`.
            requested.Remove(data.SceneName + "|" + data.ObjectPath + "|" + data.ComponentIndex);
            lastArenaRequestAt.Remove(target);
            // Even if the arena is already active locally, the player is still moved into it.
            if (target.activated)
            {
                plugin.RelocateLocalPlayerIntoArena(target);
                return;
            }
            // The flag must be set before `Activate` so the client prefix lets the call run.
            applyingRemoteArenaActivation = true;
            try { target.Activate(); }
            finally { applyingRemoteArenaActivation = false; }
            plugin.RelocateLocalPlayerIntoArena(target);
        }
        else if (data.Kind == Networking.LevelProgressionEventKind.HealthWaveAdvanced)
        {
            var target = SceneObjectIdentity.Resolve<ActivateNextWaveHP>(
                data.SceneName, data.ObjectPath, data.ComponentIndex);
            if (target == null)
            {
                if (!deferred.ContainsKey(key))
                    deferred[key] = new Deferred { Payload = payload, ExpiresAt = Time.unscaledTime + 30f };
                return;
            }
            deferred.Remove(key);
            if (target.activated) return;
            // Clear the health-owner target while running exactly one
            // vanilla tick, then restore it.
            var originalTarget = target.target;
            // This wave is marked as permitted for the single `Update` call, and both the mark and
            // `target.target` are restored in `finally` even if `Update` throws.
            PermittedHealthWave = target;
            try { target.target = null; target.Update(); }
            finally { target.target = originalTarget; PermittedHealthWave = null; }
        }
        else if (data.Kind == Networking.LevelProgressionEventKind.WaveAdvanced)
        {
            var target = SceneObjectIdentity.Resolve<ActivateNextWave>(
                data.SceneName, data.ObjectPath, data.ComponentIndex);
            if (target == null)
            {
                if (!deferred.ContainsKey(key))
                    deferred[key] = new Deferred { Payload = payload, ExpiresAt = Time.unscaledTime + 30f };
                return;
            }
            deferred.Remove(key);
            if (target.activated) return;
            target.deadEnemies = Mathf.Max(target.deadEnemies, target.enemyCount);
            // The authorization is consumed by the prefix during this call; the `finally` removal
            // covers a tick that never reaches it.
            authorizedRemoteWaves.Add(target);
            try { target.FixedUpdate(); }
            finally { authorizedRemoteWaves.Remove(target); }
        }
    }

    /// <summary>
    /// Same transition rule as `WaveTickCompleted`, for health-based waves.
    /// </summary>
    internal static void HealthWaveCompleted(ActivateNextWaveHP wave, bool wasActivated)
    {
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || !plugin.IsHost || wasActivated || wave == null ||
            !wave.activated) return;
        if (!SceneObjectIdentity.TryBuild(wave, out var scene, out var path, out var component))
            return;
        var payload = Networking.LevelProgressionEventCodec.Encode(
            Networking.LevelProgressionEventKind.HealthWaveAdvanced, scene, path, component);
        Broadcast(plugin.Network, payload);
    }

    /// <summary>
    /// Measures proximity to the arena's trigger colliders, and uses a fixed radius only when the
    /// arena has none active.
    /// </summary>
    private static bool IsPlayerInsideArenaTrigger(ActivateArena arena, Vector3 playerPosition)
    {
        var colliders = new HashSet<Collider>();
        // Parent and child searches both include the arena's own object, and the set removes the
        // overlap.
        foreach (var collider in arena.GetComponentsInParent<Collider>(true))
            if (collider != null) colliders.Add(collider);
        foreach (var collider in arena.GetComponentsInChildren<Collider>(true))
            if (collider != null) colliders.Add(collider);
        bool hasActiveTriggerVolume = false;
        foreach (var collider in colliders)
        {
            if (collider == null || !collider.enabled || !collider.isTrigger ||
                !collider.gameObject.activeInHierarchy) continue;
            hasActiveTriggerVolume = true;
            // The player passes within 3.5 units of the closest point on any active trigger,
            // comparing squared distances (12.25).
            if ((collider.ClosestPoint(playerPosition) - playerPosition).sqrMagnitude <= 3.5f * 3.5f)
                return true;
        }
        // When an active trigger exists but the player is outside all of them, the fallback radius
        // is not used.
        if (hasActiveTriggerVolume) return false;
        // Unity can place a generic arena trigger on another object. In that
        // case a fixed radius bounds the activation.
        return (playerPosition - arena.transform.position).sqrMagnitude <= 100f * 100f;
    }
}

/// <summary>
/// A Harmony prefix returning false skips `Activate`; the postfix still runs, and `__state` carries
/// the pre-call `activated` value to it.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(ActivateArena), nameof(ActivateArena.Activate))]
internal static class ActivateArenaReplicationPatch
{
    private static bool Prefix(ActivateArena __instance, out bool __state)
    {
        __state = __instance != null && __instance.activated;
        return LevelProgressionCoordinator.ShouldRunArenaActivation(__instance!);
    }

    private static void Postfix(ActivateArena __instance, bool __state)
        => LevelProgressionCoordinator.ArenaActivationCompleted(__instance, __state);
}

/// <summary>
/// The prefix's out value records whether the wave was already activated, so the postfix broadcasts
/// only a change made during this tick.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(ActivateNextWave), nameof(ActivateNextWave.FixedUpdate))]
internal static class ActivateNextWaveReplicationPatch
{
    private static bool Prefix(ActivateNextWave __instance, out bool __state)
        => LevelProgressionCoordinator.ShouldRunWaveTick(__instance, out __state);

    private static void Postfix(ActivateNextWave __instance, bool __state)
        => LevelProgressionCoordinator.WaveTickCompleted(__instance, __state);
}
