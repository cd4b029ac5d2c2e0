/*
 * Computes the wait before a reconnect attempt as a delay that doubles from one second and stops
 * at twenty.
 */
using System;

namespace ULTRAKILL.Bloodlink.Networking;

public static class ReconnectBackoff
{
    public const int MaximumDelaySeconds = 20;

    /// <summary>
    /// One, two, four, eight, sixteen, then capped at twenty seconds.
    /// </summary>
    public static float DelaySeconds(int zeroBasedAttempt)
    {
        if (zeroBasedAttempt < 0)
            throw new ArgumentOutOfRangeException(
                nameof(zeroBasedAttempt));
        // The loop stops once the cap is reached, so large attempt numbers neither loop long nor
        // overflow. For example, attempt 5 goes 1, 2, 4, 8, 16, then min(20, 32) = 20.
        int delay = 1;
        for (int i = 0;
             i < zeroBasedAttempt && delay < MaximumDelaySeconds;
             i++)
        {
            delay = Math.Min(MaximumDelaySeconds, delay * 2);
        }
        return delay;
    }
}
