/*
 * Maps byte effect kinds to readers that pull an effect prefab out of an enemy component, so one
 * byte can name an effect and be turned back into a prefab. Build fills byKind, byType and
 * attached once, from the static constructor. Identify turns a spawning component and a prefab
 * into a kind, and Resolve turns an owner and a kind back into a prefab, falling back to the
 * game's default prefabs and to prefabs cached by Resolve and Prewarm. Prefab turns fields,
 * components and addressable references into GameObjects, loading addressables in the background.
 * ObserveAttached registers effects that live in the scene on a timer, and Reset drops runtime
 * state but keeps the catalog.
 */
using System;
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace ULTRAKILL.Bloodlink.Enemies
{
    internal static partial class NativeEnemyEffectResources
    {
        /// <summary>
        /// Type-erased view of an entry, so entries for different component types can share one
        /// dictionary and one list.
        /// </summary>
        private interface IEntry
        {
            byte Kind { get; }
            /// <summary>
            /// True for effects that live in the scene under the enemy instead of being spawned;
            /// Identify skips them, and Resolve and Prewarm never cache them.
            /// </summary>
            bool Attached { get; }
            /// <summary>
            /// Reads from a component already in hand and yields null when that component is not a
            /// T.
            /// </summary>
            GameObject Read(MonoBehaviour actor);
            /// <summary>
            /// Finds the T that belongs to the enemy first, then reads from it.
            /// </summary>
            GameObject Resolve(EnemyIdentifier owner);
        }

        private sealed class Entry<T> : IEntry where T : MonoBehaviour
        {
            private readonly Func<T, GameObject> read;

            internal Entry(byte kind, Func<T, GameObject> read, bool attached)
            {
                Kind = kind;
                this.read = read;
                Attached = attached;
            }

            public byte Kind { get; }
            public bool Attached { get; }

            public GameObject Read(MonoBehaviour actor)
            {
                return actor is T value ? read(value) : null;
            }

            public GameObject Resolve(EnemyIdentifier owner)
            {
                if (owner == null) return null;
                T value = Source<T>(owner);
                return value == null ? null : read(value);
            }
        }

        /// <summary>
        /// Kind to entry; Add uses Dictionary.Add, so registering one kind twice makes the static
        /// constructor throw.
        /// </summary>
        private static readonly Dictionary<byte, IEntry> byKind = new Dictionary<byte, IEntry>();
        /// <summary>
        /// Entries grouped by the component type they were registered for, in registration order;
        /// lookups use the actor's exact runtime type.
        /// </summary>
        private static readonly Dictionary<Type, List<IEntry>> byType = new Dictionary<Type, List<IEntry>>();
        /// <summary>
        /// Addressable loads keyed by runtime key, pending or finished; a handle is released only
        /// when it fails or on Reset.
        /// </summary>
        private static readonly Dictionary<object, AsyncOperationHandle<GameObject>> loads = new Dictionary<object, AsyncOperationHandle<GameObject>>();
        /// <summary>
        /// Earliest unscaled time at which a key that failed may be loaded again.
        /// </summary>
        private static readonly Dictionary<object, float> retries = new Dictionary<object, float>();
        private static readonly List<IEntry> attached = new List<IEntry>();
        /// <summary>
        /// Attached effect objects already handed to FraudAttackSync, so each one is registered
        /// once.
        /// </summary>
        private static readonly HashSet<GameObject> attachedRoots = new HashSet<GameObject>();
        /// <summary>
        /// Last non-attached prefab seen for each kind, returned by Resolve when it gets no owner.
        /// </summary>
        private static readonly Dictionary<byte, GameObject> resolvedPrefabs = new Dictionary<byte, GameObject>();
        /// <summary>
        /// Per-enemy time of the next allowed ObserveAttached scan.
        /// </summary>
        private static readonly Dictionary<EnemyIdentifier, float> nextAttachment = new Dictionary<EnemyIdentifier, float>();
        private static readonly HashSet<EnemyIdentifier> prewarmed = new HashSet<EnemyIdentifier>();
        /// <summary>
        /// Reused buffer for Prewarm's GetComponents call, emptied after each use.
        /// </summary>
        private static readonly List<MonoBehaviour> actorScratch = new List<MonoBehaviour>();
        /// <summary>
        /// Fixed set of enemy component types exposed as an array; byType is separate from it and
        /// holds only the types Build registers.
        /// </summary>
        internal static readonly Type[] SourceTypes =
        {
            typeof(CancerousRodent), typeof(Deathcatcher), typeof(Drone), typeof(Ferryman), typeof(FleshPrison),
            typeof(Gabriel), typeof(GabrielBase), typeof(GabrielSecond), typeof(Geryon), typeof(Gutterman),
            typeof(Guttertank), typeof(Idol), typeof(LeviathanController), typeof(LeviathanHead), typeof(LeviathanTail),
            typeof(MaliciousFace), typeof(Mandalore), typeof(Mannequin), typeof(Mass), typeof(Mindflayer),
            typeof(MinosArm), typeof(MinosBoss), typeof(MinosPrime), typeof(Minotaur), typeof(MinotaurChase),
            typeof(MirrorReaper), typeof(Power), typeof(Puppet), typeof(Sisyphus), typeof(SisyphusPrime),
            typeof(Stalker), typeof(StatueBoss), typeof(Streetcleaner), typeof(SwordsMachine), typeof(TempSpider),
            typeof(Turret), typeof(V2), typeof(Wicked), typeof(Zombie), typeof(ZombieMelee),
            typeof(ZombieProjectiles),
        };

        /// <summary>
        /// Runs Build once before any member is used, so every lookup sees the full catalog.
        /// </summary>
        static NativeEnemyEffectResources()
        {
            Build();
        }

        /// <summary>
        /// Appends to the list for its type, so the order of Add calls is the order in which
        /// Identify tests the entries of one type.
        /// </summary>
        private static void Add<T>(NativeEnemyEffectKind kind, Func<T, GameObject> read, bool isAttached = false)
            where T : MonoBehaviour
        {
            Entry<T> entry = new Entry<T>((byte)kind, read, isAttached);
            byKind.Add(entry.Kind, entry);
            if (!byType.TryGetValue(typeof(T), out List<IEntry> values))
                byType[typeof(T)] = values = new List<IEntry>();
            values.Add(entry);
            if (isAttached) attached.Add(entry);
        }

        /// <summary>
        /// Takes T from the enemy's own object first; otherwise takes the first T among its
        /// children, inactive ones included, and keeps it only if its nearest EnemyIdentifier is
        /// this owner, so a nested enemy's component is not read.
        /// </summary>
        private static T Source<T>(EnemyIdentifier owner) where T : MonoBehaviour
        {
            T direct = owner.GetComponent<T>();
            if (direct != null) return direct;
            T child = owner.GetComponentInChildren<T>(true);
            return child != null && child.GetComponentInParent<EnemyIdentifier>(true) == owner ? child : null;
        }

        /// <summary>
        /// Gives null for a missing array or an index past its end, so fixed slots can be
        /// registered even when an array is shorter.
        /// </summary>
        private static GameObject Item(GameObject[] values, int index)
        {
            return values == null || index >= values.Length ? null : values[index];
        }

        /// <summary>
        /// Turns the value into a GameObject, then takes T from its root or, failing that, from any
        /// child including inactive ones; gives null while an addressable is still loading.
        /// </summary>
        private static T Part<T>(object value) where T : Component
        {
            GameObject prefab = Prefab(value);
            if (prefab == null) return null;
            return prefab.GetComponent<T>() ?? prefab.GetComponentInChildren<T>(true);
        }

        private static GameObject Prefab(object value)
        {
            if (value is GameObject prefab) return prefab;
            // The null test uses Unity's equality, so a destroyed component gives null instead of
            // throwing on gameObject.
            if (value is Component component) return component == null ? null : component.gameObject;
            if (!(value is AssetReference reference) || !reference.RuntimeKeyIsValid())
                return null;
            // An asset already loaded through the reference is used without starting a load.
            if (reference.Asset is GameObject loaded) return loaded;
            object key = reference.RuntimeKey;
            // A key that failed recently is skipped until its retry time has passed.
            if (retries.TryGetValue(key, out float retry) && Time.unscaledTime < retry) return null;
            if (!loads.TryGetValue(key, out AsyncOperationHandle<GameObject> handle))
            {
                // At most 128 keys are tracked at once; past that, new references read as null.
                if (loads.Count >= 128) return null;
                handle = Addressables.LoadAssetAsync<GameObject>(key);
                loads[key] = handle;
            }
            // A handle that is invalid, or that finished without success, is released and dropped,
            // and its key is blocked for 5 seconds; a load failing at time 10 makes calls return
            // null until 15, and after that a fresh load starts.
            if (!handle.IsValid() || handle.IsDone && handle.Status != AsyncOperationStatus.Succeeded)
            {
                if (handle.IsValid()) Addressables.Release(handle);
                loads.Remove(key);
                retries[key] = Time.unscaledTime + 5f;
                return null;
            }
            // A pending load gives null now; a later call with the same key finds the stored
            // handle and returns its result once it is done.
            return handle.IsDone ? handle.Result : null;
        }

        /// <summary>
        /// Maps the three generic kinds to the game's shared prefabs; any other kind, or a missing
        /// manager, gives null.
        /// </summary>
        private static GameObject Default(byte kind)
        {
            DefaultReferenceManager manager = MonoSingleton<DefaultReferenceManager>.Instance;
            return manager == null ? null : kind switch
            {
                (byte)NativeEnemyEffectKind.ParryFlash => manager.parryableFlash,
                (byte)NativeEnemyEffectKind.UnparryFlash => manager.unparryableFlash,
                (byte)NativeEnemyEffectKind.Enrage => manager.enrageEffect,
                _ => null,
            };
        }

        /// <summary>
        /// Returns the kind of a prefab spawned by actor, or 0 when nothing matches.
        /// </summary>
        internal static byte Identify(MonoBehaviour actor, GameObject prefab)
        {
            if (actor == null || prefab == null) return 0;
            // Tries only entries registered for the actor's exact type and skips attached ones
            // because they are not spawned; the first match in registration order wins.
            if (byType.TryGetValue(actor.GetType(), out List<IEntry> entries))
                foreach (IEntry entry in entries)
                    if (!entry.Attached && entry.Read(actor) == prefab) return entry.Kind;
            // These three types never fall back to the shared default prefabs.
            if (actor is MinosPrime || actor is SisyphusPrime || actor is MaliciousFace) return 0;
            // Tests every byte from ParryFlash to Enrage against the defaults; any value in that
            // span other than the three that Default maps gives null and cannot match.
            for (byte kind = (byte)NativeEnemyEffectKind.ParryFlash; kind <= (byte)NativeEnemyEffectKind.Enrage; kind++)
                if (Default(kind) == prefab) return kind;
            return 0;
        }

        internal static GameObject Resolve(EnemyIdentifier owner, byte kind)
        {
            // Kinds in the ParryFlash to Enrage span come from the defaults whatever the owner;
            // other kinds are read from the owner's component.
            GameObject value = kind >= (byte)NativeEnemyEffectKind.ParryFlash && kind <= (byte)NativeEnemyEffectKind.Enrage ? Default(kind)
                : byKind.TryGetValue(kind, out IEntry entry) ? entry.Resolve(owner) : null;
            // Non-attached results are remembered per kind, so a later call with a null owner
            // still returns the last prefab seen; attached kinds always need a live owner.
            if (value != null && !IsAttached(kind)) resolvedPrefabs[kind] = value;
            if (value == null && owner == null && !IsAttached(kind))
                resolvedPrefabs.TryGetValue(kind, out value);
            return value;
        }

        internal static bool IsAttached(byte kind)
        {
            return byKind.TryGetValue(kind, out IEntry entry) && entry.Attached;
        }

        /// <summary>
        /// Fills resolvedPrefabs once per enemy from components on its own object, without
        /// searching children, so Resolve can answer with no owner before the enemy spawns
        /// anything.
        /// </summary>
        internal static void Prewarm(EnemyIdentifier owner)
        {
            if (owner == null || !prewarmed.Add(owner)) return;
            owner.GetComponents(actorScratch);
            foreach (MonoBehaviour actor in actorScratch)
            {
                if (actor == null || !byType.TryGetValue(actor.GetType(), out List<IEntry> entries)) continue;
                foreach (IEntry entry in entries)
                {
                    GameObject prefab = entry.Read(actor);
                    if (prefab != null && !entry.Attached) resolvedPrefabs[entry.Kind] = prefab;
                }
            }
            actorScratch.Clear();
        }

        internal static void ObserveAttached(EnemyIdentifier owner)
        {
            // Only Leviathan and Idol enemies are scanned for attached effects.
            if (owner == null || (owner.enemyType != EnemyType.Leviathan && owner.enemyType != EnemyType.Idol))
                return;
            // Scans each enemy at most once every 2 seconds of unscaled time.
            if (nextAttachment.TryGetValue(owner, out float nextScan) && Time.unscaledTime < nextScan)
                return;
            nextAttachment[owner] = Time.unscaledTime + 2f;
            foreach (IEntry entry in attached)
            {
                GameObject prefab = entry.Resolve(owner);
                // Skips a missing effect, the enemy's own object, an object with no valid scene
                // (an asset, not a live instance) and any root already registered.
                if (prefab == null || prefab.transform == owner.transform) continue;
                if (!prefab.gameObject.scene.IsValid() || attachedRoots.Contains(prefab)) continue;
                // The root is recorded only when registration succeeds, so a refused one is tried
                // again on a later scan.
                if (FraudAttackSync.RegisterNativeEffect(owner, prefab, prefab, entry.Kind))
                    attachedRoots.Add(prefab);
            }
        }

        /// <summary>
        /// Collects root plus every descendant, inactive ones included, that SceneObjectIdentity
        /// reports as having a primed identity.
        /// </summary>
        internal static Transform[] AttachedNodes(GameObject root)
        {
            List<Transform> nodes = new List<Transform>();
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int index = 0; index < all.Length; index++)
            {
                Transform node = all[index];
                if (node == root.transform || Levels.SceneObjectIdentity.HasPrimedIdentity(node))
                    nodes.Add(node);
            }
            return nodes.ToArray();
        }

        /// <summary>
        /// Releases every valid handle and clears the runtime caches; byKind, byType and attached
        /// are kept because Build fills them only once.
        /// </summary>
        internal static void Reset()
        {
            foreach (AsyncOperationHandle<GameObject> handle in loads.Values)
                if (handle.IsValid()) Addressables.Release(handle);
            loads.Clear();
            retries.Clear();
            attachedRoots.Clear();
            nextAttachment.Clear();
            resolvedPrefabs.Clear();
            prewarmed.Clear();
            actorScratch.Clear();
        }
    }
}
