namespace ULTRAKILL.Bloodlink.Levels
{
    /// <summary>Pure decisions for gates in arbitrary boss/arena stages.</summary>
    internal static class ArenaGatePolicy
    {
        /// <summary>
        /// Only elapsed in [0, 30) waits, so a native outro can hold the gate for at most 30
        /// seconds.
        /// </summary>
        internal static bool AwaitNativeOutro(bool active, float elapsed)
        { return active && elapsed >= 0f && elapsed < 30f; }
        // A Skull stays live after its enemy dies, so its locks—not its remains—must reach
        // zero before the shared reward/exit chain may run.
        internal static bool SkullLockPending(int lockCount, int openLocks)
        { return lockCount > 0 && openLocks < lockCount; }
        /// <summary>
        /// A door with no skull locks always releases.
        /// </summary>
        internal static bool CombatEndReleases(int lockCount, int openLocks)
        { return !SkullLockPending(lockCount, openLocks); }
    }
}
