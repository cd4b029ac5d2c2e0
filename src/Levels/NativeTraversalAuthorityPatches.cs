/*
 * Watches the local player's native traversal (portals, jump pads, launch points, scripted
 * teleports and pit teleports) without simulating any movement itself. The Harmony patches call
 * into the static authority around each native method. That opens a short local grace window,
 * notifies the plugin, and on a client packs the observed before/after positions into a traversal
 * claim sent to the host. On the host, ValidateTraversalClaim resolves the same scene objects and
 * recomputes the destination, accepting only results within a small distance tolerance. Scene
 * arrays and per-component trigger colliders are cached in shared static state with one-second
 * expiry, and Reset clears all of it.
 */
using System;
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ULTRAKILL.Bloodlink.Levels
{
    // Native launch and arrival methods are the source of truth.  These public
    // lifecycle entry points cover portals, launch pads, scripted teleports and
    // the deep-pit cutscene without running another movement simulation.
    internal static class NativeTraversalAuthority
    {
        /// <summary>
        /// Claim sequence counter. SendClaim increments it before use and skips zero when it wraps.
        /// </summary>
        private static uint nextTraversalClaim;
        /// <summary>
        /// Earliest unscaled time another claim may be sent. Claims arriving sooner are dropped,
        /// not queued.
        /// </summary>
        private static float nextTraversalClaimAt;
        /// <summary>
        /// Expiry for the exits cache, kept separate from refreshAt because ApproachingExit
        /// refreshes FinalPit on its own schedule.
        /// </summary>
        private static float exitRefreshAt;
        /// <summary>
        /// End of the local traversal grace window. RecordLocalLaunch only ever extends it, while
        /// Moved assigns it directly.
        /// </summary>
        private static float localGraceUntil;
        /// <summary>
        /// The cached arrays start empty so every foreach is a no-op before the first Refresh, and
        /// Reset returns them to empty.
        /// </summary>
        private static TeleportPlayer[] teleports = new TeleportPlayer[0];
        private static TeleportFinalPit[] pitTeleports = new TeleportFinalPit[0];
        private static FinalPit[] exits = new FinalPit[0];
        private static JumpPad[] pads = new JumpPad[0];
        private static Portal.Portal[] portals = new Portal.Portal[0];
        private static ImageFadeIn[] fades = new ImageFadeIn[0];
        /// <summary>
        /// Collider list for one component plus the time after which it is re-read.
        /// </summary>
        private sealed class TriggerBinding
        {
            internal Collider[] Colliders;
            internal float Until;
        }
        /// <summary>
        /// Keyed by component and grows with each distinct target checked. Entries are removed only
        /// by Reset.
        /// </summary>
        private static readonly Dictionary<Component, TriggerBinding> triggerCache = new Dictionary<Component, TriggerBinding>();
        /// <summary>
        /// Only filled on the host by RecordScripted, giving a teleporter a 15-second window in
        /// which far destinations are accepted.
        /// </summary>
        private static readonly Dictionary<TeleportPlayer, float> scriptedUntil = new Dictionary<TeleportPlayer, float>();
        private static float refreshAt;
        internal static bool LocalTraversalActive
        {
            get
            {
                // Unscaled time is used so pauses or slow motion do not stretch the window.
                if (Time.unscaledTime < localGraceUntil) return true;
                // Being pulled by the hook arm also counts as active traversal, even with no grace
                // window open.
                return MonoSingleton<HookArm>.TryGetInstance(out HookArm hook) && hook != null && hook.beingPulled;
            }
        }
        internal static void Reset()
        {
            FraudTvPassage.ResetSession();
            triggerCache.Clear();
            scriptedUntil.Clear();
            fades = new ImageFadeIn[0]; pads = new JumpPad[0]; portals = new Portal.Portal[0];
            // Zeroing every clock makes the next Refresh, ApproachingExit and SendClaim act
            // immediately instead of waiting out an old window.
            nextTraversalClaimAt = localGraceUntil = exitRefreshAt = refreshAt = 0f;
            teleports = new TeleportPlayer[0]; pitTeleports = new TeleportFinalPit[0]; exits = new FinalPit[0];
        }
        internal static void RecordLocalLaunch(float seconds = 2.5f)
        {
            // Duration is clamped to 0.5–5 s and Max keeps a longer window. For example, a 2.5 s
            // launch at t=10 gives 12.5, and a later 1 s launch at t=11 would give 12, so 12.5
            // stays.
            localGraceUntil = Mathf.Max(localGraceUntil, Time.unscaledTime + Mathf.Clamp(seconds, 0.5f, 5f));
            BloodlinkPlugin p = BloodlinkPlugin.Instance;
            if (p != null && p.IsConnected) p.NotifyNativeTraversal();
        }
        private static void Refresh()
        {
            // Rescans the scene at most once per second. All callers share these arrays until the
            // next rescan.
            if (Time.unscaledTime < refreshAt) return;
            refreshAt = Time.unscaledTime + 1f;
            teleports = SceneQuery.Find<TeleportPlayer>(true);
            fades = SceneQuery.Find<ImageFadeIn>(true);
            pitTeleports = SceneQuery.Find<TeleportFinalPit>(false);
            pads = SceneQuery.Find<JumpPad>(true);
            portals = SceneQuery.Find<Portal.Portal>(true);
        }
        private static Collider[] Triggers(Component target)
        {
            // Bindings are created lazily on first use for each component.
            if (!triggerCache.TryGetValue(target, out TriggerBinding binding)) triggerCache[target] = binding = new TriggerBinding();
            if (binding.Colliders == null || Time.unscaledTime >= binding.Until)
            {
                // Reads only colliders on the component's own GameObject, not its children, and
                // re-reads them one second later.
                binding.Colliders = target.GetComponents<Collider>();
                binding.Until = Time.unscaledTime + 1f;
            }
            return binding.Colliders;
        }
        private static bool Touching(Component target, Vector3 point)
        {
            foreach (Collider c in Triggers(target))
                if (c != null && c.enabled && c.isTrigger && (c.ClosestPoint(point) - point).sqrMagnitude <= 36f) return true;
            return false;
        }
        internal static void RecordScripted(TeleportPlayer teleport)
        {
            BloodlinkPlugin p = BloodlinkPlugin.Instance;
            if (teleport != null && p != null && p.IsConnected && p.IsHost) scriptedUntil[teleport] = Time.unscaledTime + 15f;
        }
        private static bool ScriptedAuthorized(TeleportPlayer target)
        {
            // First accepts a teleporter inside its 15-second window recorded by RecordScripted.
            if (scriptedUntil.TryGetValue(target, out float until) && Time.unscaledTime < until) return true;
            // Some authored teleporters expose fade-finished actions instead of
            // OnEnable ordering.  Accept only an enabled fader whose wired
            // action targets this teleporter; the relative Transform is still
            // validated against the teleporter configuration below.
            foreach (ImageFadeIn fade in fades)
            {
                if (fade == null || !fade.isActiveAndEnabled || fade.onFull == null) continue;
                // Scans the persistent (inspector-wired) listeners of onFull for one that targets
                // this exact teleporter and calls PerformTheTeleport.
                for (int i = 0; i < fade.onFull.GetPersistentEventCount(); i++)
                    if (fade.onFull.GetPersistentTarget(i) == (UnityEngine.Object)target &&
                        fade.onFull.GetPersistentMethodName(i) == nameof(TeleportPlayer.PerformTheTeleport))
                        return true;
            }
            return false;
        }
        /// <summary>
        /// Generic warp check used on the host as a fallback. It tries portals first, then any jump
        /// pad touched at the start, then pit teleports and position teleporters. The movement
        /// budget only affects the portal test.
        /// </summary>
        internal static bool IsAuthoredWarp(Vector3 before, Vector3 after, float movementBudget = 66f)
        {
            Refresh();
            if (IsPortalWarp(before, after, movementBudget)) return true;
            foreach (JumpPad pad in pads)
                if (pad != null && pad.isActiveAndEnabled && Touching(pad, before)) return true;
            foreach (TeleportFinalPit pit in pitTeleports)
                if (pit != null && pit.isActiveAndEnabled && Touching(pit, before) &&
                    (after - (before + pit.transform.forward * 20f + Vector3.up * 20f)).sqrMagnitude < 144f) return true;
            foreach (TeleportPlayer teleport in teleports)
            {
                // A teleporter that does not affect position has no destination to compare, so it
                // is skipped.
                if (teleport == null || !teleport.affectPosition) continue;
                bool scripted = ScriptedAuthorized(teleport);
                // A scripted authorization replaces both the enabled check and the trigger
                // proximity check.
                if (!((teleport.isActiveAndEnabled && Touching(teleport, before)) || scripted)) continue;
                // Same arithmetic as ExpectedTeleport. For example, with notRelative and
                // includeOffsetFromCollider, objective (100,0,0), teleporter at (10,0,0) and
                // before (12,0,0), expected is (102,0,0).
                Vector3 expected = teleport.notRelative ? (teleport.includeOffsetFromCollider ? teleport.objectivePosition - (teleport.transform.position - before) : teleport.objectivePosition)
                    : (teleport.relativeToCollider ? teleport.transform.position + teleport.relativePosition : before + teleport.relativePosition);
                if ((after - expected).sqrMagnitude < 144f) return true;
            }
            return false;
        }
        private static bool IsPortalWarp(Vector3 before, Vector3 after, float movementBudget)
        {
            foreach (Portal.Portal portal in portals)
            {
                // Skips mirrors, portals with a missing or inactive end, portals without a primed
                // scene identity, and checkpoint backup copies.
                if (portal == null || !portal.isActiveAndEnabled || portal.mirror || portal.entry == null || portal.exit == null ||
                    !portal.entry.gameObject.activeInHierarchy || !portal.exit.gameObject.activeInHierarchy ||
                    !SceneObjectIdentity.HasPrimedIdentity(portal.transform) || SceneObjectIdentity.IsCheckpointBackup(portal.transform)) continue;
                // Only valid plane-shaped portals are tested; other shapes never match here.
                if (portal.shape is Portal.Geometry.PlaneShape shape && shape.IsValid)
                {
                    // Each direction is tried only if its travel flags include Allow, with the
                    // ends swapped for the exit-side direction.
                    if ((portal.entryTravelFlags & Portal.PortalTravelFlags.Allow) != 0 &&
                        PortalSideMatches(portal.entry, portal.exit, shape, before, after, movementBudget)) return true;
                    if ((portal.exitTravelFlags & Portal.PortalTravelFlags.Allow) != 0 &&
                        PortalSideMatches(portal.exit, portal.entry, shape, before, after, movementBudget)) return true;
                }
            }
            return false;
        }
        private static bool PortalSideMatches(Transform entrance, Transform exit, Portal.Geometry.PlaneShape shape,
            Vector3 before, Vector3 after, float movementBudget)
        {
            // Search radius around the entrance is the budget capped at 66, plus the larger shape
            // extent, plus 4. For example, width 8 and height 10 with the default budget give
            // 66+10+4 = 80 units.
            float radius = Mathf.Min(66f, movementBudget) +
                Mathf.Max(Mathf.Abs(shape.width), Mathf.Abs(shape.height)) + 4f;
            if ((before - entrance.position).sqrMagnitude > radius * radius) return false;
            Matrix4x4 inverseEntrance = Matrix4x4.TRS(entrance.position, entrance.rotation, Vector3.one).inverse;
            Matrix4x4 inverseExit = Matrix4x4.TRS(exit.position, exit.rotation, Vector3.one).inverse;
            Vector3 localBefore = inverseEntrance.MultiplyPoint3x4(before);
            Vector3 localAfter = inverseExit.MultiplyPoint3x4(after);
            // Negating x and z rotates the exit-local point 180° about Y, the same flip
            // PortalTravel applies with Scale(-1,1,-1), so both points share one frame.
            localAfter.x = -localAfter.x; localAfter.z = -localAfter.z;
            // Whether each end sits under a PortalFlipper is passed on, so the crossing test can
            // allow flipped orientations.
            return PortalWarpPolicy.CrossesWithFlips(
                localBefore.x, localBefore.y, localBefore.z,
                localAfter.x, localAfter.y, localAfter.z,
                shape.width, shape.height, movementBudget,
                entrance.GetComponentInParent<PortalFlipper>() != null,
                exit.GetComponentInParent<PortalFlipper>() != null);
        }
        internal static bool ApproachingExit(Vector3 position)
        {
            // FinalPit objects are rescanned at most once per second, independent of Refresh.
            if (Time.unscaledTime >= exitRefreshAt) { exitRefreshAt = Time.unscaledTime + 1f; exits = SceneQuery.Find<FinalPit>(false); }
            foreach (FinalPit pit in exits)
            {
                if (pit == null || !pit.isActiveAndEnabled) continue;
                foreach (Collider collider in Triggers(pit))
                {
                    if (collider == null || !collider.enabled || !collider.isTrigger) continue;
                    Bounds bounds = collider.bounds;
                    // Each trigger box is widened by 2 units horizontally, 4 below and 100 above.
                    // A player at (0,90,0) over a trigger spanning y 0–5 therefore counts as
                    // approaching the exit.
                    if (position.y >= bounds.min.y - 4f && position.y <= bounds.max.y + 100f &&
                        position.x >= bounds.min.x - 2f && position.x <= bounds.max.x + 2f &&
                        position.z >= bounds.min.z - 2f && position.z <= bounds.max.z + 2f) return true;
                }
            }
            return false;
        }
        internal static void Moved(Vector3 before, Transform target)
        {
            BloodlinkPlugin p = BloodlinkPlugin.Instance;
            // Ignores non-player targets (NewMovement must be on the target itself) and moves
            // shorter than 1 unit.
            if (p == null || !p.IsConnected || target == null || target.GetComponent<NewMovement>() == null || (target.position - before).sqrMagnitude < 1f) return;
            localGraceUntil = Time.unscaledTime + 1f;
            p.NotifyNativeTraversal();
        }

        /// <summary>
        /// Every traversed portal is marked on both host and client. Only a client goes on to build
        /// and send a claim.
        /// </summary>
        internal static void RecordPortalTraversal(NewMovement movement, Portal.PortalTravelDetails details,
            Vector3 before, Vector3 after, Vector3 cameraBefore, Vector3 cameraAfter)
        {
            BloodlinkPlugin p = BloodlinkPlugin.Instance;
            if (p == null || !p.IsConnected || movement == null || details.blocked) return;
            Portal.Portal entrance = null;
            // A failing lookup aborts silently, so nothing is marked or claimed.
            try { entrance = MonoSingleton<Portal.PortalManagerV2>.Instance?.Scene?.GetPortalObject(details.enterHandle); }
            catch { return; }
            if (entrance == null) return;
            FraudTvPassage.Traversed(entrance);
            // Mark every portal in the returned sequence as traversed.
            foreach (Portal.PortalHandle traversed in details.portalSequence)
            {
                // Failures for one handle are swallowed so the remaining portals in the sequence
                // are still marked.
                try { FraudTvPassage.Traversed(MonoSingleton<Portal.PortalManagerV2>.Instance?.Scene?.GetPortalObject(traversed)); }
                catch { }
            }
            // The host is the authority and never claims its own traversal.
            if (p.IsHost) return;
            TraversalClaim claim = NewClaim(TraversalClaimKind.Portal, entrance, before, after, movement.transform.rotation,
                true, cameraBefore, cameraAfter,
                movement.rb != null ? movement.rb.velocity : Vector3.zero);
            if (claim == null) return;
            // At most 8 chained portals are encoded, and longer sequences are truncated.
            int count = Math.Min(details.portalSequence.Count, 8);
            string[] paths = new string[count];
            byte[] indexes = new byte[count], sides = new byte[count];
            for (int i = 0; i < count; i++)
            {
                Portal.PortalHandle h = details.portalSequence[i];
                Portal.Portal portal = null;
                try { portal = MonoSingleton<Portal.PortalManagerV2>.Instance?.Scene?.GetPortalObject(h); }
                catch { portal = null; }
                // If any chain portal cannot be identified, the whole claim becomes null, and
                // SendClaim then sends nothing.
                if (portal == null || !SceneObjectIdentity.TryBuild(portal, out _, out paths[i], out indexes[i])) { claim = null; break; }
                // The side is stored as a byte, and ValidateTraversalClaim reads 1 as travel from
                // entry to exit.
                sides[i] = (byte)h.side;
            }
            // Chain fields are filled only for a non-empty chain, so ChainCount 0 leads the host
            // straight to the single-portal checks.
            if (claim != null && count > 0)
            {
                claim.ChainCount = (byte)count;
                claim.ChainPaths = paths;
                claim.ChainIndexes = indexes;
                claim.ChainSides = sides;
            }
            SendClaim(claim);
        }
        internal static void RecordTeleport(TeleportPlayer teleport, Vector3 before, Transform target)
        {
            BloodlinkPlugin p = BloodlinkPlugin.Instance;
            // Only clients claim teleports, and both the teleporter and the moved transform must
            // exist.
            if (p == null || !p.IsConnected || p.IsHost || teleport == null || target == null) return;
            Vector3 velocity = Vector3.zero;
            Vector3 after = target.position;
            NewMovement movement = target.GetComponent<NewMovement>();
            if (movement != null && movement.rb != null) velocity = movement.rb.velocity;
            // Teleport claims carry no camera data. The root positions fill the camera fields and
            // HasCamera is false.
            SendClaim(NewClaim(TraversalClaimKind.Teleport, teleport, before, after, target.rotation, false, before, after, velocity));
        }
        private static TraversalClaim NewClaim(TraversalClaimKind kind, Component source, Vector3 before, Vector3 after,
            Quaternion afterRotation, bool hasCamera, Vector3 cameraBefore, Vector3 cameraAfter, Vector3 velocity)
        {
            // Returns null when the source has no buildable scene identity, which SendClaim treats
            // as nothing to send.
            if (source == null || !SceneObjectIdentity.TryBuild(source, out string scene, out string path, out byte index)) return null;
            return new TraversalClaim {
                Scene = scene, Kind = kind, Path = path, Index = index,
                BeforeX = before.x, BeforeY = before.y, BeforeZ = before.z,
                AfterX = after.x, AfterY = after.y, AfterZ = after.z,
                AfterQx = afterRotation.x, AfterQy = afterRotation.y, AfterQz = afterRotation.z, AfterQw = afterRotation.w,
                HasCamera = hasCamera,
                CameraBeforeX = cameraBefore.x, CameraBeforeY = cameraBefore.y, CameraBeforeZ = cameraBefore.z,
                CameraAfterX = cameraAfter.x, CameraAfterY = cameraAfter.y, CameraAfterZ = cameraAfter.z,
                VelocityX = velocity.x, VelocityY = velocity.y, VelocityZ = velocity.z
            };
        }
        private static void SendClaim(TraversalClaim claim)
        {
            BloodlinkPlugin p = BloodlinkPlugin.Instance;
            if (p == null || !p.IsConnected || p.IsHost || claim == null) return;
            // Enforces a 50 ms gap between claims. A second traversal inside that gap is lost.
            if (Time.unscaledTime < nextTraversalClaimAt) return;
            // Authored traversal cannot be issued continuously.
            nextTraversalClaimAt = Time.unscaledTime + 0.05f;
            // Wraps from uint.MaxValue to 1, so zero is never a sequence number.
            if (++nextTraversalClaim == 0) nextTraversalClaim = 1;
            claim.Sequence = nextTraversalClaim;
            // An encoding InvalidDataException drops the claim, but the sequence number and
            // throttle slot are already spent.
            try { p.Network.SendToHost(MessageType.TraversalClaim, TraversalClaimCodec.Encode(claim)); }
            catch (System.IO.InvalidDataException) { }
        }
        /// <summary>
        /// Host-side check that recomputes the claimed result from the host's own scene objects.
        /// Teleports must match ExpectedTeleport. Portals try the encoded chain, then the single
        /// named portal in both directions, then IsAuthoredWarp. Any other kind goes straight to
        /// IsAuthoredWarp.
        /// </summary>
        internal static bool ValidateTraversalClaim(TraversalClaim claim, PlayerSnapshot sender)
        {
            if (claim == null || sender == null || !SceneObjectIdentity.IsCurrentScene(claim.Scene)) return false;
            Vector3 before = new Vector3(claim.BeforeX, claim.BeforeY, claim.BeforeZ);
            Vector3 after = new Vector3(claim.AfterX, claim.AfterY, claim.AfterZ);
            if (claim.Kind == TraversalClaimKind.Teleport)
            {
                TeleportPlayer teleport = SceneObjectIdentity.Resolve<TeleportPlayer>(claim.Scene, claim.Path, claim.Index);
                if (teleport == null || !teleport.affectPosition) return false;
                // A scripted teleporter can intentionally arrive far away; do
                // not let the nearby-trigger guard veto a scripted performance.
                if (!Touching(teleport, before) && (teleport.transform.position - before).sqrMagnitude > 400f && !ScriptedAuthorized(teleport)) return false;
                if (!ExpectedTeleport(teleport, before, out Vector3 expected)) return false;
                // Tolerance is 12 units (144 squared).
                return (after - expected).sqrMagnitude <= 144f;
            }
            if (claim.Kind == TraversalClaimKind.Portal)
            {
                if (claim.ChainCount > 0)
                {
                    // Each portal's transform is left-multiplied, so the first portal in the chain
                    // is applied first.
                    Matrix4x4 chained = Matrix4x4.identity;
                    bool authored = true;
                    for (int i = 0; i < claim.ChainCount; i++)
                    {
                        Portal.Portal portal = SceneObjectIdentity.Resolve<Portal.Portal>(claim.Scene, claim.ChainPaths[i], claim.ChainIndexes[i]);
                        if (portal == null || portal.entry == null || portal.exit == null) { authored = false; break; }
                        // Any side value other than 1 is treated as travel from exit to entry.
                        bool enter = claim.ChainSides[i] == 1;
                        chained = PortalTravel(enter ? portal.entry : portal.exit, enter ? portal.exit : portal.entry) * chained;
                    }
                    if (authored)
                    {
                        Vector3 chainedExpected = chained.MultiplyPoint3x4(before);
                        // The root must land within 12 units. Failing that, the camera position is
                        // held to a tighter 4 units (16 squared).
                        if ((after - chainedExpected).sqrMagnitude <= 144f) return true;
                        if (claim.HasCamera)
                        {
                            Vector3 cameraBefore = new Vector3(claim.CameraBeforeX, claim.CameraBeforeY, claim.CameraBeforeZ);
                            Vector3 cameraAfter = new Vector3(claim.CameraAfterX, claim.CameraAfterY, claim.CameraAfterZ);
                            chainedExpected = chained.MultiplyPoint3x4(cameraBefore);
                            if ((cameraAfter - chainedExpected).sqrMagnitude <= 16f) return true;
                        }
                    }
                }
                // If the chain is absent, unresolvable or mismatched, falls back to the portal
                // named by Path and Index, trying both directions.
                Portal.Portal portalObject = SceneObjectIdentity.Resolve<Portal.Portal>(claim.Scene, claim.Path, claim.Index);
                if (portalObject != null && portalObject.entry != null && portalObject.exit != null)
                {
                    Vector3 cameraBefore = new Vector3(claim.CameraBeforeX, claim.CameraBeforeY, claim.CameraBeforeZ);
                    Vector3 cameraAfter = new Vector3(claim.CameraAfterX, claim.CameraAfterY, claim.CameraAfterZ);
                    if (TryPortalDestination(portalObject.entry, portalObject.exit, before, out Vector3 expected) &&
                        (after - expected).sqrMagnitude <= 144f) return true;
                    if (TryPortalDestination(portalObject.exit, portalObject.entry, before, out expected) &&
                        (after - expected).sqrMagnitude <= 144f) return true;
                    if (claim.HasCamera && TryPortalDestination(portalObject.entry, portalObject.exit, cameraBefore, out expected) &&
                        (cameraAfter - expected).sqrMagnitude <= 16f) return true;
                    if (claim.HasCamera && TryPortalDestination(portalObject.exit, portalObject.entry, cameraBefore, out expected) &&
                        (cameraAfter - expected).sqrMagnitude <= 16f) return true;
                }
                // Final fallback. It also triggers a scene Refresh on the host.
                return IsAuthoredWarp(before, after);
            }
            return IsAuthoredWarp(before, after);
        }
        /// <summary>
        /// Always returns true. The bool exists only to match the TryPortalDestination call shape.
        /// </summary>
        private static bool ExpectedTeleport(TeleportPlayer teleport, Vector3 before, out Vector3 expected)
        {
            // Use exactly the native TeleportPlayer.PerformTheTeleport arithmetic.
            expected = teleport.notRelative
                ? (teleport.includeOffsetFromCollider ? teleport.objectivePosition - (teleport.transform.position - before) : teleport.objectivePosition)
                : (teleport.relativeToCollider ? teleport.transform.position + teleport.relativePosition : before + teleport.relativePosition);
            return true;
        }
        private static bool TryPortalDestination(Transform entrance, Transform exit, Vector3 position, out Vector3 expected)
        {
            // On missing ends, expected is left equal to the input position and false is returned.
            expected = position;
            if (entrance == null || exit == null) return false;
            expected = PortalTravel(entrance, exit).MultiplyPoint3x4(position);
            return true;
        }

        /// <summary>
        /// Maps a world point into entrance-local space, turns it 180° about Y, then places it
        /// relative to the exit. With identity rotations, entrance at the origin and exit at
        /// (50,0,0), point (1,2,3) becomes (-1,2,-3) and then (49,2,-3).
        /// </summary>
        private static Matrix4x4 PortalTravel(Transform entrance, Transform exit)
        {
            Matrix4x4 entryMatrix = Matrix4x4.TRS(entrance.position, entrance.rotation, Vector3.one);
            Matrix4x4 exitMatrix = Matrix4x4.TRS(exit.position, exit.rotation, Vector3.one);
            return exitMatrix * Matrix4x4.Scale(new Vector3(-1f, 1f, -1f)) * Matrix4x4.Inverse(entryMatrix);
        }
    }

    // Report the NewMovement.OnTravel result.  Its destination, camera bend,
    // velocity rotation, layer audio and entire Portal.TeleportTraveller
    // sequence all stay native.
    [HarmonyPatch(typeof(NewMovement), "OnTravel")]
    internal static class NativePortalTraversalAuthorityPatch
    {
        /// <summary>
        /// Root and camera positions captured before OnTravel runs, for comparison in the postfix.
        /// </summary>
        private struct PortalTraversalState { internal Vector3 Root, Camera; }
        private static void Prefix(NewMovement __instance, out PortalTraversalState __state)
        {
            // The camera falls back to the root position when no camera controller or camera
            // exists.
            __state = new PortalTraversalState {
                Root = __instance != null ? __instance.transform.position : Vector3.zero,
                Camera = __instance != null && __instance.cc != null && __instance.cc.cam != null ? __instance.cc.cam.transform.position :
                    (__instance != null ? __instance.transform.position : Vector3.zero)
            };
        }
        private static void Postfix(NewMovement __instance, Portal.PortalTravelDetails details, bool? __result, PortalTraversalState __state)
        {
            // Only a true result, an unblocked travel, and the singleton local player are
            // reported.
            if (__result == true && !details.blocked && __instance == NewMovement.Instance)
            {
                // Opens a 1-second grace window before the claim is built.
                NativeTraversalAuthority.RecordLocalLaunch(1f);
                NativeTraversalAuthority.RecordPortalTraversal(__instance, details, __state.Root,
                    __instance.transform.position, __state.Camera,
                    __instance.cc != null && __instance.cc.cam != null ? __instance.cc.cam.transform.position : __instance.transform.position);
            }
        }
    }

    // A prefix captures the destination known to each native teleporter and
    // the public method returns after its normal native transform mutation.
    [HarmonyPatch(typeof(TeleportPlayer), nameof(TeleportPlayer.PerformTheTeleport), new Type[] { typeof(Transform) })]
    internal static class NativePlayerTeleportAuthorityPatch
    {
        // Records the target's position before the native teleport moves it.
        private static void Prefix(Transform target, out Vector3 __state)
        {
            __state = target != null ? target.position : Vector3.zero;
        }
        private static void Postfix(TeleportPlayer __instance, Transform target, Vector3 __state)
        {
            // Order matters only per role: RecordScripted acts on the host, Moved notifies on both
            // sides, and RecordTeleport sends only from a client.
            NativeTraversalAuthority.RecordScripted(__instance);
            NativeTraversalAuthority.Moved(__state, target);
            NativeTraversalAuthority.RecordTeleport(__instance, __state, target);
        }
    }
    [HarmonyPatch(typeof(TeleportFinalPit), "OnTriggerEnter")]
    internal static class NativePitTeleportAuthorityPatch
    {
        private static void Prefix(Collider other, out Vector3 __state)
        {
            // Captures the entering collider's transform position before the pit moves it.
            __state = other != null ? other.transform.position : Vector3.zero;
        }
        private static void Postfix(Collider other, Vector3 __state)
        {
            // Moved itself filters out non-player colliders and moves shorter than 1 unit.
            NativeTraversalAuthority.Moved(__state, other != null ? other.transform : null);
        }
    }
    [HarmonyPatch(typeof(JumpPad), "OnTriggerEnter")]
    internal static class NativeJumpPadAuthorityPatch
    {
        private static void Prefix(Collider other)
        {
            // GetComponentInParent lets a child collider of the player trigger the default
            // 2.5-second grace window.
            if (other != null && other.GetComponentInParent<NewMovement>() != null)
                NativeTraversalAuthority.RecordLocalLaunch();
        }
    }
    [HarmonyPatch(typeof(NewMovement), nameof(NewMovement.LaunchFromPoint))]
    internal static class NativeLaunchPointAuthorityPatch
    {
        /// <summary>
        /// Both launch entry points open the default 2.5-second grace window before the native
        /// launch runs.
        /// </summary>
        private static void Prefix() { NativeTraversalAuthority.RecordLocalLaunch(); }
    }
    [HarmonyPatch(typeof(NewMovement), nameof(NewMovement.LaunchFromPointAtSpeed))]
    internal static class NativeLaunchSpeedAuthorityPatch
    {
        private static void Prefix() { NativeTraversalAuthority.RecordLocalLaunch(); }
    }
}
