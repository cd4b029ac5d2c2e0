/*
 * Provides pure math helpers that decide when to correct a player's position, how far one step may
 * move it, and how quickly a remote player blends toward its target.
 */
using System;

namespace ULTRAKILL.Bloodlink.Networking;

public static class PlayerPositionCorrectionPolicy
{
    /// <summary>
    /// The input is a squared distance. Correction happens only when the gap is above 0.075 units
    /// (0.075² = .005625) and at most 8 units. NaN or infinite input returns false.
    /// </summary>
    public static bool ShouldCorrect(float squaredDistance)
    {
        return !float.IsNaN(squaredDistance)
            && !float.IsInfinity(squaredDistance)
            && squaredDistance > .005625f
            && squaredDistance <= 8f * 8f;
    }

    /// <summary>
    /// Speed is capped at 12 units per second and the frame time at 50 ms, so one step moves at
    /// most 0.6 units. Invalid or nonpositive time gives 0.
    /// </summary>
    public static float MaximumStep(float deltaTime)
    {
        if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime)
            || deltaTime <= 0f)
            return 0f;
        return 12f * Math.Min(deltaTime, .05f);
    }

    public static float RemoteBlend(float deltaTime)
    {
        if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime)
            || deltaTime <= 0f)
            return 0f;
        // This blend factor, 1−e^(−35·dt), does not depend on frame rate. At dt=1/60 it is about
        // 0.44.
        return (float)(1d - Math.Exp(-35d * deltaTime));
    }
}
