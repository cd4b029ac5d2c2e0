/*
 * Holds the arithmetic for remote explosion visuals: when the cleanup countdown pauses, how far a
 * frame advances it, how much to scale an authored radius, and how long an effect lives. Each
 * method falls back to a neutral value for input that is not finite or not positive.
 */
using System;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies;

internal static class RemoteExplosionLifetimePolicy {
    internal const float MaximumSeconds = 30f;

    internal static bool SuspendCleanup(bool paused, bool menuVisible) {
        return paused && menuVisible;
    }

    internal static float CleanupStep(float scaled, float unscaled, bool suspended) {
        if (suspended) { return 0f; }
        if (Finite(scaled) && scaled > 0f) { return scaled; }
        // Scaled time is preferred; when it is zero, as with a stopped time scale, unscaled time
        // keeps the countdown moving.
        return Finite(unscaled) && unscaled > 0f ? unscaled : 0f;
    }

    internal static float ExpansionMultiplier(
        float authorizedRadius,
        float authoredRadius,
        float globalScale) {
        if (!Finite(authorizedRadius) || authorizedRadius <= 0f ||
            !Finite(authoredRadius) || authoredRadius <= 0f) { return 1f; }
        if (!Finite(globalScale) || globalScale <= 0f) { globalScale = 1f; }
        double authoredVisual = authoredRadius * (double)globalScale;
        if (authoredVisual <= 0.0001) { return 1f; }
        // For example, an authorized radius of 10, an authored radius of 2 and a scale of 1 give
        // 5; a result that is not finite or not positive falls back to 1.
        double multiplier = authorizedRadius / authoredVisual;
        return !double.IsNaN(multiplier) &&
            !double.IsInfinity(multiplier) &&
            multiplier > 0 &&
            multiplier <= float.MaxValue
                ? (float)multiplier
                : 1f;
    }

    internal static float Calculate(
        float maximumRadius,
        float initialRadius,
        float radialSpeed,
        float alpha) {
        if (!Finite(maximumRadius) || !Finite(initialRadius) || !Finite(radialSpeed) || !Finite(alpha) ||
            maximumRadius <= 0f || initialRadius < 0f || radialSpeed <= 0f) {
            return MaximumSeconds;
        }
        // For example, maximum 10, initial 2, speed 4 and alpha 1 give a growth of 2, a fade of
        // 0.5 and one extra second, so 3.5 seconds, clamped to the range 1.5 to 30.
        double growth = Math.Max(0.0, maximumRadius - initialRadius) / radialSpeed;
        double fade = Math.Max(0.0, Math.Min(1.0, alpha)) / 2.0;
        return (float)Math.Max(1.5, Math.Min(MaximumSeconds, growth + fade + 1.0));
    }

    internal static bool Finite(float value) {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
