/*
 * Builds a remote player's avatar from a clone of the local player-animation model and drives it
 * from network snapshots. The clone keeps its hierarchy, renderers and animators, while its
 * scripts, colliders, cameras, audio and physics are disabled or removed. Push stores each
 * snapshot in a short buffer and updates the nameplate, held weapon and colors. LateUpdate then
 * shows the buffered motion 100 ms behind arrival and passes the chosen state to Animate. Event
 * methods play weapon fire, animation triggers and cosmetic projectiles, and ApplyReplaySnapshot
 * stops LateUpdate and steps the animators by hand on each call.
 */
using System.Collections.Generic;
using System.Text;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.UI;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;

namespace ULTRAKILL.Bloodlink.Players;

/// <summary>
/// Snapshot-driven V1 remote avatar. The full ULTRAKILL player component is stripped, while
/// its humanoid Animator/model bundle remains so the normal synchronized ULTRAKILL clips play.
/// </summary>
public sealed class RemotePlayerVisual : MonoBehaviour
{
    /// <summary>
    /// Snapshots in arrival order, each stamped with its unscaled receive time. Push keeps only the
    /// 12 newest, and LateUpdate searches it for the frames on either side of the render time.
    /// </summary>
    private readonly List<TimedSnapshot> buffer = new(8);
    private readonly List<Animator> animators = new();
    /// <summary>
    /// For each animator, the set of ParameterKey values of its controller parameters.
    /// CacheAnimatorParameters fills it and HasParameter reads it before every Set call.
    /// </summary>
    private readonly Dictionary<Animator, HashSet<int>> animatorParameterHashes = new();
    /// <summary>
    /// Cosmetic projectiles still alive for this player. The lists enforce per-kind caps of 8
    /// coins, 40 nails and 12 rockets by destroying the oldest entry first.
    /// </summary>
    private readonly List<GameObject> remoteCoinInstances = new();
    private readonly List<GameObject> remoteNailInstances = new();
    private readonly List<GameObject> remoteRocketInstances = new();
    private Renderer[] visualRenderers;
    /// <summary>
    /// One property block for each entry of visualRenderers, at the same index, reused on every
    /// color change.
    /// </summary>
    private MaterialPropertyBlock[] appearanceBlocks;
    private byte lastGlowIntensity;
    /// <summary>
    /// Weapon objects inside the clone, at the same indices as the template's arrays. The index is
    /// the weapon slot minus one, and an entry is null where no matching path was found.
    /// </summary>
    private GameObject[] baseWeapons;
    private GameObject[] alternateWeapons;
    private Transform modelRoot;
    private Quaternion modelBaseLocalRotation = Quaternion.identity;
    private Transform remoteHead;
    private Transform remoteRightArm;
    private Transform remoteChest;
    /// <summary>
    /// Starts at -1 so the first Animate call always runs the dead/alive transition branch; after
    /// that it holds 0 or 1.
    /// </summary>
    private int lastDeadState = -1;
    /// <summary>
    /// Health from the previous Push. It starts at -1 so the first snapshot never spawns blood.
    /// </summary>
    private int lastVisualHealth = -1;
    private float landingLayerWeight;
    private TextMesh nameplate;
    private TextMesh nameplateShadow;
    private uint lastReceivedTick;
    private bool hasReceivedSnapshot;
    /// <summary>
    /// Stays byte.MaxValue only until the first SetWeapon; hasWeaponState is what marks that first
    /// call.
    /// </summary>
    private byte lastWeaponSlot = byte.MaxValue;
    private byte lastWeaponVariation = byte.MaxValue;
    private bool lastWeaponAlternate;
    private Transform recoilingWeapon;
    private Vector3 weaponRestPosition;
    private Quaternion weaponRestRotation;
    private float recoilUntil;
    /// <summary>
    /// Unscaled time until which Push spawns no blood of its own; set by MarkAuthoritativeBlood.
    /// </summary>
    private float authoritativeBloodUntil;
    private bool lastVisualDead;
    private float deathStartedAt;
    /// <summary>
    /// Local position of the model root while standing. It is restored on revival and is the base
    /// from which the death pose sinks.
    /// </summary>
    private Vector3 standingModelPosition;
    private bool deathPoseActive;
    private float nextAnimatorDiagnosticAt;
    private bool hasWeaponState;
    /// <summary>
    /// Horizontal velocity estimated from the position change between consecutive snapshots.
    /// Animate uses it when the snapshot's own velocity is close to zero.
    /// </summary>
    private Vector3 sampledPlanarVelocity;
    /// <summary>
    /// The uint.MaxValue start values make the first ApplyAppearance call always apply colors.
    /// </summary>
    private uint lastPrimaryColor = uint.MaxValue;
    private uint lastSecondaryColor = uint.MaxValue;
    private uint lastLightColor = uint.MaxValue;
    /// <summary>
    /// While false, Apply snaps straight to the next position instead of blending from the current
    /// root position.
    /// </summary>
    private bool hasRenderedPosition;
    /// <summary>
    /// Set by ApplyReplaySnapshot, and nothing in this class clears it. While set, LateUpdate does
    /// nothing, and Push and PlayWeaponFire skip blood, muzzle and trace effects.
    /// </summary>
    private bool replayPresentation;

    public uint PlayerId { get; private set; }

    /// <summary>
    /// True when at least one enabled, active renderer has a mesh, either as a skinned renderer's
    /// shared mesh or through a MeshFilter on the same object. A renderer that fails both checks is
    /// skipped and the search continues.
    /// </summary>
    internal bool HasRenderableModel
    {
        get
        {
            if (visualRenderers == null || visualRenderers.Length == 0) return false;
            for (int i = 0; i < visualRenderers.Length; i++)
            {
                Renderer renderer = visualRenderers[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null) return true;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Passes a null source root, so the clone keeps the template's own local position and local
    /// scale.
    /// </summary>
    public static RemotePlayerVisual Create(PlayerAnimations template, uint playerId, string playerName)
    {
        return Create(template, null, playerId, playerName);
    }

    /// <summary>
    /// The clone is created under an inactive holder, so none of the template's components start
    /// running before they are disabled. MonoBehaviours are destroyed before the holder is
    /// activated, and the animators are rebound afterwards. The nameplate and its shadow are plain
    /// children of the new root.
    /// </summary>
    public static RemotePlayerVisual Create(PlayerAnimations template, Transform sourcePlayerRoot, uint playerId, string playerName)
    {
        GameObject root = new("Bloodlink Remote Player " + playerId);
        RemotePlayerVisual visual = root.AddComponent<RemotePlayerVisual>();
        visual.PlayerId = playerId;

        GameObject cloneRoot = new("Remote V1 Runtime Model");
        cloneRoot.transform.SetParent(root.transform, false);
        cloneRoot.SetActive(false);
        // Instantiating under the inactive holder leaves the copy inactive in the hierarchy.
        GameObject clone = Instantiate(template.gameObject, cloneRoot.transform, false);
        clone.name = "Remote V1 Rig";
        // With a source root, the clone keeps the template's offset from that root. For example, a
        // template 1.5 units above the player root gives the clone localPosition (0, 1.5, 0).
        clone.transform.localPosition = sourcePlayerRoot != null
            ? sourcePlayerRoot.InverseTransformPoint(template.transform.position)
            : template.transform.localPosition;
        clone.transform.localRotation = Quaternion.identity;
        clone.transform.localScale = GetRelativeScale(template.transform, sourcePlayerRoot);

        // Animators stay enabled with root motion off, and they animate off-screen on unscaled
        // time, so a zero time scale does not freeze them. Every other Behaviour is disabled.
        foreach (Behaviour behaviour in clone.GetComponentsInChildren<Behaviour>(true))
        {
            if (behaviour is Animator animator)
            {
                behaviour.enabled = true;
                animator.applyRootMotion = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.updateMode = AnimatorUpdateMode.UnscaledTime;
                if (!visual.animators.Contains(animator)) visual.animators.Add(animator);
            }
            else behaviour.enabled = false;
        }
        foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        foreach (Rigidbody body in clone.GetComponentsInChildren<Rigidbody>(true))
        {
            body.isKinematic = true;
            body.useGravity = false;
        }
        foreach (Camera camera in clone.GetComponentsInChildren<Camera>(true)) camera.enabled = false;
        foreach (AudioSource source in clone.GetComponentsInChildren<AudioSource>(true))
        {
            source.Stop();
            source.enabled = false;
        }

        // The standing position is captured after the local position set above, so the death pose
        // and revival use the same base.
        visual.modelRoot = clone.transform;
        visual.standingModelPosition = clone.transform.localPosition;
        visual.modelBaseLocalRotation = Quaternion.identity;
        // Every renderer is forced on and moved to layer 0. Skinned renderers update when
        // off-screen, so their bounds follow the animated pose.
        foreach (Renderer renderer in cloneRoot.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = true;
            renderer.gameObject.layer = 0;
            if (renderer is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
        }
        visual.visualRenderers = cloneRoot.GetComponentsInChildren<Renderer>(true);
        visual.appearanceBlocks = new MaterialPropertyBlock[visual.visualRenderers.Length];
        for (int materialIndex = 0; materialIndex < visual.appearanceBlocks.Length; materialIndex++)
            visual.appearanceBlocks[materialIndex] = new MaterialPropertyBlock();
        // The template's weapon references point at the original objects, so each one is found
        // again in the clone by its hierarchy path.
        visual.baseWeapons = RemapWeapons(template.weapons, template.transform, clone.transform);
        visual.alternateWeapons = RemapWeapons(template.altweapons, template.transform, clone.transform);
        PlayerAnimations remoteAnimations = clone.GetComponent<PlayerAnimations>();
        // Bone references are read here, before the loop below destroys the cloned
        // PlayerAnimations component along with the other MonoBehaviours.
        visual.remoteHead = remoteAnimations != null ? remoteAnimations.head : null;
        visual.remoteRightArm = remoteAnimations != null ? remoteAnimations.rightArm : null;
        visual.remoteChest = remoteAnimations != null ? remoteAnimations.chest : null;

        // Snapshot builds can contain AI readers/audio services. Keep only inert models,
        // hierarchy, renderers and animators; no cloned component logic may execute.
        foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            Object.DestroyImmediate(behaviour);
        cloneRoot.SetActive(true);
        clone.SetActive(true);
        // Settings are applied again after activation and Rebind. Parameters are cached last so
        // they come from the bound controller.
        foreach (Animator animator in visual.animators)
        {
            animator.Rebind();
            animator.enabled = true;
            animator.applyRootMotion = false;
            animator.speed = 1f;
            animator.updateMode = AnimatorUpdateMode.UnscaledTime;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Updating from the bind-pose state establishes the first frame cleanly.
            animator.Update(0f);
            visual.CacheAnimatorParameters(animator);
        }
        // Diagnostics only: one log line per animator giving its controller, avatar and parameter
        // list; no state changes.
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (plugin != null)
        {
            foreach (Animator animator in visual.animators)
            {
                string controllerName = animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "<none>";
                string avatarName = animator.avatar != null ? animator.avatar.name : "<none>";
                plugin.LogRemoteAnimatorDiagnostics("Remote V1 animator initialized for player " + playerId +
                    ": controller=" + controllerName + ", avatar=" + avatarName +
                    ", parameters=" + GetAnimatorParameterSummary(animator) + ", enabled=" + animator.isActiveAndEnabled + ".");
            }
        }

        // The label sits 2.1 units above the root. Its shadow is 0.005 further along local z with
        // sortingOrder 99, one below the label's 100.
        GameObject label = new("Remote Player Name", typeof(TextMesh));
        label.transform.SetParent(root.transform, false);
        label.transform.localPosition = new Vector3(0f, 2.1f, 0f);
        visual.nameplate = label.GetComponent<TextMesh>();
        // A null name becomes "Player " followed by the id.
        visual.nameplate.text = playerName ?? "Player " + playerId;
        visual.nameplate.fontSize = 64;
        label.AddComponent<TeammateAvatar>();
        visual.nameplate.characterSize = 0.055f;
        visual.nameplate.anchor = TextAnchor.MiddleCenter;
        visual.nameplate.alignment = TextAlignment.Center;
        visual.nameplate.color = new Color(0.25f, 0.95f, 1f, 1f);
        // Uses the plugin's native HUD font when available, otherwise Unity's built-in Arial.
        visual.nameplate.font = (plugin != null ? plugin.NativeHudFont : null) ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
        label.GetComponent<MeshRenderer>().sortingOrder = 100;
        GameObject shadow = new("Remote Player Name Shadow", typeof(TextMesh));
        shadow.transform.SetParent(root.transform, false);
        shadow.transform.localPosition = new Vector3(0f, 2.1f, 0.005f);
        visual.nameplateShadow = shadow.GetComponent<TextMesh>();
        visual.nameplateShadow.font = visual.nameplate.font;
        visual.nameplateShadow.fontSize = visual.nameplate.fontSize;
        visual.nameplateShadow.characterSize = visual.nameplate.characterSize;
        visual.nameplateShadow.anchor = TextAnchor.MiddleCenter;
        visual.nameplateShadow.alignment = TextAlignment.Center;
        visual.nameplateShadow.color = new Color(0f, 0f, 0f, 0.92f);
        shadow.GetComponent<MeshRenderer>().sortingOrder = 99;
        visual.nameplateShadow.text = visual.nameplate.text;
        return visual;
    }

    /// <summary>
    /// Divides the template's world scale by the root's world scale on each axis, giving the
    /// template's size relative to the player root. An axis where the root scale is near zero keeps
    /// the raw world value. For example, source (2,2,2) with root (2,1,0) gives (1,2,2).
    /// </summary>
    private static Vector3 GetRelativeScale(Transform source, Transform sourceRoot)
    {
        if (sourceRoot == null) return source.localScale;
        Vector3 sourceScale = source.lossyScale;
        Vector3 rootScale = sourceRoot.lossyScale;
        return new Vector3(
            Mathf.Abs(rootScale.x) > 0.0001f ? sourceScale.x / rootScale.x : sourceScale.x,
            Mathf.Abs(rootScale.y) > 0.0001f ? sourceScale.y / rootScale.y : sourceScale.y,
            Mathf.Abs(rootScale.z) > 0.0001f ? sourceScale.z / rootScale.z : sourceScale.z);
    }

    /// <summary>
    /// Returns null when the source is null, lies outside sourceRoot, or is sourceRoot itself,
    /// since each of these gives an empty path.
    /// </summary>
    private static Transform RemapTransform(Transform source, Transform sourceRoot, Transform cloneRoot)
    {
        if (source == null) return null;
        string path = GetRelativePath(source, sourceRoot);
        return string.IsNullOrEmpty(path) ? null : cloneRoot.Find(path);
    }

    /// <summary>
    /// Keeps the source length and indices. A null entry, an object outside the root, or a path the
    /// clone lacks gives null at that index. A null source array gives an empty array rather than
    /// null.
    /// </summary>
    private static GameObject[] RemapWeapons(GameObject[] source, Transform sourceRoot, Transform cloneRoot)
    {
        if (source == null) return System.Array.Empty<GameObject>();
        GameObject[] mapped = new GameObject[source.Length];
        for (int i = 0; i < source.Length; i++)
        {
            if (source[i] == null) continue;
            string path = GetRelativePath(source[i].transform, sourceRoot);
            Transform target = string.IsNullOrEmpty(path) ? null : cloneRoot.Find(path);
            mapped[i] = target != null ? target.gameObject : null;
        }
        return mapped;
    }

    /// <summary>
    /// Walks up from target, putting each name in front of the list, and joins the names root-first
    /// for Transform.Find. For example, root/Arm/Gun gives "Arm/Gun". The result is empty when root
    /// is not an ancestor (the walk reaches null) or when target is root.
    /// </summary>
    private static string GetRelativePath(Transform target, Transform root)
    {
        List<string> names = new();
        Transform current = target;
        for (; current != null && current != root; current = current.parent)
            names.Insert(0, current.name);
        return current != root ? string.Empty : string.Join("/", names.ToArray());
    }

    /// <summary>
    /// Clears the buffer and snaps the root to the snapshot's position and yaw, so nothing blends
    /// from the live pose. Push then updates the nameplate, weapon and colors with blood
    /// suppressed, and Animate writes the animator parameters.
    /// </summary>
    internal void ApplyReplaySnapshot(PlayerSnapshot state, bool seek, float speed, float animationDelta = 0f)
    {
        replayPresentation = true;
        buffer.Clear();
        transform.SetPositionAndRotation(state.Position, Quaternion.Euler(0f, state.Rotation.eulerAngles.y, 0f));
        hasRenderedPosition = false;
        Push(state);
        Animate(state);
        // Animators are disabled so Unity does not advance them itself. Each call steps them once,
        // by animationDelta or by 0 while seeking or paused, which re-evaluates the pose without
        // moving time on.
        foreach (Animator animator in animators)
        {
            if (animator == null) continue;
            animator.enabled = false;
            animator.speed = 1f;
            animator.Update(seek || speed <= 0f ? 0f : Mathf.Max(0f, animationDelta));
        }
    }

    public void Push(PlayerSnapshot state)
    {
        if (state == null) return;
        // Zero health counts as death here, even if the Dead flag is not set.
        bool newDeathState = state.Health == 0 || (state.MovementFlags & PlayerMovementFlags.Dead) != 0;
        // Blood needs a health drop from a previously alive state after the first snapshot,
        // outside replay and outside the authoritative window. It appears half a unit above the
        // snapshot position, aimed opposite the root's facing. The comparison must happen before
        // lastVisualHealth is overwritten.
        if (!replayPresentation && lastVisualHealth >= 0 && !lastVisualDead && state.Health < lastVisualHealth &&
            Time.unscaledTime >= authoritativeBloodUntil)
            PlayerBloodEffects.Spawn(state.Position + Vector3.up * 0.5f, -transform.forward);
        lastVisualHealth = state.Health;
        lastVisualDead = newDeathState;
        // A repeated tick is not buffered again, but the nameplate, weapon and color updates below
        // still run for it.
        if (!hasReceivedSnapshot || state.Tick != lastReceivedTick)
        {
            // Derive a planar velocity from adjacent samples; implausible intervals or speeds
            // leave the previous sampled velocity in place.
            if (buffer.Count > 0)
            {
                TimedSnapshot previousSample = buffer[buffer.Count - 1];
                float sampleSeconds = Time.unscaledTime - previousSample.ReceivedAt;
                // Example: a move of 0.5 units over 0.05 s gives 10 units per second, kept only if
                // it is below the maximum player speed. Intervals outside 5 to 500 ms are ignored.
                if (sampleSeconds > 0.005f && sampleSeconds < 0.5f)
                {
                    Vector3 sampledVelocity = Vector3.ProjectOnPlane((state.Position - previousSample.State.Position) / sampleSeconds, Vector3.up);
                    if (sampledVelocity.sqrMagnitude < NetworkService.MaximumPlayerMovementSpeed * NetworkService.MaximumPlayerMovementSpeed) sampledPlanarVelocity = sampledVelocity;
                }
            }
            buffer.Add(new TimedSnapshot { State = state, ReceivedAt = Time.unscaledTime });
            lastReceivedTick = state.Tick;
            hasReceivedSnapshot = true;
            while (buffer.Count > 12) buffer.RemoveAt(0);
        }
        // When dead, the label shows the name with the localized DEAD on a second line, in grey.
        // Otherwise it shows the name with health in parentheses, in cyan. The shadow copies the
        // text.
        if (nameplate != null)
        {
            bool dead = (state.MovementFlags & PlayerMovementFlags.Dead) != 0;
            nameplate.text = dead
                ? string.Concat(state.PlayerName ?? "Player " + PlayerId, "\n", BloodlinkLocalization.Text("DEAD"))
                : string.Concat(state.PlayerName ?? "Player " + PlayerId, "  (", state.Health, ")");
            if (nameplateShadow != null) nameplateShadow.text = nameplate.text;
            nameplate.color = dead ? new Color(0.72f, 0.72f, 0.72f, 1f) : new Color(0.25f, 0.95f, 1f, 1f);
        }
        // This check uses only the Dead flag, while newDeathState also treats zero health as dead.
        // Slot 0 gives index -1 in SetWeapon, so every weapon object is hidden and the alternate
        // choice is kept.
        if ((state.MovementFlags & PlayerMovementFlags.Dead) != 0)
        {
            // Drop every held weapon while the remote player is dead.
            SetWeapon(0, 0);
        }
        else SetWeapon(state.WeaponSlot, state.WeaponVariation, state.WeaponAlternate);
        ApplyAppearance(state.PrimaryColor, state.SecondaryColor, state.LightColor, state.GlowIntensity);
    }

    private void LateUpdate()
    {
        if (replayPresentation) return;
        // Recoil decay and the landing-layer fade run every frame, even before any snapshot has
        // arrived.
        UpdateWeaponRecoil();
        UpdateAnimationLayers();
        if (buffer.Count == 0) return;
        // Render 100 ms behind arrival time, interpolating between the buffered frames around
        // the render time and extrapolating briefly past the newest one.
        const float remotePresentationDelay = 0.10f;
        const float maxExtrapolationSeconds = 0.10f;
        // Example: snapshots arrive at 1.00 and 1.05 and the time is now 1.13. The render time is
        // 1.03, so blend = 0.03 / 0.05 = 0.6, and the pose is 60% of the way toward the newer
        // frame.
        float renderTime = Time.unscaledTime - remotePresentationDelay;
        TimedSnapshot oldest = buffer[0];
        TimedSnapshot latest = buffer[buffer.Count - 1];
        // When the render time falls before the oldest buffered frame, the oldest pose is shown
        // unchanged.
        if (renderTime <= oldest.ReceivedAt)
        {
            // Establish the logical pose immediately.
            Apply(oldest.State.Position, oldest.State.Rotation);
            Animate(oldest.State);
            return;
        }
        for (int frameIndex = 1; frameIndex < buffer.Count; frameIndex++)
        {
            TimedSnapshot next = buffer[frameIndex];
            if (renderTime <= next.ReceivedAt)
            {
                TimedSnapshot previous = buffer[frameIndex - 1];
                // The 1 ms floor avoids dividing by zero when two snapshots share an arrival time.
                float interval = Mathf.Max(0.001f, next.ReceivedAt - previous.ReceivedAt);
                float blend = Mathf.Clamp01((renderTime - previous.ReceivedAt) / interval);
                Vector3 interpolatedPosition = Vector3.Lerp(previous.State.Position, next.State.Position, blend);
                Quaternion interpolatedRotation = Quaternion.Slerp(previous.State.Rotation, next.State.Rotation, blend);
                Apply(interpolatedPosition, interpolatedRotation);
                // Animation parameters come from the newer frame as they are, not from a blend.
                Animate(next.State);
                return;
            }
        }
        // Past the newest frame, the root moves along that frame's velocity for at most 0.1 s. For
        // example, velocity 8 arriving 0.3 s late adds only 0.8 units.
        float extrapolation = Mathf.Clamp(renderTime - latest.ReceivedAt, 0f, maxExtrapolationSeconds);
        Vector3 extrapolatedPosition = latest.State.Position + latest.State.Velocity * extrapolation;
        Apply(extrapolatedPosition, latest.State.Rotation);
        Animate(latest.State);
    }

    public void PlayWeaponFire(byte slot, byte variation, byte fireKind, Quaternion aimRotation, bool weaponAlternate = false)
    {
        // The fired weapon is equipped first, so lastWeaponAlternate below reflects this shot.
        SetWeapon(slot, variation, weaponAlternate);
        // Slot 0 maps to 255, which the length check below rejects for any weapon array shorter
        // than 256.
        int index = slot > 0 ? slot - 1 : byte.MaxValue;
        GameObject[] weaponSet = lastWeaponAlternate ? alternateWeapons : baseWeapons;
        if (index >= weaponSet.Length || weaponSet[index] == null) return;
        Transform weapon = weaponSet[index].transform;
        if (!replayPresentation)
        {
            PlayMuzzleFlash(weaponSet[index], slot, variation, fireKind, aimRotation);
            if (slot == 1)
                PlayRevolverTrace(weaponSet[index], fireKind, aimRotation);
        }
        // Sets the Spray trigger for slot 5 with fire kind 9, and the Shoot trigger for everything
        // else.
        foreach (Animator animator in animators)
        {
            SetFloatIfPresent(animator, "ShootSpeed", 1f);
            SetTriggerIfPresent(animator, slot == 5 && fireKind == 9 ? "Spray" : "Shoot");
        }
        // The rest pose is captured only when a different weapon starts recoiling, and the
        // previous weapon is restored first. Repeated shots therefore never stack their offsets on
        // top of each other.
        if (recoilingWeapon != weapon)
        {
            RestoreWeaponRecoil();
            recoilingWeapon = weapon;
            weaponRestPosition = weapon.localPosition;
            weaponRestRotation = weapon.localRotation;
        }
        // Kicks the weapon 0.055 units back and 5 degrees in pitch; UpdateWeaponRecoil then decays
        // this over 75 ms.
        recoilUntil = Time.unscaledTime + 0.075f;
        weapon.localPosition = weaponRestPosition + Vector3.back * 0.055f;
        weapon.localRotation = weaponRestRotation * Quaternion.Euler(-5f, 0f, 0f);
    }

    public void PlayPlayerAnimation(PlayerAnimationEvent animation)
    {
        if (animation == null) return;
        // Each event is applied to every animator. Land sets the shared landingLayerWeight,
        // clamped to 0..1, on layer 1 of animators that have it.
        foreach (Animator animator in animators)
        {
            if (animation.Action == PlayerAnimationAction.Punch)
            {
                SetFloatIfPresent(animator, "PunchSpeed", animation.Speed);
                SetTriggerIfPresent(animator, "Punch");
            }
            else if (animation.Action == PlayerAnimationAction.CoinToss) SetTriggerIfPresent(animator, "CoinToss");
            else if (animation.Action == PlayerAnimationAction.Parry) SetTriggerIfPresent(animator, "Parry");
            else if (animation.Action == PlayerAnimationAction.Jump) SetTriggerIfPresent(animator, "Jump");
            else if (animation.Action == PlayerAnimationAction.Land)
            {
                // Layer 1 carries the temporary landing impulse; raise its weight and let
                // UpdateAnimationLayers fade it out again.
                landingLayerWeight = Mathf.Clamp01(animation.Speed);
                if (animator.layerCount > 1) animator.SetLayerWeight(1, landingLayerWeight);
            }
        }
    }

    public void PlayCoinProjectile(CoinProjectileEvent coin)
    {
        // Events owned by another player are ignored. The revolver lookup tries the current
        // alternate setting first, then the non-alternate variant. The coin sound plays even if
        // creating the visual fails.
        if (coin == null || coin.OwnerPlayerId != PlayerId) return;
        GameObject coinPrefab = null;
        Revolver revolver = PlayerWeaponResources.Find<Revolver>(coin.WeaponVariation, lastWeaponAlternate)
            ?? PlayerWeaponResources.Find<Revolver>(coin.WeaponVariation, false);
        if (revolver != null) coinPrefab = revolver.coin;
        if (coinPrefab == null) return;
        PlayPrefabOneShots(coinPrefab, coin.Position);
        // Destroyed instances compare equal to null in Unity and are removed before the cap is
        // enforced.
        for (int i = remoteCoinInstances.Count - 1; i >= 0; i--)
            if (remoteCoinInstances[i] == null) remoteCoinInstances.RemoveAt(i);
        while (remoteCoinInstances.Count >= 8)
        {
            if (remoteCoinInstances[0] != null) Destroy(remoteCoinInstances[0]);
            remoteCoinInstances.RemoveAt(0);
        }
        // The coin flies for 5 seconds.
        GameObject coinObject = InstantiateCosmeticProjectile(coinPrefab, coin.Position, coin.Rotation, coin.Velocity, coin.Gravity, coin.AngularVelocity, 5f,
            "Bloodlink Remote Coin " + PlayerId);
        if (coinObject == null) return;
        remoteCoinInstances.Add(coinObject);
    }

    public void PlayNailProjectile(NailProjectileEvent projectile)
    {
        if (projectile == null || projectile.OwnerPlayerId != PlayerId) return;
        // VisualKind 2 or higher uses the alternate nailgun, and VisualKind 1 or 3 uses its heated
        // nail.
        Nailgun nailgun = PlayerWeaponResources.Find<Nailgun>(projectile.WeaponVariation, projectile.VisualKind >= 2);
        if (nailgun == null) return;
        GameObject nailPrefab = projectile.VisualKind == 1 || projectile.VisualKind == 3 ? nailgun.heatedNail : nailgun.nail;
        if (nailPrefab == null) return;
        for (int i = remoteNailInstances.Count - 1; i >= 0; i--)
            if (remoteNailInstances[i] == null) remoteNailInstances.RemoveAt(i);
        while (remoteNailInstances.Count >= 40)
        {
            if (remoteNailInstances[0] != null) Destroy(remoteNailInstances[0]);
            remoteNailInstances.RemoveAt(0);
        }
        GameObject nail = InstantiateCosmeticProjectile(nailPrefab, projectile.Position, projectile.Rotation, projectile.Velocity, projectile.Gravity, projectile.AngularVelocity, 3f,
            "Bloodlink Remote Nail Projectile " + PlayerId);
        if (nail == null) return;
        remoteNailInstances.Add(nail);
    }

    /// <summary>
    /// Kind 3 uses the chainsaw from shotgun variation 2, and any other kind uses the alternate
    /// nailgun's nail, heated for kind 4. The object is not added to the capped lists, so the
    /// caller keeps it.
    /// </summary>
    internal GameObject CreateSawVisual(byte kind, byte variation, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = null;
        if (kind == 3)
        {
            Shotgun shotgun = PlayerWeaponResources.Find<Shotgun>(2, false);
            if (shotgun != null && shotgun.chainsaw != null) prefab = shotgun.chainsaw.gameObject;
        }
        else
        {
            Nailgun nailgun = PlayerWeaponResources.Find<Nailgun>(variation, true);
            if (nailgun != null) prefab = kind == 4 ? nailgun.heatedNail : nailgun.nail;
        }
        if (prefab == null) return null;
        GameObject saw = InstantiateCosmeticProjectile(prefab, position, rotation, Vector3.zero, Vector3.zero, Vector3.zero, 10f,
            "Bloodlink authoritative remote saw " + PlayerId);
        if (saw != null)
        {
            // Server-owned gameplay simulates the projectile. Presentation follows snapshots.
            saw.GetComponent<CosmeticProjectileFlight>().enabled = false;
            BloodlinkPlugin.Instance?.TrackReplaySpawn(saw.GetComponent<Transform>());
        }
        return saw;
    }

    /// <summary>
    /// Copies the look of the beam prefab's LineRenderer onto a new two-point world-space line,
    /// shown through RemoteShotTrace for 0.12 s. Fire kind 1 selects the super beam.
    /// </summary>
    private void PlayRevolverTrace(GameObject weapon, byte kind, Quaternion aim)
    {
        Revolver revolver = PlayerWeaponResources.Find<Revolver>(lastWeaponVariation, lastWeaponAlternate);
        if (revolver == null || revolver.gunBarrel == null) return;
        GameObject prefab = kind == 1 ? revolver.revolverBeamSuper : revolver.revolverBeam;
        LineRenderer sourceRenderer = prefab != null ? prefab.GetComponentInChildren<LineRenderer>(true) : null;
        if (sourceRenderer == null) return;
        Vector3 direction = aim * Vector3.forward;
        Vector3 origin = weapon.transform.position + direction * 0.35f;
        // The line starts 0.35 units in front of the weapon along the aim. It ends at the first
        // non-trigger hit within 150 units, skipping Unity's Ignore Raycast layer, or 150 units
        // out if nothing is hit.
        Vector3 end = Physics.Raycast(origin, direction, out RaycastHit hit, 150f,
            ~(1 << 2), QueryTriggerInteraction.Ignore)
            ? hit.point : origin + direction * 150f;
        GameObject traceObject = new("Bloodlink remote revolver trace");
        LineRenderer trace = traceObject.AddComponent<LineRenderer>();
        trace.sharedMaterials = sourceRenderer.sharedMaterials;
        trace.colorGradient = sourceRenderer.colorGradient;
        trace.widthCurve = sourceRenderer.widthCurve;
        trace.widthMultiplier = sourceRenderer.widthMultiplier;
        trace.numCapVertices = sourceRenderer.numCapVertices;
        trace.numCornerVertices = sourceRenderer.numCornerVertices;
        trace.textureMode = sourceRenderer.textureMode;
        trace.alignment = sourceRenderer.alignment;
        trace.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        trace.receiveShadows = false;
        trace.useWorldSpace = true;
        trace.positionCount = 2;
        trace.SetPosition(0, origin);
        trace.SetPosition(1, end);
        traceObject.AddComponent<RemoteShotTrace>().Initialize(trace, 0.12f);
        BloodlinkPlugin.Instance?.TrackReplaySpawn(trace);
    }

    public void PlayRocketProjectile(RocketProjectileEvent projectile)
    {
        // Always uses the non-alternate launcher. VisualKind 1 gives the cannon ball, 2 gives
        // napalm, and any other value gives the rocket.
        if (projectile == null || projectile.OwnerPlayerId != PlayerId) return;
        RocketLauncher launcher = PlayerWeaponResources.Find<RocketLauncher>(projectile.WeaponVariation, false);
        if (launcher == null) return;
        GameObject rocketPrefab = projectile.VisualKind == 1 ? launcher.cannonBall != null ? launcher.cannonBall.gameObject : null
            : projectile.VisualKind == 2 ? launcher.napalmProjectile != null ? launcher.napalmProjectile.gameObject : null : launcher.rocket;
        if (rocketPrefab == null) return;
        for (int i = remoteRocketInstances.Count - 1; i >= 0; i--)
            if (remoteRocketInstances[i] == null) remoteRocketInstances.RemoveAt(i);
        while (remoteRocketInstances.Count >= 12)
        {
            if (remoteRocketInstances[0] != null) Destroy(remoteRocketInstances[0]);
            remoteRocketInstances.RemoveAt(0);
        }
        GameObject rocket = InstantiateCosmeticProjectile(rocketPrefab, projectile.Position, projectile.Rotation, projectile.Velocity, projectile.Gravity, projectile.AngularVelocity, 4f,
            "Bloodlink Remote Rocket Projectile " + PlayerId);
        if (rocket == null) return;
        remoteRocketInstances.Add(rocket);
    }

    /// <summary>
    /// The clone is made under an inactive parent, so prefab scripts do not start running.
    /// Behaviours, colliders, physics and audio are then disabled and renderers are turned back on.
    /// CosmeticProjectileFlight is added after the disable loop, so it stays enabled and moves the
    /// object for the given lifetime.
    /// </summary>
    private static GameObject InstantiateCosmeticProjectile(GameObject prefab, Vector3 position, Quaternion rotation,
        Vector3 velocity, Vector3 gravity, Vector3 angularVelocity, float lifetime, string objectName)
    {
        if (prefab == null) return null;
        GameObject guard = new GameObject("Bloodlink Inactive Projectile Guard");
        guard.SetActive(false);
        GameObject clone = Instantiate(prefab, position, rotation, guard.transform);
        // When instantiation fails, the guard is destroyed so it is not left behind.
        if (clone == null) { Destroy(guard); return null; }
        clone.name = objectName;
        // Deactivate the whole clone before stripping any component so no gameplay script,
        // rigidbody or audio source runs before it has been disabled.
        clone.SetActive(false);
        foreach (Behaviour behaviour in clone.GetComponentsInChildren<Behaviour>(true)) behaviour.enabled = false;
        foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        foreach (Rigidbody body in clone.GetComponentsInChildren<Rigidbody>(true))
        {
            body.isKinematic = true;
            body.useGravity = false;
            body.velocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
        foreach (AudioSource source in clone.GetComponentsInChildren<AudioSource>(true))
        {
            source.Stop();
            source.enabled = false;
        }
        foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true)) renderer.enabled = true;
        CosmeticProjectileFlight flight = clone.AddComponent<CosmeticProjectileFlight>();
        flight.Initialize(velocity, gravity, angularVelocity, lifetime);
        // The clone is detached before the guard is destroyed, because destroying a parent also
        // destroys its children.
        clone.transform.SetParent(null, true);
        Destroy(guard);
        clone.SetActive(true);
        BloodlinkPlugin.Instance?.TrackReplaySpawn(flight);
        return clone;
    }

    /// <summary>
    /// Slots 2, 3 and 5 use their weapon's flash prefab. Any other slot, or a missing prefab, gets
    /// a plain point light for 0.08 s: blue and brighter for slot 4, orange otherwise.
    /// </summary>
    private void PlayMuzzleFlash(GameObject weapon, byte slot, byte variation, byte fireKind, Quaternion aimRotation)
    {
        if (weapon == null) return;
        GameObject flashPrefab = null;
        Transform origin = weapon.transform;
        switch (slot)
        {
            case 2:
                Shotgun shotgun = PlayerWeaponResources.Find<Shotgun>(variation, false);
                if (shotgun != null) flashPrefab = shotgun.muzzleFlash;
                break;
            case 3:
                Nailgun nailgun = PlayerWeaponResources.Find<Nailgun>(variation, lastWeaponAlternate);
                // Fire kind 7 selects the nailgun's second muzzle flash.
                if (nailgun != null) flashPrefab = fireKind == 7 ? nailgun.muzzleFlash2 : nailgun.muzzleFlash;
                break;
            case 5:
                RocketLauncher launcher = PlayerWeaponResources.Find<RocketLauncher>(variation, false);
                if (launcher != null) flashPrefab = launcher.muzzleFlash;
                break;
        }
        if (flashPrefab != null)
        {
            PlayPrefabOneShots(flashPrefab, origin.position);
            GameObject flashGuard = new GameObject("Bloodlink inactive muzzle guard");
            flashGuard.SetActive(false);
            GameObject instance = Instantiate(flashPrefab, origin.position, aimRotation, flashGuard.transform);
            // Only MonoBehaviours are disabled here, so lights and particle systems in the flash
            // prefab still work.
            foreach (MonoBehaviour behaviour in instance.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.enabled = false;
            foreach (AudioSource source in instance.GetComponentsInChildren<AudioSource>(true)) { source.Stop(); source.enabled = false; }
            foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (Rigidbody body in instance.GetComponentsInChildren<Rigidbody>(true)) { body.isKinematic = true; body.useGravity = false; }
            // The flash is detached and activated before its guard is destroyed, fades through
            // RemoteMuzzleLightFade, and is destroyed after 1.25 s.
            instance.transform.SetParent(null, true);
            instance.SetActive(true);
            Destroy(flashGuard);
            instance.AddComponent<RemoteMuzzleLightFade>();
            foreach (ParticleSystem particles in instance.GetComponentsInChildren<ParticleSystem>(true)) particles.Play(true);
            BloodlinkPlugin.Instance?.TrackReplaySpawn(instance.transform);
            Destroy(instance, 1.25f);
            return;
        }
        GameObject flash = new("Bloodlink Remote Muzzle Flash");
        flash.transform.SetPositionAndRotation(origin.position, aimRotation);
        Light light = flash.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = slot == 4 ? new Color(0.2f, 0.8f, 1f) : new Color(1f, 0.32f, 0.08f);
        light.intensity = slot == 4 ? 5f : 2.5f;
        light.range = slot == 4 ? 5f : 2.25f;
        Destroy(flash, 0.08f);
    }

    /// <summary>
    /// Replays up to four non-looping clips from the prefab's audio sources on new fully 3D sources
    /// at the given position, with Doppler off. Sources without a clip, or set to loop, are skipped
    /// and do not count toward the four.
    /// </summary>
    private static void PlayPrefabOneShots(GameObject prefab, Vector3 position)
    {
        if (prefab == null) return;
        AudioSource[] sources = prefab.GetComponentsInChildren<AudioSource>(true);
        int played = 0;
        for (int i = 0; i < sources.Length && played < 4; i++)
        {
            AudioSource source = sources[i];
            if (source == null || source.clip == null || source.loop) continue;
            GameObject soundObject = new("Bloodlink spatial sound") { transform = { position = position } };
            AudioSource player = soundObject.AddComponent<AudioSource>();
            player.clip = source.clip;
            player.volume = Mathf.Clamp01(source.volume);
            // Avoid muted or extreme pitches from unusual prefab values.
            player.pitch = Mathf.Clamp(source.pitch, 0.25f, 3f);
            player.spatialBlend = 1f;
            player.minDistance = Mathf.Max(0.1f, source.minDistance);
            // Keeps maxDistance at least 0.1 above minDistance and no more than 80 unless
            // minDistance itself is higher.
            player.maxDistance = Mathf.Max(player.minDistance + 0.1f, Mathf.Min(80f, source.maxDistance));
            player.rolloffMode = source.rolloffMode;
            player.dopplerLevel = 0f;
            player.Play();
            // The sound object lives for the clip length divided by pitch, plus 0.2 s, and at
            // least 0.25 s. For example, a 2 s clip at pitch 0.5 lives 4.2 s.
            Destroy(soundObject, Mathf.Max(0.25f, source.clip.length / Mathf.Max(0.25f, Mathf.Abs(player.pitch)) + 0.2f));
            played++;
        }
    }

    /// <summary>
    /// The kick shrinks linearly as time runs out. With 37.5 ms left the strength is 0.5, giving
    /// 0.0275 units back and -2.5 degrees. Once time is up the rest pose is restored.
    /// </summary>
    private void UpdateWeaponRecoil()
    {
        if (recoilingWeapon == null) return;
        if (Time.unscaledTime >= recoilUntil)
        {
            RestoreWeaponRecoil();
            return;
        }
        float strength = Mathf.Clamp01((recoilUntil - Time.unscaledTime) / 0.075f);
        recoilingWeapon.localPosition = weaponRestPosition + Vector3.back * (0.055f * strength);
        recoilingWeapon.localRotation = weaponRestRotation * Quaternion.Euler(-5f * strength, 0f, 0f);
    }

    /// <summary>
    /// Clears the state, so the next PlayWeaponFire captures a fresh rest pose.
    /// </summary>
    private void RestoreWeaponRecoil()
    {
        if (recoilingWeapon != null)
        {
            recoilingWeapon.localPosition = weaponRestPosition;
            recoilingWeapon.localRotation = weaponRestRotation;
        }
        recoilingWeapon = null;
        recoilUntil = 0f;
    }

    /// <summary>
    /// Only the yaw of the rotation is used. The blend factor comes from
    /// PlayerPositionCorrectionPolicy.RemoteBlend. The nameplate and its shadow turn so their
    /// forward axis points from the main camera toward the label.
    /// </summary>
    private void Apply(Vector3 position, Quaternion rotation)
    {
        float yaw = rotation.eulerAngles.y;
        // Blend small corrections; a jump of 20 units or more is applied directly.
        if (hasRenderedPosition && (position - transform.position).sqrMagnitude < 20f * 20f)
            position = Vector3.Lerp(transform.position, position,
                ULTRAKILL.Bloodlink.Networking.PlayerPositionCorrectionPolicy.RemoteBlend(Time.unscaledDeltaTime));
        hasRenderedPosition = true;
        transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
        Camera camera = Camera.main;
        if (camera != null && nameplate != null)
        {
            Quaternion facing = Quaternion.LookRotation(nameplate.transform.position - camera.transform.position);
            nameplate.transform.rotation = facing;
            if (nameplateShadow != null) nameplateShadow.transform.rotation = facing;
        }
    }

    private void Animate(PlayerSnapshot state)
    {
        if (animators.Count == 0) return;
        Vector3 planarVelocity = Vector3.ProjectOnPlane(state.Velocity, Vector3.up);
        // When the snapshot reports less than 0.5 units per second of horizontal speed but the
        // sampled velocity is higher, the sampled value drives locomotion.
        if (planarVelocity.sqrMagnitude < 0.25f && sampledPlanarVelocity.sqrMagnitude > 0.25f)
            planarVelocity = sampledPlanarVelocity;
        // Native locomotion uses velocity divided by 15. A remote visual is not the
        // local Rigidbody, but its animator still expects the same normalized movement units.
        Vector3 relativeVelocity = transform.InverseTransformDirection(planarVelocity) / 15f;
        bool dodging = (state.MovementFlags & 1) != 0;
        bool sliding = (state.MovementFlags & PlayerMovementFlags.Sliding) != 0;
        bool grounded = (state.MovementFlags & PlayerMovementFlags.Grounded) != 0;
        // Slot 3 and up count as a big weapon, which also keeps ApplyRemoteAim from turning the
        // upper arm.
        bool bigWeapon = state.WeaponSlot >= 3;
        bool dead = (state.MovementFlags & PlayerMovementFlags.Dead) != 0 || state.Health == 0;
        // Runs only when dead/alive changes. It sets both the Dead and IsDead bools and both the
        // Death and Die triggers, and each animator acts on whichever its controller has. On
        // revival the model root is reset and the weapon is shown again.
        if (lastDeadState != (dead ? 1 : 0))
        {
            lastDeadState = dead ? 1 : 0;
            deathPoseActive = dead;
            if (dead) deathStartedAt = Time.unscaledTime;
            else if (modelRoot != null)
            {
                modelRoot.localPosition = standingModelPosition;
                modelRoot.localRotation = modelBaseLocalRotation;
            }
            foreach (Animator animator in animators)
            {
                SetBoolIfPresent(animator, "Dead", dead);
                SetBoolIfPresent(animator, "IsDead", dead);
                if (dead)
                {
                    SetTriggerIfPresent(animator, "Death");
                    SetTriggerIfPresent(animator, "Die");
                }
            }
            if (!dead) SetWeapon(state.WeaponSlot, state.WeaponVariation, state.WeaponAlternate);
        }
        foreach (Animator animator in animators)
        {
            // Do not send stale movement values through the death transition.
            SetBoolIfPresent(animator, "Dodging", dodging && !sliding);
            SetBoolIfPresent(animator, "Sliding", sliding);
            SetBoolIfPresent(animator, "InAir", !grounded);
            SetBoolIfPresent(animator, "BigWeapon", bigWeapon);
            SetFloatIfPresent(animator, "VelX", dead ? 0f : relativeVelocity.x);
            SetFloatIfPresent(animator, "VelY", dead ? 0f : relativeVelocity.z);
        }
        // Logs at most once every 5 seconds per avatar, reading back the values the animator
        // actually holds.
        if (Time.unscaledTime >= nextAnimatorDiagnosticAt)
        {
            nextAnimatorDiagnosticAt = Time.unscaledTime + 5f;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin != null)
            {
                foreach (Animator animator in animators)
                {
                    if (animator == null || !animator.isInitialized || animator.runtimeAnimatorController == null || animator.layerCount == 0) continue;
                    AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);
                    plugin.LogRemoteAnimatorDiagnostics("Remote V1 animation state player " + PlayerId +
                        ": state=" + stateInfo.fullPathHash + ", time=" + stateInfo.normalizedTime.ToString("F2") +
                        ", SnapshotVel=" + state.Velocity.ToString("F2") + ", LocalVel=" + relativeVelocity.ToString("F2") +
                        ", Flags=" + state.MovementFlags + ", Dead=" + dead +
                        ", VelX=" + animator.GetFloat("VelX").ToString("F2") +
                        ", VelY=" + animator.GetFloat("VelY").ToString("F2") +
                        ", InAir=" + animator.GetBool("InAir") + ", Sliding=" + animator.GetBool("Sliding") +
                        ", Dodging=" + animator.GetBool("Dodging") + ".");
                }
            }
        }
        // Returns before facing and aim, so they do not overwrite the death pose.
        if (dead)
        {
            // Visual-only descent while the death state lasts.
            UpdateDeathPose();
            return;
        }
        UpdateModelFacing(state, sliding);
        ApplyRemoteAim(state.ViewRotation, bigWeapon);
    }

    internal void MarkAuthoritativeBlood()
    {
        // Suppresses Push's own damage blood for 0.25 s.
        authoritativeBloodUntil = Time.unscaledTime + 0.25f;
    }

    /// <summary>
    /// Example: 0.275 s after death the smoothstep input is 0.5, which gives 0.5, so the model
    /// sinks 0.375 units and rolls 42.5 degrees. The pose is complete at 0.55 s, 0.75 down and 85
    /// degrees.
    /// </summary>
    private void UpdateDeathPose()
    {
        if (!deathPoseActive || modelRoot == null) return;
        float blend = Mathf.SmoothStep(0f, 1f, (Time.unscaledTime - deathStartedAt) / 0.55f);
        modelRoot.localPosition = standingModelPosition + Vector3.down * (0.75f * blend);
        modelRoot.localRotation = modelBaseLocalRotation * Quaternion.Euler(0f, 0f, 85f * blend);
    }

    /// <summary>
    /// Sliding faces along the horizontal velocity only above 1 unit per second. The Slerp factor 1
    /// - exp(-12 dt) is about 0.18 at 60 fps and grows with longer frames.
    /// </summary>
    private void UpdateModelFacing(PlayerSnapshot state, bool sliding)
    {
        if (modelRoot == null) return;
        // The remote root controls yaw only. A sliding model follows the snapshot's horizontal
        // velocity while normal movement stays aligned with the parent.
        Quaternion targetRotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f) * modelBaseLocalRotation;
        Vector3 planarVelocity = Vector3.ProjectOnPlane(state.Velocity, Vector3.up);
        if (sliding && planarVelocity.sqrMagnitude > 1f)
            targetRotation = Quaternion.LookRotation(planarVelocity.normalized, Vector3.up) * modelBaseLocalRotation;
        modelRoot.rotation = Quaternion.Slerp(
            modelRoot.rotation,
            targetRotation,
            1f - Mathf.Exp(-12f * Time.unscaledDeltaTime));
    }

    /// <summary>
    /// The weight falls by 3 per second, so a landing weight of 1 reaches 0 in about 0.33 s. It is
    /// written to layer 1 of each animator that has more than one layer.
    /// </summary>
    private void UpdateAnimationLayers()
    {
        if (landingLayerWeight <= 0f) return;
        landingLayerWeight = Mathf.MoveTowards(landingLayerWeight, 0f, Time.unscaledDeltaTime * 3f);
        foreach (Animator animator in animators)
        {
            if (animator != null && animator.layerCount > 1) animator.SetLayerWeight(1, landingLayerWeight);
        }
    }

    /// <summary>
    /// The head takes the full view rotation in world space. The chest takes 35% of the pitch
    /// locally, after wrapping it to -180..180; for example 350 becomes -10, then -3.5.
    /// </summary>
    private void ApplyRemoteAim(Quaternion viewRotation, bool bigWeapon)
    {
        if (remoteHead != null) remoteHead.rotation = viewRotation;
        if (remoteChest != null)
        {
            float pitch = viewRotation.eulerAngles.x;
            if (pitch > 180f) pitch -= 360f;
            remoteChest.localRotation = Quaternion.Euler(pitch * 0.35f, 0f, 0f);
        }
        if (remoteRightArm == null) return;
        // The upper arm is aimed only when the weapon is not big, while its first child is aimed
        // in both cases.
        if (!bigWeapon) AimRemoteArm(remoteRightArm, viewRotation);
        if (remoteRightArm.childCount > 0) AimRemoteArm(remoteRightArm.GetChild(0), viewRotation);
    }

    /// <summary>
    /// A null arm is ignored. The two fixed rotations after setting the view rotation are applied
    /// in the arm's own space, in this order.
    /// </summary>
    private static void AimRemoteArm(Transform arm, Quaternion viewRotation)
    {
        if (arm == null) return;
        // Turn the arm to the view rotation, then apply the fixed arm axis offsets.
        arm.rotation = viewRotation;
        arm.Rotate(Vector3.right, 90f, Space.Self);
        arm.Rotate(Vector3.up, 180f, Space.Self);
    }

    /// <summary>
    /// Does nothing when slot, variation and alternate are all unchanged. A null alternate keeps
    /// the last value. The ChangeWeapon trigger fires on every change after the first call.
    /// </summary>
    private void SetWeapon(byte slot, byte variation, bool? alternate = null)
    {
        bool alternateWeapon = alternate ?? lastWeaponAlternate;
        if (hasWeaponState && lastWeaponSlot == slot && lastWeaponVariation == variation && lastWeaponAlternate == alternateWeapon) return;
        bool changedWeapon = hasWeaponState;
        hasWeaponState = true;
        lastWeaponSlot = slot;
        lastWeaponVariation = variation;
        lastWeaponAlternate = alternateWeapon;
        // Slot 0 gives -1, which matches no index, so every weapon object is hidden.
        int activeIndex = slot > 0 ? slot - 1 : -1;
        for (int i = 0; i < baseWeapons.Length; i++)
            if (baseWeapons[i] != null) baseWeapons[i].SetActive(i == activeIndex && !alternateWeapon);
        for (int i = 0; i < alternateWeapons.Length; i++)
            if (alternateWeapons[i] != null) alternateWeapons[i].SetActive(i == activeIndex && alternateWeapon);
        if (changedWeapon)
            foreach (Animator animator in animators) SetTriggerIfPresent(animator, "ChangeWeapon");
    }

    /// <summary>
    /// Returns early when all four inputs are unchanged. Each renderer's lowercased object and
    /// material name picks light keywords first, then secondary ones, and primary otherwise.
    /// Emission is the light color times glow/255, so glow 128 is about 0.5. The existing block is
    /// read first so other overrides survive.
    /// </summary>
    private void ApplyAppearance(uint primary, uint secondary, uint light, byte glow)
    {
        if (primary == lastPrimaryColor && secondary == lastSecondaryColor && light == lastLightColor && glow == lastGlowIntensity)
            return;
        lastPrimaryColor = primary;
        lastSecondaryColor = secondary;
        lastLightColor = light;
        lastGlowIntensity = glow;
        Color primaryColor = PlayerAppearanceColor.Unpack(primary);
        Color secondaryColor = PlayerAppearanceColor.Unpack(secondary);
        Color lightColor = PlayerAppearanceColor.Unpack(light);
        Color emission = lightColor * (glow / 255f);
        int colorProperty = Shader.PropertyToID("_Color");
        int baseProperty = Shader.PropertyToID("_BaseColor");
        int emissionProperty = Shader.PropertyToID("_EmissionColor");
        for (int i = 0; i < visualRenderers.Length; i++)
        {
            Renderer renderer = visualRenderers[i];
            if (renderer == null) continue;
            string materialName = renderer.sharedMaterial != null ? renderer.sharedMaterial.name : string.Empty;
            string hint = (renderer.gameObject.name + " " + materialName).ToLowerInvariant();
            Color selected = IsLightDetail(hint) ? lightColor : IsSecondaryDetail(hint) ? secondaryColor : primaryColor;
            MaterialPropertyBlock block = appearanceBlocks[i];
            renderer.GetPropertyBlock(block);
            block.SetColor(colorProperty, selected);
            block.SetColor(baseProperty, selected);
            block.SetColor(emissionProperty, emission);
            renderer.SetPropertyBlock(block);
        }
    }

    private static bool IsLightDetail(string hint)
    {
        // Plain substring checks, so any name containing these letters, such as "led" inside a
        // longer word, counts as a light detail.
        return hint.Contains("eye") || hint.Contains("light") || hint.Contains("glow") || hint.Contains("emiss") || hint.Contains("led");
    }

    private static bool IsSecondaryDetail(string hint)
    {
        return hint.Contains("secondary") || hint.Contains("accent") || hint.Contains("trim") || hint.Contains("panel") || hint.Contains("joint");
    }

    /// <summary>
    /// A value is set only when the controller has a parameter with that name and type, which
    /// avoids the warnings Unity logs for missing parameters.
    /// </summary>
    private void SetBoolIfPresent(Animator animator, string name, bool value)
    {
        if (HasParameter(animator, name, AnimatorControllerParameterType.Bool)) animator.SetBool(name, value);
    }

    private void SetFloatIfPresent(Animator animator, string name, float value)
    {
        if (HasParameter(animator, name, AnimatorControllerParameterType.Float)) animator.SetFloat(name, value);
    }

    private void SetTriggerIfPresent(Animator animator, string name)
    {
        if (HasParameter(animator, name, AnimatorControllerParameterType.Trigger)) animator.SetTrigger(name);
    }

    /// <summary>
    /// Replaces any earlier set for the animator with its current parameter list.
    /// </summary>
    private void CacheAnimatorParameters(Animator animator)
    {
        if (animator == null) return;
        HashSet<int> names = new();
        foreach (AnimatorControllerParameter parameter in animator.parameters)
            names.Add(ParameterKey(parameter.nameHash, parameter.type));
        animatorParameterHashes[animator] = names;
    }

    /// <summary>
    /// Builds a comma-separated list of name:Type pairs for diagnostics.
    /// </summary>
    private static string GetAnimatorParameterSummary(Animator animator)
    {
        if (animator == null) return "<no animator>";
        AnimatorControllerParameter[] parameters = animator.parameters;
        StringBuilder summary = new(parameters.Length * 16);
        for (int i = 0; i < parameters.Length; i++)
        {
            if (i > 0) summary.Append(", ");
            summary.Append(parameters[i].name).Append(':').Append(parameters[i].type);
        }
        return summary.ToString();
    }

    /// <summary>
    /// A missing or empty cache entry is rebuilt first, so a controller with no parameters is
    /// rescanned on every call.
    /// </summary>
    private bool HasParameter(Animator animator, string name, AnimatorControllerParameterType type)
    {
        if (animator == null) return false;
        if (!animatorParameterHashes.TryGetValue(animator, out HashSet<int> names) || names.Count == 0)
        {
            // If the cache is missing or empty, inspect the parameters again.
            CacheAnimatorParameters(animator);
        }
        return animatorParameterHashes.TryGetValue(animator, out names) && names.Contains(ParameterKey(Animator.StringToHash(name), type));
    }

    /// <summary>
    /// Combines the name hash with the type, so a name that exists with a different type does not
    /// match. For example, hash 1 with Float (1) gives 397 ^ 1 = 396. The multiplication wraps on
    /// overflow by default.
    /// </summary>
    private static int ParameterKey(int nameHash, AnimatorControllerParameterType type)
    {
        return (nameHash * 397) ^ (int)type;
    }

    /// <summary>
    /// Pairs a snapshot with its local arrival time; interpolation works from arrival time, not
    /// from the tick.
    /// </summary>
    private struct TimedSnapshot
    {
        public PlayerSnapshot State;
        public float ReceivedAt;
    }
}
