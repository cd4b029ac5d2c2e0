using System;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>A validated nonauthoritative request to change one player's health.</summary>
    public sealed class PlayerVitalsRequest
    {
        /// <summary>
        /// No checks here. Decode only yields a nonzero Sequence, SnapshotTick and Amount.
        /// </summary>
        public uint Sequence;
        public uint SnapshotTick;
        public PlayerVitalsAction Action;
        public ushort Amount;
    }
}
