/*
 * Holds the instance state that the other partial parts of this plugin class read and write. It
 * covers networking and sync helpers, per-category rate limiters and sequence trackers, sets and
 * maps keyed by uint, lobby and appearance settings, replay capture and playback caches, chat and
 * terminal UI state, and voice buffers. Every field is created by an inline initializer, so each
 * object exists as soon as the plugin is constructed, before Unity sends it any message. Nearly
 * all collections are readonly, so code empties them rather than replacing them. Arrays start as
 * Array.Empty, and indices and frame markers start at -1.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Steamworks;
using Steamworks.Data;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Replays;
using ULTRAKILL.Bloodlink.UI;
using ULTRAKILL.Bloodlink.Voice;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Core
{
public sealed partial class BloodlinkPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Keys are Unity Canvas objects. A Dictionary keeps an entry until it is explicitly removed,
    /// even after the Canvas itself has been destroyed, so stale keys stay here unless code clears
    /// them.
    /// </summary>
    private readonly Dictionary<Canvas, bool> cinemaCanvases = new Dictionary<Canvas, bool>();
    private readonly Dictionary<uint, float> chessArrivalRequests = new Dictionary<uint, float>();
    private readonly PartyRestartBarrier partyRestartBarrier = new PartyRestartBarrier();
    /// <summary>
    /// Starts at 1, which is Unity's normal Time.timeScale.
    /// </summary>
    private float partyPreviousTimeScale = 1f;
    /// <summary>
    /// These sync helpers are built during construction, before Unity calls Awake or any other
    /// message, so they are already present whenever a method of this class uses them.
    /// </summary>
    private readonly NetworkService network = new NetworkService();
    private readonly EnemySyncRegistry enemySync = new EnemySyncRegistry();
    private readonly EnemyProjectileSync enemyProjectileSync = new EnemyProjectileSync();
    private readonly EnemyExplosionSync enemyExplosionSync = new EnemyExplosionSync();
    private readonly DoorStateSync doorStateSync = new DoorStateSync();
    private readonly WorldObjectSync worldObjectSync = new WorldObjectSync();
    private readonly SceneObjectStateSync sceneObjectStateSync = new SceneObjectStateSync();
    /// <summary>
    /// This is a get-only auto-property with an initializer, so its instance is set once and has no
    /// setter to swap it. Along with the NativeMechanisms field below, it is internal rather than
    /// private, so other types in the same assembly can reach it.
    /// </summary>
    internal ItemSync ItemSync { get; } = new ItemSync();
    private readonly WorldAudioSync worldAudioSync = new WorldAudioSync();
    private readonly WeaponPickupSync weaponPickupSync = new WeaponPickupSync();
    private readonly SpectatorController spectator = new SpectatorController();
    internal readonly NativeMechanismCoordinator NativeMechanisms = new NativeMechanismCoordinator();
    /// <summary>
    /// The queue is first in, first out: byte arrays come back out in the order they were enqueued.
    /// Queue&lt;T&gt; is a plain collection, unlike the ConcurrentQueue fields further down.
    /// </summary>
    private readonly Queue<byte[]> pendingDamage = new Queue<byte[]>();
    private readonly List<ActiveTeamMarker> activeTeamMarkers = new List<ActiveTeamMarker>();
    private readonly ReliableEventSequenceTracker teamMarkerSequences = new ReliableEventSequenceTracker();
    /// <summary>
    /// Each kind of request has its own limiter instance with its own pair of constructor values.
    /// For example, team markers use (2, 1) here and cheats use (4, 2) further down.
    /// </summary>
    private readonly DamageRequestRateLimiter teamMarkerRateLimiter = new DamageRequestRateLimiter(2f, 1f);
    private readonly Dictionary<uint, RemotePlayerVisual> remoteViews =
        new Dictionary<uint, RemotePlayerVisual>();
    private readonly Dictionary<uint, RemotePlayerTargetProxy> remoteEnemyTargets =
        new Dictionary<uint, RemotePlayerTargetProxy>();
    /// <summary>
    /// These are three independent sets keyed by uint. HashSet.Add ignores a value that is already
    /// present, so adding the same id twice leaves one entry. Any value can sit in any combination
    /// of the three sets.
    /// </summary>
    private readonly HashSet<uint> cheatGod = new HashSet<uint>();
    private readonly HashSet<uint> cheatNoclip = new HashSet<uint>();
    private readonly HashSet<uint> cheatFly = new HashSet<uint>();
    private readonly DamageRequestRateLimiter cheatRate = new DamageRequestRateLimiter(4f, 2f);
    /// <summary>
    /// This dictionary and the next one share the MessageType key, holding a float and an int per
    /// message type. Both start empty, so a type is absent until it is first written.
    /// </summary>
    private readonly Dictionary<MessageType, float> nextRejectedMessageLogAt =
        new Dictionary<MessageType, float>();
    private readonly Dictionary<MessageType, int> suppressedRejectedMessageCounts =
        new Dictionary<MessageType, int>();
    private readonly Dictionary<uint, Queue<PlayerAnimationEvent>> pendingRemoteAnimations =
        new Dictionary<uint, Queue<PlayerAnimationEvent>>();
    private readonly HashSet<uint> presentRemotePlayers = new HashSet<uint>();
    private readonly List<uint> removedRemotePlayerIds = new List<uint>();
    /// <summary>
    /// Each of these five WeaponFireRateLimiter instances takes two floats. The pairs range from
    /// (3, 10) for animations up to (64, 128) for general fire, and nail and rocket projectiles
    /// share the second value of 80.
    /// </summary>
    private readonly WeaponFireRateLimiter fireRateLimiter = new WeaponFireRateLimiter(64f, 128f);
    private readonly WeaponFireRateLimiter animationRateLimiter = new WeaponFireRateLimiter(3f, 10f);
    private readonly WeaponFireRateLimiter coinProjectileRateLimiter = new WeaponFireRateLimiter(4f, 6f);
    private readonly WeaponFireRateLimiter nailProjectileRateLimiter = new WeaponFireRateLimiter(48f, 80f);
    private readonly WeaponFireRateLimiter rocketProjectileRateLimiter = new WeaponFireRateLimiter(64f, 80f);
    /// <summary>
    /// Damage requests use the windowed tracker type. The other request kinds in this block use
    /// ReliableEventSequenceTracker.
    /// </summary>
    private readonly WindowedEventSequenceTracker damageRequestSequences =
        new WindowedEventSequenceTracker();
    private readonly ReliableEventSequenceTracker playerVitalsRequestSequences = new ReliableEventSequenceTracker();
    /// <summary>
    /// Damage requests get the largest arguments of any DamageRequestRateLimiter in the class,
    /// (512, 2048). Resync requests, just below, get the smallest second value, 0.2.
    /// </summary>
    private readonly DamageRequestRateLimiter damageRequestRateLimiter =
        new DamageRequestRateLimiter(512f, 2048f);
    private readonly DamageRequestRateLimiter resyncRequestRateLimiter = new DamageRequestRateLimiter(1f, 0.2f);
    private readonly DamageRequestRateLimiter playerVitalsRateLimiter = new DamageRequestRateLimiter(12f, 24f);
    private readonly ReliableEventSequenceTracker secretBonusSequences = new ReliableEventSequenceTracker();
    private readonly DamageRequestRateLimiter secretBonusRateLimiter = new DamageRequestRateLimiter(4f, 8f);
    private readonly ReliableEventSequenceTracker traversalClaimSequences = new ReliableEventSequenceTracker();
    private readonly DamageRequestRateLimiter traversalClaimRateLimiter =
        new DamageRequestRateLimiter(12f, 16f);
    /// <summary>
    /// A List keeps insertion order and allows duplicates. Unlike the HashSets in this class, it
    /// does not reject a SecretBonusLocation it already holds.
    /// </summary>
    private readonly List<SecretBonusLocation> collectedSecretBonuses = new List<SecretBonusLocation>();
    /// <summary>
    /// With no comparer passed, a string-keyed Dictionary uses ordinal, case-sensitive equality.
    /// That is the same behaviour as the explicit StringComparer.Ordinal given to the replay
    /// collections below.
    /// </summary>
    private readonly Dictionary<string, PendingSecretBonus> pendingSecretBonusRelays = new Dictionary<string, PendingSecretBonus>();
    private string pendingClientSecretBonusKey = "";
    private string playerName = "Player";
    private string lobbyName = "Bloodlink Room";
    private string password = "";
    private string status = "Offline";
    private int maxPlayers = 4;
    /// <summary>
    /// Code outside the class can read this value. Only members of this class can change it, and
    /// that includes members in any of its partial files.
    /// </summary>
    public int SessionDifficulty { get; private set; } = 2;
    private int startMissionNumber = 1;
    private bool isPublic = true;
    /// <summary>
    /// Identity means no rotation. This value holds until another rotation is stored.
    /// </summary>
    private Quaternion lastSafePlayerRotation = Quaternion.identity;
    /// <summary>
    /// Time.time is never negative, so -1 cannot equal any real reading of Time.time.
    /// </summary>
    private float fallRecoveryStartedAt = -1f;
    private uint localPrimaryColor = PlayerAppearanceColor.DefaultPrimary;
    private uint localSecondaryColor = PlayerAppearanceColor.DefaultSecondary;
    private uint localLightColor = PlayerAppearanceColor.DefaultLight;
    private byte localGlowIntensity = PlayerAppearanceColor.DefaultGlow;
    private readonly List<DiscoveredLobby> steamRooms = new List<DiscoveredLobby>();
    /// <summary>
    /// A ConcurrentQueue allows enqueue and dequeue to happen on different threads at the same
    /// time. This lets items arriving off the main thread be handed over and drained later, which
    /// the plain Queue and List fields do not support.
    /// </summary>
    private readonly ConcurrentQueue<Lobby> steamInvites = new ConcurrentQueue<Lobby>();
    private float replayStableSince = -1f;
    private readonly List<ReplayFrameWriter> finishingReplayWrites =
        new List<ReplayFrameWriter>();
    /// <summary>
    /// Array.Empty returns a shared zero-length instance. This field and the other Array.Empty
    /// fields therefore start non-null, and a loop over them runs zero times without a null check
    /// or an allocation.
    /// </summary>
    private Transform[] replayTracks = Array.Empty<Transform>();
    private readonly Dictionary<string, ReplayPose> replayKnownPoses = new Dictionary<string, ReplayPose>();
    /// <summary>
    /// Ordinal comparison matches strings character by character, including case, so "Path" and
    /// "path" are two different entries.
    /// </summary>
    private readonly HashSet<string> replayPresentPosePaths =
        new HashSet<string>(StringComparer.Ordinal);
    private readonly List<string> replayMissingPosePaths = new List<string>();
    private EnemyIdentifier[] replayEnemies = Array.Empty<EnemyIdentifier>();
    private readonly Dictionary<Transform, string> replayPaths =
        new Dictionary<Transform, string>();
    private readonly HashSet<string> replayParticipants = new HashSet<string>();
    private readonly Dictionary<string, Transform> replayTargets = new Dictionary<string, Transform>();
    private readonly Dictionary<uint, RemotePlayerVisual> replayActors = new Dictionary<uint, RemotePlayerVisual>();
    private readonly List<float> replayTimes = new List<float>();
    private readonly Dictionary<string, ReplayPose> replayLastQueuedPoses =
        new Dictionary<string, ReplayPose>();
    private readonly Dictionary<string, ReplayVisual> replayLastQueuedVisuals = new Dictionary<string, ReplayVisual>();
    /// <summary>
    /// -1 is not a valid list index, so it cannot be mistaken for position 0. replayPov,
    /// replayMotionIndex and the binding and particle interpolation indices below start at the same
    /// value.
    /// </summary>
    private int replayIndex = -1;
    private int replayPov = -1;
    private float replaySpeed = 1f;
    private string replayError = "";
    private readonly Dictionary<uint, ReplayIdentity> replayIdentityParticipants = new Dictionary<uint, ReplayIdentity>();
    private readonly List<Texture2D> replayCovers = new List<Texture2D>();
    private AudioSource[] replaySoundSources = Array.Empty<AudioSource>();
    private Light[] replayLights = Array.Empty<Light>();
    private readonly Dictionary<string, AudioSource> replayLoopSources = new Dictionary<string, AudioSource>();
    private readonly List<AudioSource> replayDiscoveredAudio = new List<AudioSource>();
    private readonly List<Light> replayDiscoveredLights = new List<Light>();
    private readonly List<ParticleSystem> replayDiscoveredParticles = new List<ParticleSystem>();
    private readonly List<EnemyIdentifier> replayDiscoveredEnemies = new List<EnemyIdentifier>();
    private readonly List<Renderer> replayDiscoveredRenderers = new List<Renderer>();
    private readonly List<Renderer> replayNodeRenderers = new List<Renderer>();
    private readonly HashSet<Transform> replayDiscoveredTracks = new HashSet<Transform>();
    private readonly Dictionary<Transform, Renderer> replayTrackRenderers =
        new Dictionary<Transform, Renderer>();
    private ParticleSystem[] replayCaptureParticles = Array.Empty<ParticleSystem>();
    private readonly Dictionary<uint, ReplayView> replaySharedViews = new Dictionary<uint, ReplayView>();
    private readonly List<ReplayEvent> replayPendingEvents = new List<ReplayEvent>();
    private readonly Dictionary<long, int> replayAudioDedup = new Dictionary<long, int>();
    private readonly Dictionary<string, AudioClip> replayAudioClips =
        new Dictionary<string, AudioClip>();
    private readonly List<ReplayEffect> replayEffects = new List<ReplayEffect>();
    private float replayLastEventClock = -1f;
    private readonly HashSet<Transform> replayFastTransforms = new HashSet<Transform>();
    private readonly List<ReplayMotion> replayPendingMotion = new List<ReplayMotion>();
    private readonly Dictionary<string, List<ReplayMotion>> replayMotionTracks =
        new Dictionary<string, List<ReplayMotion>>(StringComparer.Ordinal);
    private int replayMotionIndex = -1;
    private readonly List<ReplayFriendCard> replayFriendCards = new List<ReplayFriendCard>();
    private int replayFriendHudSignature = int.MinValue;
    /// <summary>
    /// These three int fields share one declaration, and each starts at -1. Time.frameCount begins
    /// at 0, so -1 never equals a real frame number.
    /// </summary>
    private int replayPointerDownFrame = -1, replayPointerUpFrame = -1,
                replayPointerClickConsumedFrame = -1;
    private int replayObservedScene = -1;
    private Quaternion replayNativeHudRestRotation = Quaternion.identity;
    private readonly List<ReplayObjectBinding> replayMovingObjects =
        new List<ReplayObjectBinding>();
    private readonly Dictionary<int, ReplayObjectCapture> replayCaptureObjectById =
        new Dictionary<int, ReplayObjectCapture>();
    private readonly HashSet<Transform> replaySpawnObjectRoots = new HashSet<Transform>();
    private readonly List<ReplayObjectCapture> replayCaptureObjects =
        new List<ReplayObjectCapture>();
    private readonly Dictionary<string, ReplayObjectState> replayKnownObjects =
        new Dictionary<string, ReplayObjectState>(StringComparer.Ordinal);
    private readonly HashSet<string> replayPresentObjectPaths =
        new HashSet<string>(StringComparer.Ordinal);
    private readonly List<string> replayMissingObjectPaths = new List<string>();
    private readonly Dictionary<string, ReplayObjectState> replayLastQueuedObjects =
        new Dictionary<string, ReplayObjectState>(StringComparer.Ordinal);
    private readonly Dictionary<string, ReplayObjectBinding> replayObjectBindings =
        new Dictionary<string, ReplayObjectBinding>(StringComparer.Ordinal);
    private readonly Dictionary<string, ReplayPose> replayNextPoses =
        new Dictionary<string, ReplayPose>(StringComparer.Ordinal);
    private readonly Dictionary<string, ReplayObjectState> replayFollowingObjects =
        new Dictionary<string, ReplayObjectState>(StringComparer.Ordinal);
    private int replayObjectBindingIndex = -1;
    private readonly List<ReplayPoseBinding> replayPoseBindings = new List<ReplayPoseBinding>();
    private int replayPoseBindingIndex = -1;
    private readonly Dictionary<uint, Renderer[]> replayActorRenderers =
        new Dictionary<uint, Renderer[]>();
    private readonly Dictionary<uint, PlayerSnapshot> replayFollowingPlayers =
        new Dictionary<uint, PlayerSnapshot>();
    private readonly Dictionary<uint, ReplayView> replayFollowingViews = new Dictionary<uint, ReplayView>();
    private readonly List<GameObject> replayHudRoots = new List<GameObject>();
    private readonly List<ReplayHealthBinding> replayHealthBindings = new List<ReplayHealthBinding>();
    private readonly List<Slider> replayStaminaBars = new List<Slider>();
    private readonly List<TMPro.TMP_Text> replayStaminaTexts = new List<TMPro.TMP_Text>();
    private readonly List<UnityEngine.UI.Image> replayRailMeters = new List<UnityEngine.UI.Image>();
    private readonly List<ReplayStyleBinding> replayStyleBindings = new List<ReplayStyleBinding>();
    private readonly List<ReplayWeaponBinding> replayWeaponBindings = new List<ReplayWeaponBinding>();
    private readonly Dictionary<string, Sprite> replayHudSprites = new Dictionary<string, Sprite>();
    private readonly Dictionary<string, Sprite> replayWeaponGlows = new Dictionary<string, Sprite>();
    private readonly Dictionary<string, Sprite> replayWeaponIcons = new Dictionary<string, Sprite>();
    private int replayPovViewmodelSlot = -1;
    private readonly List<WeaponIdentifier> replayWeaponSources = new List<WeaponIdentifier>();
    private readonly Dictionary<ulong, Texture2D> replayAvatarCache = new Dictionary<ulong, Texture2D>();
    private readonly Dictionary<RawImage, ulong> replayAvatarTargets = new Dictionary<RawImage, ulong>();
    private readonly HashSet<ulong> replayAvatarRequests = new HashSet<ulong>();
    /// <summary>
    /// Each item is a delegate. An Action placed here runs only when some code dequeues and invokes
    /// it, so work enqueued on another thread executes on whichever thread drains the queue.
    /// </summary>
    private readonly ConcurrentQueue<Action> replayAvatarCompletions = new ConcurrentQueue<Action>();
    /// <summary>
    /// This is the only collection in the class built with OrdinalIgnoreCase. Keys that differ only
    /// in letter case map to the same List&lt;string&gt; entry, so adding a second casing of an
    /// existing key throws rather than creating a new entry.
    /// </summary>
    private readonly Dictionary<string, List<string>> replayPrefabKeys = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> replayRequiredAssets = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// AsyncOperationHandle is a struct, so the list holds copies of each handle. Every copy refers
    /// to the same underlying Addressables operation, which is what allows a handle stored here to
    /// be released later through Addressables.
    /// </summary>
    private readonly List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<GameObject>> replayResourceLoads = new List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<GameObject>>();
    private readonly List<ReplaySegment> replaySegments = new List<ReplaySegment>();
    private float replayRequestedSeek = -1f;
    private Renderer[] replayRenderers = Array.Empty<Renderer>();
    private readonly Dictionary<int, ReplayVisual> replayVisualDefinitions =
        new Dictionary<int, ReplayVisual>();
    private readonly Dictionary<int, string> replaySavedMeshes = new Dictionary<int, string>();
    private readonly Dictionary<string, Mesh> replayMeshResources =
        new Dictionary<string, Mesh>();
    private readonly Dictionary<string, Material> replayMaterialResources =
        new Dictionary<string, Material>();
    private readonly Dictionary<string, Mesh> replayLoadedMeshes =
        new Dictionary<string, Mesh>();
    private readonly Dictionary<string, ParticleSystem> replayParticleSystems =
        new Dictionary<string, ParticleSystem>();
    private readonly List<GameObject> replayProxyObjects = new List<GameObject>();
    private readonly Dictionary<GameObject, string> replayProxyRootPaths =
        new Dictionary<GameObject, string>();
    private readonly HashSet<Renderer> replaySpawnRenderers = new HashSet<Renderer>();
    private readonly HashSet<string> replayActiveParticlePaths =
        new HashSet<string>(StringComparer.Ordinal);
    private int replayParticleInterpolationIndex = -1;
    private readonly Dictionary<string, Dictionary<uint, ReplayParticle>> replayNextParticles =
        new Dictionary<string, Dictionary<uint, ReplayParticle>>();
    /// <summary>
    /// The 8192-element array is allocated once instead of on each use. This field is not readonly,
    /// unlike the collections around it, so the whole array can be replaced with one of a different
    /// size.
    /// </summary>
    private ParticleSystem.Particle[] replayParticleBuffer = new ParticleSystem.Particle[8192];
    private int replayWorldSceneHandle = -1;
    private readonly ReplayStateScope replayWorldState = new ReplayStateScope();
    private readonly Queue<ChatLine> chatLines = new Queue<ChatLine>();
    private string chatDraft = "";
    private readonly Dictionary<string, float> chatSystemCooldowns = new Dictionary<string, float>();
    private int terminalMenuSceneHandle = -1;
    private string terminalSearch = "";
    private string terminalRoomSignature = "";
    /// <summary>
    /// Entries are delegates that run only when code iterates the list and invokes them. The list
    /// keeps insertion order and allows the same Action to appear twice.
    /// </summary>
    private readonly List<Action> terminalBindings = new List<Action>();
    private readonly List<GameObject> terminalRooms = new List<GameObject>();
    private float chatScroll = 1f;
    private bool chatHistoryDirty = true;
    private string chatRenderedHistory = "";
    private int chatAnimationFrame = -1;
    private int inputRestoreFrame = -1;
    private int bloodlinkEscapeConsumedFrame = -1;
    private float terminalOpacity = 0.5f;
    private float nativeCanvasDistance = NativeCanvasFallbackDistance;
    private int nativeHudLayer = -1;
    private float nativeUnitScale = 1f;
    /// <summary>
    /// -1 is neither a positive field of view nor a positive aspect ratio. As a result, these three
    /// cached values cannot match the first real values they are compared against.
    /// </summary>
    private float nativeFitFov = -1f;
    private float nativeFitAspect = -1f;
    private float nativeFitScale = -1f;
    private readonly List<NativeFriendView> nativeFriends = new List<NativeFriendView>();
    /// <summary>
    /// An initial capacity of 4 reserves room for four snapshots before any reallocation, which
    /// equals the default maxPlayers of 4. List&lt;T&gt; still grows past that if more are added.
    /// </summary>
    private readonly List<PlayerSnapshot> nativeFriendScratch = new List<PlayerSnapshot>(4);
    private readonly TerminalFlow terminalFlow = new TerminalFlow();
    private readonly Dictionary<TMPro.TMP_Text, float> nativeLabelSizes =
        new Dictionary<TMPro.TMP_Text, float>();
    private int nativeInfoScene = -1;
    private int predictionSceneHandle = -1;
    private FinalRank[] destinationRankBindings = Array.Empty<FinalRank>();
    private int destinationRankScene = -1;
    private FinalPit[] predictionPits = Array.Empty<FinalPit>();
    /// <summary>
    /// A single four-element Vector3 array is allocated once. Because the field is readonly and the
    /// length is fixed, contents are overwritten in place rather than replaced with a new array.
    /// </summary>
    private readonly Vector3[] nativeFriendCorners =
        new Vector3[4];
    private byte previewWeaponSlot = 1;
    /// <summary>
    /// Both the keys and the values are Unity objects. An entry stays in the dictionary after
    /// either object is destroyed, until code removes it.
    /// </summary>
    private readonly Dictionary<EventSystem, GameObject> terminalPausedEventSystems =
        new Dictionary<EventSystem, GameObject>();
    private float terminalRemoteSpeed = 1f;
    private readonly Dictionary<uint, ulong> terminalSteamIds = new Dictionary<uint, ulong>();
    private readonly Dictionary<ulong, Texture2D> terminalAvatars =
        new Dictionary<ulong, Texture2D>();
    private readonly HashSet<ulong> terminalAvatarRequests = new HashSet<ulong>();
    private readonly DamageRequestRateLimiter terminalProfileLimiter =
        new DamageRequestRateLimiter(4f, 0.5f);
    private readonly Dictionary<int, Sprite> terminalMapSprites = new Dictionary<int, Sprite>();
    private int[] terminalMissions = Array.Empty<int>();
    private readonly Dictionary<int, string> terminalMissionNames = new Dictionary<int, string>();
    private readonly Dictionary<int, string> terminalMissionNumbers = new Dictionary<int, string>();
    private readonly List<GameObject> terminalPlayerCards = new List<GameObject>();
    private readonly Dictionary<uint, TMPro.TMP_Text> terminalLifeLabels = new Dictionary<uint, TMPro.TMP_Text>();
    private readonly Dictionary<uint, TMPro.TMP_Text> terminalVolumeLabels = new Dictionary<uint, TMPro.TMP_Text>();
    private readonly Dictionary<uint, VoiceMicIndicator> terminalVoiceIndicators = new Dictionary<uint, VoiceMicIndicator>();
    private string terminalRosterSignature = "";
    private string terminalProfileSignature = "";
    /// <summary>
    /// These are two separate VoiceMicrophoneCapture instances, so each one keeps its own state.
    /// </summary>
    private readonly VoiceMicrophoneCapture microphoneCapture = new VoiceMicrophoneCapture();
    private readonly VoiceMicrophoneCapture microphoneMonitor = new VoiceMicrophoneCapture();
    private string voiceFaultMessage = "";
    private string voiceFaultLogged = "";
    private string voiceMonitorError = "";
    private string voiceActiveDevice = "";
    /// <summary>
    /// The constructor argument is only the initial capacity: 16 * 1024 = 16384 bytes here and
    /// 96000 bytes on the next line. A MemoryStream created this way is expandable and grows when
    /// more data is written than fits.
    /// </summary>
    private readonly MemoryStream voiceCapture = new MemoryStream(16 * 1024);
    private readonly MemoryStream voiceDecoded = new MemoryStream(96000);
    private readonly Dictionary<uint, VoiceSpeaker> voiceSpeakers = new Dictionary<uint, VoiceSpeaker>();
    private readonly Dictionary<uint, float> voicePlayerVolumes = new Dictionary<uint, float>();
    private readonly Dictionary<uint, VoiceAssembly> voiceAssembly = new Dictionary<uint, VoiceAssembly>();
    /// <summary>
    /// This is the only DamageRequestRateLimiter in the class built with two equal values, (256,
    /// 256). Every other limiter takes two different numbers, such as (12, 24) or (1, 0.2).
    /// </summary>
    private readonly DamageRequestRateLimiter voiceRate = new DamageRequestRateLimiter(256f, 256f);
}
}
