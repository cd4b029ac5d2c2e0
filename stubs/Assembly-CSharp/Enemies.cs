// Stand-in for the game (Assembly-CSharp): enemies, bosses and their attacks; plain members the plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Train;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

public class BossHealthBar : MonoBehaviour
{
}

public class BossIdentifier : MonoBehaviour
{
}

public class CancerousRodent : MonoBehaviour
{
}

public class DeathZone : MonoBehaviour
{
    public AffectedSubjects affected;
    public int damage;
    public bool notInstakill;
}

public class Deathcatcher : MonoBehaviour
{
    public GoreZone affectedGoreZone;
    public Animator anim;
    public MaterialPropertyBlock block;
    public AudioSource chargeAud;
    public Renderer chargeSphere;
    public GameObject closedModel;
    public CapsuleCollider col;
    public float countdownToRespawn;
    public List<GameObject> effectsWhenOpen;
    public EnemyIdentifier eid;
    public GameObject openModel;
    public GameObject openingModel;
    public float respawnDelay;
    public GameObject respawnEffect;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (respawnEffect != null)
        {
            Instantiate(respawnEffect, transform.position, transform.rotation);
        }
    }
}

public static class DisableEnemySpawns
{
    public static bool DisableArenaTriggers;
}

public class Drone : MonoBehaviour
{
    public Enemy Enemy;
    public Animator anim;
    public AudioSource aud;
    public BloodsplatterManager bsm;
    public int difficulty;
    public EnemyIdentifier eid;
    public Enemy enemy;
    public object enrageEffect;
    public bool fleshDrone;
    public object ghost;
    public GoreZone gz;
    public KeepInBounds kib;
    public AssetReference projectile;
    public Rigidbody rb;
    public Transform[] rotatorWings;
    public AssetReference secondaryProjectile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootSecondary()
    {
        GameObject effect = enrageEffect as GameObject;
        if (effect != null)
        {
            Instantiate(effect, transform.position, transform.rotation);
        }
    }
}

public class DroneFlesh : MonoBehaviour
{
    public Drone drn;
    public EnemyIdentifier eid;
}

public class Enemy : MonoBehaviour
{
    public Animator anim;
    public AudioSource aud;
    public BloodsplatterManager bsm;
    public GameObject chest;
    public bool chestExploding;
    public CancellationTokenSource deathTokenSource;
    public EnemyIdentifier eid;
    public GroundCheckEnemy gc;
    public float health;
    public bool limp;
    public float originalHealth;
    public Rigidbody rb;
    public Rigidbody[] rbs;
    public EnemyScript script;
    public SkinnedMeshRenderer smr;
    public bool specialDeath;

    public void GetGoreZone()
    {
    }

    public static int InitializeDifficulty(EnemyIdentifier p0)
    {
        return default;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoLimp(bool p0 = false)
    {
    }
}

public enum EnemyClass
{
    Demon = 0,
    Husk = 1,
    Machine = 2,
}

public class EnemyIdentifier : MonoBehaviour
{
    public GameObject[] activateOnDeath;
    public bool blessed;
    public int blessings;
    public bool dead;
    public bool dontCountAsKills;
    public Drone drone;
    public object enemyClass;
    public EnemyType enemyType;
    public bool flying;
    public float health;
    public string hitter;
    public List<object> hitterAttributes;
    public bool hookIgnore;
    public bool isBoss;
    public Enemy machine;
    public UnityEvent onDeath;
    public bool sandified;
    public MaliciousFace spider;
    public Enemy statue;
    public EnemyTarget target;
    public float totalDamageModifier;
    public float totalDamageTakenMultiplier;
    public float totalSpeedModifier;
    public List<object> touchingWaters;
    public GameObject weakPoint;
    public Enemy zombie;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeliverDamage(GameObject target, Vector3 force, Vector3 hitPoint, float multiplier, bool tryForExplode, float critMultiplier, GameObject sourceWeapon, bool ignoreTotalDamageTakenMultiplier, bool fromExplosion)
    {
        health -= multiplier;
        if (health <= 0f)
        {
            InstaKill();
        }
    }

    public void ForceGetHealth()
    {
    }

    public void GetGoreZone()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InstaKill()
    {
        health = 0f;
        dead = true;
    }

    public void SimpleDamage(float p0)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessDeath()
    {
    }
}

public class EnemyIdentifierIdentifier : MonoBehaviour
{
}

public class EnemyScript : MonoBehaviour
{
}

public class EnemySimplifier : MonoBehaviour
{
    public bool enraged;
}

public class EnemyTarget
{
    public EnemyTarget(Transform p0)
    {
    }

    public bool isPlayer;
    public GameObject targetTransform;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetVelocity()
    {
        return default;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTargetTransform(Transform other)
    {
        return default;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public EnemyTarget TrackPlayer()
    {
        return default;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public EnemyTarget TrackPlayerIfAllowed()
    {
        return default;
    }

    public Transform headTransform
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return default; }
    }

    public bool isOnGround
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return default; }
    }

}

public enum EnemyType
{
    BigJohnator = 0,
    CancerousRodent = 1,
    Cancerous_Rodent = 2,
    Centaur = 3,
    Cerberus = 4,
    Deathcatcher = 5,
    Drone = 6,
    Ferryman = 7,
    Filth = 8,
    FleshPanopticon = 9,
    FleshPrison = 10,
    FloorTrap = 11,
    Gabriel = 12,
    GabrielSecond = 13,
    Geryon = 14,
    Gutterman = 15,
    Guttertank = 16,
    HideousMass = 17,
    Idol = 18,
    Leviathan = 19,
    MaliciousFace = 20,
    Mandalore = 21,
    Mannequin = 22,
    Mass = 23,
    Mindflayer = 24,
    Minos = 25,
    MinosPrime = 26,
    Minotaur = 27,
    Panopticon = 28,
    Power = 29,
    Providence = 30,
    Puppet = 31,
    Puppeteer = 32,
    Schism = 33,
    Sisyphus = 34,
    SisyphusPrime = 35,
    Soldier = 36,
    Stalker = 37,
    Stray = 38,
    Streetcleaner = 39,
    Swordsmachine = 40,
    Turret = 41,
    V2 = 42,
    V2Second = 43,
    VeryCancerousRodent = 44,
    Virtue = 45,
    Wicked = 46,
}

public class Ferryman : MonoBehaviour
{
    public object lightningBolt;
    public object lightningBoltWindup;
    public object parryableFlash;
    public object unparryableFlash;
}

public class FireZone : MonoBehaviour
{
    public bool canHurtPlayer;
    public int playerDamage;
    public FlameSource source;
}

public class FleshPrison : MonoBehaviour
{
    public object attackWindUp;
    public object blackHole;
    public object healingEffect;
    public object healingTargetEffect;
    public GameObject insignia;
}

public class Gabriel : MonoBehaviour
{
}

public class GabrielBase : MonoBehaviour
{
    public object dashEffect;
    public object decoy;
    public object genericOutro;
    public object juggleEffect;
    public object summonedSwords;
    public object summonedSwordsWindup;
}

public class GabrielCombinedSwordsThrown : MonoBehaviour
{
    public object teleportSword;
}

public class GabrielSecond : MonoBehaviour
{
    public object ceilingHitEffect;
    public object combinedSwordsThrown;
}

public class Geryon : MonoBehaviour
{
    public Animator anim;
    public AudioSource aud;
    public BossHealthBar bhb;
    public GameObject bowForwardBeam;
    public GameObject bowForwardShootParticle;
    public GameObject bowUpBeam;
    public GameObject bowUpShootParticle;
    public GameObject clapEffect;
    public GameObject dustParticle;
    public EnemyIdentifier eid;
    public GoreZone gz;
    public object playerPushBacker;
    public Transform projectileParent;
    public Rigidbody rb;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BowUpShoot()
    {
        if (bowUpBeam != null)
        {
            Instantiate(bowUpBeam, transform.position, transform.rotation);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BowForwardShoot()
    {
        if (bowForwardBeam != null)
        {
            Instantiate(bowForwardBeam, transform.position, transform.rotation);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WaveClapShoot()
    {
        if (clapEffect != null)
        {
            Instantiate(clapEffect, transform.position, transform.rotation);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DustHands()
    {
        if (dustParticle != null)
        {
            Instantiate(dustParticle, transform.position, transform.rotation);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator SpawnBeamCoroutine()
    {
        yield return null;
        if (bowForwardBeam != null)
        {
            Instantiate(bowForwardBeam, transform.position, transform.rotation);
        }
    }
}

public class GroundCheckEnemy : MonoBehaviour
{
}

public class Gutterman : MonoBehaviour
{
    public object beam;
    public object enrageEffect;
    public Transform gunAimBone;
    public object shieldBreakEffect;
    public Transform torsoAimBone;
}

public class Guttertank : MonoBehaviour
{
    public Transform aimBone;
    public object landmine;
    public object rocket;
    public object rocketParticle;
}

public class HealthBar : MonoBehaviour
{
    public Slider[] afterImageSliders;
    public Image antiHpSliderFill;
    public TMP_Text antiHpText;
    public bool changeTextColor;
    public Slider[] hpSliders;
    public TMP_Text hpText;
    public Color normalTextColor;
    public bool yellowColor;

    private void Update()
    {
        if (hpText != null && NewMovement.Instance != null)
        {
            hpText.text = NewMovement.Instance.hp.ToString();
        }
    }
}

public class HurtZone : MonoBehaviour
{
    public AffectedSubjects affected;
    public float bounceForce;
    public float hardDamagePercentage;
    public float hurtCooldown;
    public bool ignoreDashingPlayer;
    public bool ignoreInvincibility;
    public UltrakillEvent onHitEnemy;
    public UltrakillEvent onHitPlayer;
    public float setDamage;
    public bool trigger;
}

public class Idol : MonoBehaviour
{
    public object beam;
}

public class LeviathanController : MonoBehaviour
{
    public object bigSplash;
    public LeviathanHead head;
    public GameObject tail;
}

public class LeviathanHead : MonoBehaviour
{
    public object beam;
    public object beamCharge;
    public bool freezeTail;
    public GameObject tailBone;
    public Transform tracker;
    public object warningFlash;
}

public class LeviathanTail : MonoBehaviour
{
}

public class MaliciousFace : MonoBehaviour
{
    public GameObject chargeEffect;
    public GameObject currentCE;
    public GameObject currentEnrageEffect;
    public GameObject enrageEffect;
    public Transform headModel;
    public GameObject spark;
    public Enemy spider;
    public GameObject spiderBeam;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChargeBeam()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Enrage()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeamFire()
    {
        if (spiderBeam != null)
        {
            Instantiate(spiderBeam, transform.position, transform.rotation);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeamChargeEnd()
    {
        if (spark != null)
        {
            Instantiate(spark, transform.position, transform.rotation);
        }
    }
}

public class Mandalore : MonoBehaviour
{
    public object fullerAutoProjectile;
}

public class Mannequin : MonoBehaviour
{
    public Transform aimBone;
    public object chargeProjectile;
}

public class Mass : MonoBehaviour
{
    public object enrageEffect;
    public object spear;
    public object spearFlash;
    public Transform tailEnd;
}

public class MassSpear : MonoBehaviour
{
    public float damageMultiplier;
    public bool deflected;
    public bool hitPlayer;
    public ULTRAKILL.Enemy.TargetHandle targetHandle;
}

public class Mindflayer : MonoBehaviour
{
    public object beam;
    public object decoy;
    public object enrageEffect;
    public Transform model;
    public Transform rightHand;
    public object warningFlash;
    public object warningFlashUnparriable;
}

public class MinosArm : MonoBehaviour
{
    public Transform hand;
    public object shakeEffect;
    public object slamWave;
}

public class MinosBoss : MonoBehaviour
{
    public object blackHole;
    public Transform head;
    public Transform leftArm;
    public Transform leftHand;
    public Transform rightArm;
    public Transform rightHand;
}

public class MinosPrime : MonoBehaviour
{
    public bool activated;
    public bool aiming;
    public Transform aimingBone;
    public Animator anim;
    public GameObject attackTrail;
    public AudioSource aud;
    public GameObject bigRubble;
    public bool bossVersion;
    public Collider col;
    public GameObject currentPassiveEffect;
    public EnemyIdentifier eid;
    public bool enraged;
    public GameObject flameEffect;
    public GroundCheckEnemy gce;
    public GoreZone gz;
    public Transform head;
    public bool inAction;
    public Enemy mach;
    public NavMeshAgent nma;
    public float originalHp;
    public GameObject parryableFlash;
    public GameObject passiveEffect;
    public GameObject phaseChangeEffect;
    public Vector3 playerPos;
    public GameObject projectileCharge;
    public Rigidbody rb;
    public GameObject rubble;
    public SwingCheck2 sc;
    public Vector3 spawnPoint;
    public Transform[] swingLimbs;
    public GameObject swingSnake;
    public GameObject warningFlash;

    public void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SnakeSwingStart(int limb)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UppercutActivate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageStop()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProjectileCharge()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProjectileShoot()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Parryable()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WarningFlash()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Rubble()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AirRaycastAttack()
    {
        if (bigRubble != null)
        {
            Instantiate(bigRubble, transform.position, transform.rotation);
        }
    }
}

public class Minotaur : MonoBehaviour
{
    public object fallEffect;
    public object goop;
    public object goopLong;
    public object hammerImpact;
    public object handBlood;
    public object toxicCloud;
    public object toxicCloudLong;
}

public class MinotaurChase : MonoBehaviour
{
    public bool dead;
    public bool dragging;
    public object fallEffect;
    public object handBlood;

    public void FixedUpdate()
    {
    }

    public void GetValues()
    {
    }
}

public class MirrorReaper : MonoBehaviour
{
    public List<GroundWave> currentGroundWaves;
    public object decorativeProjectile;
    public GameObject groundWave;
    public GameObject teleportEffect;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnGroundWave()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Vector3 position)
    {
        if (groundWave != null)
        {
            Instantiate(groundWave, transform.position, transform.rotation);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportNow()
    {
        if (groundWave != null)
        {
            Instantiate(groundWave, transform.position, transform.rotation);
        }
    }
}

public class Pincer : MonoBehaviour
{
}

public class PortalAwareRendererTarget : MonoBehaviour
{
}

public class PortalRenderV2 : MonoBehaviour
{
}

public class Puppet : MonoBehaviour
{
}

public class Sisyphus : MonoBehaviour
{
    public object attackFlash;
    public Transform m_Boulder;
    public object rubble;
}

public class SisyphusPrime : MonoBehaviour
{
    public bool activated;
    public bool aiming;
    public Transform aimingBone;
    public Animator anim;
    public GameObject attackTrail;
    public AudioSource aud;
    public GameObject bigRubble;
    public bool bossVersion;
    public Collider col;
    public GameObject currentPassiveEffect;
    public EnemyIdentifier eid;
    public bool enraged;
    public GameObject explosionChargeEffect;
    public GameObject flameEffect;
    public GroundCheckEnemy gce;
    public GoreZone gz;
    public Transform head;
    public bool inAction;
    public Enemy mach;
    public NavMeshAgent nma;
    public float originalHp;
    public GameObject parryableFlash;
    public GameObject passiveEffect;
    public GameObject phaseChangeEffect;
    public GameObject projectileCharge;
    public Rigidbody rb;
    public GameObject rubble;
    public SwingCheck2 sc;
    public GameObject sparkleExplosion;
    public Vector3 spawnPoint;
    public Transform[] swingLimbs;
    public GameObject swingSnake;
    public GameObject warningFlash;

    public void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedExplosion(Vector3 target)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SnakeSwingStart(int limb)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageStop()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProjectileCharge()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProjectileShoot()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Vibrate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explosion()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GotParried()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Parryable()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Unparryable()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Rubble()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropAttackActivate()
    {
        if (bigRubble != null)
        {
            Instantiate(bigRubble, transform.position, transform.rotation);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomPhysics()
    {
        NewMovement player = NewMovement.Instance;
        if (player != null && player.sliding && rb != null)
        {
            rb.velocity = player.rb.velocity;
        }
    }
}

public class Skull : MonoBehaviour
{
    public void OffCorrectUse()
    {
    }

    public void OnCorrectUse()
    {
    }

    public void PutDown()
    {
    }
}

public class Spin : MonoBehaviour
{
}

public class Stalker : MonoBehaviour
{
    public object explosion;
}

public class StatueBoss : MonoBehaviour
{
    public object enrageEffect;
}

public class Streetcleaner : MonoBehaviour
{
    public Transform aimBone;
    public bool damaging;
    public EnemyIdentifier eid;
    public AudioSource fireAud;
    public Light fireLight;
    public ParticleSystem firePart;
    public GameObject firePoint;
    public Transform flameThrowerBone;
    public GroundCheckEnemy gc;
    public TrailRenderer handTrail;
    public Enemy mach;
    public Transform warningFlame;
    public object warningFlash;
}

public class SwingCheck2 : MonoBehaviour
{
    public List<Collider> additionalColliders;
    public bool canHitPlayerMultipleTimes;
    public Collider col;
    public int damage;
    public bool damaging;
    public EnemyIdentifier eid;
    public bool ignoreSlidingPlayer;
    public bool interpolateBetweenFrames;
    public bool useRaycastCheck;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageStart()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageStop()
    {
    }

    public void OverrideEnemyIdentifier(EnemyIdentifier p0)
    {
    }
}

public class SwordsMachine : MonoBehaviour
{
    public object enrageEffect;
    public object flash;
    public object gunFlash;
    public GameObject[] thrownSword;
}

public class TempSpider : MonoBehaviour
{
}

public class Turret : MonoBehaviour
{
    public object beam;
    public object rubble;
    public Transform torso;
    public Transform turret;
    public object unparryableFlash;
    public object warningFlash;
}

public class V2 : MonoBehaviour
{
    public bool active;
    public Transform[] aimAtTarget;
    public bool aiming;
    public object altFlash;
    public Animator anim;
    public object coin;
    public bool dead;
    public object dodgeEffect;
    public DragBehind[] drags;
    public EnemyIdentifierIdentifier[] eidids;
    public object enrageEffect;
    public EnemySimplifier[] ensims;
    public bool escaping;
    public bool firstPhase;
    public object gunFlash;
    public bool inIntro;
    public bool secondEncounter;
    public bool slideOnly;
    public object wingChangeEffect;
    public TrailRenderer[] wingTrails;
}

public class Wicked : MonoBehaviour
{
    public object hitSound;
    public GameObject player;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHit()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter()
    {
    }
}

public class Zombie : MonoBehaviour
{
}

public class ZombieMelee : MonoBehaviour
{
}

public class ZombieProjectiles : MonoBehaviour
{
    public Transform aimer;
    public object decProjectile;
    public object projectileBeam;
}
