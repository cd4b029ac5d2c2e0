/*
 * Turns the camera of a dead local player into a spectator view of a remote teammate while
 * connected. Update runs each frame: after a 2.1 second death delay it gathers eligible remote
 * players in id order, handles the bracket keys for switching and R for a respawn request, and
 * detaches the camera. LateUpdate then places the detached camera behind the followed player,
 * pulled in by a sphere cast against world geometry. A frame where the player is alive, missing or
 * disconnected restores the camera parent, controller and rigidbody state saved by DetachCamera.
 * The caller polls ConsumeRespawnRequest and calls PrepareForRespawn before reviving.
 */
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Players
{
    internal sealed class SpectatorController
    {
        /// <summary>
        /// Tracks the start of a death so deathStartedAt is set once per death.
        /// </summary>
        private bool wasDead;
        private float deathStartedAt;
        /// <summary>
        /// Zero means no player is followed; Update then falls back to the first player in id
        /// order.
        /// </summary>
        private uint followedPlayerId;
        private CameraController detachedCameraController;
        private Transform detachedCamera;
        /// <summary>
        /// Reused every frame instead of allocating, and cleared before each refill.
        /// </summary>
        private readonly List<PlayerSnapshot> livingPlayers = new List<PlayerSnapshot>(4);
        /// <summary>
        /// Saved by DetachCamera so RestoreCamera can put the camera and its controller back as
        /// they were.
        /// </summary>
        private Transform originalCameraParent;
        private Vector3 originalCameraLocalPosition;
        private Quaternion originalCameraLocalRotation;
        private bool originalControllerEnabled;
        private bool cameraDetached;
        /// <summary>
        /// Rigidbody frozen while spectating, with its original kinematic and gravity settings kept
        /// beside it.
        /// </summary>
        private Rigidbody frozenBody;
        private bool bodyWasKinematic;
        private bool bodyUsedGravity;
        /// <summary>
        /// SmoothDamp state; reset when the target or the detachment changes so old momentum does
        /// not carry over.
        /// </summary>
        private Vector3 cameraVelocity;
        private bool respawnRequested;

        public bool IsActive { get; private set; }
        public bool ShowHud { get; private set; }
        public string Status { get; private set; } = "Spectator";

        /// <summary>
        /// Returns true at most once per request, clearing the flag as it reads it.
        /// </summary>
        public bool ConsumeRespawnRequest()
        {
            if (!respawnRequested) return false;
            respawnRequested = false;
            return true;
        }

        /// <summary>
        /// Same reset as the inactive branch of Update, but Status keeps its last text.
        /// </summary>
        public void PrepareForRespawn()
        {
            RestoreCamera();
            wasDead = false;
            IsActive = ShowHud = false;
            followedPlayerId = 0;
            respawnRequested = false;
        }

        public void Update(NewMovement localPlayer, NetworkService network)
        {
            // Any of these conditions ends spectating at once and undoes the camera and rigidbody
            // changes.
            if (localPlayer == null || network == null || !network.IsConnected || !localPlayer.dead)
            {
                RestoreCamera();
                wasDead = false;
                IsActive = false;
                ShowHud = false;
                followedPlayerId = 0;
                respawnRequested = false;
                return;
            }

            if (!wasDead)
            {
                wasDead = true;
                deathStartedAt = Time.unscaledTime;
            }

            // For the first 2.1 seconds of unscaled time after death nothing is shown or moved,
            // leaving the death sequence to play.
            if (Time.unscaledTime - deathStartedAt < 2.1f)
            {
                ShowHud = false;
                Status = "ELIMINATED  /  spectator starts after the death sequence";
                return;
            }

            ShowHud = true;
            if (Input.GetKeyDown(KeyCode.R)) respawnRequested = true;
            // Hides the death sequence object once spectating starts.
            if (localPlayer.deathSequence != null && localPlayer.deathSequence.gameObject.activeSelf)
                localPlayer.deathSequence.gameObject.SetActive(false);
            livingPlayers.Clear();
            foreach (PlayerSnapshot player in network.Players.Values)
            {
                // Candidates exclude the local player and players with bit 4 of MovementFlags set,
                // and need a snapshot that HasFreshPlayerSnapshot accepts with 3f.
                if (player.PlayerId != network.LocalPlayerId && (player.MovementFlags & 4) == 0 &&
                    network.HasFreshPlayerSnapshot(player.PlayerId, 3f))
                    livingPlayers.Add(player);
            }

            // Sorting by id keeps the bracket cycling order stable regardless of how the players
            // dictionary enumerates.
            livingPlayers.Sort(ComparePlayerIds);
            if (livingPlayers.Count == 0)
            {
                IsActive = false;
                Status = "WAITING  /  no fresh living teammate snapshot";
                return;
            }

            // If the followed player dropped out, the selection falls back to index 0.
            int selectedIndex = livingPlayers.FindIndex(player => player.PlayerId == followedPlayerId);
            if (selectedIndex < 0) selectedIndex = 0;
            // Cycling wraps both ways; adding Count before subtracting keeps the left step
            // non-negative, e.g. with 3 players index 0 goes to (0 + 3 - 1) % 3 = 2.
            if (Input.GetKeyDown(KeyCode.RightBracket))
                selectedIndex = (selectedIndex + 1) % livingPlayers.Count;
            else if (Input.GetKeyDown(KeyCode.LeftBracket))
                selectedIndex = (selectedIndex + livingPlayers.Count - 1) % livingPlayers.Count;

            PlayerSnapshot target = livingPlayers[selectedIndex];
            // A new target restarts camera smoothing from rest.
            if (followedPlayerId != target.PlayerId) cameraVelocity = Vector3.zero;
            followedPlayerId = target.PlayerId;
            IsActive = true;
            Status = "SPECTATING  /  " + target.PlayerName + "  /  [ and ] switch  /  R respawn  /  " +
                target.Health + " HP";

            CameraController controller = localPlayer.cc;
            Transform camera = controller == null ? null : controller.cam == null ? null : controller.cam.transform;
            // Without a camera controller and camera, spectating stays active but the camera is
            // left attached.
            if (controller == null || camera == null) return;
            DetachCamera(controller);
        }

        private static int ComparePlayerIds(PlayerSnapshot left, PlayerSnapshot right)
        {
            return left.PlayerId.CompareTo(right.PlayerId);
        }

        public void LateUpdate(NewMovement localPlayer, NetworkService network)
        {
            // Runs only while Update has a target and the HUD is up, and searches again in case
            // the followed player vanished since Update.
            if (!ShowHud || !IsActive || localPlayer == null || network == null || !network.IsConnected || !localPlayer.dead)
                return;
            PlayerSnapshot target = null;
            foreach (PlayerSnapshot player in network.Players.Values)
            {
                if (player.PlayerId == followedPlayerId && (player.MovementFlags & 4) == 0 &&
                    network.HasFreshPlayerSnapshot(player.PlayerId, 3f))
                {
                    target = player;
                    break;
                }
            }

            if (target == null || localPlayer.cc == null || localPlayer.cc.cam == null) return;
            Transform camera = localPlayer.cc.cam.transform;
            // Detaches here as well in case Update returned before reaching DetachCamera.
            if (!cameraDetached) DetachCamera(localPlayer.cc);

            Vector3 worldTargetBody = target.Position;
            // When the plugin instance exists, the pose it writes to the out argument is used in
            // place of the snapshot position.
            if (BloodlinkPlugin.Instance != null)
                BloodlinkPlugin.Instance.TryGetSpectatorPose(target.PlayerId, out worldTargetBody);
            // Capping the step at 0.05 s keeps a long frame from snapping the camera; 1 - exp(-10
            // * dt) is frame-rate independent smoothing, about 0.39 of the way at 0.05 s.
            float deltaTime = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            Quaternion targetRotation = Quaternion.Slerp(camera.rotation, target.ViewRotation,
                1f - Mathf.Exp(-10f * deltaTime));

            // Orbit point 0.65 above the body, with the camera up to 3.25 units behind it along
            // the smoothed view direction.
            Vector3 pivot = worldTargetBody + Vector3.up * 0.65f;
            Vector3 direction = -(targetRotation * Vector3.forward);
            float distance = 3.25f;
            // Layer 2, Unity's Ignore Raycast layer, is left out of the mask, and triggers are
            // ignored.
            RaycastHit[] cameraHits = Physics.SphereCastAll(pivot, 0.18f, direction, distance,
                ~(1 << 2), QueryTriggerInteraction.Ignore);
            for (int hitIndex = 0; hitIndex < cameraHits.Length; hitIndex++)
            {
                RaycastHit hit = cameraHits[hitIndex];
                // Hits on the local player, remote player visuals and enemies do not pull the
                // camera in.
                if (hit.collider == null || hit.collider.GetComponentInParent<NewMovement>() != null ||
                    hit.collider.GetComponentInParent<RemotePlayerVisual>() != null ||
                    hit.collider.GetComponentInParent<EnemyIdentifier>() != null)
                    continue;
                // Each remaining hit shortens the distance to 0.15 before the hit, never below
                // 0.25; a hit at 1.0 gives 0.85, one at 0.3 gives 0.25.
                distance = Mathf.Min(distance, Mathf.Max(0.25f, hit.distance - 0.15f));
            }
            // SmoothDamp with smooth time 0.13 s and speed cap 120 moves the position, while the
            // rotation, already smoothed above, is applied directly.
            camera.position = Vector3.SmoothDamp(camera.position, pivot + direction * distance,
                ref cameraVelocity, 0.13f, 120f, deltaTime);
            camera.rotation = targetRotation;
        }

        private void DetachCamera(CameraController controller)
        {
            // Once detached, later calls do nothing until RestoreCamera clears cameraDetached.
            if (cameraDetached || controller == null || controller.cam == null) return;
            detachedCameraController = controller;
            originalControllerEnabled = controller.enabled;
            detachedCamera = controller.cam.transform;
            originalCameraParent = detachedCamera.parent;
            originalCameraLocalPosition = detachedCamera.localPosition;
            originalCameraLocalRotation = detachedCamera.localRotation;
            // Disabling the controller stops it from driving the camera while detached.
            controller.enabled = false;

            NewMovement movement = controller.GetComponentInParent<NewMovement>();
            // Falls back to the NewMovement singleton when no NewMovement sits above the
            // controller.
            if (movement == null) movement = MonoSingleton<NewMovement>.Instance;
            if (movement != null && movement.rb != null)
            {
                frozenBody = movement.rb;
                bodyWasKinematic = frozenBody.isKinematic;
                bodyUsedGravity = frozenBody.useGravity;
                // Velocities are cleared only while the body is still dynamic, then it is made
                // kinematic without gravity so the body stays put.
                if (!frozenBody.isKinematic)
                {
                    frozenBody.velocity = Vector3.zero;
                    frozenBody.angularVelocity = Vector3.zero;
                }
                frozenBody.isKinematic = true;
                frozenBody.useGravity = false;
            }

            cameraVelocity = Vector3.zero;
            // Passing true keeps the world pose, so smoothing starts from where the camera already
            // was.
            detachedCamera.SetParent(null, true);
            cameraDetached = true;
        }

        private void RestoreCamera()
        {
            // Runs even when the camera was never detached, releasing any frozen body first.
            if (frozenBody != null)
            {
                frozenBody.isKinematic = bodyWasKinematic;
                frozenBody.useGravity = bodyUsedGravity;
                frozenBody = null;
            }
            if (!cameraDetached) return;

            if (detachedCamera != null)
            {
                // Passing false reparents without keeping the world pose, after which the saved
                // local pose is reapplied.
                detachedCamera.SetParent(originalCameraParent, false);
                detachedCamera.localPosition = originalCameraLocalPosition;
                detachedCamera.localRotation = originalCameraLocalRotation;
            }
            if (detachedCameraController != null)
                detachedCameraController.enabled = originalControllerEnabled;
            detachedCameraController = null;
            detachedCamera = null;
            originalCameraParent = null;
            cameraDetached = false;
            cameraVelocity = Vector3.zero;
        }
    }
}
