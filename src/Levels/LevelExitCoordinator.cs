/*
 * Runs a cooperative level exit through the FinalPit trigger, using Harmony prefixes on the pit's
 * enter and stay handlers and on the rank screen's level change. A client that touches a pit
 * stores a pending enter request and sends it to the host, resending once a second until a commit
 * arrives or 15 seconds pass. The host checks the request against the sender's latest snapshot and
 * the pit's trigger colliders, then broadcasts a commit. Both the host's own commit and a received
 * commit teleport the local player and run the pit's enter handler with the applying flag set, so
 * the prefix lets that call through.
 */
using System;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels
{
    internal static class LevelExitCoordinator
    {
        /// <summary>
        /// True only while ApplyLocal calls the pit's OnTriggerEnter, so that Enter returns true
        /// and the original handler runs instead of being intercepted again.
        /// </summary>
        static bool applying;
        /// <summary>
        /// The accepted exit: set by Commit on the host and by a received EnterCommit on clients.
        /// Non-null enables IsExiting and lets OnTriggerStay run on activePit.
        /// </summary>
        static LevelExitEvent committed;
        /// <summary>
        /// pendingSince starts the 15-second timeout. retryAt limits resends of both enter and
        /// continue requests to one per second, and continuePending keeps continue requests going
        /// after Continue was called.
        /// </summary>
        static LevelExitEvent pending; static float retryAt, pendingSince; static bool continuePending;
        /// <summary>
        /// Pit of the committed exit. Its secondPit flag is the current side of every CanReplace
        /// check.
        /// </summary>
        static FinalPit activePit;
        internal static bool IsExiting { get { return committed != null || pending != null; } }
        internal static void Reset() { pending = null; committed = null; activePit = null; continuePending = applying = false; retryAt = 0f; }
        /// <summary>
        /// The result is the prefix verdict: true runs the original OnTriggerEnter. Offline play,
        /// the ApplyLocal call, other colliders, a dead player and fakeEnd pits keep normal
        /// behaviour. A connected local entry always returns false, so the pit only fires later
        /// through ApplyLocal.
        /// </summary>
        internal static bool Enter(FinalPit pit, Collider other)
        {
            var p = BloodlinkPlugin.Instance; if (applying || p == null || !p.IsConnected) return true;
            var m = MonoSingleton<NewMovement>.Instance; if (pit == null || other == null || m == null || other.gameObject != m.gameObject || m.dead || pit.fakeEnd) return true;
            // Pits that cannot be identified, or that have a non-zero stage, are blocked without
            // any request.
            string scene, path; byte stage; if (!SceneObjectIdentity.TryBuild(pit, out scene, out path, out stage) || stage != 0) return false;
            // The first exit is always allowed. After that, only a move from a non-second pit to a
            // different second pit in the same scene is allowed, so touching the committed pit
            // again sends nothing.
            if (!LevelExitPolicy.CanReplace(committed?.Scene, committed?.Path, activePit != null && activePit.secondPit, scene, path, pit.secondPit)) return false;
            pendingSince = Time.unscaledTime;
            pending = new LevelExitEvent { Action = LevelExitAction.EnterRequest, Scene = scene, Path = path, Position = m.transform.position };
            // The host commits its own entry at once. A client sends now, and Update then resends
            // every second.
            if (p.IsHost) Commit(pit, pending, p); else SendPending(p); return false;
        }
        internal static void Update(BloodlinkPlugin plugin)
        {
            if (plugin == null || !plugin.IsConnected || plugin.IsHost || Time.unscaledTime < retryAt) return;
            // The timeout drops only the pending request; an existing commit is kept.
            if (pending != null && Time.unscaledTime - pendingSince > 15f) { pending = null; plugin.SetLevelTransitionStatus("The host did not confirm this exit. Leave the trigger and try again."); return; }
            if (pending != null) SendPending(plugin); else if (continuePending && committed != null) SendContinue(plugin);
        }
        static void SendPending(BloodlinkPlugin plugin) { retryAt = Time.unscaledTime + 1f; plugin.Network.SendToHost(MessageType.LevelExit, LevelExitCodec.Encode(pending)); }
        /// <summary>
        /// Prefix on FinalRank.LevelChange. Offline play and the host run it normally. A client
        /// never runs it locally; it asks the host to continue only when an exit is committed.
        /// </summary>
        internal static bool Continue()
        {
            var p = BloodlinkPlugin.Instance; if (p == null || !p.IsConnected || p.IsHost) return true;
            if (committed != null) { continuePending = true; SendContinue(p); }
            return false;
        }
        static void SendContinue(BloodlinkPlugin plugin)
        {
            retryAt = Time.unscaledTime + 1f;
            plugin.Network.SendToHost(MessageType.LevelContinue, LevelExitCodec.Encode(new LevelExitEvent { Action = LevelExitAction.ContinueRequest, Scene = committed.Scene, Path = committed.Path, Position = committed.Position }));
        }
        /// <summary>
        /// Messages for another scene are dropped. Clients accept only EnterCommit from the host.
        /// The host accepts requests only from known players, after scene snapshot sync is ready
        /// and outside a scene transition.
        /// </summary>
        internal static void Receive(uint sender, byte[] payload, BloodlinkPlugin plugin)
        {
            var message = LevelExitCodec.Decode(payload);
            if(!SceneObjectIdentity.IsCurrentScene(message.Scene)) return;
            if (!plugin.IsHost)
            {
                if (sender != Networking.NetworkService.HostId || message.Action != LevelExitAction.EnterCommit) return;
                var pit = SceneObjectIdentity.Resolve<FinalPit>(message.Scene, message.Path); if (pit == null) return;
                // Clients apply the same replace rule as Enter, so a late first-pit commit cannot
                // undo a second-pit one.
                if (!LevelExitPolicy.CanReplace(committed?.Scene, committed?.Path, activePit != null && activePit.secondPit, message.Scene, message.Path, pit.secondPit)) return;
                committed = message; pending = null; activePit = pit; ApplyLocal(pit, message.Position, plugin); return;
            }
        if (!plugin.Network.Players.ContainsKey(sender) || !plugin.Network.SceneSnapshotSyncReady || SceneLoadPatch.IsTransitionInProgress) return;
            if (message.Action == LevelExitAction.ContinueRequest)
            {
                if (committed == null || committed.Scene != message.Scene || committed.Path != message.Path || activePit == null) return;
                var stats = MonoSingleton<StatsManager>.Instance;
                // The host changes level only when its own final rank is complete, the second pit
                // is reached and a target level is set. LevelChange passes the patch because
                // Continue returns true on the host.
                if (stats == null || stats.fr == null || !stats.infoSent || !stats.fr.complete || !stats.fr.reachedSecondPit || string.IsNullOrWhiteSpace(stats.fr.targetLevelName)) return;
                stats.fr.LevelChange(false);
                return;
            }
            if (message.Action != LevelExitAction.EnterRequest) return;
            if (committed != null)
            {
                // A repeat request for the committed exit resends the commit to that player alone,
                // which covers a lost broadcast.
                if (committed.Scene == message.Scene && committed.Path == message.Path) { plugin.Network.SendToPlayer(sender, MessageType.LevelExit, LevelExitCodec.Encode(committed)); return; }
                var next = SceneObjectIdentity.Resolve<FinalPit>(message.Scene, message.Path);
                // A different pit replaces the committed exit only when it is a second pit and the
                // current one is not.
                if (next == null || !next.secondPit || activePit == null || activePit.secondPit) return;
            }
            PlayerSnapshot snapshot;
            // Needs a snapshot under 1 second old, non-zero health, flag bit 4 clear, and a
            // claimed position within 32 units of the snapshot (squared limit 1024).
            if (!plugin.Network.HasFreshPlayerSnapshot(sender, 1f)
                || !plugin.Network.Players.TryGetValue(sender, out snapshot)
                || snapshot.Health == 0 || (snapshot.MovementFlags & 4) != 0
                || (message.Position - snapshot.Position).sqrMagnitude > 32f * 32f) return;
            var pit = SceneObjectIdentity.Resolve<FinalPit>(message.Scene, message.Path);
            if (pit == null || pit.fakeEnd || !pit.isActiveAndEnabled) return;
            var authoritativePosition = (Vector3)snapshot.Position;
            bool reached = false;
            // At least one enabled trigger collider must lie within 3 units of the claimed
            // position. For example, 2.5 units gives 6.25, which is at most 9 and so is accepted.
            // IsReachable also rejects NaN or infinite distances.
            foreach (var trigger in pit.GetComponents<Collider>())
                if (trigger != null && trigger.enabled && trigger.isTrigger
                    && LevelExitPolicy.IsReachable(true, true,
                        (message.Position - authoritativePosition).sqrMagnitude,
                        (trigger.ClosestPoint(message.Position) - message.Position).sqrMagnitude))
                { reached = true; break; }
            if (reached) Commit(pit, message, plugin);
        }
        /// <summary>
        /// Changes the passed event in place to EnterCommit, so the same object is both stored and
        /// broadcast. Every known player is allowed a reposition first, because clients move to the
        /// committed position when the commit arrives.
        /// </summary>
        static void Commit(FinalPit pit, LevelExitEvent value, BloodlinkPlugin plugin)
        {
            value.Action = LevelExitAction.EnterCommit; committed = value; activePit = pit;
            pending = null;
            foreach (var player in plugin.Network.Players.Values)
                plugin.Network.AllowPlayerReposition(player.PlayerId);
            plugin.Network.BroadcastReliable(MessageType.LevelExit, LevelExitCodec.Encode(value));
            ApplyLocal(pit, value.Position, plugin);
            plugin.LogLevelTransition("Party entered the validated level exit: " + value.Path);
        }
        /// <summary>
        /// While connected, OnTriggerStay runs only for the committed pit or a fakeEnd pit.
        /// </summary>
        internal static bool CanRunStay(FinalPit pit)
        {
            var p = BloodlinkPlugin.Instance;
            return p == null || !p.IsConnected || pit.fakeEnd || (committed != null && activePit == pit);
        }
        /// <summary>
        /// Does nothing if the local player is dead or has no collider. Otherwise it sets the
        /// transform and rigidbody positions with a downward velocity of 5 before entering the pit.
        /// The finally block clears applying even if the handler throws.
        /// </summary>
        static void ApplyLocal(FinalPit pit, Vector3 position, BloodlinkPlugin plugin)
        {
            var movement = MonoSingleton<NewMovement>.Instance; if (movement == null || movement.dead || movement.playerCollider == null) return;
            applying = true;
            try { plugin.PrepareLevelExitPosition(); movement.transform.position = position; if (movement.rb != null) { movement.rb.position = position; movement.rb.velocity = Vector3.down * 5f; } pit.OnTriggerEnter(movement.playerCollider); }
            finally { applying = false; }
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(FinalPit), "OnTriggerEnter")]
    internal static class CooperativeLevelExitPatch
    {
        static bool Prefix(FinalPit __instance, Collider other) { return LevelExitCoordinator.Enter(__instance, other); }
    }
    [HarmonyLib.HarmonyPatch(typeof(FinalPit), "OnTriggerStay")]
    internal static class CooperativeLevelExitStayPatch
    {
        static bool Prefix(FinalPit __instance) { return LevelExitCoordinator.CanRunStay(__instance); }
    }
    [HarmonyLib.HarmonyPatch(typeof(FinalRank), "LevelChange")]
    internal static class CooperativeContinueLevelPatch
    {
        static bool Prefix() { return LevelExitCoordinator.Continue(); }
    }
}
