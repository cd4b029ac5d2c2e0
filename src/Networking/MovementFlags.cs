namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Bits of PlayerSnapshot.MovementFlags read by the HUD and the world input authority. Dead is
    /// the 0x04 bit the local player's Update sets. A dead player's body no longer runs bounded by
    /// its own movement (the camera spectates), so the same bit marks unbounded simulation.
    /// </summary>
    internal static class MovementFlags
    {
        internal const byte Dead = 0x04;
        internal const byte UnboundedSimulation = Dead;
    }
}
