/*
 * Keeps a short ring of recent FraudAttackState snapshots that carry a damaging knockback beam,
 * and later checks a reported position against them to decide how much beam damage to allow. Add
 * records only lethal states. A state arriving within 0.04 seconds of the newest one replaces it
 * instead of taking a new slot. Authorize scans every retained sample no older than 0.25 seconds
 * for the given node and returns the highest capped damage whose beam passes near the point.
 */
using System;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal sealed class FraudBeamHistory
    {
        /// <summary>
        /// Six slots reused as a ring: next is the slot to write, and count is how many are filled,
        /// stopping at six.
        /// </summary>
        private readonly Sample[] samples = new Sample[6];
        private int next;
        private int count;

        internal FraudBeamHistory()
        {
            for (int i = 0; i < samples.Length; i++) samples[i] = new Sample();
        }

        internal void Add(FraudAttackState state, float now)
        {
            if (state == null || state.Removed) return;
            bool lethal = false;
            // Only states with at least one knockback beam node that deals damage are recorded;
            // any other state leaves the history unchanged.
            foreach (FraudAttackNode node in state.Nodes)
                if (node.VisualKind == FraudAttackVisualKind.KnockbackBeam && node.BeamDamage > 0) { lethal = true; break; }
            if (!lethal) return;
            // replace is the most recently written slot; with next at 0 and count 6 it is (0 + 6 -
            // 1) % 6 = 5.
            int replace = count == 0 ? next : (next + samples.Length - 1) % samples.Length;
            // Updates closer than 0.04 seconds overwrite the newest sample, so a burst of updates
            // does not push older samples out of the ring.
            if (count != 0 && now - samples[replace].Time < 0.04f)
            {
                samples[replace].State = state;
                samples[replace].Time = now;
                return;
            }
            samples[next].State = state;
            samples[next].Time = now;
            next = (next + 1) % samples.Length;
            count = Math.Min(count + 1, samples.Length);
        }

        internal int Authorize(int nodeIndex, bool currentlyActive, float now, float x, float y, float z)
        {
            // An inactive node authorizes nothing, whatever the history holds.
            if (!currentlyActive) return 0;
            int best = 0;
            // Slots 0 to count-1 are exactly the filled ones, because the ring fills from slot 0
            // before it wraps.
            for (int retained = 0; retained < count; retained++)
            {
                Sample sample = samples[retained];
                FraudAttackState state = sample.State;
                if (state == null || now - sample.Time < 0f ||
                    now - sample.Time > 0.25f || nodeIndex < 0 || nodeIndex >= state.Nodes.Length) continue;
                FraudAttackNode node = state.Nodes[nodeIndex];
                // In this sample the node must be a damaging knockback beam with flag bit 0 set
                // and a nonzero width; otherwise the sample contributes nothing.
                if (node.VisualKind != FraudAttackVisualKind.KnockbackBeam || node.BeamDamage <= 0 ||
                    (node.Flags & 1) == 0 ||
                    node.Width <= 0.0001f) continue;
                // Hit radius is BeamRadius plus 0.72, clamped to 0.75..3; a radius of 1 gives
                // 1.72, and a radius of 0 gives 0.75.
                double allowance = Math.Max(0.75, Math.Min(3d, node.BeamRadius + 0.72));
                // Segments holds start and end points as six floats per segment; a trailing
                // partial group is skipped.
                for (int i = 0; i + 5 < node.Segments.Length; i += 6)
                {
                    double dx = node.Segments[i + 3] - node.Segments[i], dy = node.Segments[i + 4] - node.Segments[i + 1], dz = node.Segments[i + 5] - node.Segments[i + 2];
                    double px = x - node.Segments[i], py = y - node.Segments[i + 1], pz = z - node.Segments[i + 2];
                    double squaredLength = dx * dx + dy * dy + dz * dz;
                    // t projects the point onto the segment and clamps it to the segment's ends; a
                    // zero-length segment is treated as its start point.
                    double t = squaredLength <= 0.00001d ? 0d : Math.Max(0d, Math.Min(1d, (px * dx + py * dy + pz * dz) / squaredLength));
                    px -= dx * t; py -= dy * t; pz -= dz * t;
                    if (px * px + py * py + pz * pz <= allowance * allowance)
                        best = Math.Max(best, Math.Min(200, node.BeamDamage));
                }
            }
            return best;
        }

        private sealed class Sample
        {
            internal float Time;
            internal FraudAttackState State;
        }
    }
}
