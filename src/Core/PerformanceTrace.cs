/*
 * Collects per-frame and per-stage timing while enabled. Frame records frame lengths and frames
 * over 50 ms. Measure returns a Scope whose Dispose passes elapsed Stopwatch ticks to Record,
 * which keeps a maximum, a total and a sample count per stage. TakeReport formats these figures
 * with GC and allocation deltas into one line, then resets, so each report covers the time since
 * the previous report or since the last Configure change.
 */
#pragma warning disable IDE0051, IDE0300, IDE0060
using System;
using System.Diagnostics;
using System.Text;

namespace ULTRAKILL.Bloodlink.Core
{
    internal static class PerformanceTrace
    {
        /// <summary>
        /// Sized by PerformanceStage.Count, so Record rejects any stage value at or above Count.
        /// </summary>
        private static readonly long[] maxima = new long[(int)PerformanceStage.Count];
        private static readonly long[] totals = new long[(int)PerformanceStage.Count];
        private static readonly int[] samples = new int[(int)PerformanceStage.Count];
        private static bool enabled;
        private static int frames, hitches;
        private static int generationZero = GC.CollectionCount(0);
        private static int generationOne = GC.CollectionCount(1);
        private static int generationTwo = GC.CollectionCount(2);
        private static long allocationStart;
        private static float maximumFrame;

        /// <summary>
        /// Only a real change resets the counters, and both enabling and disabling do so.
        /// </summary>
        internal static void Configure(bool value)
        {
            if (enabled == value)
            {
                return;
            }

            enabled = value;
            Reset();
        }

        private static void Reset()
        {
            Array.Clear(maxima, 0, maxima.Length);
            Array.Clear(totals, 0, totals.Length);
            Array.Clear(samples, 0, samples.Length);
            frames = hitches = 0;
            maximumFrame = 0f;
            generationZero = GC.CollectionCount(0);
            generationOne = GC.CollectionCount(1);
            generationTwo = GC.CollectionCount(2);
            // This counts only the calling thread's allocations, so allocKB reflects just the
            // thread that calls Reset and TakeReport.
            allocationStart = GC.GetAllocatedBytesForCurrentThread();
        }

        internal static void Frame(float seconds)
        {
            // NaN, infinite and negative durations are ignored.
            if (!enabled || float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0f)
            {
                return;
            }

            frames++;
            // The maximum is kept in milliseconds, while per-stage values stay in ticks until the
            // report.
            maximumFrame = Math.Max(maximumFrame, seconds * 1000f);
            // Strictly greater than 0.05 s: a 60 ms frame counts as a hitch and a frame of exactly
            // 50 ms does not.
            if (seconds > 0.05f)
            {
                hitches++;
            }
        }

        internal static Scope Measure(PerformanceStage stage)
        {
            // While disabled the start is 0, which makes Dispose record nothing. A scope started
            // while enabled but disposed after disabling is dropped by Record's enabled check.
            return new Scope(stage, enabled ? Stopwatch.GetTimestamp() : 0);
        }

        internal static void Record(PerformanceStage stage, long ticks)
        {
            if (!enabled || ticks < 0 || (int)stage < 0 || (int)stage >= maxima.Length)
            {
                return;
            }

            int index = (int)stage;
            maxima[index] = Math.Max(maxima[index], ticks);
            totals[index] += ticks;
            samples[index]++;
        }

        internal static string TakeReport()
        {
            if (!enabled)
            {
                return "";
            }

            // Bytes allocated since the last Reset.
            long allocated = GC.GetAllocatedBytesForCurrentThread() - allocationStart;
            StringBuilder text = new StringBuilder("perf: frames=")
                .Append(frames)
                .Append(", over50ms=")
                .Append(hitches)
                .Append(", maxFrameMs=")
                .Append(maximumFrame.ToString("F1", System.Globalization.CultureInfo.InvariantCulture))
                .Append(", gc0=")
                .Append(GC.CollectionCount(0) - generationZero)
                .Append(", gc1=")
                .Append(GC.CollectionCount(1) - generationOne)
                .Append(", gc2=")
                .Append(GC.CollectionCount(2) - generationTwo)
                .Append(", allocKB=")
                .Append((allocated / 1024).ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(", heapKB=")
                .Append((GC.GetTotalMemory(false) / 1024).ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Converts ticks to milliseconds. At 10,000,000 ticks per second, a maximum of 30,000
            // ticks prints as 3.00.
            double toMillis = 1000.0 / Stopwatch.Frequency;
            for (int i = 0; i < samples.Length; i++)
            {
                // Stages with no samples are left out of the report.
                if (samples[i] == 0)
                {
                    continue;
                }

                text.Append(" ")
                    .Append((PerformanceStage)i)
                    .Append("[max/avg]=")
                    .Append((maxima[i] * toMillis).ToString("F2", System.Globalization.CultureInfo.InvariantCulture))
                    .Append("/")
                    .Append((totals[i] * toMillis / samples[i]).ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
            }

            // Every report clears the counters, so the next report starts from zero.
            Reset();
            return text.ToString();
        }

        /// <summary>
        /// default(Scope) has a start of 0 and records nothing. Disposing the same started scope
        /// again records a second sample, because the start value is never cleared.
        /// </summary>
        internal readonly struct Scope : IDisposable
        {
            private readonly PerformanceStage stage;
            private readonly long started;

            internal Scope(PerformanceStage stage, long started)
            {
                this.stage = stage;
                this.started = started;
            }

            public void Dispose()
            {
                if (started != 0)
                {
                    Record(stage, Stopwatch.GetTimestamp() - started);
                }
            }
        }
    }
}
