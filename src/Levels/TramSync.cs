/*
 * Makes the host the only simulator of trams and their control panels. The host captures each
 * active tram's transform, power, speed, zap and track route and broadcasts it unreliably about
 * twenty times a second. Clients replace Tram.FixedUpdate with playback of the newest received
 * state: they resolve the route, predict distance along it and ease toward that prediction, or
 * place the tram directly when it has no route. Client button presses become rate-limited,
 * sequenced commands that the host validates and runs. The host also takes over the control panel
 * distance check so that any nearby living player keeps a tram moving.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using Train;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;
namespace ULTRAKILL.Bloodlink.Levels
{
    /// <summary>
    /// Extrapolates along the path: age is clamped to 0–0.1 s and time scale to 0–100, and the
    /// result is kept within 0..length. Example: distance 50, speed 20, age 0.3 (clamped to 0.1),
    /// time scale 1 and length 100 give 52.
    /// </summary>
    internal static class TramPlaybackPolicy { internal static float PredictDistance(float distance, float speed, float age, float timeScale, float length) => (float)Math.Max(0D, Math.Min((double)Math.Max(0, length), distance + speed * (Math.Max(0D, Math.Min(0.1D, age)) * Math.Max(0, Math.Min(100, timeScale))))); }
    internal static class TramSync
    {
        /// <summary>
        /// Per-tram client record: the newest state, its receive time, the revision whose route was
        /// last applied, and when an unresolved route should be retried.
        /// </summary>
        private sealed class Remote { internal TramStateData State; internal float Received; internal uint Applied; internal float ResolveAt; internal bool RouteResolved; }
        private static readonly Dictionary<string, Remote> remote = new Dictionary<string, Remote>(StringComparer.Ordinal);
        private static readonly ReliableEventSequenceTracker requests = new ReliableEventSequenceTracker();
        private static readonly DamageRequestRateLimiter rate = new DamageRequestRateLimiter(12, 16);
        /// <summary>
        /// revision numbers host snapshots and sequence numbers client commands, and both skip zero
        /// when they wrap.
        /// </summary>
        private static uint revision, sequence; private static float discoverAt, publishAt;
        private static Tram[] trams = Array.Empty<Tram>(); private static TramControl[] controls = Array.Empty<TramControl>();
        private static BloodlinkPlugin Plugin => BloodlinkPlugin.Instance; private static bool Connected => Plugin != null && Plugin.IsConnected; private static bool Ready => Connected && Plugin.Network.SceneSnapshotSyncReady && !SceneLoadPatch.BlocksSharedWorldSimulation;
        internal static void Reset() { remote.Clear(); requests.Clear(); rate.Clear(); trams = Array.Empty<Tram>(); controls = Array.Empty<TramControl>(); revision = sequence = 0; discoverAt = publishAt = 0; }
        /// <summary>
        /// Scene searches are throttled to once every five seconds. Setting discoverAt to zero
        /// forces the next call to search.
        /// </summary>
        private static void Discover() { if (Time.unscaledTime < discoverAt) return; discoverAt = Time.unscaledTime + 5; trams = SceneQuery.Find<Tram>(true); controls = SceneQuery.Find<TramControl>(true); }
        /// <summary>
        /// Returns an empty string for a null component or a path that cannot be built, which the
        /// client reads as "no point".
        /// </summary>
        private static string Path(Component c) => c != null && SceneObjectIdentity.TryBuildPath(c.transform, out string path) ? path : "";
        private static TramStateData Capture(Tram tram)
        {
            if (!SceneObjectIdentity.TryBuild(tram, out string scene, out string path, out byte index)) return null;
            // The revision counter is shared by all trams, and Receive only needs each newer
            // snapshot of one tram to carry a higher number.
            if (++revision == 0) revision = 1; Vector3 p = tram.transform.position; Quaternion q = tram.transform.rotation;
            return new TramStateData { Scene = scene, Path = path, Index = index, Revision = revision, X = p.x, Y = p.y, Z = p.z, Qx = q.x, Qy = q.y, Qz = q.z, Qw = q.w, Powered = tram.poweredOn, Speed = tram.speed, Zap = tram.zapAmount, SpeedStep = tram.controller != null ? tram.controller.currentSpeedStep : 0, Point = Path(tram.currentPoint), Start = Path(tram.currentPath?.start), End = Path(tram.currentPath?.end), Distance = tram.currentPath?.distanceTravelled ?? 0 };
        }
        internal static void Update()
        {
            // Clients also run Discover because Simulate needs the control list. The host
            // broadcasts at most every 0.05 s and skips all work while it is alone.
            if (!Connected) return; if (Plugin.IsHost && Plugin.Network.Players.Count <= 1) { discoverAt = 0; return; } Discover(); if (!Ready || !Plugin.IsHost || Time.unscaledTime < publishAt) return; publishAt = Time.unscaledTime + 0.05f;
            foreach (var tram in trams) if (tram != null && tram.gameObject.activeInHierarchy && SceneObjectIdentity.IsCurrentScene(tram.gameObject.scene.name)) { TramStateData state = Capture(tram); if (state != null) Plugin.Network.BroadcastUnreliable(MessageType.TramState, TramStateCodec.Encode(state)); }
        }
        /// <summary>
        /// Sends every tram in the current scene, active or not, to one player after a fresh
        /// discovery.
        /// </summary>
        internal static void SendCurrent(uint player) { if (!Connected || !Plugin.IsHost) return; discoverAt = 0; Discover(); foreach (var tram in trams) if (tram != null && SceneObjectIdentity.IsCurrentScene(tram.gameObject.scene.name)) { TramStateData state = Capture(tram); if (state != null) Plugin.Network.SendToPlayer(player, MessageType.TramState, TramStateCodec.Encode(state)); } }
        internal static void Receive(uint sender, byte[] payload)
        {
            if (!Connected || Plugin.IsHost || sender != 1) return; TramStateData state = TramStateCodec.Decode(payload); if (!SceneObjectIdentity.IsCurrentScene(state.Scene)) return; string id = state.Path + "|" + state.Index;
            // At most 128 trams are tracked; snapshots for new trams beyond that are ignored.
            if (!remote.TryGetValue(id, out Remote item)) { if (remote.Count >= 128) return; item = new Remote(); remote[id] = item; }
            // Unreliable snapshots can arrive out of order, so an equal or older revision
            // (compared with wraparound) is dropped, and the receive time feeds extrapolation.
            if (item.State != null && (int)(state.Revision - item.State.Revision) <= 0) return; item.State = state; item.Received = Time.unscaledTime;
        }
        internal static bool Simulate(Tram tram)
        {
            // On a connected client the original FixedUpdate never runs. Without Ready or a
            // received state, the tram simply holds still.
            if (!Connected || Plugin.IsHost) return true; if (!Ready) return false; if (!SceneObjectIdentity.TryBuild(tram, out string scene, out string path, out byte index) || !remote.TryGetValue(path + "|" + index, out Remote item)) return false;
            TramStateData state = item.State; if (state == null) return false; tram.speed = state.Speed; tram.zapAmount = state.Zap;
            if (tram.poweredOn != state.Powered) { if (state.Powered) tram.TurnOn(); else tram.ShutDown(); }
            // The route is rebuilt for each new revision, or every 0.2 s while a start or end
            // point still fails to resolve.
            if (item.Applied != state.Revision || (!item.RouteResolved && Time.unscaledTime >= item.ResolveAt))
            {
                item.ResolveAt = Time.unscaledTime + 0.2f; item.RouteResolved = true;
                tram.currentPoint = string.IsNullOrEmpty(state.Point) ? null : SceneObjectIdentity.Resolve<TrainTrackPoint>(state.Scene, state.Point, 0);
                if (!string.IsNullOrEmpty(state.Start) && !string.IsNullOrEmpty(state.End))
                {
                    TrainTrackPoint start = SceneObjectIdentity.Resolve<TrainTrackPoint>(state.Scene, state.Start, 0), end = SceneObjectIdentity.Resolve<TrainTrackPoint>(state.Scene, state.End, 0);
                    // If the endpoints are unchanged, the existing path and its distance are kept
                    // so that smoothing below stays continuous.
                    if (start == null || end == null) { item.RouteResolved = false; tram.currentPath = null; }
                    else if (tram.currentPath == null || tram.currentPath.start != start || tram.currentPath.end != end) { tram.currentPath = new TramPath(start, end); tram.currentPath.distanceTravelled = state.Distance; }
                }
                else tram.currentPath = null;
                // Only controls aimed at this tram get their speed step, zap amount and indicators
                // updated.
                foreach (var control in controls) if (control != null && control.targetTram == tram) { control.currentSpeedStep = state.SpeedStep; control.zapAmount = state.Zap; control.UpdateSpeedIndicators(); }
                item.Applied = state.Revision;
            }
            if (tram.currentPath != null)
            {
                float target = TramPlaybackPolicy.PredictDistance(state.Distance, tram.computedSpeed, Time.unscaledTime - item.Received, Time.timeScale, tram.currentPath.DistanceTotal);
                float current = tram.currentPath.distanceTravelled;
                // A gap over 10 snaps to the target. Otherwise the rate of 35 per second closes a
                // share of the gap each step: with a 0.02 s step, 1 − e^−0.7 ≈ 0.5, so half the
                // gap is closed.
                tram.currentPath.distanceTravelled = Mathf.Abs(current - target) > 10 ? target : Mathf.Lerp(current, target, 1 - Mathf.Exp(-35 * Time.fixedUnscaledDeltaTime));
                tram.UpdateWorldPosition(); tram.UpdateWorldRotation();
            }
            else
            {
                Vector3 p = new Vector3(state.X, state.Y, state.Z); Quaternion q = new Quaternion(state.Qx, state.Qy, state.Qz, state.Qw);
                // Rigidbody moves are used when a body exists, and the transform is set otherwise.
                if (tram.rb != null) { tram.rb.MovePosition(p); tram.rb.MoveRotation(q); } else tram.transform.SetPositionAndRotation(p, q);
            }
            // Death zones are enabled only while the host reports a nonzero speed.
            if (tram.deathZones != null) tram.deathZones.SetActive(state.Speed != 0);
            return false;
        }
        internal static bool Control(TramControl c, int direction, int amount)
        {
            // The original runs on the host or offline. A client always suppresses it and sends a
            // command only for amounts 1–16, directions −1..1, and a zap (direction 0) with amount
            // 1.
            if (!Connected || Plugin.IsHost) return true; if (!Ready || c == null || amount < 1 || amount > 16 || direction < -1 || direction > 1 || (direction == 0 && amount != 1)) return false;
            if (!SceneObjectIdentity.TryBuild(c, out string scene, out string path, out byte index)) return false;
            if (++sequence == 0) sequence = 1; Plugin.Network.SendToHost(MessageType.TramCommand, TramCommandCodec.Encode(new TramCommandData { Scene = scene, Path = path, Index = index, Sequence = sequence, Direction = direction, Amount = amount })); return false;
        }
        internal static void ReceiveCommand(uint sender, byte[] payload)
        {
            // Commands are ignored unless this is the host and the sender may drive mechanisms,
            // has a snapshot under one second old, passes the rate limit and sends an unseen
            // sequence.
            if (!Ready || !Plugin.IsHost) return; TramCommandData command = TramCommandCodec.Decode(payload); string scene = command.Scene, path = command.Path; byte index = command.Index; int direction = command.Direction, amount = command.Amount; if (!SceneObjectIdentity.IsCurrentScene(scene) || !SceneLoadPatch.CanDriveMechanisms(sender) || !Plugin.Network.HasFreshPlayerSnapshot(sender, 1) || !rate.TryAccept(sender, Time.unscaledTime) || !requests.TryAccept(sender, command.Sequence)) return;
            if (!Plugin.Network.Players.TryGetValue(sender, out PlayerSnapshot player) || player.Health == 0 || (player.MovementFlags & PlayerMovementFlags.Dead) != 0) return;
            // 900 is 30 units squared. The tram's controller is set to this panel so that Capture
            // reports its speed step.
            TramControl control = SceneObjectIdentity.Resolve<TramControl>(scene, path, index); if (control == null || !control.isActiveAndEnabled || control.targetTram == null || (control.transform.position - player.Position).sqrMagnitude > 900) return; control.targetTram.controller = control;
            // Setting publishAt to zero makes the next Update broadcast the result right away.
            if (direction == 0) control.Zap(); else if (amount == 1) { if (direction == 1) control.SpeedUp(); else control.SpeedDown(); } else if (direction == 1) control.SpeedUp(amount); else control.SpeedDown(amount); publishAt = 0;
        }
        internal static bool CheckDistance(TramControl c)
        {
            // Offline the original check runs. Clients always skip it, and the host does nothing
            // further when maxPlayerDistance is not positive.
            if (!Connected) return true; if (!Plugin.IsHost) return false; if (c.maxPlayerDistance <= 0) return false;
            // Any living player, either local or with a snapshot under one second old, within
            // maxPlayerDistance keeps the current speed step.
            foreach (var player in Plugin.Network.Players.Values) if (player != null && player.Health > 0 && (player.MovementFlags & PlayerMovementFlags.Dead) == 0 && (player.PlayerId == Plugin.Network.LocalPlayerId || Plugin.Network.HasFreshPlayerSnapshot(player.PlayerId, 1)) && (player.Position - c.transform.position).sqrMagnitude <= c.maxPlayerDistance * c.maxPlayerDistance) return false;
            // With nobody in range the tram stops. The original is always suppressed, so this
            // check replaces it.
            c.currentSpeedStep = 0; return false;
        }
    }
    [HarmonyPatch(typeof(Tram), "FixedUpdate")] internal static class TramSimulationPatch { private static bool Prefix(Tram __instance) => TramSync.Simulate(__instance); }
    /// <summary>
    /// Connected clients skip UpdateTram, leaving the position to Simulate.
    /// </summary>
    [HarmonyPatch(typeof(ConnectedTram), "UpdateTram")] internal static class ConnectedTramSimulationPatch { private static bool Prefix() { var p = BloodlinkPlugin.Instance; return p == null || !p.IsConnected || p.IsHost; } }
    [HarmonyPatch(typeof(TramControl), "FixedUpdate")] internal static class TramDistancePatch { private static bool Prefix(TramControl __instance) => TramSync.CheckDistance(__instance); }
    [HarmonyPatch(typeof(TramControl), "LateUpdate")] internal static class TramControlPresentationPatch
    {
        /// <summary>
        /// Clients only refresh zap effects, so the rest of LateUpdate stays with the host state.
        /// </summary>
        private static bool Prefix(TramControl __instance) { var p = BloodlinkPlugin.Instance; if (p == null || !p.IsConnected || p.IsHost) return true; __instance.UpdateZapEffects(); return false; }
    }
    [HarmonyPatch(typeof(TramControl), nameof(TramControl.SpeedUp), new Type[0])] internal static class TramUpButtonPatch { private static bool Prefix(TramControl __instance) => TramSync.Control(__instance, 1, 1); }
    [HarmonyPatch(typeof(TramControl), nameof(TramControl.SpeedDown), new Type[0])] internal static class TramDownButtonPatch { private static bool Prefix(TramControl __instance) => TramSync.Control(__instance, -1, 1); }
    /// <summary>
    /// When the call is redirected to the host, the method result is forced to false and the
    /// original is skipped.
    /// </summary>
    [HarmonyPatch(typeof(TramControl), nameof(TramControl.SpeedUp), new Type[] { typeof(int) })] internal static class TramUpAmountPatch { private static bool Prefix(TramControl __instance, int amount, ref bool __result) { bool send = TramSync.Control(__instance, 1, amount); if (!send) __result = false; return send; } }
    [HarmonyPatch(typeof(TramControl), nameof(TramControl.SpeedDown), new Type[] { typeof(int) })] internal static class TramDownAmountPatch { private static bool Prefix(TramControl __instance, int amount, ref bool __result) { bool send = TramSync.Control(__instance, -1, amount); if (!send) __result = false; return send; } }
    [HarmonyPatch(typeof(TramControl), nameof(TramControl.Zap))] internal static class TramZapPatch { private static bool Prefix(TramControl __instance) => TramSync.Control(__instance, 0, 1); }
}
