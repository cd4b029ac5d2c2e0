/*
 * Advances a shockwave's x and z extents by speed × elapsed and reports whether both stay finite
 * and within the maximum.
 */
namespace ULTRAKILL.Bloodlink.Enemies;

/// <summary>Pure spawn state for replicated expanding shockwaves.</summary>
internal static class ShockwaveSpawnTiming {
    internal static bool TryAdvance(float x, float z, float speed, float elapsed, float maximum, out float advancedX, out float advancedZ) {
        advancedX = x;
        advancedZ = z;
        // Rejected input returns false and leaves the outputs at x and z; for example, 1 + 2 × 0.5
        // = 2 passes a maximum of 2.
        if (!Finite(x) || !Finite(z) || !Finite(speed) || !Finite(elapsed) || !Finite(maximum) || elapsed < 0f || maximum < 0f) { return false; }
        advancedX = x + (speed * elapsed);
        advancedZ = z + (speed * elapsed);
        return Finite(advancedX) && Finite(advancedZ) && advancedX <= maximum && advancedZ <= maximum;
    }
    private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
}
