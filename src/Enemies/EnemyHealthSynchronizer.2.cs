/*
 * Writes a validated health total straight onto an enemy's health component and its identifier,
 * finding that component first by enemy type and then by enemy class. It returns false and writes
 * nothing when the identifier is null, the value fails EnemyHealthSyncPolicy, or no component is
 * found.
 */
using ULTRAKILL.Bloodlink.Levels;

namespace ULTRAKILL.Bloodlink.Enemies;

/// <summary>Safely applies an authoritative health total to an enemy component family.</summary>
public static class EnemyHealthSynchronizer
{
    /// <summary>Applies the authoritative total without invoking local damage routines.</summary>
    public static bool Apply(EnemyIdentifier identity, float health)
    {
        // The policy rejects NaN, infinities, negatives and values above 100000 before any lookup,
        // so no component is touched for bad input.
        if (identity == null || !EnemyHealthSyncPolicy.IsValid(health)) return false;

        global::Enemy enemy = null;
        switch (identity.enemyType)
        {
            case EnemyType.Drone:
            case EnemyType.Virtue:
            case EnemyType.Providence:
                // A missing cached reference is filled from GetComponent and stored back, so later
                // calls reuse it.
                if (identity.drone == null) identity.drone = identity.GetComponent<Drone>();
                if (identity.drone != null) enemy = identity.drone.Enemy;
                break;
            case EnemyType.MaliciousFace:
                if (identity.spider == null) identity.spider = identity.GetComponent<MaliciousFace>();
                if (identity.spider != null) enemy = identity.spider.spider;
                break;
            // Any class other than Husk, Machine or Demon leaves enemy null, so Apply returns
            // false.
            default:
                switch (identity.enemyClass)
                {
                    case EnemyClass.Husk:
                        if (identity.zombie == null) identity.zombie = identity.GetComponent<global::Enemy>();
                        enemy = identity.zombie;
                        break;
                    case EnemyClass.Machine:
                        if (identity.machine == null) identity.machine = identity.GetComponent<global::Enemy>();
                        enemy = identity.machine;
                        break;
                    case EnemyClass.Demon:
                        if (identity.statue == null) identity.statue = identity.GetComponent<global::Enemy>();
                        enemy = identity.statue;
                        break;
                }
                break;
        }

        if (enemy == null) return false;
        // Both fields are assigned directly rather than through a damage call, keeping component
        // and identifier equal.
        enemy.health = health;
        identity.health = health;
        return true;
    }
}
