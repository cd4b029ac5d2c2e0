/*
 * Defines the byte-backed codes used in network messages. These are the message type itself and
 * the action, stage or kind subcodes some messages carry, plus a small struct holding one enemy
 * animator parameter. Every enum here numbers its members from 1, so a zero byte matches no named
 * member.
 */
namespace ULTRAKILL.Bloodlink.Networking;

/// <summary>
/// Values run contiguously from 1 to 49, each fitting in one byte. Renumbering a member changes
/// what every encoded value of it means.
/// </summary>
public enum MessageType : byte
{
    Hello                 = 1,
    Welcome               = 2,
    PlayerSnapshot        = 3,
    Ping                  = 4,
    Pong                  = 5,
    Disconnect            = 6,
    PlayerLeft            = 7,
    DiscoveryRequest      = 8,
    DiscoveryResponse     = 9,
    DamageRequest         = 10,
    EnemySnapshot         = 11,
    LevelTransition       = 12,
    PlayerLifecycle       = 13,
    CheckpointEvent       = 14,
    WeaponFire            = 15,
    JoinSessionState      = 16,
    EnemyDamageState      = 17,
    LevelProgression      = 18,
    PlayerAnimation       = 19,
    CoinProjectile        = 20,
    NailProjectile        = 21,
    RocketProjectile      = 22,
    PlayerVitalsRequest   = 23,
    TeamMarker            = 24,
    EnemyProjectileSnapshot = 25,
    EnemyExplosion        = 26,
    DoorState             = 27,
    DoorRequest           = 28,
    WeaponPickupRequest   = 29,
    WeaponPickupGrant     = 30,
    EnemyDespawn          = 31,
    EnemyProjectileParryRequest = 32,
    EnemyProjectileParryResult  = 33,
    BonusPickupRequest    = 34,
    BonusPickup           = 35,
    WorldMutationRequest  = 36,
    WorldMutation         = 37,
    WorldAudio            = 38,
    ItemRequest           = 39,
    ItemState             = 40,
    ResyncRequest         = 41,
    SceneObjectRequest    = 42,
    SceneObjectState      = 43,
    EnemyPresence         = 44,
    SessionRules          = 45,
    LevelExit             = 46,
    EncounterRecovery     = 47,
    ChessSession          = 48,
    ManualRecoveryRequest = 49,
}

public enum PlayerAnimationAction : byte { Punch = 1, CoinToss = 2, Parry = 3, Jump = 4, Land = 5 }

/// <summary>
/// The request and commit pairs here and in CheckpointEventKind separate a peer's ask from the
/// confirmed result.
/// </summary>
internal enum LevelExitAction : byte { EnterRequest = 1, EnterCommit = 2, ContinueRequest = 3 }

public enum CheckpointEventKind : byte { Request = 1, Commit = 2 }

internal enum ChessAction : byte { StartRequest = 1, MoveRequest = 2, SyncRequest = 3, State = 4, Stop = 5 }

internal enum SceneObjectOperation : byte { SetActive = 1, Destroy = 2, Pose = 3 }

/// <summary>
/// One member for each of the two game object types patched in Combat.
/// </summary>
internal enum WorldMutationKind : byte { Breakable = 1, Glass = 2 }

public enum ItemAction : byte { PickUp = 1, PutDown = 2, Pose = 3 }

public enum PlayerVitalsAction : byte
{
    Damage  = 1,
    Heal    = 2,
    Respawn = 3,
}

/// <summary>
/// Abort ends a transition at any stage; the other values only name stages and enforce no order
/// themselves.
/// </summary>
public enum LevelTransitionStage : byte
{
    Prepare = 1,
    Ready   = 2,
    Start   = 3,
    Progress = 4,
    Abort   = 5,
}

public enum LevelProgressionEventKind : byte
{
    ArenaActivationRequest = 1,
    ArenaActivated = 2,
    WaveAdvanced = 3,
}

/// <summary>
/// One animator parameter packed as an int hash, a byte type code and a single float value. Every
/// parameter kind shares that float field.
/// </summary>
internal struct EnemyAnimatorParameter
{
    public int Hash;
    public byte Type;
    public float Value;
}
