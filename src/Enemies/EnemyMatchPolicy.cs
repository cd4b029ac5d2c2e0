namespace ULTRAKILL.Bloodlink.Enemies
{
    /// <summary>
    /// Rules for mapping authoritative remote enemy state onto locally
    /// constructed actors. The nearest fallback is only allowed after a grace
    /// period for keyed enemies and only when the nearest match is unambiguous.
    /// </summary>
    public static class EnemyMatchPolicy
    {
        public const float FallbackGraceSeconds = 0.5f;
        public const float MaximumFallbackDistance = 25f;
        public const float MinimumSquaredSeparation = 4f; // 2 m between type-compatible actors.

        public static bool ShouldAllowNearestFallback(uint stableKey, float unresolvedAgeSeconds)
        {
            // Key 0 means no stable key, so the nearest fallback is allowed at once.
            if (stableKey == 0) return true;
            // A NaN or infinite age never permits the fallback.
            return Finite(unresolvedAgeSeconds) && unresolvedAgeSeconds >= FallbackGraceSeconds;
        }

        public static bool IsUnambiguousNearest(float nearestDistanceSquared, float secondNearestDistanceSquared)
        {
            // The nearest candidate must lie within 25 units (625 squared).
            if (!Finite(nearestDistanceSquared) || nearestDistanceSquared < 0f || nearestDistanceSquared > MaximumFallbackDistance * MaximumFallbackDistance) return false;
            // An infinite second distance means there is no other candidate.
            if (float.IsPositiveInfinity(secondNearestDistanceSquared)) return true;
            if (!Finite(secondNearestDistanceSquared) || secondNearestDistanceSquared < nearestDistanceSquared) return false;
            // The gap is between squared distances: nearest 9 (3 m) and second 12 differ by 3 < 4,
            // so the match is ambiguous.
            return secondNearestDistanceSquared - nearestDistanceSquared >= MinimumSquaredSeparation;
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
