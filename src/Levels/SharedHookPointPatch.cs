/*
 * Routes HookPoint events through the host during a session. The transpiler rewrites the
 * UltrakillEvent.Invoke and Revert calls in five HookPoint methods to go through SharedHookEvents,
 * tagging each call with an action code. Offline, or for an ineligible hook point, the event runs
 * as usual. The host runs it inside an ItemSync scenario, while a client sends a sequenced request
 * that the host checks in Receive before running the matching event. The two policy classes hold
 * small, separate boolean rules.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Levels
{
    internal static class SharedHookEvents
    {
        private static uint sequence;
        private static readonly ReliableEventSequenceTracker sequences = new ReliableEventSequenceTracker();
        private static readonly DamageRequestRateLimiter rate = new DamageRequestRateLimiter(24f, 32f);

        internal static void Reset()
        {
            sequence = 0; sequences.Clear(); rate.Clear();
        }

        internal static void Forget(uint player)
        {
            sequences.Remove(player); rate.Remove(player);
        }

        /// <summary>
        /// On a client nothing runs locally; the event is only requested. It is dropped when scene
        /// snapshots are not ready, shared simulation is blocked, or the hook point has no scene
        /// identity.
        /// </summary>
        internal static void Invoke(UltrakillEvent evt, string name, HookPoint point, byte action)
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected || !WorldMechanismSync.Eligible(point))
            {
                evt?.Invoke("");
                return;
            }
            if (plugin.IsHost)
            {
                Apply(evt);
                return;
            }
            if (!plugin.Network.SceneSnapshotSyncReady || SceneLoadPatch.BlocksSharedWorldSimulation)
                return;
            if (!SceneObjectIdentity.TryBuild(point, out string scene, out string path, out byte index))
                return;
            // Wraps past uint.MaxValue to 1, so 0 is never sent.
            sequence = sequence == uint.MaxValue ? 1u : sequence + 1;
            plugin.Network.SendToHost(MessageType.HookEvent, HookEventCodec.Encode(new HookEventRequest
            { Scene = scene, Path = path, Index = index, Sequence = sequence, Action = action }));
        }

        /// <summary>
        /// Host handler. The sequence is offered only after the sender, scene, rate, hook point,
        /// its activity and the distance have all passed.
        /// </summary>
        internal static void Receive(uint sender, byte[] payload)
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsHost || !plugin.IsConnected || !plugin.Network.SceneSnapshotSyncReady ||
                SceneLoadPatch.BlocksSharedWorldSimulation ||
                !SceneLoadPatch.CanDriveMechanisms(sender) || !plugin.Network.HasFreshPlayerSnapshot(sender, 1f))
                return;
            HookEventRequest request = HookEventCodec.Decode(payload);
            if (!SceneObjectIdentity.IsCurrentScene(request.Scene) ||
                !plugin.Network.Players.TryGetValue(sender, out PlayerSnapshot snapshot) ||
                snapshot.Health == 0 || (snapshot.MovementFlags & PlayerMovementFlags.Dead) != 0)
                return;
            if (!rate.TryAccept(sender, Time.unscaledTime))
                return;
            HookPoint point = SceneObjectIdentity.Resolve<HookPoint>(request.Scene, request.Path, request.Index);
            // Action 3 (Reached) must come from within 12 units, all others from within 150,
            // compared as squared distances (144 and 22500).
            float maxDistance = request.Action == 3 ? 12f : 150f;
            if (!WorldMechanismSync.Eligible(point) || !point.gameObject.activeInHierarchy ||
                (point.transform.position - snapshot.Position).sqrMagnitude > maxDistance * maxDistance ||
                !sequences.TryAccept(sender, request.Sequence))
                return;
            // Actions 1 to 3 just run the matching event; action 4 comes from SwitchPulled or
            // TimerStop.
            if (request.Action == 1) { Apply(point.onHook); return; }
            if (request.Action == 2) { Apply(point.onUnhook); return; }
            if (request.Action == 3) { Apply(point.onReach); return; }
            // Action 4 fires onReach only while the point is active and its timer has run out. It
            // then deactivates the point, starts the reactivation timer and records the change
            // with WorldMechanismSync.
            if (!point.active || point.timer > 0f) return;
            Apply(point.onReach);
            point.Deactivate();
            point.timer = point.reactivationTime;
            WorldMechanismSync.Record(point, WorldMechanismKind.HookPoint);
        }

        /// <summary>
        /// Reverts follow the same split, except that a connected client never reverts locally;
        /// only the host does, inside an ItemSync scenario.
        /// </summary>
        internal static void Revert(UltrakillEvent evt, HookPoint point)
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected || !WorldMechanismSync.Eligible(point))
            {
                evt?.Revert();
                return;
            }
            if (!plugin.IsHost)
                return;
            ItemSync.BeginScenario();
            try { evt?.Revert(); }
            finally { ItemSync.EndScenario(null); }
        }

        private static void Apply(UltrakillEvent evt)
        {
            ItemSync.BeginScenario();
            try { evt?.Invoke(""); }
            finally { ItemSync.EndScenario(null); }
        }
    }

    [HarmonyPatch]
    internal static class SharedHookPointEventsPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(HookPoint), "Hooked");
            yield return AccessTools.Method(typeof(HookPoint), "Unhooked");
            yield return AccessTools.Method(typeof(HookPoint), "Reached", new[] { typeof(Vector3) });
            yield return AccessTools.Method(typeof(HookPoint), "SwitchPulled");
            yield return AccessTools.Method(typeof(HookPoint), "TimerStop");
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            // Hooked maps to 1, Unhooked to 2 and Reached to 3, while both SwitchPulled and
            // TimerStop map to 4, matching the branches in SharedHookEvents.Receive.
            byte action = __originalMethod.Name == "Hooked" ? (byte)1 :
                          __originalMethod.Name == "Unhooked" ? (byte)2 :
                          __originalMethod.Name == "Reached" ? (byte)3 : (byte)4;
            MethodInfo invoke = AccessTools.Method(typeof(UltrakillEvent), "Invoke");
            MethodInfo shared = AccessTools.Method(typeof(SharedHookEvents), "Invoke");
            MethodInfo revert = AccessTools.Method(typeof(UltrakillEvent), "Revert");
            MethodInfo sharedRevert = AccessTools.Method(typeof(SharedHookEvents), "Revert");
            return HookEventInstructions.Rewrite(instructions, invoke, shared, revert, sharedRevert, action);
        }
    }

    internal static class SharedMechanismPolicy
    {
        /// <summary>
        /// Native behaviour is kept offline or when the host is alone. For example, a host with 2
        /// players gives false, as does any connected client.
        /// </summary>
        internal static bool KeepNativeAuthority(bool isHost, bool connected, int playerCount)
        {
            return !connected || (isHost && playerCount <= 1);
        }
    }

    internal static class RoomStreamingPolicy
    {
        /// <summary>
        /// A room stays active if any one of the three conditions holds; MayUnload is the exact
        /// negation.
        /// </summary>
        internal static bool KeepActive(bool hasPartyInterest, bool physicallyOccupied, bool containsPortalEndpoint)
        {
            return hasPartyInterest || physicallyOccupied || containsPortalEndpoint;
        }

        internal static bool MayUnload(bool hasPartyInterest, bool physicallyOccupied, bool containsPortalEndpoint)
        {
            return !KeepActive(hasPartyInterest, physicallyOccupied, containsPortalEndpoint);
        }
    }
}
