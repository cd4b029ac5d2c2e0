/*
 * Tracks which members of a restart roster have reported ready for one epoch. Begin checks and
 * installs a new roster and epoch, and clears earlier readiness. MarkReady records a player only
 * for the current epoch and roster. Prune removes departed players from both sets. AllReady
 * becomes true once the non-empty roster and the ready set match exactly.
 */
using System;
using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal sealed class PartyRestartBarrier
    {
        private readonly HashSet<uint> participants = new HashSet<uint>();
        private readonly HashSet<uint> ready = new HashSet<uint>();

        internal uint Epoch { get; private set; }
        internal int Count { get { return participants.Count; } }
        internal int ReadyCount { get { return ready.Count; } }
        /// <summary>
        /// An empty roster never counts as ready, so pruning every participant does not complete
        /// the barrier.
        /// </summary>
        internal bool AllReady { get { return participants.Count > 0 && participants.SetEquals(ready); } }
        internal bool Contains(uint player) { return participants.Contains(player); }

        internal void Begin(uint epoch, IEnumerable<uint> players, uint localPlayerId)
        {
            if (epoch == 0) throw new ArgumentOutOfRangeException(nameof(epoch));
            if (players == null) throw new ArgumentNullException(nameof(players));
            if (localPlayerId == 0) throw new ArgumentOutOfRangeException(nameof(localPlayerId));
            // The roster is built and checked in a temporary set first, so a zero ID or a missing
            // local player throws before the current state is cleared. Duplicate IDs collapse into
            // one.
            var roster = new HashSet<uint>();
            foreach (uint player in players)
            {
                if (player == 0) throw new ArgumentOutOfRangeException(nameof(players), "Player IDs must be nonzero.");
                roster.Add(player);
            }
            if (!roster.Contains(localPlayerId))
                throw new ArgumentException("The restart roster must contain the local player.", nameof(players));
            participants.Clear();
            ready.Clear();
            Epoch = epoch;
            foreach (uint player in roster) participants.Add(player);
        }

        internal bool MarkReady(uint player, uint epoch)
        {
            // Returns false for epoch 0, a stale epoch, a non-member or a repeated mark, since
            // HashSet.Add returns false for an ID that is already present.
            return epoch != 0 && epoch == Epoch && participants.Contains(player) && ready.Add(player);
        }

        internal void Prune(ICollection<uint> currentIds)
        {
            if (currentIds == null) throw new ArgumentNullException(nameof(currentIds));
            participants.RemoveWhere(player => !currentIds.Contains(player));
            // Keeps ready a subset of participants, so a departed player who had been ready no
            // longer counts.
            ready.IntersectWith(participants);
        }

        /// <summary>
        /// After Reset, Epoch is 0, which MarkReady always rejects until Begin runs again.
        /// </summary>
        internal void Reset() { participants.Clear(); ready.Clear(); Epoch = 0; }
    }
}
