/*
 * Allows a move only from a nonzero sender sitting in the seat whose turn it is, and only when the
 * requested ply equals the expected one.
 */
namespace ULTRAKILL.Bloodlink.Networking
{
    internal static class ChessTurnPolicy
    {
        internal static bool CanMove(uint sender, uint white, uint black,
            bool whiteTurn, int expectedPly, int requestedPly)
        {
            return sender != 0
                && sender == (whiteTurn ? white : black)
                && expectedPly == requestedPly;
        }
    }
}
