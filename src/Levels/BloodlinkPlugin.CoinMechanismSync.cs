/*
 * Shares coin-triggered mechanisms between players, with the host deciding the outcome. A client's
 * coin hit is stopped before OnTriggerEnter runs and sent to the host as a sequenced request. The
 * host checks the sender, snapshot freshness, rate, distances and collider, then runs the
 * mechanism's events and broadcasts a commit numbered by its own revision. Clients apply commits
 * per mechanism in revision order. Commits that can't resolve yet wait in a bounded pending map
 * that Update retries. One-time commits are kept on the host so SendCurrent can replay them to a
 * joining player as initial state.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection;
using HarmonyLib; using Newtonsoft.Json; using ULTRAKILL.Bloodlink.Networking; using UnityEngine; using UnityEngine.SceneManagement;
namespace ULTRAKILL.Bloodlink.Levels;
internal static class CoinMechanismSync
{
    static Core.BloodlinkPlugin Plugin => Core.BloodlinkPlugin.Instance;
    static bool Ready => Plugin != null && Plugin.IsConnected && Plugin.Network.SceneSnapshotSyncReady && !SceneLoadPatch.BlocksSharedWorldSimulation;
    static bool Eligible(CoinActivated c) => c != null && SceneObjectIdentity.IsCurrentScene(c.gameObject.scene.name) && SceneObjectIdentity.HasPrimedIdentity(c.transform) && !SceneObjectIdentity.IsCheckpointBackup(c.transform);
    static readonly ReliableEventSequenceTracker requests = new();
    static readonly RequestReceiptJournal receipts = new(32768);
    static readonly DamageRequestRateLimiter rate = new(8, 12);
    /// <summary>
    /// These maps serve different roles: the host's one-time commits for replay, client commits
    /// waiting to resolve, and the last revision applied per mechanism key.
    /// </summary>
    static readonly Dictionary<string, Event> completed = new(StringComparer.Ordinal);
    static readonly Dictionary<string, Event> pending = new(StringComparer.Ordinal);
    static readonly Dictionary<string, uint> applied = new(StringComparer.Ordinal);
    static uint sequence, revision;
    sealed class Event { internal string Scene, Path; internal byte Index; internal uint Sequence, Owner; internal Vector3 Position; internal bool Initial; }
    static string Key(Event e) => e.Path + "|" + e.Index;
    internal static void Reset() { requests.Clear(); receipts.Clear(); rate.Clear(); completed.Clear(); pending.Clear(); applied.Clear(); sequence = revision = 0; }
    static byte[] Encode(Event e)
    {
        using var ms = new MemoryStream(); using var w = new BinaryWriter(ms);
        w.Write(e.Scene); w.Write(e.Path); w.Write(e.Index); w.Write(e.Sequence); w.Write(e.Owner); w.Write(e.Position.x); w.Write(e.Position.y); w.Write(e.Position.z); w.Write(e.Initial); return ms.ToArray();
    }
    /// <summary>
    /// The 24-byte minimum is an event with two empty strings: two length bytes, 1 index byte, 4
    /// bytes each for sequence and owner, 12 for position and 1 for the flag. Trailing bytes, a
    /// zero sequence or owner, non-finite coordinates, or a distance over 100000 units all throw.
    /// </summary>
    static Event Decode(byte[] bytes)
    {
        if (bytes == null || bytes.Length > 4096 || bytes.Length < 24) throw new InvalidDataException("Coin mechanism payload.");
        using var ms = new MemoryStream(bytes, false); using var r = new BinaryReader(ms);
        var e = new Event { Scene = r.ReadString(), Path = r.ReadString(), Index = r.ReadByte(), Sequence = r.ReadUInt32(), Owner = r.ReadUInt32(), Position = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), Initial = r.ReadBoolean() };
        if (ms.Position != ms.Length || e.Sequence == 0 || e.Owner == 0 || e.Scene.Length > 128 || e.Path.Length > 3072 || !Finite(e.Position.x) || !Finite(e.Position.y) || !Finite(e.Position.z) || e.Position.sqrMagnitude > 10000000000f) throw new InvalidDataException("Coin mechanism identity.");
        return e;
    }
    static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    /// <summary>
    /// Returns whether the original OnTriggerEnter runs. With no connection, an ineligible
    /// mechanism or a non-coin collider, it runs unchanged. The host runs it and sets capture so
    /// After commits. A client never runs it and sends a request instead, with the sequence
    /// wrapping past zero to 1. The coin is hidden only when disableCoin is set and the send
    /// succeeded.
    /// </summary>
    internal static bool Before(CoinActivated c, Collider coin, out bool capture)
    {
        capture = false;
        if (Plugin == null || !Plugin.IsConnected || !Eligible(c) || coin == null || !coin.CompareTag("Coin")) return true;
        if (Plugin.IsHost) { capture = true; return true; }
        if (!Ready) return false;
        if (!SceneObjectIdentity.TryBuild(c, out var scene, out var path, out var index)) return false;
        if (++sequence == 0) sequence = 1;
        var e = new Event { Scene = scene, Path = path, Index = index, Sequence = sequence, Owner = Plugin.Network.LocalPlayerId, Position = coin.transform.position };
        if (Plugin.Network.SendToHost(MessageType.CoinMechanismRequest, Encode(e)) && c.disableCoin) coin.gameObject.SetActive(false);
        return false;
    }
    internal static void After(CoinActivated c, bool capture)
    {
        if (!capture || Plugin == null || !Plugin.IsConnected || !Plugin.IsHost || !Eligible(c) || !SceneObjectIdentity.TryBuild(c, out var scene, out var path, out var index)) return;
        Commit(c, new Event { Scene = scene, Path = path, Index = index, Owner = Plugin.Network.LocalPlayerId, Position = c.transform.position });
    }
    /// <summary>
    /// The host revision replaces the requester's sequence, so clients order commits by revision.
    /// Wrapping skips 0.
    /// </summary>
    static byte[] Commit(CoinActivated c, Event e)
    {
        if (++revision == 0) revision = 1;
        e.Sequence = revision;
        var bytes = Encode(e);
        Plugin.Network.BroadcastReliable(MessageType.CoinMechanismCommit, bytes);
        if (c.oneTime) completed[Key(e)] = e;
        return bytes;
    }
    internal static void Receive(uint sender, byte[] bytes, bool request)
    {
        if (Plugin == null || !Plugin.IsConnected) return;
        var e = Decode(bytes);
        if (!SceneObjectIdentity.IsCurrentScene(e.Scene)) return;
        if (request)
        {
            // A request is valid only on the host, from a player sending for itself, with a
            // snapshot under 1 s old and still alive.
            if (!Ready || !Plugin.IsHost || sender != e.Owner || !Plugin.Network.HasFreshPlayerSnapshot(sender, 1f)) return;
            if (!Plugin.Network.Players.TryGetValue(sender, out var requester) || requester.Health == 0 || (requester.MovementFlags & PlayerMovementFlags.Dead) != 0) return;
            // A repeated sequence gets the stored commit bytes resent instead of running the
            // events twice.
            if (receipts.TryGet(sender, e.Sequence, out var saved)) { Plugin.Network.SendToPlayer(sender, MessageType.CoinMechanismCommit, saved); return; }
            if (!rate.TryAccept(sender, Time.unscaledTime) || !requests.TryAccept(sender, e.Sequence)) return;
            var c = SceneObjectIdentity.Resolve<CoinActivated>(e.Scene, e.Path, e.Index);
            var col = c != null ? c.GetComponent<Collider>() : null;
            // The coin must be within 3 units of the collider (squared 9), and the requester
            // within 180 units of the coin (squared 32400).
            if (!Eligible(c) || !c.isActiveAndEnabled || col == null || !col.enabled || (col.ClosestPoint(e.Position) - e.Position).sqrMagnitude > 9 || (requester.Position - e.Position).sqrMagnitude > 32400) return;
            uint sourceSequence = e.Sequence;
            ItemSync.BeginScenario();
            try { c.events?.Invoke(""); if (c.oneTime) col.enabled = false; }
            finally { ItemSync.EndScenario(null); }
            var committed = Commit(c, e);
            // The receipt is keyed by the requester's original sequence, because Commit overwrote
            // e.Sequence.
            receipts.Record(sender, sourceSequence, committed);
        }
        else
        {
            // Commits are accepted only from player id 1, and the host ignores them.
            if (Plugin.IsHost || sender != 1) return;
            string key = Key(e);
            // The signed difference keeps the order across wraparound. For example, last
            // 4294967295 and new 2 give a difference of 3, so the new commit is newer.
            if (applied.TryGetValue(key, out uint last) && (int)(e.Sequence - last) <= 0) return;
            if (pending.TryGetValue(key, out var p) && (int)(e.Sequence - p.Sequence) <= 0) return;
            // Pending holds at most 256 keys, but an existing key can still be replaced with a
            // newer commit.
            if (Ready && Apply(e)) pending.Remove(key);
            else if (pending.Count < 256 || pending.ContainsKey(key)) pending[key] = e;
        }
    }
    static bool Apply(Event e)
    {
        var c = SceneObjectIdentity.Resolve<CoinActivated>(e.Scene, e.Path, e.Index);
        if (!Eligible(c)) return false;
        // Initial replays skip the events and only restore the one-time disabled collider.
        if (!e.Initial) { ItemSync.BeginScenario(); try { c.events?.Invoke(""); } finally { ItemSync.EndScenario(null); } }
        if (c.oneTime) { var col = c.GetComponent<Collider>(); if (col != null) col.enabled = false; }
        applied[Key(e)] = e.Sequence; return true;
    }
    internal static void Update()
    {
        if (!Ready || Plugin.IsHost || pending.Count == 0) return;
        var complete = new List<string>();
        foreach (var pair in pending) if (Apply(pair.Value)) complete.Add(pair.Key);
        foreach (var key in complete) pending.Remove(key);
    }
    internal static void SendCurrent(uint player)
    {
        if (Plugin == null || !Plugin.IsConnected || !Plugin.IsHost) return;
        // Initial is set just for encoding and reset in finally, so the stored event stays
        // non-initial.
        foreach (var e in completed.Values) { e.Initial = true; try { Plugin.Network.SendToPlayer(player, MessageType.CoinMechanismCommit, Encode(e)); } finally { e.Initial = false; } }
    }
}
[HarmonyPatch(typeof(CoinActivated), "OnTriggerEnter")]
internal static class SharedCoinMechanismPatch { static bool Prefix(CoinActivated __instance, Collider other, out bool __state) => CoinMechanismSync.Before(__instance, other, out __state); static void Postfix(CoinActivated __instance, bool __state) => CoinMechanismSync.After(__instance, __state); }
