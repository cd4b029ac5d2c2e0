namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>Wraparound-safe comparison for 32-bit snapshot ticks.</summary>
    public static class SnapshotTickPolicy
    {
        /// <summary>
        /// Signed difference handles wraparound: candidate 2 versus previous 4294967295 gives 3 and
        /// is newer. Ticks exactly 2^31 apart compare as not newer both ways.
        /// </summary>
        public static bool IsNewer(uint candidate, uint previous)
        { return unchecked((int)(candidate - previous)) > 0; }
    }
}
