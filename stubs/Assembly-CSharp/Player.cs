// Stand-in for the game (Assembly-CSharp): the player: movement, camera, input, HUD and the player's singletons; plain members the plug-in uses.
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

public class AssistController : MonoSingleton<AssistController>
{
    public bool cheatsEnabled;
}

public class CameraController : MonoSingleton<CameraController>
{
    public bool activated;
    public Camera cam;
    public Quaternion gravityRotation;
    public Vector3 gravityVec;
    public Quaternion rotationOffset;
    public float tiltRotationZ;
    public float tiltRotationZSmooth;
    public float transitionRotationZ;
    public float transitionRotationZSmooth;

    public void ApplyRotations(bool p0)
    {
    }

    public void CameraShake(float p0)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetDefaultPos()
    {
        return default;
    }

    public void ResetCamera(float p0, float p1)
    {
    }

    public void ResetToDefaultPos()
    {
    }

    public void StopShake()
    {
    }

    public void Transform(Matrix4x4 p0, object p1, object p2)
    {
    }
}

public class CheatsManager : MonoSingleton<CheatsManager>
{
    private readonly ICheat[] cheats = { new ULTRAKILL.Cheats.Invincibility(), new ULTRAKILL.Cheats.Noclip(), new ULTRAKILL.Cheats.Flight() };
    private readonly HashSet<ICheat> active = new HashSet<ICheat>();

    public ICheat GetCheatInstance<T>()
    {
        return Array.Find(cheats, cheat => cheat is T);
    }

    public void SetCheatActive(ICheat p0, bool p1, bool p2)
    {
        if (p1)
        {
            active.Add(p0);
        }
        else
        {
            active.Remove(p0);
        }
    }
}

public class ColorBlindSettings : MonoSingleton<ColorBlindSettings>
{
    public Color[] variationColors;

    public Color GetHudColor(object p0)
    {
        return default;
    }
}

public class DeathMarker : MonoBehaviour
{
    public bool activated;
}

public class FistControl : MonoSingleton<FistControl>
{
    public Punch currentPunch;
    public ItemIdentifier heldObject;
}

public class GunControl : MonoSingleton<GunControl>
{
    public int currentSlotIndex;
    public float currentVariationIndex;
    public GameObject currentWeapon;
    public List<List<GameObject>> slots;
}

public class HeatResistance : MonoSingleton<HeatResistance>
{
    public float heatResistance;
}

public class HookArm : MonoSingleton<HookArm>
{
    public bool beingPulled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null && beingPulled)
        {
            body.velocity = Vector3.zero;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null && beingPulled)
        {
            body.AddForce(Vector3.zero);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Cancel()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.velocity = Vector3.zero;
        }
    }
}

public enum HudColorType
{
    healthText = 0,
}

public class HudController : MonoBehaviour
{
    public static HudController Instance;
    public GameObject gunCanvas;
    public Image[] hudBackgrounds;
    public Speedometer speedometer;
    public GameObject weaponIcon;

    private void Awake()
    {
        Instance = this;
    }
}

public class HudOpenEffect : MonoBehaviour
{
    public bool YFirst;
    public bool animating;
    public bool dontUseScale;
    public bool gotValues;
    public Vector2 originalDimensions;
    public float originalSpeed;
    public bool reverse;
    public bool skip;
    public float speed;
    public Vector2 targetDimensions;
}

public interface ICheat
{
}

public class InputActions
{
    public InputActions.Map Fist;
    public InputActions.Map HUD;
    public InputActions.Map Movement;
    public InputActions.Map UI;
    public InputActions.Map Weapon;

    public class Map
    {
        public bool enabled;

        public void Enable()
        {
        }

        public void Disable()
        {
        }
    }
}

public class InputManager : MonoSingleton<InputManager>
{
    public PlayerInputSource InputSource;
}

public class NewMovement : MonoSingleton<NewMovement>
{
    public bool activated;
    public bool boost;
    public CameraController cc;
    public bool dead;
    public GameObject deathSequence;
    public int difficulty;
    public bool exploded;
    public float explosionLaunchResistance;
    public GroundCheck gc;
    public ushort hp;
    public float hurtInvincibility;
    public bool levelOver;
    public Collider playerCollider;
    public Rigidbody rb;
    public float safeExplosionLaunchCooldown;
    public int sameCheckpointRestarts;
    public bool sliding;
    public List<Water> touchingWaters = new List<Water>();
    public float walkSpeed;

    public void ActivatePlayer()
    {
    }

    public void ForceAntiHP(float p0, bool p1, bool p2, bool p3, bool p4)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHealth(int health, bool silent, bool fromExplosion, bool bloodsplatter)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHurt(int damage, bool invincible, float scoreLossMultiplier, bool explosion, bool instablack, float hardDamageMultiplier, bool ignoreInvincibility)
    {
        if (dead)
        {
            return;
        }
        hp = (ushort)Math.Max(0, hp - damage);
        dead = hp == 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LaunchFromPoint(object p0, float p1, float p2)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LaunchFromPointAtSpeed(object p0, object p1)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Parry()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Respawn()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SuperCharge()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool? OnTravel(ULTRAKILL.Portal.PortalTravelDetails details)
    {
        return default;
    }

    public Vector3 travellerPosition
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return default; }
    }
}

public class PlayerActivator : MonoBehaviour
{
    public bool activated;

    public void Activate()
    {
    }
}

public class PlayerAnimations : MonoBehaviour
{
    public GameObject[] altweapons;
    public Transform chest;
    public Transform head;
    public Transform rightArm;
    public GameObject[] weapons;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CoinToss()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Punch(float p0)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Land(float p0)
    {
    }
}

public class PlayerPosInfo : MonoBehaviour
{
    public bool noPosition;
    public Vector3 velocity;
    public float wooshTime;
}

public class PostProcessV2_Handler : MonoSingleton<PostProcessV2_Handler>
{
    public RenderBuffer[] buffers;
    public RenderTexture depthBuffer;
    public Camera hudCam;
    public Camera mainCam;
    public RenderTexture mainTex;
}

public class Punch : MonoBehaviour
{
    public ItemIdentifier heldItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceHold(ItemIdentifier itid)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceThrow()
    {
    }

    public void ResetHeldState()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ParryProjectile(Projectile proj)
    {
    }
}

public class StatsManager : MonoSingleton<StatsManager>
{
    public CheckPoint currentCheckPoint;
    public FinalRank fr;
    public bool infoSent;

    public void Restart()
    {
    }
}

public class TimeController : MonoSingleton<TimeController>
{
    public bool controlTimeScale;
    public float currentStop;
    public float timeScale;
    public float timeScaleModifier;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeValues()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        OptionsManager options = OptionsManager.Instance;
        if (options != null && options.paused)
        {
            return;
        }
    }
}

public class WeaponHUD : MonoBehaviour
{
}

public class WeaponIcon : MonoBehaviour
{
    public Image[] variationColoredImages;
    public Renderer[] variationColoredRenderers;
}

public class GroundCheck : MonoBehaviour
{
    public bool onGround;
    public bool heavyFall;
}

public class PlayerInputSource
{
    public InputActions Actions;

    public void Enable()
    {
    }

    public void Disable()
    {
    }
}

public class Speedometer : MonoBehaviour
{
    public RectTransform rect;
}

public static class RigidbodyGravityExtensions
{
    public static void SetCustomGravityMode(this Rigidbody rb, bool custom)
    {
    }

    public static void SetCustomGravity(this Rigidbody rb, Vector3 gravity)
    {
    }

    public static Vector3 GetGravityDirection(this Rigidbody rb)
    {
        return default;
    }

    public static bool GetGravityMode(this Rigidbody rb)
    {
        return default;
    }

    public static void SetGravityMode(this Rigidbody rb, bool useGravity)
    {
    }
}
