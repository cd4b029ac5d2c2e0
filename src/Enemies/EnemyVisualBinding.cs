/*
 * Extends the enemy binding with three more channels: local transforms of boss bones, particle and
 * light effects, and a 16-bit set of boss-specific flags. On the sender, CaptureBossPoses,
 * CaptureEffects and CaptureSpecial read state from the game's boss components. On the replica,
 * ReceiveBossPoses and ReceiveEffects store remote data, and ApplyBossPoses, ApplyEffects and
 * ApplySpecial write it each frame. Component lookups happen once through DiscoverPoseTypes and
 * DiscoverSpecial, while effects are rediscovered on a throttle like meshes. Each Apply records
 * the values it overwrites the first time it takes control, and the matching Restore writes them
 * back.
 */
namespace ULTRAKILL.Bloodlink.Enemies;

using System;
using ULTRAKILL.Bloodlink.Networking;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ULTRAKILL.Bloodlink.Levels;
using UnityEngine;
using Object = UnityEngine.Object;

internal sealed partial class EnemyVisualBinding : IDisposable {
    /// <summary>
    /// Reused list, so pose capture allocates only the returned array.
    /// </summary>
    private readonly List<EnemyBossPose> poseCaptureScratch = new List<EnemyBossPose>(12);
    /// <summary>
    /// Latest poses from the sender; kept empty rather than null so ApplyBossPoses can iterate
    /// without checks.
    /// </summary>
    private EnemyBossPose[] bossPoses = Array.Empty<EnemyBossPose>();
    private readonly Dictionary<byte, PoseBinding> poseBindings = new Dictionary<byte, PoseBinding>();
    /// <summary>
    /// Pose state per role. Before holds the local transform from before the first sync, and Last
    /// holds the value written most recently, which RestorePose compares against to see whether the
    /// game has moved the target since.
    /// </summary>
    private sealed class PoseBinding {
        internal Transform Target;
        internal Quaternion Before, Last;
        internal Vector3 BeforePosition, LastPosition, BeforeScale, LastScale;
        internal bool FullTransform;
        internal bool Controlled;
    }
    /// <summary>
    /// Effect counterpart of MeshBinding. Exactly one of Particles and Light is set, the Original
    /// fields are read once, and AppliedFlags lets ApplyEffects skip a state it has already
    /// written.
    /// </summary>
    private sealed class EffectBinding {
        internal Component Component;
        internal ParticleSystem Particles;
        internal Light Light;
        internal ulong Key;
        internal bool OriginalPlaying, OriginalEmission, OriginalLightEnabled;
        internal bool Controlled, HasAppliedFlags;
        internal byte AppliedFlags;
        internal int OriginalLayer, LastLayer;
        internal bool LayerControlled;
    }
    private readonly Dictionary<Component, EffectBinding> rememberedEffects = new Dictionary<Component, EffectBinding>();
    private readonly Dictionary<ulong, EffectBinding> effectsByKey = new Dictionary<ulong, EffectBinding>();
    private readonly List<EffectBinding> orderedEffects = new List<EffectBinding>();
    private readonly List<Component> removedEffects = new List<Component>();
    private readonly HashSet<ulong> effectCollisions = new HashSet<ulong>();
    private readonly HashSet<ulong> remoteEffectKeys = new HashSet<ulong>();
    private readonly List<ParticleSystem> particleDiscoveryScratch = new List<ParticleSystem>();
    private readonly List<Light> lightDiscoveryScratch = new List<Light>();
    private EnemyEffectState[] lastEffectCapture;
    private EnemyEffectState[] remoteEffects;
    private float nextEffectDiscovery;
    private bool warnedEffectLimit;
    private V2 v2;
    private Streetcleaner cleaner;
    private BossHealthBar nativeBossBar;
    private MinosPrime minos;
    private SisyphusPrime sisyphus;
    private Drone providence;
    private MaliciousFace maliciousFace;
    private bool poseTypesKnown;
    /// <summary>
    /// Each controlled flag marks that the matching before value has been recorded, so repeated
    /// ApplySpecial calls do not overwrite the baseline with synced values.
    /// </summary>
    private bool bossBarControlled, beforeBossBarEnabled, specialKnown, fireControlled, firePlaying, beforeDamaging;
    private bool beforeFirstPhase, beforeEscaping, beforeV2Dead, beforeSlideOnly, beforeIntro, beforeActive, v2Controlled;
    private float beforeDamageMultiplier;
    private EnemyIdentifierIdentifier[] v2HitboxSource;
    private readonly List<Collider> v2Hitboxes = new List<Collider>();
    private readonly Dictionary<Collider, bool> beforeV2Hitboxes = new Dictionary<Collider, bool>();
    private readonly List<GameObject> primeEffects = new List<GameObject>();
    /// <summary>
    /// playOnAwake values overridden by EnableGeometryPath, keyed by source.
    /// </summary>
    private readonly Dictionary<AudioSource, bool> visualAudioAwake = new Dictionary<AudioSource, bool>();
    private ParticleSystem fireParticles;
    private Light fireLamp;
    private AudioSource fireAudio;
    private Transform firePoint, warningSprite;
    private Vector3 warningScale;
    private bool warningControlled, primeControlled, primeWasEnraged, primeVisualSpawned;
    private bool nativeReferencesPrepared;
    /// <summary>
    /// Runs once per binding. The flag is set before the lookups, so boss components added later
    /// are not seen.
    /// </summary>
    private void DiscoverPoseTypes() {
        if (poseTypesKnown || owner == null) return;
        poseTypesKnown = true;
        maliciousFace = owner.GetComponent<MaliciousFace>();
        v2 = owner.GetComponent<V2>();
        minos = owner.GetComponent<MinosPrime>();
        sisyphus = owner.GetComponent<SisyphusPrime>();
        providence = owner.GetComponent<Drone>();
        DiscoverNativePoseTargets();
    }
    /// <summary>
    /// Maps roles to transforms. Role 16 is the malicious face head, 1 the V2 animator object, 2
    /// and 3 the first two V2 aim transforms, 4 and 5 the prime aiming bones, 6 and 7 the
    /// Streetcleaner bones, and 8 to 15 the Providence wings; for example, role 11 is
    /// rotatorWings[3] when there are at least four. Roles above 16 come from the native table. A
    /// result that is the root or belongs to another enemy is rejected.
    /// </summary>
    private Transform PoseTarget(byte role) {
        DiscoverPoseTypes();
        if (role > 16) return NativePoseTarget(role);
        Transform result = null;
        if (role == 16 && maliciousFace != null) result = maliciousFace.headModel;
        if (v2 != null) {
            if (role == 1 && v2.anim) result = v2.anim.transform;
            if ((role == 2 || role == 3) && v2.aimAtTarget != null &&
                v2.aimAtTarget.Length > role - 2) result = v2.aimAtTarget[role - 2];
        }
        if (role == 6 || role == 7) {
            DiscoverSpecial(); if (cleaner != null) result = role == 6 ? cleaner.aimBone : cleaner.flameThrowerBone;
        }
        if (role == 4 && minos != null) result = minos.aimingBone;
        if (role == 5 && sisyphus != null) result = sisyphus.aimingBone;
        if (role >= 8 && role <= 15 && providence != null &&
            providence.rotatorWings != null && role - 8 < providence.rotatorWings.Length)
            result = providence.rotatorWings[role - 8];
        return result != null && result != owner.transform && Owned(result) ? result : null;
    }
    internal EnemyBossPose[] CaptureBossPoses() {
        DiscoverPoseTypes(); DiscoverSpecial();
        // Returns null for enemies with no pose-bearing component, which differs from an empty
        // array returned when nothing is currently posed.
        if (v2 == null && minos == null && sisyphus == null && cleaner == null && providence == null &&
            maliciousFace == null && nativePoseTargets.Count == 0) return null;
        List<EnemyBossPose> result = poseCaptureScratch; result.Clear();
        if (maliciousFace != null) AddPose(result, 16);
        if (v2 != null) {
            AddPose(result, 1);
            // V2 aim transforms are sent only while it has a target and is escaping or actively
            // aiming; otherwise the receiver restores them.
            if (owner.target != null && (v2.escaping || (v2.active && v2.aiming))) {
                AddPose(result, 2); AddPose(result, 3);
            }
        }
        // Prime aiming bones are sent only while the boss is aiming, in action, activated and has
        // a target.
        if (minos != null && minos.aiming && minos.inAction && minos.activated && owner.target != null) AddPose(result, 4);
        if (sisyphus != null && sisyphus.aiming && sisyphus.inAction && sisyphus.activated && owner.target != null) AddPose(result, 5);
        if (cleaner != null) { AddPose(result, 6); AddPose(result, 7); }
        if (providence != null && providence.rotatorWings != null)
            for (int i = 0; i < Math.Min(8, providence.rotatorWings.Length); i++) AddPose(result, (byte)(8 + i));
        // Native roles below 64 are always sent; Leviathan tail nodes are sent only while the head
        // freezes its tail.
        foreach (KeyValuePair<byte, Transform> pose in nativePoseTargets)
            if (pose.Key < 64 || (nativeLeviathanHead != null && nativeLeviathanHead.freezeTail))
                AddPose(result, pose.Key);
        return result.ToArray();
    }
    /// <summary>
    /// Only roles above 16 carry position and scale. The codec check drops poses it cannot encode.
    /// </summary>
    private void AddPose(List<EnemyBossPose> poses, byte role) {
        Transform target = PoseTarget(role); if (target == null) return;
        EnemyBossPose pose = new() {
            Role = role, Rotation = target.localRotation,
            HasTransform = role > 16,
            Position = target.localPosition, Scale = target.localScale
        };
        if (EnemyPresentationCodec.ValidPose(pose)) poses.Add(pose);
    }
    /// <summary>
    /// A null array clears all poses, so the next apply restores every controlled target.
    /// </summary>
    internal void ReceiveBossPoses(EnemyBossPose[] poses) => bossPoses = poses ?? Array.Empty<EnemyBossPose>();
    /// <summary>
    /// First releases roles the latest set no longer contains, then blends each listed target
    /// toward its pose.
    /// </summary>
    private void ApplyBossPoses() {
        foreach (KeyValuePair<byte, PoseBinding> entry in poseBindings) {
            bool wanted = false;
            foreach (EnemyBossPose pose in bossPoses) if (pose.Role == entry.Key) { wanted = true; break; }
            if (!wanted) RestorePose(entry.Value);
        }
        foreach (EnemyBossPose pose in bossPoses) {
            Transform target = PoseTarget(pose.Role); if (target == null) continue;
            // A changed target for the same role gets a fresh binding, so Before is read from the
            // new transform.
            if (!poseBindings.TryGetValue(pose.Role, out PoseBinding binding) || binding.Target != target) {
                binding = new PoseBinding { Target = target };
                poseBindings[pose.Role] = binding;
            }
            // Before is recorded only when the role was not already controlled, which keeps the
            // pre-sync pose across many frames.
            if (!binding.Controlled) {
                binding.Before = target.localRotation;
                binding.BeforePosition = target.localPosition;
                binding.BeforeScale = target.localScale;
            }
            binding.Controlled = true;
            binding.FullTransform = pose.HasTransform;
            // Frame-rate independent smoothing. At 60 fps the step is 1 - e^-0.5, about 0.39, so
            // each frame covers 39% of the remaining rotation and position; scale is set directly.
            float smoothing = 1 - Mathf.Exp(-30 * Time.unscaledDeltaTime);
            binding.Last = Quaternion.Slerp(target.localRotation, pose.Rotation, smoothing);
            target.localRotation = binding.Last;
            if (pose.HasTransform) {
                binding.LastPosition = Vector3.Lerp(target.localPosition, pose.Position, smoothing);
                binding.LastScale = pose.Scale;
                target.localPosition = binding.LastPosition; target.localScale = binding.LastScale;
            }
        }
    }
    /// <summary>
    /// Puts the pre-sync transform back only where the current value still matches what was last
    /// written, within 0.01 degrees or 0.001 units. A pose the game has animated since is left as
    /// it is.
    /// </summary>
    private void RestorePose(PoseBinding binding) {
        if (binding.Controlled && Owned(binding.Target)) {
            if (Quaternion.Angle(binding.Target.localRotation, binding.Last) < .01f)
                binding.Target.localRotation = binding.Before;
            if (binding.FullTransform) {
                if ((binding.Target.localPosition - binding.LastPosition).sqrMagnitude < 1e-6f) binding.Target.localPosition = binding.BeforePosition;
                if ((binding.Target.localScale - binding.LastScale).sqrMagnitude < 1e-6f) binding.Target.localScale = binding.BeforeScale;
            }
        }
        binding.Controlled = false;
    }
    /// <summary>
    /// Also empties the remote poses, so a later ApplyBossPoses does not reassert them.
    /// </summary>
    private void RestoreBossPoses() {
        foreach (PoseBinding binding in poseBindings.Values) RestorePose(binding);
        poseBindings.Clear(); bossPoses = Array.Empty<EnemyBossPose>();
    }
    /// <summary>
    /// Follows the same throttle, stagger, collision and sort rules as mesh discovery, over
    /// particle systems and lights, capped at 48 effects in key order.
    /// </summary>
    private void DiscoverEffects() {
        if (owner == null || Time.unscaledTime < nextEffectDiscovery) return;
        nextEffectDiscovery = Time.unscaledTime + 1 + (owner.GetInstanceID() & 7) * .02f;
        effectsByKey.Clear(); orderedEffects.Clear(); effectCollisions.Clear(); removedEffects.Clear();
        foreach (KeyValuePair<Component, EffectBinding> entry in rememberedEffects)
        { if (!Owned(entry.Key)) removedEffects.Add(entry.Key); }
        foreach (Component component in removedEffects) rememberedEffects.Remove(component);
        removedEffects.Clear();
        owner.GetComponentsInChildren(true, particleDiscoveryScratch);
        foreach (ParticleSystem particles in particleDiscoveryScratch) RememberEffect(particles, null);
        owner.GetComponentsInChildren(true, lightDiscoveryScratch);
        foreach (Light light in lightDiscoveryScratch) RememberEffect(null, light);
        orderedEffects.AddRange(effectsByKey.Values);
        orderedEffects.Sort((a, b) => a.Key.CompareTo(b.Key));
        if (orderedEffects.Count > 48) {
            if (!warnedEffectLimit) { warnedEffectLimit = true; Debug.LogWarning("Bloodlink enemy effect limit reached: " +
                owner.name + " (" + orderedEffects.Count + "/" + 48 + ")"); }
            orderedEffects.RemoveRange(48, orderedEffects.Count - 48);
        }
    }
    /// <summary>
    /// Called with exactly one argument set. Components owned by another enemy are skipped, and
    /// original values are read only on first sight.
    /// </summary>
    private void RememberEffect(ParticleSystem particles, Light light) {
        Component component = particles != null ? (Component)particles : light;
        if (component == null || !Owned(component)) return;
        if (!rememberedEffects.TryGetValue(component, out EffectBinding binding)) {
            binding = new EffectBinding {
                Component = component, OriginalLayer = component.gameObject.layer, Particles = particles, Light = light,
                Key = EffectKey(owner.transform, component),
                OriginalPlaying = particles != null && particles.isPlaying,
                OriginalEmission = particles != null && particles.emission.enabled,
                OriginalLightEnabled = light != null && light.enabled
            };
            rememberedEffects.Add(component, binding);
        }
        // Colliding keys drop every holder, as in mesh discovery.
        if (binding.Key == 0 || effectCollisions.Contains(binding.Key)) return;
        if (effectsByKey.ContainsKey(binding.Key)) {
            effectsByKey.Remove(binding.Key); effectCollisions.Add(binding.Key);
        } else effectsByKey.Add(binding.Key, binding);
    }
    /// <summary>
    /// Uses the same hierarchy path as ComponentKey but without the scene identity override. A
    /// marker per type gives a particle system and a light on one object different keys. Any other
    /// component type returns 0, which discovery skips.
    /// </summary>
    private static ulong EffectKey(Transform root, Component component) {
        Stack<string> segments = new Stack<string>();
        for (Transform node = component.transform; node != null && node != root; node = node.parent) {
            int duplicateIndex = 0;
            for (int child = 0; child < node.GetSiblingIndex(); child++)
                if (node.parent.GetChild(child).name == node.name) duplicateIndex++;
            segments.Push(StableHierarchyPath.EncodeSegment(node.name, duplicateIndex));
        }
        int componentOrdinal; string marker;
        if (component is ParticleSystem particles) {
            componentOrdinal = Array.IndexOf(component.GetComponents<ParticleSystem>(), particles); marker = "@Particle:";
        } else if (component is Light light) {
            componentOrdinal = Array.IndexOf(component.GetComponents<Light>(), light); marker = "@Light:";
        } else return 0;
        string path = string.Join("/", segments.ToArray()) + marker + componentOrdinal.ToString(CultureInfo.InvariantCulture);
        const ulong offset = 14695981039346656037UL, prime = 1099511628211UL;
        ulong hash = offset;
        foreach (byte value in Encoding.UTF8.GetBytes(path)) { hash ^= value; hash *= prime; }
        // 0 becomes 1 to keep 0 free for "no key".
        return hash == 0 ? 1 : hash;
    }
    /// <summary>
    /// Unlike Capture, this moves the baseline even when forced, so a forced capture also counts as
    /// the last sent effect state.
    /// </summary>
    internal EnemyEffectState[] CaptureEffects(bool force, out bool changed) {
        DiscoverEffects();
        changed = force || lastEffectCapture == null || lastEffectCapture.Length != orderedEffects.Count;
        if (!changed) for (int i = 0; i < orderedEffects.Count; i++) {
            if (lastEffectCapture[i].Key != orderedEffects[i].Key ||
                lastEffectCapture[i].Flags != EffectFlags(orderedEffects[i]) ||
                lastEffectCapture[i].LayerToken != EffectLayerToken(orderedEffects[i])) { changed = true; break; }
        }
        // Null means no change; Capture then resends the previous array if meshes changed.
        if (!changed) return null;
        EnemyEffectState[] result = new EnemyEffectState[orderedEffects.Count];
        for (int i = 0; i < result.Length; i++) {
            result[i] = new EnemyEffectState {
                Key = orderedEffects[i].Key, Flags = EffectFlags(orderedEffects[i]),
                LayerToken = EffectLayerToken(orderedEffects[i])
            };
        }
        lastEffectCapture = result;
        return result;
    }
    /// <summary>
    /// layer + 1, with 0 for a destroyed component.
    /// </summary>
    private static byte EffectLayerToken(EffectBinding binding) =>
        (byte)(binding.Component != null ? binding.Component.gameObject.layer + 1 : 0);
    /// <summary>
    /// Bit 16 is always set to say that bit 8 is meaningful. Bit 8 means object active in
    /// hierarchy, 1 playing, 2 emission on, 4 light enabled. A playing, emitting particle system on
    /// an active object gives 27; an enabled light on an inactive object gives 20.
    /// </summary>
    private static byte EffectFlags(EffectBinding binding) {
        byte flags = (byte)(16 |
            (binding.Component != null && binding.Component.gameObject.activeInHierarchy ? 8 : 0));
        if (binding.Particles != null) {
            if (binding.Particles.isPlaying) flags |= 1;
            if (binding.Particles.emission.enabled) flags |= 2;
        }
        if (binding.Light != null && binding.Light.enabled) flags |= 4;
        return flags;
    }
    /// <summary>
    /// Null is treated as an empty set, which makes ApplyEffects stop every effect it controls.
    /// </summary>
    internal void ReceiveEffects(EnemyEffectState[] effects) {
        remoteEffects = effects ?? Array.Empty<EnemyEffectState>();
        remoteEffectKeys.Clear();
        foreach (EnemyEffectState effect in remoteEffects) remoteEffectKeys.Add(effect.Key);
        DiscoverEffects();
    }
    /// <summary>
    /// Effects are written only after the first ReceiveEffects. RestoreEffects resets remoteEffects
    /// to null, which stops this again.
    /// </summary>
    private void ApplyEffects() {
        if (remoteEffects == null) return;
        DiscoverEffects();
        foreach (EffectBinding binding in orderedEffects) {
            // Controlled effects the sender no longer lists are stopped without clearing
            // particles. Their applied flags are forgotten, so a later return reapplies fully.
            if (!binding.Controlled || remoteEffectKeys.Contains(binding.Key)) continue;
            if (binding.Particles != null && binding.Particles.isPlaying) binding.Particles.Stop(false,
                ParticleSystemStopBehavior.StopEmitting);
            if (binding.Light != null) binding.Light.enabled = false;
            binding.HasAppliedFlags = false;
        }
        foreach (EnemyEffectState state in remoteEffects) {
            if (!effectsByKey.TryGetValue(state.Key, out EffectBinding binding) ||
                binding.Component == null || !Owned(binding.Component)) continue;
            binding.Controlled = true;
            if (state.LayerToken > 0) {
                binding.LayerControlled = true; binding.LastLayer = state.LayerToken - 1;
                if (binding.Component.gameObject.layer != binding.LastLayer)
                    binding.Component.gameObject.layer = binding.LastLayer;
            }
            // States without bit 16 count as active; with it, bit 8 decides. Flags 16 alone mean
            // inactive, so particles stop and clear and the light turns off.
            bool active = (state.Flags & 16) == 0 || (state.Flags & 8) != 0;
            // The layer is enforced every frame, but the rest is skipped while the flags equal the
            // last applied set.
            if (binding.HasAppliedFlags && binding.AppliedFlags == state.Flags) continue;
            if (binding.Particles != null) {
                bool play = active && (state.Flags & 1) != 0;
                // If the inactive branch cannot be enabled, the effect is skipped without
                // recording flags, so it is tried again on the next apply.
                if (play && !binding.Particles.gameObject.activeInHierarchy &&
                    !EnableGeometryPath(binding.Particles.transform)) continue;
                if (!active) binding.Particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                else if (play != binding.Particles.isPlaying) {
                    if (play) binding.Particles.Play(false);
                    else binding.Particles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
                // EmissionModule is a struct view, but setting enabled on the copy writes through
                // to the particle system.
                ParticleSystem.EmissionModule emission = binding.Particles.emission;
                emission.enabled = active && (state.Flags & 2) != 0;
            }
            if (binding.Light != null) {
                bool lit = active && (state.Flags & 4) != 0;
                if (lit && !binding.Light.gameObject.activeInHierarchy &&
                    !EnableGeometryPath(binding.Light.transform)) continue;
                binding.Light.enabled = lit;
            }
            binding.HasAppliedFlags = true; binding.AppliedFlags = state.Flags;
        }
    }
    /// <summary>
    /// Restores only effects that Apply took over; particles go back to playing or stopped as first
    /// seen. With restoreLayer false, synced layers are kept, as on death.
    /// </summary>
    private void RestoreEffects(bool restoreLayer = true) {
        foreach (EffectBinding binding in rememberedEffects.Values) {
            if (!binding.Controlled) continue;
            if (binding.Particles != null) {
                if (binding.OriginalPlaying) binding.Particles.Play(false);
                else binding.Particles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                ParticleSystem.EmissionModule emission = binding.Particles.emission;
                emission.enabled = binding.OriginalEmission;
            }
            if (binding.Light != null) binding.Light.enabled = binding.OriginalLightEnabled;
            if (restoreLayer && binding.LayerControlled && binding.Component != null &&
                binding.Component.gameObject.layer == binding.LastLayer)
                binding.Component.gameObject.layer = binding.OriginalLayer;
            binding.LayerControlled = false;
            binding.Controlled = false; binding.HasAppliedFlags = false;
        }
        // Clearing remote effects means a later Apply writes nothing until new state arrives.
        remoteEffects = null; remoteEffectKeys.Clear();
    }
    /// <summary>
    /// Fills V2's identifier array if it is null, then rebuilds the owned collider list only when
    /// that array reference changes; duplicates are kept out.
    /// </summary>
    private void DiscoverV2Hitboxes() {
        if (v2 == null) return;
        if (v2.eidids == null) v2.eidids = owner.GetComponentsInChildren<EnemyIdentifierIdentifier>(true);
        if (v2HitboxSource == v2.eidids) return;
        v2HitboxSource = v2.eidids; v2Hitboxes.Clear();
        foreach (EnemyIdentifierIdentifier identifier in v2HitboxSource) {
            if (identifier == null || !Owned(identifier)) continue;
            Collider collider = identifier.GetComponent<Collider>();
            if (collider != null && !v2Hitboxes.Contains(collider)) v2Hitboxes.Add(collider);
        }
    }
    /// <summary>
    /// Runs once. Streetcleaner fire parts are taken from the fire point and its children, and the
    /// warning flame is the first SpriteRenderer found.
    /// </summary>
    private void DiscoverSpecial() {
        DiscoverPoseTypes();
        if (specialKnown) return; specialKnown = true;
        nativeBossBar = owner.GetComponent<BossHealthBar>();
        cleaner = owner.GetComponent<Streetcleaner>();
        if (cleaner == null || cleaner.firePoint == null) return;
        firePoint = cleaner.firePoint.transform;
        SpriteRenderer warning = cleaner.firePoint.GetComponentInChildren<SpriteRenderer>(true);
        if (warning != null) warningSprite = warning.transform;
        fireParticles = cleaner.firePoint.GetComponentInChildren<ParticleSystem>(true);
        fireLamp = cleaner.firePoint.GetComponentInChildren<Light>(true);
        fireAudio = cleaner.firePoint.GetComponent<AudioSource>();
    }
    /// <summary>
    /// Fills only null fields on Streetcleaner and V2 from this enemy's hierarchy, once per
    /// binding, so native code that reads those fields finds them set on the replica.
    /// </summary>
    internal void PrepareNativeReferences() {
        if (nativeReferencesPrepared) return; nativeReferencesPrepared = true;
        DiscoverSpecial();
        if (cleaner != null) {
            if (cleaner.mach == null) cleaner.mach = owner.GetComponent<global::Enemy>();
            if (cleaner.gc == null) cleaner.gc = owner.GetComponentInChildren<GroundCheckEnemy>(true);
            if (cleaner.handTrail == null) cleaner.handTrail = owner.GetComponentInChildren<TrailRenderer>(true);
            if (cleaner.firePart == null) cleaner.firePart = fireParticles;
            if (cleaner.fireLight == null) cleaner.fireLight = fireLamp;
            if (cleaner.fireAud == null) cleaner.fireAud = fireAudio;
            if (cleaner.warningFlame == null) cleaner.warningFlame = warningSprite;
        }
        if (v2 != null) {
            if (v2.ensims == null) v2.ensims = owner.GetComponentsInChildren<EnemySimplifier>(true);
            if (v2.wingTrails == null) v2.wingTrails = owner.GetComponentsInChildren<TrailRenderer>(true);
            if (v2.drags == null) v2.drags = owner.GetComponentsInChildren<DragBehind>(true);
        }
    }
    /// <summary>
    /// Bits 1 (fire particles playing) and 2 (damaging) come from Streetcleaner; 4 firstPhase, 8
    /// escaping, 16 dead, 32 slideOnly, 64 inIntro and 128 active come from V2. 256 is hookIgnore,
    /// 512 and 1024 are Minos Prime and Sisyphus Prime enraged, and 8192 is boss bar enabled.
    /// </summary>
    internal ushort CaptureSpecial() {
        DiscoverSpecial();
        ushort flags = 0;
        if (cleaner != null) {
            if (fireParticles != null && fireParticles.isPlaying) flags |= 1;
            if (cleaner.damaging) flags |= 2;
        }
        if (v2 != null) {
            DiscoverV2Hitboxes();
            // 2048 is set only when all live V2 hitboxes agree, with 4096 carrying their shared
            // state. With two enabled and one disabled, neither bit is set and the receiver leaves
            // the colliders alone.
            bool seen = false, enabled = false, consistent = true;
            foreach (Collider collider in v2Hitboxes) {
                if (collider == null) continue;
                if (!seen) { enabled = collider.enabled; seen = true; }
                else if (enabled != collider.enabled) consistent = false;
            }
            if (seen && consistent) { flags |= 2048; if (enabled) flags |= 4096; }
            if (v2.firstPhase) flags |= 4;
            if (v2.escaping) flags |= 8;
            if (v2.dead) flags |= 16;
            if (v2.slideOnly) flags |= 32;
            if (v2.inIntro) flags |= 64;
            if (v2.active) flags |= 128;
        }
        if (owner != null && owner.hookIgnore)
            flags |= 256;
        if (minos != null && minos.enraged) flags |= 512;
        if (sisyphus != null && sisyphus.enraged) flags |= 1024;
        if (nativeBossBar != null && nativeBossBar.enabled) flags |= 8192;
        return flags;
    }
    /// <summary>
    /// Does nothing until a mesh state has arrived through Receive, since remoteSpecial comes with
    /// it.
    /// </summary>
    private void ApplySpecial() {
        if (remote == null) return;
        DiscoverSpecial();
        if (nativeBossBar != null) {
            // Each block stores the local value the first time it takes control, so Restore
            // returns to the pre-sync state.
            if (!bossBarControlled) { bossBarControlled = true; beforeBossBarEnabled = nativeBossBar.enabled; }
            bool shouldShow = (remoteSpecial & 8192) != 0;
            if (nativeBossBar.enabled != shouldShow) nativeBossBar.enabled = shouldShow;
        }
        ApplyPrimeEnrage();
        if (cleaner != null) {
            if (!fireControlled) { beforeDamaging = cleaner.damaging; fireControlled = true; }
            cleaner.damaging = (remoteSpecial & 2) != 0;
            if (warningSprite != null) {
                if (!warningControlled) { warningControlled = true; warningScale = warningSprite.localScale; }
                // The warning flame stays hidden while synced, whatever the sender shows; Restore
                // brings back the saved scale.
                warningSprite.localScale = Vector3.zero;
            }
            bool burning = (remoteSpecial & 1) != 0;
            // Fire particles, light and audio switch only when the burning bit changes, so audio
            // is not restarted every frame.
            if (burning != firePlaying) {
                firePlaying = burning;
                if (fireParticles != null) {
                    if (burning) fireParticles.Play(true);
                    else fireParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                if (fireLamp != null) fireLamp.enabled = burning;
                if (fireAudio != null) {
                    if (burning) fireAudio.Play();
                    else fireAudio.Stop();
                }
            }
        }
        if (v2 != null) {
            if (!v2Controlled) {
                v2Controlled = true; beforeFirstPhase = v2.firstPhase; beforeEscaping = v2.escaping;
                beforeV2Dead = v2.dead; beforeSlideOnly = v2.slideOnly; beforeIntro = v2.inIntro;
                beforeActive = v2.active; beforeDamageMultiplier = owner.totalDamageTakenMultiplier;
            }
            v2.firstPhase = (remoteSpecial & 4) != 0;
            v2.escaping = (remoteSpecial & 8) != 0;
            v2.dead = (remoteSpecial & 16) != 0;
            v2.slideOnly = (remoteSpecial & 32) != 0;
            v2.inIntro = (remoteSpecial & 64) != 0;
            v2.active = (remoteSpecial & 128) != 0;
            // Hitboxes are left alone on a dead enemy or when the sender's hitboxes disagree.
            if ((remoteSpecial & 2048) != 0 && !owner.dead) {
                DiscoverV2Hitboxes(); bool enabled = (remoteSpecial & 4096) != 0;
                foreach (Collider collider in v2Hitboxes) {
                    if (collider == null) continue;
                    // Only the first enabled state seen for each collider is kept for restore.
                    if (!beforeV2Hitboxes.ContainsKey(collider)) beforeV2Hitboxes.Add(collider, collider.enabled);
                    if (collider.enabled != enabled) collider.enabled = enabled;
                }
            }
        }
        if (owner != null) {
            if (!hookIgnoreControlled) {
                beforeHookIgnore = owner.hookIgnore;
                hookIgnoreControlled = true;
            }
            owner.hookIgnore = (remoteSpecial & 256) != 0;
        }
    }
    /// <summary>
    /// With restoreBossBar false, the bar is turned off instead of restored. Prime, V2 and hook
    /// state go back only while the owner is alive, and fire is stopped regardless of its earlier
    /// state.
    /// </summary>
    private void RestoreSpecial(bool restoreBossBar) {
        if (bossBarControlled && nativeBossBar != null) nativeBossBar.enabled = restoreBossBar && beforeBossBarEnabled;
        bossBarControlled = false;
        // Spawned enrage effects are destroyed, including the phase-change effect that was not
        // parented to the enemy.
        foreach (GameObject effect in primeEffects) if (effect != null) Object.Destroy(effect);
        primeEffects.Clear();
        if (primeControlled && owner != null && !owner.dead) {
            if (minos != null) minos.enraged = primeWasEnraged;
            if (sisyphus != null) sisyphus.enraged = primeWasEnraged;
        }
        primeControlled = primeVisualSpawned = false;
        if (fireControlled && cleaner != null) {
            cleaner.damaging = beforeDamaging;
            if (fireParticles != null) fireParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (fireLamp != null) fireLamp.enabled = false;
            if (fireAudio != null) fireAudio.Stop();
        }
        if (v2Controlled && v2 != null && owner != null && !owner.dead) {
            v2.firstPhase = beforeFirstPhase; v2.escaping = beforeEscaping; v2.dead = beforeV2Dead;
            v2.slideOnly = beforeSlideOnly; v2.inIntro = beforeIntro; v2.active = beforeActive;
            owner.totalDamageTakenMultiplier = beforeDamageMultiplier;
            foreach (KeyValuePair<Collider, bool> pair in beforeV2Hitboxes) if (pair.Key != null) pair.Key.enabled = pair.Value;
        }
        if (hookIgnoreControlled && owner != null && !owner.dead)
            owner.hookIgnore = beforeHookIgnore;
        hookIgnoreControlled = false;
        if (warningControlled && warningSprite != null) warningSprite.localScale = warningScale;
        warningControlled = false;
        beforeV2Hitboxes.Clear();
        fireControlled = v2Controlled = firePlaying = false;
    }
    /// <summary>
    /// Minos Prime takes precedence when both prime components exist. The enrage visuals spawn once
    /// per control period, and only when the boss was not already enraged before syncing began.
    /// </summary>
    private void ApplyPrimeEnrage() {
        bool relevant = minos != null || sisyphus != null;
        if (!relevant || owner == null || owner.dead) return;
        bool shouldBeEnraged = (remoteSpecial & (minos != null ? 512 : 1024)) != 0;
        if (!primeControlled) { primeControlled = true; primeWasEnraged = minos != null ? minos.enraged : sisyphus.enraged; }
        if (minos != null) minos.enraged = shouldBeEnraged; else sisyphus.enraged = shouldBeEnraged;
        if (!shouldBeEnraged || primeVisualSpawned || primeWasEnraged) return;
        primeVisualSpawned = true;
        GameObject passive = minos != null ? minos.passiveEffect : sisyphus.passiveEffect;
        GameObject flame = minos != null ? minos.flameEffect : sisyphus.flameEffect;
        GameObject phaseChange = minos != null ? minos.phaseChangeEffect : sisyphus.phaseChangeEffect;
        if (passive != null) {
            // The passive effect is parented 3.5 units above the root and registered as the boss's
            // current passive effect.
            GameObject instance = Object.Instantiate(passive, owner.transform.position + Vector3.up * 3.5f, Quaternion.identity, owner.transform);
            primeEffects.Add(instance);
            if (minos != null) minos.currentPassiveEffect = instance; else sisyphus.currentPassiveEffect = instance;
        }
        if (flame != null) {
            // One flame copy is parented to each owned body part.
            EnemyIdentifierIdentifier[] bodyParts = owner.GetComponentsInChildren<EnemyIdentifierIdentifier>(true);
            foreach (EnemyIdentifierIdentifier bodyPart in bodyParts) if (Owned(bodyPart)) primeEffects.Add(Object.Instantiate(flame, bodyPart.transform));
        }
        global::Enemy enemy = owner.GetComponent<global::Enemy>();
        // The phase-change burst is placed at the chest in world space without a parent, but it is
        // tracked so Restore can destroy it.
        if (phaseChange != null && enemy != null && enemy.chest != null)
            primeEffects.Add(Object.Instantiate(phaseChange, enemy.chest.transform.position, Quaternion.identity));
    }
}
