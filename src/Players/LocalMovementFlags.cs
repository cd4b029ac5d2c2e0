namespace ULTRAKILL.Bloodlink.Players;

/// <summary>
/// Movement flag bits that the player-side code sets or reads on a PlayerSnapshot. Eliminated is
/// the dead bit. The preview pushes the grounded bit, so the animator runs its standing
/// locomotion instead of the in-air pose.
/// </summary>
internal static class LocalMovementFlags
{
    internal const byte Eliminated = 0x04;
    internal const byte Grounded = 0x08;
}
