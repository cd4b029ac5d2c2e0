namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Bits of PlayerSnapshot.MovementFlags, as the local player's Update builds them: 0x01 boost,
    /// 0x02 sliding, 0x04 dead, 0x08 grounded. Victory takes the next free bit.
    /// </summary>
    internal static class PlayerMovementFlags
    {
        internal const byte Sliding = 0x02;
        internal const byte Dead = 0x04;
        internal const byte Grounded = 0x08;
        internal const byte Victory = 0x10;
    }
}
