/*
 * Shared networking definitions: the transport contract, the delivery modes, the byte-backed enums
 * for message kinds and their sub-actions, and plain structs carrying enemy animator, pose, effect
 * and mesh values. Most byte enums start at 1, so default(T) is 0 and names no member.
 * MechanismAction is the exception: it starts at Snapshot = 0. Explicit values fix every code
 * regardless of declaration order.
 */
using System;
using ULTRAKILL.Bloodlink.Core;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Peers are addressed by int here, unlike the uint player ids that WorldAudioSync uses. Send
    /// reports a result per peer and SendToAll returns an int. The transport is IDisposable, so its
    /// owner disposes it.
    /// </summary>
    internal interface IOnlineTransport : IDisposable
    {
        int PeerCount { get; }
        event Action<int> PeerConnected;
        event Action<int> PeerDisconnected;
        event Action<int, byte[]> PacketReceived;
        void Update();
        bool Send(int peer, byte[] bytes, DeliveryMethod delivery);
        int SendToAll(byte[] bytes, DeliveryMethod delivery);
        void Disconnect(int peer);
    }

    /// <summary>
    /// Not byte-backed, so it defaults to int; its four members take the values 0 to 3 in
    /// declaration order.
    /// </summary>
    internal enum DeliveryMethod { Unreliable, Sequenced, ReliableOrdered, ReliableUnordered }

    public enum CheckpointEventKind : byte { Request = 1, Commit = 2 }

    internal enum ChessAction : byte { StartRequest = 1, MoveRequest = 2, SyncRequest = 3, State = 4, Stop = 5 }

    /// <summary>
    /// Groups one animator layer's fields: the current state hash, time and weight, plus an
    /// InTransition flag alongside Next* and Transition* values.
    /// </summary>
    internal struct EnemyAnimationLayer
    {
        internal int Hash;
        internal float Time;
        internal float Weight;
        internal bool Loop;
        internal bool InTransition;
        internal bool FixedDuration;
        internal bool NextLoop;
        internal int NextHash;
        internal float NextTime;
        internal float NextLength;
        internal float TransitionTime;
        internal float TransitionDuration;
    }

    /// <summary>
    /// Value is a single float whatever Type holds.
    /// </summary>
    internal struct EnemyAnimatorParameter
    {
        public int Hash;
        public byte Type;
        public float Value;
    }

    /// <summary>
    /// HasTransform sits beside Position and Scale, while Rotation is outside that flag.
    /// </summary>
    internal struct EnemyBossPose
    {
        internal byte Role;
        internal Quaternion Rotation;
        internal bool HasTransform;
        internal Vector3 Position;
        internal Vector3 Scale;
    }

    /// <summary>
    /// Same layout as EnemyMeshState; the separate type keeps the two from being passed for each
    /// other.
    /// </summary>
    internal struct EnemyEffectState
    {
        internal ulong Key;
        internal byte Flags;
        internal byte LayerToken;
    }

    internal struct EnemyMeshState
    {
        internal ulong Key;
        internal byte Flags;
        internal byte LayerToken;
    }

    /// <summary>
    /// Distinguishes a request from a commit for entering, and adds a continue request.
    /// </summary>
    internal enum LevelExitAction : byte { EnterRequest = 1, EnterCommit = 2, ContinueRequest = 3 }

    public enum LevelProgressionEventKind : byte
    {
        ArenaActivationRequest = 1, ArenaActivated = 2, WaveAdvanced = 3, HealthWaveAdvanced = 4
    }

    /// <summary>
    /// Its Abort is 5, while PartyRestartStage's Abort is 4, so their values cannot be exchanged by
    /// number.
    /// </summary>
    public enum LevelTransitionStage : byte { Prepare = 1, Ready = 2, Start = 3, Progress = 4, Abort = 5 }

    /// <summary>
    /// Snapshot is 0, so default(MechanismAction) equals Snapshot.
    /// </summary>
    internal enum MechanismAction : byte
    {
        Snapshot = 0,
        Activate = 1,
        Deactivate = 2,
        Input = 3,
        Reset = 4,
        Spin = 5,
        PlatformStart = 6,
        PlatformStop = 7,
        PlatformSkip = 8,
        PlatformTeleport = 9,
        PlatformMove = 10,
        ElevatorMove = 11,
        ElevatorTeleport = 12
    }

    internal enum MechanismKind : byte
    {
        Activator = 1,
        Platform = 2,
        SecretCode = 3,
        Bookshelf = 4,
        Elevator = 5,
        CampaignSwitch = 6,
        CampaignGate = 7
    }

    /// <summary>
    /// A received byte with no matching member still casts to MessageType. WorldAudio (38) is what
    /// WorldAudioSync.TryRelay rebroadcasts.
    /// </summary>
    public enum MessageType : byte
    {
        Hello = 1,
        Welcome = 2,
        PlayerSnapshot = 3,
        Ping = 4,
        Pong = 5,
        Disconnect = 6,
        PlayerLeft = 7,
        DiscoveryRequest = 8,
        DiscoveryResponse = 9,
        DamageRequest = 10,
        EnemySnapshot = 11,
        LevelTransition = 12,
        PlayerLifecycle = 13,
        CheckpointEvent = 14,
        WeaponFire = 15,
        JoinSessionState = 16,
        EnemyDamageState = 17,
        LevelProgression = 18,
        PlayerAnimation = 19,
        CoinProjectile = 20,
        NailProjectile = 21,
        RocketProjectile = 22,
        PlayerVitalsRequest = 23,
        TeamMarker = 24,
        EnemyProjectileSnapshot = 25,
        EnemyExplosion = 26,
        DoorState = 27,
        DoorRequest = 28,
        WeaponPickupRequest = 29,
        WeaponPickupGrant = 30,
        EnemyDespawn = 31,
        EnemyProjectileParryRequest = 32,
        EnemyProjectileParryResult = 33,
        BonusPickupRequest = 34,
        BonusPickup = 35,
        WorldMutationRequest = 36,
        WorldMutation = 37,
        WorldAudio = 38,
        ItemRequest = 39,
        ItemState = 40,
        ResyncRequest = 41,
        SceneObjectRequest = 42,
        SceneObjectState = 43,
        EnemyPresence = 44,
        SessionRules = 45,
        LevelExit = 46,
        EncounterRecovery = 47,
        ChessSession = 48,
        ManualRecoveryRequest = 49,
        PlayerProfile = 50,
        Kicked = 51,
        PlayerMovementRule = 52,
        ChessArrival = 53,
        PlayerBlood = 54,
        MechanismRequest = 56,
        MechanismState = 57,
        EnemyVisualState = 58,
        PropForceRequest = 59,
        Voice = 60,
        WorldInputRequest = 61,
        WorldInputCommit = 62,
        RoomStreamRequest = 63,
        RoomStreamState = 64,
        SecretMissionRequest = 65,
        SecretMissionUnlock = 66,
        CheatRequest = 67,
        CheatReply = 68,
        ArenaReleased = 69,
        ReplayCamera = 70,
        NextDestination = 71,
        SceneChangeRequest = 72,
        PartyRestart = 73,
        TramState = 74,
        TramCommand = 75,
        RestartRequest = 76,
        PhysicalShockwave = 77,
        PuzzleRequest = 78,
        PuzzleState = 79,
        BloodFillerState = 80,
        CoinMechanismRequest = 81,
        CoinMechanismCommit = 82,
        PrimeAttackEffect = 83,
        WorldMechanismState = 84,
        HookEventRequest = 85,
        FraudAttackState = 86,
        TraversalClaim = 87,
        WaveParryRequest = 88,
        PlayerSawMotion = 89,
        EnemyContactImpact = 90,
        WeaponPickupAvailability = 91,
        CyberGrindState = 92,
        LevelContinue = 93,
        CheckpointRecovery = 94,
        HookEvent = 95,
        PuzzleCommand = 96
    }

    /// <summary>
    /// Same first three stages as LevelTransitionStage, but it has no Progress stage.
    /// </summary>
    internal enum PartyRestartStage : byte { Prepare = 1, Ready = 2, Start = 3, Abort = 4 }

    public enum PlayerAnimationAction : byte { Punch = 1, CoinToss = 2, Parry = 3, Jump = 4, Land = 5 }

    public enum PlayerVitalsAction : byte { Damage = 1, Heal = 2, Respawn = 3 }

    internal enum PropForceAction : byte { Add = 1, AtPoint = 2, Velocity = 3 }

    /// <summary>
    /// Destroy is the operation GenericSceneObjectDestroySyncPatch records for GameObjects.
    /// </summary>
    internal enum SceneObjectOperation : byte { SetActive = 1, Destroy = 2, Pose = 3 }

    public enum TraversalClaimKind : byte { Portal = 1, Teleport = 2, Pit = 3 }

    public enum WorldMechanismKind : byte { HookPoint = 1, ActivationCheck = 2, Materials = 3, PortalFlipper = 4 }

    /// <summary>
    /// One kind for each world object type whose break or shatter is patched in WorldAudioSync.
    /// </summary>
    internal enum WorldMutationKind : byte { Breakable = 1, Glass = 2 }
}
