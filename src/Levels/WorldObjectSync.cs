/*
 * Keeps breakable objects and glass consistent between the host and clients. A client that breaks
 * something sends a numbered request to the host and retries it each second for up to 15 s. The
 * host resolves the target near the reported position, checks the sender, and runs the native
 * break. Commit then stamps the outcome with a revision, keeps it per object and broadcasts it. A
 * journal of receipts answers repeated requests without breaking anything twice. Clients apply
 * outcomes in revision order and defer any that cannot resolve their target yet, retrying every
 * 0.2 s for up to 30 s.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Levels;

internal sealed class WorldObjectSync
{
    /// <summary>
    /// applyDepth is above zero while a remote outcome or request is being applied.
    /// CommitHostMutation uses it to ignore breaks caused by that work.
    /// </summary>
    public static bool IsApplyingRemote { get { return applyDepth > 0; } }
    private readonly Dictionary<uint, Pending> requests = new Dictionary<uint, Pending>();
    private readonly Dictionary<string, Pending> deferred = new Dictionary<string, Pending>();
    private readonly Dictionary<string, WorldMutation> outcomes = new Dictionary<string, WorldMutation>();
    // Repeated client requests receive the original outcome instead of being applied again.
    private readonly RequestReceiptJournal receipts = new RequestReceiptJournal(32768);
    private readonly Dictionary<string, uint> revisions = new Dictionary<string, uint>();
    /// <summary>
    /// Keys that this client already destroyed locally, letting an outcome count as applied when
    /// its object no longer exists.
    /// </summary>
    private readonly HashSet<string> predictedDestructions = new HashSet<string>();
    private readonly List<uint> requestKeysScratch = new List<uint>();
    private readonly List<string> deferredKeysScratch = new List<string>();
    private uint nextRequest, nextRevision;
    private static int applyDepth;
    private static int nativeDepth;
    internal static bool IsRunningNativeMutation { get { return nativeDepth > 0; } }
    internal static void BeginNativeMutation() { nativeDepth++; }
    /// <summary>
    /// The count is clamped at zero, so an extra End cannot drive it negative.
    /// </summary>
    internal static void EndNativeMutation() { nativeDepth = Math.Max(0, nativeDepth - 1); }

    public string Diagnostics { get { return "world: states=" + outcomes.Count + ", requests=" + requests.Count + ", deferred=" + deferred.Count; } }
    public void Reset() { requests.Clear(); deferred.Clear(); outcomes.Clear(); receipts.Clear(); revisions.Clear(); predictedDestructions.Clear(); nextRequest = nextRevision = 0; }

    public WorldMutation CaptureBreakable(Breakable target, float strength)
    {
        return Capture(WorldMutationKind.Breakable, target, strength);
    }

    public WorldMutation CaptureGlass(Glass target)
    {
        return Capture(WorldMutationKind.Glass, target, 0);
    }

    /// <summary>
    /// Strength is clamped to the range 0 to 100000. Returns null when the target is null or has no
    /// buildable scene identity.
    /// </summary>
    private static WorldMutation Capture<T>(WorldMutationKind kind, T target, float strength) where T : Component
    {
        string scene, path; byte index;
        if (target == null || !SceneObjectIdentity.TryBuild(target, out scene, out path, out index)) return null;
        return new WorldMutation
        {
            Kind = kind, Scene = scene, Path = path, ComponentIndex = index,
            Position = target.transform.position, Strength = Mathf.Clamp(strength, 0f, 100000f), Target = target
        };
    }

    public void CommitHostMutation(WorldMutation mutation, NetworkService network)
    {
        if (mutation == null || network == null || !network.IsConnected || IsApplyingRemote) return;
        // The host commits its own breaks directly. A client numbers the request, skipping 0,
        // which HandleRequest rejects.
        if (network.IsHost) { Commit(mutation, network); return; }

        if (++nextRequest == 0) nextRequest = 1; mutation.RequestId = nextRequest;
        mutation.OwnerId = network.LocalPlayerId;
        var breakable = mutation.Target as Breakable;
        // The object is treated as destroyed locally when it is glass, already gone, or a
        // breakable that now reports broken.
        if (mutation.Kind == WorldMutationKind.Glass || mutation.Target == null || (breakable != null && breakable.broken)) predictedDestructions.Add(Key(mutation));
        requests[mutation.RequestId] = new Pending { Mutation = mutation, RetryAt = Time.unscaledTime + 1f, ExpiresAt = Time.unscaledTime + 15f };
        network.SendToHost(MessageType.WorldMutationRequest, WorldMutationCodec.Encode(mutation));
    }

    public void HandleRequest(uint senderId, byte[] payload, NetworkService network)
    {
        if (network == null || !network.IsHost || !network.Players.ContainsKey(senderId)) return;
        var request = WorldMutationCodec.Decode(payload);
        // Requests with ID 0 or from another scene are dropped without any reply.
        if (request.RequestId == 0 || !SceneObjectIdentity.IsCurrentScene(request.Scene)) return;
        // Retries must not apply the mutation a second time.
        if (receipts.TryGet(senderId, request.RequestId, out byte[] retry))
        {
            network.SendToPlayer(senderId, MessageType.WorldMutation, retry);
            return;
        }
        request.OwnerId = senderId;
        Component target = request.Kind == WorldMutationKind.Breakable
            ? (Component)SceneObjectIdentity.ResolveNear<Breakable>(request.Scene, request.Path, request.ComponentIndex, request.Position)
            : (Component)SceneObjectIdentity.ResolveNear<Glass>(request.Scene, request.Path, request.ComponentIndex, request.Position);
        if (target == null)
        {
            // If the object is already gone and an outcome is known, the stored result is copied
            // into this request so the reply carries the sender's request ID. With no outcome,
            // nothing is sent and the client keeps retrying until its request expires.
            if (outcomes.TryGetValue(Key(request), out WorldMutation outcome))
            {
                request.Broken = outcome.Broken; request.Durability = outcome.Durability; request.Revision = outcome.Revision;
                byte[] response = WorldMutationCodec.Encode(request);
                receipts.Record(senderId, request.RequestId, response);
                network.SendToPlayer(senderId, MessageType.WorldMutation, response);
            }
            return;
        }
        var snapshot = network.Players[senderId];
        // Requests from a dead player, or from more than 600 units away (a squared distance of
        // 360000), are ignored and get no receipt.
        if (snapshot == null || (snapshot.MovementFlags & PlayerMovementFlags.Dead) != 0 || (snapshot.Position - target.transform.position).sqrMagnitude > 600f * 600f) return;
        request.Target = target;
        applyDepth++;
        try
        {
            if (target is Breakable breakable) breakable.Break(request.Strength);
            else ((Glass)target).Shatter();
        }
        finally { applyDepth--; }
        byte[] committed = Commit(request, network);
        receipts.Record(senderId, request.RequestId, committed);
    }

    /// <summary>
    /// Broken is true for glass, a destroyed target, or a breakable that reports broken. Glass
    /// records a durability of 0. The outcome stored per key is the one that SendCurrentToPlayer
    /// replays.
    /// </summary>
    private byte[] Commit(WorldMutation mutation, NetworkService network)
    {
        var breakable = mutation.Target as Breakable;
        mutation.Broken = mutation.Kind == WorldMutationKind.Glass || mutation.Target == null || (breakable != null && breakable.broken);
        mutation.Durability = breakable != null ? breakable.durability : 0;
        if (++nextRevision == 0) nextRevision = 1;
        mutation.Revision = nextRevision;
        outcomes[Key(mutation)] = mutation;
        byte[] data = WorldMutationCodec.Encode(mutation);
        network.BroadcastReliable(MessageType.WorldMutation, data);
        return data;
    }

    public void SendCurrentToPlayer(NetworkService network, uint playerId)
    {
        if (network == null || !network.IsHost) return;
        foreach (var outcome in outcomes.Values)
            network.SendToPlayer(playerId, MessageType.WorldMutation, WorldMutationCodec.Encode(outcome));
    }

    public void Apply(byte[] payload, NetworkService network)
    {
        if (network == null || network.IsHost) return;
        var mutation = WorldMutationCodec.Decode(payload);
        if (!SceneObjectIdentity.IsCurrentScene(mutation.Scene)) return;
        // An outcome for one of this client's own requests acknowledges it, which stops further
        // retries.
        if (mutation.OwnerId == network.LocalPlayerId) requests.Remove(mutation.RequestId);
        string key = Key(mutation);
        // Revisions are compared by wraparound difference, so older or repeated outcomes are
        // skipped.
        if (revisions.TryGetValue(key, out uint seen) && (int)(mutation.Revision - seen) <= 0) return;
        if (deferred.TryGetValue(key, out var existing) && (int)(mutation.Revision - existing.Mutation.Revision) <= 0) return;
        if (ApplyOutcome(mutation)) { revisions[key] = mutation.Revision; deferred.Remove(key); }
        else deferred[key] = new Pending { Mutation = mutation, RetryAt = Time.unscaledTime + 0.2f, ExpiresAt = Time.unscaledTime + 30f };
    }

    private bool ApplyOutcome(WorldMutation mutation)
    {
        applyDepth++;
        try
        {
            if (mutation.Kind == WorldMutationKind.Breakable)
            {
                var target = SceneObjectIdentity.ResolveNear<Breakable>(mutation.Scene, mutation.Path, mutation.ComponentIndex, mutation.Position);
                // A missing breakable counts as applied only when the outcome is broken and this
                // client predicted the destruction. Otherwise the outcome is deferred.
                if (target == null) return mutation.Broken && predictedDestructions.Contains(Key(mutation));
                // A locally broken object is never restored. An unbroken one takes the host's
                // durability.
                if (mutation.Broken && !target.broken) target.ForceBreak();
                else if (!target.broken) target.durability = mutation.Durability;
            }
            else
            {
                var target = SceneObjectIdentity.ResolveNear<Glass>(mutation.Scene, mutation.Path, mutation.ComponentIndex, mutation.Position);
                // Glass instances are intentionally short-lived, so a locally predicted shatter is accepted as applied.
                if (predictedDestructions.Contains(Key(mutation))) return true;
                if (target == null) return false;
                target.Shatter();
            }
            return true;
        }
        finally { applyDepth--; }
    }

    public void Update(NetworkService network, float deltaTime)
    {
        if (network == null || !network.IsConnected || network.IsHost) return;
        float now = Time.unscaledTime;
        requestKeysScratch.Clear();
        // Keys are snapshotted because entries are removed during the loop. Pending is a class, so
        // updating RetryAt changes the stored entry.
        requestKeysScratch.AddRange(requests.Keys);
        foreach (uint requestId in requestKeysScratch)
        {
            if (!requests.TryGetValue(requestId, out var pending)) continue;
            if (now >= pending.ExpiresAt) { requests.Remove(requestId); continue; }
            if (now < pending.RetryAt) continue;
            pending.RetryAt = now + 1f;
            network.SendToHost(MessageType.WorldMutationRequest, WorldMutationCodec.Encode(pending.Mutation));
        }
        requestKeysScratch.Clear();
        deferredKeysScratch.Clear();
        deferredKeysScratch.AddRange(deferred.Keys);
        foreach (string key in deferredKeysScratch)
        {
            if (!deferred.TryGetValue(key, out var pending)) continue;
            // Deferred outcomes are also dropped once the scene changes.
            if (now >= pending.ExpiresAt || !SceneObjectIdentity.IsCurrentScene(pending.Mutation.Scene)) { deferred.Remove(key); continue; }
            if (now < pending.RetryAt) continue;
            pending.RetryAt = now + 0.2f;
            if (ApplyOutcome(pending.Mutation)) { revisions[key] = pending.Mutation.Revision; deferred.Remove(key); }
        }
        deferredKeysScratch.Clear();
    }

    private static string Key(WorldMutation mutation)
    {
        // The key includes the scene, unlike the mechanism keys.
        return mutation.Scene + "|" + (byte)mutation.Kind + "|" + mutation.Path + "|" + mutation.ComponentIndex;
    }

    private sealed class Pending { public WorldMutation Mutation; public float RetryAt, ExpiresAt; }
}
