/*
 * Remembers response payloads by player and request sequence, so a retried request gets the same
 * answer. Once more than capacity entries are held, the oldest are dropped. Record and TryGet
 * share one 64-bit key built by Key.
 */
using System;
using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Networking;

/// <summary>
/// Replays an original authoritative response for a client retry whose
/// acknowledgement was lost. Receipts are kept in a bounded FIFO.
/// </summary>
public sealed class RequestReceiptJournal
{
    private readonly int capacity;
    /// <summary>
    /// receipts and order hold the same set of keys. order keeps insertion order for eviction.
    /// </summary>
    private readonly Dictionary<ulong, byte[]> receipts
        = new Dictionary<ulong, byte[]>();
    private readonly Queue<ulong> order = new Queue<ulong>();

    public RequestReceiptJournal(int capacity = 32768)
    {
        if (capacity < 1)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        this.capacity = capacity;
    }

    /// <summary>
    /// The player goes in the high 32 bits and the sequence in the low, so each pair gets its own
    /// key. For example, player 2 with sequence 5 gives 0x0000000200000005.
    /// </summary>
    private static ulong Key(uint player, uint sequence)
    {
        return ((ulong)player << 32) | sequence;
    }

    public bool TryGet(uint player, uint sequence, out byte[] payload)
    {
        return receipts.TryGetValue(Key(player, sequence), out payload);
    }

    public void Record(uint player, uint sequence, byte[] payload)
    {
        if (player == 0 || sequence == 0 || payload == null)
            throw new ArgumentException(
                "A receipt needs an owner, request sequence and payload.");
        ulong key = Key(player, sequence);
        // Recording an existing key replaces its payload but keeps its original place in the
        // queue, so overwriting does not refresh its age.
        if (!receipts.ContainsKey(key))
            order.Enqueue(key);
        receipts[key] = payload;
        // Oldest keys are evicted until the count is back within capacity. Each Record adds at
        // most one key, so this removes at most one.
        while (order.Count > capacity)
            receipts.Remove(order.Dequeue());
    }

    public void Clear()
    {
        receipts.Clear();
        order.Clear();
    }
}
