/*
 * Makes presses on world-space UI buttons and controller pointers shared across the session, with
 * the host as the authority. Harmony patches divert each press into Route, which checks every
 * listener of the event against a whitelist. The host applies the press and broadcasts a commit,
 * while a client only sends a request. Receive validates requests on the host and replays commits
 * on clients. Apply tracks nesting in the applying counter, so events fired during a replay run
 * natively instead of being routed again.
 */
using System;
using System.IO;
using System.Text;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ULTRAKILL.Bloodlink.Levels;

internal static class WorldInputSync
{
    /// <summary>
    /// Wire form of one press. Kind 1 is a Button click, 2 a pointer press and 3 a pointer release.
    /// Scene, Path and Index locate the source component through SceneObjectIdentity.
    /// </summary>
    private sealed class Command
    {
        internal uint Player;
        internal uint Sequence;
        internal string Scene;
        internal string Path;
        internal byte Kind;
        internal byte Index;
    }

    /// <summary>
    /// Local press counter. It skips 0 on wrap-around because Decode rejects a zero sequence.
    /// </summary>
    private static uint sequence;
    /// <summary>
    /// Nesting depth of Apply. Non-zero means replayed events are running, and Route must leave
    /// them alone.
    /// </summary>
    private static int applying;
    private static readonly ReliableEventSequenceTracker sequences = new();
    private static readonly RequestReceiptJournal receipts = new(32768);
    private static readonly DamageRequestRateLimiter rate = new(8f, 6f);
    internal static bool IsApplying => applying > 0;

    internal static void Reset()
    {
        sequences.Clear(); receipts.Clear(); rate.Clear(); sequence = 0; applying = 0;
    }

    /// <summary>
    /// Removes the given player id from the sequence tracker, the receipt journal and the rate
    /// limiter together.
    /// </summary>
    internal static void Forget(uint id) { sequences.Remove(id); receipts.Remove(id); rate.Remove(id); }

    /// <summary>
    /// Whitelist of target types and method names an event may call. Any other listener makes the
    /// whole event ineligible. The target must be in the current scene, have a primed identity, and
    /// not sit under the local player or a remote player visual.
    /// </summary>
    private static bool Allowed(UnityEngine.Object target, string method)
    {
        Component component = target as Component;
        GameObject owner = target as GameObject;
        if (owner == null && component != null) owner = component.gameObject;
        if (owner == null || !SceneObjectIdentity.IsCurrentScene(owner.scene.name) ||
            !SceneObjectIdentity.HasPrimedIdentity(owner.transform) ||
            owner.GetComponentInParent<NewMovement>(true) != null ||
            owner.GetComponentInParent<ULTRAKILL.Bloodlink.Players.RemotePlayerVisual>(true) != null) return false;

        // Checks run in order and the first matching type decides. Unknown types fall through to
        // false.
        if (target is GameObject) return method == "SetActive";
        if (target is Door) return method == "Unlock" || method == "Lock" ||
            method == "Open" || method == "Close" || method == "SimpleOpenOverride" || method == "ForceStartOpen";
        if (target is ObjectActivationCheck) return method == "StateChange";
        if (target is ChangeMaterials) return method == "Activate" || method == "Reverse";
        if (target is HookPoint) return method == "Activate" || method == "Deactivate";
        if (target is PortalFlipper) return method == "SetInvert";
        if (target is SecretCode) return method == "Input" || method == "Reset";
        if (target is LimboSwitch) return method == "Pressed";
        if (target is UnlockableFound) return method == "Unlock";
        if (target is ObjectActivator) return method == "Activate" || method == "Deactivate";
        if (target is MovingPlatform) return method == "StartMoving" || method == "StopMoving" ||
            method == "SkipWait" || method == "TeleportToPoint" || method == "MoveFastTo";
        if (target is Elevator) return method == "MoveToFloor" || method == "TeleportToFloor";
        if (target is TerribleTasteBook) return method == "Spin";
        if (target is AudioSource) return method == "Play" || method == "Stop" || method == "PlayDelayed";
        if (target is Animator) return method == "SetTrigger" || method == "Play";
        return false;
    }

    /// <summary>
    /// Only sources under a world-space canvas qualify, and only with between 1 and 32 persistent
    /// listeners, all of them whitelisted.
    /// </summary>
    private static bool Eligible(Component source, UnityEngine.Events.UnityEvent evt)
    {
        if (source == null || evt == null || !SceneObjectIdentity.IsCurrentScene(source.gameObject.scene.name) ||
            !SceneObjectIdentity.HasPrimedIdentity(source.transform) || source.GetComponentInParent<NewMovement>(true) != null)
            return false;
        var canvas = source.GetComponentInParent<Canvas>(true);
        if (canvas == null || canvas.renderMode != RenderMode.WorldSpace) return false;
        int count = evt.GetPersistentEventCount();
        if (count == 0 || count > 32) return false;
        var plugin = Core.BloodlinkPlugin.Instance;
        bool consequence = false, nativeMechanism = false, secret = false;
        for (int i = 0; i < count; i++)
        {
            var target = evt.GetPersistentTarget(i);
            string method = evt.GetPersistentMethodName(i);
            if (!Allowed(target, method)) return false;
            if (target is SecretCode) secret = true;
            if (plugin != null && target is Component c && plugin.NativeMechanisms.HandlesTarget(c)) nativeMechanism = true;
            // Animator and AudioSource calls do not count as a consequence. An event qualifies if
            // some other target is affected and none of its targets are already handled by
            // NativeMechanisms. Any SecretCode target always qualifies.
            if (target is not Animator && target is not AudioSource) consequence = true;
        }
        return (consequence && !nativeMechanism) || secret;
    }

    private static byte[] Encode(Command c)
    {
        using var s = new MemoryStream();
        // Strict UTF8 throws on invalid text. BinaryWriter length-prefixes both strings, which
        // lets Decode read them back exactly.
        using var w = new BinaryWriter(s, new UTF8Encoding(false, true));
        w.Write(c.Player); w.Write(c.Sequence); w.Write(c.Scene); w.Write(c.Path); w.Write(c.Kind); w.Write(c.Index);
        // This cap matches the 4096-byte bound Decode enforces on receipt.
        if (s.Length > 4096) throw new InvalidDataException("World input identity too long.");
        return s.ToArray();
    }

    private static Command Decode(byte[] data)
    {
        if (data == null || data.Length < 13 || data.Length > 4096) throw new InvalidDataException("World input size.");
        using var s = new MemoryStream(data, false);
        using var r = new BinaryReader(s, new UTF8Encoding(false, true));
        var c = new Command { Player = r.ReadUInt32(), Sequence = r.ReadUInt32(), Scene = r.ReadString(), Path = r.ReadString(), Kind = r.ReadByte(), Index = r.ReadByte() };
        // Rejects trailing bytes, zero player or sequence, blank or oversized strings, and kinds
        // outside 1 to 3. Malformed input throws instead of returning null.
        if (s.Position != s.Length || c.Player == 0 || c.Sequence == 0 || string.IsNullOrWhiteSpace(c.Scene) || c.Scene.Length > 96 ||
            string.IsNullOrWhiteSpace(c.Path) || c.Path.Length > 3072 || c.Kind < 1 || c.Kind > 3) throw new InvalidDataException("Invalid world input.");
        return c;
    }

    /// <summary>
    /// Not ready while scene snapshot sync is pending, shared world simulation is blocked, or a
    /// scene change is queued.
    /// </summary>
    private static bool Ready(NetworkService n) =>
        n != null && n.IsConnected && n.SceneSnapshotSyncReady && !SceneLoadPatch.BlocksSharedWorldSimulation && string.IsNullOrEmpty(SceneHelper.PendingScene);

    /// <summary>
    /// Returns false to let the press run natively. Returns true when the press is taken over,
    /// including when it is dropped because the network is not ready or the source has no buildable
    /// identity.
    /// </summary>
    internal static bool Route(Component source, UnityEngine.Events.UnityEvent evt, byte kind)
    {
        var plugin = Core.BloodlinkPlugin.Instance;
        if (applying > 0 || plugin == null || !plugin.IsConnected || !Eligible(source, evt)) return false;
        var n = plugin.Network;
        if (!Ready(n)) return true;
        if (!SceneObjectIdentity.TryBuild(source, out string scene, out string path, out byte index)) return true;
        if (++sequence == 0) sequence = 1;
        var command = new Command { Player = n.LocalPlayerId, Sequence = sequence, Scene = scene, Path = path, Index = index, Kind = kind };
        var data = Encode(command);
        // The host commits immediately. A client sends a request and invokes the event only when
        // the host's commit comes back through Receive.
        if (n.IsHost) Commit(source, evt, command, data, n);
        else n.SendToHost(MessageType.WorldInputRequest, data);
        return true;
    }

    /// <summary>
    /// Finds the live component for a command and outputs its event. A Button must be active and
    /// interactable. For pointers, Kind 2 selects OnPressed and any other kind OnReleased. Returns
    /// null, with evt null, when nothing suitable is found.
    /// </summary>
    private static Component Resolve(Command c, out UnityEngine.Events.UnityEvent evt)
    {
        evt = null;
        if (c.Kind == 1)
        {
            var b = SceneObjectIdentity.Resolve<Button>(c.Scene, c.Path, c.Index);
            if (b != null && b.IsActive() && b.IsInteractable()) { evt = b.onClick; return b; }
            return null;
        }
        {
        var p = SceneObjectIdentity.Resolve<ControllerPointer>(c.Scene, c.Path, c.Index);
        if (p != null && p.isActiveAndEnabled) { evt = c.Kind == 2 ? p.OnPressed : p.OnReleased; return p; }
        return null;
        }
    }

    internal static void Receive(uint sender, byte[] payload, NetworkService n)
    {
        if (!Ready(n)) return;
        var c = Decode(payload);
        // Commands for another scene are ignored silently.
        if (!SceneObjectIdentity.IsCurrentScene(c.Scene)) return;
        if (!n.IsHost)
        {
            // Clients accept commits only from sender 1, only for players they know, and only once
            // per player sequence. Eligibility is checked again against the local objects before
            // applying.
            if (sender != 1 || !n.Players.ContainsKey(c.Player) || !sequences.TryAccept(c.Player, c.Sequence)) return;
            var comp = Resolve(c, out var evt);
            if (Eligible(comp, evt)) Apply(evt);
            return;
        }
        // The host requires the sender to be the command's player, to have a fresh snapshot and
        // mechanism permission, to be alive, and not to be in unbounded simulation.
        if (sender != c.Player || !n.HasFreshPlayerSnapshot(sender) || !SceneLoadPatch.CanDriveMechanisms(sender) ||
            !n.Players.TryGetValue(sender, out var snap) || snap.Health == 0 ||
            (snap.MovementFlags & (ushort)MovementFlags.UnboundedSimulation) != 0) return;
        // A repeat of an already committed sequence has its stored commit resent to that player
        // instead of being applied twice.
        if (receipts.TryGet(sender, c.Sequence, out var receipt)) { n.SendToPlayer(sender, MessageType.WorldInputCommit, receipt); return; }
        // The rate check runs first, so a request that is rate-limited does not consume its
        // sequence number.
        if (!rate.TryAccept(sender, Time.unscaledTime) || !sequences.TryAccept(sender, c.Sequence)) return;
        var source = Resolve(c, out var e);
        // The host re-checks eligibility on its own objects. It also requires the sender's
        // reported position to be within 20 units of the source, compared squared against 400.
        if (!Eligible(source, e) || (snap.Position - source.transform.position).sqrMagnitude > 20f * 20f) return;
        Commit(source, e, c, payload, n);
    }

    /// <summary>
    /// The press is applied before it is recorded and broadcast. The requester's payload is reused,
    /// so clients see the original player and sequence.
    /// </summary>
    private static void Commit(Component source, UnityEngine.Events.UnityEvent evt, Command c, byte[] payload, NetworkService n)
    {
        Apply(evt);
        receipts.Record(c.Player, c.Sequence, payload);
        n.BroadcastReliable(MessageType.WorldInputCommit, payload);
    }

    private static void Apply(UnityEngine.Events.UnityEvent evt)
    {
        applying++; ItemSync.BeginScenario();
        // The finally block keeps the counter and the ItemSync scenario balanced even if a
        // listener throws.
        try { evt.Invoke(); } finally { ItemSync.EndScenario(null); applying--; }
    }

    internal static void PointerEvent(UnityEngine.Events.UnityEvent evt, ControllerPointer pointer)
    {
        // Events other than OnPressed and OnReleased get kind 0, so they, and presses Route
        // declines, are invoked natively.
        byte kind = evt == pointer.OnPressed ? (byte)2 : evt == pointer.OnReleased ? (byte)3 : (byte)0;
        if (kind == 0 || !Route(pointer, evt, kind)) evt?.Invoke();
    }
}

[HarmonyLib.HarmonyPatch(typeof(Button), "Press")]
internal static class WorldButtonInputPatch
{
    /// <summary>
    /// Returning false skips Button.Press. Inactive or non-interactable buttons keep their native
    /// behaviour.
    /// </summary>
    private static bool Prefix(Button __instance) =>
        !__instance.IsActive() || !__instance.IsInteractable() || !WorldInputSync.Route(__instance, __instance.onClick, 1);
}

[HarmonyLib.HarmonyPatch(typeof(ControllerPointer), "Update")]
internal static class WorldPointerInputPatch
{
    private static bool Prefix(ControllerPointer __instance)
    {
        var plugin = Core.BloodlinkPlugin.Instance;
        // While UI input is locked, the patch clears pointer press and drag state and skips the
        // native Update.
        if (plugin == null || !plugin.IsUiInputLocked) return true;
        __instance.scrollState = false; __instance.pointerDown = false; __instance.dragging = false;
        __instance.dragPoint = null;
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(ControllerPointer), "UpdateEvents")]
internal static class WorldPointerEventsPatch
{
    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        var invoke = HarmonyLib.AccessTools.Method(typeof(UnityEngine.Events.UnityEvent), nameof(UnityEngine.Events.UnityEvent.Invoke));
        var route = HarmonyLib.AccessTools.Method(typeof(WorldInputSync), nameof(WorldInputSync.PointerEvent));
        foreach (var instruction in instructions)
        {
            // Each UnityEvent.Invoke call is replaced by loading this and calling
            // PointerEvent(evt, pointer). The event already on the stack becomes the first
            // argument. Copying the original instruction keeps any labels and blocks attached to
            // it.
            if (instruction.Calls(invoke))
            {
                yield return new HarmonyLib.CodeInstruction(instruction) { opcode = System.Reflection.Emit.OpCodes.Ldarg_0, operand = null };
                yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, route);
            }
            else yield return instruction;
        }
    }
}
