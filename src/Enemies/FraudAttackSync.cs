/*
 * Mirrors enemy attack effects from the host to the other players. On the host, spawned effects,
 * insignias, drone pincers, native effects and Deathcatchers get a FraudHostAttack marker with a
 * nonzero id in hosts. Capture and SendCurrent turn a marker's node hierarchy into a
 * FraudAttackState through Read and send it encoded. On a client, Receive keeps the newest
 * accepted state per id in a Remote, and Update builds or binds a local object for it through
 * Prepare; Apply then writes poses, visibility, colours, beams and hurt settings, interpolating
 * from the state on screen when the new one arrived. Both sides build node arrays with the same
 * routines, so a node index in a state selects the same node on each machine, and Reset tears down
 * all the static state these paths share.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Enemies
{
    internal static class FraudAttackSync
    {
        /// <summary>
        /// Host-side registry of live markers keyed by id. Ids come from nextId, which skips 0 on
        /// wrap, so 0 always means unregistered. Remove deletes an entry only when the stored
        /// marker is the same object.
        /// </summary>
        private static readonly Dictionary<uint, FraudHostAttack> hosts = new Dictionary<uint, FraudHostAttack>();
        /// <summary>
        /// Client-side presentation records keyed by the host's attack id. Receive refuses to add
        /// more once 256 are held, and Update or a removal state drops entries.
        /// </summary>
        private static readonly Dictionary<uint, Remote> remotes = new Dictionary<uint, Remote>();
        /// <summary>
        /// Receive discards any state, removal or not, that this window does not accept for its id
        /// and revision.
        /// </summary>
        private static readonly AttackRevisionWindow revisions = new AttackRevisionWindow();
        /// <summary>
        /// Scratch list that Update fills with ids to drop, so remotes is not modified while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<uint> expired = new List<uint>();
        /// <summary>
        /// Addressables load handles keyed by RuntimeKey, holding both drone projectile and pincer
        /// assets. PrewarmAsset and Prefab start no new loads at 256 entries, PrewarmedProjectile
        /// searches the finished ones, and Reset releases every valid handle.
        /// </summary>
        private static readonly Dictionary<object, AsyncOperationHandle<GameObject>> loadedPincers = new Dictionary<object, AsyncOperationHandle<GameObject>>();
        /// <summary>
        /// Unscaled time before which no new load may start for a key: half a second after Prefab
        /// finds a handle invalid, five seconds after a load failed.
        /// </summary>
        private static readonly Dictionary<object, float> pincerRetryAt = new Dictionary<object, float>();
        /// <summary>
        /// Flat scratch list of world-space segments, six floats each (start xyz, end xyz).
        /// AppendLine stops at 96 floats, so it holds at most 16 segments. FillLineSegments
        /// overwrites it, so each caller must read it before the next fill.
        /// </summary>
        private static readonly List<float> segmentScratch = new List<float>(96);
        /// <summary>
        /// Per-prefab hierarchy layouts, built once by AuthoredNodes and reused for every instance
        /// of that prefab.
        /// </summary>
        private static readonly Dictionary<GameObject, EffectHierarchyLayout> layouts = new Dictionary<GameObject, EffectHierarchyLayout>();
        /// <summary>
        /// One guard per attached prefab, created in Prepare; Reset calls Restore on each before
        /// clearing.
        /// </summary>
        private static readonly Dictionary<GameObject, NativeAttachedEffectGuard>
            attachedGuards = new Dictionary<GameObject, NativeAttachedEffectGuard>();
        /// <summary>
        /// Per-sender sequence tracking for wave-parry requests. HandleWaveParry consults it last,
        /// so only requests that pass every other check are recorded.
        /// </summary>
        private static readonly ReliableEventSequenceTracker waveParries = new ReliableEventSequenceTracker();
        /// <summary>
        /// Per-sender rate limit on wave-parry requests, consulted only after the distance and
        /// angle checks pass.
        /// </summary>
        private static readonly DamageRequestRateLimiter waveParryRate = new DamageRequestRateLimiter(8f, 8f);

        /// <summary>
        /// Client-side record for one mirrored attack: the latest host state, the interpolation
        /// start, the local object with its bound nodes, and timers that throttle preparation,
        /// error logging and beam damage.
        /// </summary>
        private sealed class Remote
        {
            internal FraudAttackState State;
            /// <summary>
            /// State that was on screen when the newest state arrived. Apply and DisplayState
            /// interpolate from it toward State, and null means snap directly to State.
            /// </summary>
            internal FraudAttackState TransitionFrom;
            /// <summary>
            /// Two reusable buffers that DisplayState alternates between, so the buffer it writes
            /// is never the one it reads TransitionFrom from.
            /// </summary>
            internal FraudAttackState DisplayA;
            internal FraudAttackState DisplayB;
            internal float TransitionAt;
            /// <summary>
            /// Starts at 0.05 seconds, the host's per-marker send interval in Capture; Receive
            /// replaces it based on the gap between arrivals.
            /// </summary>
            internal float TransitionInterval = 1f / 20f;
            /// <summary>
            /// Arrival time used for interpolation timing; Update also sets it when the object is
            /// first prepared.
            /// </summary>
            internal float LastReceived;
            internal GameObject Root;
            internal Transform[] Nodes;
            internal NodeBinding[] Bindings;
            /// <summary>
            /// Revision last written by Apply. Together with PoseSettled it lets Apply skip pose
            /// writes once a state has been fully interpolated.
            /// </summary>
            internal uint AppliedRevision;
            internal bool PoseSettled;
            internal VirtueInsignia Spell;
            internal RemoteInsigniaDamage InsigniaDamage;
            /// <summary>
            /// True only for objects Prepare instantiated. ReleaseRemote never destroys borrowed
            /// roots, which are a Deathcatcher or an attached prefab.
            /// </summary>
            internal bool OwnsRoot;
            /// <summary>
            /// Extra world-space LineRenderers per node index, one per beam segment, created by
            /// ApplyLine.
            /// </summary>
            internal readonly Dictionary<int, List<LineRenderer>> Lines = new Dictionary<int, List<LineRenderer>>();
            internal MaterialPropertyBlock Block;
            /// <summary>
            /// Unscaled time before which ApplyLine deals no more beam damage; each hit sets it
            /// half a second ahead.
            /// </summary>
            internal float NextBeamDamage;
            /// <summary>
            /// Arrival time of the latest state. Update expires the record once the kind's
            /// presentation timeout passes without a new state.
            /// </summary>
            internal float Received;
            /// <summary>
            /// Retry timing for Prepare: 0.1 seconds after it reports not ready, 0.5 seconds after
            /// it throws, and never again after three throws.
            /// </summary>
            internal float NextPrepare;
            internal float NextError;
            internal int PrepareFailures;
            /// <summary>
            /// Nonzero only for a removed kind 10 attack that had no local object yet; Update
            /// expires the record once this time passes.
            /// </summary>
            internal float PendingRemovalAt;
        }

        /// <summary>
        /// Components cached for one node so per-frame code does not look them up. Bind builds one
        /// entry per node, and an empty entry stands in for a missing node.
        /// </summary>
        internal sealed class NodeBinding
        {
            internal Transform Target;
            internal Sprite DefaultSprite;
            internal Renderer Renderer;
            internal ParticleSystem Particles;
            internal Light Light;
            internal Collider Collider;
            internal HurtZone Hurt;
            internal ContinuousBeam Beam;
            /// <summary>
            /// Set by Bind and Prepare. On a client, Apply enables this node's collider and
            /// HurtZone only when it is true.
            /// </summary>
            internal bool SafeCollider;
            /// <summary>
            /// 0 when the material has neither colour property; otherwise the AttackVisualKind
            /// value for _Color or _Tint.
            /// </summary>
            internal byte MaterialColorKind;
            /// <summary>
            /// Host-only mark for native-effect nodes that sit under a Projectile, Explosion,
            /// PhysicalShockwave or EnemyIdentifier. Read sends these nodes as empty placeholders.
            /// </summary>
            internal bool SeparateAuthority;
        }

        /// <summary>
        /// Builds one binding per transform, in the same order, so a binding's index matches the
        /// node index used in FraudAttackState.
        /// </summary>
        private static NodeBinding[] Bind(Transform[] transforms)
        {
            NodeBinding[] bindings = new NodeBinding[transforms.Length];
            for (int index = 0; index < transforms.Length; index++)
            {
                Transform transform = transforms[index];
                // A null node still gets an empty binding so later indexes stay aligned; the
                // checks below then find no components on it.
                bindings[index] = transform == null ? new NodeBinding() : new NodeBinding
                {
                    Target = transform,
                    Renderer = transform.GetComponent<Renderer>(),
                    Particles = transform.GetComponent<ParticleSystem>(),
                    Light = transform.GetComponent<Light>(),
                    Collider = transform.GetComponent<Collider>(),
                    Hurt = transform.GetComponent<HurtZone>(),
                    Beam = transform.GetComponent<ContinuousBeam>()
                };
            }
            foreach (NodeBinding binding in bindings)
            {
                if (binding.Renderer is SpriteRenderer sprite)
                {
                    // Keeps the sprite present at binding time, so Apply can fall back to it when
                    // the host reports no sprite variant.
                    binding.DefaultSprite = sprite.sprite;
                }
                // Sprite and line colours travel in their own fields, so only other renderers are
                // probed for a material colour. When a material has both properties, _Color wins.
                if (binding.Renderer != null && !(binding.Renderer is SpriteRenderer) && !(binding.Renderer is LineRenderer))
                {
                    Material material = binding.Renderer.sharedMaterial;
                    if (material != null)
                    {
                        binding.MaterialColorKind = material.HasProperty("_Color")
                            ? (byte)AttackVisualKind.Color
                            : material.HasProperty("_Tint")
                                ? (byte)AttackVisualKind.Tint
                                : (byte)0;
                    }
                }
                // A node qualifies only when its collider is a trigger with a HurtZone beside it.
                // The loop below clears the flag if any MonoBehaviour on the node is outside the
                // allowed set of HurtZone, ParryHelper and the two portal renderer helpers.
                binding.SafeCollider = binding.Collider != null && binding.Collider.isTrigger &&
                    binding.Hurt != null;
                if (binding.SafeCollider)
                {
                    foreach (MonoBehaviour behaviour in binding.Target.GetComponents<MonoBehaviour>())
                    {
                        if (!(behaviour is HurtZone) && !(behaviour is ParryHelper) &&
                            !(behaviour is Portal.PortalAwareRendererIgnore) &&
                            !(behaviour is Portal.PortalAwareRendererTarget))
                        {
                            binding.SafeCollider = false;
                            break;
                        }
                    }
                }
            }
            return bindings;
        }

        private static BloodlinkPlugin Plugin => BloodlinkPlugin.Instance;
        /// <summary>
        /// True only while connected as host; every host-side entry point checks it first.
        /// </summary>
        private static bool Host => Plugin != null && Plugin.IsConnected && Plugin.IsHost;

        /// <summary>
        /// Clears all shared static state. It destroys or deactivates client objects, restores
        /// attached-effect guards, destroys host markers, releases Addressables handles, and resets
        /// counters and scene prewarm tracking.
        /// </summary>
        internal static void Reset()
        {
            foreach (Remote remote in remotes.Values)
            {
                ReleaseRemote(remote);
            }
            foreach (NativeAttachedEffectGuard guard in attachedGuards.Values)
            {
                guard.Restore();
            }
            attachedGuards.Clear();
            foreach (FraudHostAttack marker in hosts.Values)
            {
                if (marker != null)
                {
                    // Zeroing the id first makes Remove ignore this marker, since Remove returns
                    // early for id 0.
                    marker.Id = 0;
                    UnityEngine.Object.Destroy(marker);
                }
            }
            hosts.Clear(); remotes.Clear(); revisions.Clear(); expired.Clear();
            // The counters restart, so later ids and revisions begin again at 1.
            nextId = revision = 0;
            layouts.Clear();
            foreach (AsyncOperationHandle<GameObject> handle in loadedPincers.Values)
            {
                if (handle.IsValid()) Addressables.Release(handle);
            }
            loadedPincers.Clear(); pincerRetryAt.Clear();
            prewarmScene = -1; nextPrewarmAt = 0f;
            waveParries.Clear(); waveParryRate.Clear(); parrySequence = 0;
            NativeEnemyEffectResources.Reset();
        }

        /// <summary>
        /// Destroys every segment copy made by ApplyLine, then the root if this record owns it. A
        /// borrowed attached-effect root is only deactivated, and a Deathcatcher root is left
        /// untouched.
        /// </summary>
        private static void ReleaseRemote(Remote remote)
        {
            foreach (List<LineRenderer> lines in remote.Lines.Values)
            {
                foreach (LineRenderer line in lines)
                {
                    if (line != null) UnityEngine.Object.Destroy(line.gameObject);
                }
            }
            remote.Lines.Clear();
            if (remote.Root == null) return;
            if (remote.OwnsRoot) UnityEngine.Object.Destroy(remote.Root);
            else if (remote.State != null && NativeEnemyEffectResources.IsAttached(remote.State.Kind))
                remote.Root.SetActive(false);
        }

        /// <summary>
        /// Maps an owner and the prefab it spawns to the attack kind sent over the network; 0 means
        /// the spawn is not mirrored. Kinds 8, 14 and 16 are assigned elsewhere, and native effects
        /// use kinds 32 and above.
        /// </summary>
        private static byte Kind(MonoBehaviour owner, GameObject prefab)
        {
            if (owner is MirrorReaper reaper && prefab == reaper.teleportEffect) return 15;
            if (owner is MaliciousFace face)
            {
                if (prefab == face.spiderBeam) return 10;
                if (prefab == face.chargeEffect) return 11;
                if (prefab == face.spark) return 12;
                if (prefab == face.enrageEffect) return 13;
            }
            if (owner is Geryon geryon)
            {
                if (prefab == geryon.bowUpBeam) return 1;
                if (prefab == geryon.bowForwardBeam) return 2;
                if (prefab == geryon.bowUpShootParticle) return 3;
                if (prefab == geryon.bowForwardShootParticle) return 4;
                if (prefab == geryon.clapEffect) return 5;
                if (prefab == geryon.dustParticle) return 6;
            }
            if (owner is Deathcatcher catcher && prefab == catcher.respawnEffect) return 7;
            // Any prefab carrying a Pincer that a Drone spawns counts as kind 9.
            if (owner is Drone && prefab != null && prefab.GetComponent<Pincer>() != null) return 9;
            return 0;
        }

        /// <summary>
        /// Client-side inverse of Kind: finds the prefab to build for a kind from the owner's
        /// components. Returns null when the component or asset is not available yet, so Prepare
        /// reports not ready and retries.
        /// </summary>
        private static GameObject Prefab(EnemyIdentifier owner, byte kind)
        {
            if (kind >= 32)
                return NativeEnemyEffectResources.Resolve(owner, kind);
            // Kind 16 is the FleshPrison insignia when the owner has one; otherwise it is the
            // drone projectile asset, returned only after its async load succeeded. PrewarmAsset
            // starts or retries that load here.
            if (kind == 16)
            {
                FleshPrison prison = owner.GetComponent<FleshPrison>();
                if (prison != null) return prison.insignia;
                Drone drone = owner.GetComponent<Drone>();
                if (drone == null || drone.projectile == null || !drone.projectile.RuntimeKeyIsValid())
                    return null;
                PrewarmAsset(drone.projectile);
                AsyncOperationHandle<GameObject> handle;
                return loadedPincers.TryGetValue(drone.projectile.RuntimeKey, out handle) &&
                    handle.IsValid() && handle.IsDone && handle.Status == AsyncOperationStatus.Succeeded
                        ? handle.Result : null;
            }
            if (kind == 15) return owner.GetComponent<MirrorReaper>()?.teleportEffect;
            if (kind == 14) return owner.GetComponent<MirrorReaper>()?.groundWave?.gameObject;
            if (kind >= 10 && kind <= 13)
            {
                MaliciousFace face = owner.GetComponent<MaliciousFace>();
                if (face == null) return null;
                switch (kind)
                {
                    case 10: return face.spiderBeam;
                    case 11: return face.chargeEffect;
                    case 12: return face.spark;
                    default: return face.enrageEffect;
                }
            }
            if (kind == 7) return owner.GetComponent<Deathcatcher>()?.respawnEffect;
            // Kind 9 loads the drone's secondary projectile asset. The first call starts the load
            // and returns null while it runs; later calls return the result once it succeeds. A
            // failed load is released and retried after five seconds, an invalid handle after half
            // a second.
            if (kind == 9)
            {
                Drone drone = owner.GetComponent<Drone>();
                if (drone == null || drone.secondaryProjectile == null ||
                    !drone.secondaryProjectile.RuntimeKeyIsValid()) return null;
                object pincerKey = drone.secondaryProjectile.RuntimeKey;
                if (pincerRetryAt.TryGetValue(pincerKey, out float retryAt) &&
                    Time.unscaledTime < retryAt) return null;
                if (!loadedPincers.TryGetValue(pincerKey, out AsyncOperationHandle<GameObject> pincerHandle))
                {
                    // At 256 cached handles no new load starts, and this kind stays unavailable.
                    if (loadedPincers.Count >= 256) return null;
                    pincerHandle = Addressables.LoadAssetAsync<GameObject>(pincerKey);
                    loadedPincers[pincerKey] = pincerHandle;
                }
                if (!pincerHandle.IsValid()) { loadedPincers.Remove(pincerKey); pincerRetryAt[pincerKey] = Time.unscaledTime + 0.5f; return null; }
                if (pincerHandle.IsValid() && pincerHandle.IsDone && pincerHandle.Status == AsyncOperationStatus.Failed)
                {
                    Addressables.Release(pincerHandle);
                    loadedPincers.Remove(pincerKey);
                    pincerRetryAt[pincerKey] = Time.unscaledTime + 5f;
                    Plugin.LogPresentationWarning("Providence Pincer asset load failed; retrying asynchronously in five seconds.");
                    return null;
                }
                return pincerHandle.IsValid() && pincerHandle.IsDone && pincerHandle.Status == AsyncOperationStatus.Succeeded ? pincerHandle.Result : null;
            }
            // The remaining kinds 1 to 6 are Geryon effects; any other kind below 32 returns null.
            Geryon geryon = owner.GetComponent<Geryon>();
            if (geryon == null) return null;
            switch (kind)
            {
                case 1: return geryon.bowUpBeam;
                case 2: return geryon.bowForwardBeam;
                case 3: return geryon.bowUpShootParticle;
                case 4: return geryon.bowForwardShootParticle;
                case 5: return geryon.clapEffect;
                case 6: return geryon.dustParticle;
                default: return null;
            }
        }

        /// <summary>
        /// Handle of the scene last scanned by PrewarmScene; -1 forces a scan on the next call.
        /// </summary>
        private static int prewarmScene = -1;
        /// <summary>
        /// Set to infinity after a scan, so each scene is scanned only once until the active scene
        /// handle changes.
        /// </summary>
        private static float nextPrewarmAt;

        /// <summary>
        /// Client-side: once per active scene, after snapshot sync is ready, starts loads for every
        /// drone's projectile and pincer assets so Prefab can return them without waiting.
        /// </summary>
        internal static void PrewarmScene()
        {
            BloodlinkPlugin plugin = Plugin;
            if (plugin == null || !plugin.IsConnected || plugin.IsHost ||
                !plugin.Network.SceneSnapshotSyncReady) return;
            int scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            if (prewarmScene != scene) { prewarmScene = scene; nextPrewarmAt = 0f; }
            if (Time.unscaledTime < nextPrewarmAt) return;
            nextPrewarmAt = float.PositiveInfinity;
            foreach (Drone drone in SceneQuery.Find<Drone>(true))
            {
                // Drones from another loaded scene and checkpoint backup copies are skipped.
                if (drone == null || drone.gameObject.scene.handle != scene ||
                    Levels.SceneObjectIdentity.IsCheckpointBackup(drone.transform)) continue;
                PrewarmAsset(drone.projectile);
                PrewarmAsset(drone.secondaryProjectile);
            }
        }

        /// <summary>
        /// Client-side: starts asset loads for one drone, skipping checkpoint backup copies.
        /// </summary>
        internal static void PrewarmDrone(Drone drone)
        {
            BloodlinkPlugin plugin = Plugin;
            if (plugin == null || !plugin.IsConnected || plugin.IsHost || drone == null ||
                Levels.SceneObjectIdentity.IsCheckpointBackup(drone.transform)) return;
            PrewarmAsset(drone.projectile);
            PrewarmAsset(drone.secondaryProjectile);
        }

        /// <summary>
        /// Returns the loaded prefab carrying a Projectile whose normalized name equals prefabName,
        /// found by a linear scan of finished handles. Returns null when the name is empty or
        /// nothing matches yet.
        /// </summary>
        internal static GameObject PrewarmedProjectile(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            foreach (AsyncOperationHandle<GameObject> handle in loadedPincers.Values)
            {
                if (!handle.IsValid() || !handle.IsDone || handle.Status != AsyncOperationStatus.Succeeded ||
                    handle.Result == null || handle.Result.GetComponent<Projectile>() == null) continue;
                if (EnemyProjectileSync.NormalizePrefabName(handle.Result.name) == prefabName)
                    return handle.Result;
            }
            return null;
        }

        /// <summary>
        /// Starts at most one Addressables load per key. A valid handle that has not failed is left
        /// alone. An invalid handle is dropped and loaded again at once. A failed one is released
        /// and blocked for five seconds.
        /// </summary>
        private static void PrewarmAsset(AssetReference reference)
        {
            if (reference == null || !reference.RuntimeKeyIsValid()) return;
            object key = reference.RuntimeKey;
            if (pincerRetryAt.TryGetValue(key, out float retryAt) && Time.unscaledTime < retryAt)
                return;
            if (loadedPincers.TryGetValue(key, out AsyncOperationHandle<GameObject> existing))
            {
                if (!existing.IsValid()) loadedPincers.Remove(key);
                else if (existing.IsDone && existing.Status == AsyncOperationStatus.Failed)
                {
                    Addressables.Release(existing);
                    loadedPincers.Remove(key);
                    pincerRetryAt[key] = Time.unscaledTime + 5f;
                    return;
                }
                else return;
            }
            if (loadedPincers.Count >= 256) return;
            loadedPincers[key] = Addressables.LoadAssetAsync<GameObject>(key);
        }

        /// <summary>
        /// Host-side: marks a Virtue insignia as kind 16. The owning enemy comes from parentDrone,
        /// else from a Drone on parentEnemy, else from otherParent; without an EnemyIdentifier
        /// nothing is registered. A marker already stored in hosts under its id is kept as is; a
        /// stale one is reset and given a new id.
        /// </summary>
        internal static void RegisterInsignia(VirtueInsignia insignia)
        {
            if (!Host || insignia == null) return;
            FraudHostAttack existing = insignia.GetComponent<FraudHostAttack>();
            if (existing != null && hosts.TryGetValue(existing.Id, out FraudHostAttack registered) &&
                registered == existing) return;
            Drone drone = insignia.parentDrone;
            if (drone == null && insignia.parentEnemy != null) drone = insignia.parentEnemy.GetComponent<Drone>();
            EnemyIdentifier owner = drone != null
                ? drone.GetComponent<EnemyIdentifier>()
                : insignia.otherParent != null ? insignia.otherParent.GetComponent<EnemyIdentifier>() : null;
            if (owner == null) return;
            FraudHostAttack marker = existing;
            if (marker == null)
                marker = insignia.gameObject.AddComponent<FraudHostAttack>();
            marker.Owner = owner; marker.Kind = 16; marker.Nodes = null;
            marker.Bindings = null;
            marker.Published = false;
            marker.NetworkOwner = 0; marker.NextSend = marker.NextError = 0f;
            // When the insignia prefab cannot be resolved yet, the instance itself serves as the
            // layout reference for AuthoredNodes.
            marker.Prefab = Prefab(owner, 16) ?? insignia.gameObject;
            // Ids wrap past the uint maximum to 1, never to 0, because 0 marks an unregistered
            // marker.
            if (++nextId == 0) nextId = 1;
            marker.Id = nextId;
            hosts[marker.Id] = marker;
        }

        /// <summary>
        /// Host-side: gives every Pincer under the drone, inactive ones included, a kind 9 marker
        /// unless it already has one. A failure on one pincer is reported and its partial marker
        /// destroyed, without stopping the others.
        /// </summary>
        internal static void RegisterDronePincer(Drone drone)
        {
            if (!Host || drone == null) return;
            EnemyIdentifier owner = drone.GetComponent<EnemyIdentifier>();
            if (owner == null) return;
            Pincer[] pincers = drone.GetComponentsInChildren<Pincer>(true);
            foreach (Pincer pincer in pincers)
            {
                if (pincer == null || pincer.GetComponent<FraudHostAttack>() != null) continue;
                FraudHostAttack marker = null;
                try
                {
                    marker = pincer.gameObject.AddComponent<FraudHostAttack>();
                    marker.Owner = owner;
                    marker.Kind = 9;
                    marker.Prefab = Prefab(owner, 9);
                    if (marker.Prefab == null) marker.Prefab = pincer.gameObject;
                    if (++nextId == 0) nextId = 1;
                    marker.Id = nextId;
                    hosts[marker.Id] = marker;
                }
                catch (Exception error)
                {
                    Report(marker, error);
                    if (marker != null) UnityEngine.Object.Destroy(marker);
                }
            }
        }

        /// <summary>
        /// Instantiates like Object.Instantiate and always returns the instance. On the host it
        /// also registers the instance when Kind recognises the owner and prefab. Registration
        /// errors are reported and never prevent the spawn.
        /// </summary>
        internal static GameObject Instantiate(
            GameObject prefab, Vector3 position, Quaternion rotation, MonoBehaviour owner)
        {
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (!Host) return instance;
            FraudHostAttack marker = null;
            try
            {
                byte kind = Kind(owner, prefab);
                // A null owner also yields kind 0 here, so owner is dereferenced only for
                // recognised spawns.
                if (kind == 0) return instance;
                EnemyIdentifier enemy = owner.GetComponent<EnemyIdentifier>();
                if (enemy == null) return instance;
                marker = instance.AddComponent<FraudHostAttack>();
                marker.Owner = enemy; marker.Kind = kind; marker.Prefab = prefab;
                if (++nextId == 0) nextId = 1; marker.Id = nextId;
                hosts[marker.Id] = marker;
            }
            catch (Exception error)
            {
                Report(marker, error);
                if (marker != null) UnityEngine.Object.Destroy(marker);
            }
            return instance;
        }

        internal static void RegisterFaceEffect(MaliciousFace owner, GameObject instance, GameObject prefab)
        {
            RegisterNativeEffect(owner, instance, prefab, owner != null ? Kind(owner, prefab) : (byte)0);
        }

        /// <summary>
        /// Host-side registration for an effect whose kind the caller already knows. Returns true
        /// when the instance ends up registered. Returns false when an argument is missing, kind is
        /// 0, or no EnemyIdentifier is found on the owner or its parents.
        /// </summary>
        internal static bool RegisterNativeEffect(
            MonoBehaviour owner, GameObject instance, GameObject prefab, byte kind)
        {
            if (!Host || owner == null || instance == null || prefab == null || kind == 0) return false;
            FraudHostAttack existing = instance.GetComponent<FraudHostAttack>();
            // An existing marker is reused untouched; the result only reports whether it holds a
            // live id.
            if (existing != null) return existing.Id != 0;
            EnemyIdentifier enemy = owner.GetComponent<EnemyIdentifier>() ??
                owner.GetComponentInParent<EnemyIdentifier>();
            if (enemy == null) return false;
            FraudHostAttack marker = instance.AddComponent<FraudHostAttack>();
            marker.Owner = enemy; marker.Prefab = prefab; marker.Kind = kind;
            // Recording the network owner now lets Read keep sending a native effect of kind 32 or
            // above after its owner is gone.
            marker.NetworkOwner = Plugin.GetEnemyNetworkId(enemy);
            if (++nextId == 0) nextId = 1; marker.Id = nextId;
            hosts[marker.Id] = marker;
            return true;
        }

        /// <summary>
        /// Client-side: asks the host to parry a mirrored ground wave. The wave is identified by
        /// the id Prepare put on its RemoteFraudAttackMarker. The request carries a fresh nonzero
        /// sequence and the local snapshot tick, which the host uses to look up the player's past
        /// pose.
        /// </summary>
        internal static void RequestWaveParry(GroundWave wave)
        {
            BloodlinkPlugin plugin = Plugin;
            RemoteFraudAttackMarker marker = wave != null ? wave.GetComponent<RemoteFraudAttackMarker>() : null;
            if (plugin == null || !plugin.IsConnected || plugin.IsHost || marker == null ||
                marker.Id == 0 || plugin.Network.LocalSnapshotTick == 0) return;
            if (++parrySequence == 0) parrySequence = 1;
            plugin.Network.SendToHost(MessageType.WaveParryRequest,
                EnemyProjectileParryCodec.EncodeRequest(
                    parrySequence, plugin.Network.LocalSnapshotTick, marker.Id));
        }

        /// <summary>
        /// Host-side check of a wave-parry request. The sender needs a fresh snapshot and must be
        /// alive both now and at the requested tick. The id must name an active kind 14 marker
        /// whose GroundWave is not yet parried.
        /// </summary>
        internal static void HandleWaveParry(uint sender, byte[] payload)
        {
            if (!Host || !Plugin.Network.SceneSnapshotSyncReady ||
                !Plugin.Network.HasFreshPlayerSnapshot(sender, 0.5f)) return;
            EnemyProjectileParryRequest request = EnemyProjectileParryCodec.DecodeRequest(payload);
            PlayerSnapshot snapshot;
            PlayerSnapshot past;
            FraudHostAttack marker;
            if (!Plugin.Network.Players.TryGetValue(sender, out snapshot) || snapshot == null ||
                (snapshot.MovementFlags & PlayerMovementFlags.Dead) != 0 ||
                !Plugin.Network.TryGetPlayerSnapshotAtTick(
                    sender, request.SnapshotTick, 15, out past) || past == null ||
                (past.MovementFlags & PlayerMovementFlags.Dead) != 0 ||
                !hosts.TryGetValue(request.ProjectileId, out marker) || marker == null ||
                marker.Kind != 14 ||
                !marker.gameObject.activeInHierarchy) return;
            GroundWave wave = marker.GetComponent<GroundWave>();
            if (wave == null || wave.isParried) return;
            // Distance is measured from 0.9 units above the player's past position to the wave.
            // 20.25 is 4.5 squared, so the wave must be within 4.5 units and within 55 degrees of
            // the past view direction. Example: a wave 3 units straight ahead passes, since 9 ≤
            // 20.25 at angle 0.
            Vector3 delta = wave.transform.position - (past.Position + Vector3.up * 0.9f);
            Vector3 forward = past.ViewRotation * Vector3.forward;
            // The short-circuit order matters: the rate limiter only counts requests that pass the
            // geometry checks, and the sequence is recorded only for requests the limiter accepts.
            if (delta.sqrMagnitude > 20.25f || Vector3.Angle(forward, delta) > 55f || !waveParryRate.TryAccept(sender, Time.unscaledTime) ||
                !waveParries.TryAccept(sender, request.Sequence)) return;
            // A parry sends the wave along the player's past view direction at speed 100.
            wave.ChangeVelocity(forward * 100f);
        }

        /// <summary>
        /// Host-side: marks the Deathcatcher itself as kind 8, once. No prefab is set because Read
        /// builds its nodes with DeathcatcherNodes.
        /// </summary>
        internal static void Register(Deathcatcher catcher)
        {
            if (!Host || catcher == null || catcher.GetComponent<FraudHostAttack>() != null) return;
            FraudHostAttack marker = null;
            try
            {
                marker = catcher.gameObject.AddComponent<FraudHostAttack>();
                marker.Owner = catcher.GetComponent<EnemyIdentifier>();
                marker.Kind = 8;
                if (++nextId == 0) nextId = 1;
                marker.Id = nextId;
                hosts[marker.Id] = marker;
            }
            catch (Exception error)
            {
                Report(marker, error);
                if (marker != null) UnityEngine.Object.Destroy(marker);
            }
        }

        /// <summary>
        /// Fixed node order for a Deathcatcher: its root; the closed, opening and open models; the
        /// charge sphere; then each distinct effectsWhenOpen object. Host and client must produce
        /// the same count, which Prepare checks.
        /// </summary>
        private static Transform[] DeathcatcherNodes(Deathcatcher catcher)
        {
            List<Transform> nodes = new List<Transform> { catcher.transform };
            if (catcher.closedModel != null) nodes.Add(catcher.closedModel.transform);
            if (catcher.openingModel != null) nodes.Add(catcher.openingModel.transform);
            if (catcher.openModel != null) nodes.Add(catcher.openModel.transform);
            if (catcher.chargeSphere != null) nodes.Add(catcher.chargeSphere.transform);
            if (catcher.effectsWhenOpen != null)
            {
                foreach (GameObject effect in catcher.effectsWhenOpen)
                {
                    if (effect != null && !nodes.Contains(effect.transform)) nodes.Add(effect.transform);
                }
            }
            return nodes.ToArray();
        }

        /// <summary>
        /// Records each node's name and the index of its parent within the same array, -1 for the
        /// first node. Every later node's parent must appear earlier, or the lookup throws.
        /// Example: root A, child B and grandchild C give parents -1, 0, 1.
        /// </summary>
        private static void Describe(Transform[] nodes, out string[] names, out int[] parents)
        {
            names = new string[nodes.Length];
            parents = new int[nodes.Length];
            Dictionary<Transform, int> indexes = new Dictionary<Transform, int>(nodes.Length);
            for (int index = 0; index < nodes.Length; index++)
            {
                names[index] = nodes[index].name;
                parents[index] = index == 0 ? -1 : indexes[nodes[index].parent];
                indexes[nodes[index]] = index;
            }
        }

        /// <summary>
        /// Maps an instance's transforms onto the prefab's cached layout. The result has one slot
        /// per index Resolve returns, holding the chosen instance node, or null for a negative
        /// index. Host and client resolve against the same prefab layout, so their slot numbers
        /// agree.
        /// </summary>
        private static Transform[] AuthoredNodes(GameObject prefab, GameObject instance)
        {
            if (!layouts.TryGetValue(prefab, out EffectHierarchyLayout layout))
            {
                Describe(prefab.GetComponentsInChildren<Transform>(true), out string[] names, out int[] parents);
                layout = new EffectHierarchyLayout(names, parents);
                layouts[prefab] = layout;
            }
            Transform[] instanceNodes = instance.GetComponentsInChildren<Transform>(true);
            Describe(instanceNodes, out string[] instanceNames, out int[] instanceParents);
            int[] indexes = layout.Resolve(instanceNames, instanceParents);
            Transform[] nodes = new Transform[indexes.Length];
            for (int index = 0; index < indexes.Length; index++)
                nodes[index] = indexes[index] < 0 ? null : instanceNodes[indexes[index]];
            return nodes;
        }

        /// <summary>
        /// Host-side snapshot of one marker, taking a new revision on each call. Returns null for
        /// an unregistered marker and when the owner has no network id. It also returns null for a
        /// lost owner, unless the marker is a non-attached native effect with a known network
        /// owner.
        /// </summary>
        private static FraudAttackState Read(FraudHostAttack marker)
        {
            if (marker == null || marker.Id == 0 || (marker.Owner == null &&
                (marker.Kind < 32 ||
                    NativeEnemyEffectResources.IsAttached(marker.Kind) || marker.NetworkOwner == 0))) return null;
            // Nodes and bindings are resolved once and kept on the marker. A hierarchy of zero or
            // more than 128 nodes stops all further sends for this marker and throws.
            if (marker.Nodes == null)
            {
                Transform[] nodes = marker.Kind == 8
                    ? DeathcatcherNodes(marker.Owner.GetComponent<Deathcatcher>())
                    : NativeEnemyEffectResources.IsAttached(marker.Kind)
                        ? NativeEnemyEffectResources.AttachedNodes(marker.gameObject)
                        : AuthoredNodes(marker.Prefab, marker.gameObject);
                if (nodes.Length == 0 || nodes.Length > 128)
                {
                    marker.NextSend = float.PositiveInfinity;
                    throw new InvalidOperationException("Fraud attack hierarchy exceeds the supported node budget.");
                }
                marker.Nodes = nodes;
                marker.Bindings = Bind(nodes);
                if (marker.Kind >= 32)
                {
                    foreach (NodeBinding binding in marker.Bindings)
                    {
                        binding.SeparateAuthority = SeparateAuthority(
                            binding.Target, marker.transform);
                    }
                }
            }
            // Refreshing NetworkOwner here gives Remove the id it needs for the removal message.
            uint ownerNetworkId = marker.Owner != null ? Plugin.GetEnemyNetworkId(marker.Owner) : marker.NetworkOwner;
            if (ownerNetworkId == 0) return null;
            marker.NetworkOwner = ownerNetworkId;
            Vector3 position = marker.transform.position;
            Quaternion rotation = marker.transform.rotation;
            if (++revision == 0) revision = 1;
            FraudAttackState state = new FraudAttackState
            {
                Id = marker.Id, Owner = ownerNetworkId, Revision = revision, Kind = marker.Kind,
                X = position.x, Y = position.y, Z = position.z,
                Qx = rotation.x, Qy = rotation.y, Qz = rotation.z, Qw = rotation.w,
                Nodes = new FraudAttackNode[marker.Nodes.Length]
            };
            // Insignia progress is its damage clamped to 0..10000 and scaled to 0..1, and Apply
            // turns it back. Damage 2500 is sent as 0.25 and restored as 2500.
            if (marker.Kind == 16)
            {
                VirtueInsignia insignia = marker.GetComponent<VirtueInsignia>();
                if (insignia != null)
                    state.Progress = Mathf.Clamp(insignia.damage, 0, 10000) / 10000f;
            }
            VirtueInsignia nativeSpell = marker.Kind == 16 ? marker.GetComponent<VirtueInsignia>() : null;
            Deathcatcher catcher = marker.Kind == 8 ? marker.Owner.GetComponent<Deathcatcher>() : null;
            // Deathcatcher progress is the remaining share of the respawn countdown. For example,
            // 3 of 4 seconds gives 0.75, which Apply shows as charge sphere opacity 0.25.
            if (catcher != null && catcher.respawnDelay > 0f)
                state.Progress = Mathf.Clamp01(catcher.countdownToRespawn / catcher.respawnDelay);
            for (int index = 0; index < marker.Nodes.Length; index++)
            {
                Transform node = marker.Nodes[index];
                // Missing nodes and separately driven nodes are sent as inactive, zero-scale
                // placeholders, so the client keeps the same node count.
                if (node == null || marker.Bindings[index].SeparateAuthority)
                {
                    state.Nodes[index] = new FraudAttackNode { Flags = 0, Sx = 0f, Sy = 0f, Sz = 0f };
                    continue;
                }
                Vector3 local = node.localPosition;
                Quaternion localRotation = node.localRotation;
                // A spawned effect's root is sent with its world scale because the client's copy
                // is unparented; an attached effect's root keeps its local scale.
                Vector3 scale = index == 0 && !NativeEnemyEffectResources.IsAttached(marker.Kind)
                    ? node.lossyScale : node.localScale;
                NodeBinding binding = marker.Bindings[index];
                Renderer renderer = binding.Renderer;
                ParticleSystem particles = binding.Particles;
                Light light = binding.Light;
                Collider collider = binding.Collider;
                HurtZone hurt = binding.Hurt;
                // Flag bits: 1 active (activeInHierarchy for an attached root, activeSelf
                // otherwise), 2 renderer enabled, 4 particles playing, 8 emission enabled, 16
                // light enabled, 32 collider enabled, and 64 HurtZone enabled and not limited to
                // enemies. Example: an active node with an enabled renderer and emitting, playing
                // particles gives 1+2+4+8 = 15.
                byte flags = (byte)((((index == 0 && NativeEnemyEffectResources.IsAttached(marker.Kind))
                    ? node.gameObject.activeInHierarchy : node.gameObject.activeSelf) ? 1 : 0) |
                    (renderer != null && renderer.enabled ? 2 : 0) |
                    (particles != null && particles.isPlaying ? 4 : 0) |
                    (particles != null && particles.emission.enabled ? 8 : 0) |
                    (light != null && light.enabled ? 16 : 0) |
                    (collider != null && collider.enabled ? 32 : 0) | (hurt != null && hurt.enabled && hurt.affected != AffectedSubjects.EnemiesOnly ? 64 : 0));
                FraudAttackNode current = new FraudAttackNode
                {
                    Layer = (byte)node.gameObject.layer, LightRange = light != null ? light.range : 0,
                    LightIntensity = light != null ? light.intensity : 0, Flags = flags,
                    X = local.x, Y = local.y, Z = local.z,
                    Qx = localRotation.x, Qy = localRotation.y, Qz = localRotation.z, Qw = localRotation.w,
                    Sx = scale.x, Sy = scale.y, Sz = scale.z
                };
                if (hurt != null)
                {
                    // HurtFlags bit 1 marks the hurt fields as present, and bits 2, 4 and 8 carry
                    // the three booleans. Each numeric field is clamped before sending, for
                    // example damage to 0..10000 and cooldown to 0..3600.
                    current.HurtFlags = (byte)(1 |
                        (hurt.ignoreDashingPlayer ? 2 : 0) |
                        (hurt.ignoreInvincibility ? 4 : 0) |
                        (hurt.trigger ? 8 : 0));
                    current.HurtDamage = Mathf.Clamp(hurt.setDamage, 0f, 10000f);
                    current.HurtCooldown = Mathf.Clamp(hurt.hurtCooldown, 0f, 3600f);
                    current.HurtHardDamage = Mathf.Clamp01(hurt.hardDamagePercentage);
                    current.HurtBounce = Mathf.Clamp(hurt.bounceForce, -100000f, 100000f);
                }
                // The colour is read from the shared material, and VisualKind is set only if the
                // property still exists. A sprite or line renderer below overrides it.
                if (binding.MaterialColorKind != 0 && renderer != null && renderer.sharedMaterial != null)
                {
                    string property = binding.MaterialColorKind == (byte)AttackVisualKind.Color ? "_Color" : "_Tint";
                    if (renderer.sharedMaterial.HasProperty(property))
                    {
                        Color color = renderer.sharedMaterial.GetColor(property);
                        current.VisualKind = binding.MaterialColorKind;
                        current.R = color.r; current.G = color.g; current.B = color.b; current.A = color.a;
                    }
                }
                if (renderer is SpriteRenderer sprite)
                {
                    current.VisualKind = (byte)AttackVisualKind.Sprite;
                    Color color = sprite.color;
                    current.R = color.r; current.G = color.g; current.B = color.b; current.A = color.a;
                    // Sprite variant 1 is the insignia's predictive sprite, 2 its multi sprite,
                    // and 0 anything else.
                    if (nativeSpell != null)
                    {
                        if (nativeSpell.predictiveVersion != null && sprite.sprite == nativeSpell.predictiveVersion)
                            current.SpriteVariant = 1;
                        else if (nativeSpell.multiVersion != null && sprite.sprite == nativeSpell.multiVersion)
                            current.SpriteVariant = 2;
                    }
                }
                if (renderer is LineRenderer line)
                {
                    current.VisualKind = (byte)AttackVisualKind.BeamLine;
                    Color start = line.startColor;
                    current.R = start.r; current.G = start.g; current.B = start.b; current.A = start.a;
                    current.Width = line.widthMultiplier;
                    current.Segments = LineSegments(line);
                    ContinuousBeam beam = binding.Beam;
                    // Beam damage and radius are sent only while the beam can hurt players;
                    // otherwise they stay 0 and clients deal no beam damage.
                    if (beam != null && beam.isActiveAndEnabled && beam.canHitPlayer &&
                        !beam.off && !beam.dying)
                    {
                        current.BeamDamage = Mathf.Clamp(Mathf.RoundToInt(beam.damage), 0, 10000);
                        current.BeamRadius = Mathf.Clamp(beam.beamWidth, 0f, 100f);
                    }
                }
                state.Nodes[index] = current;
            }
            return state;
        }

        /// <summary>
        /// Returns a new array of the line's segments, because the scratch list is reused.
        /// </summary>
        private static float[] LineSegments(LineRenderer line)
        {
            FillLineSegments(line);
            return segmentScratch.ToArray();
        }

        /// <summary>
        /// Copies the line's segments into the caller's list, replacing its contents.
        /// </summary>
        internal static void CopyLineSegments(LineRenderer line, List<float> destination)
        {
            FillLineSegments(line);
            destination.Clear();
            destination.AddRange(segmentScratch);
        }

        /// <summary>
        /// True when target, or any ancestor up to and including root, carries a Projectile,
        /// Explosion, PhysicalShockwave or EnemyIdentifier. Objects above root are not checked, and
        /// a null target gives false.
        /// </summary>
        private static bool SeparateAuthority(Transform target, Transform root)
        {
            while (target != null)
            {
                if (target.GetComponent<Projectile>() != null ||
                    target.GetComponent<Explosion>() != null ||
                    target.GetComponent<PhysicalShockwave>() != null ||
                    target.GetComponent<EnemyIdentifier>() != null) return true;
                if (target == root) break;
                target = target.parent;
            }
            return false;
        }

        /// <summary>
        /// Collects a line's world-space segments into segmentScratch. When an enabled portal
        /// helper has segment renderers, their enabled, active pieces are used. The line itself is
        /// used only if that produced nothing and the line is enabled and active, so a hidden line
        /// yields no segments.
        /// </summary>
        private static void FillLineSegments(LineRenderer line)
        {
            segmentScratch.Clear();
            LineRendererPortalHelper helper = line.GetComponent<LineRendererPortalHelper>();
            if (helper != null && helper.enabled && helper.segmentManager != null)
            {
                foreach (LineRenderer segment in helper.segmentManager.renderers)
                {
                    if (segment != null && segment.enabled &&
                        segment.gameObject.activeInHierarchy) AppendLine(segment);
                }
            }
            if (segmentScratch.Count == 0 && line.enabled && line.gameObject.activeInHierarchy)
                AppendLine(line);
        }

        private static void AppendLine(LineRenderer line)
        {
            // Each pair of consecutive points becomes one segment, converted to world space when
            // the line uses local space. Example: 4 points give 3 segments, or 18 floats; the
            // 96-float cap cuts longer lines at 16 segments.
            for (int index = 1; index < line.positionCount && segmentScratch.Count < 96; index++)
            {
                Vector3 start = line.GetPosition(index - 1);
                Vector3 end = line.GetPosition(index);
                if (!line.useWorldSpace)
                {
                    start = line.transform.TransformPoint(start);
                    end = line.transform.TransformPoint(end);
                }
                segmentScratch.Add(start.x); segmentScratch.Add(start.y); segmentScratch.Add(start.z);
                segmentScratch.Add(end.x); segmentScratch.Add(end.y); segmentScratch.Add(end.z);
            }
        }

        /// <summary>
        /// Squared distance from a point to segment ab, found by projecting onto the segment and
        /// clamping to its ends; a degenerate segment counts as point a. Example: a (0,0,0), b
        /// (10,0,0) and point (5,2,0) give fraction 0.5 and result 4.
        /// </summary>
        private static float SegmentDistanceSquared(Vector3 point, Vector3 a, Vector3 b)
        {
            Vector3 span = b - a;
            float fraction = span.sqrMagnitude > 0.00001f
                ? Mathf.Clamp01(Vector3.Dot(point - a, span) / span.sqrMagnitude)
                : 0f;
            return (point - a - span * fraction).sqrMagnitude;
        }

        /// <summary>
        /// Host-side: the largest beam damage any registered marker may deal to a player standing
        /// at position. It is judged from live beam segments and from each marker's recorded
        /// BeamHistory. Returns 0 when not host, while paused, or while scene loading blocks the
        /// shared simulation.
        /// </summary>
        internal static int GetAuthorizedBeamDamage(Vector3 position)
        {
            if (!Host || Time.timeScale <= 0f || Levels.SceneLoadPatch.BlocksSharedWorldSimulation)
                return 0;
            int maximum = 0;
            Vector3 center = position + Vector3.up * 0.9f;
            foreach (FraudHostAttack marker in hosts.Values)
            {
                if (marker == null || !marker.gameObject.activeInHierarchy ||
                    marker.Bindings == null) continue;
                for (int index = 0; index < marker.Bindings.Length; index++)
                {
                    NodeBinding binding = marker.Bindings[index];
                    ContinuousBeam beam = binding.Beam;
                    LineRenderer line = binding.Renderer as LineRenderer;
                    if (beam == null || line == null || !beam.isActiveAndEnabled ||
                        !beam.canHitPlayer || beam.off || beam.dying || beam.damage <= 0f ||
                        line.widthMultiplier <= 0.0001f) continue;
                    FillLineSegments(line);
                    // The hit radius is the beam width plus 0.72, kept within 0.75..3. A width of
                    // 1 gives 1.72, or 2.9584 squared. ApplyLine uses the same formula on clients.
                    float radius = Mathf.Clamp(beam.beamWidth + 0.72f, 0.75f, 3f);
                    float radiusSquared = radius * radius;
                    for (int segment = 0; segment + 5 < segmentScratch.Count; segment += 6)
                    {
                        Vector3 start = new Vector3(segmentScratch[segment],
                            segmentScratch[segment + 1], segmentScratch[segment + 2]);
                        Vector3 end = new Vector3(segmentScratch[segment + 3],
                            segmentScratch[segment + 4], segmentScratch[segment + 5]);
                        // Any segment within the radius of the chest point allows the beam's
                        // damage, rounded and clamped to 1..200; the largest over all beams wins.
                        if (SegmentDistanceSquared(center, start, end) <= radiusSquared)
                            maximum = Math.Max(maximum, Mathf.Clamp(Mathf.RoundToInt(beam.damage), 1, 200));
                    }
                    // The BeamHistory result is merged for every qualifying beam node, whether or
                    // not a live segment was in range.
                    int historical = marker.BeamHistory.Authorize(index, true, Time.unscaledTime,
                        center.x, center.y, center.z);
                    maximum = Math.Max(maximum, historical);
                }
            }
            return maximum;
        }

        /// <summary>
        /// Logs at most one warning per marker every five seconds; errors without a marker are not
        /// logged.
        /// </summary>
        private static void Report(FraudHostAttack marker, Exception error)
        {
            if (marker == null || Time.unscaledTime < marker.NextError) return;
            marker.NextError = Time.unscaledTime + 5f;
            UnityEngine.Debug.LogWarning("Bloodlink Fraud attack capture deferred: " + marker.Kind + "/" + marker.Id + ": " + error.Message);
        }

        /// <summary>
        /// Shared counters; each wraps to 1 rather than 0 when it overflows.
        /// </summary>
        private static uint nextId, revision, parrySequence;

        /// <summary>
        /// Host-side send of one marker, throttled to once per 0.05 seconds and skipped when no
        /// other player is connected. The first send, and any call marked reliable, goes out
        /// reliably; later sends go unreliably.
        /// </summary>
        internal static void Capture(FraudHostAttack marker, bool reliable = false)
        {
            if (!Host || Plugin.Network.Players.Count <= 1 || marker == null ||
                Time.unscaledTime < marker.NextSend || !Plugin.Network.SceneSnapshotSyncReady) return;
            // The throttle is set before Read, so a failing marker is retried at no more than the
            // same rate.
            marker.NextSend = Time.unscaledTime + 0.05f;
            try
            {
                using (PerformanceTrace.Measure(PerformanceStage.Projectiles))
                {
                    FraudAttackState state = Read(marker);
                    if (state == null) return;
                    byte[] payload = FraudAttackCodec.Encode(state);
                    // Recording each sent state gives GetAuthorizedBeamDamage a history of the
                    // beam states that went out.
                    marker.BeamHistory.Add(state, Time.unscaledTime);
                    if (reliable || !marker.Published)
                    {
                        Plugin.Network.BroadcastReliable(MessageType.FraudAttackState, payload);
                        marker.Published = true;
                    }
                    else Plugin.Network.BroadcastUnreliable(MessageType.FraudAttackState, payload);
                }
            }
            catch (Exception error) { Report(marker, error); }
        }

        /// <summary>
        /// Host-side: unregisters a marker only if it is the one stored under its id. It then
        /// reliably broadcasts a removal state with a fresh revision, unless no other player is
        /// connected or no network owner was ever known.
        /// </summary>
        internal static void Remove(FraudHostAttack marker)
        {
            if (marker == null || marker.Id == 0 || !hosts.TryGetValue(marker.Id, out FraudHostAttack current) ||
                current != marker) return;
            hosts.Remove(marker.Id);
            if (!Host || Plugin.Network.Players.Count <= 1 || marker.NetworkOwner == 0) return;
            try
            {
                if (++revision == 0) revision = 1;
                FraudAttackState state = new FraudAttackState
                { Id = marker.Id, Owner = marker.NetworkOwner, Kind = marker.Kind, Revision = revision, Removed = true };
                Plugin.Network.BroadcastReliable(MessageType.FraudAttackState, FraudAttackCodec.Encode(state));
            }
            catch (Exception error) { Report(marker, error); }
        }

        /// <summary>
        /// Host-side catch-up for one player: registers any unmarked Deathcatchers, then sends each
        /// marker's current state directly. One marker failing does not stop the rest.
        /// </summary>
        internal static void SendCurrent(uint player)
        {
            if (!Host) return;
            foreach (Deathcatcher catcher in SceneQuery.Find<Deathcatcher>(false)) Register(catcher);
            foreach (FraudHostAttack marker in hosts.Values)
            {
                try
                {
                    FraudAttackState state = Read(marker);
                    if (state == null) continue;
                    byte[] payload = FraudAttackCodec.Encode(state);
                    marker.BeamHistory.Add(state, Time.unscaledTime);
                    Plugin.Network.SendToPlayer(player, MessageType.FraudAttackState, payload);
                }
                catch (Exception error) { Report(marker, error); }
            }
        }

        /// <summary>
        /// Client-side: accepts states only from sender 1, and only when the revision window
        /// accepts them. A removal releases and drops the record. Any other state becomes the new
        /// target, and the currently displayed state becomes the interpolation start.
        /// </summary>
        internal static void Receive(uint sender, byte[] bytes)
        {
            if (Plugin == null || !Plugin.IsConnected || Plugin.IsHost || sender != 1) return;
            FraudAttackState state = FraudAttackCodec.Decode(bytes);
            if (!revisions.Accept(state.Id, state.Revision)) return;
            if (state.Removed)
            {
                // A removed kind 10 attack with no local object yet is kept for another 0.05
                // seconds, which gives Update a chance to build and show it before it expires.
                if (state.Kind == 10 && remotes.TryGetValue(state.Id, out Remote exploding) &&
                    exploding.Root == null) { exploding.PendingRemovalAt = Time.unscaledTime + 0.05f; return; }
                if (remotes.TryGetValue(state.Id, out Remote removed)) ReleaseRemote(removed);
                remotes.Remove(state.Id);
                return;
            }
            if (!remotes.TryGetValue(state.Id, out Remote remote))
            {
                // Beyond 256 records, new attack ids are ignored.
                if (remotes.Count >= 256) return;
                remotes[state.Id] = remote = new Remote();
            }
            float now = Time.unscaledTime;
            // Taken before State is replaced, so the next transition starts from what is on screen
            // rather than from the last target.
            FraudAttackState displayed = DisplayState(remote, now);
            remote.TransitionInterval = EffectInterpolation.Interval(now - remote.LastReceived);
            remote.TransitionFrom = displayed;
            remote.TransitionAt = now;
            remote.LastReceived = now;
            remote.State = state; remote.Received = now;
        }

        /// <summary>
        /// Returns the interpolated state between TransitionFrom and State at time now. It returns
        /// State itself when there is no start, the kind or node count differs, or the transition
        /// is complete. Flags, kinds and other discrete fields come from State.
        /// </summary>
        private static FraudAttackState DisplayState(Remote remote, float now)
        {
            if (remote.State == null) return null;
            FraudAttackState start = remote.TransitionFrom;
            if (start == null || start.Kind != remote.State.Kind ||
                start.Nodes.Length != remote.State.Nodes.Length) return remote.State;
            float fraction = EffectInterpolation.Fraction(now, remote.TransitionAt, remote.TransitionInterval);
            if (fraction >= 1f) return remote.State;
            // The start may itself be one of the two display buffers, so the copy goes into the
            // other one.
            FraudAttackState destination = ReferenceEquals(start, remote.DisplayA) ? remote.DisplayB : remote.DisplayA;
            FraudAttackState value = FraudAttackSnapshot.Copy(remote.State, destination);
            if (ReferenceEquals(start, remote.DisplayA)) remote.DisplayB = value; else remote.DisplayA = value;
            // value is now a copy of State, so each blend runs from start toward the target by
            // fraction.
            value.X = EffectInterpolation.Component(start.X, remote.State.X, fraction);
            value.Y = EffectInterpolation.Component(start.Y, remote.State.Y, fraction);
            value.Z = EffectInterpolation.Component(start.Z, remote.State.Z, fraction);
            EffectInterpolation.Rotation(start.Qx, start.Qy, start.Qz, start.Qw,
                value.Qx, value.Qy, value.Qz, value.Qw, fraction,
                out value.Qx, out value.Qy, out value.Qz, out value.Qw);
            for (int index = 0; index < value.Nodes.Length; index++)
            {
                FraudAttackNode from = start.Nodes[index];
                FraudAttackNode to = value.Nodes[index];
                to.LightRange = EffectInterpolation.Component(from.LightRange, to.LightRange, fraction);
                to.X = EffectInterpolation.Component(from.X, to.X, fraction);
                to.Y = EffectInterpolation.Component(from.Y, to.Y, fraction);
                to.Z = EffectInterpolation.Component(from.Z, to.Z, fraction);
                EffectInterpolation.Rotation(from.Qx, from.Qy, from.Qz, from.Qw,
                    to.Qx, to.Qy, to.Qz, to.Qw, fraction,
                    out to.Qx, out to.Qy, out to.Qz, out to.Qw);
                to.Sx = EffectInterpolation.Component(from.Sx, to.Sx, fraction);
                to.Sy = EffectInterpolation.Component(from.Sy, to.Sy, fraction);
                to.Sz = EffectInterpolation.Component(from.Sz, to.Sz, fraction);
                to.LightIntensity = EffectInterpolation.Component(
                    from.LightIntensity, to.LightIntensity, fraction);
                to.Width = EffectInterpolation.Component(from.Width, to.Width, fraction);
                to.R = EffectInterpolation.Component(from.R, to.R, fraction);
                to.G = EffectInterpolation.Component(from.G, to.G, fraction);
                to.B = EffectInterpolation.Component(from.B, to.B, fraction);
                to.A = EffectInterpolation.Component(from.A, to.A, fraction);
                // Segments are blended only when both ends are beam lines with the same segment
                // count.
                if (from.VisualKind == (byte)AttackVisualKind.BeamLine &&
                    to.VisualKind == (byte)AttackVisualKind.BeamLine &&
                    from.Segments.Length == to.Segments.Length)
                {
                    for (int segment = 0; segment < to.Segments.Length; segment++)
                        to.Segments[segment] = EffectInterpolation.Component(
                            from.Segments[segment], to.Segments[segment], fraction);
                }
            }
            return value;
        }

        /// <summary>
        /// Client-side: builds or binds the local object for remote.State. Returns false when not
        /// ready yet, because the owner or prefab is missing. Throws when the hierarchy does not
        /// match the host's node count, which Update handles.
        /// </summary>
        private static bool Prepare(Remote remote)
        {
            FraudAttackState state = remote.State;
            EnemyIdentifier owner = Plugin.FindNetworkEnemy(state.Owner);
            if (owner == null && state.Kind < 32) return false;
            // A Deathcatcher is bound in place. The record does not own it, so releasing the
            // record leaves the object alone.
            if (state.Kind == 8)
            {
                Deathcatcher catcher = owner.GetComponent<Deathcatcher>();
                if (catcher == null) return false;
                Transform[] nodes = DeathcatcherNodes(catcher);
                if (nodes.Length != state.Nodes.Length) throw new InvalidOperationException("Deathcatcher presentation hierarchy differs from host.");
                remote.Nodes = nodes;
                remote.Bindings = Bind(nodes);
                remote.Block = new MaterialPropertyBlock();
                remote.Root = catcher.gameObject;
                return true;
            }
            GameObject prefab = Prefab(owner, state.Kind);
            if (prefab == null) return false;
            // Attached native effects bind the resolved object directly, and each such object gets
            // one guard, restored by Reset.
            if (NativeEnemyEffectResources.IsAttached(state.Kind))
            {
                if (!attachedGuards.ContainsKey(prefab))
                    attachedGuards[prefab] = new NativeAttachedEffectGuard(prefab);
                remote.Root = prefab;
                remote.Nodes = NativeEnemyEffectResources.AttachedNodes(prefab);
                remote.Bindings = Bind(remote.Nodes);
                if (remote.Nodes.Length != state.Nodes.Length)
                    throw new InvalidOperationException("Native attached attack hierarchy differs from host.");
                remote.Block = new MaterialPropertyBlock();
                Apply(remote, true);
                return true;
            }
            // The copy is created under an inactive holder, so Awake and OnEnable do not run on
            // its components before they are stripped below. The holder is destroyed in finally on
            // every path.
            GameObject holder = new GameObject("Bloodlink inactive Fraud effect");
            holder.SetActive(false);
            GameObject instance = null;
            try
            {
                instance = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
                // This id lets RequestWaveParry match a GroundWave copy back to the host's attack.
                instance.AddComponent<RemoteFraudAttackMarker>().Id = state.Id;
                // A FleshPrison insignia without a Light gets one with range 30.
                if (state.Kind == 16 && owner.GetComponent<FleshPrison>() != null &&
                    instance.GetComponent<Light>() == null)
                    instance.AddComponent<Light>().range = 30f;
                // The loops below neutralise the copy. Object activators, physics, nav agents,
                // animators and every behaviour outside the exempt set, with its invokes and
                // coroutines, are switched off. HurtZones stay, but hit only the player and have
                // their events cleared. The marker and the portal-aware helpers keep running.
                foreach (ObjectActivator delayed in instance.GetComponentsInChildren<ObjectActivator>(true))
                {
                    delayed.onAwake = false; delayed.dontActivateOnEnable = true;
                    delayed.reactivateOnEnable = false; delayed.activateOnDisable = false;
                    delayed.enabled = false;
                }
                foreach (Rigidbody body in instance.GetComponentsInChildren<Rigidbody>(true))
                {
                    body.isKinematic = true;
                    body.useGravity = false;
                }
                foreach (ConstantForce force in instance.GetComponentsInChildren<ConstantForce>(true))
                    force.enabled = false;
                foreach (MonoBehaviour behaviour in instance.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour is HurtZone hurt) { hurt.affected = AffectedSubjects.PlayerOnly; hurt.onHitPlayer = new UltrakillEvent(); hurt.onHitEnemy = new UltrakillEvent(); }
                    else if (!(behaviour is RemoteFraudAttackMarker) &&
                        !(behaviour is Portal.PortalAwareRenderer) &&
                        !(behaviour is Portal.PortalAwareParticleSystem) &&
                        !(behaviour is PortalAwareLight) &&
                        !(behaviour is Portal.PortalAwareRendererIgnore))
                    {
                        behaviour.CancelInvoke();
                        behaviour.StopAllCoroutines();
                        behaviour.enabled = false;
                    }
                }
                foreach (UnityEngine.AI.NavMeshAgent agent in instance.GetComponentsInChildren<UnityEngine.AI.NavMeshAgent>(true))
                    agent.enabled = false;
                foreach (Animator animator in instance.GetComponentsInChildren<Animator>(true))
                {
                    animator.fireEvents = false;
                    animator.applyRootMotion = false;
                    animator.enabled = false;
                }
                // With no stop action, a particle system that Apply stops leaves its object as it
                // is.
                foreach (ParticleSystem particles in instance.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = particles.main;
                    main.stopAction = ParticleSystemStopAction.None;
                }
                // Looping audio stays enabled; one-shot audio is silenced.
                foreach (AudioSource audio in instance.GetComponentsInChildren<AudioSource>(true))
                {
                    if (!audio.loop)
                    {
                        audio.playOnAwake = false;
                        audio.enabled = false;
                    }
                }
                // Explosions in the copy deal no damage.
                foreach (Explosion explosion in instance.GetComponentsInChildren<Explosion>(true))
                {
                    explosion.harmless = true;
                    explosion.damage = 0;
                    explosion.enabled = false;
                }
                // Nodes are bound before every collider is disabled, and the length check follows.
                // Apply may later re-enable only SafeCollider nodes that the host reports as
                // enabled.
                remote.Nodes = AuthoredNodes(prefab, instance);
                remote.Bindings = Bind(remote.Nodes);
                if (remote.Nodes.Length != state.Nodes.Length) throw new InvalidOperationException("Fraud attack hierarchy differs from host.");
                foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
                    collider.enabled = false;
                // For an insignia, damage is handed to RemoteInsigniaDamage, and only the trigger
                // collider of the spell's explosion may be enabled.
                if (state.Kind == 16)
                {
                    VirtueInsignia nativeSpell = instance.GetComponent<VirtueInsignia>();
                    if (nativeSpell == null) throw new InvalidOperationException("Insignia asset has no native spell component.");
                    RemoteInsigniaDamage damage = instance.AddComponent<RemoteInsigniaDamage>();
                    damage.Spell = nativeSpell;
                    remote.Spell = nativeSpell;
                    remote.InsigniaDamage = damage;
                    foreach (NodeBinding binding in remote.Bindings)
                    {
                        if (binding.Collider != null && binding.Collider.isTrigger &&
                            binding.Target == nativeSpell.explosion.transform)
                            binding.SafeCollider = true;
                    }
                }
                // For a ground wave whose root holds only the wave, hurt zone, marker and portal
                // helpers, the root collider is made a trigger and allowed to be enabled by Apply.
                if (state.Kind == 14)
                {
                    bool presentationOnly = true;
                    foreach (MonoBehaviour behaviour in instance.GetComponents<MonoBehaviour>())
                    {
                        if (!(behaviour is GroundWave) && !(behaviour is HurtZone) &&
                            !(behaviour is RemoteFraudAttackMarker) &&
                            !(behaviour is Portal.PortalAwareRenderer) &&
                            !(behaviour is Portal.PortalAwareRendererIgnore) &&
                            !(behaviour is Portal.PortalAwareRendererTarget))
                        { presentationOnly = false; break; }
                    }
                    if (presentationOnly)
                    {
                        foreach (NodeBinding binding in remote.Bindings)
                        {
                            if (binding.Target == instance.transform && binding.Collider != null)
                            {
                                binding.Collider.isTrigger = true;
                                binding.SafeCollider = true;
                            }
                        }
                    }
                }
                // Apply runs once with initial true while the copy is still under the holder; the
                // copy is then unparented, keeping its world pose.
                remote.Root = instance; remote.OwnsRoot = true; remote.Block = new MaterialPropertyBlock();
                Apply(remote, true);
                instance.transform.SetParent(null, true);
                return true;
            }
            catch
            {
                if (instance != null) UnityEngine.Object.Destroy(instance);
                throw;
            }
            finally { UnityEngine.Object.Destroy(holder); }
        }

        /// <summary>
        /// Client-side per-frame driver: prewarms assets, expires stale or pending-removal records,
        /// prepares unbuilt ones under the NextPrepare throttle, and applies each built record.
        /// </summary>
        internal static void Update()
        {
            if (Plugin == null || !Plugin.IsConnected || Plugin.IsHost || !Plugin.Network.SceneSnapshotSyncReady) return;
            PrewarmScene();
            expired.Clear();
            foreach (KeyValuePair<uint, Remote> item in remotes)
            {
                Remote remote = item.Value;
                float timeout = remote.State != null
                    ? FraudAttackCodec.PresentationTimeout(remote.State.Kind) : 1.5f;
                // The timeout counts from Received, the last state's arrival, using the kind's
                // presentation timeout, or 1.5 seconds when no state is stored.
                if ((remote.PendingRemovalAt > 0 && Time.unscaledTime >= remote.PendingRemovalAt) ||
                    Time.unscaledTime - remote.Received > timeout)
                {
                    expired.Add(item.Key); continue;
                }
                try
                {
                    if (remote.Root == null)
                    {
                        if (Time.unscaledTime < remote.NextPrepare) continue;
                        remote.NextPrepare = Time.unscaledTime + 0.1f;
                        // Right after preparation the transition is reset, so the first Apply
                        // snaps to the current state.
                        if (!Prepare(remote)) continue;
                        remote.TransitionFrom = null;
                        remote.TransitionAt = Time.unscaledTime;
                        remote.LastReceived = Time.unscaledTime;
                    }
                    Apply(remote, false);
                }
                catch (Exception error)
                {
                    if (Time.unscaledTime >= remote.NextError)
                    {
                        remote.NextError = Time.unscaledTime + 5f;
                        UnityEngine.Debug.LogWarning("Bloodlink Fraud presentation deferred: " + remote.State.Kind + "/" + item.Key + ": " + error.Message);
                    }
                    // After any error the local object is released and cleared. A retry follows in
                    // half a second, and after the third error the record is never prepared again
                    // until it expires and a new one is created.
                    ReleaseRemote(remote);
                    remote.Root = null; remote.Nodes = null; remote.Bindings = null; remote.Lines.Clear();
                    remote.NextPrepare = ++remote.PrepareFailures >= 3
                        ? float.PositiveInfinity
                        : Time.unscaledTime + 0.5f;
                }
            }
            // Removal happens after enumeration, and ReleaseRemote destroys or hides the object
            // first.
            foreach (uint id in expired)
            { ReleaseRemote(remotes[id]); remotes.Remove(id); }
        }

        /// <summary>
        /// Draws a beam node as one world-space, two-point LineRenderer per segment, parented to
        /// the root and copying the template's render settings. It also checks those segments
        /// against the local player for beam damage. Copies are created on demand and never
        /// removed; surplus ones are disabled.
        /// </summary>
        private static void ApplyLine(Remote remote, int index, LineRenderer template,
            FraudAttackNode state, FraudAttackNode previous, float fraction, bool applyPose)
        {
            // The template itself is hidden whenever poses are written; only the copies are drawn.
            if (applyPose) template.enabled = false;
            if (!remote.Lines.TryGetValue(index, out List<LineRenderer> lines))
                remote.Lines[index] = lines = new List<LineRenderer>();
            int count = state.Segments.Length / 6;
            while (lines.Count < count)
            {
                GameObject segmentObject = new GameObject("Bloodlink authoritative Pincer segment")
                { layer = template.gameObject.layer };
                segmentObject.transform.SetParent(remote.Root.transform, false);
                LineRenderer copy = segmentObject.AddComponent<LineRenderer>();
                copy.sharedMaterials = template.sharedMaterials;
                copy.widthCurve = template.widthCurve;
                copy.numCapVertices = template.numCapVertices; copy.numCornerVertices = template.numCornerVertices;
                copy.textureMode = template.textureMode; copy.alignment = template.alignment;
                copy.sortingLayerID = template.sortingLayerID; copy.sortingOrder = template.sortingOrder;
                copy.shadowCastingMode = template.shadowCastingMode; copy.receiveShadows = template.receiveShadows;
                copy.lightProbeUsage = template.lightProbeUsage; copy.reflectionProbeUsage = template.reflectionProbeUsage;
                copy.renderingLayerMask = template.renderingLayerMask;
                copy.allowOcclusionWhenDynamic = template.allowOcclusionWhenDynamic;
                copy.motionVectorGenerationMode = template.motionVectorGenerationMode;
                copy.textureScale = template.textureScale;
                copy.generateLightingData = template.generateLightingData; copy.useWorldSpace = true; copy.positionCount = 2;
                lines.Add(copy);
            }
            // The player is looked up only when the state carries beam damage and the cooldown has
            // passed. When there is no player and no pose to write, the loop skips the segment
            // work.
            NewMovement movement = state.BeamDamage > 0 && Time.unscaledTime >= remote.NextBeamDamage
                ? MonoSingleton<NewMovement>.Instance : null;
            for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                LineRenderer copy = lines[lineIndex];
                if (applyPose)
                {
                    if (copy.gameObject.layer != template.gameObject.layer)
                        copy.gameObject.layer = template.gameObject.layer;
                    // Copies beyond the current segment count, and all copies when the template is
                    // inactive, are hidden.
                    copy.enabled = lineIndex < count && template.gameObject.activeInHierarchy;
                }
                if (lineIndex >= count) continue;
                int offset = lineIndex * 6;
                if (!applyPose && movement == null) continue;
                Vector3 start = new Vector3(state.Segments[offset], state.Segments[offset + 1], state.Segments[offset + 2]);
                Vector3 end = new Vector3(state.Segments[offset + 3], state.Segments[offset + 4], state.Segments[offset + 5]);
                // Segments blend from the previous state only when it has the same visual kind and
                // segment count; width and colour need only the same kind.
                if (previous != null && previous.VisualKind == state.VisualKind && previous.Segments.Length == state.Segments.Length)
                {
                    start = Vector3.Lerp(new Vector3(previous.Segments[offset], previous.Segments[offset + 1], previous.Segments[offset + 2]), start, fraction);
                    end = Vector3.Lerp(new Vector3(previous.Segments[offset + 3], previous.Segments[offset + 4], previous.Segments[offset + 5]), end, fraction);
                }
                if (applyPose)
                {
                    copy.SetPosition(0, start); copy.SetPosition(1, end);
                    copy.widthMultiplier = previous != null && previous.VisualKind == state.VisualKind
                        ? EffectInterpolation.Component(previous.Width, state.Width, fraction) : state.Width;
                    Color color = previous != null && previous.VisualKind == state.VisualKind
                        ? Color.Lerp(new Color(previous.R, previous.G, previous.B, previous.A), new Color(state.R, state.G, state.B, state.A), fraction)
                        : new Color(state.R, state.G, state.B, state.A);
                    copy.startColor = copy.endColor = color;
                }
                // Damage needs a visible copy, a nonzero width, an active node, damage in the
                // state, a running game, and a living player without hurt invincibility, after the
                // cooldown has elapsed.
                if (!copy.enabled || state.Width <= 0.0001f || (state.Flags & 1) == 0 ||
                    state.BeamDamage <= 0 || Time.timeScale <= 0f ||
                    Levels.SceneLoadPatch.BlocksSharedWorldSimulation ||
                    movement == null || movement.dead ||
                    movement.hurtInvincibility > 0f || Time.unscaledTime < remote.NextBeamDamage) continue;
                // Uses the same radius rule as GetAuthorizedBeamDamage, measured from 0.9 above
                // the player's position. A hit starts a half-second cooldown, so at most one
                // segment hurts per call, with damage clamped to 1..200.
                float radius = Mathf.Clamp(state.BeamRadius + 0.72f, 0.75f, 3f);
                if (SegmentDistanceSquared(movement.transform.position + Vector3.up * 0.9f, start, end) > radius * radius) continue;
                remote.NextBeamDamage = Time.unscaledTime + 0.5f;
                movement.GetHurt(Mathf.Clamp(state.BeamDamage, 1, 200), true, 1f, false, false, 0.35f, true);
            }
        }

        /// <summary>
        /// Writes remote.State onto the bound nodes, and initial forces every write. Otherwise,
        /// discrete settings change only on a new revision. Pose, scale, light and colour values
        /// are written only while the revision is new or the transition is still blending.
        /// </summary>
        private static void Apply(Remote remote, bool initial)
        {
            FraudAttackState state = remote.State;
            // Insignia damage is refreshed on every call, before the node-count check.
            if (state.Kind == 16 && remote.Root != null)
            {
                RemoteInsigniaDamage damage = remote.InsigniaDamage;
                if (damage != null) damage.Damage = Mathf.RoundToInt(state.Progress * 10000f);
            }
            // When the node count differs from the state, nothing is written.
            if (remote.Nodes == null || remote.Nodes.Length != state.Nodes.Length) return;
            bool revisionChanged = initial || remote.AppliedRevision != state.Revision;
            // Interpolation starts from TransitionFrom only when it is compatible and this is not
            // the first apply. With no start, fraction is 1 and values are set directly.
            FraudAttackState previous = !initial && remote.TransitionFrom != null &&
                remote.TransitionFrom.Kind == state.Kind &&
                remote.TransitionFrom.Nodes.Length == state.Nodes.Length
                    ? remote.TransitionFrom : null;
            float fraction = previous != null
                ? EffectInterpolation.Fraction(Time.unscaledTime, remote.TransitionAt,
                    remote.TransitionInterval) : 1f;
            bool applyPose = revisionChanged || !remote.PoseSettled;
            // A Deathcatcher's root is never moved. For other kinds the root takes the world pose,
            // and the loop below skips local position and rotation for index 0.
            if (applyPose && state.Kind != 8)
            {
                remote.Root.transform.SetPositionAndRotation(
                    previous == null ? new Vector3(state.X, state.Y, state.Z)
                    : Vector3.Lerp(new Vector3(previous.X, previous.Y, previous.Z),
                        new Vector3(state.X, state.Y, state.Z), fraction),
                    previous == null ? new Quaternion(state.Qx, state.Qy, state.Qz, state.Qw)
                    : Quaternion.Slerp(new Quaternion(previous.Qx, previous.Qy, previous.Qz, previous.Qw),
                        new Quaternion(state.Qx, state.Qy, state.Qz, state.Qw), fraction));
            }
            // For kind 8 the loop starts at 1, leaving the Deathcatcher's own object untouched.
            for (int index = state.Kind == 8 ? 1 : 0; index < remote.Nodes.Length; index++)
            {
                Transform node = remote.Nodes[index];
                if (node == null) continue;
                FraudAttackNode value = state.Nodes[index];
                FraudAttackNode old = previous == null ? null : previous.Nodes[index];
                if (applyPose)
                {
                    if (node.gameObject.layer != value.Layer) node.gameObject.layer = value.Layer;
                    if (index != 0)
                    {
                        node.localPosition = old == null ? new Vector3(value.X, value.Y, value.Z)
                            : Vector3.Lerp(new Vector3(old.X, old.Y, old.Z), new Vector3(value.X, value.Y, value.Z), fraction);
                        node.localRotation = old == null ? new Quaternion(value.Qx, value.Qy, value.Qz, value.Qw)
                            : Quaternion.Slerp(new Quaternion(old.Qx, old.Qy, old.Qz, old.Qw), new Quaternion(value.Qx, value.Qy, value.Qz, value.Qw), fraction);
                    }
                    // For spawned effects, node 0 scale is the host's world scale, so the
                    // unparented copy matches it.
                    node.localScale = old == null ? new Vector3(value.Sx, value.Sy, value.Sz)
                        : Vector3.Lerp(new Vector3(old.Sx, old.Sy, old.Sz), new Vector3(value.Sx, value.Sy, value.Sz), fraction);
                    bool active = (value.Flags & 1) != 0;
                    if (node.gameObject.activeSelf != active) node.gameObject.SetActive(active);
                }
                NodeBinding binding = remote.Bindings[index];
                Renderer renderer = binding.Renderer;
                if (renderer != null && revisionChanged) renderer.enabled = (value.Flags & 2) != 0;
                if (revisionChanged && renderer is SpriteRenderer sprite &&
                    value.VisualKind == (byte)AttackVisualKind.Sprite)
                {
                    sprite.color = new Color(value.R, value.G, value.B, value.A);
                    // The insignia's sprite follows the host's variant, falling back to the sprite
                    // captured at binding for variant 0.
                    if (state.Kind == 16 && remote.Spell != null)
                        sprite.sprite = value.SpriteVariant == 1 ? remote.Spell.predictiveVersion :
                            value.SpriteVariant == 2 ? remote.Spell.multiVersion : binding.DefaultSprite;
                }
                if (renderer is LineRenderer line)
                {
                    if (value.VisualKind == (byte)AttackVisualKind.BeamLine)
                        ApplyLine(remote, index, line, value, old, fraction, applyPose);
                    else if (revisionChanged && remote.Lines.TryGetValue(index, out List<LineRenderer> lines))
                        foreach (LineRenderer item in lines) if (item != null) item.enabled = false;
                }
                // Colour goes through a shared MaterialPropertyBlock, which is read back first so
                // other values set on the renderer survive; the shared material stays unchanged.
                if (renderer != null && (value.VisualKind == (byte)AttackVisualKind.Color || value.VisualKind == (byte)AttackVisualKind.Tint) && applyPose && remote.Block != null)
                {
                    Color color = new Color(value.R, value.G, value.B, value.A);
                    if (old != null && old.VisualKind == value.VisualKind)
                        color = Color.Lerp(new Color(old.R, old.G, old.B, old.A), color, fraction);
                    renderer.GetPropertyBlock(remote.Block);
                    remote.Block.SetColor(value.VisualKind == (byte)AttackVisualKind.Color ? "_Color" : "_Tint", color);
                    renderer.SetPropertyBlock(remote.Block);
                }
                Collider collider = binding.Collider;
                // Colliders and hurt zones of kinds 8 and 9 are never switched here. For other
                // kinds, each is enabled only when the binding is marked SafeCollider and the host
                // reports it enabled.
                if (collider != null && state.Kind != 8 && state.Kind != 9 && revisionChanged)
                    collider.enabled = binding.SafeCollider && (value.Flags & 32) != 0;
                HurtZone hurt = binding.Hurt;
                if (hurt != null && state.Kind != 8 && state.Kind != 9 && revisionChanged)
                    hurt.enabled = binding.SafeCollider && (value.Flags & 64) != 0;
                // Hurt parameters are copied only when the host marked them present.
                if (hurt != null && revisionChanged && (value.HurtFlags & 1) != 0)
                {
                    hurt.setDamage = value.HurtDamage;
                    hurt.hurtCooldown = value.HurtCooldown;
                    hurt.hardDamagePercentage = value.HurtHardDamage;
                    hurt.bounceForce = value.HurtBounce;
                    hurt.ignoreDashingPlayer = (value.HurtFlags & 2) != 0;
                    hurt.ignoreInvincibility = (value.HurtFlags & 4) != 0;
                    hurt.trigger = (value.HurtFlags & 8) != 0;
                }
                ParticleSystem particles = binding.Particles;
                if (particles != null && revisionChanged)
                {
                    // Stopping only stops emission, so live particles finish instead of vanishing.
                    bool play = (value.Flags & 4) != 0;
                    if (play && !particles.isPlaying) particles.Play(false);
                    else if (!play && particles.isPlaying) particles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                    ParticleSystem.EmissionModule emission = particles.emission;
                    emission.enabled = (value.Flags & 8) != 0;
                }
                Light light = binding.Light;
                if (light != null && applyPose)
                {
                    // The light switches on or off only on a new revision; intensity and range
                    // blend every time poses are written.
                    if (revisionChanged) light.enabled = (value.Flags & 16) != 0;
                    light.intensity = old == null ? value.LightIntensity : EffectInterpolation.Component(old.LightIntensity, value.LightIntensity, fraction);
                    light.range = old == null ? value.LightRange : EffectInterpolation.Component(old.LightRange, value.LightRange, fraction);
                }
            }
            remote.AppliedRevision = state.Revision;
            // Once fraction reaches 1, later calls skip pose writes until a new revision arrives.
            remote.PoseSettled = fraction >= 1f;
            // The Deathcatcher's charge sphere opacity is 1 minus progress, set on material index
            // 0, so it rises as the countdown runs down.
            if (state.Kind == 8 && revisionChanged)
            {
                Deathcatcher catcher = remote.Root.GetComponent<Deathcatcher>();
                if (catcher != null && catcher.chargeSphere != null && remote.Block != null)
                {
                    catcher.chargeSphere.GetPropertyBlock(remote.Block, 0);
                    remote.Block.SetFloat("_Opacity", 1f - state.Progress);
                    catcher.chargeSphere.SetPropertyBlock(remote.Block, 0);
                }
            }
        }
    }
}
