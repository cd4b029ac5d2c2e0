/*
 * Holds a fixed table that pairs each enemy type with three text descriptions of how it is
 * replicated. The first text names what carries the enemy's animation or boss pose, the second
 * what carries its attacks, and the third what carries its visuals and explosions. The table is
 * plain data built once by the static field initializer when the class is first used, and it holds
 * no logic of its own.
 */
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies
{
    // One entry per vanilla ULTRAKILL enemy type.
    internal static class EnemyReplicationCatalog
    {
        /// <summary>
        /// Holds 43 entries. The special cases are Deathcatcher, Geryon, MaliciousFace, MinosPrime,
        /// Power, Puppeteer, SisyphusPrime, Streetcleaner, V2, V2Second and Virtue. They cite
        /// FraudAttackSync numbers 1-6, 7-8, 9, 10-13, 14-15 and 16, and EnemyBossPose roles 1-3,
        /// 4, 5, 6-7, 8-15 and 16. The only number two types share is 1-3, used by both V2 and
        /// V2Second. The third text is identical in every entry. readonly only stops the field from
        /// being reassigned: elements can still be replaced, and nothing here rejects a duplicate
        /// or missing type.
        /// </summary>
        internal static readonly EnemyReplicationProfile[] Entries = new EnemyReplicationProfile[]
        {
            new EnemyReplicationProfile(EnemyType.BigJohnator, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.CancerousRodent, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Centaur, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Cerberus, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Deathcatcher, "EnemyAnimatorReplication + model/charge state", "FraudAttackSync 7-8", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Drone, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Ferryman, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Filth, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.FleshPanopticon, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.FleshPrison, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Gabriel, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.GabrielSecond, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Geryon, "EnemyAnimatorReplication", "FraudAttackSync 1-6", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Gutterman, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Guttertank, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.HideousMass, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Idol, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Leviathan, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.MaliciousFace, "EnemyBossPose role 16", "FraudAttackSync 10-13 + projectile/explosion authority", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Mandalore, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Mannequin, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Mindflayer, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Minos, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.MinosPrime, "EnemyAnimatorReplication + EnemyBossPose 4", "PrimeAttackEffectSync + EnemyMeleeSync + projectile/explosion authority", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Minotaur, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Power, "EnemyAnimatorReplication (generic rigs/layers)", "FraudAttackSync 14-15 GroundWave/teleport + EnemyProjectileSync + EnemyMeleeSync", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Providence, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Puppeteer, "EnemyBossPose roles 8-15", "FraudAttackSync 9 + EnemyProjectileSync", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Puppet, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Schism, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Sisyphus, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.SisyphusPrime, "EnemyAnimatorReplication + EnemyBossPose 5", "PrimeAttackEffectSync + EnemyMeleeSync", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Soldier, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Stalker, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Stray, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Streetcleaner, "EnemyAnimatorReplication + EnemyBossPose 6-7", "EnemySpecialPresentation flamethrower", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Swordsmachine, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Turret, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.V2, "EnemyAnimatorReplication + EnemyBossPose 1-3", "EnemySpecialPresentation + weapon/projectile authority", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.V2Second, "EnemyAnimatorReplication + EnemyBossPose 1-3", "EnemySpecialPresentation + weapon/projectile authority", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.VeryCancerousRodent, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Virtue, "EnemyAnimatorReplication", "FraudAttackSync 16 (native insignia) + projectile authority", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review"),
            new EnemyReplicationProfile(EnemyType.Wicked, "EnemyAnimatorReplication (generic rigs/layers)", "EnemyProjectileSync + EnemyMeleeSync (generic; special attacks require review)", "EnemyVisualBinding + EnemyExplosionSync; native-only effects require review")
        };
    }
}
