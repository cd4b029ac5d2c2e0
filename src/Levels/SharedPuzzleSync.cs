/*
 * Keeps puzzle controllers in step between a host and its clients. On a client, Harmony prefixes
 * stop the local click, hover and release handling and send a command to the host instead. The
 * host checks the sender, replays the action on its own controller and broadcasts the resulting
 * panel colours and solved/in-progress flags. Clients apply those states, and any state that
 * cannot be resolved yet waits in a pending table that Update retries. The host also rebroadcasts
 * every second and can send the full set to one player, while the applying counter marks host-side
 * replays so the patched methods run normally during them.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels
{
    internal static class SharedPuzzleSync
    {
        /// <summary>
        /// sequence numbers this client's outgoing commands and revision numbers the host's
        /// outgoing states, and both skip zero when they wrap. applying stays above zero while the
        /// host replays a remote command.
        /// </summary>
        private static uint sequence, revision; private static int applying;
        private static float refreshAt, publishAt;
        private static PuzzleController[] controllers = Array.Empty<PuzzleController>();
        /// <summary>
        /// Both tables are keyed by "path|index". pending holds the newest unapplied state per
        /// controller, and applied holds the last revision applied to each.
        /// </summary>
        private static readonly Dictionary<string, PuzzleStateData> pending = new Dictionary<string, PuzzleStateData>(StringComparer.Ordinal);
        private static readonly Dictionary<string, uint> applied = new Dictionary<string, uint>(StringComparer.Ordinal);
        private static readonly ReliableEventSequenceTracker requests = new ReliableEventSequenceTracker();
        private static readonly DamageRequestRateLimiter rate = new DamageRequestRateLimiter(30f, 40f);
        private static BloodlinkPlugin Plugin => BloodlinkPlugin.Instance;
        private static bool Ready => Plugin != null && Plugin.IsConnected && Plugin.Network.SceneSnapshotSyncReady && !SceneLoadPatch.BlocksSharedWorldSimulation;
        private static bool Eligible(PuzzleController c) => c != null && SceneObjectIdentity.IsCurrentScene(c.gameObject.scene.name) && SceneObjectIdentity.HasPrimedIdentity(c.transform) && !SceneObjectIdentity.IsCheckpointBackup(c.transform);
        internal static void Reset() { controllers = Array.Empty<PuzzleController>(); pending.Clear(); applied.Clear(); requests.Clear(); rate.Clear(); sequence = revision = 0; applying = 0; refreshAt = publishAt = 0; }
        /// <summary>
        /// Harmony prefix result: true lets the original method run (host, offline, ineligible
        /// controller, or a host-side replay). On a connected client it always returns false, so
        /// the action happens only through the host; when not Ready the input is dropped.
        /// </summary>
        internal static bool Route(PuzzleController c, byte action, PuzzlePanel panel)
        {
            if (applying > 0 || Plugin == null || !Plugin.IsConnected || !Eligible(c) || Plugin.IsHost) return true;
            if (!Ready) return false;
            if (!SceneObjectIdentity.TryBuild(c, out string scene, out string path, out byte index)) return false;
            string panelPath = "";
            // A null panel (release) is sent as an empty path. A panel whose path cannot be built
            // cancels the command.
            if (panel != null && !SceneObjectIdentity.TryBuildPath(panel.transform, out panelPath)) return false;
            // Wraps from uint.MaxValue to 1, because zero is skipped.
            if (++sequence == 0) sequence = 1;
            Plugin.Network.SendToHost(MessageType.PuzzleCommand, PuzzleStateCodec.Encode(new PuzzleStateData { Scene = scene, Path = path, Index = index, Revision = sequence, Action = action, Panel = panelPath }));
            return false;
        }
        internal static void Publish(PuzzleController c, uint? recipient = null)
        {
            // A targeted send skips the Ready check so a joining player can receive current state.
            // Nothing is published during a replay; Receive publishes once the replay ends.
            if (Plugin == null || !Plugin.IsConnected || !Plugin.IsHost || !Eligible(c) || applying > 0 || (!recipient.HasValue && !Ready)) return;
            if (!SceneObjectIdentity.TryBuild(c, out string scene, out string path, out byte index)) return;
            var paths = new List<string>(); var colors = new List<byte>();
            // Walks up to the shorter of the two lists. A null panel, or one whose path cannot be
            // built, is dropped together with its colour, so paths and colours stay paired.
            for (int i = 0; i < Math.Min(c.activatedPanels.Count, c.activatedColors.Count); i++)
            {
                if (c.activatedPanels[i] != null && SceneObjectIdentity.TryBuildPath(c.activatedPanels[i].transform, out string panelPath)) { paths.Add(panelPath); colors.Add((byte)c.activatedColors[i]); }
            }
            if (++revision == 0) revision = 1;
            // Flags bit 1 carries solved and bit 2 carries puzzleInProgress; Apply decodes the
            // same bits.
            var data = PuzzleStateCodec.Encode(new PuzzleStateData { Scene = scene, Path = path, Index = index, Revision = revision, Flags = (byte)((c.solved ? 1 : 0) | (c.puzzleInProgress ? 2 : 0)), Panels = paths.ToArray(), Colors = colors.ToArray() });
            if (recipient.HasValue) Plugin.Network.SendToPlayer(recipient.Value, MessageType.PuzzleState, data);
            else Plugin.Network.BroadcastReliable(MessageType.PuzzleState, data);
        }
        internal static void Update()
        {
            if (!Ready) return;
            // With no other players the host skips work and clears refreshAt, so the controller
            // list is rebuilt at once when someone joins.
            if (Plugin.IsHost && Plugin.Network.Players.Count <= 1) { refreshAt = 0; return; }
            if (Time.unscaledTime >= refreshAt) { refreshAt = Time.unscaledTime + 5.0f; controllers = SceneQuery.Find<PuzzleController>(true); }
            if (Plugin.IsHost)
            {
                if (Time.unscaledTime < publishAt) return;
                publishAt = Time.unscaledTime + 1.0f;
                foreach (var c in controllers) if (c != null && c.isActiveAndEnabled) Publish(c);
            }
            else if (pending.Count > 0)
            {
                var ready = new List<string>();
                // Keys are collected first and removed afterwards, because a dictionary cannot be
                // changed while it is being enumerated.
                foreach (var entry in pending) if (Apply(entry.Value)) ready.Add(entry.Key);
                foreach (var key in ready) pending.Remove(key);
            }
        }
        internal static void SendCurrent(uint player)
        {
            if (Plugin == null || !Plugin.IsConnected || !Plugin.IsHost) return;
            foreach (var c in SceneQuery.Find<PuzzleController>(true)) Publish(c, player);
        }
        internal static void Receive(uint sender, byte[] bytes, bool command)
        {
            if (Plugin == null || !Plugin.IsConnected || (command && !Ready)) return;
            PuzzleStateData s = PuzzleStateCodec.Decode(bytes);
            if (!SceneObjectIdentity.IsCurrentScene(s.Scene)) return;
            if (command)
            {
                // A command is dropped unless this is the host, the action is nonzero, the
                // sender's snapshot is under one second old, the rate limit and per-sender
                // sequence accept it, and the sender is known, alive and not flagged dead.
                if (!Plugin.IsHost || s.Action == 0 || !Plugin.Network.HasFreshPlayerSnapshot(sender, 1.0f) || !rate.TryAccept(sender, Time.unscaledTime) || !requests.TryAccept(sender, s.Revision) || !Plugin.Network.Players.TryGetValue(sender, out PlayerSnapshot player) || player.Health == 0 || (player.MovementFlags & PlayerMovementFlags.Dead) != 0) return;
                PuzzleController c = SceneObjectIdentity.Resolve<PuzzleController>(s.Scene, s.Path, s.Index);
                PuzzlePanel panel = string.IsNullOrEmpty(s.Panel) ? null : SceneObjectIdentity.Resolve<PuzzlePanel>(s.Scene, s.Panel, 0);
                // 400 is 20 units squared. Actions 1 and 2 also need a panel that belongs to this
                // controller.
                if (!Eligible(c) || !c.isActiveAndEnabled || (c.transform.position - player.Position).sqrMagnitude > 400f || (s.Action < 3 && (panel == null || panel.GetComponentInParent<PuzzleController>(true) != c))) return;
                // While applying is raised, Route lets Clicked/Hovered run and their postfix
                // Publish is skipped.
                applying++;
                try
                {
                    // Action 3 (release) clicks the last activated panel only when a puzzle is in
                    // progress, checkForHold is not positive and at least one panel is active.
                    if (s.Action == 1) c.Clicked(panel);
                    else if (s.Action == 2) c.Hovered(panel);
                    else if (c.puzzleInProgress && c.checkForHold <= 0 && c.activatedPanels.Count > 0) c.Clicked(c.activatedPanels[c.activatedPanels.Count - 1]);
                }
                finally { applying--; }
                // One broadcast after the replay carries the final state.
                Publish(c);
                return;
            }
            // States are accepted only by clients, only from sender 1, and only with action 0.
            if (Plugin.IsHost || sender != 1 || s.Action != 0) return;
            string key = s.Path + "|" + s.Index;
            // Wrap-aware comparison: revision 3 after 4294967295 gives a difference of 4 and is
            // accepted, while an equal or older revision is ignored.
            if (applied.TryGetValue(key, out uint done) && (int)(s.Revision - done) <= 0) return;
            if (pending.TryGetValue(key, out PuzzleStateData old) && (int)(s.Revision - old.Revision) <= 0) return;
            // A state that cannot be applied yet is kept for Update. New keys stop at 128, but
            // existing keys can still be replaced with newer states.
            if (Ready && Apply(s)) pending.Remove(key); else if (pending.Count < 128 || pending.ContainsKey(key)) pending[key] = s;
        }
        private static bool Apply(PuzzleStateData s)
        {
            PuzzleController c = SceneObjectIdentity.Resolve<PuzzleController>(s.Scene, s.Path, s.Index);
            // Every lookup is checked before any panel changes, so a failed Apply leaves the
            // controller untouched and returns false for a later retry.
            if (!Eligible(c) || c.panels == null) return false;
            var panels = new PuzzlePanel[s.Panels.Length];
            for (int i = 0; i < panels.Length; i++) { panels[i] = SceneObjectIdentity.Resolve<PuzzlePanel>(s.Scene, s.Panels[i], 0); if (panels[i] == null || panels[i].img == null) return false; }
            foreach (var panel in c.panels) if (panel == null || panel.img == null || panel.pl == null) return false;
            // Every panel is cleared first, and then only the sent panels are lit in order, which
            // rebuilds activatedPanels and activatedColors to match the host.
            foreach (var panel in c.panels) panel.DeActivate();
            c.activatedPanels.Clear(); c.activatedColors.Clear();
            for (int i = 0; i < panels.Length; i++) { TileColor color = (TileColor)s.Colors[i]; panels[i].Activate(color); c.activatedPanels.Add(panels[i]); c.activatedColors.Add(color); }
            c.solved = (s.Flags & 1) != 0; c.puzzleInProgress = (s.Flags & 2) != 0;
            applied[s.Path + "|" + s.Index] = s.Revision;
            return true;
        }
    }
    /// <summary>
    /// The postfix runs even when the prefix skipped the original. On a client Publish returns at
    /// once, and on the host it broadcasts the new state after a local action.
    /// </summary>
    [HarmonyPatch(typeof(PuzzleController), nameof(PuzzleController.Clicked))] internal static class SharedPuzzleClickPatch { private static bool Prefix(PuzzleController __instance, PuzzlePanel other) => SharedPuzzleSync.Route(__instance, 1, other); private static void Postfix(PuzzleController __instance) => SharedPuzzleSync.Publish(__instance); }
    [HarmonyPatch(typeof(PuzzleController), nameof(PuzzleController.Hovered))] internal static class SharedPuzzleHoverPatch { private static bool Prefix(PuzzleController __instance, PuzzlePanel other) => SharedPuzzleSync.Route(__instance, 2, other); private static void Postfix(PuzzleController __instance) => SharedPuzzleSync.Publish(__instance); }
    [HarmonyPatch(typeof(PuzzleController), "Unclicked")] internal static class SharedPuzzleReleasePatch { private static bool Prefix(PuzzleController __instance) => SharedPuzzleSync.Route(__instance, 3, null); private static void Postfix(PuzzleController __instance) => SharedPuzzleSync.Publish(__instance); }
}
