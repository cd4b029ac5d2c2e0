/*
 * Update runs every frame and, unless the local player is dead, connected and not leaving the
 * level, restores the camera and clears all spectator state. While dead it builds a list of
 * living, recently updated remote players sorted by id, picks a follow target by id (stepped with
 * bracket keys or SwitchTarget), and detaches the camera while freezing the body's rigidbody.
 * LateUpdate, which needs Update to have marked the HUD and target active that frame, then places
 * the detached camera behind the target. RestoreCamera undoes the detach and freeze with the
 * values DetachCamera saved. Respawn presses stay latched until ConsumeRespawnRequest reads them.
 */
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ULTRAKILL.Bloodlink.Players;

/// <summary>
/// Keeps a downed ULTRAKILL camera alive while following a living teammate. The
/// game's player and hands remain disabled/off-screen, but the viewpoint is no
/// longer welded to the dead body.
/// </summary>
internal sealed class SpectatorController
{
    /// <summary>
    /// Becomes true on the first dead frame Update sees, which stamps deathStartedAt for the co-op
    /// delay; every reset sets it back to false.
    /// </summary>
    private bool wasDead;
    private float deathStartedAt;
    /// <summary>
    /// Id of the followed teammate; when Update cannot find it among the living players it falls
    /// back to the lowest id.
    /// </summary>
    private uint followedPlayerId;
    /// <summary>
    /// The fields from here to cameraDetached are captured once by DetachCamera and put back by
    /// RestoreCamera; cameraDetached guards against capturing an already detached pose.
    /// </summary>
    private CameraController? detachedCameraController;
    private Transform? detachedCamera;
    private Transform? originalCameraParent;
    private Vector3 originalCameraLocalPosition;
    private Quaternion originalCameraLocalRotation;
    private bool originalControllerEnabled;
    private bool cameraDetached;
    /// <summary>
    /// Rigidbody of the dead body plus its kinematic and gravity flags from before freezing,
    /// restored by RestoreCamera.
    /// </summary>
    private Rigidbody? frozenBody;
    private bool bodyWasKinematic;
    private bool bodyUsedGravity;
    /// <summary>
    /// Reused every frame and rebuilt from scratch, then sorted by id so that stepping through
    /// teammates follows a stable order.
    /// </summary>
    private readonly List<PlayerSnapshot> livingPlayers = new(4);
    /// <summary>
    /// SmoothDamp state for the camera position; zeroed on detach, restore, target change and any
    /// snap so no old motion carries over.
    /// </summary>
    private Vector3 cameraVelocity;
    private bool respawnRequested;
    /// <summary>
    /// Pending number of places to step through the sorted teammate list; it is applied and reset
    /// to zero only when at least one living teammate exists.
    /// </summary>
    private int requestedTargetStep;
    /// <summary>
    /// Set when the followed id changes; LateUpdate then uses the target rotation and position
    /// directly instead of smoothing, and clears it.
    /// </summary>
    private bool snapToTarget;

    public string Status { get; private set; } = "Spectator";
    public bool IsActive { get; private set; }
    public bool ShowHud { get; private set; }
    public string FollowedPlayerName { get; private set; } = "";
    public ushort FollowedPlayerHealth { get; private set; }
    public int LivingTeammates => livingPlayers.Count;
    public bool ControlsEnabled { get; private set; }

    public void SwitchTarget(int step)
    {
        // Steps add up until the next Update with living teammates, so two calls of +1 move two
        // places along the list.
        requestedTargetStep += step;
    }

    /// <summary>Polls carefully; never subscribes ULTRAKILL's input callbacks.</summary>
    private static bool KeyPressed(Key key, KeyCode legacy)
    {
        // An unfocused window never reports presses, so keys typed into another application are
        // ignored.
        if (!Application.isFocused)
        {
            return false;
        }

        // The Input System keyboard is preferred when one exists.
        if (Keyboard.current != null)
        {
            return Keyboard.current[key].wasPressedThisFrame;
        }

        try
        {
            // Legacy Input Manager fallback; it throws InvalidOperationException when only the new
            // Input System is enabled, which is treated as no press.
            return Input.GetKeyDown(legacy);
        }
        catch (System.InvalidOperationException)
        {
            return false;
        }
    }

    public bool ConsumeRespawnRequest()
    {
        // Returns true at most once per latched press, so the caller respawns only once.
        if (!respawnRequested)
        {
            return false;
        }

        respawnRequested = false;
        return true;
    }

    public void PrepareForRespawn()
    {
        // Puts the camera and rigidbody back before the respawn and drops the target, so the next
        // death starts a fresh spectator session.
        RestoreCamera();
        wasDead = IsActive = ShowHud = false;
        followedPlayerId = 0;
        respawnRequested = false;
        requestedTargetStep = 0;
        FollowedPlayerName = "";
        FollowedPlayerHealth = 0;
    }

    public void Update(NewMovement? localPlayer, NetworkService? network)
    {
        // Any of these conditions ends spectating and clears all state; RestoreCamera still
        // unfreezes a body even if the camera was never detached.
        if (localPlayer == null || network == null || !network.IsConnected || !localPlayer.dead || LevelExitCoordinator.HasCommittedExit)
        {
            RestoreCamera();
            wasDead = false;
            IsActive = false;
            ShowHud = false;
            followedPlayerId = 0;
            respawnRequested = false;
            requestedTargetStep = 0;
            livingPlayers.Clear();
            FollowedPlayerName = "";
            FollowedPlayerHealth = 0;
            return;
        }

        if (!wasDead)
        {
            wasDead = true;
            deathStartedAt = Time.unscaledTime;
        }

        BloodlinkPlugin? plugin = BloodlinkPlugin.Instance;
        bool dedicatedRaid = plugin != null && plugin.SelectedGameMode == BloodlinkGameMode.DedicatedRaid;
        // A missing plugin allows controls; a UI input lock or a paused or frozen options menu
        // blocks the respawn and target keys.
        bool cursorControlsAllowed = plugin == null || !plugin.IsUiInputLocked;
        if (MonoSingleton<OptionsManager>.TryGetInstance(out OptionsManager? options) && options != null)
        {
            if (options.paused || options.frozen)
            {
                cursorControlsAllowed = false;
            }
        }

        ControlsEnabled = cursorControlsAllowed;

        // Co-op only: for the first 2.1 seconds of unscaled time after death the HUD stays hidden
        // and nothing is detached.
        if (plugin != null && plugin.SelectedGameMode == BloodlinkGameMode.CoOp && Time.unscaledTime - deathStartedAt < 2.1f)
        {
            ShowHud = false;
            Status = "ELIMINATED  /  spectator starts after the death sequence";
            return;
        }

        ShowHud = true;
        // The cursor is unlocked again every frame while the spectator HUD is shown.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        if (!dedicatedRaid && cursorControlsAllowed &&
            KeyPressed(Key.R, KeyCode.R))
        {
            respawnRequested = true;
        }

        // Dedicated raids never allow a manual respawn, so a request latched in any earlier way is
        // dropped too.
        if (dedicatedRaid)
        {
            respawnRequested = false;
        }

        // The game's death sequence object is hidden each frame it becomes active.
        if (localPlayer.deathSequence != null && localPlayer.deathSequence.gameObject.activeSelf)
        {
            localPlayer.deathSequence.gameObject.SetActive(false);
        }
        // The camera is detached even before a teammate is found, so the view leaves the body
        // while waiting.
        if (localPlayer.cc != null && localPlayer.cc.cam != null)
        {
            DetachCamera(localPlayer.cc);
        }

        // The eliminated local body is NOT a teammate. Freshness is required so
        // the spectator never locks onto a ghost after reconnects or crashes.
        livingPlayers.Clear();
        foreach (PlayerSnapshot player in network.Players.Values)
        {
            // A teammate must have no dead flag, health above zero and a snapshot no older than 3
            // seconds.
            if (player.PlayerId != network.LocalPlayerId && (player.MovementFlags & PlayerMovementFlags.Dead) == 0 && player.Health > 0 &&
                network.HasFreshPlayerSnapshot(player.PlayerId, 3f))
            {
                livingPlayers.Add(player);
            }
        }
        livingPlayers.Sort(ComparePlayerIds);

        // With no teammate LateUpdate does nothing, so the detached camera stays where it last
        // was; the pending step is kept.
        if (livingPlayers.Count == 0)
        {
            IsActive = false;
            FollowedPlayerName = "";
            FollowedPlayerHealth = 0;
            Status = dedicatedRaid ? "WAITING FOR CHECKPOINT / PARTY RESTART" : "NO LIVING TEAMMATE / R TO RESPAWN";
            return;
        }

        // Keeps the current target if it is still alive, otherwise starts from the lowest id.
        int targetIndex = livingPlayers.FindIndex(player => player.PlayerId == followedPlayerId);
        if (targetIndex < 0)
        {
            targetIndex = 0;
        }

        if (cursorControlsAllowed)
        {
            // Only one bracket key counts per frame, and the right one wins.
            if (KeyPressed(Key.RightBracket, KeyCode.RightBracket))
            {
                requestedTargetStep++;
            }
            else if (KeyPressed(Key.LeftBracket, KeyCode.LeftBracket))
            {
                requestedTargetStep--;
            }
        }

        // The double modulo wraps negative steps; with 3 teammates, index 0 and step -1, (0-1)%3
        // is -1, plus 3 is 2, so the last one is chosen; index 2 with step +4 gives 6%3 = 0.
        targetIndex = ((targetIndex + requestedTargetStep) % livingPlayers.Count + livingPlayers.Count) % livingPlayers.Count;
        requestedTargetStep = 0;
        PlayerSnapshot target = livingPlayers[targetIndex];
        // A new target clears the old motion so the camera jumps straight to it in LateUpdate.
        if (followedPlayerId != target.PlayerId)
        {
            cameraVelocity = Vector3.zero;
            snapToTarget = true;
        }

        followedPlayerId = target.PlayerId;
        IsActive = true;
        // A missing name falls back to "PLAYER " plus the id.
        FollowedPlayerName = target.PlayerName ?? "PLAYER " + target.PlayerId;
        FollowedPlayerHealth = target.Health;
        Status = "SPECTATING / " + FollowedPlayerName + " / " + target.Health + " HP" +
                 (dedicatedRaid ? " / WAIT FOR A CHECKPOINT" : " / R TO RESPAWN");

        CameraController? controller = localPlayer.cc;
        if (controller == null || controller.cam == null)
        {
            return;
        }

        // Returns at once when the camera is already detached, so calling it every frame is cheap.
        DetachCamera(controller);
    }

    private static int ComparePlayerIds(PlayerSnapshot left, PlayerSnapshot right)
    {
        // Ascending by PlayerId, so the lowest id comes first.
        return left.PlayerId.CompareTo(right.PlayerId);
    }

    /// <summary>
    /// Runs after ULTRAKILL's mouse-look chain. Because its camera and player body
    /// remain disconnected, this completely replaces the controller's offset write.
    /// </summary>
    public void LateUpdate(NewMovement? localPlayer, NetworkService? network)
    {
        // Runs only after Update has found a target and shown the HUD this frame.
        if (!ShowHud || !IsActive || localPlayer == null || network == null || !network.IsConnected || !localPlayer.dead)
        {
            return;
        }

        PlayerSnapshot? target = null;
        // The target is checked again with the same rules as Update; if it died or went stale
        // meanwhile, the camera is left untouched this frame.
        foreach (PlayerSnapshot player in network.Players.Values)
        {
            if (player.PlayerId == followedPlayerId &&
                (player.MovementFlags & PlayerMovementFlags.Dead) == 0 &&
                player.Health > 0 &&
                network.HasFreshPlayerSnapshot(player.PlayerId, 3f))
            {
                target = player;
                break;
            }
        }

        if (target == null || localPlayer.cc == null || localPlayer.cc.cam == null)
        {
            return;
        }

        Transform camera = localPlayer.cc.cam.transform;
        if (!cameraDetached)
        {
            DetachCamera(localPlayer.cc);
        }

        Vector3 runtimeLook = default;
        // The plugin's runtime pose for the target is preferred, with the snapshot position as
        // fallback.
        bool runtimeModelAvailable = BloodlinkPlugin.Instance != null &&
            BloodlinkPlugin.Instance.TryGetSpectatorPose(target.PlayerId, out runtimeLook);
        Vector3 lookOrigin = runtimeModelAvailable ? runtimeLook : target.Position;

        // 1 - exp(-rate * dt): frame-rate independent smoothing.
        float deltaTime = Time.unscaledDeltaTime;
        // Clamp hitches so a single long frame cannot take an oversized step.
        deltaTime = Mathf.Min(deltaTime, 0.05f);
        // The camera copies the teammate's view rotation; when smoothing, the slerp factor at 60
        // fps is about 0.148 (1 - e^-0.16) and at the 0.05 clamp about 0.393.
        Quaternion desiredRotation = target.ViewRotation;
        Quaternion smoothedRotation = snapToTarget
            ? desiredRotation
            : Quaternion.Slerp(camera.rotation, desiredRotation, 1f - Mathf.Exp(-10.0f * deltaTime));

        // The focus point sits 0.65 units above the look origin, and the camera is placed up to
        // 3.25 units behind it, against the smoothed view direction.
        float eyeHeight = 0.65f;
        Vector3 focus = lookOrigin + Vector3.up * eyeHeight;
        Vector3 behind = -(smoothedRotation * Vector3.forward);
        float followDistance = 3.25f;
        // Pull the camera in front of world geometry; players and enemies are ignored.
        RaycastHit[] obstacles = Physics.SphereCastAll(focus, 0.18f, behind, followDistance, ~(1 << 2), QueryTriggerInteraction.Ignore);
        // The mask skips layer 2, Unity's Ignore Raycast layer; each other hit shortens the
        // distance to 0.15 before the hit but never below 0.25, so a hit at 1.0 gives 0.85 and one
        // at 0.3 gives 0.25.
        foreach (RaycastHit obstacle in obstacles)
        {
            if (obstacle.collider == null ||
                obstacle.collider.GetComponentInParent<NewMovement>() != null ||
                obstacle.collider.GetComponentInParent<RemotePlayerVisual>() != null ||
                obstacle.collider.GetComponentInParent<EnemyIdentifier>() != null)
            {
                continue;
            }
            followDistance = Mathf.Min(followDistance, Mathf.Max(0.25f, obstacle.distance - 0.15f));
        }
        Vector3 desiredPosition = focus + behind * followDistance;

        // Target switches must not inherit velocity from the previous teammate
        // (that makes the camera seem to accelerate across the scene). Same-target
        // clip-distance changes stay on the normal dampened path.
        if (snapToTarget || (camera.position - desiredPosition).sqrMagnitude > 625f)
        {
            // A snap is also forced when the camera is more than 25 units away (625 is 25
            // squared), so a far teleport is not slowly chased.
            camera.position = desiredPosition;
            cameraVelocity = Vector3.zero;
            snapToTarget = false;
        }
        else
        {
            // Smooth time 0.13 s and top speed 120 units/s, driven by the clamped unscaled delta,
            // so it keeps moving even when the time scale is zero.
            camera.position = Vector3.SmoothDamp(
                camera.position,
                desiredPosition,
                ref cameraVelocity,
                0.13f,
                120f,
                deltaTime);
        }
        // The rotation is written after the position so both come from the same smoothed value.
        camera.rotation = smoothedRotation;
    }

    private void DetachCamera(CameraController controller)
    {
        // The guard means a second call never overwrites the original pose with an already
        // detached one.
        if (cameraDetached || controller == null || controller.cam == null)
        {
            return;
        }

        detachedCameraController = controller;
        // The controller's enabled state is saved so RestoreCamera sets it back as it was, not
        // simply to true.
        originalControllerEnabled = controller.enabled;
        detachedCamera = controller.cam.transform;
        originalCameraParent = detachedCamera.parent;
        originalCameraLocalPosition = detachedCamera.localPosition;
        originalCameraLocalRotation = detachedCamera.localRotation;

        // ULTRAKILL keeps reparenting the camera rig to the player's hips every
        // movement update. Disabling this component makes our detached camera
        // stay authoritative while the actual player object remains inert.
        controller.enabled = false;

        // ULTRAKILL's death flow can still run gravity/velocity impulses after the
        // camera is parented away. Freeze the dead local character (not the camera)
        // so the spectator viewpoint cannot fall, ride an old velocity vector, or
        // slowly drift away even if hip reparenting is lost after reconnect or death.
        NewMovement? movement = controller.GetComponentInParent<NewMovement>();
        // Falls back to the singleton player when the controller is not under a NewMovement.
        if (movement == null)
        {
            movement = MonoSingleton<NewMovement>.Instance;
        }
        // Velocities are cleared only while the body is still dynamic; it is then made kinematic
        // with gravity off.
        if (movement != null && movement.rb != null)
        {
            frozenBody = movement.rb;
            bodyWasKinematic = frozenBody.isKinematic;
            bodyUsedGravity = frozenBody.useGravity;
            if (!frozenBody.isKinematic)
            {
                frozenBody.velocity = Vector3.zero;
                frozenBody.angularVelocity = Vector3.zero;
            }

            frozenBody.isKinematic = true;
            frozenBody.useGravity = false;
        }

        cameraVelocity = Vector3.zero;
        // worldPositionStays true keeps the camera exactly where it was on the frame it leaves the
        // rig.
        detachedCamera.SetParent(null, true);
        cameraDetached = true;
    }

    private void RestoreCamera()
    {
        // The body is unfrozen on its own, even when no camera was detached.
        if (frozenBody != null)
        {
            frozenBody.isKinematic = bodyWasKinematic;
            frozenBody.useGravity = bodyUsedGravity;
            frozenBody = null;
        }

        if (!cameraDetached)
        {
            return;
        }

        if (detachedCamera != null)
        {
            // Reparenting with worldPositionStays false and then writing the saved local pose
            // returns the camera to its exact offset in the rig.
            detachedCamera.SetParent(originalCameraParent, false);
            detachedCamera.localPosition = originalCameraLocalPosition;
            detachedCamera.localRotation = originalCameraLocalRotation;
        }
        if (detachedCameraController != null)
        {
            detachedCameraController.enabled = originalControllerEnabled;
        }

        // Dropping the references lets the next death capture a fresh pose.
        detachedCameraController = null;
        detachedCamera = null;
        originalCameraParent = null;
        cameraDetached = false;
        cameraVelocity = Vector3.zero;
    }
}
