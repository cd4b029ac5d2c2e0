/*
 * Mirrors the on-screen state of one enemy's mesh renderers from a sending peer to its replica,
 * and holds the lookup of bone and part transforms used for boss poses. On the sender, Capture
 * rediscovers renderers on a throttle and keys each one by a hash of its hierarchy path. It
 * returns a key-sorted state array only when something has changed since the last baseline. On the
 * replica, Receive stores that array and Apply writes it onto the local renderers, switching on
 * inactive branches when needed. Restore, reached through ReleaseForDeath or Dispose, puts back
 * every original value that Apply overwrote.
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
using Portal = ULTRAKILL.Portal;

internal sealed partial class EnemyVisualBinding : IDisposable {
    /// <summary>
    /// Per-renderer record kept across discovery passes. The Original fields are read once, when
    /// the renderer is first seen, so Restore can return to the pre-network state. Controlled marks
    /// renderers that Apply has written to, and NextActivationTry limits attempts to enable an
    /// inactive branch to once a second.
    /// </summary>
    private sealed class MeshBinding {
        internal Renderer Renderer;
        internal EnemySimplifier Simplifier;
        internal bool OriginalEnraged;
        internal int OriginalLayer, LastLayer;
        internal bool LayerControlled;
        internal ulong Key;
        internal bool OriginalEnabled, OriginalOffscreen, Controlled;
        internal float NextActivationTry;
    }
    /// <summary>
    /// One GameObject that EnableGeometryPath switched on, together with its activeSelf before
    /// that; Restore undoes these in reverse order.
    /// </summary>
    private struct Activation {
        internal GameObject Target;
        internal bool WasActive;
    }
    private readonly EnemyIdentifier owner;
    /// <summary>
    /// remembered outlives discovery passes so that original values survive. byKey and ordered are
    /// rebuilt on each pass and hold only renderers with a unique nonzero key.
    /// </summary>
    private readonly Dictionary<Renderer, MeshBinding> remembered = new Dictionary<Renderer, MeshBinding>();
    private readonly Dictionary<ulong, MeshBinding> byKey = new Dictionary<ulong, MeshBinding>();
    private readonly List<MeshBinding> ordered = new List<MeshBinding>();
    private readonly List<Activation> activations = new List<Activation>();
    private readonly HashSet<GameObject> activated = new HashSet<GameObject>();
    private readonly List<Renderer> removedRenderers = new List<Renderer>();
    private readonly List<Renderer> rendererDiscoveryScratch = new List<Renderer>();
    private readonly HashSet<ulong> collisions = new HashSet<ulong>();
    private readonly HashSet<ulong> remoteKeys = new HashSet<ulong>();
    /// <summary>
    /// lastCaptured is the baseline that Capture compares against. remote is the latest array from
    /// Receive, and while it is null Apply leaves renderers and status alone.
    /// </summary>
    private EnemyMeshState[] lastCaptured, remote;
    private float nextDiscovery;
    private bool released, warned, warnedUnsafe, statusControlled;
    private byte lastStatus, remoteStatus;
    private ushort lastSpecial, remoteSpecial;
    private bool hookIgnoreControlled, beforeHookIgnore;
    private int lastBlessings, remoteBlessings;
    /// <summary>
    /// Status values read at construction; Restore writes them back once Apply has overwritten
    /// them.
    /// </summary>
    private readonly int originalBlessings;
    private readonly bool originalSandified, originalBlessed;
    /// <summary>
    /// Sorted by role, so captures list native poses in ascending role order.
    /// </summary>
    private readonly SortedDictionary<byte, Transform> nativePoseTargets = new SortedDictionary<byte, Transform>();
    private LeviathanHead nativeLeviathanHead;
    private bool scriptedDeathPoses;
    internal EnemyVisualBinding(EnemyIdentifier enemy) {
        owner = enemy; originalSandified = enemy.sandified; originalBlessed = enemy.blessed; originalBlessings = enemy.blessings;
    }
    /// <summary>
    /// Ownership is decided by the nearest EnemyIdentifier above the component, so renderers under
    /// a nested enemy, or ones reparented elsewhere, are excluded; a destroyed component also fails
    /// here.
    /// </summary>
    private bool Owned(Component c) { return c != null && c.GetComponentInParent<EnemyIdentifier>(true) == owner; }
    private void Discover() {
        // Runs at most about once a second. The stagger adds 0 to 0.14 seconds from the low three
        // bits of the instance ID, so bits 5 give a 1.1 second interval and many enemies do not
        // rediscover on the same frame.
        if (owner == null || Time.unscaledTime < nextDiscovery) return;
        nextDiscovery = Time.unscaledTime + 1f + (owner.GetInstanceID() & 7) * .02f;
        byKey.Clear(); ordered.Clear(); collisions.Clear(); removedRenderers.Clear();
        // Drops remembered renderers that were destroyed or left this enemy. Removal happens in a
        // second loop because the dictionary cannot change while it is being enumerated.
        foreach (KeyValuePair<Renderer, MeshBinding> item in remembered) if (!Owned(item.Key)) removedRenderers.Add(item.Key);
        foreach (Renderer dead in removedRenderers) remembered.Remove(dead);
        removedRenderers.Clear();
        owner.GetComponentsInChildren(true, rendererDiscoveryScratch);
        foreach (Renderer renderer in rendererDiscoveryScratch) {
            // Only mesh and skinned mesh renderers take part; particle, trail and other renderers
            // are skipped.
            if (!Owned(renderer) || !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
            if (!remembered.TryGetValue(renderer, out MeshBinding binding)) {
                binding = new MeshBinding { Renderer = renderer, OriginalLayer = renderer.gameObject.layer,
                    Key = ComponentKey(owner.transform, renderer), OriginalEnabled = renderer.enabled,
                    OriginalOffscreen = renderer is SkinnedMeshRenderer skinned && skinned.updateWhenOffscreen };
                binding.Simplifier = renderer.GetComponent<EnemySimplifier>();
                binding.OriginalEnraged = binding.Simplifier != null && binding.Simplifier.enraged;
                remembered.Add(renderer, binding);
            }
            // A key seen twice is ambiguous between peers, so every holder is removed and the key
            // stays blocked for the rest of the pass. With three renderers sharing a key, the
            // first is added, the second removes it and the third is skipped.
            if (binding.Key == 0 || collisions.Contains(binding.Key)) continue;
            if (byKey.ContainsKey(binding.Key)) { byKey.Remove(binding.Key); collisions.Add(binding.Key); }
            else byKey.Add(binding.Key, binding);
        }
        ordered.AddRange(byKey.Values);
        // Sorting by key gives sender and receiver the same order regardless of hierarchy
        // enumeration, which the per-index comparison in Capture relies on.
        ordered.Sort((a, b) => a.Key.CompareTo(b.Key));
        // The cap keeps the first 128 keys in sorted order and leaves the rest unsynchronized; the
        // warning is logged once per binding.
        if (ordered.Count > 128) {
            if (!warned) { warned = true; Debug.LogWarning("Bloodlink enemy mesh limit reached: " + owner.name); }
            ordered.RemoveRange(128, ordered.Count - 128);
        }
    }
    /// <summary>
    /// Builds a key meant to match on every peer. Each segment from the renderer up to the root
    /// gets the node name plus the count of earlier siblings with the same name, so two children
    /// with one name stay distinct. When both ends have primed scene identities, their relative
    /// identity path replaces the hierarchy path. The renderer's index among the Renderers on its
    /// GameObject is then appended, and the string is hashed with 64-bit FNV-1a.
    /// </summary>
    private static ulong ComponentKey(Transform root, Renderer renderer) {
        Stack<string> possibleSegments = new Stack<string>();
        for (Transform node = renderer.transform; node != null && node != root; node = node.parent) {
            int duplicateIndex = 0;
            for (int child = 0; child < node.GetSiblingIndex(); child++)
                if (node.parent.GetChild(child).name == node.name) duplicateIndex++;
            possibleSegments.Push(StableHierarchyPath.EncodeSegment(node.name, duplicateIndex));
        }
        int componentOrdinal = Array.IndexOf(renderer.GetComponents<Renderer>(), renderer);
        string path = string.Join("/", possibleSegments.ToArray());
        if (SceneObjectIdentity.HasPrimedIdentity(root) && SceneObjectIdentity.HasPrimedIdentity(renderer.transform)
            && SceneObjectIdentity.TryBuildPath(root, out string rootPath)
            && SceneObjectIdentity.TryBuildPath(renderer.transform, out string rendererPath)) {
            // A renderer on the root itself gets an empty path. One whose identity path is not
            // under the root's keeps the hierarchy path built above.
            if (rendererPath == rootPath) path = "";
            else if (rendererPath.StartsWith(rootPath + "/", StringComparison.Ordinal)) path = rendererPath.Substring(rootPath.Length + 1);
        }
        path += "@Renderer:" + componentOrdinal.ToString(CultureInfo.InvariantCulture);
        const ulong offset = 14695981039346656037UL, prime = 1099511628211UL;
        ulong hash = offset;
        foreach (byte b in Encoding.UTF8.GetBytes(path)) { hash ^= b; hash *= prime; }
        // Zero is reserved for "no key" and skipped by Discover, so a hash that lands on zero
        // becomes 1.
        return hash == 0 ? 1 : hash;
    }
    /// <summary>
    /// Returns null when nothing differs from the baseline, and effects is then null too. A forced
    /// call always builds a full state but does not move the baseline, so the next unforced call
    /// still compares against the last regular capture.
    /// </summary>
    internal EnemyMeshState[] Capture(bool force, out EnemyEffectState[] effects) {
        Discover();
        bool effectsChanged;
        effects = CaptureEffects(force, out effectsChanged);
        // Change detection covers mesh count, status bits, blessings, special flags and effects
        // first, then each mesh's key, flags and layer.
        bool changed = force || effectsChanged || lastCaptured == null || lastCaptured.Length != ordered.Count ||
            lastStatus != Status() || lastBlessings != owner.blessings || lastSpecial != CaptureSpecial();
        // Layer tokens are layer + 1 so that 0 can mean no renderer; layer 9 travels as 10.
        for (int i = 0; !changed && i < ordered.Count; i++)
            changed = lastCaptured[i].Key != ordered[i].Key || lastCaptured[i].Flags != Flags(ordered[i]) ||
                      lastCaptured[i].LayerToken != (ordered[i].Renderer == null ? 0 : ordered[i].Renderer.gameObject.layer + 1);
        if (!changed) { effects = null; return null; }
        // When meshes changed but effects did not, the previous effect capture is resent so the
        // receiver always gets a complete pair.
        if (effects == null) effects = lastEffectCapture ?? Array.Empty<EnemyEffectState>();
        EnemyMeshState[] state = new EnemyMeshState[ordered.Count];
        for (int i = 0; i < state.Length; i++) state[i] = new EnemyMeshState { Key = ordered[i].Key, Flags = Flags(ordered[i]),
            LayerToken = (byte)(ordered[i].Renderer == null ? 0 : ordered[i].Renderer.gameObject.layer + 1) };
        if (!force) { lastCaptured = state; lastStatus = Status(); lastBlessings = owner.blessings; lastSpecial = CaptureSpecial(); }
        return state;
    }
    /// <summary>
    /// Bit 1 is sandified and bit 2 is blessed; Apply decodes them the same way.
    /// </summary>
    private byte Status() { return owner == null ? (byte)0 : (byte)((owner.sandified ? 1 : 0) | (owner.blessed ? 2 : 0)); }
    /// <summary>
    /// Bit 1 means renderer enabled, bit 2 GameObject active in hierarchy, bit 4 simplifier
    /// enraged. A visible enraged mesh gives 7; a disabled renderer on an active object gives 2.
    /// </summary>
    private static byte Flags(MeshBinding b) { Renderer r = b.Renderer; return r == null ? (byte)0 : (byte)((r.enabled ? 1 : 0) | (r.gameObject.activeInHierarchy ? 2 : 0) | (b.Simplifier != null && b.Simplifier.enraged ? 4 : 0)); }
    /// <summary>
    /// A repeated delivery of the same array references with equal scalars is ignored. Otherwise
    /// the key set is rebuilt, so Apply can tell which controlled renderers the sender no longer
    /// lists.
    /// </summary>
    internal void Receive(EnemyMeshState[] meshes, EnemyEffectState[] effects, byte statusFlags, int blessings, ushort special) {
        if (released) return;
        if (remote == meshes && remoteEffects == effects && remoteSpecial == special && remoteStatus == statusFlags && remoteBlessings == blessings) return;
        remote = meshes; remoteSpecial = special; remoteStatus = statusFlags; remoteBlessings = blessings;
        remoteKeys.Clear();
        foreach (EnemyMeshState state in meshes) remoteKeys.Add(state.Key);
        ReceiveEffects(effects);
        Discover();
    }
    internal void Apply() {
        // Nothing is written while the enemy is inactive in the hierarchy.
        if (owner == null || !owner.gameObject.activeInHierarchy) return;
        // After release or death only scripted-death bosses keep following remote poses;
        // everything else stays as Restore left it.
        if (released || owner.dead) { if (ScriptedDeathPoses) ApplyBossPoses(); return; }
        ApplyBossPoses();
        ApplySpecial(); ApplyEffects();
        if (remote == null) return;
        Discover();
        owner.sandified = (remoteStatus & 1) != 0;
        owner.blessed = (remoteStatus & 2) != 0;
        owner.blessings = remoteBlessings; statusControlled = true;
        // Renderers that Apply took over earlier but that are missing from the latest state are
        // hidden rather than restored.
        foreach (MeshBinding b in ordered) {
            if (!b.Controlled || !Owned(b.Renderer)) continue;
            if (!remoteKeys.Contains(b.Key)) b.Renderer.enabled = false;
        }
        foreach (EnemyMeshState state in remote) {
            if (!byKey.TryGetValue(state.Key, out MeshBinding b) || !Owned(b.Renderer)) continue;
            // A mesh renders only when the sender had both the renderer enabled and its object
            // active. Flags 3 or 7 show it; flags 1 hide it.
            bool shouldRender = (state.Flags & 3) == 3;
            Renderer renderer = b.Renderer;
            // If the local branch is inactive, activation is tried at most once a second per
            // renderer. A refused branch is skipped, and a warning is logged once.
            if (shouldRender && !renderer.gameObject.activeInHierarchy) {
                if (Time.unscaledTime < b.NextActivationTry) continue;
                b.NextActivationTry = Time.unscaledTime + 1f;
                if (!EnableGeometryPath(renderer.transform)) {
                    if (!warnedUnsafe) { warnedUnsafe = true; Debug.LogWarning("Bloodlink visual branch needs a specific adapter: " + owner.name + "/" + renderer.name); }
                    continue;
                }
            }
            b.Controlled = true;
            // A token of 0 leaves the layer untouched. LastLayer lets Restore tell whether the
            // game changed the layer afterward.
            if (state.LayerToken > 0) {
                b.LayerControlled = true; b.LastLayer = state.LayerToken - 1;
                if (renderer.gameObject.layer != b.LastLayer) renderer.gameObject.layer = b.LastLayer;
            }
            if (b.Simplifier != null) b.Simplifier.enraged = (state.Flags & 4) != 0;
            if (renderer.enabled != shouldRender) renderer.enabled = shouldRender;
            // updateWhenOffscreen is forced on for shown skinned meshes; Restore puts the original
            // value back.
            if (shouldRender && renderer is SkinnedMeshRenderer skinned && !skinned.updateWhenOffscreen) skinned.updateWhenOffscreen = true;
        }
    }
    /// <summary>
    /// Switches on the inactive ancestors between target and the owner, but only if every component
    /// under them is on a visual allowlist or is suppressed by the replica authority; otherwise it
    /// returns false. Colliders, identifier markers and kinematic rigidbodies count only when they
    /// belong to this enemy.
    /// </summary>
    private bool EnableGeometryPath(Transform target) {
        EnemyReplicaAuthority ownerAuthority = owner.GetComponent<EnemyReplicaAuthority>();
        Stack<Transform> hidden = new Stack<Transform>();
        for (Transform node = target; node != null && node != owner.transform; node = node.parent)
            if (!node.gameObject.activeSelf) hidden.Push(node);
        foreach (Transform node in hidden) {
            foreach (Component component in node.GetComponentsInChildren<Component>(true)) {
                if (component is Transform || component is MeshFilter || component is Renderer || component is EnemySimplifier ||
                    component is Animator || (component is Collider && Owned(component)) ||
                    (component is EnemyIdentifierIdentifier && Owned(component)) ||
                    component is Light || component is ParticleSystem || component is Portal::PortalAwareRenderer ||
                    component is Portal::PortalAwareRendererIgnore || component is Portal::PortalAwareRendererTarget ||
                    component is PortalAwareLight || component is Portal::PortalAwareParticleSystem ||
                    component is ChangeMaterials || component is Spin ||
                    component is AudioSource || (component is Rigidbody body && Owned(body) && body.isKinematic)) continue;
                if (ownerAuthority != null && ownerAuthority.IsSuppressedVisualController(component)) continue;
                return false;
            }
        }
        // Non-looping display sounds would start merely because the branch appears.
        foreach (Transform node in hidden) {
            // The original playOnAwake is saved once per source, so Restore can put it back even
            // after several branches touched the same source.
            foreach (AudioSource source in node.GetComponentsInChildren<AudioSource>(true)) if (!source.loop) {
                if (!visualAudioAwake.ContainsKey(source)) visualAudioAwake.Add(source, source.playOnAwake);
                source.playOnAwake = false;
            }
            // Animators under the branch are handed to the replica authority with their current
            // enabled state. Without an authority, or for an animator owned by another enemy, the
            // branch is refused.
            foreach (Animator animator in node.GetComponentsInChildren<Animator>(true)) {
                if (ownerAuthority == null || !Owned(animator)) return false;
                ownerAuthority.SetReplicatedAnimatorEnabled(animator, animator.enabled);
            }
        }
        // The stack was filled from target upward, so popping activates the outermost ancestor
        // first.
        while (hidden.Count > 0) {
            Transform node = hidden.Pop();
            // Several branches can share the same disabled ancestor. Capture its
            // original state only once, so a second branch cannot record our own
            // reenabled root and fail to restore it later.
            if (activated.Add(node.gameObject))
                activations.Add(new Activation { Target = node.gameObject, WasActive = node.gameObject.activeSelf });
            node.gameObject.SetActive(true);
        }
        return true;
    }
    /// <summary>
    /// Restores without status, so layers, simplifier rage and status bits stay as the replica last
    /// showed them and the boss bar turns off. released then blocks Receive and most of Apply.
    /// </summary>
    internal void ReleaseForDeath() {
        if (released) return; Restore(false); released = true;
        remote = null;
    }
    private void Restore(bool restoreStatus = true) {
        RestoreBossPoses();
        RestoreSpecial(restoreStatus);
        RestoreEffects(restoreStatus);
        // Status is written back only if Apply changed it, so an unsynchronized enemy keeps
        // whatever the game set.
        if (restoreStatus && statusControlled && owner != null) {
            owner.sandified = originalSandified;
            owner.blessed = originalBlessed;
            owner.blessings = originalBlessings;
        }
        statusControlled = false;
        foreach (KeyValuePair<AudioSource, bool> saved in visualAudioAwake)
            if (saved.Key != null) saved.Key.playOnAwake = saved.Value;
        visualAudioAwake.Clear();
        foreach (MeshBinding b in remembered.Values) {
            if (!b.Controlled || !Owned(b.Renderer)) continue;
            b.Renderer.enabled = b.OriginalEnabled;
            // A layer is put back only if it still equals the last synced layer, which leaves
            // alone layers the game has changed since.
            if (restoreStatus && b.LayerControlled && b.Renderer.gameObject.layer == b.LastLayer)
                b.Renderer.gameObject.layer = b.OriginalLayer;
            b.LayerControlled = false;
            if (restoreStatus && b.Simplifier != null) b.Simplifier.enraged = b.OriginalEnraged;
            if (b.Renderer is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = b.OriginalOffscreen;
            b.Controlled = false;
        }
        // Activations are undone newest first, so nested branches return to their saved state from
        // the inside out.
        for (int i = activations.Count - 1; i >= 0; i--) {
            if (activations[i].Target != null) activations[i].Target.SetActive(activations[i].WasActive);
        }
        activations.Clear(); activated.Clear();
    }
    /// <summary>
    /// Does a full restore when still bound, then drops every cached binding; afterward the object
    /// accepts no more state.
    /// </summary>
    public void Dispose() {
        if (!released) Restore(!released);
        released = true;
        remote = lastCaptured = null;
        remembered.Clear(); byKey.Clear(); ordered.Clear(); remoteKeys.Clear(); activations.Clear(); activated.Clear(); removedRenderers.Clear();
        rememberedEffects.Clear(); effectsByKey.Clear(); orderedEffects.Clear(); remoteEffectKeys.Clear();
        lastEffectCapture = null;
    }
    /// <summary>
    /// Records which bosses keep their poses after death, and maps native bone fields to fixed
    /// roles 17 to 36. Leviathan tail nodes with primed identities take roles 64 and up.
    /// </summary>
    private void DiscoverNativePoseTargets() {
        LeviathanController leviathan = owner.GetComponent<LeviathanController>();
        scriptedDeathPoses = leviathan != null || owner.GetComponent<MinosBoss>() != null ||
            owner.GetComponent<MinosArm>() != null;
        if (leviathan != null) {
            nativeLeviathanHead = leviathan.head;
            LeviathanHead head = leviathan.head;
            if (head != null) {
                AddNativePose(17, head.transform);
                AddNativePose(18, head.tracker);
                if (head.tailBone != null) {
                    Transform[] transforms = head.tailBone.GetComponentsInChildren<Transform>();
                    int index = 0;
                    // Only tail nodes with primed identities get roles, in hierarchy order, so
                    // role 64 + n names the same node on each peer. At most 64 nodes fit, using
                    // roles 64 to 127.
                    foreach (Transform node in transforms) if (SceneObjectIdentity.HasPrimedIdentity(node)) {
                        if (index == 64) {
                            Debug.LogWarning("Bloodlink Leviathan tail pose exceeds 64 authored nodes.");
                            break;
                        }
                        AddNativePose((byte)(64 + index++), node);
                    }
                }
            }
            if (leviathan.tail != null) AddNativePose(19, leviathan.tail.transform);
        }
        MinosArm minosArm = owner.GetComponent<MinosArm>();
        if (minosArm != null) AddNativePose(20, minosArm.hand);
        Sisyphus sisyphus = owner.GetComponent<Sisyphus>();
        if (sisyphus != null) AddNativePose(21, sisyphus.m_Boulder);
        Turret turret = owner.GetComponent<Turret>();
        if (turret != null) {
            AddNativePose(22, turret.torso);
            AddNativePose(23, turret.turret);
        }
        Gutterman gutterman = owner.GetComponent<Gutterman>();
        if (gutterman != null) {
            AddNativePose(24, gutterman.torsoAimBone);
            AddNativePose(25, gutterman.gunAimBone);
        }
        Guttertank guttertank = owner.GetComponent<Guttertank>();
        if (guttertank != null) AddNativePose(26, guttertank.aimBone);
        Mindflayer mindflayer = owner.GetComponent<Mindflayer>();
        if (mindflayer != null) {
            AddNativePose(27, mindflayer.model);
            AddNativePose(28, mindflayer.rightHand);
        }
        ZombieProjectiles zombie = owner.GetComponent<ZombieProjectiles>();
        if (zombie != null) AddNativePose(29, zombie.aimer);
        Mannequin mannequin = owner.GetComponent<Mannequin>();
        if (mannequin != null) AddNativePose(30, mannequin.aimBone);
        Mass mass = owner.GetComponent<Mass>();
        if (mass != null) AddNativePose(31, mass.tailEnd);
        MinosBoss minosBoss = owner.GetComponent<MinosBoss>();
        if (minosBoss != null) {
            AddNativePose(32, minosBoss.head);
            AddNativePose(33, minosBoss.rightArm);
            AddNativePose(34, minosBoss.rightHand);
            AddNativePose(35, minosBoss.leftArm);
            AddNativePose(36, minosBoss.leftHand);
        }
    }
    /// <summary>
    /// Targets that are null, are the enemy root, or belong to another enemy are ignored. A later
    /// call for the same role replaces the earlier one.
    /// </summary>
    private void AddNativePose(byte role, Transform target) {
        if (target != null && target != owner.transform && Owned(target)) nativePoseTargets[role] = target;
    }
    /// <summary>
    /// Ownership is rechecked on read because a target can be destroyed or reparented after
    /// discovery.
    /// </summary>
    private Transform NativePoseTarget(byte role) { return nativePoseTargets.TryGetValue(role, out Transform target) && target != null && Owned(target) ? target : null; }
    /// <summary>
    /// Reading this triggers the one-time type discovery, so the value is valid even before any
    /// pose was captured.
    /// </summary>
    private bool ScriptedDeathPoses { get { DiscoverPoseTypes(); return scriptedDeathPoses; } }
}
