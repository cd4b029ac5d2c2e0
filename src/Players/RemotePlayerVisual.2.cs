/*
 * Builds a standalone, animated copy of the V1 rig for one remote player and drives it from
 * network snapshots and events. Create clones a PlayerAnimations template, silences its physics,
 * audio, cameras and most scripts, remaps its weapon objects by hierarchy path and adds a
 * two-layer nameplate. Push records snapshots into a short timeline and updates the nameplate,
 * visible weapon and tint. LateUpdate then renders that timeline about 100 ms behind the unscaled
 * clock, driving position, animator parameters, body facing and aim bones. The Play methods spawn
 * muzzle flashes, recoil, sounds and cosmetic coin, nail and rocket copies taken from the weapon
 * scripts kept on the rig.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Players;

/// <summary>
/// Replicates the V1 player body independently from ULTRAKILL's local-only
/// player singleton. Keeping this as its own instance avoids corrupting the
/// host's weapon, camera, collider and animation state.
/// </summary>
public sealed class RemotePlayerVisual : MonoBehaviour
{
    /// <summary>
    /// Timeline of received snapshots in arrival order, oldest first; Push caps it at 12 entries
    /// and LateUpdate interpolates between neighbours.
    /// </summary>
    private readonly List<TimedSnapshot> buffer = new(8);
    private readonly List<Animator> animators = new();
    /// <summary>
    /// Per-animator set of ParameterKey values, so each Set...IfPresent call checks name and type
    /// without reading Animator.parameters again.
    /// </summary>
    private readonly Dictionary<Animator, HashSet<int>> animatorParameterHashes = new();
    /// <summary>
    /// Cosmetic coins spawned for this player, oldest first; entries become Unity-null once
    /// destroyed and are pruned before each new spawn.
    /// </summary>
    private readonly List<GameObject> remoteCoinInstances = new();
    private readonly List<GameObject> remoteNailInstances = new();
    private readonly List<GameObject> remoteRocketInstances = new();
    private Renderer[] visualRenderers;
    /// <summary>
    /// One property block per entry of visualRenderers, same index, reused by ApplyAppearance on
    /// every tint change.
    /// </summary>
    private MaterialPropertyBlock[] appearanceBlocks;
    /// <summary>
    /// Starts at uint.MaxValue so the first ApplyAppearance call differs from the cache for almost
    /// any packed color and does tint the model.
    /// </summary>
    private uint lastPrimaryColor = uint.MaxValue;
    private uint lastSecondaryColor = uint.MaxValue;
    private uint lastLightColor = uint.MaxValue;
    private byte lastGlowIntensity;
    /// <summary>
    /// Weapon objects inside the clone, indexed by weapon slot minus one; a null entry means the
    /// template path was not found in the copy.
    /// </summary>
    private GameObject[] baseWeapons;
    private GameObject[] alternateWeapons;
    private Transform modelRoot;
    private Quaternion modelBaseLocalRotation = Quaternion.identity;
    private Transform remoteHead;
    private Transform remoteRightArm;
    private Transform remoteChest;
    /// <summary>
    /// Weight of animator layer 1, set by a Land event and faded to zero by UpdateAnimationLayers.
    /// </summary>
    private float landingLayerWeight;
    private TextMesh nameplate;
    private TextMesh nameplateShadow;
    /// <summary>
    /// Tick of the last snapshot added to the buffer; only meaningful once hasReceivedSnapshot is
    /// true.
    /// </summary>
    private uint lastReceivedTick;
    private bool hasReceivedSnapshot;
    /// <summary>
    /// Weapon transform currently offset by recoil; weaponRestPosition and weaponRestRotation hold
    /// the pose it returns to.
    /// </summary>
    private Transform recoilingWeapon;
    private Vector3 weaponRestPosition;
    private Quaternion weaponRestRotation;
    private float recoilUntil;
    private float nextAnimatorDiagnosticAt;
    /// <summary>
    /// -1 before the first Animate call, then 0 or 1, so the first call always pushes the Dead
    /// parameters and later calls only on a change.
    /// </summary>
    private int lastDeadState = -1;
    private bool hasWeaponState;
    /// <summary>
    /// byte.MaxValue and hasWeaponState false mark that SetWeapon has not run yet, so the first
    /// call is never skipped as unchanged.
    /// </summary>
    private byte lastWeaponSlot = byte.MaxValue;
    private byte lastWeaponVariation = byte.MaxValue;
    private bool lastWeaponAlternate;
    /// <summary>
    /// Horizontal speed estimated from the distance between consecutive snapshots, used by Animate
    /// when the snapshot's own velocity is near zero.
    /// </summary>
    private Vector3 sampledPlanarVelocity;
    /// <summary>
    /// False until the first Apply, which then places the body directly instead of blending from
    /// the spawn position.
    /// </summary>
    private bool hasRenderedPosition;

    public uint PlayerId { get; private set; }

    /// <summary>
    /// True if at least one renderer is enabled, active in the hierarchy and has a mesh, read from
    /// a skinned renderer's sharedMesh or a sibling MeshFilter; false when no renderers were
    /// captured.
    /// </summary>
    internal bool HasRenderableModel
    {
        get
        {
            if (visualRenderers == null || visualRenderers.Length == 0)
                return false;

            for (int i = 0; i < visualRenderers.Length; i++)
            {
                Renderer renderer = visualRenderers[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;

                if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
                    return true;

                MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
                if (meshFilter != null && meshFilter.sharedMesh != null)
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Convenience overload with no source player root; the clone then keeps the template's own
    /// local position and scale.
    /// </summary>
    public static RemotePlayerVisual Create(PlayerAnimations template, uint playerId, string playerName)
    {
        return Create(template, null, playerId, playerName);
    }

    /// <summary>
    /// The order matters: components are configured while the wrapper is inactive, PlayerAnimations
    /// bone and weapon references are read before scripts are destroyed, and the model is activated
    /// only after that.
    /// </summary>
    public static RemotePlayerVisual Create(PlayerAnimations template, Transform sourcePlayerRoot, uint playerId, string playerName)
    {
        var root = new GameObject("Bloodlink Remote Player " + playerId);
        var visual = root.AddComponent<RemotePlayerVisual>();
        visual.PlayerId = playerId;

        // Build the rig under an inactive wrapper so its components can be
        // configured before anything on the copy becomes active.
        var model = new GameObject("Remote V1 Runtime Model");
        model.transform.SetParent(root.transform, false);
        model.SetActive(false);

        GameObject clone = Instantiate(template.gameObject, model.transform, false);
        clone.name = "Remote V1 Rig";
        // With a root given, the clone sits under the wrapper at the same offset the template has
        // from the source player root, e.g. a template 0.5 below the root lands 0.5 below the
        // wrapper.
        clone.transform.localPosition = sourcePlayerRoot != null
            ? sourcePlayerRoot.InverseTransformPoint(template.transform.position)
            : template.transform.localPosition;
        clone.transform.localRotation = Quaternion.identity;
        clone.transform.localScale = GetRelativeScale(template.transform, sourcePlayerRoot);

        // Animators stay on and are collected for later driving; every other Behaviour on the copy
        // is disabled so it cannot run player logic.
        foreach (Behaviour behaviour in clone.GetComponentsInChildren<Behaviour>(true))
        {
            if (behaviour is Animator animator)
            {
                animator.enabled = true;
                animator.applyRootMotion = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Remote V1 snapshots drive locomotion directly. Keep the
                // remote graph isolated from the host's global time scale.
                animator.updateMode = AnimatorUpdateMode.UnscaledTime;
                if (!visual.animators.Contains(animator))
                    visual.animators.Add(animator);
            }
            else
            {
                behaviour.enabled = false;
            }
        }

        foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
            collider.enabled = false;

        foreach (Rigidbody body in clone.GetComponentsInChildren<Rigidbody>(true))
        {
            body.isKinematic = true;
            body.useGravity = false;
        }

        foreach (Camera camera in clone.GetComponentsInChildren<Camera>(true))
            camera.enabled = false;

        foreach (AudioSource audio in clone.GetComponentsInChildren<AudioSource>(true))
        {
            audio.Stop();
            audio.enabled = false;
        }

        visual.modelRoot = clone.transform;
        // The visual wrapper owns only the body's facing.
        visual.modelBaseLocalRotation = Quaternion.identity;

        // Activate visuals only after the animated component graph exists.
        // This prevents a one-frame template bind pose on remote joiners.
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = true;
            // Put every renderer of the copy on the default layer.
            renderer.gameObject.layer = 0;
            if (renderer is SkinnedMeshRenderer skinned)
                skinned.updateWhenOffscreen = true;
        }
        // Captured after the renderer loop so the array holds every renderer under the wrapper,
        // including inactive ones, in hierarchy order.
        visual.visualRenderers = model.GetComponentsInChildren<Renderer>(true);
        visual.appearanceBlocks = new MaterialPropertyBlock[visual.visualRenderers.Length];
        for (int i = 0; i < visual.appearanceBlocks.Length; i++)
            visual.appearanceBlocks[i] = new MaterialPropertyBlock();

        // Template weapon references point into the template, so each is found again in the clone
        // by its path relative to the template root.
        visual.baseWeapons = RemapWeapons(template.weapons, template.transform, clone.transform);
        visual.alternateWeapons = RemapWeapons(template.altweapons, template.transform, clone.transform);

        // Read here because the DestroyImmediate loop below removes this PlayerAnimations
        // component from the clone.
        var rigAnimation = clone.GetComponent<PlayerAnimations>();
        visual.remoteHead = rigAnimation != null ? rigAnimation.head : null;
        visual.remoteRightArm = rigAnimation != null ? rigAnimation.rightArm : null;
        visual.remoteChest = rigAnimation != null ? rigAnimation.chest : null;

        // Remove any PlayerAnimations-referencing/player-local scripts introduced by
        // the cloned hierarchy. Visual scale/bone rigs do not require MonoBehaviours.
        // Disabled weapon scripts are kept so their prefab and barrel references stay readable.
        foreach (MonoBehaviour component in clone.GetComponentsInChildren<MonoBehaviour>(true))
            if (!(component is Revolver || component is Shotgun || component is Nailgun || component is Railcannon || component is RocketLauncher))
                UnityEngine.Object.DestroyImmediate(component);

        model.SetActive(true);
        clone.SetActive(true);
        // Rebind after activation binds each animator to the now-active bones, and Update(0)
        // evaluates the first pose at once; the parameter cache is built from the live controller.
        foreach (Animator animator in visual.animators)
        {
            animator.Rebind();
            animator.enabled = true;
            animator.applyRootMotion = false;
            animator.speed = 1f;
            animator.updateMode = AnimatorUpdateMode.UnscaledTime;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.Update(0f);
            visual.CacheAnimatorParameters(animator);
        }

        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (plugin != null)
        {
            foreach (Animator animator in visual.animators)
            {
                RuntimeAnimatorController controller = animator.runtimeAnimatorController;
                plugin.LogRemoteAnimatorDiagnostics(
                    "Remote V1 animator initialized for player " + playerId +
                    ": controller=" + (controller != null ? controller.name : "<none>") +
                    ", avatar=" + (animator.avatar != null ? animator.avatar.name : "<none>") +
                    ", parameters=" + GetAnimatorParameterSummary(animator) +
                    ", enabled=" + animator.isActiveAndEnabled + ".");
            }
        }

        // Nameplate floats 2.1 units above the wrapper origin; the text becomes the live name,
        // health or DEAD state once Push runs.
        var nameplateObject = new GameObject("Remote Player Name", typeof(TextMesh));
        nameplateObject.transform.SetParent(root.transform, false);
        nameplateObject.transform.localPosition = new Vector3(0f, 2.1f, 0f);
        visual.nameplate = nameplateObject.GetComponent<TextMesh>();
        // The null-coalescing operator binds looser than string concatenation, so a null name
        // shows as "Player " followed by the id.
        visual.nameplate.text = playerName ?? "Player " + playerId;
        visual.nameplate.fontSize = 64;
        visual.nameplate.characterSize = 0.075f;
        visual.nameplate.anchor = TextAnchor.MiddleCenter;
        visual.nameplate.alignment = TextAlignment.Center;
        visual.nameplate.color = new Color(1.0f, 0.87f, 0.82f, 1f);
        visual.nameplate.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        visual.nameplate.GetComponent<MeshRenderer>().sortingOrder = 100;

        // The second text mesh creates a high-contrast black outline without
        // adding textures or UI anchors. TextMesh has no native outline.
        var shadowObject = new GameObject("Remote Player Name Shadow", typeof(TextMesh));
        shadowObject.transform.SetParent(root.transform, false);
        // The shadow sits 0.005 units further along local z and uses sorting order 99 against the
        // nameplate's 100, so it draws behind the main text.
        shadowObject.transform.localPosition = new Vector3(0f, 2.1f, 0.005f);
        visual.nameplateShadow = shadowObject.GetComponent<TextMesh>();
        visual.nameplateShadow.font = visual.nameplate.font;
        visual.nameplateShadow.fontSize = visual.nameplate.fontSize;
        visual.nameplateShadow.characterSize = visual.nameplate.characterSize;
        visual.nameplateShadow.anchor = TextAnchor.MiddleCenter;
        visual.nameplateShadow.alignment = TextAlignment.Center;
        visual.nameplateShadow.color = new Color(0f, 0f, 0f, 0.92f);
        visual.nameplateShadow.GetComponent<MeshRenderer>().sortingOrder = 99;
        visual.nameplateShadow.text = visual.nameplate.text;
        return visual;
    }

    /// <summary>
    /// Returns the template's scale expressed relative to the source root, per axis. Example:
    /// template lossy scale (2,2,2) under a root of (0.5,0.5,0.5) gives (4,4,4). An axis whose root
    /// scale is within 0.0001 of zero keeps the raw lossy value instead of dividing.
    /// </summary>
    private static Vector3 GetRelativeScale(Transform source, Transform sourceRoot)
    {
        if (sourceRoot == null)
            return source.localScale;

        Vector3 sourceScale = source.lossyScale;
        Vector3 rootScale = sourceRoot.lossyScale;
        return new Vector3(
            Mathf.Abs(rootScale.x) > 0.0001f ? sourceScale.x / rootScale.x : sourceScale.x,
            Mathf.Abs(rootScale.y) > 0.0001f ? sourceScale.y / rootScale.y : sourceScale.y,
            Mathf.Abs(rootScale.z) > 0.0001f ? sourceScale.z / rootScale.z : sourceScale.z);
    }

    /// <summary>
    /// Returns null when source is null, lies outside sourceRoot or is sourceRoot itself, since
    /// those cases give an empty path.
    /// </summary>
    private static Transform RemapTransform(Transform source, Transform sourceRoot, Transform cloneRoot)
    {
        if (source == null)
            return null;

        string relativePath = GetRelativePath(source, sourceRoot);
        if (!string.IsNullOrEmpty(relativePath))
            return cloneRoot.Find(relativePath);

        return null;
    }

    /// <summary>
    /// The result has the same length as source, so slot indices stay aligned; missing or unmatched
    /// entries stay null. A null source array yields an empty array, never null.
    /// </summary>
    private static GameObject[] RemapWeapons(GameObject[] source, Transform sourceRoot, Transform cloneRoot)
    {
        if (source == null)
            return Array.Empty<GameObject>();

        var remapped = new GameObject[source.Length];
        for (int i = 0; i < source.Length; i++)
        {
            if (source[i] == null)
                continue;

            string path = GetRelativePath(source[i].transform, sourceRoot);
            Transform clone = string.IsNullOrEmpty(path) ? null : cloneRoot.Find(path);
            remapped[i] = clone != null ? clone.gameObject : null;
        }

        return remapped;
    }

    /// <summary>
    /// Builds a slash-joined name path from root down to target, e.g. root/Arm/Gun gives "Arm/Gun".
    /// Returns an empty string when the walk reaches the top of the hierarchy without meeting root,
    /// and also when target is root.
    /// </summary>
    private static string GetRelativePath(Transform target, Transform root)
    {
        var parts = new List<string>();
        Transform current = target;
        while (current != null && current != root)
        {
            parts.Insert(0, current.name);
            current = current.parent;
        }

        return current == root ? string.Join("/", parts.ToArray()) : string.Empty;
    }

    public void Push(PlayerSnapshot state)
    {
        // Only a snapshot whose tick differs from the last stored one is added to the timeline;
        // the nameplate, weapon and tint below are refreshed for every non-null snapshot,
        // duplicates included.
        if(state == null) return;

        // A duplicate network packet may carry a newer receive timestamp depending on how it
        // was drained; timeline samples must be idempotent by the authored state tick.
        if(!hasReceivedSnapshot || state.Tick != lastReceivedTick)
        {
            // Preserve enough timestamped history to straddle the interpolation
            // clock and avoid teleporting to the newest packet.
            if(buffer.Count > 0)
            {
                TimedSnapshot previous = buffer[buffer.Count - 1];
                // Velocity is sampled only for gaps between 5 ms and 0.5 s. Example: the previous
                // snapshot at (0,0,0) arrived 0.05 s ago and this one is at (1,2,0); dividing
                // gives (20,40,0), and projecting onto the ground plane leaves (20,0,0).
                float sampleInterval = Time.unscaledTime - previous.ReceivedAt;
                if(sampleInterval > 0.005f && sampleInterval < 0.5f)
                {
                    Vector3 liveVelocity = Vector3.ProjectOnPlane(
                        (state.Position - previous.State.Position) / sampleInterval,
                        Vector3.up);
                    // Ignore weapon/death teleports so one recovery tick cannot throw the limbs sideways.
                    if(liveVelocity.sqrMagnitude < 260f * 260f)
                        sampledPlanarVelocity = liveVelocity;
                }
            }

            buffer.Add(new TimedSnapshot
            {
                State = state,
                ReceivedAt = Time.unscaledTime
            });
            lastReceivedTick = state.Tick;
            hasReceivedSnapshot = true;
            // Keeps at most the 12 newest samples, dropping from the front so the list stays
            // ordered by arrival.
            while (buffer.Count > 12)
                buffer.RemoveAt(0);
        }

        if (nameplate != null)
        {
            // Bit 4 of MovementFlags is read as dead here; the nameplate then drops the health
            // line and turns grey.
            bool dead = (state.MovementFlags & 4) != 0;
            nameplate.text = dead
                ? (state.PlayerName ?? "Player " + PlayerId) + "\nDEAD"
                : (state.PlayerName ?? "Player " + PlayerId) + '\n' + state.Health + " HP";
            if (nameplateShadow != null) nameplateShadow.text = nameplate.text;
            nameplate.color = dead ? new Color(0.72f, 0.72f, 0.72f) : new Color(1.0f, 0.87f, 0.82f);
        }

        // A dead player is shown with slot 0, which hides every weapon; alternate is omitted, so
        // the last alternate choice is kept.
        if ((state.MovementFlags & 4) != 0)
            SetWeapon(0, 0);
        else
            SetWeapon(state.WeaponSlot, state.WeaponVariation, state.WeaponAlternate);
        ApplyAppearance(state.PrimaryColor, state.SecondaryColor, state.LightColor, state.GlowIntensity);
    }

    private void LateUpdate()
    {
        // Recoil and layer fading run before the empty-buffer check so they keep animating even
        // before any snapshot arrives.
        UpdateWeaponRecoil();
        UpdateAnimationLayers();

        if(buffer.Count == 0) return;

        // Render 100ms behind live time to tolerate network jitter.
        float renderTime = Time.unscaledTime - 0.1f;
        TimedSnapshot first = buffer[0];
        TimedSnapshot last = buffer[buffer.Count - 1];
        // Before the oldest sample's time, the body holds that sample's pose.
        if(renderTime <= first.ReceivedAt)
        {
            Apply(first.State.Position, first.State.Rotation);
            Animate(first.State);
            return;
        }

        // Finds the first sample received at or after renderTime and blends from its predecessor.
        // Example: samples at 10.00 and 10.05, now 10.13, so renderTime 10.03 and amount 0.03/0.05
        // = 0.6. Animation flags come from the later sample.
        for(int i = 1; i < buffer.Count; i++)
        {
            TimedSnapshot next = buffer[i];
            if(renderTime > next.ReceivedAt) continue;

            TimedSnapshot previous = buffer[i - 1];
            // The span floor of 1 ms prevents division by zero when two samples share a receive
            // time.
            float span = Mathf.Max(0.001f, next.ReceivedAt - previous.ReceivedAt);
            float amount = Mathf.Clamp01((renderTime - previous.ReceivedAt) / span);
            Apply(
                Vector3.Lerp(previous.State.Position, next.State.Position, amount),
                Quaternion.Slerp(previous.State.Rotation, next.State.Rotation, amount));
            Animate(next.State);
            return;
        }

        // Extrapolate at most 100ms past the newest sample, then hold.
        float clampedOverrun = Mathf.Clamp(renderTime - last.ReceivedAt, 0f, 0.1f);
        Apply(
            last.State.Position + last.State.Velocity * clampedOverrun,
            last.State.Rotation);
        Animate(last.State);
    }

    public void PlayWeaponFire(byte slot, byte variation, byte fireKind, Quaternion aimRotation, bool weaponAlternate = false)
    {
        // Switches the visible weapon first, so the lookup below and lastWeaponAlternate reflect
        // the slot and set named by this shot.
        SetWeapon(slot, variation, weaponAlternate);

        // Slot 0 maps to -1 and returns early, as does a slot beyond the weapon array or an
        // unmatched weapon object.
        int index = slot > 0 ? slot - 1 : -1;
        GameObject[] activeWeapons = lastWeaponAlternate ? alternateWeapons : baseWeapons;
        if (index < 0 || index >= activeWeapons.Length || activeWeapons[index] == null)
            return;

        Transform weapon = activeWeapons[index].transform;
        PlayMuzzleFlash(activeWeapons[index], slot, fireKind, aimRotation);

        foreach (Animator animator in animators)
        {
            SetFloatIfPresent(animator, "ShootSpeed", 1f);
            // Slot 5 with fire kind 9 fires the Spray trigger; every other shot fires Shoot.
            SetTriggerIfPresent(animator, slot == 5 && fireKind == 9 ? "Spray" : "Shoot");
        }

        // The rest pose is captured only when a different weapon starts recoiling, so rapid shots
        // on one weapon do not save an already-offset pose as the rest pose.
        if (recoilingWeapon != weapon)
        {
            RestoreWeaponRecoil();
            recoilingWeapon = weapon;
            weaponRestPosition = weapon.localPosition;
            weaponRestRotation = weapon.localRotation;
        }

        // Each shot restarts a 75 ms recoil at full strength: 0.055 units back along local z and
        // pitched -5 degrees, which UpdateWeaponRecoil eases back to rest.
        recoilUntil = Time.unscaledTime + 0.075f;
        weapon.localPosition = weaponRestPosition + Vector3.back * 0.055f;
        weapon.localRotation = weaponRestRotation * Quaternion.Euler(-5f, 0f, 0f);
    }

    public void PlayPlayerAnimation(PlayerAnimationEvent animation)
    {
        if (animation == null)
            return;

        // Each action sets its parameter only on animators whose controller declares it with the
        // matching type.
        foreach (Animator candidate in animators)
        {
            if (animation.Action == PlayerAnimationAction.Punch)
            {
                SetFloatIfPresent(candidate, "PunchSpeed", animation.Speed);
                SetTriggerIfPresent(candidate, "Punch");
            }
            else if (animation.Action == PlayerAnimationAction.CoinToss)
            {
                SetTriggerIfPresent(candidate, "CoinToss");
            }
            else if (animation.Action == PlayerAnimationAction.Parry)
            {
                SetTriggerIfPresent(candidate, "Parry");
            }
            else if (animation.Action == PlayerAnimationAction.Jump)
            {
                SetTriggerIfPresent(candidate, "Jump");
            }
            else if (animation.Action == PlayerAnimationAction.Land)
            {
                // Speed is clamped to 0..1 and used as the landing layer weight; it is set only on
                // animators with more than one layer, then faded each frame by
                // UpdateAnimationLayers.
                landingLayerWeight = Mathf.Clamp01(animation.Speed);
                if (candidate.layerCount > 1)
                    candidate.SetLayerWeight(1, landingLayerWeight);
            }
        }
    }

    public void PlayCoinProjectile(CoinProjectileEvent coin)
    {
        // Events for other players are ignored, so each visual only spawns its own player's coins.
        if (coin == null || coin.OwnerPlayerId != PlayerId)
            return;

        GameObject[] activeWeapons = lastWeaponAlternate ? alternateWeapons : baseWeapons;
        if (activeWeapons == null || activeWeapons.Length == 0 || activeWeapons[0] == null)
            return;

        GameObject coinPrefab = null;
        // The coin prefab is read from the Revolver script kept on the clone's first weapon slot
        // in the currently shown set.
        Revolver revolver = activeWeapons[0].GetComponentInChildren<Revolver>(true);
        if (revolver != null)
            coinPrefab = revolver.coin;
        if (coinPrefab == null)
            return;

        PlayPrefabOneShots(coinPrefab, coin.Position);
        // Destroyed coins compare equal to null under Unity's object equality, so they are pruned
        // first; the oldest live ones are then destroyed until fewer than 8 remain before the new
        // coin is added.
        for (int i = remoteCoinInstances.Count - 1; i >= 0; i--)
            if (remoteCoinInstances[i] == null) remoteCoinInstances.RemoveAt(i);
        while (remoteCoinInstances.Count >= 8)
        {
            if (remoteCoinInstances[0] != null) Destroy(remoteCoinInstances[0]);
            remoteCoinInstances.RemoveAt(0);
        }

        // Spawn a cosmetic copy of the authored coin prefab with its
        // behaviours, colliders and physics disabled.
        GameObject pooled = InstantiateCosmeticProjectile(
            coinPrefab,
            coin.Position,
            coin.Rotation,
            coin.Velocity,
            coin.Gravity,
            coin.AngularVelocity,
            5f,
            "Bloodlink Remote Coin " + PlayerId);
        if (pooled == null)
            return;
        remoteCoinInstances.Add(pooled);
    }

    public void PlayNailProjectile(NailProjectileEvent projectile)
    {
        if (projectile == null || projectile.OwnerPlayerId != PlayerId)
            return;

        GameObject[] activeWeapons = lastWeaponAlternate ? alternateWeapons : baseWeapons;
        // Nails come from the third slot's Nailgun; visual kinds 1 and 3 use the heated nail
        // prefab, any other kind the plain nail.
        if (activeWeapons == null || activeWeapons.Length <= 2 || activeWeapons[2] == null)
            return;

        Nailgun nailgun = activeWeapons[2].GetComponentInChildren<Nailgun>(true);
        if (nailgun == null) return;
        GameObject prefab = projectile.VisualKind == 1 || projectile.VisualKind == 3
            ? nailgun.heatedNail
            : nailgun.nail;
        if (prefab == null) return;
        for (int i = remoteNailInstances.Count - 1; i >= 0; i--)
            if (remoteNailInstances[i] == null) remoteNailInstances.RemoveAt(i);
        // Up to 40 nails are kept; the oldest are destroyed first and each new one lives 3
        // seconds.
        while (remoteNailInstances.Count >= 40)
        {
            if (remoteNailInstances[0] != null) Destroy(remoteNailInstances[0]);
            remoteNailInstances.RemoveAt(0);
        }
        GameObject pooled = InstantiateCosmeticProjectile(
            prefab, projectile.Position, projectile.Rotation, projectile.Velocity,
            projectile.Gravity, projectile.AngularVelocity, 3f,
            "Bloodlink Remote Nail Projectile " + PlayerId);
        if (pooled == null) return;
        remoteNailInstances.Add(pooled);
    }

    public void PlayRocketProjectile(RocketProjectileEvent projectile)
    {
        if (projectile == null || projectile.OwnerPlayerId != PlayerId)
            return;

        GameObject[] activeWeapons = lastWeaponAlternate ? alternateWeapons : baseWeapons;
        // Rockets come from the fifth slot's RocketLauncher: visual kind 1 uses the cannonball, 2
        // the napalm projectile, any other kind the rocket prefab.
        if (activeWeapons == null || activeWeapons.Length <= 4 || activeWeapons[4] == null)
            return;

        RocketLauncher launcher = activeWeapons[4].GetComponentInChildren<RocketLauncher>(true);
        if (launcher == null) return;
        GameObject prefab = projectile.VisualKind == 1
            ? (launcher.cannonBall != null ? launcher.cannonBall.gameObject : null)
            : projectile.VisualKind == 2
                ? (launcher.napalmProjectile != null ? launcher.napalmProjectile.gameObject : null)
                : launcher.rocket;
        if (prefab == null) return;
        for (int i = remoteRocketInstances.Count - 1; i >= 0; i--)
            if (remoteRocketInstances[i] == null) remoteRocketInstances.RemoveAt(i);
        // Up to 12 projectiles are kept; the oldest are destroyed first and each new one lives 4
        // seconds.
        while (remoteRocketInstances.Count >= 12)
        {
            if (remoteRocketInstances[0] != null) Destroy(remoteRocketInstances[0]);
            remoteRocketInstances.RemoveAt(0);
        }
        GameObject pooled = InstantiateCosmeticProjectile(
            prefab, projectile.Position, projectile.Rotation, projectile.Velocity,
            projectile.Gravity, projectile.AngularVelocity, 4f,
            "Bloodlink Remote Rocket Projectile " + PlayerId);
        if (pooled == null) return;
        remoteRocketInstances.Add(pooled);
    }

    /// <summary>
    /// Returns an active, non-colliding copy of prefab whose motion is handed to
    /// CosmeticProjectileFlight with the given velocity, gravity, spin and lifetime; returns null
    /// for a null prefab.
    /// </summary>
    private static GameObject InstantiateCosmeticProjectile(
        GameObject prefab,
        Vector3 position,
        Quaternion rotation,
        Vector3 velocity,
        Vector3 gravity,
        Vector3 angularVelocity,
        float lifetime,
        string objectName)
    {
        if (prefab == null) return null;
        // Instantiate under an inactive holder so Awake() cannot run before the
        // copy's components have been disabled.
        var guard = new GameObject("Bloodlink Inactive Projectile Guard");
        guard.SetActive(false);
        GameObject pooled = Instantiate(prefab, position, rotation, guard.transform);
        if (pooled == null)
        {
            Destroy(guard);
            return null;
        }
        pooled.name = objectName;
        // The copy is deactivated itself so it stays inactive after it leaves the inactive holder
        // below.
        pooled.SetActive(false);
        foreach (var behaviour in pooled.GetComponentsInChildren<Behaviour>(true)) behaviour.enabled = false;
        foreach (var collider in pooled.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        foreach (var body in pooled.GetComponentsInChildren<Rigidbody>(true))
        {
            body.isKinematic = true; body.useGravity = false;
            body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero;
        }
        foreach (var audio in pooled.GetComponentsInChildren<AudioSource>(true))
        {
            audio.Stop(); audio.enabled = false;
        }
        foreach (var renderer in pooled.GetComponentsInChildren<Renderer>(true)) renderer.enabled = true;
        pooled.AddComponent<CosmeticProjectileFlight>().Initialize(velocity, gravity, angularVelocity, lifetime);
        // Detaching with world position kept happens before the holder is destroyed, since
        // destroying a parent also destroys its children.
        pooled.transform.SetParent(null, true);
        Destroy(guard);
        pooled.SetActive(true);
        return pooled;
    }

    /// <summary>
    /// Picks a socket and an FX prefab from the weapon script matching slot 1 to 5. Rocket fire
    /// kind 9 plays the launcher's own napalm particles in place and returns; otherwise the prefab
    /// is spawned at the socket, or a brief point light is made when none is found.
    /// </summary>
    private static void PlayMuzzleFlash(GameObject weapon, byte slot, byte fireKind, Quaternion aimRotation)
    {
        if (weapon == null) return;

        // Match each V1 weapon script's real FX object.
        GameObject prefabOverride = null;
        Transform socket = null;
        if (slot == 1)
        {
            Revolver revolver = weapon.GetComponentInChildren<Revolver>(true);
            if (revolver != null && revolver.gunBarrel != null) socket = revolver.gunBarrel.transform;
        }
        else if (slot == 2)
        {
            Shotgun shotgun = weapon.GetComponentInChildren<Shotgun>(true);
            if (shotgun != null)
            {
                prefabOverride = shotgun.muzzleFlash;
                if (shotgun.shootPoints != null && shotgun.shootPoints.Length > 0) socket = shotgun.shootPoints[0];
            }
        }
        else if (slot == 3)
        {
            Nailgun nailgun = weapon.GetComponentInChildren<Nailgun>(true);
            if (nailgun != null)
            {
                prefabOverride = fireKind == 7 ? nailgun.muzzleFlash2 : nailgun.muzzleFlash;
                if (nailgun.shootPoints != null && nailgun.shootPoints.Length > 0)
                {
                    // barrelNum is clamped into the shootPoints range, so an out-of-range value
                    // still selects the first or last barrel.
                    int index = Mathf.Clamp(nailgun.barrelNum, 0, nailgun.shootPoints.Length - 1);
                    if (nailgun.shootPoints[index] != null) socket = nailgun.shootPoints[index].transform;
                }
            }
        }
        else if (slot == 4)
        {
            Railcannon cannon = weapon.GetComponentInChildren<Railcannon>(true);
            if (cannon != null) socket = cannon.shootPoint;
        }
        else if (slot == 5)
        {
            RocketLauncher launcher = weapon.GetComponentInChildren<RocketLauncher>(true);
            if (launcher != null)
            {
                const byte angryFireKind = 9;
                prefabOverride = launcher.muzzleFlash;
                socket = launcher.shootPoint;
                if (fireKind == angryFireKind)
                {
                    ParticleSystem napalmFlash = launcher.napalmMuzzleFlashParticles;
                    if (napalmFlash != null)
                    {
                        if (socket == null) socket = napalmFlash.transform;
                        // The rig's own napalm particle system is moved to the barrel and aimed
                        // before playing; nothing new is spawned in this case.
                        napalmFlash.transform.SetPositionAndRotation(socket.position, aimRotation);
                        napalmFlash.Play(true);
                        return;
                    }
                }
            }
        }

        // Any slot without a found socket flashes at the weapon's own transform.
        if (socket == null) socket = weapon.transform;
        if (prefabOverride != null)
        {
            // Sounds are replayed as separate spatial one-shots while the prefab copy has its own
            // audio silenced, so each sound plays once through PlayPrefabOneShots.
            PlayPrefabOneShots(prefabOverride, socket.position);
            GameObject instance = Instantiate(prefabOverride, socket.position, aimRotation);
            foreach (var audio in instance.GetComponentsInChildren<AudioSource>(true))
            {
                audio.Stop(); audio.enabled = false;
            }
            foreach (var collider in instance.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (var body in instance.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true; body.useGravity = false;
            }
            foreach (var particles in instance.GetComponentsInChildren<ParticleSystem>(true)) particles.Play(true);
            // The spawned flash is removed after 1.25 seconds.
            Destroy(instance, 1.25f);
            return;
        }

        // Fall back to a short point light when no V1 FX prefab exists.
        var flashObject = new GameObject("Bloodlink Remote Muzzle Flash");
        flashObject.transform.SetPositionAndRotation(socket.position, aimRotation);
        Light light = flashObject.AddComponent<Light>();
        light.type = LightType.Point;
        // Slot 4 gets a blue, brighter and wider light (intensity 5, range 5); all other slots an
        // orange one (2.5, 2.25), each removed after 80 ms.
        light.color = slot == 4 ? new Color(0.2f, 0.8f, 1f) : new Color(1f, 0.32f, 0.08f);
        light.intensity = slot == 4 ? 5f : 2.5f;
        light.range = slot == 4 ? 5f : 2.25f;
        Destroy(flashObject, 0.08f);
    }

    /// <summary>
    /// Replays at most four non-looping clips found on the prefab as 3D sounds at position, copying
    /// volume, pitch, distances and rolloff but with Doppler turned off; the prefab itself is never
    /// instantiated.
    /// </summary>
    private static void PlayPrefabOneShots(GameObject prefab, Vector3 position)
    {
        if (prefab == null)
            return;

        AudioSource[] sources = prefab.GetComponentsInChildren<AudioSource>(true);
        int played = 0;
        for (int i = 0; i < sources.Length && played < 4; i++)
        {
            AudioSource source = sources[i];
            if (source == null || source.clip == null || source.loop)
                continue;

            GameObject audioObject = new GameObject("Bloodlink spatial sound")
            {
                transform = { position = position }
            };
            AudioSource replay = audioObject.AddComponent<AudioSource>();
            replay.clip = source.clip;
            replay.volume = Mathf.Clamp01(source.volume);
            replay.pitch = Mathf.Clamp(source.pitch, 0.25f, 3f);
            replay.spatialBlend = 1f;
            replay.minDistance = Mathf.Max(0.1f, source.minDistance);
            // Max distance is capped at 80 and kept at least 0.1 above the min distance. Example:
            // min 0.05 and max 500 become 0.1 and 80.
            replay.maxDistance = Mathf.Max(replay.minDistance + 0.1f, Mathf.Min(80f, source.maxDistance));
            replay.rolloffMode = source.rolloffMode;
            replay.dopplerLevel = 0f;
            replay.Play();
            // Pitch and clip length define the actual lifetime.
            Destroy(audioObject, Mathf.Max(0.25f, source.clip.length / Mathf.Max(0.25f, Mathf.Abs(replay.pitch)) + 0.2f));
            played++;
        }
    }

    private void UpdateWeaponRecoil()
    {
        if (recoilingWeapon == null)
            return;

        if (Time.unscaledTime >= recoilUntil)
        {
            RestoreWeaponRecoil();
            return;
        }

        // t falls linearly from 1 to 0 over the 75 ms window. Example: with 37.5 ms left, t is
        // 0.5, so the weapon is 0.0275 back and pitched -2.5 degrees.
        float t = Mathf.Clamp01((recoilUntil - Time.unscaledTime) / 0.075f);
        recoilingWeapon.localPosition = weaponRestPosition + Vector3.back * (0.055f * t);
        recoilingWeapon.localRotation = weaponRestRotation * Quaternion.Euler(-5f * t, 0f, 0f);
    }

    /// <summary>
    /// Returns the weapon to its stored rest pose and clears the recoil state so the next shot
    /// captures a fresh rest pose.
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

    private void Apply(Vector3 position, Quaternion rotation)
    {
        // Only yaw is kept for the wrapper; pitch is applied to bones by ApplyRemoteAim and roll
        // is discarded.
        float yaw = rotation.eulerAngles.y;

        // Smooth small corrections; jumps of 20 units or more snap directly.
        if (hasRenderedPosition && (position - transform.position).sqrMagnitude < 20f * 20f)
        {
            // The blend factor comes from PlayerPositionCorrectionPolicy for this frame's unscaled
            // delta, so corrections keep easing while the game's time scale is changed.
            position = Vector3.Lerp(
                transform.position,
                position,
                PlayerPositionCorrectionPolicy.RemoteBlend(Time.unscaledDeltaTime));
        }
        hasRenderedPosition = true;

        transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));

        Camera cam = Camera.main;
        if (cam != null && nameplate != null)
        {
            // The rotation points the text's forward axis away from the camera, the orientation in
            // which TextMesh text reads normally; the shadow gets the same rotation so it stays
            // aligned behind it.
            Quaternion look = Quaternion.LookRotation(nameplate.transform.position - cam.transform.position);
            nameplate.transform.rotation = look;
            if (nameplateShadow != null)
                nameplateShadow.transform.rotation = look;
        }
    }

    /// <summary>
    /// Called from LateUpdate, which runs after the animators evaluate, so the facing and aim bone
    /// rotations written at the end override the animated pose for that frame.
    /// </summary>
    private void Animate(PlayerSnapshot state)
    {
        if (animators.Count == 0)
            return;

        // Fall back to the locally sampled displacement when the snapshot
        // reports almost no planar motion but the body is moving.
        Vector3 planarVelocity = Vector3.ProjectOnPlane(state.Velocity, Vector3.up);
        // Uses the sampled speed when the snapshot reports under 0.5 units per second of planar
        // motion but the sampled speed is above that.
        if (planarVelocity.sqrMagnitude < 0.5f * 0.5f && sampledPlanarVelocity.sqrMagnitude > 0.5f * 0.5f)
            planarVelocity = sampledPlanarVelocity;

        // World velocity is turned into the body's local frame and divided by 15, so a forward
        // speed of 15 units per second gives a VelY of 1.
        Vector3 localVelocity = transform.InverseTransformDirection(planarVelocity) / 15f;
        bool dodge = (state.MovementFlags & 1) != 0;
        bool sliding = (state.MovementFlags & 2) != 0;
        bool grounded = (state.MovementFlags & 8) != 0;
        bool bigWeapon = state.WeaponSlot >= 3;
        // Here death needs both flag bit 4 and zero health, whereas Push hides weapons and greys
        // the nameplate on the flag alone.
        bool dead = (state.MovementFlags & 4) != 0 && state.Health == 0;

        if (lastDeadState != (dead ? 1 : 0))
        {
            lastDeadState = dead ? 1 : 0;
            foreach (Animator candidate in animators)
            {
                // Both Dead and IsDead (and both Death and Die triggers) are written; each lands
                // only where the controller declares that name with that type.
                SetBoolIfPresent(candidate, "Dead", dead);
                SetBoolIfPresent(candidate, "IsDead", dead);
                if (dead)
                {
                    SetTriggerIfPresent(candidate, "Death");
                    SetTriggerIfPresent(candidate, "Die");
                }
            }
            // On revival the snapshot's weapon is shown again, since Push showed slot 0 while the
            // player was flagged dead.
            if (!dead)
                SetWeapon(state.WeaponSlot, state.WeaponVariation, state.WeaponAlternate);
        }

        foreach (Animator animator in animators)
        {
            SetBoolIfPresent(animator, "Dodging", dodge && !sliding);
            SetBoolIfPresent(animator, "Sliding", sliding);
            SetBoolIfPresent(animator, "InAir", !grounded);
            SetBoolIfPresent(animator, "BigWeapon", bigWeapon);
            SetFloatIfPresent(animator, "VelX", dead ? 0f : localVelocity.x);
            SetFloatIfPresent(animator, "VelY", dead ? 0f : localVelocity.z);
        }

        // Diagnostic logging is throttled to once every 5 seconds, skipping animators that are
        // uninitialized or have no controller or layers.
        if (Time.unscaledTime >= nextAnimatorDiagnosticAt)
        {
            nextAnimatorDiagnosticAt = Time.unscaledTime + 5f;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin != null)
            {
                foreach (Animator animator in animators)
                {
                    if (animator == null || !animator.isInitialized || animator.runtimeAnimatorController == null || animator.layerCount == 0)
                        continue;

                    AnimatorStateInfo state0 = animator.GetCurrentAnimatorStateInfo(0);
                    plugin.LogRemoteAnimatorDiagnostics(
                        "Remote V1 animation state player " + PlayerId +
                        ": state=" + state0.fullPathHash +
                        ", time=" + state0.normalizedTime.ToString("F2") +
                        ", SnapshotVel=" + state.Velocity.ToString("F2") +
                        ", LocalVel=" + localVelocity.ToString("F2") +
                        ", Flags=" + state.MovementFlags +
                        ", Dead=" + dead +
                        ", VelX=" + animator.GetFloat("VelX").ToString("F2") +
                        ", VelY=" + animator.GetFloat("VelY").ToString("F2") +
                        ", InAir=" + animator.GetBool("InAir") +
                        ", Sliding=" + animator.GetBool("Sliding") +
                        ", Dodging=" + animator.GetBool("Dodging") + ".");
                }
            }
        }

        UpdateModelFacing(state, sliding);
        ApplyRemoteAim(state.ViewRotation, bigWeapon);
    }

    private void UpdateModelFacing(PlayerSnapshot state, bool sliding)
    {
        if (modelRoot == null)
            return;

        // The body normally faces the wrapper's yaw; while sliding faster than 1 unit per second
        // it faces the planar travel direction instead.
        Quaternion target = Quaternion.Euler(0f, transform.eulerAngles.y, 0f) * modelBaseLocalRotation;
        Vector3 planarVelocity = Vector3.ProjectOnPlane(state.Velocity, Vector3.up);
        // Orient a slide to its actual travel direction instead of player yaw.
        if (sliding && planarVelocity.sqrMagnitude > 1f)
            target = Quaternion.LookRotation(planarVelocity.normalized, Vector3.up) * modelBaseLocalRotation;
        // Exponential smoothing independent of frame rate: at 60 fps the step is 1 - exp(-12/60),
        // about 0.18 of the remaining angle per frame.
        modelRoot.rotation = Quaternion.Slerp(modelRoot.rotation, target, 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime));
    }

    private void UpdateAnimationLayers()
    {
        if (landingLayerWeight <= 0f)
            return;

        // The landing layer fades back to zero and leaves base locomotion in charge.
        landingLayerWeight = Mathf.MoveTowards(landingLayerWeight, 0f, Time.unscaledDeltaTime * 3f);
        foreach (Animator animator in animators)
        {
            if (animator != null && animator.layerCount > 1)
                animator.SetLayerWeight(1, landingLayerWeight);
        }
    }

    private void ApplyRemoteAim(Quaternion viewRotation, bool bigWeapon)
    {
        if (remoteHead != null)
            remoteHead.rotation = viewRotation;

        if (remoteChest != null)
        {
            // The torso follows part of the vertical aim.
            float pitch = viewRotation.eulerAngles.x;
            // eulerAngles.x is in 0..360, so it is wrapped to -180..180 first. Example: 350
            // becomes -10, and the chest pitches -3.5 degrees.
            if (pitch > 180f)
                pitch -= 360f;
            remoteChest.localRotation = Quaternion.Euler(pitch * 0.35f, 0f, 0f);
        }

        if (remoteRightArm == null)
            return;

        // Big weapons keep the upper arm's animated pose.
        if (!bigWeapon)
            AimRemoteArm(remoteRightArm, viewRotation);

        // The forearm is aimed separately.
        if (remoteRightArm.childCount > 0)
            AimRemoteArm(remoteRightArm.GetChild(0), viewRotation);
    }

    /// <summary>
    /// Sets the bone's world rotation to the view rotation, then turns it 90 degrees about its own
    /// X axis and 180 about its own Y; the two local turns are applied in that order.
    /// </summary>
    private static void AimRemoteArm(Transform arm, Quaternion viewRotation)
    {
        if (arm == null)
            return;

        arm.rotation = viewRotation;
        arm.Rotate(Vector3.right, 90f, Space.Self);
        arm.Rotate(Vector3.up, 180f, Space.Self);
    }

    private void SetWeapon(byte slot, byte variation, bool? alternate = null)
    {
        // A null alternate keeps the previous choice, as Push does for dead players and Animate
        // does not.
        bool useAlternate = alternate ?? lastWeaponAlternate;
        // Returns without touching objects or triggers when slot, variation and set all match the
        // current state.
        if (hasWeaponState && lastWeaponSlot == slot && lastWeaponVariation == variation && lastWeaponAlternate == useAlternate)
        {
            return;
        }

        // The first call only establishes the state, so ChangeWeapon is triggered only on later
        // changes.
        bool weaponChanged = hasWeaponState;
        hasWeaponState = true;
        lastWeaponSlot = slot;
        lastWeaponVariation = variation;
        lastWeaponAlternate = useAlternate;

        // Slot 0 hides every weapon.
        int activeIndex = slot > 0 ? slot - 1 : -1;
        // The base and alternate sets are switched together, so at most one object, at index slot
        // minus one, is shown across both sets.
        for (int i = 0; i < baseWeapons.Length; i++)
            if (baseWeapons[i] != null)
                baseWeapons[i].SetActive(i == activeIndex && !useAlternate);
        for (int i = 0; i < alternateWeapons.Length; i++)
            if (alternateWeapons[i] != null)
                alternateWeapons[i].SetActive(i == activeIndex && useAlternate);

        if (weaponChanged)
            foreach (Animator animator in animators)
                SetTriggerIfPresent(animator, "ChangeWeapon");
    }

    /// <summary>
    /// Skips all work when the four values match the last applied ones, since Push calls this for
    /// every snapshot.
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
        // Glow scales the light color linearly. Example: glow 128 gives emission at 128/255, about
        // 0.5 of the light color.
        Color emission = lightColor * (glow / 255f);

        // Write both the legacy and the newer color property names, leaving
        // accent detection to renderer and material names.
        int colorId = Shader.PropertyToID("_Color");
        int baseColorId = Shader.PropertyToID("_BaseColor");
        int emissionId = Shader.PropertyToID("_EmissionColor");
        for (int i = 0; i < visualRenderers.Length; i++)
        {
            Renderer renderer = visualRenderers[i];
            if (renderer == null) continue;
            string materialName = renderer.sharedMaterial != null ? renderer.sharedMaterial.name : string.Empty;
            string hint = (renderer.gameObject.name + ' ' + materialName).ToLowerInvariant();
            // Each renderer is classed by its lowercased object and material name; light-detail
            // words take priority over secondary-detail words, and anything else gets the primary
            // color.
            Color detailColor = IsLightDetail(hint) ? lightColor : IsSecondaryDetail(hint) ? secondaryColor : primaryColor;

            MaterialPropertyBlock block = appearanceBlocks[i];
            // The block is read from the renderer first so properties already set on it survive;
            // only the three colors are overwritten.
            renderer.GetPropertyBlock(block);
            block.SetColor(colorId, detailColor);
            block.SetColor(baseColorId, detailColor);
            block.SetColor(emissionId, emission);
            renderer.SetPropertyBlock(block);
        }
    }
    private static bool IsLightDetail(string hint) =>
        hint.Contains("eye") || hint.Contains("light") || hint.Contains("glow") ||
        hint.Contains("emiss") || hint.Contains("led");

    private static bool IsSecondaryDetail(string hint) =>
        hint.Contains("secondary") || hint.Contains("accent") ||
        hint.Contains("trim") || hint.Contains("panel") ||
        hint.Contains("joint");

    private void SetBoolIfPresent(Animator animator, string name, bool value)
    {
        if (HasParameter(animator, name, AnimatorControllerParameterType.Bool))
            animator.SetBool(name, value);
    }

    private void SetFloatIfPresent(Animator animator, string name, float value)
    {
        if (HasParameter(animator, name, AnimatorControllerParameterType.Float))
            animator.SetFloat(name, value);
    }

    private void SetTriggerIfPresent(Animator animator, string name)
    {
        if (HasParameter(animator, name, AnimatorControllerParameterType.Trigger))
            animator.SetTrigger(name);
    }

    /// <summary>
    /// Stores one combined key per declared parameter, replacing any earlier set for this animator.
    /// </summary>
    private void CacheAnimatorParameters(Animator animator)
    {
        if (animator == null)
            return;

        var keys = new HashSet<int>();
        foreach (AnimatorControllerParameter parameter in animator.parameters)
            keys.Add(ParameterKey(parameter.nameHash, parameter.type));
        animatorParameterHashes[animator] = keys;
    }

    private static string GetAnimatorParameterSummary(Animator animator)
    {
        if (animator == null)
            return "<no animator>";

        AnimatorControllerParameter[] parameters = animator.parameters;
        var builder = new StringBuilder(parameters.Length * 16);
        for (int i = 0; i < parameters.Length; i++)
        {
            if (i != 0)
                builder.Append(", ");
            builder.Append(parameters[i].name).Append(':').Append(parameters[i].type);
        }
        return builder.ToString();
    }

    private bool HasParameter(Animator animator, string name, AnimatorControllerParameterType type)
    {
        if (animator == null)
            return false;

        // An animator missing from the cache, or cached with an empty set, is read again, so an
        // animator with no parameters re-reads them on every lookup.
        if (!animatorParameterHashes.TryGetValue(animator, out HashSet<int> keys) || keys.Count == 0)
            CacheAnimatorParameters(animator);

        return animatorParameterHashes.TryGetValue(animator, out keys) &&
            keys.Contains(ParameterKey(Animator.StringToHash(name), type));
    }

    /// <summary>
    /// Combines the name hash with the parameter type, so a Bool and a Trigger with the same name
    /// get different keys. Multiplication binds tighter than XOR, so this is (nameHash * 397) ^
    /// type.
    /// </summary>
    private static int ParameterKey(int nameHash, AnimatorControllerParameterType type)
    {
        return nameHash * 397 ^ (int)type;
    }

    private struct TimedSnapshot
    {
        public PlayerSnapshot State;
        /// <summary>
        /// Receive time on the unscaled clock, the same clock LateUpdate uses for its render time.
        /// </summary>
        public float ReceivedAt;
    }
}
