/*
 * Copies an authoritative health value onto a client's enemy, for both the enemy's health
 * component and the identifier's own field. The component is found by enemy type, and by enemy
 * class for the rest. Missing references are filled in from GetComponent, and the result reports
 * whether anything was written.
 */
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies
{
    /// <summary>
    /// Aligns a client's independently computed enemy health with the
    /// authoritative snapshot.
    /// </summary>
    public static class EnemyHealthSynchronizer
    {
        public static bool Apply(EnemyIdentifier identity, float health)
        {
            // Returns false without changing anything on invalid health or a null identifier.
            if (identity == null || !EnemyHealthSyncPolicy.IsValid(health)) return false;
            global::Enemy component = null;
            // These three types keep their health component behind the Drone, and Malicious Face
            // keeps it behind its own component, so they are resolved before the class switch.
            if (identity.enemyType == EnemyType.Drone || identity.enemyType == EnemyType.Virtue || identity.enemyType == EnemyType.Providence)
            {
                if (identity.drone == null) identity.drone = identity.GetComponent<Drone>();
                if (identity.drone != null) component = identity.drone.Enemy;
            }
            else if (identity.enemyType == EnemyType.MaliciousFace)
            {
                if (identity.spider == null) identity.spider = identity.GetComponent<MaliciousFace>();
                if (identity.spider != null) component = identity.spider.spider;
            }
            else switch (identity.enemyClass)
            {
                case EnemyClass.Husk:
                    // Each class caches its Enemy in its own field on the identifier; the lookup
                    // only runs while that field is null.
                    if (identity.zombie == null) identity.zombie = identity.GetComponent<global::Enemy>();
                    component = identity.zombie;
                    break;
                case EnemyClass.Machine:
                    if (identity.machine == null) identity.machine = identity.GetComponent<global::Enemy>();
                    component = identity.machine;
                    break;
                case EnemyClass.Demon:
                    if (identity.statue == null) identity.statue = identity.GetComponent<global::Enemy>();
                    component = identity.statue;
                    break;
            }
            // Enemy classes outside Husk, Machine and Demon, and enemies with no resolvable
            // component, report false.
            if (component == null) return false;
            component.health = health;
            identity.health = health;
            return true;
        }
    }

    public static class EnemyHealthSyncPolicy
    {
        public static bool IsValid(float health)
        {
            // Accepts finite values from 0 to 100000 inclusive.
            return !float.IsNaN(health) && !float.IsInfinity(health) && health >= 0f && health <= 100000f;
        }
    }
}
