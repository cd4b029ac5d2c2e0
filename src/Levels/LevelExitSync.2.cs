/*
 * Coordinates a connected party's entry into a level-exit pit so that the host decides when the
 * exit happens. Harmony prefixes on the pit's trigger enter and stay and on the results screen's
 * level change route into the coordinator. A client records a pending request and resends it every
 * second until the host's commit arrives or 15 seconds pass. The host checks a request against the
 * sender's recent snapshot and the pit's trigger colliders, then commits, broadcasts and applies
 * it, and each client applies the received commit through ApplyLocal. Static fields hold the
 * single pending and committed exit, and Update must be called regularly to drive resends and the
 * results fallback.
 */
using System;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Levels;

internal static class LevelExitCoordinator
{
    /// <summary>
    /// Set only while ApplyLocal replays the pit's own OnTriggerEnter, so the Enter prefix lets
    /// that call through instead of treating it as a new request.
    /// </summary>
    private static bool applying;
    /// <summary>
    /// The confirmed exit; once set, only a second pit in the same scene may replace a committed
    /// first pit (see CanReplace).
    /// </summary>
    private static LevelExitEvent committed;
    /// <summary>
    /// A client's unconfirmed request, cleared when a commit arrives or after 15 seconds without
    /// one.
    /// </summary>
    private static LevelExitEvent pending;
    /// <summary>
    /// Shared throttle for request resends, continue resends and the stay patch's re-entry
    /// attempts.
    /// </summary>
    private static float retryAt;
    private static float pendingSince;
    private static bool continuePending;
    private static FinalPit activePit;
    /// <summary>
    /// Time after which Update forces the results if the native pit flow has not shown them; set to
    /// infinity once they are confirmed.
    /// </summary>
    private static float resultsDeadline;

    internal static bool IsExiting => committed != null || pending != null;
    internal static bool HasCommittedExit => committed != null;

    /// <summary>
    /// resultsDeadline and pendingSince are left as they are; they are only read while committed or
    /// pending is set.
    /// </summary>
    internal static void Reset()
    {
        pending = null;
        committed = null;
        activePit = null;
        continuePending = applying = false;
        retryAt = 0f;
    }

    /// <summary>
    /// Prefix result: true lets the native OnTriggerEnter run, false suppresses it. Offline play,
    /// other colliders, a dead player, fake ends and the coordinator's own replay pass through to
    /// native code.
    /// </summary>
    internal static bool Enter(FinalPit pit, Collider other)
    {
        var plugin = BloodlinkPlugin.Instance;
        if (applying || plugin == null || !plugin.IsConnected
            || pit == null || other == null || NewMovement.Instance == null
            || other.gameObject != NewMovement.Instance.gameObject
            || NewMovement.Instance.dead || pit.fakeEnd) return true;
        // A pit without a buildable identity, or with a nonzero index, is suppressed without
        // raising a request.
        if (!SceneObjectIdentity.TryBuild(pit, out var scene, out var path, out var index)
            || index != 0) return false;
        // True when the exit already in use is a second pit, which CanReplace uses to refuse any
        // further replacement.
        var migratingToSecond = activePit != null && activePit.secondPit;
        if (!LevelExitPolicy.CanReplace(committed?.Scene, committed?.Path,
            migratingToSecond, scene, path, pit.secondPit)) return false;
        // Starts the 15-second give-up timer checked in Update.
        pendingSince = Time.unscaledTime;
        pending = new LevelExitEvent {
            Action = LevelExitAction.EnterRequest, Scene = scene, Path = path,
            Position = NewMovement.Instance.transform.position
        };
        // The host commits at once; a client sends the request and keeps native entry blocked
        // until the commit comes back and is replayed through ApplyLocal.
        if (plugin.IsHost) Commit(pit, pending, plugin);
        else SendPending(plugin);
        return false;
    }

    /// <summary>
    /// Runs on both roles: after a commit it forces results once the deadline passes. Then, on
    /// clients only and at most once per retry interval, it drops a stale request, resends the
    /// request, or resends a continue.
    /// </summary>
    internal static void Update(BloodlinkPlugin plugin)
    {
        if (plugin == null || !plugin.IsConnected) return;
        if (committed != null && activePit != null && Time.unscaledTime >= resultsDeadline)
            EnsureLocalResults(activePit, plugin);
        if (plugin.IsHost || Time.unscaledTime < retryAt) return;
        // Example: a request made at t=10 is resent at about 11, 12 and so on, and dropped on the
        // first check after t=25.
        if (pending != null && Time.unscaledTime - pendingSince > 15f)
        {
            pending = null;
            plugin.SetLevelTransitionStatus(
                "The host did not confirm this exit. Leave the trigger and try again.");
        }
        else if (pending != null) SendPending(plugin);
        else if (continuePending && committed != null) SendContinue(plugin);
    }

    /// <summary>
    /// Arms the one-second retry before sending, so Update and the stay patch both wait for it.
    /// </summary>
    private static void SendPending(BloodlinkPlugin plugin)
    {
        retryAt = Time.unscaledTime + 1f;
        plugin.Network.SendToHost(MessageType.LevelExit,
            LevelExitCodec.Encode(pending));
    }

    /// <summary>
    /// Prefix on FinalRank.LevelChange: the host and offline play change level natively. A client
    /// never does; once an exit is committed, it asks the host to continue, and Update retries that
    /// request.
    /// </summary>
    internal static bool Continue()
    {
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || plugin.IsHost) return true;
        if (committed != null)
        {
            continuePending = true;
            SendContinue(plugin);
        }
        return false;
    }

    /// <summary>
    /// Reuses the committed scene, path and position so the host can match the request against its
    /// own committed exit.
    /// </summary>
    private static void SendContinue(BloodlinkPlugin plugin)
    {
        retryAt = Time.unscaledTime + 1f;
        plugin.Network.SendToHost(MessageType.LevelContinue,
            LevelExitCodec.Encode(new LevelExitEvent { Action = LevelExitAction.ContinueRequest,
                Scene = committed.Scene, Path = committed.Path,
                Position = committed.Position }));
    }

    /// <summary>
    /// Messages for another scene are dropped before any role-specific handling.
    /// </summary>
    internal static void Receive(uint sender, byte[] payload, BloodlinkPlugin plugin)
    {
        var message = LevelExitCodec.Decode(payload);
        if (!SceneObjectIdentity.IsCurrentScene(message.Scene)) return;

        if (!plugin.IsHost)
        {
            // Clients act only on commits whose sender id is 1.
            if (sender != 1u || message.Action != LevelExitAction.EnterCommit)
                return;
            var pit = SceneObjectIdentity.Resolve<FinalPit>(message.Scene, message.Path);
            if (pit == null) return;
            // The same replacement rule as Enter, so a repeated commit for the current pit is
            // ignored instead of being applied again.
            if (!LevelExitPolicy.CanReplace(committed?.Scene, committed?.Path,
                activePit != null && activePit.secondPit, message.Scene, message.Path,
                pit.secondPit))
                return;
            committed = message;
            pending = null;
            activePit = pit;
            ApplyLocal(pit, message.Position, plugin);
        }
        else
        {
            // Host side: ignore unknown senders, and any message that arrives before snapshot sync
            // is ready or during a scene transition.
            if (!plugin.Network.Players.ContainsKey(sender)
                || !plugin.Network.SceneSnapshotSyncReady
                || SceneLoadPatch.IsTransitionInProgress) return;
            if (message.Action == LevelExitAction.ContinueRequest)
            {
                // A continue counts only for the exit the host itself has committed.
                if (committed == null || committed.Scene != message.Scene
                    || committed.Path != message.Path || activePit == null) return;
                var stats = StatsManager.Instance;
                // The host's own results must be complete, with the second pit reached and a
                // target level named, before the party moves on.
                if (stats == null || stats.fr == null || !stats.infoSent || !stats.fr.complete
                    || !stats.fr.reachedSecondPit
                    || string.IsNullOrWhiteSpace(stats.fr.targetLevelName)) return;
                // The local host begins the next ordinary level transition.
                stats.fr.LevelChange(false);
                return;
            }
            if (message.Action != LevelExitAction.EnterRequest) return;
            if (committed != null)
            {
                // A repeat request for the committed exit gets the commit resent to that player
                // alone, so a client that missed the broadcast can still apply it.
                if (committed.Scene == message.Scene && committed.Path == message.Path)
                {
                    plugin.Network.SendToPlayer(sender, MessageType.LevelExit,
                        LevelExitCodec.Encode(committed));
                    return;
                }
                // With an exit already committed, a request goes on to validation only if it
                // targets a second pit while the active pit is a first pit.
                var secondPit = SceneObjectIdentity.Resolve<FinalPit>(message.Scene, message.Path);
                if (secondPit == null || !secondPit.secondPit || activePit == null || activePit.secondPit) return;
            }
            // Needs a snapshot under 1 second old, nonzero health, the dead movement flag
            // clear, and a claimed position within 32 units (1024 squared) of that snapshot.
            if (!plugin.Network.HasFreshPlayerSnapshot(sender, 1f)
                || !plugin.Network.Players.TryGetValue(sender, out var remote)
                || remote.Health == 0 || (remote.MovementFlags & PlayerMovementFlags.Dead) != 0
                || (message.Position - remote.Position).sqrMagnitude > 32f * 32f) return;
            var pit = SceneObjectIdentity.Resolve<FinalPit>(message.Scene, message.Path);
            if (pit == null || pit.fakeEnd || !pit.isActiveAndEnabled) return;
            bool confirmed = false;
            // Any one enabled trigger collider whose closest point lies within 3 units of the
            // claim confirms it. For example, a claim 2 units from the trigger and 10 from the
            // snapshot gives 4 and 100, within the limits of 9 and 1024. Freshness and life are
            // passed as true because they were checked above.
            foreach (var c in pit.GetComponents<Collider>())
            {
                if (c == null || !c.enabled || !c.isTrigger) continue;
                if (LevelExitPolicy.IsReachable(true, true,
                    (message.Position - remote.Position).sqrMagnitude,
                    (c.ClosestPoint(message.Position) - message.Position).sqrMagnitude))
                {
                    confirmed = true;
                    break;
                }
            }
            if (confirmed)
                Commit(pit, message, plugin);
        }
    }

    /// <summary>
    /// Turns the message into a commit and stores it before broadcasting, so a retried request that
    /// arrives later is answered from committed. On the host's own entry the pending object itself
    /// becomes the commit.
    /// </summary>
    private static void Commit(FinalPit pit, LevelExitEvent message, BloodlinkPlugin plugin)
    {
        message.Action = LevelExitAction.EnterCommit;
        committed = message; activePit = pit; pending = null;
        foreach (var remote in plugin.Network.Players.Values)
            plugin.Network.AllowPlayerReposition(remote.PlayerId);
        plugin.Network.BroadcastReliable(MessageType.LevelExit,
            LevelExitCodec.Encode(message));
        ApplyLocal(pit, message.Position, plugin);
        plugin.LogLevelTransition(
            "Party entered the validated level exit: " + message.Path);
    }

    /// <summary>
    /// Prefix on OnTriggerStay: the native stay runs offline, for fake ends and for the committed
    /// pit. Otherwise it is suppressed and, when nothing is pending, Enter is retried every 0.75
    /// seconds, so a player already inside the trigger can still request the exit.
    /// </summary>
    internal static bool CanRunStay(FinalPit pit, Collider other)
    {
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || pit.fakeEnd
            || (committed != null && activePit == pit)) return true;
        if (pending == null && Time.unscaledTime >= retryAt)
        {
            retryAt = Time.unscaledTime + 0.75f;
            Enter(pit, other);
        }
        // True only if the Enter just above committed this pit, which can happen only on the host.
        return committed != null && activePit == pit;
    }

    /// <summary>
    /// Moves the local player to the committed position with a 5-unit downward velocity and replays
    /// the trigger entry; a dead player goes straight to forced results.
    /// </summary>
    private static void ApplyLocal(FinalPit pit, Vector3 position,
        BloodlinkPlugin plugin)
    {
        var movement = NewMovement.Instance;
        if (movement == null || movement.playerCollider == null) return;
        // Gives the native pit flow 6 seconds before Update starts forcing results.
        resultsDeadline = Time.unscaledTime + 6f;
        if (movement.dead)
        {
            EnsureLocalResults(pit, plugin);
            return;
        }

        applying = true;
        try
        {
            plugin.PrepareLevelExitPosition();
            // Start is rerun when the pit is not bound to this player's object or has no sm.
            if (pit.player != movement.gameObject || pit.sm == null)
                pit.Start();
            movement.transform.position = position;
            if (movement.rb != null)
            {
                movement.rb.position = position;
                movement.rb.velocity = Vector3.down * 5f;
            }
            pit.OnTriggerEnter(movement.playerCollider);
        }
        finally
        {
            // Cleared in finally, so a throwing native trigger cannot leave Enter letting every
            // call through.
            applying = false;
        }
    }

    /// <summary>
    /// Fallback that Update reruns every second after the deadline. Once the pit and stats have
    /// both sent info and, for a second pit, the second pit is marked reached, the deadline becomes
    /// infinite and the calls stop.
    /// </summary>
    private static void EnsureLocalResults(FinalPit pit, BloodlinkPlugin plugin)
    {
        resultsDeadline = Time.unscaledTime + 1f;
        var stats = StatsManager.Instance;
        var movement = NewMovement.Instance;
        if (stats == null || stats.fr == null || movement == null || pit == null) return;
        if (pit.infoSent && stats.infoSent && (!pit.secondPit || stats.fr.reachedSecondPit))
        {
            resultsDeadline = float.PositiveInfinity;
            return;
        }
        if (pit.player != movement.gameObject || pit.sm == null) pit.Start();
        plugin.PrepareLevelExitPosition();
        if (movement.rb != null) movement.rb.velocity = Vector3.zero;
        if (!pit.infoSent) pit.SendInfo();
        // The second pit is marked reached only after stats have sent info, which matches the
        // completion check above.
        if (stats.infoSent && pit.secondPit) stats.fr.reachedSecondPit = true;
    }
}

[HarmonyPatch(typeof(FinalPit), nameof(FinalPit.OnTriggerEnter))]
internal static class CooperativeLevelExitPatch
{
    private static bool Prefix(FinalPit __instance, Collider other)
        => LevelExitCoordinator.Enter(__instance, other);
}

[HarmonyPatch(typeof(FinalPit), nameof(FinalPit.OnTriggerStay))]
internal static class CooperativeLevelExitStayPatch
{
    private static bool Prefix(FinalPit __instance, Collider other)
        => LevelExitCoordinator.CanRunStay(__instance, other);
}

[HarmonyPatch(typeof(FinalRank), nameof(FinalRank.LevelChange))]
internal static class CooperativeContinueLevelPatch
{
    private static bool Prefix() => LevelExitCoordinator.Continue();
}


/// <summary>
/// Pure checks with no state, shared by the Enter and Receive paths.
/// </summary>
internal static class LevelExitPolicy
{
    /// <summary>
    /// With nothing committed (null path) any named exit is allowed. Otherwise the scenes must
    /// match ordinally and the exit must move from a first pit to a different second pit. For
    /// example, committed first pit A plus new second pit B gives true, while a committed second
    /// pit gives false.
    /// </summary>
    internal static bool CanReplace(string currentScene, string currentPath,
        bool currentSecond, string nextScene, string nextPath, bool nextSecond)
    {
        if (string.IsNullOrWhiteSpace(nextScene) || string.IsNullOrWhiteSpace(nextPath))
            return false;
        if (currentPath == null) return true;
        return string.Equals(currentScene, nextScene, StringComparison.Ordinal)
            && currentPath != nextPath && !currentSecond && nextSecond;
    }

    /// <summary>
    /// Both distances are squared: at most 1024 (32 units) from the snapshot and 9 (3 units) from
    /// the trigger; NaN, infinite or negative values fail.
    /// </summary>
    internal static bool IsReachable(bool fresh, bool alive,
        float snapshotDistanceSquared, float triggerDistanceSquared)
    {
        return fresh && alive
            && Finite(snapshotDistanceSquared) && Finite(triggerDistanceSquared)
            && snapshotDistanceSquared >= 0f
            && snapshotDistanceSquared <= 32f * 32f
            && triggerDistanceSquared >= 0f
            && triggerDistanceSquared <= 3f * 3f;
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
