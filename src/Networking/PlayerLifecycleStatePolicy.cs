/*
 * Copies an admitted lifecycle update's health and dead state into a player snapshot, touching
 * only the Dead movement bit.
 */
namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>Maintains capture/apply equality for already-admitted player lifecycle state.</summary>
    public static class PlayerLifecycleStatePolicy
    {
        public static void ApplyToSnapshot(PlayerLifecycleUpdate lifecycle, PlayerSnapshot snapshot)
        {
            // A null update or snapshot leaves everything unchanged.
            if (lifecycle == null || snapshot == null) return;
            snapshot.Health = lifecycle.Health;
            // Sets or clears only the Dead bit and keeps the other movement flag bits.
            snapshot.MovementFlags = lifecycle.IsDead
                ? (byte)(snapshot.MovementFlags | PlayerMovementFlags.Dead)
                : (byte)(snapshot.MovementFlags & ~PlayerMovementFlags.Dead);
        }
    }
}
