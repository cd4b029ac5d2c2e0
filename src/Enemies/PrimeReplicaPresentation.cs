/*
 * Wires an enemy's own components into the fields of the boss and enemy behaviours it carries, so
 * that their native code can run on a replica. Prepare looks up the shared components once. It
 * assigns them to Minos Prime and Sisyphus Prime unconditionally, to Drone only where a field is
 * still empty, and to Geryon, DroneFlesh and Deathcatcher as separate subsets. TickDeath returns
 * at once unless the owner is dead. It then calls each Prime's Update directly while that Prime is
 * not activated and has a Rigidbody.
 */
using UnityEngine;
using UnityEngine.AI;

namespace ULTRAKILL.Bloodlink.Enemies;

internal static class PrimeReplicaPresentation {
    internal static void Prepare(EnemyIdentifier owner) {
        // Each lookup may return null, and the result is assigned as is; the child lookups also
        // search inactive children.
        global::Enemy machine = owner.GetComponent<global::Enemy>();
        Animator animator = owner.GetComponentInChildren<Animator>(true);
        NavMeshAgent navigation = owner.GetComponent<NavMeshAgent>();
        GroundCheckEnemy ground = owner.GetComponentInChildren<GroundCheckEnemy>(true);
        Rigidbody body = owner.GetComponent<Rigidbody>();
        SwingCheck2 sword = owner.GetComponentInChildren<SwingCheck2>(true);
        Collider collider = owner.GetComponent<Collider>();
        AudioSource audio = owner.GetComponent<AudioSource>();
        MinosPrime minos = owner.GetComponent<MinosPrime>();
        if (minos != null) {
            minos.eid = owner;
            minos.mach = machine;
            minos.anim = animator;
            minos.nma = navigation;
            minos.gce = ground;
            minos.rb = body;
            minos.sc = sword;
            minos.col = collider;
            minos.aud = audio;
            // The head falls back to the root transform when the enemy has no weak point.
            minos.head = owner.weakPoint != null ? owner.weakPoint.transform : owner.transform;
            minos.gz = GoreZone.ResolveGoreZone(owner.transform);
            // Boss mode is inferred only from whether a BossHealthBar sits on the same object.
            minos.bossVersion = owner.GetComponent<BossHealthBar>() != null;
            // originalHp and spawnPoint are captured only while originalHp is still zero or below,
            // so repeated Prepare calls keep the first health and position; without an Enemy
            // component both stay unset.
            if (minos.originalHp <= 0f && machine != null) { minos.originalHp = machine.health; minos.spawnPoint = owner.transform.position; }
        }
        SisyphusPrime sisyphus = owner.GetComponent<SisyphusPrime>();
        if (sisyphus != null) {
            sisyphus.eid = owner;
            sisyphus.mach = machine;
            sisyphus.anim = animator;
            sisyphus.nma = navigation;
            sisyphus.gce = ground;
            sisyphus.rb = body;
            sisyphus.sc = sword;
            sisyphus.col = collider;
            sisyphus.aud = audio;
            sisyphus.head = owner.weakPoint != null ? owner.weakPoint.transform : owner.transform;
            sisyphus.gz = GoreZone.ResolveGoreZone(owner.transform);
            sisyphus.bossVersion = owner.GetComponent<BossHealthBar>() != null;
            if (sisyphus.originalHp <= 0f && machine != null) { sisyphus.originalHp = machine.health; sisyphus.spawnPoint = owner.transform.position; }
        }
        Drone drone = owner.GetComponent<Drone>();
        if (drone != null) {
            // Unlike the Primes, each Drone reference is filled only when still null, keeping
            // anything already assigned; difficulty is computed only while it is negative.
            if (drone.enemy == null) { drone.enemy = machine; }
            if (drone.eid == null) { drone.eid = owner; }
            if (drone.rb == null) { drone.rb = body; }
            if (drone.aud == null) { drone.aud = audio; }
            if (drone.anim == null) { drone.anim = animator; }
            if (drone.bsm == null) { drone.bsm = MonoSingleton<BloodsplatterManager>.Instance; }
            if (drone.gz == null) { drone.gz = GoreZone.ResolveGoreZone(owner.transform); }
            if (drone.kib == null) { drone.kib = owner.GetComponent<KeepInBounds>(); }
            if (drone.difficulty < 0) { drone.difficulty = global::Enemy.InitializeDifficulty(owner); }
        }
        // The sword check is rebound to this owner only when a Prime boss is present.
        if (minos != null || sisyphus != null) {
            if (sword != null) { sword.OverrideEnemyIdentifier(owner); }
        }
        MinotaurChase minotaur = owner.GetComponent<MinotaurChase>();
        if (minotaur != null) { minotaur.GetValues(); }
        Geryon geryon = owner.GetComponent<Geryon>();
        if (geryon != null) {
            geryon.anim = animator;
            geryon.rb = body;
            geryon.eid = owner;
            geryon.aud = audio;
            geryon.gz = GoreZone.ResolveGoreZone(owner.transform);
            geryon.bhb = owner.GetComponent<BossHealthBar>();
            // The projectile container is created once and parented under the owner with
            // worldPositionStays false, so it travels with the enemy and is destroyed with it.
            if (geryon.projectileParent == null) {
                geryon.projectileParent = new GameObject("Bloodlink Geryon visual projectiles").transform;
                geryon.projectileParent.SetParent(owner.transform, false);
            }
        }
        DroneFlesh virtue = owner.GetComponent<DroneFlesh>();
        if (virtue != null) {
            virtue.eid = owner;
            virtue.drn = owner.GetComponent<Drone>();
            // The sibling Drone, when present, is flagged as a flesh drone.
            if (virtue.drn != null) { virtue.drn.fleshDrone = true; }
        }
        Deathcatcher deathcatcher = owner.GetComponent<Deathcatcher>();
        if (deathcatcher != null) {
            deathcatcher.eid = owner;
            deathcatcher.anim = animator;
            deathcatcher.col = owner.GetComponent<CapsuleCollider>();
            deathcatcher.affectedGoreZone = GoreZone.ResolveGoreZone(owner.transform);
            // The property block and charge audio are prepared only when a charge sphere is
            // assigned.
            if (deathcatcher.chargeSphere != null) {
                deathcatcher.block = new MaterialPropertyBlock();
                deathcatcher.chargeAud = deathcatcher.chargeSphere.GetComponent<AudioSource>();
            }
        }
    }
    internal static void TickDeath(EnemyIdentifier owner) {
        if (owner == null || !owner.dead) { return; }
        MinosPrime minos = owner.GetComponent<MinosPrime>();
        // rb is one of the fields Prepare assigns, so a Prime whose Rigidbody was never found is
        // not driven.
        if (minos != null && !minos.activated && minos.rb != null) { minos.Update(); }
        SisyphusPrime sisyphus = owner.GetComponent<SisyphusPrime>();
        if (sisyphus != null && !sisyphus.activated && sisyphus.rb != null) { sisyphus.Update(); }
    }
}
