/*
 * Lets host-side enemies target remote players through RemotePlayerTargetProxy, which is driven by
 * network snapshots. SetState stores the latest pose, and Update and SetData extrapolate it by
 * velocity for at most 0.1 s. Each proxy registers with the portal target tracker and joins a
 * static list of enabled proxies, which TryGetNextLegacyTarget walks round-robin. The Harmony
 * prefixes send EnemyTarget's head, ground, validity and transform queries to the proxy when this
 * instance is a connected host and the target's transform carries one. Otherwise the native getter
 * runs.
 */
using System.Collections.Generic;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Players;

internal static class RemoteLegacyTarget {
    internal static RemotePlayerTargetProxy Resolve(EnemyTarget target) {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        // Null means the native getter runs; a proxy is returned only to a connected host for a
        // player target whose transform has one.
        if (plugin == null || !plugin.IsConnected || !plugin.IsHost || target == null || !target.isPlayer || target.targetTransform == null) { return null; }
        return target.targetTransform.GetComponent<RemotePlayerTargetProxy>();
    }
}

[HarmonyPatch(typeof(EnemyTarget), "get_headTransform")]
internal static class RemoteLegacyHeadPatch {
    private static bool Prefix(EnemyTarget __instance, ref Transform __result) {
        RemotePlayerTargetProxy proxy = RemoteLegacyTarget.Resolve(__instance);
        if (proxy == null) { return true; }
        __result = proxy.HeadTransform;
        return false;
    }
}

[HarmonyPatch(typeof(EnemyTarget), "get_isOnGround")]
internal static class RemoteLegacyGroundPatch {
    private static bool Prefix(EnemyTarget __instance, ref bool __result) {
        RemotePlayerTargetProxy proxy = RemoteLegacyTarget.Resolve(__instance);
        if (proxy == null) { return true; }
        __result = proxy.IsGrounded;
        return false;
    }
}

[HarmonyPatch(typeof(EnemyTarget), "get_isValid")]
internal static class RemoteLegacyValidPatch {
    private static bool Prefix(EnemyTarget __instance, ref bool __result) {
        RemotePlayerTargetProxy proxy = RemoteLegacyTarget.Resolve(__instance);
        if (proxy == null) { return true; }
        __result = proxy.ValidForLegacyTarget;
        return false;
    }
}

[HarmonyPatch(typeof(EnemyTarget), "IsTargetTransform")]
internal static class RemoteLegacyTransformPatch {
    private static bool Prefix(EnemyTarget __instance, Transform other, ref bool __result) {
        RemotePlayerTargetProxy proxy = RemoteLegacyTarget.Resolve(__instance);
        if (proxy == null) { return true; }
        // Matches the proxy itself or any of its descendants, such as the aim point child.
        __result = other != null && (other == proxy.transform || other.IsChildOf(proxy.transform));
        return false;
    }
}

internal sealed class RemotePlayerTargetProxy : MonoBehaviour, ULTRAKILL.Enemy.ITarget {
    /// <summary>
    /// Shared by all proxies; OnEnable and OnDisable limit membership to enabled ones.
    /// </summary>
    private static readonly List<RemotePlayerTargetProxy> activeTargets = new List<RemotePlayerTargetProxy>(4);
    private System.Threading.CancellationTokenSource registrationLifetime;
    /// <summary>
    /// Static, so successive TryGetNextLegacyTarget calls rotate through the remote players.
    /// </summary>
    private static int legacySelectionCursor;
    private Transform headTarget;
    private uint playerId;
    private Vector3 snapshotPosition;
    private Vector3 snapshotVelocity;
    private Quaternion snapshotRotation = Quaternion.identity;
    private float snapshotReceivedAt;
    private bool hasSnapshot;
    private bool snapshotIsFresh;
    private bool isDead;
    private EnemyTarget legacyTarget;
    private byte movementFlags;

    /// <summary>
    /// Valid only for an enabled proxy holding a fresh snapshot of a living player.
    /// </summary>
    private bool IsValidTarget => isActiveAndEnabled && hasSnapshot && snapshotIsFresh && !isDead;
    /// <summary>
    /// Created lazily once and reused; isPlayer lets the Resolve check above accept it.
    /// </summary>
    internal EnemyTarget LegacyTarget => legacyTarget ??= new EnemyTarget(transform) { isPlayer = true };
    /// <summary>
    /// ORing in int.MinValue sets the sign bit, so every proxy Id is negative; for example, player
    /// 5 gives int.MinValue + 5.
    /// </summary>
    public int Id => int.MinValue | (int)(playerId & int.MaxValue);
    internal uint PlayerId => playerId;
    public ULTRAKILL.Enemy.TargetType Type => IsValidTarget ? ULTRAKILL.Enemy.TargetType.Player : ULTRAKILL.Enemy.TargetType.Invalid;
    public EnemyIdentifier EID => null;
    public GameObject GameObject => gameObject;
    public Rigidbody Rigidbody => null;
    public Transform Transform => transform;
    public Vector3 Position { get; private set; }
    public Vector3 HeadPosition { get; private set; }
    public Vector3 Velocity => snapshotVelocity;
    internal Transform HeadTransform => headTarget != null ? headTarget : transform;
    internal bool ValidForLegacyTarget => IsValidTarget;
    /// <summary>
    /// Snapshot flag bits: 8 means grounded and 2 sliding, while SetState reads 4 as dead.
    /// </summary>
    public bool IsGrounded => (movementFlags & 8) != 0;
    internal bool IsSliding => (movementFlags & 2) != 0;

    private void Awake() {
        GameObject head = new GameObject("Bloodlink Remote Player Aim Point");
        head.transform.SetParent(transform, false);
        // The aim point sits 1.35 units above the proxy origin, the same offset used for
        // HeadPosition.
        head.transform.localPosition = Vector3.up * 1.35f;
        headTarget = head.transform;
    }

    private void OnEnable() {
        if (!activeTargets.Contains(this)) { activeTargets.Add(this); }
    }

    public void SetState(PlayerSnapshot state, bool isFresh) {
        // A null snapshot or player id 0 is ignored and the previous state is kept.
        if (state == null || state.PlayerId == 0u) { return; }
        playerId = state.PlayerId;
        snapshotPosition = state.Position;
        snapshotRotation = state.Rotation;
        snapshotVelocity = state.Velocity;
        movementFlags = state.MovementFlags;
        snapshotReceivedAt = Time.unscaledTime;
        snapshotIsFresh = isFresh;
        // Damaged is an event, not a destroyed status. Treat only the persistent death flag or the explicit zero health state as dead.
        isDead = (state.MovementFlags & 4) != 0 || state.Health == 0;
        hasSnapshot = true;
        UpdateCachedTransformData();
        transform.SetPositionAndRotation(Position, snapshotRotation);
    }

    private void Update() {
        // Registration is retried each frame until the portal manager exists and then happens
        // once; OnDestroy cancels the token passed here.
        if (registrationLifetime == null && MonoSingleton<ULTRAKILL.Portal.PortalManagerV2>.TryGetInstance(out var portals)) {
            registrationLifetime = new System.Threading.CancellationTokenSource();
            portals.TargetTracker.RegisterTarget(this, registrationLifetime.Token);
        }
        UpdateCachedTransformData();
        if (hasSnapshot) { transform.SetPositionAndRotation(Position, snapshotRotation); }
    }

    // The original enemy search calls ITarget.SetData(ref data) directly on
    // every legacy frame. Keep the full predicted pose here, not only the raw
    // snapshot, or Drone/SpiderBody/Flying all receive a stepping target.
    public void SetData(ref ULTRAKILL.Enemy.TargetData data) {
        data.position = Position;
        data.headPosition = HeadPosition;
        data.realPosition = Position;
        data.realHeadPosition = HeadPosition;
        data.rotation = snapshotRotation;
        data.velocity = snapshotVelocity;
    }

    public void UpdateCachedTransformData() {
        if (!hasSnapshot) {
            Position = transform.position;
            HeadPosition = Position + Vector3.up * 1.35f;
            return;
        }

        // Extrapolation is capped at 0.1 s. A snapshot 0.05 s old moving at 10 units per second is
        // placed 0.5 units ahead, and one 1 s old only 1 unit ahead.
        float projectionTime = Mathf.Clamp(Time.unscaledTime - snapshotReceivedAt, 0f, 0.1f);
        Position = snapshotPosition + (snapshotVelocity * projectionTime);
        HeadPosition = Position + Vector3.up * 1.35f;
    }

    public Transform LegacyHeadTransform => headTarget != null ? headTarget : transform;

    public static bool TryGetNextLegacyTarget(out RemotePlayerTargetProxy target) {
        target = null;
        int count = activeTargets.Count;
        if (count == 0) { return false; }
        // The modulo keeps the cursor in range after the list shrinks.
        int start = legacySelectionCursor % count;
        if (start < 0) { start = 0; }
        for (int i = 0; i < count; i++) {
            int index = (start + i) % count;
            RemotePlayerTargetProxy candidate = activeTargets[index];
            // Invalid proxies are skipped and the cursor moves past the chosen one, so with A, B
            // and C valid, successive calls return A, B, C, A.
            if (candidate == null || !candidate.IsValidTarget) { continue; }
            target = candidate;
            legacySelectionCursor = (index + 1) % count;
            return true;
        }
        return false;
    }

    private void OnDisable() {
        activeTargets.Remove(this);
    }

    private void OnDestroy() {
        // After leaving the list, the proxy cancels and then disposes the token given to the
        // portal tracker at registration.
        activeTargets.Remove(this);
        if (registrationLifetime == null) { return; }
        registrationLifetime.Cancel();
        registrationLifetime.Dispose();
        registrationLifetime = null;
    }
}
