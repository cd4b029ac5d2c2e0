/*
 * Keeps level mechanisms (hook points, object activation checks, material swaps and portal
 * flippers) matching between the host and the other players. On the host, Update finds these
 * components one kind per tick and registers them. It then scans the registry in slices and
 * broadcasts each state that has changed. Harmony postfixes publish a local change at once through
 * Record. Clients accept states only from sender 1. They drop states with a stale revision and
 * apply the rest, or queue them in `pending` and retry from Update until the target can take them.
 * While Apply runs, applyDepth makes Record ignore the postfixes it triggers.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Levels;

internal static class WorldMechanismSync
{
    /// <summary>
    /// Per-component registry record. Identity carries the scene, path, index and kind for every
    /// message, and Last is the most recently broadcast state, used for change detection.
    /// MaterialsActive is tracked here because nothing read from ChangeMaterials gives its current
    /// state. NextError is the earliest time another encode warning may be logged.
    /// </summary>
    private sealed class Entry
    {
        internal Component Target;
        internal WorldMechanismState Identity;
        internal WorldMechanismState Last;
        internal bool MaterialsActive;
        internal float NextError;
    }
    private static readonly Dictionary<Component, Entry> entries = new Dictionary<Component, Entry>();
    private static readonly List<Entry> ordered = new List<Entry>();
    /// <summary>
    /// Client-side queue of states that could not be applied yet, holding only the newest revision
    /// per key. `applied` holds the last revision applied per key.
    /// </summary>
    private static readonly Dictionary<string, WorldMechanismState> pending = new Dictionary<string, WorldMechanismState>(StringComparer.Ordinal);
    private static readonly Dictionary<string, uint> applied = new Dictionary<string, uint>(StringComparer.Ordinal);
    private static readonly List<string> completed = new List<string>();
    private static readonly List<string> pendingKeys = new List<string>();
    private static int discoveryStage, cursor, applyDepth, pendingCursor;
    private static uint revision;
    private static float discoverAt, captureAt, nextApplyError;

    private static BloodlinkPlugin Plugin => BloodlinkPlugin.Instance;
    private static bool Ready => Plugin != null && Plugin.IsConnected && Plugin.Network.SceneSnapshotSyncReady
        && !SceneLoadPatch.BlocksSharedWorldSimulation && string.IsNullOrEmpty(SceneHelper.PendingScene);

    internal static void Reset()
    {
        entries.Clear();
        ordered.Clear();
        pending.Clear();
        applied.Clear();
        completed.Clear();
        pendingKeys.Clear();
        pendingCursor = applyDepth = cursor = discoveryStage = 0;
        revision = 0;
        discoverAt = captureAt = 0;
    }
    internal static void InvalidateDiscovery() { discoverAt = 0; discoveryStage = 0; }

    internal static bool Eligible(Component target)
    {
        return target != null && SceneObjectIdentity.IsCurrentScene(target.gameObject.scene.name)
            && SceneObjectIdentity.HasPrimedIdentity(target.transform)
            && !SceneObjectIdentity.IsCheckpointBackup(target.transform)
            && target.GetComponentInParent<EnemyIdentifier>(true) == null
            && target.GetComponentInParent<NewMovement>(true) == null
            && target.GetComponentInParent<Canvas>(true) == null;
    }

    /// <summary>
    /// The key leaves out the scene, so Receive and Apply check the current scene separately.
    /// </summary>
    private static string Key(WorldMechanismState state) { return state.Path + "|" + ((byte)state.Kind) + "|" + state.Index; }
    /// <summary>
    /// Returns the existing entry for a known component without checking eligibility again. New
    /// components must be eligible and able to build an identity, and the registry stops growing at
    /// 8192 entries.
    /// </summary>
    private static Entry Register(Component target, WorldMechanismKind kind)
    {
        if (target == null) return null;
        Entry found; if (entries.TryGetValue(target, out found)) return found;
        if (!Eligible(target) || entries.Count >= 8192) return null;
        string scene, path; byte index;
        if (!SceneObjectIdentity.TryBuild(target, out scene, out path, out index)) return null;
        var entry = new Entry { Target = target, Identity = new WorldMechanismState { Scene = scene, Path = path, Index = index, Kind = kind } };
        var materials = target as ChangeMaterials; if (materials != null) entry.MaterialsActive = MaterialMatches(materials);
        entries[target] = entry; ordered.Add(entry);
        return entry;
    }

    /// <summary>
    /// A material swap counts as active when the parent renderer's shared materials match the
    /// component's array one for one by reference. A length mismatch or an empty array counts as
    /// inactive.
    /// </summary>
    private static bool MaterialMatches(ChangeMaterials target)
    {
        var renderer = target.GetComponentInParent<Renderer>();
        if (renderer == null || target.materials == null) return false;
        var materials = renderer.sharedMaterials;
        if (materials.Length != target.materials.Length || materials.Length == 0) return false;
        for (int i = 0; i < materials.Length; i++) if (materials[i] != target.materials[i]) return false;
        return true;
    }

    /// <summary>
    /// Each stage registers one component kind, and Update runs stages 0 to 3 on consecutive ticks.
    /// Stage 0 also removes entries whose component was destroyed. It clamps the publish cursor so
    /// it cannot point past the shortened list.
    /// </summary>
    private static void Discover(int stage)
    {
        if (stage == 0)
        {
            for (int i = ordered.Count - 1; i >= 0; i--)
                if (ordered[i].Target == null) { entries.Remove(ordered[i].Target); ordered.RemoveAt(i); }
            cursor = Math.Min(cursor, ordered.Count);
        }
        if (stage == 0) foreach (var hook in SceneQuery.Find<HookPoint>(true)) Register(hook, WorldMechanismKind.HookPoint);
        if (stage == 1) foreach (var check in SceneQuery.Find<ObjectActivationCheck>(true)) Register(check, WorldMechanismKind.ActivationCheck);
        if (stage == 2) foreach (var materials in SceneQuery.Find<ChangeMaterials>(true)) Register(materials, WorldMechanismKind.Materials);
        if (stage == 3) foreach (var portal in SceneQuery.Find<PortalFlipper>(true)) Register(portal, WorldMechanismKind.PortalFlipper);
    }

    /// <summary>
    /// Returns null when nothing worth sending has changed, unless force is set. For example, a
    /// timer moving from 1.0 to 1.15 with the same flag is suppressed. A move from 0.1 to 0 is sent
    /// because the timer reached zero. The revision of 1 is a placeholder that Publish overwrites.
    /// </summary>
    private static WorldMechanismState Capture(Entry entry, bool force)
    {
        if (entry.Target == null) return null;
        bool active; float timer = 0;
        if (entry.Target is HookPoint hook) { active = hook.active; timer = Mathf.Clamp(hook.timer, 0, 3600); }
        else if (entry.Target is ObjectActivationCheck check) active = check.readyToActivate;
        else if (entry.Target is PortalFlipper portal) active = portal.invert;
        else active = entry.MaterialsActive;
        if (!force && entry.Last != null && entry.Last.Active == active
            && Mathf.Abs(entry.Last.Timer - timer) < 0.2f && ((entry.Last.Timer == 0) == (timer == 0))) return null;
        var id = entry.Identity;
        return new WorldMechanismState { Scene = id.Scene, Path = id.Path, Kind = id.Kind, Index = id.Index, Revision = 1, Active = active, Timer = timer };
    }

    /// <summary>
    /// A per-player send forces capture and leaves Last unchanged, so the broadcast change
    /// detection is not affected. Every call that captures a state takes a new revision, skipping 0
    /// on wraparound.
    /// </summary>
    private static void Publish(Entry entry, uint? player = null)
    {
        var state = Capture(entry, player.HasValue); if (state == null) return;
        if (++revision == 0) revision = 1; state.Revision = revision;
        byte[] payload;
        try { payload = WorldMechanismCodec.Encode(state); }
        catch (System.IO.InvalidDataException error)
        {
            // Host setup may report a transient mechanism before late spawn validation has settled.
            // Throttle diagnostics and leave the state eligible for a later report or roster join.
            if (Time.unscaledTime >= entry.NextError)
            {
                // Last is not updated on failure, so the same state is captured again on the next
                // pass.
                entry.NextError = Time.unscaledTime + 5;
                Debug.LogWarning("Bloodlink skipped invalid world mechanism " + state.Path + ": " + error.Message);
            }
            return;
        }
        if (player.HasValue) Plugin.Network.SendToPlayer(player.Value, MessageType.WorldMechanismState, payload);
        else { entry.Last = state; Plugin.Network.BroadcastReliable(MessageType.WorldMechanismState, payload); }
    }

    /// <summary>
    /// Runs only on a connected host and outside Apply. A material postfix passes its known
    /// direction, because MaterialsActive cannot be read back from the component. When the world is
    /// not Ready, the component is still registered but nothing is sent.
    /// </summary>
    internal static void Record(Component target, WorldMechanismKind kind, bool? materialActive = null)
    {
        if (applyDepth != 0 || Plugin == null || !Plugin.IsConnected || !Plugin.IsHost || target == null) return;
        var entry = Register(target, kind); if (entry == null) return;
        if (materialActive != null) entry.MaterialsActive = materialActive.Value;
        if (Ready) Publish(entry);
    }

    internal static void Update()
    {
        if (!Ready) return;
        if (Plugin.IsHost)
        {
            // Mechanism discovery walks the whole scene. Only pay that cost when another player can observe it.
            if (Plugin.Network.Players.Count <= 1) { discoverAt = 0; discoveryStage = 0; return; }
            // For example, 300 registered entries are published as 128, 128 and 44 across three
            // ticks, followed by a 0.25 s pause. One discovery stage runs per tick, and after
            // stage 3 the next round waits 5 s.
            if (Time.unscaledTime >= discoverAt)
            {
                Discover(discoveryStage);
                if (++discoveryStage == 4) { discoveryStage = 0; discoverAt = Time.unscaledTime + 5; }
            }
            if (Time.unscaledTime < captureAt) return;
            // Very large scenes break the work over frames instead of spending one whole tick on it all.
            int end = Math.Min(ordered.Count, cursor + 128);
            while (cursor < end) { Publish(ordered[cursor]); cursor++; }
            if (cursor == ordered.Count) { cursor = 0; captureAt = Time.unscaledTime + 0.25f; }
        }
        else
        {
            // The keys are copied first because `pending` is modified after the loop.
            completed.Clear(); pendingKeys.Clear(); pendingKeys.AddRange(pending.Keys);
            int count = pendingKeys.Count;
            int work = Math.Min(128, count);
            for (int i = 0; i < work; i++)
            {
                // The index wraps around the snapshot. With 5 keys and the cursor at 3, it visits
                // 3, 4, 0, 1, 2.
                string key = pendingKeys[(pendingCursor + i) % count];
                if (TryApply(pending[key])) completed.Add(key);
            }
            foreach (string key in completed) pending.Remove(key);
            // A persistent queue rotates through every entry; removals must never rewind the cursor.
            pendingCursor = count == 0 ? 0 : (pendingCursor + work) % count;
        }
    }

    /// <summary>
    /// Runs every discovery stage at once so a joining player gets the full set immediately. It
    /// then sends each entry's current state to that player, even when unchanged.
    /// </summary>
    internal static void SendCurrent(uint player)
    {
        if (Plugin == null || !Plugin.IsConnected || !Plugin.IsHost) return;
        for (int i = 0; i < 4; i++) Discover(i);
        foreach (var entry in ordered) Publish(entry, player);
    }

    internal static void Receive(uint sender, byte[] payload)
    {
        // The sender check means only states from sender 1 are accepted. Scenes other than the
        // current one are dropped.
        if (Plugin == null || !Plugin.IsConnected || Plugin.IsHost || sender != 1) return;
        var state = WorldMechanismCodec.Decode(payload); if (!SceneObjectIdentity.IsCurrentScene(state.Scene)) return;
        string key = Key(state);
        // The subtraction is cast to int so revision order survives wraparound. For example, seen
        // 4294967295 followed by new 2 gives 3, so the new state is accepted.
        if (applied.TryGetValue(key, out uint seen) && (int)(state.Revision - seen) <= 0) return;
        if (pending.TryGetValue(key, out var existing) && (int)(state.Revision - existing.Revision) <= 0) return;
        if (Ready && TryApply(state)) { pending.Remove(key); return; }
        // At the cap, states for new keys are dropped, while keys already queued can still be
        // replaced with a newer revision.
        if (pending.Count < 8192 || pending.ContainsKey(key)) pending[key] = state;
    }

    /// <summary>
    /// Any exception counts as not applied, so the state stays in `pending` for a later retry.
    /// </summary>
    private static bool TryApply(WorldMechanismState state)
    {
        try { return Apply(state); }
        catch (Exception error)
        {
            // Lifecycle timing may fail once; log at most every few seconds.
            if (Time.unscaledTime >= nextApplyError)
            {
                nextApplyError = Time.unscaledTime + 5;
                Debug.LogWarning("Bloodlink world mechanism deferred: " + state.Path + ": " + error.Message);
            }
            return false;
        }
    }

    /// <summary>
    /// Any kind other than the first three is resolved as a PortalFlipper. A false result means the
    /// target is missing, ineligible or a hook point whose values are not set yet. In all of these
    /// cases the caller keeps the state queued.
    /// </summary>
    private static bool Apply(WorldMechanismState state)
    {
        Component target;
        switch (state.Kind)
        {
            case WorldMechanismKind.HookPoint:
                target = SceneObjectIdentity.Resolve<HookPoint>(state.Scene, state.Path, state.Index);
                break;
            case WorldMechanismKind.ActivationCheck:
                target = SceneObjectIdentity.Resolve<ObjectActivationCheck>(state.Scene, state.Path, state.Index);
                break;
            case WorldMechanismKind.Materials:
                target = SceneObjectIdentity.Resolve<ChangeMaterials>(state.Scene, state.Path, state.Index);
                break;
            default:
                target = SceneObjectIdentity.Resolve<PortalFlipper>(state.Scene, state.Path, state.Index);
                break;
        }
        if (!Eligible(target)) return false;
        if (target is HookPoint pendingHook && !pendingHook.valuesSet) return false;
        // applyDepth makes Record ignore the postfixes fired by the calls below. The finally block
        // undoes both steps even if a call throws.
        applyDepth++; ItemSync.BeginScenario();
        try
        {
            if (target is HookPoint hook)
            {
                // Activate or Deactivate is called only when the flag actually differs, and the
                // timer is then overwritten with the host's value.
                if (state.Active != hook.active) { if (state.Active) hook.Activate(); else hook.Deactivate(); }
                hook.timer = state.Timer;
            }
            else if (target is ObjectActivationCheck check) check.StateChange(state.Active);
            else if (target is ChangeMaterials materials) { if (state.Active) materials.Activate(); else materials.Reverse(); }
            else ((PortalFlipper)target).SetInvert(state.Active);
            // The revision is stored only after success, so a failed apply never blocks a later
            // copy of the same revision.
            applied[Key(state)] = state.Revision;
            return true;
        }
        finally { ItemSync.EndScenario(); applyDepth--; }
    }
}

/// <summary>
/// Each patch below runs after the native method, so Record sees the state that the method just
/// set.
/// </summary>
[HarmonyPatch(typeof(ObjectActivationCheck), nameof(ObjectActivationCheck.StateChange))]
internal static class ActivationConditionStatePatch
{
    static void Postfix(ObjectActivationCheck __instance) { WorldMechanismSync.Record(__instance, WorldMechanismKind.ActivationCheck); }
}

[HarmonyPatch(typeof(ChangeMaterials), nameof(ChangeMaterials.Activate))]
internal static class WorldMaterialActivationPatch
{
    static void Postfix(ChangeMaterials __instance) { WorldMechanismSync.Record(__instance, WorldMechanismKind.Materials, true); }
}

[HarmonyPatch(typeof(ChangeMaterials), nameof(ChangeMaterials.Reverse))]
internal static class WorldMaterialReversePatch
{
    static void Postfix(ChangeMaterials __instance) { WorldMechanismSync.Record(__instance, WorldMechanismKind.Materials, false); }
}

[HarmonyPatch(typeof(PortalFlipper), nameof(PortalFlipper.SetInvert))]
internal static class PortalInvertStatePatch
{
    static void Postfix(PortalFlipper __instance) { WorldMechanismSync.Record(__instance, WorldMechanismKind.PortalFlipper); }
}

[HarmonyPatch(typeof(HookPoint), nameof(HookPoint.Activate))]
internal static class HookActivationStatePatch
{
    static void Postfix(HookPoint __instance) { WorldMechanismSync.Record(__instance, WorldMechanismKind.HookPoint); }
}

[HarmonyPatch(typeof(HookPoint), nameof(HookPoint.Deactivate))]
internal static class HookDeactivationStatePatch
{
    static void Postfix(HookPoint __instance) { WorldMechanismSync.Record(__instance, WorldMechanismKind.HookPoint); }
}
