/*
 * Puts a cloned enemy under remote control on a non-host client by disabling its AI scripts, nav
 * agents, animator side effects and physics, recording each component's prior state so it can be
 * put back. Activate starts suppression, and Update reapplies it on a timed rediscovery. When the
 * session is no longer a connected non-host, Update restores everything and removes the component.
 * When the enemy dies, ReleaseBodyForDeath hands bodies and animators back to the native death
 * presentation, while scripts and agents stay disabled. SetReplicatedAnimatorEnabled and
 * RememberPlayback take incoming animation state, and OnDestroy restores the recorded state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.AI;
using ULTRAKILL.Bloodlink.Core;

namespace ULTRAKILL.Bloodlink.Enemies;

/// <summary>
/// Ownership is tested by reference throughout: a component counts as this replica's only when its
/// nearest EnemyIdentifier ancestor is the one read in Activate, so parts under a nested enemy are
/// left alone.
/// </summary>
internal sealed class EnemyReplicaAuthority : MonoBehaviour
{
    // Keep exactly what each behaviour was doing before the host body authority
    // disabled it. Some vanilla controllers have a legitimate default disabled; do
    // not blindly enable everything when this factory wrapper exits.
    private readonly Dictionary<Behaviour, bool> originalBehaviours = new();
    /// <summary>
    /// First-seen enabled state of each nav agent; it is put back only if the enemy is alive at
    /// teardown.
    /// </summary>
    private readonly Dictionary<NavMeshAgent, bool> originalAgents = new();
    private readonly Dictionary<Animator, bool> originalFireEvents = new();
    private readonly Dictionary<Animator, bool> originalRootMotion = new();
    /// <summary>
    /// Last enabled value sent by the host per animator; SuppressControllers follows it, and the
    /// death policy receives it.
    /// </summary>
    private readonly Dictionary<Animator, bool> replicatedAnimatorEnabled = new();
    /// <summary>
    /// Playback snapshot per animator, retaken whenever the animator's controller differs from the
    /// saved one.
    /// </summary>
    private readonly Dictionary<Animator, PlaybackState> originalPlayback = new();
    /// <summary>
    /// These lists are refilled by each discovery pass rather than kept in step with the hierarchy.
    /// </summary>
    private readonly List<EnemyScript> scripts = new();
    private readonly List<global::Enemy> nativeControllers = new();
    private readonly List<MonoBehaviour> legacyControllers = new();
    /// <summary>
    /// Reused buffer holding every candidate before filtering to the legacy controller types.
    /// </summary>
    private readonly List<MonoBehaviour> legacyDiscoveryScratch = new();
    private readonly List<NavMeshAgent> agents = new();
    private readonly List<Animator> animators = new();
    /// <summary>
    /// Original kinematic and gravity flags of snapshot bodies, recorded only while the enemy is
    /// alive and only on first sight.
    /// </summary>
    private readonly Dictionary<Rigidbody, BodyState> originalBodies = new();
    private readonly Dictionary<Animator, bool> originalAnimatorEnabled = new();
    private readonly Dictionary<Animator, AnimatorCullingMode> originalAnimatorCulling = new();
    private readonly List<Rigidbody> bodies = new();
    private EnemyVisualBinding visualBinding;
    /// <summary>
    /// Set only by Activate; without it the first Update tears the component down.
    /// </summary>
    private bool activeReplica;
    private bool componentsDiscovered;
    private EnemyIdentifier identity;
    private bool releasedForDeath;
    private bool nativeBodiesPrepared;
    /// <summary>
    /// Unscaled time after which the component caches are rebuilt.
    /// </summary>
    private float nextComponentRefresh;
    /// <summary>
    /// Unscaled time before which post-death suppression is skipped.
    /// </summary>
    private float nextCorpseGuard;

    /// <summary>
    /// Originals are stored on first touch only, so repeated host updates never overwrite the true
    /// vanilla values. Calls after death are ignored because the animator then belongs to the
    /// native death animation.
    /// </summary>
    internal void SetReplicatedAnimatorEnabled(Animator animator, bool enabled)
    {
        if (animator == null || releasedForDeath || !BelongsToReplica(animator)) return;
        if (!originalAnimatorEnabled.ContainsKey(animator)) originalAnimatorEnabled.Add(animator, animator.enabled);
        if (!originalAnimatorCulling.ContainsKey(animator)) originalAnimatorCulling.Add(animator, animator.cullingMode);
        if (!originalFireEvents.ContainsKey(animator)) originalFireEvents.Add(animator, animator.fireEvents);
        if (!originalRootMotion.ContainsKey(animator)) originalRootMotion.Add(animator, animator.applyRootMotion);
        replicatedAnimatorEnabled[animator] = enabled;
        animator.fireEvents = false;
        animator.applyRootMotion = false;
        animator.enabled = enabled;
        // Unscaled update mode keeps the animation advancing regardless of Time.timeScale; culling
        // is forced to AlwaysAnimate only when enabling.
        animator.updateMode = AnimatorUpdateMode.UnscaledTime;
        if (enabled) animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
    }

    /// <summary>
    /// A snapshot is kept until the controller changes, so repeated calls with the same controller
    /// are no-ops.
    /// </summary>
    internal void RememberPlayback(Animator animator)
    {
        if (animator == null || releasedForDeath) return;
        if (originalPlayback.TryGetValue(animator, out PlaybackState saved) &&
            saved.Controller == animator.runtimeAnimatorController)
        {
            return;
        }
        // At most eight layer weights are kept; a controller with twelve layers stores weights for
        // layers 0 to 7 only.
        float[] weights = new float[Mathf.Min(animator.layerCount, 8)];
        for (int i = 0; i < weights.Length; i++) weights[i] = animator.GetLayerWeight(i);
        originalPlayback[animator] = new PlaybackState
        {
            Controller = animator.runtimeAnimatorController,
            Speed = animator.speed,
            UpdateMode = animator.updateMode,
            Weights = weights,
        };
    }

    /// <summary>
    /// The binding must be non-null because it is dereferenced at once; if death has already been
    /// released, the new binding is released immediately to match.
    /// </summary>
    internal void BindVisual(EnemyVisualBinding binding)
    {
        visualBinding = binding;
        visualBinding.PrepareNativeReferences();
        if (releasedForDeath) visualBinding.ReleaseForDeath();
    }

    /// <summary>
    /// True only for a disabled controller of one of the suppressed kinds that belongs to this
    /// replica; an enabled one returns false.
    /// </summary>
    internal bool IsSuppressedVisualController(Component component)
    {
        return BelongsToReplica(component) &&
               component is Behaviour b && !b.enabled &&
               (component is EnemyScript || component is global::Enemy ||
                component is NavMeshAgent || IsLegacyController(component));
    }

    /// <summary>
    /// Fixed set of controller types that are disabled in addition to EnemyScript, Enemy and
    /// NavMeshAgent.
    /// </summary>
    private static bool IsLegacyController(Component component)
    {
        return component is Geryon || component is MinotaurChase ||
               component is DroneFlesh || component is Deathcatcher ||
               component is Wicked || component is Mandalore ||
               component is LeviathanHead || component is LeviathanTail ||
               component is Idol;
    }

    // Called explicitly by EnemyReplicaFactory after the durable marker is on.
    // Do not make this an Awake initializer: runtime AddComponent may execute
    // Awake synchronously during synchronized construction. The marker was
    // added and enabled first, so the first script lifecycle tick is still
    // suppressed rather than being handed a released body.
    public void Activate()
    {
        // Idempotent: a second call does nothing.
        if (activeReplica) return;
        activeReplica = true;
        identity = GetComponent<EnemyIdentifier>();
        // An enemy already dead at activation starts released, so animators and bodies are never
        // frozen.
        releasedForDeath = identity != null && identity.dead;
        PrepareNativeBodyReferences();
        SuppressControllers();
    }

    /// <summary>
    /// Runs once per instance and needs the identifier found in Activate.
    /// </summary>
    private void PrepareNativeBodyReferences()
    {
        if (nativeBodiesPrepared || identity == null) return;
        nativeBodiesPrepared = true;
        // These calls run for their side effects; any exception they throw is discarded.
        try { identity.ForceGetHealth(); } catch (Exception) { }
        try { identity.GetGoreZone(); } catch (Exception) { }
        var natives = identity.GetComponentsInChildren<global::Enemy>(true);
        foreach (var native in natives)
        {
            // Skips controllers that belong to an enemy nested under this one.
            if (native == null || native.GetComponentInParent<EnemyIdentifier>(true) != identity) continue;
            // The game's lifecycle methods dereference a number of references
            // during death that are normally filled in right after construction.
            // Supply only absent identifying/effect references.
            try
            {
                if (native.eid == null) native.eid = identity;
                if (native.script == null) native.script = identity.GetComponent<EnemyScript>();
                if (native.bsm == null) native.bsm = MonoSingleton<BloodsplatterManager>.Instance;
                if (native.aud == null) native.aud = native.GetComponent<AudioSource>();
                if (native.deathTokenSource == null) native.deathTokenSource = new CancellationTokenSource();
                if (native.rb == null) native.rb = native.GetComponent<Rigidbody>();
                if (native.rbs == null || native.rbs.Length == 0) native.rbs = native.GetComponentsInChildren<Rigidbody>(true);
                if (native.gc == null) native.gc = native.GetComponentInChildren<GroundCheckEnemy>(true);
                if (native.anim == null) native.anim = native.GetComponentInChildren<Animator>();
                if (native.smr == null) native.smr = native.GetComponentInChildren<SkinnedMeshRenderer>();
                native.GetGoreZone();
                // Seeds the original health from current health when it is unset; health 10 with
                // originalHealth 0 gives originalHealth 10.
                if (native.originalHealth <= 0f && native.health > 0f) native.originalHealth = native.health;
            }
            catch (Exception) { }
        }
        PrimeReplicaPresentation.Prepare(identity);
    }

    /// <summary>
    /// One-shot. Bodies regain their recorded physics flags, and playback update mode, speed and
    /// enabled state go through EnemyAnimationSyncPolicy. Fire events and root motion get their
    /// originals back. Culling mode and layer weights are not restored here, and scripts and agents
    /// stay disabled.
    /// </summary>
    internal void ReleaseBodyForDeath()
    {
        if (releasedForDeath) return;
        releasedForDeath = true;
        visualBinding?.ReleaseForDeath();
        RestoreBodies();
        foreach (var pair in originalPlayback)
        {
            if (pair.Key != null)
            {
                pair.Key.updateMode = pair.Value.UpdateMode;
                pair.Key.speed = EnemyAnimationSyncPolicy.DeathPlaybackSpeed(pair.Value.Speed);
            }
        }
        // Hand the animators back to the native death animation.
        foreach (var pair in originalAnimatorEnabled)
        {
            if (pair.Key != null)
            {
                // The policy receives the original enabled flag, whether the host ever sent a
                // state, and that state.
                bool replicated;
                bool hasReplicatedState =
                    replicatedAnimatorEnabled.TryGetValue(pair.Key, out replicated);
                pair.Key.enabled = EnemyAnimationSyncPolicy.DeathAnimatorEnabled(
                    pair.Value, hasReplicatedState, replicated);
            }
        }
        foreach (var pair in originalFireEvents)
            if (pair.Key != null) pair.Key.fireEvents = pair.Value;
        foreach (var pair in originalRootMotion)
            if (pair.Key != null) pair.Key.applyRootMotion = pair.Value;
    }

    private void Update()
    {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        // Outside a connected client session the replica reverts to a normal enemy and drops this
        // component.
        if (!activeReplica || plugin == null || !plugin.IsConnected || plugin.IsHost)
        {
            RestoreControllers();
            Destroy(this);
            return;
        }

        if (identity != null && identity.dead) ReleaseBodyForDeath();
        if (releasedForDeath)
        {
            // Drive only the replica death presentation each frame; never resume
            // the authoritative health/AI scripts.
            if (identity != null)
            {
                // Only these two enemy types get a per-frame death tick.
                if (identity.enemyType == EnemyType.Panopticon ||
                    identity.enemyType == EnemyType.Cancerous_Rodent)
                {
                    PrimeReplicaPresentation.TickDeath(identity);
                }
            }
            // The native death pipeline can still refresh controllers in the
            // corpse. Collider layers/components are assigned over multiple frames.
            if (Time.unscaledTime < nextCorpseGuard) return;
            nextCorpseGuard = Time.unscaledTime + 0.5f;
        }
        SuppressControllers();
    }

    /// <summary>
    /// MinotaurChase is a suppressed legacy controller, so its own FixedUpdate does not run; it is
    /// called by hand only for a dead minotaur already dragging.
    /// </summary>
    private void FixedUpdate()
    {
        if (!releasedForDeath || identity == null || !identity.dead) return;
        var minotaur = identity.GetComponent<MinotaurChase>();
        // Preserve the vanilla carry happening at the instant of death, but only
        // if a local weapon is already dragging the corpse. A replica must never
        // acquire a local minotaur as a new carry parent.
        if (minotaur != null && minotaur.dead && minotaur.dragging) minotaur.FixedUpdate();
    }

    private void SuppressControllers()
    {
        // Structural discovery is cached. Snapshots target runtime networkIds
        // and each handler validates the object every time, so refreshing this
        // at a low rate neither loses authority nor pursues destroyed instances.
        if (!componentsDiscovered || Time.unscaledTime >= nextComponentRefresh)
        {
            // Unity's list overloads replace the list contents, so each pass reflects the current
            // hierarchy, including inactive children.
            GetComponentsInChildren(true, scripts);
            componentsDiscovered = true;
            GetComponentsInChildren(true, nativeControllers);

            legacyControllers.Clear();
            // Floor traps are searched through children; other enemies only on the root object.
            if (identity != null && identity.enemyType == EnemyType.FloorTrap)
                GetComponentsInChildren(true, legacyDiscoveryScratch);
            else GetComponents(legacyDiscoveryScratch);
            foreach (var behaviour in legacyDiscoveryScratch)
                if (IsLegacyController(behaviour)) legacyControllers.Add(behaviour);

            GetComponentsInChildren(true, agents);
            GetComponentsInChildren(true, animators);
            GetComponentsInChildren(true, bodies);
            // Bodies met for the first time after death are not recorded, so no dead-state physics
            // is ever stored as original.
            if (!releasedForDeath)
            {
                foreach (var body in bodies)
                {
                    if (body == null || !IsSnapshotBody(body) ||
                        originalBodies.ContainsKey(body)) continue;
                    originalBodies.Add(body, new BodyState { Kinematic = body.isKinematic, Gravity = body.useGravity });
                }
            }
            // Refresh every second plus a 0 to 0.14 s stagger from the low three bits of the
            // instance ID; bits 101 give 1.10 s.
            nextComponentRefresh = Time.unscaledTime + 1f + (GetInstanceID() & 7) * 0.02f;
        }

        // Remember before touching: some vanilla scripts start disabled.
        foreach (var script in scripts)
        {
            if (!BelongsToReplica(script)) continue;
            RememberAndDisable(script, originalBehaviours);
        }
        foreach (var native in nativeControllers)
        {
            if (!BelongsToReplica(native)) continue;
            RememberAndDisable(native, originalBehaviours);
        }
        foreach (var legacy in legacyControllers)
        {
            if (!BelongsToReplica(legacy)) continue;
            RememberAndDisable(legacy, originalBehaviours);
        }

        foreach (var agent in agents)
        {
            if (!BelongsToReplica(agent)) continue;
            // First-seen state only; later passes just keep the agent disabled.
            if (!originalAgents.ContainsKey(agent)) originalAgents.Add(agent, agent.enabled);
            if (agent.enabled) agent.enabled = false;
        }

        // Animators are left alone after death so the native death animation keeps control.
        if (!releasedForDeath) foreach (var animator in animators)
        {
            if (!BelongsToReplica(animator)) continue;
            if (!originalAnimatorEnabled.ContainsKey(animator)) originalAnimatorEnabled.Add(animator, animator.enabled);
            if (!originalAnimatorCulling.ContainsKey(animator)) originalAnimatorCulling.Add(animator, animator.cullingMode);
            if (!originalRootMotion.ContainsKey(animator)) originalRootMotion.Add(animator, animator.applyRootMotion);
            if (!originalFireEvents.ContainsKey(animator)) originalFireEvents.Add(animator, animator.fireEvents);
            animator.fireEvents = false;
            animator.applyRootMotion = false;
            // Follow the replicated enabled state once the host has sent one.
            if (animator.runtimeAnimatorController != null)
            {
                // Enabled unless the host sent false; with no entry the animator runs. Animators
                // without a controller keep their enabled state and culling mode.
                animator.enabled = !replicatedAnimatorEnabled.TryGetValue(animator, out bool replicated) || replicated;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
        }

        // Some vanilla physics lives on children of the enemy instead of the root
        // identifier. Cache only this replica's bodies and keep all of them
        // non-simulated.
        if (!releasedForDeath) foreach (var entry in originalBodies)
        {
            var body = entry.Key;
            // IsChildOf includes the root itself, so a body on this object is frozen too.
            if (body == null || !body.transform.IsChildOf(transform)) continue;
            // Motion is cleared only while the body is still dynamic, before it is made kinematic.
            if (!body.isKinematic) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
            body.isKinematic = true;
            body.useGravity = false;
        }
    }

    /// <summary>
    /// If identity is null, only components with no EnemyIdentifier ancestor match.
    /// </summary>
    private bool BelongsToReplica(Component component)
    {
        return component != null && component.GetComponentInParent<EnemyIdentifier>(true) == identity;
    }

    // Projectiles under the enemy are not body state.
    private bool IsSnapshotBody(Rigidbody body)
    {
        if (body == null || identity == null) return false;
        var marker = body.GetComponentInParent<EnemyIdentifier>(true);
        if (marker != identity) return false;
        return body.GetComponentInParent<Projectile>(true) == null;
    }

    /// <summary>
    /// TryAdd succeeds only on first sight, so invokes and coroutines are cancelled once, and later
    /// passes only re-disable.
    /// </summary>
    private static void RememberAndDisable(Behaviour behaviour, Dictionary<Behaviour, bool> remembered)
    {
        if (remembered.TryAdd(behaviour, behaviour.enabled) &&
            behaviour is MonoBehaviour lifecycle)
        {
            // Disabling the MonoBehaviour does not stop its queued coroutines,
            // so explicitly stop them as well as their named invocations.
            lifecycle.CancelInvoke();
            lifecycle.StopAllCoroutines();
        }
        if (behaviour.enabled) behaviour.enabled = false;
    }

    /// <summary>
    /// For a dead enemy, behaviours and agents are forced off and bodies and animators are left as
    /// the death pipeline set them. All maps are cleared, so the second call from OnDestroy after
    /// Update's teardown only finds an already-null binding.
    /// </summary>
    private void RestoreControllers()
    {
        visualBinding?.Dispose();
        visualBinding = null;
        bool identityDead = releasedForDeath || (identity != null && identity.dead);
        if (!identityDead) RestoreBodies();
        foreach (var pair in originalBehaviours)
            if (pair.Key != null) pair.Key.enabled = !identityDead && pair.Value;
        foreach (var pair in originalAgents)
            if (pair.Key != null) pair.Key.enabled = !identityDead && pair.Value;
        if (!identityDead)
        {
            foreach (var pair in originalPlayback)
            {
                // Playback is restored only if the controller is unchanged, over the smaller of
                // the current layer count and the saved weights.
                if (pair.Key == null || pair.Key.runtimeAnimatorController != pair.Value.Controller) continue;
                pair.Key.speed = pair.Value.Speed;
                pair.Key.updateMode = pair.Value.UpdateMode;
                for (int layer = 0; layer < Mathf.Min(pair.Key.layerCount, pair.Value.Weights.Length); layer++)
                    pair.Key.SetLayerWeight(layer, pair.Value.Weights[layer]);
            }
            foreach (var pair in originalRootMotion)
                if (pair.Key != null) pair.Key.applyRootMotion = pair.Value;
            foreach (var pair in originalFireEvents)
                if (pair.Key != null) pair.Key.fireEvents = pair.Value;
            foreach (var pair in originalAnimatorEnabled)
                if (pair.Key != null) pair.Key.enabled = pair.Value;
            foreach (var pair in originalAnimatorCulling)
                if (pair.Key != null) pair.Key.cullingMode = pair.Value;
        }
        originalPlayback.Clear();
        replicatedAnimatorEnabled.Clear();
        originalBehaviours.Clear();
        originalAgents.Clear();
        originalRootMotion.Clear();
        originalFireEvents.Clear();
        originalAnimatorEnabled.Clear();
        originalAnimatorCulling.Clear();
        originalBodies.Clear();
    }


    /// <summary>
    /// Animator settings captured before replication altered them.
    /// </summary>
    private sealed class PlaybackState
    {
        internal RuntimeAnimatorController Controller;
        internal float Speed;
        internal AnimatorUpdateMode UpdateMode;
        internal float[] Weights;
    }

    /// <summary>
    /// Bodies now under a different identifier are skipped.
    /// </summary>
    private void RestoreBodies()
    {
        foreach (var entry in originalBodies)
        {
            var body = entry.Key;
            if (body == null || body.GetComponentInParent<EnemyIdentifier>(true) != identity) continue;
            body.isKinematic = entry.Value.Kinematic;
            body.useGravity = entry.Value.Gravity;
        }
    }

    /// <summary>
    /// Covers removal by any path, including destruction of the enemy object itself.
    /// </summary>
    private void OnDestroy()
    {
        RestoreControllers();
    }

    /// <summary>
    /// Physics flags of one body before it was frozen.
    /// </summary>
    private sealed class BodyState
    {
        internal bool Kinematic;
        internal bool Gravity;
    }
}
