/*
 * Redirects enemy targeting in the game's EnemyTarget path toward networked remote players while
 * this client is the connected host. Harmony postfixes on the two tracking methods let every
 * second call on the host swap the returned target for a proxy picked round-robin from a static
 * list of enabled proxies. Prefixes on velocity, head transform, grounded and transform-identity
 * checks then answer from that proxy's received snapshot instead of running the game's code. A
 * proxy joins the shared list when enabled, leaves it when disabled or destroyed, and registers
 * with the portal manager's target tracker once one exists.
 */
using System;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using HarmonyLib;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Enemy;
using ULTRAKILL.Portal;

internal static class LegacyEnemyTargetSelection
{
    /// <summary>
    /// One counter shared by both tracking patches and every enemy, bumped only on the connected
    /// host; odd values keep the game's target and even values try a remote one, so about half of
    /// calls are redirected.
    /// </summary>
    private static uint targetChoice;

    /// <summary>
    /// Leaves current untouched on null input, no plugin, no connection, not hosting, an odd
    /// counter value or no eligible proxy.
    /// </summary>
    public static void ReplaceWithRemoteTarget(ref EnemyTarget current)
    {
        var plugin = BloodlinkPlugin.Instance;
        if (current is null || plugin == null || !plugin.IsConnected || !plugin.IsHost)
        {
            return;
        }

        targetChoice++;
        if ((targetChoice & 1u) != 0u)
        {
            return;
        }

        if (!RemotePlayerTargetProxy.TryGetNextLegacyTarget(out var proxy) || proxy == null)
        {
            return;
        }

        // isPlayer must be true, because every prefix below passes straight through for targets
        // without it.
        current = new EnemyTarget(proxy.transform)
        {
            isPlayer = true
        };
    }
}

[HarmonyPatch(typeof(EnemyTarget), nameof(EnemyTarget.TrackPlayerIfAllowed))]
internal static class TrackPlayerIfAllowedPatch
{
    private static void Postfix(ref EnemyTarget __result)
    {
        LegacyEnemyTargetSelection.ReplaceWithRemoteTarget(ref __result);
    }
}

[HarmonyPatch(typeof(EnemyTarget), nameof(EnemyTarget.TrackPlayer))]
internal static class TrackPlayerPatch
{
    private static void Postfix(ref EnemyTarget __result)
    {
        LegacyEnemyTargetSelection.ReplaceWithRemoteTarget(ref __result);
    }
}

[HarmonyPatch(typeof(EnemyTarget), nameof(EnemyTarget.GetVelocity))]
internal static class EnemyTargetVelocityPatch
{
    /// <summary>
    /// Returning false skips the original method and uses __result; returning true runs it
    /// unchanged, so targets whose transform carries no proxy keep normal behaviour.
    /// </summary>
    private static bool Prefix(EnemyTarget __instance, ref Vector3 __result)
    {
        if (__instance is null || !__instance.isPlayer || __instance.targetTransform == null)
        {
            return true;
        }

        var proxy = __instance.targetTransform.GetComponent<RemotePlayerTargetProxy>();
        if (proxy == null)
        {
            return true;
        }

        __result = proxy.Velocity;
        return false;
    }
}

/// <summary>
/// The property getter is patched by its compiled accessor name.
/// </summary>
[HarmonyPatch(typeof(EnemyTarget), "get_headTransform")]
internal static class EnemyTargetHeadTransformPatch
{
    private static bool Prefix(EnemyTarget __instance, ref Transform __result)
    {
        if (__instance is null || !__instance.isPlayer || __instance.targetTransform == null)
        {
            return true;
        }

        var proxy = __instance.targetTransform.GetComponent<RemotePlayerTargetProxy>();
        if (proxy == null)
        {
            return true;
        }

        __result = proxy.LegacyHeadTransform;
        return false;
    }
}

[HarmonyPatch(typeof(EnemyTarget), "get_isOnGround")]
internal static class EnemyTargetGroundedPatch
{
    private static bool Prefix(EnemyTarget __instance, ref bool __result)
    {
        if (__instance is null || !__instance.isPlayer || __instance.targetTransform == null)
        {
            return true;
        }

        var proxy = __instance.targetTransform.GetComponent<RemotePlayerTargetProxy>();
        if (proxy == null)
        {
            return true;
        }

        __result = proxy.IsGrounded;
        return false;
    }
}

[HarmonyPatch(typeof(EnemyTarget), nameof(EnemyTarget.IsTargetTransform))]
internal static class EnemyTargetTransformPatch
{
    private static bool Prefix(EnemyTarget __instance, Transform other, ref bool __result)
    {
        if (__instance is null || !__instance.isPlayer || __instance.targetTransform == null)
        {
            return true;
        }

        var proxy = __instance.targetTransform.GetComponent<RemotePlayerTargetProxy>();
        if (proxy == null)
        {
            return true;
        }

        // Only the proxy root counts as a match, not its aim-point child.
        __result = other == proxy.transform;
        return false;
    }
}

internal sealed class RemotePlayerTargetProxy : MonoBehaviour, ITarget
{
    /// <summary>
    /// Static and shared by all proxies, so selection rotates across every remote player.
    /// </summary>
    private static readonly System.Collections.Generic.List<RemotePlayerTargetProxy> activeTargets = new(4);
    /// <summary>
    /// Set to one past the last pick; e.g. with three proxies, picking index 2 resets it to 0.
    /// </summary>
    private static int legacySelectionCursor;

    private System.Threading.CancellationTokenSource? registrationLifetime;
    private Transform? headTarget;
    private uint playerId;
    private Vector3 snapshotPosition;
    private Vector3 snapshotVelocity;
    private Quaternion snapshotRotation = Quaternion.identity;
    private float snapshotReceivedAt;
    private bool hasSnapshot;
    private bool snapshotIsFresh;
    private bool isDead;
    private byte movementFlags;

    /// <summary>
    /// Forces the sign bit and keeps the low 31 bits of the player id, so ids are negative; e.g.
    /// player 5 gives int.MinValue | 5 = -2147483643.
    /// </summary>
    public int Id => unchecked(int.MinValue | ((int)playerId & int.MaxValue));
    /// <summary>
    /// Reports Nothing until a snapshot arrives, and while it is stale or the player is dead.
    /// </summary>
    public TargetType Type => hasSnapshot && snapshotIsFresh && !isDead ? TargetType.Player : TargetType.Nothing;
    public EnemyIdentifier? EID => null;
    public GameObject GameObject => gameObject;
    public Rigidbody? Rigidbody => null;
    public Transform Transform => transform;
    public Vector3 Position { get; private set; }
    public Vector3 HeadPosition { get; private set; }
    public Vector3 Velocity => snapshotVelocity;
    public bool IsGrounded => (movementFlags & PlayerMovementFlags.Grounded) != 0;
    internal bool IsSliding => (movementFlags & PlayerMovementFlags.Sliding) != 0;
    internal uint PlayerId => playerId;
    internal bool ValidForLegacyTarget => isActiveAndEnabled && hasSnapshot && snapshotIsFresh && !isDead;

    private void Awake()
    {
        // The aim point sits 1.35 units above the root, matching the HeadPosition offset.
        var child = new GameObject("Bloodlink Remote Player Aim Point");
        child.transform.SetParent(transform, false);
        child.transform.localPosition = Vector3.up * 1.35f;
        headTarget = child.transform;
    }

    private void OnEnable()
    {
        if (!activeTargets.Contains(this))
        {
            activeTargets.Add(this);
        }
    }

    public void SetState(PlayerSnapshot state, bool isFresh)
    {
        // A snapshot with player id 0 is dropped entirely, keeping the previous state.
        if (state is null || state.PlayerId == 0)
        {
            return;
        }

        playerId = state.PlayerId;
        snapshotPosition = state.Position;
        snapshotRotation = state.Rotation;
        snapshotVelocity = state.Velocity;
        movementFlags = state.MovementFlags;
        snapshotReceivedAt = Time.unscaledTime;
        snapshotIsFresh = isFresh;
        // Dead if either the dead flag is set or health reads zero.
        isDead = (state.MovementFlags & PlayerMovementFlags.Dead) != 0 || state.Health == 0;
        hasSnapshot = true;
        UpdateCachedTransformData();
    }

    private void Update()
    {
        // Registers once; if no portal manager exists yet this retries every frame. The token's
        // source is cancelled in OnDestroy.
        if (registrationLifetime is null &&
            MonoSingleton<PortalManagerV2>.TryGetInstance(out var portalManager))
        {
            registrationLifetime = new System.Threading.CancellationTokenSource();
            portalManager.TargetTracker.RegisterTarget(this, registrationLifetime.Token);
        }

        UpdateCachedTransformData();
    }

    public void SetData(ref TargetData data)
    {
        data.position = Position;
        data.headPosition = HeadPosition;
        data.realPosition = Position;
        data.realHeadPosition = HeadPosition;
        data.rotation = snapshotRotation;
        data.velocity = snapshotVelocity;
    }

    public void UpdateCachedTransformData()
    {
        if (!hasSnapshot)
        {
            Position = transform.position;
            HeadPosition = Position + Vector3.up * 1.35f;
            return;
        }

        // Extrapolation is capped at 0.1 s of unscaled time; e.g. velocity (10,0,0) and 0.25 s
        // since receipt gives age 0.1 and a 1-unit offset.
        var age = Mathf.Clamp(Time.unscaledTime - snapshotReceivedAt, 0f, 0.1f);
        Position = snapshotPosition + (snapshotVelocity * age);
        HeadPosition = Position + Vector3.up * 1.35f;
    }

    /// <summary>
    /// Falls back to the root when the aim-point child is gone.
    /// </summary>
    public Transform LegacyHeadTransform => headTarget != null ? headTarget : transform;

    public static bool TryGetNextLegacyTarget(out RemotePlayerTargetProxy? target)
    {
        target = null;
        var count = activeTargets.Count;
        if (count == 0)
        {
            return false;
        }

        // The cursor can exceed count after proxies are removed, so it is wrapped here.
        var start = legacySelectionCursor % count;
        if (start < 0)
        {
            start = 0;
        }

        for (var offset = 0; offset < count; offset++)
        {
            var index = (start + offset) % count;
            var candidate = activeTargets[index];
            // Unity's overloaded null check also skips destroyed proxies.
            if (candidate == null || !candidate.hasSnapshot || !candidate.snapshotIsFresh || candidate.isDead)
            {
                continue;
            }

            target = candidate;
            legacySelectionCursor = (index + 1) % count;
            return true;
        }

        return false;
    }

    private void OnDisable()
    {
        // Both OnDisable and OnDestroy remove the entry; List.Remove on an absent item just
        // returns false.
        activeTargets.Remove(this);
    }

    private void OnDestroy()
    {
        activeTargets.Remove(this);
        if (registrationLifetime is null)
        {
            return;
        }

        // Cancels the token given to RegisterTarget, then disposes and clears the source so a
        // second call returns early.
        registrationLifetime.Cancel();
        registrationLifetime.Dispose();
        registrationLifetime = null;
    }
}
