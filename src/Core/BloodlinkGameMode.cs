namespace ULTRAKILL.Bloodlink.Core
{
    /// <summary>
    /// Values of SelectedGameMode (config GameMode: 0 normal, 1 museum chess, 2 chaos). Normal is
    /// the co-op mode and also the dedicated raid: a dead player waits for a checkpoint or a party
    /// restart and has no manual respawn.
    /// </summary>
    internal static class BloodlinkGameMode
    {
        internal const int CoOp = 0;
        internal const int DedicatedRaid = CoOp;
    }
}
