/*
 * Decides enemy death and replay order by merging a state snapshot with a separate damage report,
 * ordering them by their frame counters, which can wrap around.
 */
namespace ULTRAKILL.Bloodlink.Enemies
{
    internal static class EnemyStateOrderPolicy
    {
        internal static bool CanReplayImpact(bool impactDead, bool hostDead)
        {
            return !impactDead || hostDead;
        }

        internal static bool NeedsDeathCompletion(
            bool hostDead,
            bool identityDead,
            bool hasBody,
            bool bodyLimp)
        {
            // Death needs finishing when the host says dead but the local identity is still alive,
            // or when a body exists that has not gone limp.
            return hostDead && (!identityDead || (hasBody && !bodyLimp));
        }

        internal static bool DamageOverridesSnapshot(uint snapshotFrame, uint damageFrame)
        {
            // Subtracting as unsigned and reading the result as signed survives wraparound, so
            // snapshot 2 against damage 4294967295 gives 3 and the snapshot wins, while equal
            // frames favour damage.
            return unchecked((int)(snapshotFrame - damageFrame)) <= 0;
        }

        internal static bool IsDead(
            uint snapshotFrame,
            bool snapshotDead,
            bool hasDamage,
            uint damageFrame,
            bool damageDead)
        {
            return hasDamage && DamageOverridesSnapshot(snapshotFrame, damageFrame)
                ? damageDead
                : snapshotDead;
        }
    }
}
