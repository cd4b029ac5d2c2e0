/*
 * Keeps a 48-bit weapon inventory mask with one bit per slot and variation, and a per-peer tracker
 * that accepts each event sequence once within a window around the newest seen.
 */
using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Networking
{
    public static class WeaponInventoryPolicy
    {
        public const int Slots = 6;
        public const int GunSlots = 5;
        public const int VariationsPerSlot = 8;
        /// <summary>
        /// Slots × VariationsPerSlot = 48, so ValidMask sets the low 48 bits and IsValidMask
        /// rejects any higher bit.
        /// </summary>
        public const ulong ValidMask = (1UL << (Slots * VariationsPerSlot)) - 1UL;

        public static byte ToNetworkSlot(int gameSlotIndex)
        {
            // Game indices 1 to 6 pass through; anything else becomes 0, which IsUnlocked and Add
            // treat as no slot.
            return gameSlotIndex > 0 && gameSlotIndex <= Slots ? (byte)gameSlotIndex : (byte)0;
        }

        public static bool IsValidMask(ulong inventoryMask)
        {
            return (inventoryMask & ~ValidMask) == 0UL;
        }

        public static bool IsUnlocked(ulong inventoryMask, byte slot, byte variation)
        {
            if (slot == 0 || slot > Slots || variation >= VariationsPerSlot) { return false; }
            // Bit is (slot − 1) × 8 + variation, e.g. slot 2 variation 3 gives bit 11; the highest
            // is bit 47.
            int bit = (slot - 1) * VariationsPerSlot + variation;
            return ((long)inventoryMask & (1L << bit)) != 0L;
        }

        public static ulong Add(ulong inventoryMask, byte slot, byte variation)
        {
            if (slot == 0 || slot > Slots || variation >= VariationsPerSlot) { return inventoryMask; }
            int bit = (slot - 1) * VariationsPerSlot + variation;
            return inventoryMask | (1UL << bit);
        }
    }

    /// <summary>Per-peer sliding replay window for ordered remote events.</summary>
    public sealed class WindowedEventSequenceTracker
    {
        private sealed class Window
        {
            public uint Latest;
            public readonly HashSet<uint> Seen = new HashSet<uint>();
        }

        private readonly Dictionary<uint, Window> peers =
            new Dictionary<uint, Window>();

        public bool TryAccept(uint peer, uint sequence)
        {
            if (peer == 0 || sequence == 0) { return false; }
            Window window;
            if (!peers.TryGetValue(peer, out window))
            {
                peers[peer] = window = new Window { Latest = sequence };
            }
            // Unchecked subtraction keeps order across wraparound: Latest 0xFFFFFFF0 and sequence
            // 5 give age 21, a newer event.
            int signedAge = unchecked((int)(sequence - window.Latest));
            if (signedAge > 8192 || signedAge <= -1024 || !window.Seen.Add(sequence))
            { return false; }
            if (signedAge > 0) { window.Latest = sequence; }
            if (window.Seen.Count > 1024)
            {
                // Pruned entries are 1024 or more behind Latest, which the age check already
                // refuses, so dropping them cannot readmit a duplicate.
                window.Seen.RemoveWhere(value => unchecked((int)(window.Latest - value)) >= 1024);
            }
            return true;
        }

        public void Remove(uint peer) { peers.Remove(peer); }
        public void Clear() { peers.Clear(); }
    }
}
