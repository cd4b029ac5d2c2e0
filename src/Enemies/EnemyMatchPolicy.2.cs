namespace ULTRAKILL.Bloodlink.Enemies;

/// <summary>Decides whether a local enemy may claim an otherwise unkeyed authoritative object.</summary>
public static class EnemyMatchPolicy
{
    /// <summary>Time retained for the stable path key to arrive before type/position matching.</summary>
    public const float FallbackGraceSeconds = 0.5F;
    /// <summary>Largest remote position difference accepted by the fallback.</summary>
    public const float MaximumFallbackDistance = 25.0F;
    /// <summary>Minimum squared distance between the nearest two candidates.</summary>
    public const float MinimumSquaredSeparation = 4.0F;

    /// <summary>Unkeyed objects may fall back at once; keyed ones only after the grace period.</summary>
    public static bool ShouldAllowNearestFallback(uint stableKey, float unresolvedAgeSeconds)
    {
        // A key of 0 means no stable path will come, so waiting is pointless; NaN or infinite ages
        // never unlock the fallback.
        return stableKey == 0 || (Finite(unresolvedAgeSeconds) && unresolvedAgeSeconds >= FallbackGraceSeconds);
    }

    /// <summary>Rejects absent, excessive, or ambiguous nearest candidates.</summary>
    public static bool IsUnambiguousNearest(float nearestDistanceSquared, float secondNearestDistanceSquared)
    {
        // The limit is compared squared: 25 units becomes 625.
        if (!Finite(nearestDistanceSquared) || nearestDistanceSquared < 0F ||
            nearestDistanceSquared > MaximumFallbackDistance * MaximumFallbackDistance) return false;
        // A single nearby candidate has no ambiguity, while a present but too-close runner-up rejects it.
        if (float.IsPositiveInfinity(secondNearestDistanceSquared)) return true;
        // The runner-up must be at least 4 squared units farther; for example nearest 9 and second
        // 12 is rejected as ambiguous.
        return Finite(secondNearestDistanceSquared) && secondNearestDistanceSquared >= nearestDistanceSquared &&
            secondNearestDistanceSquared - nearestDistanceSquared >= MinimumSquaredSeparation;
    }

    private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
}
