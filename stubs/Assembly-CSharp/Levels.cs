// Stand-in for the game (Assembly-CSharp): level objects: doors, checkpoints, arenas, mechanisms, secrets and the museum's chess board (its own plain move rule: any square not held by a piece of the mover's colour); plain members the plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Train;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

public class AbruptLevelChanger : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AbruptChangeLevel(string levelname)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NormalChangeLevel(string levelname)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PositionChangeLevel(string levelname)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoToLevel(int missionNumber)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoToSavedLevel()
    {
    }
}

public class ActivateArena : MonoBehaviour
{
    public bool activated;
    public Door[] doors;
    public GameObject[] enemies;
    public bool forEnemy;
    public int waitForStatus;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate()
    {
    }
}

public class ActivateNextWave : MonoBehaviour
{
    public bool activated;
    public int deadEnemies;
    public Door[] doors;
    public int enemyCount;
    public GameObject[] nextEnemies;
    public GameObject[] toActivate;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
    }
}

public class ActivateNextWaveHP : MonoBehaviour
{
    public bool activated;
    public Door[] doors;
    public GameObject[] nextEnemies;
    public GameObject target;
    public GameObject[] toActivate;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

public enum AffectedSubjects
{
    EnemiesOnly = 0,
    PlayerOnly = 1,
}

public class ArenaPattern : MonoBehaviour
{
    public object heights;
    public object prefabs;
}

public class ArenaStatus : MonoBehaviour
{
    public int currentStatus;
}

public class AttackTrail : MonoBehaviour
{
    public float distance;
    public Transform pivot;
    public Transform target;
}

public class BloodFiller : MonoBehaviour
{
    public float fillAmount;
    public bool fullyFilled;
    public UltrakillEvent onFullyFilled;
    public MaterialPropertyBlock propBlock;
    public Renderer rend;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillBloodSlider()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InstaFill()
    {
    }
}

public class Bonus : MonoBehaviour
{
    public bool activated;
    public bool ghost;
    public int secretNumber;
    public bool superCharge;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
    }
}

public class BreakOnImpact : MonoBehaviour
{
}

public class Breakable : MonoBehaviour
{
    public bool broken;
    public float durability;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float damage)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceBreak()
    {
    }
}

public class ChangeMaterials : MonoBehaviour
{
    public object[] materials;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reverse()
    {
    }
}

public class CheckPoint : MonoBehaviour
{
    public bool activated;
    public float additionalSpawnRotation;
    public List<GameObject> defaultRooms;
    public GameObject graphic;
    public Vector3 gravity;
    public List<GameObject> newRooms;
    public UnityEvent onRestart;
    public GameObject toActivate;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateCheckPoint()
    {
        activated = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRespawn()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetRoom()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}

public class ChessManager : MonoSingleton<ChessManager>
{
    public Dictionary<ChessPieceData, ChessPiece> allPieces = new Dictionary<ChessPieceData, ChessPiece>();
    public Bounds colBounds;
    public bool gameLocked;
    public bool isWhiteTurn;
    public List<ChessManager.MoveData> legalMoves = new List<ChessManager.MoveData>();
    private readonly ChessPieceData[] board = new ChessPieceData[64];
    private bool whiteBot;
    private bool blackBot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BlackIsBot(bool isBot)
    {
        blackBot = isBot;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BotStartGame()
    {
    }

    public ChessPieceData GetPieceAt(int2 p0)
    {
        return board[p0.x + p0.y * 8];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MakeMove(ChessManager.MoveData moveData, bool updateVisuals)
    {
        ChessPieceData taken = GetPieceAt(moveData.EndPosition);
        if (taken != null)
        {
            Destroy(allPieces[taken].gameObject);
            allPieces.Remove(taken);
        }
        board[moveData.StartPosition.x + moveData.StartPosition.y * 8] = null;
        board[moveData.EndPosition.x + moveData.EndPosition.y * 8] = moveData.PieceToMove;
        isWhiteTurn = !isWhiteTurn;
        allPieces[moveData.PieceToMove].UpdatePosition(moveData.EndPosition);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetBoard()
    {
        foreach (ChessPiece piece in allPieces.Values)
        {
            Destroy(piece.gameObject);
        }
        allPieces.Clear();
        Array.Clear(board, 0, board.Length);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupNewGame()
    {
        ResetBoard();
        foreach (int y in new[] { 0, 1, 6, 7 })
        {
            for (int x = 0; x < 8; x++)
            {
                // Each piece is created with only a colour and no piece type, since PieceType has
                // no members here. Ranks 0 and 1 hold sixteen white pieces and ranks 6 and 7 hold
                // sixteen black ones. In standard chess, by contrast, the back rank holds rooks,
                // knights, bishops, a queen and a king, and only the second rank holds pawns.
                ChessPieceData data = new ChessPieceData { isWhite = y < 2 };
                ChessPiece piece = new GameObject("ChessPiece").AddComponent<ChessPiece>();
                piece.transform.SetParent(transform, false);
                piece.isWhite = data.isWhite;
                piece.UpdatePosition(new int2(x, y));
                board[x + y * 8] = data;
                allPieces[data] = piece;
            }
        }
        isWhiteTurn = true;
        gameLocked = false;
    }

    public void StopEngine()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleBlackBot(bool isBot)
    {
        blackBot = isBot;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleWhiteBot(bool isBot)
    {
        whiteBot = isBot;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WhiteIsBot(bool isBot)
    {
        whiteBot = isBot;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    public void GetLegalMoves(int2 p0)
    {
        legalMoves.Clear();
        ChessPieceData piece = GetPieceAt(p0);
        for (int square = 0; piece != null && square < 64; square++)
        {
            // The only test is the colour of the target square. No check is made for the piece's
            // type, blocking pieces, check, castling or en passant, all of which standard chess
            // move generation depends on. As a result, for example, a piece on (0,0) at the start
            // gets 48 moves: the 32 empty squares plus the 16 black-held squares.
            if (board[square] == null || board[square].isWhite != piece.isWhite)
            {
                legalMoves.Add(new MoveData { PieceToMove = piece, StartPosition = p0, EndPosition = new int2(square % 8, square / 8) });
            }
        }
    }

    public int2 GetPiecePos(ChessPieceData p0)
    {
        int square = Array.IndexOf(board, p0);
        return new int2(square % 8, square / 8);
    }

    public class MoveData
    {
        public int2 EndPosition;
        public ChessPieceData PieceToMove;
        public ChessPieceData.PieceType PromotionType;
        public int2 StartPosition;
    }
}

public class ChessPiece : MonoBehaviour
{
    public bool autoControl;
    public bool isWhite;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PieceCanMove(bool canMove)
    {
    }

    public void UpdatePosition(int2 p0)
    {
        transform.localPosition = new Vector3(p0.x - 3.5f, 0f, p0.y - 3.5f);
    }
}

public class ChessPieceData
{
    public bool autoControl;
    public bool isWhite;

    public enum PieceType
    {
    }
}

public class CoinActivated : MonoBehaviour
{
    public bool disableCoin;
    public UltrakillEvent events;
    public bool oneTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
    }
}

public class ConnectedTram : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTram()
    {
    }
}

public class Door : MonoBehaviour
{
    public GameObject[] activatedRooms;
    public Vector3 closedPos;
    public GameObject[] deactivatedRooms;
    public List<DoorController> docons;
    public bool gotPos;
    public bool inPos;
    public bool locked;
    public List<object> locks;
    public GameObject noPass;
    public bool open;
    public int openLocks;
    public int requests;
    public bool startOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close(bool force)
    {
    }

    public void ForceStartOpen(bool p0)
    {
        startOpen = p0;
        open = open || p0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Lock()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LockClose()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LockOpen()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open(bool enemy, bool skull)
    {
        open = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Unlock()
    {
        locked = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Optimize()
    {
    }
}

public class DoorController : MonoBehaviour
{
    public bool enemyIn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close()
    {
    }
}

public class DragBehind : MonoBehaviour
{
}

public class Elevator : MonoBehaviour
{
    public bool activated;
    public List<GameObject> buttons;
    public float currentSpeed;
    public float doorsFailsafe;
    public AudioSource moveAud;
    public float speed;
    public object[] stops;
    public int targetStop;
    public bool waitingForDoors;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveToFloor(int target)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportToFloor(int target)
    {
    }

    public void UpdateButtons(int p0)
    {
    }
}

public class EndlessCube : MonoBehaviour
{
    public bool active;
}

public class EndlessGrid : MonoSingleton<EndlessGrid>
{
    public ActivateNextWave anw;
    public List<EndlessCube[]> cubes;
    public ArenaPattern currentPattern;
    public int currentWave;
    public bool customPatternMode;
    public TMP_Text enemiesLeftText;
    public int incompleteBlocks;
    public int incompletePrefabs;
    public Material[] mats;
    public List<ArenaPattern> patterns;
    public int points;
    public List<GameObject> spawnedPrefabs;
    public Color targetColor;
    public int tempEnemyAmount;
    public TMP_Text waveNumberText;

    public void LoadPattern(ArenaPattern p0)
    {
    }

    public void SetGlowColor(bool p0)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetEnemies()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NextWave()
    {
    }
}

public class EndlessPrefabAnimator : MonoBehaviour
{
    public bool reverse;
}

public class FadeOut : MonoBehaviour
{
}

public class FinalCyberRank : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameOver()
    {
    }
}

public class FinalPit : MonoBehaviour
{
    public bool fakeEnd;
    public bool infoSent;
    public GameObject player;
    public bool secondPit;
    public object sm;
    public string targetLevelName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerStay(Collider other)
    {
    }

    public void SendInfo()
    {
    }

    public void Start()
    {
    }
}

public class FinalRank : MonoBehaviour
{
    public string targetLevelName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LevelChange(bool p0 = false)
    {
    }

    public bool complete;
    public bool reachedSecondPit;
}

public class Glass : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shatter()
    {
    }
}

public class GoreZone : MonoBehaviour
{
    public CheckPoint checkpoint;

    public static GoreZone ResolveGoreZone(Transform p0)
    {
        return default;
    }
}

public class HookPoint : MonoBehaviour
{
    public bool active;
    public UltrakillEvent onHook;
    public UltrakillEvent onReach;
    public UltrakillEvent onUnhook;
    public float reactivationTime;
    public float timer;
    public bool valuesSet;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deactivate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hooked()
    {
        onHook?.Invoke("");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Unhooked()
    {
        onUnhook?.Invoke("");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reached(Vector3 point)
    {
        onReach?.Invoke("");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchPulled()
    {
        onReach?.Revert();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TimerStop()
    {
        onReach?.Revert();
    }
}

public class ImageFadeIn : MonoBehaviour
{
    public UnityEvent onFull;
}

public class JumpPad : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
    }
}

public class KeepInBounds : MonoBehaviour
{
}

public enum LMD
{
    Environment = 0,
}

public class LimboSkybox : MonoBehaviour
{
}

public class LimboSwitch : MonoBehaviour
{
    public bool beenPressed;
    public object mr;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pressed()
    {
    }
}

public class LimboSwitchLock : MonoBehaviour
{
    public MaterialPropertyBlock block;
    public float[] lockIntensities;
    public bool[] lockStates;
    public MeshRenderer[] locks;
    public int openedLocks;
    public MeshRenderer[] primeBossLocks;
    public SwitchLockType type;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckLocks()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckSaves()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenLock()
    {
    }
}

public class LineRendererPortalHelper : MonoBehaviour
{
    public LineRendererPortalHelper.SegmentManager segmentManager;

    public class SegmentManager
    {
        public List<LineRenderer> renderers;
    }
}

public class MovingPlatform : MonoBehaviour
{
    public AudioSource aud;
    public int currentPoint;
    public Vector3 currentPosition;
    public bool forward;
    public bool infoSet;
    public float moveDelay;
    public AudioClip moveSound;
    public bool moving;
    public bool onFirstMove;
    public Vector3 originalPosition;
    public bool quickStartCurrentMove;
    public object[] relativePoints;
    public float speed;
    public Vector3 targetPosition;
    public bool useRigidbody;
    public bool waiting;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveFastTo(int newPoint)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveToCurrentPoint()
    {
    }

    public void SetInfo()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkipWait()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartMoving()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopMoving()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportToPoint(int newPoint)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NextPoint()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetPosition()
    {
    }
}

public class ObjectActivateInSequence : MonoBehaviour
{
    public float delay;
    public GameObject[] objectsToActivate;
}

public class ObjectActivationCheck : MonoBehaviour
{
    public bool readyToActivate;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateChange(bool p0)
    {
    }
}

public class ObjectActivator : MonoBehaviour
{
    public bool activateOnDisable;
    public bool activated;
    public bool activating;
    public bool canUseEvents;
    public float delay;
    public bool disableOnExit;
    public bool dontActivateOnEnable;
    public UltrakillEvent events;
    public bool forEnemies;
    public List<Collider> ignoreColliders;
    public bool notIfEnemiesDisabled;
    public ObjectActivationCheck obac;
    public bool onAwake;
    public bool oneTime;
    public bool onlyIfPlayerIsAlive;
    public int playerIn;
    public bool reactivateOnEnable;

    public void ActivateDelayed(object p0)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deactivate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerExit()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate(bool ignoreDisabled = false)
    {
    }

    public bool playerDead
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return default; }
    }
}

public class OnCameraVisible : MonoBehaviour
{
    public UltrakillEvent onVisible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

public class OutdoorsChecker : MonoBehaviour
{
}

public class PortalAwareLight : MonoBehaviour
{
}

public class PortalAwareRendererClone : MonoBehaviour
{
}

public class PortalFlipper : MonoBehaviour
{
    public bool invert;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInvert(bool p0)
    {
    }
}

public static class PortalUtils
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddForcePortalAware(Rigidbody rb, Vector3 force, ForceMode mode)
    {
        rb.AddForce(force, mode);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddForceAtPositionPortalAware(Rigidbody rb, Vector3 force, Vector3 position, ForceMode mode)
    {
        rb.AddForceAtPosition(force, position, mode);
    }
}

public class PuzzleController : MonoBehaviour
{
    public List<TileColor> activatedColors;
    public List<PuzzlePanel> activatedPanels;
    public int checkForHold;
    public List<PuzzlePanel> panels;
    public bool puzzleInProgress;
    public bool solved;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clicked(PuzzlePanel other)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hovered(PuzzlePanel other)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Unclicked()
    {
    }
}

public class PuzzlePanel : MonoBehaviour
{
    public Image img;

    public void Activate(TileColor p0)
    {
    }

    public GameObject pl;

    public void DeActivate()
    {
    }
}

public class Readable : MonoBehaviour
{
    public void PutDown()
    {
    }
}

public class ReadableFlipper : MonoBehaviour
{
    public void PutDown()
    {
    }
}

public class ScaleNFade : MonoBehaviour
{
    public Renderer rend;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}

public class SecretCode : MonoBehaviour
{
    public string code;
    public int currentPoint;
    public UltrakillEvent onSuccess;
    public bool revertEventOnFailure;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Input(char entry)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reset()
    {
    }
}

public class SecretMissionPanel : MonoBehaviour
{
    public Image img;
    public int missionNumber;
    public Sprite origSprite;
}

public class SecretMissionPit : MonoBehaviour
{
    public bool done;
    public bool halfUnlock;
    public int missionNumber;
    public bool primeMission;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
    }
}

public class SpaceSkybox : MonoBehaviour
{
}

public class StainVoxelManager : MonoBehaviour
{
}

public enum SwitchLockType
{
    Unassigned = 0,
}

public class TeleportFinalPit : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
    }
}

public class TeleportObject : MonoBehaviour
{
}

public class TeleportPlayer : MonoBehaviour
{
    public bool affectPosition;
    public bool includeOffsetFromCollider;
    public bool notRelative;
    public Vector3 objectivePosition;
    public Vector3 relativePosition;
    public bool relativeToCollider;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PerformTheTeleport(Transform target)
    {
    }
}

public class TerribleTasteBook : MonoBehaviour
{
    public Coroutine crt;
    public TerribleTasteBook otherSideBook;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateBookShelf()
    {
    }
}

public enum TileColor
{
}

public class TrainTrackPoint : MonoBehaviour
{
}

public class TramControl : MonoBehaviour
{
    public int currentSpeedStep;
    public int maxPlayerDistance;
    public Tram targetTram;
    public float zapAmount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpeedDown(int amount)
    {
        return default;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpeedUp(int amount)
    {
        return default;
    }

    public void UpdateSpeedIndicators()
    {
    }

    public void UpdateZapEffects()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Zap()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpeedUp()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpeedDown()
    {
    }
}

public class TramPath
{
    public TramPath(TrainTrackPoint p0, TrainTrackPoint p1)
    {
    }

    public float DistanceTotal;
    public float distanceTravelled;
    public TrainTrackPoint end;
    public TrainTrackPoint start;
}

public class UltrakillEvent
{
    public UnityEvent onActivate;
    public UnityEvent onDisActivate;
    public GameObject[] toActivateObjects;
    public GameObject[] toDisActivateObjects;

    public void Revert()
    {
    }

    public void Invoke(string name = "")
    {
    }
}

public class Water : MonoBehaviour
{
    public bool isPlayerUnderWater;
}

public enum ItemType
{
}
