/*
 * Mirrors blood filler fill levels from the host to guests. On the host, Update runs at most every
 * 100 ms, rescans the scene every 5 s, and publishes any filler whose fill or full flag moved
 * since its last send. SendCurrent pushes every filler to one player as an initial state. Guests
 * decode each message in Receive, drop stale revisions, and either apply it at once or park it in
 * a bounded pending table that Update retries until the filler resolves. Reset clears all shared
 * state and counters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Levels;

// Blood fillers are filled by the host only; guests mirror its fill state.
internal static class BloodFillerSync
{
    /// <summary>
    /// Decoded message for one filler. Initial is true for targeted sends, which keeps the
    /// full-fill event from firing on the guest.
    /// </summary>
    private sealed class State
    {
        internal string Scene;
        internal string Path;
        internal byte Index;
        internal uint Revision;
        internal float Fill;
        internal bool Full;
        internal bool Initial;
    }

    private static BloodFiller[] fillers = Array.Empty<BloodFiller>();
    private static float discoverAt;
    private static float publishAt;
    private static uint revision;
    /// <summary>
    /// Host-side record of the last values sent for each filler. A filler missing here counts as
    /// changed and is published on the next poll.
    /// </summary>
    private static readonly Dictionary<BloodFiller, float> lastFill = new();
    private static readonly Dictionary<BloodFiller, bool> lastFull = new();
    /// <summary>
    /// Guest-side states that could not be applied yet, keyed by path|index and holding only the
    /// newest revision for each key.
    /// </summary>
    private static readonly Dictionary<string, State> pending =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Newest revision applied for each path|index key on the guest, used to drop older or repeated
    /// messages.
    /// </summary>
    private static readonly Dictionary<string, uint> applied =
        new(StringComparer.Ordinal);
    private static BloodlinkPlugin Plugin => BloodlinkPlugin.Instance;

    internal static void Reset()
    {
        fillers = Array.Empty<BloodFiller>();
        lastFill.Clear();
        lastFull.Clear();
        pending.Clear();
        applied.Clear();
        // Zeroed timers make the next host Update poll and rescan at once.
        discoverAt = publishAt = 0;
        revision = 0;
    }

    /// <summary>
    /// True when there is no plugin, when not connected, or on the host; the Harmony prefixes on
    /// the native fill methods return this value.
    /// </summary>
    internal static bool CanFill =>
        Plugin == null || !Plugin.IsConnected || Plugin.IsHost;

    /// <summary>
    /// Limits fillers to the active scene, with a primed identity, and excludes checkpoint backups;
    /// both Publish and Apply rely on it.
    /// </summary>
    private static bool Eligible(BloodFiller filler) =>
        filler != null &&
        SceneObjectIdentity.IsCurrentScene(filler.gameObject.scene.name) &&
        SceneObjectIdentity.HasPrimedIdentity(filler.transform) &&
        !SceneObjectIdentity.IsCheckpointBackup(filler.transform);

    private static void Publish(BloodFiller filler, uint? player = null)
    {
        if (!Eligible(filler) || !SceneObjectIdentity.TryBuild(
                filler, out string scene, out string path, out byte index))
        {
            return;
        }
        // Revision 0 is skipped on wrap because receivers reject it, so after 4294967295 the next
        // value is 1.
        if (++revision == 0) revision = 1;
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            w.Write(scene);
            w.Write(path);
            w.Write(index);
            w.Write(revision);
            w.Write(filler.fillAmount);
            w.Write(filler.fullyFilled);
            // The receiver reads this flag as State.Initial, so targeted sends mark themselves as
            // initial snapshots.
            w.Write(player.HasValue);
            if (player.HasValue)
                Plugin.Network.SendToPlayer(player.Value,
                    MessageType.BloodFillerState, ms.ToArray());
            else
                Plugin.Network.BroadcastReliable(
                    MessageType.BloodFillerState, ms.ToArray());
        }
        // Recorded after every send, targeted or broadcast, so the next poll republishes only real
        // changes.
        lastFill[filler] = filler.fillAmount;
        lastFull[filler] = filler.fullyFilled;
    }

    // Compare a 100ms snapshot against the last published state.
    internal static void Update()
    {
        if (Plugin == null || !Plugin.IsConnected ||
            !Plugin.Network.SceneSnapshotSyncReady ||
            SceneLoadPatch.BlocksSharedWorldSimulation)
        {
            return;
        }
        if (Plugin.IsHost && Plugin.Network.Players.Count <= 1)
        {
            // Keep discovery pending so a new guest triggers a fresh scan.
            discoverAt = 0f;
            return;
        }
        if (Plugin.IsHost)
        {
            // Limits host work to one pass per 100 ms of unscaled time.
            if (Time.unscaledTime < publishAt) return;
            publishAt = Time.unscaledTime + 0.1f;
            if (Time.unscaledTime >= discoverAt)
            {
                discoverAt = Time.unscaledTime + 5f;
                // Periodic rescans pick up fillers that appear later; between scans the cached
                // array is reused, and Eligible filters out null entries.
                fillers = SceneQuery.Find<BloodFiller>(true);
            }
            foreach (BloodFiller filler in fillers)
            {
                if (!Eligible(filler)) continue;
                // Publishes on first sight, on a fill change above 0.002 (0.500 to 0.503 sends,
                // 0.500 to 0.501 does not), or when the full flag flips.
                if (!lastFill.TryGetValue(filler, out float fill) ||
                    Mathf.Abs(filler.fillAmount - fill) > 0.002f ||
                    !lastFull.TryGetValue(filler, out bool full) ||
                    full != filler.fullyFilled)
                    Publish(filler);
            }
        }
        else if (pending.Count > 0)
        {
            // Successful keys are collected first because the dictionary cannot be modified while
            // it is being enumerated.
            var flush = new List<string>();
            foreach (var entry in pending)
                if (Apply(entry.Value)) flush.Add(entry.Key);
            foreach (string key in flush) pending.Remove(key);
        }
    }

    /// <summary>
    /// Bypasses the 100 ms throttle and advances the shared revision counter, so a joining guest
    /// gets current levels without completion events firing.
    /// </summary>
    internal static void SendCurrent(uint player)
    {
        if (Plugin == null || !Plugin.IsConnected || !Plugin.IsHost) return;
        foreach (BloodFiller filler in SceneQuery.Find<BloodFiller>(true))
            Publish(filler, player);
    }

    /// <summary>
    /// Accepts only packets from sender 1 of at most 4096 bytes. A truncated payload makes
    /// BinaryReader throw, and invalid fields raise InvalidDataException to the caller.
    /// </summary>
    internal static void Receive(uint sender, byte[] bytes)
    {
        if (Plugin == null || !Plugin.IsConnected || Plugin.IsHost ||
            sender != 1u || bytes == null ||
            bytes.Length > 4096)
            return;
        using var ms = new MemoryStream(bytes, false);
        using var r = new BinaryReader(ms);
        State state = new()
        {
            Scene = r.ReadString(),
            Path = r.ReadString(),
            Index = r.ReadByte(),
            Revision = r.ReadUInt32(),
            Fill = r.ReadSingle(),
            Full = r.ReadBoolean(),
            Initial = r.ReadBoolean()
        };
        // Rejects trailing bytes, the reserved revision 0, oversized strings, and fill values
        // outside 0 to 10000.
        if (ms.Position != ms.Length || state.Revision == 0 ||
            state.Scene.Length > 128 || state.Path.Length > 3072 ||
            float.IsNaN(state.Fill) || float.IsInfinity(state.Fill) ||
            state.Fill < 0 || state.Fill > 10000)
            throw new InvalidDataException("Blood filler state.");
        if (!SceneObjectIdentity.IsCurrentScene(state.Scene)) return;
        string key = state.Path + "|" + state.Index;
        // Revisions are compared through a signed difference so ordering survives wraparound:
        // previous 4294967295 and new 1 give +2, so 1 counts as newer. Equal revisions are treated
        // as duplicates.
        if (applied.TryGetValue(key, out uint previous) &&
            unchecked((int)(state.Revision - previous)) <= 0)
            return;
        // A parked state with the same or a newer revision wins over this one.
        if (pending.TryGetValue(key, out State waiting) &&
            unchecked((int)(state.Revision - waiting.Revision)) <= 0)
            return;
        // On a successful immediate apply, any older parked state for the key is discarded.
        if (Plugin.Network.SceneSnapshotSyncReady && Apply(state))
        {
            pending.Remove(key);
            return;
        }
        // Caps the queue at 256 keys. A new key beyond the cap is dropped, but an existing key can
        // still be replaced by a newer revision.
        if (pending.Count >= 256 && !pending.ContainsKey(key)) return;
        pending[key] = state;
    }

    /// <summary>
    /// Returns false when the filler cannot be resolved or lacks its property block or renderer,
    /// which leaves the state parked for a later retry.
    /// </summary>
    private static bool Apply(State s)
    {
        BloodFiller filler = SceneObjectIdentity.Resolve<BloodFiller>(
            s.Scene, s.Path, s.Index);
        if (!Eligible(filler) || filler.propBlock is null ||
            filler.rend == null) return false;
        bool wasFull = filler.fullyFilled;
        filler.fillAmount = s.Fill;
        filler.fullyFilled = s.Full;
        filler.propBlock.SetFloat("_FillAmount", s.Fill);
        filler.rend.SetPropertyBlock(filler.propBlock);
        // The completion event fires only on a live change from not full to full, and the ItemSync
        // scenario is closed even if a listener throws.
        if (s.Full && !wasFull && !s.Initial)
        {
            ItemSync.BeginScenario();
            try { filler.onFullyFilled?.Invoke(""); }
            finally { ItemSync.EndScenario(null); }
        }
        // Recorded only after a successful apply, so a failed attempt does not block a later copy
        // of the same revision.
        applied[s.Path + "|" + s.Index] = s.Revision;
        return true;
    }
}
