/*
 * Keeps enemies consistent between a host and its clients. On the host, Update rescans the active
 * scene's enemies about once a second, gives each a network id, and every 0.05 s broadcasts pose,
 * health, animator and visual state in two-enemy unreliable batches. It also sends presence lists
 * every 2 s, reliable damage and death events, and a despawn for any tracked enemy absent past a
 * confirmation window. On a client, the Receive methods store the newest state per id, and Update
 * resolves each id to a local enemy (by tracked id, stable key, unambiguous nearest match or a
 * created replica) and applies position, animation, health and death. Many per-id dictionaries are
 * cleared together by RemoveTrackedEnemy, and ResetForLevel clears all of them.
 */
using System;
using System.IO; using System.Collections.Generic; using UnityEngine; using UnityEngine.AI; using UnityEngine.SceneManagement;
using ULTRAKILL.Bloodlink.Core; using ULTRAKILL.Bloodlink.Networking; using ULTRAKILL.Bloodlink.Levels; using ULTRAKILL.Bloodlink.Combat;
namespace ULTRAKILL.Bloodlink.Enemies
{
    public sealed class EnemySyncRegistry
    {
        /// <summary>
        /// Enemy currently receiving host-driven health, damage or death; set just around those
        /// calls and restored in finally blocks so nested applications unwind correctly; read
        /// through the static accessors further down.
        /// </summary>
        private static EnemyIdentifier applyingAuthoritativeHealthTarget;
        /// <summary>
        /// Whether the authoritative application now running may kill its target: true for death
        /// states, the host's dead flag for replayed impacts, false for plain health reductions.
        /// </summary>
        private static bool authoritativeDeathAllowed;
        /// <summary>
        /// Each snapshot message carries at most two enemy states and receivers reject a larger
        /// count; 0.05 s between host rounds gives at most 20 rounds per second.
        /// </summary>
        const int EnemiesPerDatagram = 2; const float HostUpdateInterval = .05f;
        /// <summary>
        /// Unscaled time after which the client's local candidate cache may be rebuilt; setting it
        /// to zero forces a rescan on the next request.
        /// </summary>
        float nextLocalEnemyScanTime;
        /// <summary>
        /// Incremented on every local rescan; Update compares it with localSuppressionGeneration so
        /// untracked local enemies are hidden only once per scan.
        /// </summary>
        int localCandidateGeneration;
        /// <summary>
        /// frame is the host's shared sequence for snapshots and damage events, compared with
        /// wraparound-aware IsNewer; the timers hold unscaled times for the next snapshot, scan and
        /// presence broadcast.
        /// </summary>
        uint frame; float hostSnapshotTimer; float nextHostEnemyScanTime; float nextPresenceAt;
        /// <summary>
        /// Frame of the last accepted presence list; receivedPresence is false until one arrives,
        /// so the first list is never rejected as stale.
        /// </summary>
        uint lastPresenceFrame; bool receivedPresence;
        /// <summary>
        /// Counters reported only by GetDiagnostics; they keep growing until ResetForLevel.
        /// </summary>
        int receivedStateCount,resolvedStateCount,unresolvedStateCount;
        /// <summary>
        /// Seconds of network time an id must be missing from the host scan before a despawn is
        /// broadcast, so a brief gap between scans does not remove an enemy.
        /// </summary>
        const float DespawnConfirmationSeconds = .75f;
        /// <summary>
        /// visualRevision numbers outgoing visual states; zero is skipped so receivers can order
        /// revisions with IsNewer.
        /// </summary>
        float nextDestroyedPrune; uint visualRevision;
        /// <summary>
        /// Per-enemy animator discovery and caches, built lazily by GetAnimatorGroup.
        /// </summary>
        readonly Dictionary<EnemyIdentifier,AnimatorGroup> animatorBindings = new Dictionary<EnemyIdentifier,AnimatorGroup>();
        /// <summary>
        /// Last snapshot frame whose animation was fully applied on this client, so the same frame
        /// is not replayed every Update.
        /// </summary>
        readonly Dictionary<uint,uint> appliedAnimationFrameByEnemy = new Dictionary<uint,uint>();
        /// <summary>
        /// Two-way mapping between enemies and network ids; TrackEnemy writes both sides and
        /// RemoveTrackedEnemy clears both for an id.
        /// </summary>
        readonly Dictionary<EnemyIdentifier,uint> idsByEnemy = new Dictionary<EnemyIdentifier,uint>();
        readonly Dictionary<uint,EnemyIdentifier> enemiesById = new Dictionary<uint,EnemyIdentifier>();
        /// <summary>
        /// Newest snapshot per id on a client; a damage event for an id with no snapshot yet also
        /// creates an entry here so the enemy can still be resolved.
        /// </summary>
        readonly Dictionary<uint,EnemyWireState> latestRemoteStates = new Dictionary<uint,EnemyWireState>();
        /// <summary>
        /// Frame of the newest accepted snapshot per id; older or equal frames are dropped on
        /// receipt.
        /// </summary>
        readonly Dictionary<uint,uint> latestFrameByEnemy = new Dictionary<uint,uint>();
        /// <summary>
        /// Frames already applied per id: snapshot health, newest received damage event, and
        /// applied damage event.
        /// </summary>
        readonly Dictionary<uint,uint> appliedHealthFrameByEnemy = new Dictionary<uint,uint>();
        readonly Dictionary<uint,uint> latestDamageFrameByEnemy = new Dictionary<uint,uint>();
        readonly Dictionary<uint,uint> appliedDamageFrameByEnemy = new Dictionary<uint,uint>();
        /// <summary>
        /// Damage events that carry an impact payload, queued per id until the local enemy is
        /// resolved and they can be replayed in arrival order.
        /// </summary>
        readonly Dictionary<uint,EnemyImpactQueue<EnemyWireState>> pendingImpacts = new Dictionary<uint,EnemyImpactQueue<EnemyWireState>>();
        /// <summary>
        /// Newest damage event per id; ApplyRemoteStates weighs it against the snapshot to decide
        /// health and death.
        /// </summary>
        readonly Dictionary<uint,EnemyWireState> latestDamageStates = new Dictionary<uint,EnemyWireState>();
        /// <summary>
        /// Seconds an id has stayed unmatched on this client; after 2 s a replica may be created.
        /// </summary>
        readonly Dictionary<uint,float> unresolvedAgeByEnemy = new Dictionary<uint,float>();
        /// <summary>
        /// Earliest unscaled time to retry replica creation for an id, giving at most one attempt
        /// per second.
        /// </summary>
        readonly Dictionary<uint,float> nextReplicaAttempt = new Dictionary<uint,float>();
        /// <summary>
        /// Host-side network time when each tracked id first went missing from the scan.
        /// </summary>
        readonly Dictionary<uint,float> absentSinceByEnemy = new Dictionary<uint,float>();
        /// <summary>
        /// Stable identity key and enemy type per id, kept so despawn and visual messages can still
        /// describe an enemy after its object is gone.
        /// </summary>
        readonly Dictionary<uint,uint> stableKeyByEnemyId = new Dictionary<uint,uint>();
        readonly Dictionary<uint,EnemyType> enemyTypeById = new Dictionary<uint,EnemyType>();
        /// <summary>
        /// Ids whose death the host has already broadcast, so a dead enemy is announced once; an id
        /// leaves the set when its enemy is seen alive again.
        /// </summary>
        readonly HashSet<uint> publishedDeaths = new HashSet<uint>();
        /// <summary>
        /// Ids despawned this level; later snapshots, damage and visual states for them are ignored
        /// until ResetForLevel.
        /// </summary>
        readonly HashSet<uint> despawnedNetworkIds = new HashSet<uint>();
        /// <summary>
        /// Reused buffers that avoid allocation on every host round or prune pass.
        /// </summary>
        readonly HashSet<EnemyIdentifier> presentHostEnemies = new HashSet<EnemyIdentifier>();
        readonly List<EnemyWireState> snapshotStates = new List<EnemyWireState>(64);
        readonly List<uint> destroyedIdsScratch = new List<uint>(16);
        readonly List<uint> missingIdsScratch = new List<uint>(16);
        readonly List<EnemyIdentifier> destroyedReferencesScratch = new List<EnemyIdentifier>(16);
        readonly List<EnemyIdentifier> trackedKeysScratch = new List<EnemyIdentifier>(16);
        /// <summary>
        /// Cached scan results: the host's broadcast candidates and the client's local candidates.
        /// </summary>
        EnemyIdentifier[] cachedHostEnemies = new EnemyIdentifier[0];
        EnemyIdentifier[] cachedLocalEnemyCandidates = new EnemyIdentifier[0];
        /// <summary>
        /// Starts at -1 so the first client scan, generation 1, always triggers hiding of untracked
        /// enemies.
        /// </summary>
        int localSuppressionGeneration = -1;
        /// <summary>
        /// Client lookup from IdentityIndexKey (stable key plus type) to local enemies, rebuilt at
        /// each rescan; buckets are emptied rather than removed.
        /// </summary>
        readonly Dictionary<ulong,List<EnemyIdentifier>> localIdentityIndex = new Dictionary<ulong,List<EnemyIdentifier>>();
        readonly List<EnemyIdentifier> candidateScratch = new List<EnemyIdentifier>(128);
        readonly HashSet<EnemyIdentifier> hostCandidateScratch = new HashSet<EnemyIdentifier>();
        /// <summary>
        /// Next id to hand out; zero is reserved to mean no id.
        /// </summary>
        uint nextId = 1;
        /// <summary>
        /// Consecutive presence lists in which a tracked id was missing; reaching two triggers a
        /// local despawn.
        /// </summary>
        readonly Dictionary<uint,int> missingPresence = new Dictionary<uint,int>();
        /// <summary>
        /// Per-enemy visual binding, and on clients the newest received visual state per id, the
        /// next allowed capture time per id, and ids already warned about unencodable visuals.
        /// </summary>
        readonly Dictionary<EnemyIdentifier,EnemyVisualBinding> visualBindings = new Dictionary<EnemyIdentifier,EnemyVisualBinding>();
        readonly Dictionary<uint,EnemyVisualState> remoteVisuals = new Dictionary<uint,EnemyVisualState>();
        readonly Dictionary<uint,float> nextVisualCapture = new Dictionary<uint,float>();
        readonly HashSet<uint> invalidVisualWarnings = new HashSet<uint>();
        /// <summary>
        /// Cached data for one Animator under an enemy. Key is derived from its place in the
        /// hierarchy so host and client can name the same rig; Controller detects controller swaps
        /// that invalidate the parameter caches; AppliedFrame stops one snapshot frame being
        /// applied twice; ParameterSample is reused within one Unity frame.
        /// </summary>
        sealed class AnimatorBinding
        {
            internal Animator Animator; internal ulong Key;
            internal RuntimeAnimatorController Controller;
            internal bool LayerLimitWarned; internal uint AppliedFrame;
            internal bool HasAppliedFrame;
            internal AnimatorControllerParameter[] Parameters = Array.Empty<AnimatorControllerParameter>();
            internal readonly Dictionary<int,AnimatorControllerParameterType> ParameterTypes = new Dictionary<int,AnimatorControllerParameterType>();
            internal EnemyAnimatorParameter[] ParameterSample = Array.Empty<EnemyAnimatorParameter>();
            internal int ParameterFrame = -1;
            internal readonly HashSet<int> MissingStates = new HashSet<int>();
        }
        /// <summary>
        /// All animators of one enemy. The lists are rebuilt on a staggered timer: ByKey holds only
        /// keys that occur once, Collisions remembers keys seen more than once so they never
        /// resolve, Ordered holds at most eight bindings sorted active-first then by key, and
        /// Primary is reselected once per Unity frame, falling back to Empty whose Animator is
        /// null.
        /// </summary>
        sealed class AnimatorGroup
        {
            internal float NextSearch; internal AnimatorBinding Primary;
            internal bool LimitWarned;
            internal readonly List<AnimatorBinding> Ordered = new List<AnimatorBinding>();
            internal readonly Dictionary<Animator,AnimatorBinding> Remembered = new Dictionary<Animator,AnimatorBinding>();
            internal readonly Dictionary<ulong,AnimatorBinding> ByKey = new Dictionary<ulong,AnimatorBinding>();
            internal readonly HashSet<ulong> Collisions = new HashSet<ulong>();
            internal readonly List<Animator> Removed = new List<Animator>(), DiscoveryScratch = new List<Animator>();
            internal readonly AnimatorBinding Empty = new AnimatorBinding();
            internal EnemyAnimatorState[] Samples = Array.Empty<EnemyAnimatorState>();
            internal int PrimaryFrame = -1;
        }
        /// <summary>
        /// Returns the enemy's animator group, refreshing discovery when its timer has elapsed and
        /// choosing the primary animator at most once per Unity frame.
        /// </summary>
        AnimatorGroup GetAnimatorGroup(EnemyIdentifier enemy)
        {
            if(!animatorBindings.TryGetValue(enemy,out AnimatorGroup group))
                animatorBindings.Add(enemy,group=new AnimatorGroup());
            if(Time.unscaledTime>=group.NextSearch)
            {
                // Next search in 0.50 to 0.64 s, staggered by the low three bits of the instance
                // id; for example low bits 3 give 0.56 s, spreading searches across enemies.
                group.NextSearch=Time.unscaledTime+.5f+(enemy.GetInstanceID()&7)*.02f;
                group.Removed.Clear();
                // Forget animators that were destroyed or now sit under a different enemy.
                foreach(KeyValuePair<Animator,AnimatorBinding> pair in group.Remembered)
                    if(pair.Key==null ||
                      pair.Key.GetComponentInParent<EnemyIdentifier>(true)!=enemy)
                        group.Removed.Add(pair.Key);
                foreach(Animator animator in group.Removed) group.Remembered.Remove(animator);
                group.Removed.Clear();
                // Keyed lists are rebuilt from scratch, but Remembered survives so existing
                // bindings keep their applied frame and parameter caches.
                group.ByKey.Clear(); group.Ordered.Clear(); group.Collisions.Clear();
                enemy.GetComponentsInChildren<Animator>(true,group.DiscoveryScratch);
                foreach(Animator animator in group.DiscoveryScratch)
                {
                    // Skip animators that belong to a nested enemy or have no controller.
                    if(animator.GetComponentInParent<EnemyIdentifier>(true)!=enemy
                      || animator.runtimeAnimatorController==null) continue;
                    if(!group.Remembered.TryGetValue(animator,out AnimatorBinding binding))
                    {
                        binding=new AnimatorBinding{Animator=animator,Key=AnimatorKey(enemy.transform,animator)};
                        group.Remembered.Add(animator,binding);
                    }
                    // A key seen a second time is removed and blacklisted, so neither animator can
                    // be addressed by it; a third occurrence is skipped here.
                    if(group.Collisions.Contains(binding.Key)) continue;
                    if(group.ByKey.ContainsKey(binding.Key))
                    { group.ByKey.Remove(binding.Key); group.Collisions.Add(binding.Key); }
                    else group.ByKey.Add(binding.Key,binding);
                }
                group.Ordered.AddRange(group.ByKey.Values);
                // Active-and-enabled animators sort first (b is compared to a so true precedes
                // false), then by ascending key, giving host and client the same order.
                group.Ordered.Sort((a,b)=> {
                    int active=b.Animator.isActiveAndEnabled.CompareTo(a.Animator.isActiveAndEnabled);
                    return active!=0?active:a.Key.CompareTo(b.Key);
                });
                // Only the first eight sorted bindings are kept and sampled; the warning is logged
                // once per group.
                if(group.Ordered.Count>8)
                {
                    if(!group.LimitWarned)
                    {
                        group.LimitWarned=true;
                        Debug.LogWarning("Bloodlink enemy animator limit reached: "+enemy.name+" ("
                          +group.Ordered.Count+"/"+8+")");
                    }
                    group.Ordered.RemoveRange(8,
                      group.Ordered.Count-8);
                }
                // Forces primary reselection below after a rediscovery in the same frame.
                group.PrimaryFrame=-1;
            }
            if(group.PrimaryFrame==Time.frameCount) return group;
            group.PrimaryFrame=Time.frameCount;
            global::Enemy machine=enemy.GetComponent<global::Enemy>();
            Animator nativePrimary=machine!=null?machine.anim:null;
            // The binding with the highest CandidateScore wins; the strict comparison keeps the
            // earlier Ordered entry on ties, and Primary stays Empty when no binding scores above
            // -1.
            group.Primary=group.Empty; int score=-1;
            foreach(AnimatorBinding binding in group.Ordered)
            {
                Animator animator=binding.Animator;
                if(animator==null) continue;
                RefreshAnimatorController(binding);
                int candidate=EnemyAnimationSyncPolicy.CandidateScore(
                  animator.gameObject.activeInHierarchy,false,
                  animator==nativePrimary,animator.enabled);
                if(candidate>score)
                {
                    group.Primary=binding;
                    score=candidate;
                }
            }
            return group;
        }
        /// <summary>
        /// Builds a stable 64-bit key for an animator from its path below the enemy root and its
        /// index among Animator components on the same object.
        /// </summary>
        static ulong AnimatorKey(Transform root,Animator animator)
        {
            var names=new Stack<string>();
            for(Transform current=animator.transform;current!=null&&current!=root;current=current.parent)
            {
                // Index counts earlier siblings with the same name; for siblings Rig, Gun, Rig the
                // third gets index 1.
                int index=0;
                for(int i=0;i<current.GetSiblingIndex();i++)
                    if(current.parent.GetChild(i).name==current.name) index++;
                names.Push(StableHierarchyPath.EncodeSegment(current.name,index));
            }
            string path=string.Join("/",names.ToArray());
            // When both transforms have primed scene identities, their path replaces the name
            // path, made relative by stripping the root path and a slash; the root itself maps to
            // an empty path.
            if(SceneObjectIdentity.HasPrimedIdentity(root)
              &&SceneObjectIdentity.HasPrimedIdentity(animator.transform)
              &&SceneObjectIdentity.TryBuildPath(root,out string rootPath)
              &&SceneObjectIdentity.TryBuildPath(animator.transform,out string fullPath))
            {
                if(fullPath==rootPath) path="";
                else if(fullPath.StartsWith(rootPath+"/",StringComparison.Ordinal))
                    path=fullPath.Substring(rootPath.Length+1);
            }
            int componentIndex=Array.IndexOf(animator.GetComponents<Animator>(),animator);
            return EnemyAnimationSyncPolicy.ComponentKey(path,componentIndex);
        }
        /// <summary>
        /// Resets every controller-dependent cache when the controller changed, including to or
        /// from null: parameter list and types, the parameter sample, missing-state warnings and
        /// the applied-frame marker.
        /// </summary>
        static void RefreshAnimatorController(AnimatorBinding binding)
        {
            var current=binding.Animator!=null?binding.Animator.runtimeAnimatorController:null;
            if(binding.Controller==current) return;
            binding.Controller=current; binding.LayerLimitWarned=false;
            binding.ParameterFrame=-1; binding.MissingStates.Clear();
            binding.HasAppliedFrame=false;
            binding.Parameters=current!=null?binding.Animator.parameters:Array.Empty<AnimatorControllerParameter>();
            binding.ParameterTypes.Clear();
            foreach(var parameter in binding.Parameters)
                binding.ParameterTypes[parameter.nameHash]=parameter.type;
        }
        /// <summary>
        /// Samples layer 0 of the primary animator; returns hash 0 and time 0 when no usable
        /// animator exists.
        /// </summary>
        int CaptureAnimation(EnemyIdentifier enemy,out float normalizedTime)
        {
            normalizedTime=0;
            Animator animator=GetAnimatorGroup(enemy).Primary.Animator;
            if(animator==null||!animator.isActiveAndEnabled||animator.runtimeAnimatorController==null
                ||animator.layerCount==0) return 0;
            AnimatorStateInfo state=animator.GetCurrentAnimatorStateInfo(0);
            // Capped below 1 because ReadState rejects animation times of 1 or more.
            normalizedTime=Mathf.Min(.999999f,
              EnemyAnimationSyncPolicy.SampleTime(state.normalizedTime,state.loop));
            return state.fullPathHash;
        }
        EnemyAnimatorParameter[] CaptureAnimationParameters(EnemyIdentifier enemy)
        { return CaptureParameters(GetAnimatorGroup(enemy).Primary); }
        readonly List<EnemyAnimatorParameter> parameterScratch
          =new List<EnemyAnimatorParameter>(16);
        /// <summary>
        /// Returns up to 32 float, int and bool parameters of an animator, sampled once per Unity
        /// frame; the returned array is reused and overwritten on the next frame's sample.
        /// </summary>
        EnemyAnimatorParameter[] CaptureParameters(AnimatorBinding binding)
        {
            Animator animator=binding.Animator;
            if(animator==null||!animator.isActiveAndEnabled||animator.runtimeAnimatorController==null)
                return Array.Empty<EnemyAnimatorParameter>();
            if(binding.ParameterFrame==Time.frameCount) return binding.ParameterSample;
            binding.ParameterFrame=Time.frameCount;
            parameterScratch.Clear();
            foreach(AnimatorControllerParameter p in binding.Parameters)
            {
                if(parameterScratch.Count>=32) break;
                // Bools become 1 or 0; triggers and any other type become NaN and are dropped by
                // the finiteness check.
                float value=p.type==AnimatorControllerParameterType.Float?animator.GetFloat(p.nameHash)
                  :p.type==AnimatorControllerParameterType.Int?animator.GetInteger(p.nameHash)
                  :p.type==AnimatorControllerParameterType.Bool&&animator.GetBool(p.nameHash)?1
                  :p.type==AnimatorControllerParameterType.Bool?0:float.NaN;
                if(!Finite(value)) continue;
                // Int values at or above 2^31 as a float are skipped.
                if(p.type==AnimatorControllerParameterType.Int && value>=2147483648f) continue;
                parameterScratch.Add(new EnemyAnimatorParameter{
                  Hash=p.nameHash,Type=(byte)p.type,Value=value});
            }
            if(binding.ParameterSample.Length!=parameterScratch.Count)
                binding.ParameterSample=new EnemyAnimatorParameter[parameterScratch.Count];
            parameterScratch.CopyTo(binding.ParameterSample);
            return binding.ParameterSample;
        }
        /// <summary>
        /// Combines the animator's own speed with the time scale, using 1 for animators on unscaled
        /// time; a null animator counts as speed 1 on scaled time.
        /// </summary>
        static float AnimationSpeed(Animator animator)
        {
            return EnemyAnimationSyncPolicy.PlaybackSpeed(
              animator!=null?animator.speed:1f,
              animator!=null&&animator.updateMode==AnimatorUpdateMode.UnscaledTime
                  ?1f:Time.timeScale);
        }
        float CaptureAnimationSpeed(EnemyIdentifier enemy)
        { return AnimationSpeed(GetAnimatorGroup(enemy).Primary.Animator); }
        /// <summary>
        /// Writes received parameters only when the local controller has a parameter with the same
        /// hash and type; anything else is ignored without error.
        /// </summary>
        static void ApplyParameters(AnimatorBinding binding,EnemyAnimatorParameter[] parameters)
        {
            if(parameters==null) return;
            foreach(EnemyAnimatorParameter sample in parameters)
            {
                if(!binding.ParameterTypes.TryGetValue(sample.Hash,out
                  AnimatorControllerParameterType type) || (byte)type!=sample.Type) continue;
                if(sample.Type==(byte)AnimatorControllerParameterType.Float)
                    binding.Animator.SetFloat(sample.Hash,sample.Value);
                else if(sample.Type==(byte)AnimatorControllerParameterType.Int)
                    binding.Animator.SetInteger(sample.Hash,(int)sample.Value);
                else if(sample.Type==(byte)AnimatorControllerParameterType.Bool)
                    binding.Animator.SetBool(sample.Hash,sample.Value!=0f);
            }
        }
        /// <summary>
        /// Single-state path for states without layer data: applies speed and parameters to the
        /// primary animator and, when applyBasePose is set, plays the layer 0 state.
        /// </summary>
        void ApplyAnimation(EnemyIdentifier enemy,int hash,float time,float speed,
          EnemyAnimatorParameter[] parameters,bool applyBasePose=true)
        {
            var group=GetAnimatorGroup(enemy); var binding=group.Primary;
            var animator=binding.Animator;
            if(animator==null||!animator.isActiveAndEnabled||animator.runtimeAnimatorController==null
                ||animator.layerCount==0) return;
            var authority=enemy.GetComponent<EnemyReplicaAuthority>();
            // The replica authority records playback and enables the animator before values are
            // written.
            authority?.RememberPlayback(animator);
            authority?.SetReplicatedAnimatorEnabled(animator,true);
            animator.speed=speed;
            ApplyParameters(binding,parameters);
            if(!applyBasePose||hash==0||!animator.HasState(0,hash)) return;
            AnimatorStateInfo current=animator.GetCurrentAnimatorStateInfo(0);
            // The state is restarted only when it differs or its time has drifted by 0.1 or more,
            // so small drift does not cause a restart every update.
            if(current.fullPathHash!=hash||EnemyAnimationSyncPolicy.Difference(
                current.normalizedTime,time,current.loop)>=.1f)
                animator.Play(hash,0,time);
        }
        /// <summary>
        /// Samples every ordered animator of the enemy into reusable EnemyAnimatorState objects,
        /// one per binding, with at most eight layers each.
        /// </summary>
        EnemyAnimatorState[] CaptureLayers(EnemyIdentifier enemy)
        {
            var group=GetAnimatorGroup(enemy);
            int count=group.Ordered.Count;
            if(group.Samples.Length!=count)
            {
                group.Samples=new EnemyAnimatorState[count];
                for(int i=0;i<count;i++) group.Samples[i]=new EnemyAnimatorState();
            }
            for(int index=0;index<count;index++)
            {
            var binding=group.Ordered[index];
            var animator=binding.Animator;
            var sample=group.Samples[index];
            sample.Key=binding.Key;
            sample.Enabled=animator!=null&&animator.isActiveAndEnabled
              &&animator.runtimeAnimatorController!=null;
            sample.Speed=AnimationSpeed(animator);
            sample.Parameters=CaptureParameters(binding);
            // layerCount is read only when Enabled holds, which already requires a non-null
            // animator; disabled animators send zero layers.
            int layerCount=sample.Enabled?Math.Min(animator.layerCount,
              8):0;
            if(animator!=null && animator.layerCount>8
                && !binding.LayerLimitWarned)
            {
                binding.LayerLimitWarned=true;
                Debug.LogWarning("Bloodlink enemy animation layer limit reached: "+enemy.name
                    +" rig="+binding.Key+" ("+
                    animator.layerCount+"/"+8+")");
            }
            if(sample.Layers.Length!=layerCount)
                sample.Layers=new EnemyAnimationLayer[layerCount];
            for(int i=0;i<layerCount;i++)
            {
                AnimatorStateInfo state=animator.GetCurrentAnimatorStateInfo(i);
                var layer=new EnemyAnimationLayer{Hash=state.fullPathHash,
                    Time=EnemyAnimationSyncPolicy.SampleTime(state.normalizedTime,state.loop),
                    Loop=state.loop,Weight=Mathf.Clamp01(animator.GetLayerWeight(i))};
                if(animator.IsInTransition(i))
                {
                    AnimatorStateInfo next=animator.GetNextAnimatorStateInfo(i);
                    AnimatorTransitionInfo transition=animator.GetAnimatorTransitionInfo(i);
                    // Transition data is sent only for a real next state and a finite duration in
                    // (0, 60]; otherwise the layer is sent as a plain state.
                    if(next.fullPathHash!=0&&Finite(transition.duration)&&transition.duration>0
                        &&transition.duration<=60f)
                    {
                        layer.InTransition=true;
                        layer.NextHash=next.fullPathHash;
                        layer.NextLoop=next.loop;
                        layer.NextTime=EnemyAnimationSyncPolicy.SampleTime(next.normalizedTime,next.loop);
                        // Clip length is clamped to [0.0001, 3600] s because receivers multiply it
                        // by NextTime for fixed-time crossfades.
                        layer.NextLength=Mathf.Clamp(next.length,.0001f,
                          3600f);
                        layer.TransitionTime=Mathf.Clamp01(transition.normalizedTime);
                        layer.TransitionDuration=transition.duration;
                        layer.FixedDuration=transition.durationUnit==DurationUnit.Fixed;
                    }
                }
                sample.Layers[i]=layer;
            }
            }
            return group.Samples;
        }
        /// <summary>
        /// Applies sampled animator states to the matching bindings and returns false when any
        /// state could not be applied (unknown key, missing animator or controller, inactive
        /// animator), so the caller retries the frame later.
        /// </summary>
        bool ApplyLayers(EnemyIdentifier enemy,EnemyAnimatorState[] states,uint frame,
          bool deathPlayback=false)
        {
            if(states==null||states.Length==0) return true;
            var group=GetAnimatorGroup(enemy);
            var authority=enemy.GetComponent<EnemyReplicaAuthority>();
            bool applied=true;
            foreach(EnemyAnimatorState state in states)
            {
                AnimatorBinding binding;
                // Key 1 addresses whichever binding is currently primary rather than a hierarchy
                // key.
                if(state.Key==1UL)
                    binding=group.Primary;
                else if(!group.ByKey.TryGetValue(state.Key,out binding))
                { applied=false; continue; }
                var animator=binding.Animator;
                if(animator==null||animator.runtimeAnimatorController==null)
                { applied=false; continue; }
                RefreshAnimatorController(binding);
                // A binding already given this frame is skipped, so a retry after partial failure
                // only redoes the bindings that failed.
                if(binding.HasAppliedFrame && binding.AppliedFrame==frame) continue;
                // During death playback the animator is toggled directly instead of through the
                // replica authority.
                if(deathPlayback) animator.enabled=state.Enabled;
                else
                {
                    authority?.RememberPlayback(animator);
                    authority?.SetReplicatedAnimatorEnabled(animator,state.Enabled);
                }
                if(!state.Enabled)
                { binding.AppliedFrame=frame; binding.HasAppliedFrame=true; continue; }
                if(!animator.isActiveAndEnabled)
                { applied=false; continue; }
                animator.speed=state.Speed;
                ApplyParameters(binding,state.Parameters);
                for(int i=0;i<Math.Min(state.Layers.Length,animator.layerCount);i++)
                {
                    EnemyAnimationLayer layer=state.Layers[i];
                    animator.SetLayerWeight(i,layer.Weight);
                    if(layer.Hash==0) continue;
                    if(!animator.HasState(i,layer.Hash))
                    {
                        // Warnings for absent states are limited to 32 distinct hashes per
                        // binding.
                        if(binding.MissingStates.Count<
                          32
                          &&binding.MissingStates.Add(layer.Hash))
                            Debug.LogWarning("Bloodlink enemy animator state missing: "+enemy.name+" rig="+state.Key
                              +" layer="+i+" state="+layer.Hash);
                        continue;
                    }
                    AnimatorStateInfo current=animator.GetCurrentAnimatorStateInfo(i);
                    if(layer.InTransition&&layer.NextHash!=0&&animator.HasState(i,layer.NextHash))
                    {
                        // Reproduces a transition by playing the source state at its time and
                        // crossfading into the next state from the transition's progress;
                        // fixed-duration transitions get the next state's offset in seconds, for
                        // example NextTime 0.5 of a 2 s clip gives 1 s.
                        animator.Play(layer.Hash,i,layer.Time);
                        if(layer.FixedDuration)
                            animator.CrossFadeInFixedTime(layer.NextHash,
                              layer.TransitionDuration,i,layer.NextTime*layer.NextLength,
                              layer.TransitionTime);
                        else animator.CrossFade(layer.NextHash,layer.TransitionDuration,
                          i,layer.NextTime,layer.TransitionTime);
                    }
                    else if(current.fullPathHash!=layer.Hash||animator.IsInTransition(i)
                      ||EnemyAnimationSyncPolicy.Difference(
                      current.normalizedTime,layer.Time,layer.Loop)
                      >=.1f)
                        animator.Play(layer.Hash,i,layer.Time);
                }
                binding.AppliedFrame=frame; binding.HasAppliedFrame=true;
            }
            return applied;
        }
        /// <summary>
        /// These let other code tell host-replayed damage from local damage, and whether a death
        /// may happen during the replay.
        /// </summary>
        internal static bool IsReplayingAuthoritativeDamage{get{return applyingAuthoritativeHealthTarget is object;}}
        internal static bool IsApplyingAuthoritativeHealthFor(EnemyIdentifier enemy)
        {return enemy!=null&&applyingAuthoritativeHealthTarget==enemy;}
        internal static bool CanApplyAuthoritativeDeathFor(EnemyIdentifier enemy)
        {return IsApplyingAuthoritativeHealthFor(enemy)&&authoritativeDeathAllowed;}
        /// <summary>
        /// Enemies activated in the active scene invalidate the cached query and zero both scan
        /// timers so the next host or client pass rescans.
        /// </summary>
        internal void NoteEnemyActivation(EnemyIdentifier enemy)
        {
            if(enemy==null || enemy.gameObject.scene!=SceneManager.GetActiveScene()) return;
            SceneQuery.Invalidate<EnemyIdentifier>();
            nextLocalEnemyScanTime=nextHostEnemyScanTime=0;
        }
        internal void InvalidateSceneCandidates()
        {
            SceneQuery.Invalidate<EnemyIdentifier>();
            nextLocalEnemyScanTime=nextHostEnemyScanTime=0f;
        }
        /// <summary>
        /// Packs the stable key into the high 32 bits and the type into the low 32; key 5 with type
        /// value 3 gives 0x0000000500000003.
        /// </summary>
        static ulong IdentityIndexKey(uint key,EnemyType type)
        { return ((ulong)key<<32)|unchecked((uint)(int)type); }
        public bool TryGetNetworkId(EnemyIdentifier enemy,out uint id){return idsByEnemy.TryGetValue(enemy,out id);}
        /// <summary>
        /// Allocates ids in order and skips zero when the counter wraps around.
        /// </summary>
        public uint EnsureNetworkId(EnemyIdentifier enemy){if(!idsByEnemy.TryGetValue(enemy,out uint id)){id=nextId++;if(id==0)id=nextId++;TrackEnemy(enemy,id);}return id;}
        /// <summary>
        /// Finds the enemy a damage message refers to: the tracked id if it is a live enemy of the
        /// right type, then the cached host candidates (or a fresh query while the cache is empty),
        /// then at most one rescan per second.
        /// </summary>
        public EnemyIdentifier ResolveDamageTarget(uint id,uint key,int type,Vector3 position)
        {
            EnemyIdentifier tracked=Find(id);
            if(IsLiveDamageTarget(tracked,type)) return tracked;

            EnemyIdentifier resolved=ResolveDamageCandidate(cachedHostEnemies.Length!=0
                  ?cachedHostEnemies:SceneQuery.Find<EnemyIdentifier>(false),
                key,type,position);
            if(resolved!=null) return resolved;

            if(Time.unscaledTime>=nextHostEnemyScanTime)
            {
                cachedHostEnemies=CaptureHostEnemyCandidates();
                nextHostEnemyScanTime=Time.unscaledTime+1f;
                return ResolveDamageCandidate(cachedHostEnemies,key,type,position);
            }
            return null;
        }
        static bool IsLiveDamageTarget(EnemyIdentifier enemy,int type)
        {
            return enemy!=null && !enemy.dead && (int)enemy.enemyType==type
                   && enemy.gameObject.scene==SceneManager.GetActiveScene()
                   && enemy.gameObject.activeInHierarchy;
        }
        /// <summary>
        /// A candidate whose stable key equals a nonzero key wins immediately; otherwise the
        /// nearest candidate within 12 units (144 is 12 squared) is accepted only if
        /// IsUnambiguousNearest holds against the runner-up.
        /// </summary>
        static EnemyIdentifier ResolveDamageCandidate(EnemyIdentifier[] candidates,
            uint key,int type,Vector3 position)
        {
            EnemyIdentifier nearest=null; float best=144f,second=float.PositiveInfinity;
            foreach(EnemyIdentifier enemy in candidates)
            {
                if(!IsLiveDamageTarget(enemy,type)) continue;
                if(key!=0 && EnemyIdentityKey.For(enemy.transform)==key) return enemy;
                float distance=(enemy.transform.position-position).sqrMagnitude;
                // The runner-up distance is seeded from the previous best, so with one candidate
                // at squared distance 9 the pair checked is 9 and 144.
                if(distance<best){second=best; best=distance;nearest=enemy;}
                else if(distance<second) second=distance;
            }
            return nearest!=null && EnemyMatchPolicy.IsUnambiguousNearest(best,second)
                   ? nearest : null;
        }
        public EnemyIdentifier Find(uint id){return enemiesById.TryGetValue(id,out EnemyIdentifier enemy)?enemy:null;}
        /// <summary>
        /// Clears all tracking, caches and counters for a new level; ids restart at 1 and the frame
        /// counter at 0.
        /// </summary>
        public void ResetForLevel()
        {
            ClearVisualBindings(); localIdentityIndex.Clear(); candidateScratch.Clear();
            hostCandidateScratch.Clear(); parameterScratch.Clear();
            localCandidateGeneration=0; localSuppressionGeneration=-1;
            EnemyReplicaFactory.ResetFrameCache();
            idsByEnemy.Clear(); animatorBindings.Clear(); enemiesById.Clear();
            latestRemoteStates.Clear();latestFrameByEnemy.Clear();appliedHealthFrameByEnemy.Clear();appliedAnimationFrameByEnemy.Clear();
            latestDamageFrameByEnemy.Clear();appliedDamageFrameByEnemy.Clear();latestDamageStates.Clear();
            pendingImpacts.Clear();unresolvedAgeByEnemy.Clear();nextReplicaAttempt.Clear();
            absentSinceByEnemy.Clear();stableKeyByEnemyId.Clear();enemyTypeById.Clear();despawnedNetworkIds.Clear();publishedDeaths.Clear();presentHostEnemies.Clear();snapshotStates.Clear();
            destroyedIdsScratch.Clear();missingIdsScratch.Clear();destroyedReferencesScratch.Clear();trackedKeysScratch.Clear();
            cachedHostEnemies=new EnemyIdentifier[0]; cachedLocalEnemyCandidates=new EnemyIdentifier[0];
            nextDestroyedPrune=0f;
            nextLocalEnemyScanTime=0;nextId=1;frame=0;hostSnapshotTimer=0;nextHostEnemyScanTime=0;nextPresenceAt=0;receivedPresence=false;missingPresence.Clear();
            receivedStateCount=0;resolvedStateCount=0;unresolvedStateCount=0;
        }
        public string GetDiagnostics()
        {
            return "enemy sync: received=" + receivedStateCount.ToString()
                   + ", tracked=" + latestRemoteStates.Count.ToString()
                   + ", matched=" + resolvedStateCount.ToString() + ", unresolved="
                   + unresolvedStateCount.ToString() + ", localCandidates="
                   + cachedLocalEnemyCandidates.Length.ToString() + ".";
        }
        /// <summary>
        /// Per-frame driver: on the host sends snapshots and presence, on a connected client
        /// applies stored remote states; without a connection it only drops visual data and prunes.
        /// </summary>
        public void Update(NetworkService network,float deltaTime)
        {
            if(!network.IsConnected && (visualBindings.Count != 0 || remoteVisuals.Count != 0))
                ClearVisualBindings();
            // Clients drop entries for destroyed enemies every 0.25 s.
            if(!network.IsHost && Time.unscaledTime >= nextDestroyedPrune)
            {
                nextDestroyedPrune=Time.unscaledTime+.25f;
                PruneDestroyed();
            }
            if(network.IsHost)
            {
                // With no connection or no other player, nothing is sent and the timer restarts.
                if(!network.IsConnected || network.Players.Count<=1)
                { hostSnapshotTimer=0; return; }
                hostSnapshotTimer+=Mathf.Max(0,deltaTime);
                if(hostSnapshotTimer>=HostUpdateInterval)
                {
                    // The modulo keeps the leftover time, for example 0.07 s accumulated sends
                    // once and leaves 0.02 s; at most one round is sent per Update however much
                    // time built up.
                    hostSnapshotTimer%=HostUpdateInterval;
                    if(Time.unscaledTime>=nextHostEnemyScanTime)
                    {
                        cachedHostEnemies=CaptureHostEnemyCandidates();
                        nextHostEnemyScanTime=Time.unscaledTime+1f;
                    }
                    BroadcastSnapshots(network,cachedHostEnemies);
                    if(network.SceneSnapshotSyncReady && Time.unscaledTime>=nextPresenceAt)
                    {
                        nextPresenceAt=Time.unscaledTime+2;
                        // Presence lists every tracked id in the active scene every 2 s, stamped
                        // with the current frame, and is skipped entirely above 4096 ids.
                        var ids=new List<uint>();
                        foreach(var pair in enemiesById)
                            if(pair.Value!=null && pair.Value.gameObject.scene==SceneManager.GetActiveScene())
                                ids.Add(pair.Key);
                        if(ids.Count<=4096)
                            network.BroadcastUnreliable(MessageType.EnemyPresence,
                                EnemyPresenceCodec.Encode(SceneManager.GetActiveScene().name,ids.ToArray(),frame));
                    }
                }
            }
            else if(network.IsConnected && network.SceneSnapshotSyncReady)
            {
                EnemyIdentifier[] locals=GetLocalEnemyCandidates();
                // Once per local rescan, each live, active, untracked enemy gets an activated
                // replica authority and is hidden until a host state confirms it.
                if(localSuppressionGeneration!=localCandidateGeneration)
                {
                    localSuppressionGeneration=localCandidateGeneration;
                    foreach(EnemyIdentifier local in locals)
                    {
                        if(local==null||local.dead||!local.gameObject.activeInHierarchy||idsByEnemy.ContainsKey(local))continue;
                        var authority=local.GetComponent<EnemyReplicaAuthority>();
                        if(authority == null) authority=local.gameObject.AddComponent<EnemyReplicaAuthority>();
                        authority.Activate();
                        if(local.GetComponent<PendingEnemyPresentation>()==null)
                            local.gameObject.AddComponent<PendingEnemyPresentation>().Hide(local);
                    }
                }
                ApplyRemoteStates(deltaTime,true);
            }
        }
        /// <summary>
        /// Candidates are the active scene's queried enemies plus tracked enemies that are inactive
        /// in a loaded scene, so a deactivated enemy keeps being reported rather than counted as
        /// absent; the set removes duplicates.
        /// </summary>
        EnemyIdentifier[] CaptureHostEnemyCandidates()
        {
            Scene activeScene=SceneManager.GetActiveScene();
            var candidates=hostCandidateScratch; candidates.Clear();
            foreach(EnemyIdentifier enemy in SceneQuery.Find<EnemyIdentifier>(false))
                if(enemy!=null && enemy.gameObject.scene==activeScene) candidates.Add(enemy);
            foreach(EnemyIdentifier enemy in idsByEnemy.Keys)
            {
                if(enemy==null || enemy.gameObject.scene!=activeScene) continue;
                if(enemy.gameObject.scene.isLoaded && !enemy.gameObject.activeInHierarchy)
                    candidates.Add(enemy);
            }
            var result=new EnemyIdentifier[candidates.Count]; candidates.CopyTo(result);
            return result;
        }
        /// <summary>
        /// Sends a reliable damage or death event for an enemy, using the shared frame counter
        /// (skipping zero) so it orders against snapshots; a published death is remembered so
        /// BroadcastSnapshots does not repeat it.
        /// </summary>
        public void BroadcastNativeDamage(NetworkService network,uint id,uint stableKey,
            int enemyType,Vector3 position,Quaternion rotation,float health,bool dead,
            float healthBefore,byte[] impact)
        {
            if(network==null || !network.IsHost || id==0) return;
            if(!ValidVector(position) || !ValidRotation(rotation)) return;
            frame++; if(frame==0) frame=1;
            var payload=EnemyDamageStateCodec.Encode(new EnemyDamageState{
                Scene=SceneManager.GetActiveScene().name,NetworkId=id,Frame=frame,
                StableKey=stableKey,EnemyType=enemyType,Position=position,Rotation=rotation,
                Health=health,Dead=dead,HealthBefore=healthBefore,ImpactPayload=impact});
            network.BroadcastReliable(MessageType.EnemyDamageState,payload);
            if(dead) publishedDeaths.Add(id);
        }
        /// <summary>
        /// Sends every current host enemy to one player, assigning ids to untracked ones; visual
        /// states are sent directly to that player without the capture throttle, and states with
        /// invalid pose or health are left out.
        /// </summary>
        public void SendFullSnapshotToPlayer(NetworkService network,uint playerId)
        {
            if(network==null || !network.IsHost || playerId==0) return;
            EnemyIdentifier[] enemies=CaptureHostEnemyCandidates();
            var states=new List<EnemyWireState>(enemies.Length);
            foreach(var enemy in enemies)
            {
                if(enemy==null)continue;
                if(!idsByEnemy.TryGetValue(enemy,out uint id))
                { id=nextId++; TrackEnemy(enemy,id); }
                enemy.ForceGetHealth();
                CaptureVisual(network,enemy,id,playerId);
                Vector3 p=enemy.transform.position; Quaternion q=enemy.transform.rotation;
                if(!ValidVector(p)||p.sqrMagnitude>10000000000f||!ValidRotation(q)||!Finite(enemy.health)) continue;
                float animationTime;
                int animationHash=CaptureAnimation(enemy,out animationTime);
                states.Add(new EnemyWireState{NetworkId=id,StableKey=EnemyIdentityKey.For(enemy.transform),
                    Type=enemy.enemyType,ArchetypeKey=EnemyArchetypeKey.ForName(enemy.name),
                    Position=p,Rotation=q,Health=enemy.health,Dead=enemy.dead,
                    Active=enemy.gameObject.activeInHierarchy,Velocity=CaptureVelocity(enemy),HasKinematics=true,
                    AnimationStateHash=animationHash,AnimationNormalizedTime=animationTime,HasAnimation=true,
                    AnimationParameters=CaptureAnimationParameters(enemy),AnimationLayers=CaptureLayers(enemy),
                    BossPoses=VisualBinding(enemy).CaptureBossPoses(),
                    AnimationSpeed=CaptureAnimationSpeed(enemy),Frame=frame});
            }
            // Same batch layout as BroadcastSnapshots: scene name, frame, count, then at most two
            // states; the stream capacity is only a size hint.
            for(int offset=0;offset<states.Count;offset+=EnemiesPerDatagram)
            {
                int count=Math.Min(EnemiesPerDatagram,states.Count-offset);
                using(var memory=new MemoryStream(8+count*66))
                using(var writer=new BinaryWriter(memory))
                {
                    writer.Write(SceneManager.GetActiveScene().name); writer.Write(frame); writer.Write((byte)count);
                    for(int i=0;i<count;i++)WriteState(writer,states[offset+i]);
                    network.SendToPlayer(playerId,MessageType.EnemySnapshot,memory.ToArray());
                }
            }
        }
        /// <summary>
        /// Accepts a host damage event on a client: stale frames for the id are dropped, impact
        /// payloads are queued, and when the world is ready the enemy is resolved without nearest
        /// matching and its impacts and health applied at once.
        /// </summary>
        public void ReceiveDamageState(byte[] payload)
        {
            EnemyDamageState wire=EnemyDamageStateCodec.Decode(payload);
            if(!SceneObjectIdentity.IsCurrentScene(wire.Scene))return;
            if(despawnedNetworkIds.Contains(wire.NetworkId))return;
            EnemyType type=(EnemyType)wire.EnemyType;
            // An undefined type makes the whole message invalid rather than being skipped.
            if(!Enum.IsDefined(typeof(EnemyType),type)) throw new InvalidDataException("Invalid enemy type in authoritative damage state.");
            if(latestDamageFrameByEnemy.TryGetValue(wire.NetworkId,out uint previousDamage) && !IsNewer(wire.Frame,previousDamage))
                return;
            var state=new EnemyWireState{NetworkId=wire.NetworkId,Frame=wire.Frame,StableKey=wire.StableKey,
                Type=type,Position=wire.Position,Rotation=wire.Rotation,Health=wire.Health,Dead=wire.Dead,
                HealthBefore=wire.HealthBefore,ImpactPayload=wire.ImpactPayload};
            if(state.ImpactPayload!=null && state.ImpactPayload.Length!=0)
            {
                if(!pendingImpacts.TryGetValue(state.NetworkId,out var queue))
                    pendingImpacts[state.NetworkId]=queue=new EnemyImpactQueue<EnemyWireState>();
                queue.Enqueue(state);
            }
            latestDamageFrameByEnemy[state.NetworkId]=state.Frame;
            latestDamageStates[state.NetworkId]=state;
            var existingState=latestRemoteStates.TryGetValue(state.NetworkId,out EnemyWireState previousState)
                ?previousState:null;
            // A first sighting stores the damage event as the id's remote state so
            // ApplyRemoteStates can resolve it before any snapshot arrives.
            if(existingState==null)
            {
                state.ReceivedAt=Time.unscaledTime;
                latestRemoteStates[state.NetworkId]=state;
            }
            // Until the world snapshot is ready, impacts stay queued and are
            // replayed once the enemy is resolved.
            var plugin=BloodlinkPlugin.Instance;
            if(plugin==null||!plugin.Network.SceneSnapshotSyncReady
                  ||SceneLoadPatch.BlocksSharedWorldSimulation) return;
            EnemyIdentifier local=ResolveLocalEnemy(state,false,GetLocalEnemyCandidates());
            if(local==null) return;
            EnsureReplicaAuthority(local);
            // Snapshots and damage events share the host frame counter, so whichever is newer
            // decides whether the enemy is dead.
            EnemyWireState latest=existingState!=null && IsNewer(existingState.Frame,state.Frame)
                ?existingState:state;
            if(latest.Dead)
                local.GetComponent<EnemyReplicaAuthority>()?.ReleaseBodyForDeath();
            ReplayPendingImpacts(local,state.NetworkId,latest.Dead);
            ApplyAuthoritativeHealth(local,latest); appliedDamageFrameByEnemy[state.NetworkId]=wire.Frame;
        }
        /// <summary>
        /// Captures and broadcasts one round of host enemy states, publishes newly seen deaths,
        /// then checks tracked enemies for absence and advances the frame.
        /// </summary>
        void BroadcastSnapshots(NetworkService network,EnemyIdentifier[] all)
        {
            presentHostEnemies.Clear();
            snapshotStates.Clear();
            foreach(var enemy in all)
            {
                if(enemy==null) continue;
                presentHostEnemies.Add(enemy);
                // Living host enemies get a GroundEnemyGuard once.
                if(!enemy.dead && enemy.GetComponent<GroundEnemyGuard>()==null)
                    enemy.gameObject.AddComponent<GroundEnemyGuard>();
                if(!idsByEnemy.TryGetValue(enemy,out uint id)) { id=nextId++; TrackEnemy(enemy,id); }
                // Stable key and type come from what was recorded at tracking time rather than
                // being recomputed, so the values sent for an id stay fixed.
                uint stableKey=stableKeyByEnemyId.TryGetValue(id,out uint knownKey)?knownKey:0; EnemyType type=enemyTypeById.TryGetValue(id,out EnemyType knownType)?knownType:enemy.enemyType;
                enemy.ForceGetHealth();
                CaptureVisual(network,enemy,id);
                // A death is published only on the first round that sees the enemy dead; a living
                // enemy clears its entry so a later death is sent again.
                if(!enemy.dead) publishedDeaths.Remove(id);
                else if(!publishedDeaths.Contains(id))
                {
                    WaveIntegrityVerifier.RecordDeath(enemy);
                    BroadcastNativeDamage(network,id,stableKey,(int)type,enemy.transform.position,
                      enemy.transform.rotation,0,true,0,null);
                }
                Vector3 p=enemy.transform.position; Quaternion q=enemy.transform.rotation;
                Vector3 velocity=CaptureVelocity(enemy);
                float health=Mathf.Clamp(enemy.health,0,100000);
                float animationTime;
                int animationHash=CaptureAnimation(enemy,out animationTime);
                // States with non-finite or out-of-range pose or health are not sent; position
                // must be within 100000 units.
                if(!ValidVector(p)||p.sqrMagnitude>10000000000f||!ValidRotation(q)||!Finite(health)
                   ||health<0||health>100000) continue;
                if(!ValidVector(velocity)) velocity=Vector3.zero;
                if(!Finite(animationTime)||animationTime<0) animationTime=0;
                animationTime=Mathf.Min(animationTime,.999999f);
                snapshotStates.Add(new EnemyWireState{NetworkId=id,StableKey=stableKey,
                    Type=type,ArchetypeKey=EnemyArchetypeKey.ForName(enemy.name),
                    Position=p,Rotation=q,Health=health,Dead=enemy.dead,
                    Active=enemy.gameObject.activeInHierarchy,Velocity=velocity,HasKinematics=true,
                    AnimationStateHash=animationHash,AnimationNormalizedTime=animationTime,HasAnimation=true,
                    AnimationParameters=CaptureAnimationParameters(enemy),AnimationLayers=CaptureLayers(enemy),
                    BossPoses=VisualBinding(enemy).CaptureBossPoses(),
                    AnimationSpeed=CaptureAnimationSpeed(enemy),Frame=frame});
            }
            // Receivers take each state's frame from the batch header written here, not from the
            // state.
            for(int offset=0;offset<snapshotStates.Count;offset+=EnemiesPerDatagram)
            {
                int count=Math.Min(EnemiesPerDatagram,snapshotStates.Count-offset);
                using(var memory=new MemoryStream(8+count*66))
                using(var writer=new BinaryWriter(memory))
                {
                    writer.Write(SceneManager.GetActiveScene().name); writer.Write(frame); writer.Write((byte)count);
                    for(int i=0;i<count;i++) WriteState(writer,snapshotStates[offset+i]);
                    network.BroadcastUnreliable(MessageType.EnemySnapshot,memory.ToArray());
                }
            }
            PruneMissingHostEnemies(network,presentHostEnemies);
            // Advanced after all batches so every batch of one round carries the same frame.
            frame++;
        }
        /// <summary>
        /// Reads one batch: scene name (at most 128 characters, current scene only), frame, count
        /// and states; a count above two or trailing bytes throws, rejecting the batch.
        /// </summary>
        public void ReceiveSnapshotBatch(byte[] payload)
        {
            using(var memory=new MemoryStream(payload,false)) using(var reader=new BinaryReader(memory))
            {
                string scene=reader.ReadString();
                if(scene.Length>128 || !SceneObjectIdentity.IsCurrentScene(scene)) return;
                uint receivedFrame=reader.ReadUInt32(); byte count=reader.ReadByte();
                if(count>EnemiesPerDatagram) throw new InvalidDataException("Enemy snapshot batch is too large.");
                var states=new List<EnemyWireState>(count); for(int i=0;i<count;i++)states.Add(ReadState(reader,receivedFrame));
                if(memory.Position!=memory.Length) throw new InvalidDataException("Trailing bytes in enemy snapshot batch.");
                foreach(var state in states)
                {
                    receivedStateCount++;
                    state.ReceivedAt=Time.unscaledTime;
                    if(despawnedNetworkIds.Contains(state.NetworkId))continue;
                    // Key and type are recorded even for a stale frame; only the newer-frame check
                    // below guards the stored state.
                    if(state.StableKey!=0) stableKeyByEnemyId[state.NetworkId]=state.StableKey;
                    enemyTypeById[state.NetworkId]=state.Type;
                    if(latestFrameByEnemy.TryGetValue(state.NetworkId,out uint previous)
                        && !IsNewer(state.Frame,previous))continue;
                    latestFrameByEnemy[state.NetworkId]=state.Frame;
                    latestRemoteStates[state.NetworkId]=state;
                }
            }
        }
        /// <summary>
        /// Applies a despawn once per id: the enemy is found by id with a matching type, else by
        /// scanning for the stable key, and all tracking for the id is removed.
        /// </summary>
        public void ReceiveDespawn(byte[] payload)
        {
            EnemyDespawnEvent wire=EnemyDespawnCodec.Decode(payload);
            if(!despawnedNetworkIds.Add(wire.NetworkId)) return;
            EnemyIdentifier enemy=Find(wire.NetworkId);
            if(enemy!=null && (int)enemy.enemyType!=wire.EnemyType) enemy=null;
            if(enemy==null && wire.StableKey!=0)
            {
                foreach(var candidate in SceneQuery.Find<EnemyIdentifier>(false))
                {
                    if(candidate==null || (int)candidate.enemyType!=wire.EnemyType) continue;
                    if(EnemyIdentityKey.For(candidate.transform)==wire.StableKey)
                    { enemy=candidate; break; }
                }
            }
            RemoveTrackedEnemy(wire.NetworkId);
            if(enemy!=null)
            {
                enemy.ForceGetHealth();
                // An enemy dead or at zero health stays in the scene unmapped; a living one is
                // destroyed.
                bool terminal=enemy.dead || enemy.health<=0f;
                // A dead enemy stays in the scene without its ID mapping;
                // a living one is removed.
                idsByEnemy.Remove(enemy);
                if(!terminal) UnityEngine.Object.Destroy(enemy.gameObject);
            }
        }
        /// <summary>
        /// Despawns ids that are missing from two accepted presence lists, ignoring lists older
        /// than the last one accepted.
        /// </summary>
        public void ReceivePresence(byte[] payload)
        {
            EnemyPresenceState presence=EnemyPresenceCodec.Decode(payload);
            if(!SceneObjectIdentity.IsCurrentScene(presence.Scene)) return;
            if(receivedPresence && !IsNewer(presence.Frame,lastPresenceFrame)) return;
            receivedPresence=true; lastPresenceFrame=presence.Frame;
            var present=new HashSet<uint>(presence.Ids);
            // Iterates a copy because ReceiveDespawn removes the id from latestRemoteStates.
            foreach(uint id in new List<uint>(latestRemoteStates.Keys))
            {
                if(present.Contains(id)) { missingPresence.Remove(id); continue; }
                // An id whose latest state is newer than the list is not counted missing, since it
                // may have spawned after the list was built.
                if(IsNewer(latestRemoteStates[id].Frame,presence.Frame)) continue;
                missingPresence.TryGetValue(id,out int count);
                missingPresence[id]=++count;
                // For example, id 7 absent from the lists at frames 100 and 140 is despawned on
                // the second; appearing in any list in between resets its count.
                if(count>=2)
                {
                    var state=latestRemoteStates[id];
                    ReceiveDespawn(EnemyDespawnCodec.Encode(id,state.StableKey,(int)state.Type));
                    missingPresence.Remove(id);
                }
            }
        }
        /// <summary>
        /// Applies stored states for a joining client at once, snapping to host poses and without
        /// nearest matching.
        /// </summary>
        public void ApplyJoinSnapshot()
        {
            ApplyRemoteStates(.1f,false,true);
        }
        /// <summary>
        /// Resolves every stored remote state to a local enemy and applies death, activity, pose,
        /// animation and health, each guarded by the frame last applied for that id.
        /// </summary>
        void ApplyRemoteStates(float deltaTime,bool allowNearestFallback=true,
          bool snapToAuthority=false)
        {
            if(latestRemoteStates.Count==0)return;
            EnemyIdentifier[] locals=GetLocalEnemyCandidates();
            foreach(EnemyWireState state in latestRemoteStates.Values)
            {
                float unresolvedAge=0f;
                EnemyIdentifier target=Find(state.NetworkId);
                if(target==null)
                {
                    unresolvedAgeByEnemy.TryGetValue(state.NetworkId,out unresolvedAge);
                    // Age grows only while the id is unresolved and feeds the nearest-match policy
                    // and the 2 s replica threshold.
                    unresolvedAge+=Mathf.Max(0f,deltaTime);
                    unresolvedAgeByEnemy[state.NetworkId]=unresolvedAge;
                    target=ResolveLocalEnemy(state,allowNearestFallback&&
                      EnemyMatchPolicy.ShouldAllowNearestFallback(state.StableKey,unresolvedAge),locals);
                }
                bool hasMatchingLiveRig=false;
                // After 2 s unresolved, look for an unclaimed local of the same type and archetype
                // within 30 units (900 is 30 squared) that could still match; if one exists, no
                // replica is created.
                if(target==null && unresolvedAge>=2f)
                {
                    foreach(EnemyIdentifier local in locals)
                    {
                        if(local!=null && local.enemyType==state.Type
                            && !idsByEnemy.ContainsKey(local)
                            && (!local.dead || state.Dead)
                            && (state.ArchetypeKey==0 || EnemyArchetypeKey.ForName(local.name)==state.ArchetypeKey)
                            && (local.transform.position-state.Position).sqrMagnitude<=900f)
                        {
                            hasMatchingLiveRig=true;
                            break;
                        }
                    }
                }
                if(target==null && !hasMatchingLiveRig && allowNearestFallback && unresolvedAge>=2f)
                {
                    // Replica creation is tried at most once per second per id and the throttle
                    // entry is dropped once a replica is tracked.
                    if(!nextReplicaAttempt.TryGetValue(state.NetworkId,out float nextAttempt)||Time.unscaledTime>=nextAttempt)
                    {
                        nextReplicaAttempt[state.NetworkId]=Time.unscaledTime+1f;
                        target=EnemyReplicaFactory.Create(state.Type,state.ArchetypeKey,state.Position,state.Rotation);
                        if(target!=null)
                        {
                            TrackEnemy(target,state.NetworkId);
                            nextReplicaAttempt.Remove(state.NetworkId);
                        }
                    }
                }
                if(target==null) { unresolvedStateCount++; continue; }
                resolvedStateCount++; unresolvedAgeByEnemy.Remove(state.NetworkId);
                EnsureReplicaAuthority(target);
                bool hasImpact=latestDamageStates.TryGetValue(state.NetworkId,out EnemyWireState damage);
                bool damageOverridesSnapshot=hasImpact
                    &&EnemyStateOrderPolicy.DamageOverridesSnapshot(state.Frame,damage.Frame);
                // Death follows the policy's merge of the snapshot and the newest damage event,
                // compared by frame.
                bool hostDead=EnemyStateOrderPolicy.IsDead(
                    state.Frame,state.Dead,
                    hasImpact,hasImpact?damage.Frame:0,hasImpact&&damage.Dead);
                if(hostDead) target.GetComponent<EnemyReplicaAuthority>()?.ReleaseBodyForDeath();
                ReplayPendingImpacts(target,state.NetworkId,hostDead);
                if(hostDead)
                {
                    EnemyReplicaAuthority authority=target.GetComponent<EnemyReplicaAuthority>();
                    if(authority!=null) authority.ReleaseBodyForDeath();
                    global::Enemy machine=target.GetComponent<global::Enemy>();
                    // Finishes a death the local enemy has not completed yet, using whichever of
                    // damage event and snapshot is newer.
                    if(EnemyStateOrderPolicy.NeedsDeathCompletion(
                        true,target.dead,machine!=null,machine!=null&&machine.limp))
                        ApplyAuthoritativeHealth(target,damageOverridesSnapshot?damage:state);
                    // The death animation is applied through ApplyLayers in death-playback mode,
                    // once per snapshot frame and only when every layer state applied.
                    if(machine!=null&&EnemyAnimationSyncPolicy.SynchronizeDeathAnimator(
                      state.Dead,machine.specialDeath,machine.chestExploding))
                    {
                        uint previousAnimation;
                        if((!appliedAnimationFrameByEnemy.TryGetValue(
                            state.NetworkId,out previousAnimation)
                            || previousAnimation!=state.Frame)
                            && ApplyLayers(target,state.AnimationLayers,state.Frame,true))
                            appliedAnimationFrameByEnemy[state.NetworkId]=state.Frame;
                    }
                    // Boss poses are taken from the snapshot only when the snapshot itself reports
                    // death and is not older than the damage event.
                    if(state.Dead&&!damageOverridesSnapshot)
                        VisualBinding(target).ReceiveBossPoses(state.BossPoses);
                    appliedHealthFrameByEnemy[state.NetworkId]=state.Frame;
                    if(hasImpact)appliedDamageFrameByEnemy[state.NetworkId]=damage.Frame;
                    if(!damageOverridesSnapshot&&!state.Active && target.gameObject.activeSelf)
                        target.gameObject.SetActive(false);
                    // Dead enemies get no pose interpolation or further updates.
                    continue;
                }
                if(!state.Active)
                {
                    if(target.gameObject.activeSelf)target.gameObject.SetActive(false);
                    continue;
                }
                // Reactivating an enemy also reactivates its ancestors up to and including the
                // first one with a GoreZone.
                if(!target.gameObject.activeInHierarchy)
                {
                    target.gameObject.SetActive(true);
                    Transform chain=target.transform.parent;
                    while(chain!=null)
                    {
                        if(!chain.gameObject.activeSelf)chain.gameObject.SetActive(true);
                        if(chain.GetComponent<GoreZone>()!=null)break;
                        chain=chain.parent;
                    }
                }
                // An enemy already dead locally while the host has it alive is not moved or
                // updated further.
                if(target.dead)continue;
                BindVisual(target,state);
                Rigidbody body=target.GetComponent<Rigidbody>();
                Vector3 current=body!=null?body.position:target.transform.position;
                Vector3 predicted=state.Position;
                // Extrapolates by velocity for at most 0.1 s since receipt; velocity (10,0,0)
                // received 0.05 s ago moves the target 0.5 along x.
                if(state.HasKinematics)predicted+=state.Velocity*Mathf.Clamp(Time.unscaledTime-state.ReceivedAt,0f,0.1f);
                // Snaps when joining or more than 12 units away; otherwise smooths exponentially,
                // for example deltaTime 1/60 gives a factor of about 0.307.
                float interpolation=snapToAuthority||(predicted-current).sqrMagnitude>144f
                    ?1:1-Mathf.Exp(-22*Mathf.Max(0,deltaTime));
                Vector3 position=Vector3.Lerp(current,predicted,interpolation);
                target.transform.SetPositionAndRotation(position,Quaternion.Slerp(target.transform.rotation,state.Rotation,interpolation));
                if(body!=null)body.position=position;
                // Velocity is copied only to non-kinematic bodies.
                if(state.HasKinematics&&body!=null&&!body.isKinematic)body.velocity=state.Velocity;
                if(state.HasAnimation
                    &&(!appliedAnimationFrameByEnemy.TryGetValue(state.NetworkId,out uint appliedAnimation)
                        ||IsNewer(state.Frame,appliedAnimation)))
                {
                    bool animationApplied=ApplyLayers(target,state.AnimationLayers,state.Frame);
                    // States without layer data fall back to a single-state apply; a lone
                    // primary-key layer still needs speed and parameters applied through
                    // ApplyAnimation without its pose.
                    if(state.AnimationLayers==null || state.AnimationLayers.Length==0)
                        ApplyAnimation(target,state.AnimationStateHash,state.AnimationNormalizedTime,
                            state.AnimationSpeed,state.AnimationParameters);
                    else if(state.AnimationLayers.Length==1
                            && state.AnimationLayers[0].Key==1UL)
                        ApplyAnimation(target,0,0,state.AnimationSpeed,state.AnimationParameters,false);
                    // The frame is marked only when every layer applied, so a partly failed frame
                    // is retried next update.
                    if(animationApplied)appliedAnimationFrameByEnemy[state.NetworkId]=state.Frame;
                }
                // A damage event newer than the snapshot drives health, once per damage frame;
                // otherwise snapshot health is applied once per snapshot frame.
                if(damageOverridesSnapshot)
                {
                    if(!appliedDamageFrameByEnemy.TryGetValue(state.NetworkId,out uint damageFrame)
                       ||IsNewer(damage.Frame,damageFrame))
                    {
                        ApplyAuthoritativeHealth(target,damage);
                        appliedDamageFrameByEnemy[state.NetworkId]=damage.Frame;
                    }
                }
                else if(!appliedHealthFrameByEnemy.TryGetValue(state.NetworkId,out uint previousHealthFrame)
                    ||IsNewer(state.Frame,previousHealthFrame))
                {
                    appliedHealthFrameByEnemy[state.NetworkId]=state.Frame;
                    ApplyAuthoritativeHealth(target,state);
                }
            }
        }
        /// <summary>
        /// Replays queued impacts in arrival order and then drops the queue for the id.
        /// </summary>
        void ReplayPendingImpacts(EnemyIdentifier enemy,uint id,bool hostDead)
        {
            if(!pendingImpacts.TryGetValue(id,out var impacts))return;
            while(enemy!=null && impacts.TryDequeue(out EnemyWireState impact))
                ReplayAuthoritativeImpact(enemy,impact,hostDead);
            pendingImpacts.Remove(id);
        }
        /// <summary>
        /// Replays one impact through the game's own damage call so hit effects occur locally, with
        /// health forced to the host's pre-hit value first and restored afterwards.
        /// </summary>
        static void ReplayAuthoritativeImpact(EnemyIdentifier enemy,EnemyWireState state,bool hostDead)
        {
            // A queued impact may only kill the enemy when the host reports it dead.
            if(!EnemyStateOrderPolicy.CanReplayImpact(state.Dead,hostDead)) return;
            if(state.ImpactPayload != null && state.ImpactPayload.Length != 0)
            {
                var impact=DamageRequestCodec.Decode(state.ImpactPayload);
                float oldHealth=enemy.health;
                // Starting from the host's health before the hit makes the local damage result
                // match the host's.
                if(!enemy.dead) EnemyHealthSynchronizer.Apply(enemy,state.HealthBefore);
                var previousTarget=applyingAuthoritativeHealthTarget;
                bool previousDeathAllowed=authoritativeDeathAllowed;
                applyingAuthoritativeHealthTarget=enemy;
                authoritativeDeathAllowed=hostDead;
                try
                {
                    enemy.hitter=impact.Hitter; enemy.hitterAttributes.Clear();
                    foreach(int raw in impact.HitterAttributes)
                        if(Enum.IsDefined(typeof(HitterAttribute),raw))
                            enemy.hitterAttributes.Add((HitterAttribute)raw);
                    // The hit part is looked up by its path below the enemy; an empty or unknown
                    // path hits the enemy object.
                    Transform hitPart=string.IsNullOrEmpty(impact.TargetPath)
                        ?null:enemy.transform.Find(impact.TargetPath);
                    enemy.DeliverDamage(hitPart!=null?hitPart.gameObject:enemy.gameObject,
                      impact.Force,impact.HitPoint,impact.Multiplier,impact.TryForExplode,
                      impact.CritMultiplier,null,impact.IgnoreDamageMultiplier,impact.FromExplosion);
                }
                finally
                {
                    applyingAuthoritativeHealthTarget=previousTarget; authoritativeDeathAllowed=previousDeathAllowed;
                    // If the enemy survived, its health returns to the value before the replay;
                    // later authoritative states decide its real health.
                    if(enemy!=null && !enemy.dead) EnemyHealthSynchronizer.Apply(enemy,oldHealth);
                }
                return;
            }
        }
        /// <summary>
        /// Makes a local enemy match host health. A dead state kills it with death allowed and
        /// completes a limp state if needed; a living state sets health directly or, when the
        /// synchronizer reports no change, deals the difference as damage.
        /// </summary>
        static void ApplyAuthoritativeHealth(EnemyIdentifier enemy,EnemyWireState state)
        {
            if(state.Dead)
            {
                // Release the body before killing the enemy.
                EnemyReplicaAuthority authority=enemy.GetComponent<EnemyReplicaAuthority>();
                if(authority!=null)authority.ReleaseBodyForDeath();
                var previousTarget=applyingAuthoritativeHealthTarget;
                bool previousDeathAllowed=authoritativeDeathAllowed;
                applyingAuthoritativeHealthTarget=enemy;
                authoritativeDeathAllowed=true;
                try
                {
                    if(!enemy.dead)enemy.InstaKill();
                    if(enemy!=null&&enemy.dead)
                    {
                        global::Enemy machine=enemy.GetComponent<global::Enemy>();
                        if(EnemyStateOrderPolicy.NeedsDeathCompletion(
                            true,true,machine!=null,machine!=null&&machine.limp))
                            machine.GoLimp();
                    }
                }
                finally
                {
                    applyingAuthoritativeHealthTarget=previousTarget;
                    authoritativeDeathAllowed=previousDeathAllowed;
                }
                return;
            }
            if(enemy.dead)return;
            if(EnemyHealthSynchronizer.Apply(enemy,state.Health))return;
            enemy.ForceGetHealth();
            // Only reductions are applied here: local 10 with host 6 deals 4, while local 5 with
            // host 8 does nothing; differences up to 0.01 are ignored.
            float delta=enemy.health-state.Health;
            if(delta>.01f)
            {
                var previousTarget=applyingAuthoritativeHealthTarget;
                bool previousDeathAllowed=authoritativeDeathAllowed;
                applyingAuthoritativeHealthTarget=enemy;
                authoritativeDeathAllowed=false;
                try{enemy.SimpleDamage(delta);}
                finally{applyingAuthoritativeHealthTarget=previousTarget;authoritativeDeathAllowed=previousDeathAllowed;}
            }
        }
        /// <summary>
        /// Velocity comes from a Rigidbody if present, else from an enabled NavMeshAgent on a
        /// NavMesh, else zero; non-finite values become zero.
        /// </summary>
        static Vector3 CaptureVelocity(EnemyIdentifier enemy)
        {
            var body=enemy.GetComponent<Rigidbody>();
            if(body!=null)return ValidVector(body.velocity)?body.velocity:Vector3.zero;
            var agent=enemy.GetComponentInChildren<NavMeshAgent>(true);
            return agent!=null&&agent.enabled&&agent.isOnNavMesh&&ValidVector(agent.velocity)
                ?agent.velocity:Vector3.zero;
        }
        /// <summary>
        /// Prepares a matched local enemy for replication: confirms its hidden presentation,
        /// activates the replica authority, prewarms effects and binds the visual.
        /// </summary>
        void EnsureReplicaAuthority(EnemyIdentifier enemy)
        {
            enemy.GetComponent<PendingEnemyPresentation>()?.Confirm();
            var authority=enemy.GetComponent<EnemyReplicaAuthority>();
            if(authority==null)authority=enemy.gameObject.AddComponent<EnemyReplicaAuthority>();
            authority.Activate(); NativeEnemyEffectResources.Prewarm(enemy);
            authority.BindVisual(VisualBinding(enemy));
        }
        /// <summary>
        /// Rescans local enemies at most every 0.5 s, including inactive ones, keeping only those
        /// in the loaded active scene that are not checkpoint backups, and rebuilds the identity
        /// index.
        /// </summary>
        EnemyIdentifier[] GetLocalEnemyCandidates()
        {
            if(Time.unscaledTime>=nextLocalEnemyScanTime)
            {
                var activeScene=SceneManager.GetActiveScene();
                EnemyIdentifier[] candidates=SceneQuery.Find<EnemyIdentifier>(true);
                var all=candidateScratch; all.Clear();
                foreach(List<EnemyIdentifier> bucket in localIdentityIndex.Values) bucket.Clear();
                for(int i=0;i<candidates.Length;i++)
                {
                    var enemy=candidates[i];
                    if(enemy==null||!enemy.gameObject.scene.IsValid()
                      ||!enemy.gameObject.scene.isLoaded
                      ||enemy.gameObject.scene!=activeScene
                      ||SceneObjectIdentity.IsCheckpointBackup(enemy.transform)) continue;
                    all.Add(enemy);
                    uint identityKey=EnemyIdentityKey.For(enemy.transform);
                    if(identityKey != 0)
                    {
                        ulong key=IdentityIndexKey(identityKey,enemy.enemyType);
                        if(!localIdentityIndex.TryGetValue(key,out List<EnemyIdentifier> bucket))
                            localIdentityIndex.Add(key,bucket=new List<EnemyIdentifier>(1));
                        bucket.Add(enemy);
                    }
                }
                localCandidateGeneration++;
                cachedLocalEnemyCandidates=all.ToArray();
                nextLocalEnemyScanTime=Time.unscaledTime+.5f;
            }
            return cachedLocalEnemyCandidates;
        }
        /// <summary>
        /// Finds and claims the local enemy for a state: the tracked one, then an unclaimed enemy
        /// with the same stable key and type, then optionally the unambiguous nearest unclaimed
        /// enemy.
        /// </summary>
        EnemyIdentifier ResolveLocalEnemy(EnemyWireState state,bool allowNearestFallback,EnemyIdentifier[] candidates)
        {
            if(enemiesById.TryGetValue(state.NetworkId,out EnemyIdentifier byId) && byId!=null) return byId;
            if(byId!=null) enemiesById.Remove(state.NetworkId);
            if(state.StableKey!=0)
            {
                if(localIdentityIndex.TryGetValue(IdentityIndexKey(
                      state.StableKey,state.Type),out List<EnemyIdentifier> bucket))
                    foreach(EnemyIdentifier candidate in bucket)
                    {
                        if(candidate==null||candidate.enemyType!=state.Type||idsByEnemy.ContainsKey(candidate))
                            continue;
                        // The key is checked again because the index can be up to 0.5 s old.
                        if(EnemyIdentityKey.For(candidate.transform)!=state.StableKey)
                            continue;
                        TrackEnemy(candidate,state.NetworkId);
                        return candidate;
                    }
                // A linear scan covers enemies whose key was not indexed at the last rescan.
                foreach(EnemyIdentifier candidate in candidates)
                {
                    if(candidate==null||candidate.enemyType!=state.Type||idsByEnemy.ContainsKey(candidate))continue;
                    if(EnemyIdentityKey.For(candidate.transform)!=state.StableKey)continue;
                    TrackEnemy(candidate,state.NetworkId); return candidate;
                }
            }
            if(!allowNearestFallback)return null;
            // Unlike damage targets, the nearest match has no distance cap; ambiguity alone can
            // reject it.
            float best=float.PositiveInfinity,second=float.PositiveInfinity;
            EnemyIdentifier nearest=null;
            foreach(EnemyIdentifier candidate in candidates)
            {
                if(candidate==null||candidate.enemyType!=state.Type)continue;
                if(candidate.dead&&!state.Dead)continue;
                if(idsByEnemy.ContainsKey(candidate))continue;
                if(state.ArchetypeKey!=0&&EnemyArchetypeKey.ForName(candidate.name)!=state.ArchetypeKey)continue;
                float distance=(candidate.transform.position-state.Position).sqrMagnitude;
                if(distance<best){second=best;best=distance;nearest=candidate;}
                else if(distance<second)second=distance;
            }
            if(nearest==null||!EnemyMatchPolicy.IsUnambiguousNearest(best,second)) return null;
            TrackEnemy(nearest,state.NetworkId);
            return nearest;
        }
        /// <summary>
        /// Removes ids whose enemy object is destroyed, then enemy keys that were destroyed along
        /// with their animator and visual data.
        /// </summary>
        void PruneDestroyed()
        {
            destroyedIdsScratch.Clear();
            foreach(var pair in enemiesById)
                if(pair.Value==null)destroyedIdsScratch.Add(pair.Key);
            for(int i=0;i<destroyedIdsScratch.Count;i++)RemoveTrackedEnemy(destroyedIdsScratch[i]);
            destroyedIdsScratch.Clear();
            destroyedReferencesScratch.Clear();
            foreach(var pair in idsByEnemy)
                if(pair.Key==null)destroyedReferencesScratch.Add(pair.Key);
            for(int i=0;i<destroyedReferencesScratch.Count;i++)
            { RemoveVisualBinding(destroyedReferencesScratch[i]);
              animatorBindings.Remove(destroyedReferencesScratch[i]);
              idsByEnemy.Remove(destroyedReferencesScratch[i]); }
            destroyedReferencesScratch.Clear();
        }
        /// <summary>
        /// Host side: an id missing from the current scan starts an absence timer in network time,
        /// and after 0.75 s a reliable despawn is sent; for example absent at 10.0 and still absent
        /// at 10.8 despawns it.
        /// </summary>
        void PruneMissingHostEnemies(NetworkService network,HashSet<EnemyIdentifier> present)
        {
            float now=network.NetworkTimeSeconds;
            missingIdsScratch.Clear();
            foreach(KeyValuePair<EnemyIdentifier,uint> tracked in idsByEnemy)
            {
                uint id=tracked.Value;
                if(tracked.Key!=null&&present.Contains(tracked.Key)) absentSinceByEnemy.Remove(id);
                else if(!absentSinceByEnemy.TryGetValue(id,out float since)) absentSinceByEnemy[id]=now;
                else if(now-since>=DespawnConfirmationSeconds) missingIdsScratch.Add(id);
            }
            for(int index=0;index<missingIdsScratch.Count;index++)
            {
                uint id=missingIdsScratch[index];
                // Without a nonzero stable key and a known type the id is forgotten locally
                // without a broadcast.
                if(!stableKeyByEnemyId.TryGetValue(id,out uint key)||key==0
                    ||!enemyTypeById.TryGetValue(id,out EnemyType type))
                { RemoveTrackedEnemy(id); continue; }
                network.BroadcastReliable(MessageType.EnemyDespawn,EnemyDespawnCodec.Encode(id,key,(int)type));
                RemoveTrackedEnemy(id);
            }
            missingIdsScratch.Clear();
        }
        /// <summary>
        /// Clears every per-id entry, the enemy and id maps and the enemy's animator and visual
        /// data; despawnedNetworkIds is left as is, so a despawned id stays ignored.
        /// </summary>
        void RemoveTrackedEnemy(uint id)
        {
            remoteVisuals.Remove(id); nextVisualCapture.Remove(id); invalidVisualWarnings.Remove(id);
            enemiesById.Remove(id);
            stableKeyByEnemyId.Remove(id);enemyTypeById.Remove(id);latestRemoteStates.Remove(id);latestFrameByEnemy.Remove(id);
            appliedHealthFrameByEnemy.Remove(id);
            appliedAnimationFrameByEnemy.Remove(id);latestDamageFrameByEnemy.Remove(id);appliedDamageFrameByEnemy.Remove(id);latestDamageStates.Remove(id);pendingImpacts.Remove(id);
            unresolvedAgeByEnemy.Remove(id);nextReplicaAttempt.Remove(id);absentSinceByEnemy.Remove(id);
            trackedKeysScratch.Clear();
            foreach(var pair in idsByEnemy)if(pair.Value==id)trackedKeysScratch.Add(pair.Key);
            for(int index=0;index<trackedKeysScratch.Count;index++)
            { RemoveVisualBinding(trackedKeysScratch[index]);
              animatorBindings.Remove(trackedKeysScratch[index]);
              idsByEnemy.Remove(trackedKeysScratch[index]); }
            trackedKeysScratch.Clear();
        }
        /// <summary>
        /// Records the mapping both ways; a zero stable key leaves any previously recorded key in
        /// place.
        /// </summary>
        void TrackEnemy(EnemyIdentifier enemy,uint id)
        {
            if(enemy==null||id==0)return;
            idsByEnemy[enemy]=id;enemiesById[id]=enemy;
            uint stableKey=EnemyIdentityKey.For(enemy.transform);if(stableKey!=0)stableKeyByEnemyId[id]=stableKey;
            enemyTypeById[id]=enemy.enemyType;
        }
        /// <summary>
        /// Serializes one state in the order ReadState expects; the frame is not written because it
        /// travels in the batch header.
        /// </summary>
        static void WriteState(BinaryWriter writer,EnemyWireState state)
        {
            writer.Write(state.NetworkId);writer.Write(state.StableKey);writer.Write((int)state.Type);writer.Write(state.ArchetypeKey);
            writer.Write(state.Position.x);writer.Write(state.Position.y);writer.Write(state.Position.z);
            writer.Write(state.Rotation.x);writer.Write(state.Rotation.y);writer.Write(state.Rotation.z);writer.Write(state.Rotation.w);
            // Health is clamped to [0, 100000] and non-finite values become 0.
            writer.Write(Finite(state.Health)?Mathf.Clamp(state.Health,0f,100000f):0f);writer.Write(state.Dead);
            // Flag bits: 1 kinematics present, 2 animation present, 4 enemy active.
            writer.Write((byte)((state.HasKinematics?1:0)|(state.HasAnimation?2:0)
                              |(state.Active?4:0)));
            // Velocity above 10000 units per second (10^8 squared) is sent as zero.
            Vector3 velocity=ValidVector(state.Velocity)&&state.Velocity.sqrMagnitude<=100000000f
                ?state.Velocity:Vector3.zero;
            writer.Write(velocity.x);writer.Write(velocity.y);writer.Write(velocity.z);
            writer.Write(state.AnimationStateHash);
            writer.Write(Finite(state.AnimationNormalizedTime)&&state.AnimationNormalizedTime>=0&&state.AnimationNormalizedTime<1
                ?state.AnimationNormalizedTime:0f);
            EnemyAnimatorParameterCodec.Write(writer,state.AnimationParameters); writer.Write(state.AnimationSpeed);
            EnemyPresentationCodec.WriteAnimation(writer,state.AnimationLayers);
            EnemyPresentationCodec.WriteBossPoses(writer,state.BossPoses);
        }
        /// <summary>
        /// Reads every field before validating so a failure can only come from out-of-range values,
        /// which throw and reject the whole batch.
        /// </summary>
        static EnemyWireState ReadState(BinaryReader reader,uint frame)
        {
            uint id=reader.ReadUInt32();uint stableKey=reader.ReadUInt32();EnemyType type=(EnemyType)reader.ReadInt32();uint archetypeKey=reader.ReadUInt32();
            Vector3 position=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
            Quaternion rotation=new Quaternion(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
            float health=reader.ReadSingle();bool dead=reader.ReadBoolean();
            byte kinematicFlags=reader.ReadByte();
            Vector3 velocity=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
            int animationHash=reader.ReadInt32();float animationTime=reader.ReadSingle();
            EnemyAnimatorParameter[] parameters=EnemyAnimatorParameterCodec.Read(reader);
            float animationSpeed=reader.ReadSingle();
            var layers=EnemyPresentationCodec.ReadAnimation(reader);
            var bossPoses=EnemyPresentationCodec.ReadBossPoses(reader);
            float qmag=rotation.x*rotation.x+rotation.y*rotation.y+rotation.z*rotation.z+rotation.w*rotation.w;
            // Rejects id 0, undefined types, positions beyond 100000 units, rotations with squared
            // length outside [0.01, 4], unknown flag bits, speeds outside [0, 16] and animation
            // times outside [0, 1).
            if(id==0||!Enum.IsDefined(typeof(EnemyType),type)||!Finite(position.x)||!Finite(position.y)||!Finite(position.z)||position.sqrMagnitude>10000000000f
               ||!Finite(rotation.x)||!Finite(rotation.y)||!Finite(rotation.z)||!Finite(rotation.w)||qmag<.01f||qmag>4||!Finite(health)
               ||health<0||health>100000||(kinematicFlags&~7)!=0||!Finite(velocity.x)||!Finite(velocity.y)||!Finite(velocity.z)
               ||velocity.sqrMagnitude>100000000f||!Finite(animationTime)||animationTime<0||animationTime>=1
               ||!Finite(animationSpeed)||animationSpeed<0||animationSpeed>16)
                throw new InvalidDataException("Invalid enemy snapshot values.");
            return new EnemyWireState{NetworkId=id,StableKey=stableKey,Type=type,ArchetypeKey=archetypeKey,
                Position=position,Rotation=rotation,Health=health,Dead=dead,
                Active=(kinematicFlags&4)!=0,Velocity=velocity,AnimationStateHash=animationHash,
                AnimationNormalizedTime=animationTime,AnimationSpeed=animationSpeed,AnimationParameters=parameters,AnimationLayers=layers,BossPoses=bossPoses,
                HasKinematics=(kinematicFlags&1)!=0,HasAnimation=(kinematicFlags&2)!=0,Frame=frame};
        }
        /// <summary>
        /// Wraparound-aware ordering: 2 is newer than 0xFFFFFFFE because the unsigned difference is
        /// 4, while equal frames are not newer.
        /// </summary>
        static bool IsNewer(uint candidate,uint previous){return unchecked((int)(candidate-previous))>0;}
        static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
        static bool ValidVector(Vector3 value){return Finite(value.x)&&Finite(value.y)&&Finite(value.z);}
        /// <summary>
        /// Accepts quaternions with finite components and a squared length between 0.01 and 4,
        /// matching ReadState.
        /// </summary>
        static bool ValidRotation(Quaternion value)
        {
            if(!Finite(value.x)||!Finite(value.y)||!Finite(value.z)||!Finite(value.w)) return false;
            float magnitude=value.x*value.x+value.y*value.y+value.z*value.z+value.w*value.w;
            return Finite(magnitude)&&magnitude>=.01f&&magnitude<=4;
        }
        /// <summary>
        /// Creates an enemy's visual binding on first use and reuses it afterwards.
        /// </summary>
        EnemyVisualBinding VisualBinding(EnemyIdentifier enemy)
        {
            if(!visualBindings.TryGetValue(enemy,out var binding))
            { binding=new EnemyVisualBinding(enemy); visualBindings.Add(enemy,binding); }
            return binding;
        }
        /// <summary>
        /// Captures mesh and effect state and sends it reliably, either to one recipient or to all;
        /// broadcasts are throttled to one per 0.1 s per id, while directed sends ignore the
        /// throttle.
        /// </summary>
        void CaptureVisual(NetworkService n,EnemyIdentifier enemy,uint id,uint? recipient=null)
        {
            if(enemy==null||enemy.dead) return;
            if(n.IsHost)
            {
                NativeEnemyEffectResources.ObserveAttached(enemy);
                // On the host, attached effects are observed and Mass enemies get an attack
                // contact registration.
                if(enemy.enemyType==EnemyType.Mass) NativeHostAttackContact.Register(enemy.gameObject);
            }
            if(!recipient.HasValue&&
                nextVisualCapture.TryGetValue(id,out float nextAt)&&Time.unscaledTime<nextAt) return;
            nextVisualCapture[id]=Time.unscaledTime+.1f;
            EnemyMeshState[] meshes=VisualBinding(enemy).Capture(
                recipient.HasValue,out EnemyEffectState[] effects);
            // A null mesh capture means nothing is sent.
            if(meshes==null) return;
            EnemyVisualState state=new EnemyVisualState
            {Scene=SceneManager.GetActiveScene().name,NetworkId=id,
             StableKey=stableKeyByEnemyId.TryGetValue(id,out uint key)?key:0,
             Type=enemy.enemyType,Revision=++visualRevision==0?visualRevision=1:visualRevision,
             Blessings=enemy.blessings,SpecialFlags=VisualBinding(enemy).CaptureSpecial(),
             StatusFlags=(byte)((enemy.sandified?1:0)|(enemy.blessed?2:0)),
             Meshes=meshes,Effects=effects};
            byte[] data;
            try { data=EnemyPresentationCodec.Encode(state); }
            catch(InvalidDataException error)
            {
                // An unencodable state is dropped and warned about once per id.
                if(invalidVisualWarnings.Add(id))
                    Debug.LogWarning("Bloodlink invalid enemy visual state: "+enemy.name+": "+error.Message);
                return;
            }
            if(recipient.HasValue)
                n.SendToPlayer(recipient.Value,MessageType.EnemyVisualState,data);
            else n.BroadcastReliable(MessageType.EnemyVisualState,data);
        }
        /// <summary>
        /// Stores a received visual state if it is for the current scene, not despawned, newer by
        /// revision and consistent with the id's known pose; new ids are refused once 4096 are
        /// stored.
        /// </summary>
        public void ReceiveVisualState(byte[] payload)
        {
            EnemyVisualState state=EnemyPresentationCodec.Decode(payload);
            if(!SceneObjectIdentity.IsCurrentScene(state.Scene) || despawnedNetworkIds.Contains(state.NetworkId))
                return;
            if(remoteVisuals.TryGetValue(state.NetworkId,out EnemyVisualState previous)&&
                !IsNewer(state.Revision,previous.Revision)) return;
            if(latestRemoteStates.TryGetValue(state.NetworkId,out EnemyWireState pose)
               && !VisualMatches(state,pose)) return;
            if(remoteVisuals.Count>=4096&&!remoteVisuals.ContainsKey(state.NetworkId)) return;
            remoteVisuals[state.NetworkId]=state;
        }
        /// <summary>
        /// Type must match, and stable keys must match unless either side is zero.
        /// </summary>
        static bool VisualMatches(EnemyVisualState visual,EnemyWireState pose)
        {
            return visual.Type==pose.Type&&
                (visual.StableKey==0||pose.StableKey==0||visual.StableKey==pose.StableKey);
        }
        /// <summary>
        /// Boss poses are always applied; mesh and effect visuals only when a matching visual state
        /// has arrived.
        /// </summary>
        void BindVisual(EnemyIdentifier enemy,EnemyWireState pose)
        {
            VisualBinding(enemy).ReceiveBossPoses(pose.BossPoses);
            if(!remoteVisuals.TryGetValue(pose.NetworkId,out EnemyVisualState visual)||
                !VisualMatches(visual,pose)) return;
            VisualBinding(enemy).Receive(
              visual.Meshes,visual.Effects,visual.StatusFlags,visual.Blessings,visual.SpecialFlags);
        }
        /// <summary>
        /// On a ready client, pushes received visuals onto every bound enemy each late update.
        /// </summary>
        internal void LateUpdatePresentation(NetworkService n)
        {
            if(n==null||!n.IsConnected||n.IsHost||!n.SceneSnapshotSyncReady
                ||SceneLoadPatch.BlocksSharedWorldSimulation) return;
            foreach(var binding in visualBindings.Values) binding.Apply();
        }
        void RemoveVisualBinding(EnemyIdentifier enemy)
        { if(visualBindings.TryGetValue(enemy,out var b)){b.Dispose();visualBindings.Remove(enemy);} }
        /// <summary>
        /// Disposes all bindings and resets visual revision numbering.
        /// </summary>
        void ClearVisualBindings()
        {
            foreach(var binding in visualBindings.Values) binding.Dispose();
            visualBindings.Clear(); invalidVisualWarnings.Clear(); remoteVisuals.Clear(); nextVisualCapture.Clear(); visualRevision=0;
        }
    }
}
