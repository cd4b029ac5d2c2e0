namespace ULTRAKILL.Bloodlink.Enemies;

/// <summary>Validates an authoritative health value independently from Unity and LAN procedures.</summary>
public static class EnemyHealthSyncPolicy
{
    /// <summary>Accepts only finite, non-negative enemy health totals.</summary>
    public static bool IsValid(float health)
    {
        // The upper bound of 100000 also rejects absurd totals that are still finite.
        return !float.IsNaN(health) && !float.IsInfinity(health) && health >= 0f && health <= 100000f;
    }
}
