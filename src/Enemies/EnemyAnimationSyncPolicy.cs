/*
 * Pure helper rules for syncing enemy animators: stable per-component keys, candidate ranking,
 * normalized-time sampling and comparison, and clamped playback speeds. The methods share no
 * state, so callers can use them in any order.
 */
using System;
using System.Globalization;
using System.Text;

namespace ULTRAKILL.Bloodlink.Enemies
{
    internal static class EnemyAnimationSyncPolicy
    {
        /// <summary>
        /// Builds an invariant-culture string and hashes its UTF-8 bytes with 64-bit FNV-1a, so the
        /// same path and index always give the same key.
        /// </summary>
        internal static ulong ComponentKey(string relativePath, int componentIndex)
        {
            string stable = relativePath + "@Animator:" + componentIndex.ToString(CultureInfo.InvariantCulture);
            ulong hash = 14695981039346656037UL;
            foreach (byte b in Encoding.UTF8.GetBytes(stable))
            {
                hash ^= b;
                hash *= 1099511628211UL;
            }
            // Results 0 and 1 shift to 2 and 3, so a key is never 0 or 1.
            return hash > 1UL ? hash : hash + 2UL;
        }

        /// <summary>
        /// Non-finite or non-positive speeds fall back to 1, and larger ones are capped at 16.
        /// </summary>
        internal static float DeathPlaybackSpeed(float nativeSpeed) =>
            float.IsNaN(nativeSpeed) || float.IsInfinity(nativeSpeed) || nativeSpeed <= 0f
                ? 1f
                : Math.Min(16f, nativeSpeed);

        internal static bool DeathAnimatorEnabled(
            bool originalEnabled,
            bool hasReplicatedState,
            bool replicatedEnabled) =>
            hasReplicatedState ? replicatedEnabled : originalEnabled;

        internal static bool SynchronizeDeathAnimator(
            bool snapshotDead,
            bool specialDeath,
            bool chestExploding) => snapshotDead && (specialDeath || chestExploding);

        /// <summary>
        /// The weights make each flag outrank all lower ones combined; visible geometry counts only
        /// when active, e.g. active, visible and enabled scores 8+4+1=13.
        /// </summary>
        internal static int CandidateScore(
            bool activeInHierarchy,
            bool visibleGeometry,
            bool nativePrimary,
            bool enabled) =>
            (activeInHierarchy ? 8 : 0)
            + (activeInHierarchy && visibleGeometry ? 4 : 0)
            + (nativePrimary ? 2 : 0)
            + (enabled ? 1 : 0);

        /// <summary>
        /// Looping times wrap to their fraction (2.3 gives 0.3, -0.25 gives 0.75); others clamp to
        /// 0..1.
        /// </summary>
        internal static float SampleTime(float time, bool loop) =>
            float.IsNaN(time) || float.IsInfinity(time)
                ? 0f
                : loop ? time - (float)Math.Floor(time) : Math.Max(0f, Math.Min(1f, time));

        internal static float Difference(float current, float target, bool loop)
        {
            float difference = Math.Abs(SampleTime(current, loop) - SampleTime(target, loop));
            // Looping distance takes the shorter way round: 0.9 versus 0.1 gives min(0.8, 0.2) =
            // 0.2.
            return loop ? Math.Min(difference, 1f - difference) : difference;
        }

        internal static float PlaybackSpeed(float animatorSpeed, float hostTimeScale)
        {
            if (float.IsNaN(animatorSpeed) || float.IsInfinity(animatorSpeed)) animatorSpeed = 1f;
            if (float.IsNaN(hostTimeScale) || float.IsInfinity(hostTimeScale)) hostTimeScale = 1f;
            // A negative time scale counts as 0, and the result stays within 0..16.
            return Math.Max(0f, Math.Min(16f, animatorSpeed * Math.Max(0f, hostTimeScale)));
        }
    }
}
