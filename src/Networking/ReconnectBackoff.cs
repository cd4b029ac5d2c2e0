/*
 * Reconnect delay in seconds: 1, 2, 4, 8, 16, then 20 for attempt 5 and every later attempt.
 */
using System;

namespace ULTRAKILL.Bloodlink.Networking
{
    // Reconnect delay that doubles with each attempt, capped at MaximumDelaySeconds.
    public static class ReconnectBackoff
    {
        public const int MaximumDelaySeconds = 20;

        public static float DelaySeconds(int zeroBasedAttempt)
        {
            if (zeroBasedAttempt < 0)
                throw new ArgumentOutOfRangeException("zeroBasedAttempt");

            int delay = 1;
            // The loop stops once the cap is reached, so large attempt numbers never overflow the
            // doubling.
            for (int i = 0; i < zeroBasedAttempt && delay < MaximumDelaySeconds; i++)
                delay = Math.Min(MaximumDelaySeconds, delay * 2);

            return delay;
        }
    }
}
