/*
 * Copies a lifecycle update's health and dead flag into a player snapshot, using bit value 4 of
 * MovementFlags as the dead marker.
 */
namespace ULTRAKILL.Bloodlink.Networking;

/// <summary>
/// Applies authoritative lifecycle data to a player snapshot.
/// </summary>
public static class PlayerLifecycleStatePolicy
{
    public static void ApplyToSnapshot(
        PlayerLifecycleUpdate lifecycle, PlayerSnapshot snapshot)
    {
        // If either argument is null, the snapshot is left unchanged instead of throwing.
        if (lifecycle == null || snapshot == null)
            return;
        snapshot.Health = lifecycle.Health;
        // Only bit 4 is set or cleared, and the other movement bits are kept. For example, flags
        // 0b0011 with IsDead become 0b0111.
        snapshot.MovementFlags = lifecycle.IsDead
            ? (byte)(snapshot.MovementFlags | 4)
            : (byte)(snapshot.MovementFlags & ~4);
    }
}
