/*
 * Decides whether snapshot or damage data wins for an enemy's death state.
 */
namespace ULTRAKILL.Bloodlink.Enemies
{
    // Orders snapshots against damage events. A death impact is only replayed once the host enemy is dead.
    internal static class EnemyStateOrderPolicy
    {
        internal static bool CanReplayImpact(bool impactDead, bool hostDead)
        {
            return !impactDead || hostDead;
        }

        /// <summary>
        /// This is true when the host is dead but the local identity is not yet dead, or when a
        /// body exists that is not yet limp.
        /// </summary>
        internal static bool NeedsDeathCompletion(bool hostDead, bool identityDead, bool hasBody, bool bodyLimp)
        {
            return hostDead && (!identityDead || hasBody && !bodyLimp);
        }

        internal static bool DamageOverridesSnapshot(uint snapshotFrame, uint damageFrame)
        {
            // The uint difference is cast to int so ordering survives wraparound. For snapshot 5
            // and damage 7 the result is -2, so damage wins. For snapshot 2 and damage 4294967295
            // the result is 3, so the snapshot wins. Equal frames let damage win.
            return (int)(snapshotFrame - damageFrame) <= 0;
        }

        internal static bool IsDead(uint snapshotFrame, bool snapshotDead, bool hasDamage, uint damageFrame, bool damageDead)
        {
            return hasDamage && DamageOverridesSnapshot(snapshotFrame, damageFrame) ? damageDead : snapshotDead;
        }
    }
}
