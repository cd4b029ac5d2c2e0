/*
 * Synchronises breakable and glass destruction between host and clients. A client's
 * CommitHostMutation records a numbered request and sends it to the host; Update resends it every
 * second until a reply arrives or 15 seconds pass. On the host, HandleRequest resolves the object,
 * runs the native Break or Shatter under applyDepth, and then Commit stamps a revision, stores the
 * outcome by key and broadcasts it. The encoded outcome is also kept as a receipt so a retried
 * request gets identical bytes back. On a client, Apply drops stale revisions and defers outcomes
 * whose object cannot be resolved yet, retrying them every 0.2 seconds for up to 30 seconds.
 */
using System;
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels;

/// <summary>
///     Breakable and glass state changes do not move through enemy or explosion hooks. The host owns
///     the canonical result; clients forward native interaction requests and accept only that result.
///     Revisions allow retransmission and out-of-order delivery without applying stale world state.
/// </summary>
internal sealed class WorldObjectSync
{
    /// <summary>
    /// Shared retry record for a client's outgoing requests and for deferred incoming outcomes.
    /// </summary>
    private sealed class Pending
    {
        public WorldMutation Mutation;
        public float RetryAt;
        public float ExpiresAt;
    }

    /// <summary>
    /// Client requests still waiting for the host's answer, keyed by request id.
    /// </summary>
    private readonly Dictionary<uint, Pending> requests = new();
    /// <summary>
    /// Client outcomes that could not yet be applied, at most one per object key.
    /// </summary>
    private readonly Dictionary<string, Pending> deferred = new();
    /// <summary>
    /// Host-side latest committed outcome per object key, replayed by SendCurrentToPlayer.
    /// </summary>
    private readonly Dictionary<string, WorldMutation> outcomes = new();
    private readonly RequestReceiptJournal receipts = new(32768);
    /// <summary>
    /// Client-side last applied revision per object key, used to reject stale or repeated outcomes.
    /// </summary>
    private readonly Dictionary<string, uint> revisions = new();
    /// <summary>
    /// Client keys whose destruction was already seen locally, which lets ApplyOutcome accept
    /// outcomes for objects it can no longer resolve.
    /// </summary>
    private readonly HashSet<string> predictedDestructions = new();
    private uint nextRequest;
    private uint nextRevision;
    /// <summary>
    /// Nonzero while a remote request or outcome runs native code; CommitHostMutation ignores
    /// mutations made in that window, so they do not echo back as new requests.
    /// </summary>
    private static int applyDepth;
    // Native AI commonly calls Break for batches of gibs in one frame.  Keep that expansion native,
    // but let WorldMutationSyncPatch emit its canonical result once, after the outermost mutation.
    private static int nativeDepth;

    public static bool IsApplyingRemote => applyDepth > 0;

    internal static bool IsRunningNativeMutation => nativeDepth > 0;
    internal static void BeginNativeMutation() => nativeDepth++;
    /// <summary>
    /// Clamped at zero, so an unmatched End cannot drive the depth negative.
    /// </summary>
    internal static void EndNativeMutation() => nativeDepth = Math.Max(0, nativeDepth - 1);
    public string Diagnostics => "world: states=" + outcomes.Count + ", requests=" + requests.Count + ", deferred=" + deferred.Count;

    public void Reset()
    {
        requests.Clear();
        deferred.Clear();
        outcomes.Clear();
        receipts.Clear();
        revisions.Clear();
        predictedDestructions.Clear();
        // Both counters restart, so the next request id and revision are 1.
        nextRequest = nextRevision = 0;
    }

    public WorldMutation CaptureBreakable(Breakable target, float strength) =>
        Capture(WorldMutationKind.Breakable, target, strength);

    public WorldMutation CaptureGlass(Glass target) => Capture(WorldMutationKind.Glass, target, 0f);

    /// <summary>
    /// Returns null when the target is missing or has no scene identity; strength is clamped to
    /// 0..100000, and glass always passes 0.
    /// </summary>
    private static WorldMutation Capture<T>(WorldMutationKind kind, T target, float strength) where T : Component
    {
        if (target == null || !SceneObjectIdentity.TryBuild(target, out string scene, out string path, out byte component))
        {
            return null;
        }

        return new WorldMutation
        {
            Kind = kind,
            Scene = scene,
            Path = path,
            ComponentIndex = component,
            Position = target.transform.position,
            Strength = Mathf.Clamp(strength, 0f, 100000f),
            Target = target
        };
    }

    /// <summary>
    /// The host commits immediately, while a client turns the mutation into a request; mutations
    /// made while applying remote state are dropped.
    /// </summary>
    public void CommitHostMutation(WorldMutation mutation, NetworkService network)
    {
        if (mutation == null || network == null || !network.IsConnected || IsApplyingRemote)
        {
            return;
        }

        if (network.IsHost)
        {
            Commit(mutation, network);
            return;
        }

        // Zero is skipped on wrap because HandleRequest ignores request id 0.
        mutation.RequestId = unchecked(++nextRequest);
        if (mutation.RequestId == 0)
        {
            nextRequest = 1;
            mutation.RequestId = 1;
        }
        mutation.OwnerId = network.LocalPlayerId;
        // Breakables/glass are critical short-range actions. Wall-clock scheduling ensures one re-send
        // is already waiting if the first UDP request is lost across a loading screen.
        if (mutation.Kind == WorldMutationKind.Glass || mutation.Target == null || mutation.Target is Breakable breakable && breakable.broken)
        {
            predictedDestructions.Add(Key(mutation));
        }
        // The first resend is due after 1 second, and the request is dropped after 15.
        requests[mutation.RequestId] = new Pending
        {
            Mutation = mutation,
            RetryAt = Time.unscaledTime + 1f,
            ExpiresAt = Time.unscaledTime + 15f
        };
        network.SendToHost(MessageType.WorldMutationRequest, WorldMutationCodec.Encode(mutation));
    }

    /// <summary>
    /// Only requests from known players in the host's current scene with a nonzero id are
    /// processed.
    /// </summary>
    public void HandleRequest(uint senderId, byte[] payload, NetworkService network)
    {
        if (network is not { IsHost: true } || !network.Players.ContainsKey(senderId))
        {
            return;
        }

        var mutation = WorldMutationCodec.Decode(payload);
        if (mutation.RequestId == 0 || !SceneObjectIdentity.IsCurrentScene(mutation.Scene))
        {
            return;
        }

        // Replay the exact canonical outcome for retries after any UDP response loss.
        if (receipts.TryGet(senderId, mutation.RequestId, out byte[] receipt))
        {
            network.SendToPlayer(senderId, MessageType.WorldMutation, receipt);
            return;
        }

        mutation.OwnerId = senderId;
        // Any kind other than Breakable is handled as glass.
        bool glass = mutation.Kind != WorldMutationKind.Breakable;
        var target = glass
            ? (Component)SceneObjectIdentity.ResolveNear<Glass>(mutation.Scene, mutation.Path, mutation.ComponentIndex, mutation.Position)
            : SceneObjectIdentity.ResolveNear<Breakable>(mutation.Scene, mutation.Path, mutation.ComponentIndex, mutation.Position);
        if (target == null)
        {
            // Duplicate world identity can belong to a timeline object that no longer exists on the host.
            // Answer retries with the known outcome, but do not advance its revision.
            if (outcomes.TryGetValue(Key(mutation), out WorldMutation known))
            {
                mutation.Broken = known.Broken;
                mutation.Durability = known.Durability;
                mutation.Revision = known.Revision;
                byte[] confirmed = WorldMutationCodec.Encode(mutation);
                receipts.Record(senderId, mutation.RequestId, confirmed);
                network.SendToPlayer(senderId, MessageType.WorldMutation, confirmed);
            }
            return;
        }

        var snapshot = network.Players.TryGetValue(senderId, out var value) ? value : null;
        // Refuses senders flagged dead or more than 600 units from the target, compared as squared
        // distance (360000).
        if (snapshot == null || (snapshot.MovementFlags & PlayerMovementStateMask.Dead) != 0 ||
            (snapshot.Position - target.transform.position).sqrMagnitude > 600f * 600f)
        {
            return;
        }
        mutation.Target = target;
        // Raising applyDepth makes the host's own hooks skip CommitHostMutation, so Commit below
        // broadcasts once; the finally block restores the depth even if the native call throws.
        applyDepth++;
        try
        {
            // Execute the native method so the host's own hooks create any gameplay reaction exactly once.
            if (target is Breakable breakable)
            {
                breakable.Break(mutation.Strength);
            }
            else
            {
                ((Glass)target).Shatter();
            }
        }
        finally
        {
            applyDepth--;
        }

        // The receipt is recorded after the broadcast so a retry with the same id receives the
        // same bytes.
        byte[] outcome = Commit(mutation, network);
        receipts.Record(senderId, mutation.RequestId, outcome);
    }

    /// <summary>
    /// Glass and missing targets always commit as broken, and only breakables carry durability; the
    /// broadcast also reaches the requester, whose Apply clears its pending request.
    /// </summary>
    private byte[] Commit(WorldMutation mutation, NetworkService network)
    {
        var target = mutation.Target as Breakable;
        mutation.Broken = mutation.Kind == WorldMutationKind.Glass || mutation.Target == null || target != null && target.broken;
        mutation.Durability = target != null ? target.durability : 0f;
        // Revisions wrap past 0 back to 1, matching the clients' wrap-aware comparison.
        mutation.Revision = unchecked(++nextRevision);
        if (mutation.Revision == 0)
        {
            nextRevision = mutation.Revision = 1;
        }
        outcomes[Key(mutation)] = mutation;
        byte[] bytes = WorldMutationCodec.Encode(mutation);
        network.BroadcastReliable(MessageType.WorldMutation, bytes);
        return bytes;
    }

    /// <summary>
    /// Sends one message per stored outcome, each holding only the latest state for its key.
    /// </summary>
    public void SendCurrentToPlayer(NetworkService network, uint playerId)
    {
        if (network is not { IsHost: true })
        {
            return;
        }
        foreach (var mutation in outcomes.Values)
        {
            network.SendToPlayer(playerId, MessageType.WorldMutation, WorldMutationCodec.Encode(mutation));
        }
    }

    /// <summary>
    /// Runs only on clients, and outcomes for another scene are dropped.
    /// </summary>
    public void Apply(byte[] payload, NetworkService network)
    {
        if (network is not { IsHost: false })
        {
            return;
        }
        var mutation = WorldMutationCodec.Decode(payload);
        if (!SceneObjectIdentity.IsCurrentScene(mutation.Scene))
        {
            return;
        }
        if (mutation.OwnerId == network.LocalPlayerId)
        {
            requests.Remove(mutation.RequestId);
        }
        string key = Key(mutation);
        // Wrap-aware check: with a known revision of 7, another 7 gives a difference of 0 and is
        // dropped, while 8 is applied.
        if (revisions.TryGetValue(key, out uint known) && unchecked((int)(mutation.Revision - known)) <= 0)
        {
            return;
        }
        // A deferred outcome is only replaced by a newer revision, never by an older or equal one.
        if (deferred.TryGetValue(key, out var pending) && unchecked((int)(mutation.Revision - pending.Mutation.Revision)) <= 0)
        {
            return;
        }

        // Success records the revision and clears any deferral, while failure stores the outcome
        // for a retry after 0.2 seconds.
        if (ApplyOutcome(mutation))
        {
            revisions[key] = mutation.Revision;
            deferred.Remove(key);
        }
        else
        {
            deferred[key] = new Pending
            {
                Mutation = mutation,
                RetryAt = Time.unscaledTime + 0.2f,
                ExpiresAt = Time.unscaledTime + 30f
            };
        }
    }

    /// <summary>
    /// Returns false only when the object cannot be resolved and no local prediction covers it; it
    /// runs under applyDepth, so hooks fired here send no new requests.
    /// </summary>
    private bool ApplyOutcome(WorldMutation mutation)
    {
        applyDepth++;
        try
        {
            if (mutation.Kind == WorldMutationKind.Breakable)
            {
                var target = SceneObjectIdentity.ResolveNear<Breakable>(mutation.Scene, mutation.Path, mutation.ComponentIndex, mutation.Position);
                if (target == null)
                {
                    // A just-disabled precursor may not be in the next active scene set yet, but its very
                    // recently observed identity is precise enough to suppress its duplicate timeline spawn.
                    return mutation.Broken && predictedDestructions.Contains(Key(mutation));
                }
                // ForceBreak handles instances that were already disabled in fast timelines.
                if (mutation.Broken && !target.broken)
                {
                    target.ForceBreak();
                }
                else if (!target.broken)
                {
                    // Durability is copied only onto an intact object; a locally broken object is
                    // never restored when the host reports it intact.
                    target.durability = mutation.Durability;
                }
                return true;
            }

            var glass = SceneObjectIdentity.ResolveNear<Glass>(mutation.Scene, mutation.Path, mutation.ComponentIndex, mutation.Position);
            // Glass starts as an active intact instance and disappears only by this native mutation. If the
            // host already applied it at the authored moment, a late snapshot is the only necessary context.
            if (predictedDestructions.Contains(Key(mutation)))
            {
                // A predicted glass key is accepted without resolving it, so glass the client
                // already shattered is not shattered again.
                return true;
            }
            if (glass == null)
            {
                // A false result leaves the outcome deferred.
                return false;
            }
            glass.Shatter();
            return true;
        }
        finally
        {
            applyDepth--;
        }
    }

    public void Update(NetworkService network, float deltaTime)
    {
        if (network is not { IsConnected: true, IsHost: false })
        {
            return;
        }

        float time = Time.unscaledTime;
        // Both passes iterate over copied key lists so entries can be removed during the loop.
        foreach (uint requestId in new List<uint>(requests.Keys))
        {
            var pending = requests[requestId];
            if (time >= pending.ExpiresAt)
            {
                requests.Remove(requestId);
                continue;
            }
            if (time >= pending.RetryAt)
            {
                // The resend keeps the same request id, so the host answers from its receipt when
                // it already handled the request.
                pending.RetryAt = time + 1f;
                network.SendToHost(MessageType.WorldMutationRequest, WorldMutationCodec.Encode(pending.Mutation));
            }
        }

        foreach (string key in new List<string>(deferred.Keys))
        {
            var pending = deferred[key];
            // Deferred outcomes are dropped after 30 seconds or once the client leaves their
            // scene.
            if (time >= pending.ExpiresAt || !SceneObjectIdentity.IsCurrentScene(pending.Mutation.Scene))
            {
                deferred.Remove(key);
                continue;
            }
            if (time >= pending.RetryAt)
            {
                pending.RetryAt = time + 0.2f;
                if (ApplyOutcome(pending.Mutation))
                {
                    revisions[key] = pending.Mutation.Revision;
                    deferred.Remove(key);
                }
            }
        }
    }

    /// <summary>
    /// Position and strength are not part of the key, so every mutation of one scene, kind, path
    /// and component index shares a single outcome, revision and deferral slot.
    /// </summary>
    private static string Key(WorldMutation mutation) =>
        mutation.Scene + "|" + (byte)mutation.Kind + "|" + mutation.Path + "|" + mutation.ComponentIndex;
}
