// Stand-in for the game (Assembly-CSharp): weapons, projectiles, explosions, pickups and items; plain members the plug-in uses.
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

public class AltPickUp : MonoBehaviour
{
    public string pPref;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GotActivated()
    {
    }
}

public class BaitItem : MonoBehaviour
{
}

public enum BeamType
{
    Enemy = 0,
}

public class BeamgunBeam : MonoBehaviour
{
    public bool active;
    public float beamWidth;
    public bool canHitPlayer;
}

public class BlackHoleProjectile : MonoBehaviour
{
    public bool enemy;
    public object explosionEffect;
    public object lightningBolt;
    public object lightningBolt2;
    public object spawnEffect;
    public EnemyTarget target;

    public void Explode()
    {
    }
}

public class Bloodsplatter : MonoBehaviour
{
    public EnemyIdentifier eid;
    public bool fromExplosion;
    public int hpAmount;
    public bool ready;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
    }
}

public class BloodsplatterManager : MonoSingleton<BloodsplatterManager>
{
    public GameObject GetGore(object p0, bool p1, bool p2, bool p3, object p4, bool p5)
    {
        return default;
    }
}

public class Cannonball : MonoBehaviour
{
    public GameObject sourceWeapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}

public class Chainsaw : MonoBehaviour
{
    public Rigidbody rb;
    public GameObject sourceWeapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}

public class ClashModePickup : MonoBehaviour
{
}

public class Coin : MonoBehaviour
{
    public Rigidbody rb;
    public GameObject sourceWeapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}

public class ContinuousBeam : MonoBehaviour
{
    public float beamWidth;
    public bool canHitEnemy;
    public bool canHitPlayer;
    public float damage;
    public bool dying;
    public bool enemy;
    public bool off;
    public float parryMultiplier;
}

public class DualWieldPickup : MonoBehaviour
{
}

public class Explosion : MonoBehaviour
{
    public bool boosted;
    public int damage;
    public bool enemy;
    public static float globalSizeMulti;
    public bool harmless;
    public bool isFup;
    public float maxSize;
    public Material originalMaterial;
    public int playerDamageOverride;
    public float pushForceMultiplier;
    public float speed;
    public bool ultrabooster;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Collide(Collider other)
    {
        Rigidbody body = other != null ? other.GetComponent<Rigidbody>() : null;
        if (body != null)
        {
            body.AddForce(Vector3.zero, ForceMode.Impulse);
        }
    }
}

public enum FlameSource
{
    Cannon = 0,
    EnemyAttackEventReceiver = 1,
    ExplosiveBehaviour = 2,
    Streetcleaner = 3,
}

public class GasolineProjectile : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}

public enum GoreType
{
    Body = 0,
}

public class Grenade : MonoBehaviour
{
    public bool enemy;
    public bool exploded;
    public Rigidbody rb;
    public bool rocket;
    public float rocketSpeed;
    public GameObject sourceWeapon;

    public void Explode(bool p0, bool p1, bool p2)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}

public class GroundWave : MonoBehaviour
{
    public bool isParried;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeVelocity(Vector3 p0)
    {
    }
}

public class GunSetter : MonoSingleton<GunSetter>
{
}

public enum HitterAttribute
{
}

public enum HomingType
{
    None = 0,
}

public class ItemIdentifier : MonoBehaviour
{
    public bool beenPickedUp;
    public bool infiniteSource;
    public ItemPlaceZone ipz;
    public ItemType itemType;
    public UltrakillEvent onPickUp;
    public UltrakillEvent onPutDown;
    public bool pickedUp;
    public Vector3 putDownPosition;
    public Vector3 putDownRotation;
    public Vector3 putDownScale;
    public bool reverseTransformSettings;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemIdentifier CreateCopy()
    {
        return default;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUp()
    {
        pickedUp = true;
        beenPickedUp = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PutDown()
    {
        pickedUp = false;
    }
}

public class ItemPlaceZone : MonoBehaviour
{
    public bool acceptedItemPlaced;
    public ItemType acceptedItemType;
    public GameObject[] activateOnFailure;
    public GameObject[] activateOnSuccess;
    public Collider col;
    public GameObject[] deactivateOnSuccess;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckItem(bool prelim)
    {
    }
}

public class ItemTrigger : MonoBehaviour
{
}

public class Landmine : MonoBehaviour
{
    public bool activated;

    public void Activate(float p0)
    {
    }
}

public class LightningStrikeExplosive : MonoBehaviour
{
    public object normal;
    public object reflected;
}

public class Magnet : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Launch()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.AddForce(Vector3.zero, ForceMode.VelocityChange);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.AddForceAtPosition(Vector3.zero, transform.position, ForceMode.Force);
        }
    }
}

public class Nail : MonoBehaviour
{
    public bool chainsaw;
    public bool enemy;
    public bool heated;
    public bool hit;
    public Rigidbody rb;
    public bool sawblade;
    public GameObject sourceWeapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}

public class Nailgun : MonoBehaviour
{
    public bool altVersion;
    public GameObject heatedNail;
    public GameObject muzzleFlash;
    public GameObject muzzleFlash2;
    public GameObject nail;
    public int variation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootMagnet()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootZapper()
    {
    }
}

public class ParryHelper : MonoBehaviour
{
}

public class PhysicalShockwave : MonoBehaviour
{
    public int damage;
    public bool enemy;
    public EnemyType enemyType;
    public bool fading;
    public float force;
    public bool hasHurtPlayer;
    public bool ignorePlayerDash;
    public float maxSize;
    public bool noDamageToEnemy;
    public List<GameObject> portalReplicas;
    public object soundEffect;
    public float speed;
    public EnemyTarget target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckCollision(Collider col)
    {
    }
}

public class Power : MonoBehaviour
{
    public object dashEffect;
    public object decoy;
    public object juggleEffect;
    public object stabEffect;
    public object weaponBreakEffect;
    public object weaponSpawnEffect;
    public object zweiProjectiles;
}

public class Projectile : MonoBehaviour
{
    public string bulletType;
    public float damage;
    public bool decorative;
    public bool explosive;
    public bool friendly;
    public bool hittingPlayer;
    public HomingType homingType;
    public bool parried;
    public ParryChallenge parryChallenge;
    public bool playerBullet;
    public bool precheckForCollisions;
    public object safeEnemyType;
    public float speed;
    public bool undeflectable;
    public bool unparryable;
    public string weaponType;

    public void SetPortalTravellerType(object p0)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Collided()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollidedWithPortal()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable()
    {
    }
}

public class Railcannon : MonoBehaviour
{
    public int variation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot()
    {
    }
}

public class Revolver : MonoBehaviour
{
    public bool altVersion;
    public GameObject coin;
    public GameObject gunBarrel;
    public int gunVariation;
    public GameObject revolverBeam;
    public GameObject revolverBeamSuper;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot(int shotType)
    {
    }
}

public class RevolverBeam : MonoBehaviour
{
    public BeamType beamType;
    public float damage;
    public bool deflected;
    public bool fake;
}

public class RocketLauncher : MonoBehaviour
{
    public GameObject cannonBall;
    public GameObject muzzleFlash;
    public GameObject napalmProjectile;
    public GameObject rocket;
    public int variation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootCannonball()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootNapalm()
    {
    }
}

public class SandboxArm : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
    }
}

public class Shotgun : MonoBehaviour
{
    public GameObject chainsaw;
    public GameObject muzzleFlash;
    public int variation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootSinks()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootSaw(bool p0)
    {
    }
}

public class TeleportItem : MonoBehaviour
{
}

public class ThrownSword : MonoBehaviour
{
    public bool active;
    public bool friendly;
    public object thrownBy;
}

public class Torch : MonoBehaviour
{
    public object torchLight;

    public void PutDown()
    {
    }
}

public class VirtueInsignia : MonoBehaviour
{
    public int damage;
    public GameObject explosion;
    public Sprite multiVersion;
    public GameObject otherParent;
    public Drone parentDrone;
    public GameObject parentEnemy;
    public Sprite predictiveVersion;
    public EnemyTarget target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
    }
}

public class WeaponIdentifier : MonoBehaviour
{
    public bool alternateVersion;
}

public class WeaponPickUp : MonoBehaviour
{
    public GameObject activateOnPickup;
    public bool activated;
    public bool arm;
    public int inventorySlot;
    public GameObject weapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GotActivated()
    {
    }
}

public class ParryChallenge
{
    public void Done()
    {
    }
}
