/*
 * Runs a host-authoritative multiplayer session over a peer-to-peer transport and keeps a
 * per-player table of position, vitals, weapon and appearance snapshots. Transport callbacks do no
 * work themselves: they push closures onto a bounded queue, and Update drains that queue on the
 * caller's thread, so packet handling, peer bookkeeping and events all run inside Update. Each
 * Update also records the local player's state as a snapshot; the snapshot pump stamps it with a
 * tick and sends it. The host checks each client snapshot for movement, vitals and weapon
 * inventory, then rebroadcasts it. A client compares the host's copy of its own snapshot with the
 * position it predicted for that tick. Both start methods call Stop first, and Stop resets every
 * piece of session state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Steamworks;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class NetworkService : IDisposable
    {
        /// <summary>
        /// Guards the outgoing message sequence counter that NextSequence hands out for every
        /// framed message.
        /// </summary>
        private readonly object sequenceLock = new();
        /// <summary>
        /// Guards the per-window counters and byte totals, which are written by CountSent,
        /// CountReceived and the pump and are reset by UpdateDiagnostics.
        /// </summary>
        private readonly object diagnosticsLock = new();
        /// <summary>
        /// Deferred transport callbacks. The transport event handlers fill this queue and
        /// DrainPendingNetworkEvents empties it. Any access goes through pendingNetworkEventsLock.
        /// </summary>
        private readonly Queue<PendingNetworkEvent> pendingNetworkEvents = new();
        private readonly object pendingNetworkEventsLock = new();
        /// <summary>
        /// Serves two purposes: it caps the queue for events enqueued with dropWhenBacklogged, and
        /// it caps how many events one drain call runs.
        /// </summary>
        private const int UnreliableBacklogLimit = 512;
        /// <summary>
        /// Hard caps on the event queue: 4096 entries, and 8,388,608 bytes of packet payload
        /// waiting to be processed. When a packet would exceed either cap, the receive handler
        /// disconnects its sender.
        /// </summary>
        private const int MaximumPendingNetworkEvents = 4096;
        private const int MaximumPendingNetworkBytes = 1024 * 1024 * 8;
        /// <summary>
        /// Sum of PayloadBytes over the queued events. It rises on enqueue, falls on dequeue and
        /// returns to zero in Stop.
        /// </summary>
        private int pendingNetworkBytes;
        /// <summary>
        /// Serializes pump runs against scene-barrier changes, prediction resets, world-epoch
        /// changes and Stop, so a pump run never sees those resets half done.
        /// </summary>
        private readonly object snapshotPumpLock = new();
        private readonly object predictionLock = new();
        /// <summary>
        /// Most recent local snapshot built by Update, handed to the pump through Interlocked. Null
        /// means there is nothing to send; barrier changes, epoch changes, prediction resets and
        /// Stop clear it.
        /// </summary>
        private volatile PlayerSnapshot latestLocalSnapshot;
        /// <summary>
        /// While true, local snapshots are still built and sent, and the host still accepts client
        /// snapshots, even though scene sync is not ready.
        /// </summary>
        private volatile bool localSnapshotsDuringBarrier;
        private System.Threading.Timer snapshotPumpTimer;
        private bool snapshotPumpEnabled;
        /// <summary>
        /// Stopwatch timestamp of the previous pump run; the pump uses it to measure elapsed time
        /// for the two-second ping heartbeat.
        /// </summary>
        private long snapshotPumpLastTimestamp;
        private double snapshotPumpHeartbeatElapsed;
        /// <summary>
        /// Host-side map from a connected peer to the player id it was given. Keys compare by
        /// SteamPeerId, so any TransportPeer object for the same connection finds the entry.
        /// </summary>
        private readonly Dictionary<NetworkService.TransportPeer, uint> playerIds = new();
        /// <summary>
        /// Peers that connected but have not yet sent Hello, mapped to the network time they
        /// connected. RemoveExpiredPlayerHandshakes drops them after PlayerHandshakeTimeoutSeconds.
        /// </summary>
        private readonly Dictionary<NetworkService.TransportPeer, float> pendingPlayerHandshakes = new();
        private readonly Dictionary<uint, string> playerNames = new();
        /// <summary>
        /// Session token for each player whose Hello was accepted. An entry here also marks the
        /// handshake as done, so a repeated Hello from that player is ignored.
        /// </summary>
        private readonly Dictionary<uint, string> sessionTokenByPlayer = new();
        /// <summary>
        /// Current snapshot for every known player, the local one included, exposed read-only
        /// through Players.
        /// </summary>
        private readonly Dictionary<uint, PlayerSnapshot> players = new();
        /// <summary>
        /// Host-side ring of the newest 16 cloned snapshots per player, searched by
        /// TryGetPlayerSnapshotAtTick.
        /// </summary>
        private readonly Dictionary<uint, List<PlayerSnapshot>> playerSnapshotHistory = new();
        private const float PlayerHandshakeTimeoutSeconds = 12f;
        /// <summary>
        /// Weapon inventory bits the host has granted but that the player's accepted mask does not
        /// hold yet. ApplyWeaponInventoryAuthority merges these bits and then removes them.
        /// </summary>
        private readonly Dictionary<uint, ulong> authorizedWeaponUnlocks = new();
        /// <summary>
        /// Players whose weapon inventory the host now owns. For them, a client report can add only
        /// bits the host has granted.
        /// </summary>
        private readonly HashSet<uint> authoritativeWeaponInventoryInitialized = new();
        /// <summary>
        /// Players whose health and dead flag the host now owns. For them, incoming snapshots keep
        /// the host's values.
        /// </summary>
        private readonly HashSet<uint> authoritativeVitalsInitialized = new();
        /// <summary>
        /// Last accepted snapshot tick per player. ObserveSnapshot uses it to reject out-of-order
        /// ticks and to count the gaps as lost.
        /// </summary>
        private readonly Dictionary<uint, uint> lastSnapshotTickByPlayer = new();
        /// <summary>
        /// Network time at which each player's last snapshot was accepted. It is the baseline for
        /// the speed check in ApplyMovementAuthority; with no entry, the check is skipped.
        /// </summary>
        private readonly Dictionary<uint, float> lastAcceptedMovementAt = new();
        /// <summary>
        /// Network time until which a player's movement is exempt from the speed check. It is set
        /// after a revive or an authorized traversal.
        /// </summary>
        private readonly Dictionary<uint, float> respawnMovementGraceUntil = new();
        /// <summary>
        /// Client-side positions it sent, keyed by tick, that the host has not yet echoed.
        /// RecordLocalPrediction limits the size, and reconciliation removes acknowledged ticks.
        /// </summary>
        private readonly Dictionary<uint, Vector3> predictedLocalPositionsByTick = new();
        /// <summary>
        /// Client-side newest lifecycle update per player. It is applied on top of every later
        /// snapshot for that player.
        /// </summary>
        private readonly Dictionary<uint, PlayerLifecycleUpdate> latestLifecycleByPlayer = new();
        /// <summary>
        /// Host-side tick used in the last lifecycle broadcast per player. BroadcastPlayerLifecycle
        /// keeps successive event ticks strictly increasing.
        /// </summary>
        private readonly Dictionary<uint, uint> lifecycleEventTickByPlayer = new();
        /// <summary>
        /// Reusable scratch list, so that clearing players does not allocate on each disconnect.
        /// </summary>
        private readonly List<uint> disconnectedRemotePlayerIds = new(4);
        private readonly List<TransportPeer> expiredHandshakePeers = new(4);
        /// <summary>
        /// Reconnect reservations keyed by session token. A Hello whose token matches one takes
        /// over the reserved player id and snapshot.
        /// </summary>
        private readonly ReconnectReservationStore reconnectReservations = new ReconnectReservationStore();
        private readonly List<uint> expiredReconnectPlayerIds = new(4);
        private readonly SnapshotFreshnessTracker snapshotFreshness = new SnapshotFreshnessTracker();
        /// <summary>
        /// Last ping seen for each peer. It feeds the jitter estimate and the host's average in
        /// PingMilliseconds.
        /// </summary>
        private readonly Dictionary<TransportPeer, int> lastLatencyByPeer = new();
        /// <summary>
        /// Rolling window of 128 latency samples, the source of Rtt95Milliseconds.
        /// </summary>
        private readonly LatencyWindow latencyWindow = new(128);
        /// <summary>
        /// Preallocated scratch lists for the prediction code, which collects keys here before
        /// removing or editing entries in predictedLocalPositionsByTick.
        /// </summary>
        private readonly List<uint> stalePredictionTicks = new(192);
        private readonly List<uint> correctionPredictionTicks = new(192);
        private readonly List<uint> acknowledgedPredictionTicks = new(192);
        private IOnlineTransport steamTransport;
        /// <summary>
        /// Transport connection id to one cached TransportPeer. Every callback for a connection
        /// therefore gets the same object, which the client's ReferenceEquals check against
        /// hostPeer depends on.
        /// </summary>
        private readonly Dictionary<int, TransportPeer> steamPeerMap = new();
        private readonly List<DiscoveredLobby> discoveredLobbies = new();

        /// <summary>
        /// On a client, the peer for the host; it is null until the transport reports a connection.
        /// On a host it stays null.
        /// </summary>
        private volatile TransportPeer hostPeer;
        private bool steamTransportActive;
        /// <summary>
        /// Tokens of players kicked in this session. A later Hello carrying one of them is kicked
        /// again. Stop clears the set.
        /// </summary>
        private readonly HashSet<string> kickedSessionTokens = new();
        /// <summary>
        /// Peers that were sent Kicked, mapped to the network time at which Update disconnects
        /// them: 0.5 s after the kick.
        /// </summary>
        private readonly Dictionary<TransportPeer, float> pendingKicks = new();
        /// <summary>
        /// Player limit including the host. The host start method clamps it to 2 through 4; a
        /// client takes it from Welcome.
        /// </summary>
        private int maxPlayers = 4;
        /// <summary>
        /// The host is always id 1, so remote ids start at 2. The counter only increments, so ids
        /// are not reused within a session.
        /// </summary>
        private uint nextPlayerId = 2;
        private string localPlayerName = "Player";
        private string connectionKey = DefaultConnectionKey;
        private volatile bool isHost;
        private bool isDiscovering;
        private uint sequence;
        private uint localPlayerId = 1;
        private Quaternion currentRotation = Quaternion.identity;
        private byte currentWeaponSlot = 1;
        private string currentWeaponName = string.Empty;
        /// <summary>
        /// Health from the last Update, clamped there to 0 through 200.
        /// </summary>
        private ushort currentHealth = 100;
        private Quaternion currentViewRotation = Quaternion.identity;
        /// <summary>
        /// Tick of the last snapshot the pump sent; 0 means none yet. When the counter wraps, the
        /// pump skips 0.
        /// </summary>
        private volatile uint snapshotTick;
        /// <summary>
        /// When false, scene loading is in progress: unless the barrier override is on, no local
        /// snapshot is built or sent, and the host drops client snapshots.
        /// </summary>
        private volatile bool sceneSnapshotSyncReady = true;
        /// <summary>
        /// Seconds gathered toward the next one-second diagnostics window.
        /// </summary>
        private float diagnosticsAccumulator;
        /// <summary>
        /// Session clock, advanced only by Update's deltaTime. Every timeout, grace period and
        /// freshness check in this class measures against it.
        /// </summary>
        private float networkTimeSeconds;
        private long sentBytesWindow;
        private long receivedBytesWindow;
        private long sentPacketsWindow;
        private long receivedPacketsWindow;
        private long sentSnapshotsWindow;
        private long receivedSnapshotsWindow;
        /// <summary>
        /// Snapshot ticks skipped in the sequences received so far. Together with observedSnapshots
        /// it yields PacketLossPercent.
        /// </summary>
        private long lostSnapshots;
        private long observedSnapshots;
        /// <summary>
        /// Exponentially weighted average of the change between consecutive ping readings, in
        /// milliseconds.
        /// </summary>
        private float jitterEwma;
        /// <summary>
        /// 64-hex-character random token created for each client join and sent in Hello. The host
        /// keys kicks and reconnect reservations on it.
        /// </summary>
        private string clientSessionToken;
        private bool requiresPassword;
        private uint currentPrimaryColor = PlayerAppearanceColor.DefaultPrimary;
        private uint currentSecondaryColor = PlayerAppearanceColor.DefaultSecondary;
        private uint currentLightColor = PlayerAppearanceColor.DefaultLight;
        private byte currentGlowIntensity = PlayerAppearanceColor.DefaultGlow;
        private bool reconnectEnabled;
        /// <summary>
        /// Set once this client has received Welcome. Reconnect scheduling and IsReconnecting
        /// depend on it, and CanRetryConnection requires it to be unset.
        /// </summary>
        private bool clientEverWelcomed;
        /// <summary>
        /// True from the client start until the transport reports a connection or a disconnect.
        /// </summary>
        private bool connectAttemptPending;
        private int reconnectAttempts;
        private float reconnectDelayTimer;
        private Vector3 currentPosition;
        private Vector3 currentVelocity;
        private byte currentMovementFlags;
        private byte currentWeaponVariation;
        private ulong currentWeaponInventoryMask;
        /// <summary>
        /// Stamped on every outgoing frame. Incoming messages pass through WorldEpochPolicy.Accept
        /// against this value before any handling.
        /// </summary>
        private ushort worldEpoch;

        /// <summary>
        /// Largest client reconciliation offset that is reported. Larger gaps between the host's
        /// copy and the prediction raise no LocalPositionReconciled event.
        /// </summary>
        internal const float MaximumLocalPositionCorrection = 8f;
        /// <summary>
        /// Speed limit for the host's movement check. With the 0.5 tolerance, the allowed step is
        /// 0.5 + 260 × interval: about 4.83 at 1/60 s and 65.5 at the 0.25 s cap.
        /// </summary>
        internal const float MaximumPlayerMovementSpeed = 260f;
        private const float PlayerMovementPositionTolerance = 0.5f;
        private const float ReconnectReservationSeconds = 30f;
        /// <summary>
        /// Embeds the protocol version, so builds with different versions produce different keys.
        /// BuildConnectionKey also salts the password with it.
        /// </summary>
        internal static string DefaultConnectionKey => "BLOODLINK-" + "PROTOCOL-" + NetworkMessage.CurrentProtocolVersion;

        public bool IsSteamSession { get; private set; }
        public bool IsSteamTransportReady => IsSteamSession && steamTransport != null;

        public bool IsRunning { get; private set; }
        public bool IsDiscovering => IsRunning && isDiscovering;
        public bool IsHost => IsRunning && isHost;
        public bool IsConnected { get; private set; }
        /// <summary>
        /// True for a client that had been welcomed, has reconnects enabled and is currently not
        /// connected.
        /// </summary>
        public bool IsReconnecting => !isHost && reconnectEnabled && clientEverWelcomed && !IsConnected;
        /// <summary>
        /// True only for a client that never received Welcome, has no attempt in flight and has no
        /// host peer, so a fresh attempt cannot overlap a live one.
        /// </summary>
        public bool CanRetryConnection => IsRunning && !isHost && !isDiscovering && !IsConnected &&
            !clientEverWelcomed && !connectAttemptPending && hostPeer == null;
        public int ReconnectAttempts => reconnectAttempts;
        public float NetworkTimeSeconds => networkTimeSeconds;
        public uint LocalPlayerId => localPlayerId;
        public int ListenPort { get; private set; }
        public int PlayerLimit => maxPlayers;
        public string LastError { get; private set; }
        public int PingMilliseconds {
            get {
                // A client reports its ping to the host. The host reports the integer average of
                // the last ping per peer; for example, 40 and 61 give 101 / 2 = 50.
                if (hostPeer != null) return hostPeer.Ping;
                if (!isHost || lastLatencyByPeer.Count == 0) return 0;
                int total = 0;
                foreach (int peerPing in lastLatencyByPeer.Values) total += peerPing;
                return total / lastLatencyByPeer.Count;
            }
        }
        int ConnectedPeerCount => steamTransport == null ? 0 : steamTransport.PeerCount;

        public int Rtt95Milliseconds => latencyWindow.Percentile95;

        public float JitterMilliseconds => jitterEwma;
        /// <summary>
        /// Share of expected snapshot ticks that never arrived. For example, 95 observed and 5 lost
        /// give 5%. It is 0 before any snapshot arrives.
        /// </summary>
        public float PacketLossPercent =>
            observedSnapshots + lostSnapshots == 0 ? 0 :
            100f * lostSnapshots / (observedSnapshots + lostSnapshots);

        public float SnapshotSendRate { get; private set; }
        public float SnapshotReceiveRate { get; private set; }
        public float PacketSendRate { get; private set; }
        public float PacketReceiveRate { get; private set; }
        public float SentBytesPerSecond { get; private set; }
        public float ReceivedBytesPerSecond { get; private set; }
        public long TotalBytesSent { get; private set; }
        public long TotalBytesReceived { get; private set; }
        public ushort MaximumPlayerHealth { get; set; } = 100;
        public ushort LocalHealth => currentHealth;
        public byte CurrentWeaponSlot => currentWeaponSlot;
        public byte CurrentWeaponVariation => currentWeaponVariation;
        public void SetLocalAppearance(uint primaryColor, uint secondaryColor, uint lightColor, byte glowIntensity)
        { currentPrimaryColor = primaryColor & 0xFFFFFF; currentSecondaryColor = secondaryColor & 0xFFFFFF; currentLightColor = lightColor & 0xFFFFFF; currentGlowIntensity = glowIntensity; }
        public string LobbyName { get; set; } = "Bloodlink Room";
        public string LobbyMapName { get; set; } = "";
        public bool IsPublic { get; set; } = true;
        public IReadOnlyList<DiscoveredLobby> DiscoveredLobbies => discoveredLobbies;
        public event Action<PlayerSnapshot> PlayerJoined;
        public event Action<uint> PlayerLeft;
        public event Action<PlayerLifecycleUpdate> PlayerLifecycleChanged;
        public event Action<PlayerSnapshot, Vector3> LocalPositionReconciled;
        public IReadOnlyDictionary<uint, PlayerSnapshot> Players => players;
        public uint LocalSnapshotTick => snapshotTick;
        /// <summary>
        /// Delegates to the freshness tracker with the current network time, so snapshot age is
        /// measured on the session clock.
        /// </summary>
        public bool HasFreshPlayerSnapshot(uint playerId, float maximumAgeSeconds = 1f) =>
            snapshotFreshness.IsFresh(playerId, networkTimeSeconds, maximumAgeSeconds);
        public void AuthorizeWeaponUnlock(uint playerId, byte slot, byte variation)
        {
            // Only the host grants unlocks. Slot must be 1 through WeaponInventoryPolicy.Slots and
            // variation below VariationsPerSlot; anything else is ignored. Grants accumulate until
            // ApplyWeaponInventoryAuthority consumes them.
            if (!isHost || playerId == 0 || slot == 0 || slot > WeaponInventoryPolicy.Slots || variation >= WeaponInventoryPolicy.VariationsPerSlot) return;
            authorizedWeaponUnlocks.TryGetValue(playerId, out ulong mask);
            authorizedWeaponUnlocks[playerId] = WeaponInventoryPolicy.Add(mask, slot, variation);
        }
        public bool TryGetPlayerSnapshotAtTick(uint playerId, uint tick, out PlayerSnapshot snapshot) =>
            TryGetPlayerSnapshotAtTick(playerId, tick, 4, out snapshot);
        public bool TryGetPlayerSnapshotAtTick(uint playerId, uint tick, int maximumTickDistance,
            out PlayerSnapshot snapshot)
        {
            // Picks the history entry closest to the requested tick. Distance is taken through an
            // unchecked int cast, so it spans a wrap: requesting tick 2 finds candidate
            // uint.MaxValue at distance 3. On a tie the earlier entry wins; requesting 13 from
            // ticks 10, 12 and 14 returns 12.
            snapshot = null;
            if (maximumTickDistance < 0) return false;
            if (!playerSnapshotHistory.TryGetValue(playerId, out List<PlayerSnapshot> history) || history.Count == 0)
                return false;
            int bestDistance = int.MaxValue;
            foreach (PlayerSnapshot candidate in history)
            {
                int distance = Math.Abs(unchecked((int)(tick - candidate.Tick)));
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                snapshot = candidate;
            }
            if (bestDistance > maximumTickDistance) { snapshot = null; return false; }
            // Hands out a clone, so callers cannot alter the stored history.
            snapshot = snapshot.Clone();
            return true;
        }
        public float EstimateOneWayLatencySeconds(uint playerId)
        {
            // Host only. It takes half the peer's ping as the one-way estimate in seconds (120 ms
            // gives 0.06 s), capped at 0.25 s. An unknown player gives 0.
            if (!isHost || playerId == 0) return 0f;
            foreach (KeyValuePair<TransportPeer, uint> entry in playerIds)
                if (entry.Value == playerId)
                    return Mathf.Clamp(entry.Key.Ping * 0.0005f, 0f, 0.25f);
            return 0f;
        }
        public ulong SteamUserId(uint playerId)
        {
            // The local player maps to the signed-in Steam id. Remote players are looked up
            // through their peer on the transport, and the result is 0 when no peer or transport
            // is found.
            if (playerId == LocalPlayerId) return SteamClient.SteamId.Value;
            foreach (KeyValuePair<TransportPeer, uint> entry in playerIds)
                if (entry.Value == playerId)
                    return (steamTransport as SteamTransport)?.UserId(entry.Key.SteamPeerId) ?? 0UL;
            return 0UL;
        }
        public bool SceneSnapshotSyncReady => sceneSnapshotSyncReady;
        public event Action<string> StatusChanged;
        public event Action<uint, MessageType, byte[]> MessageReceived;

        public async Task StartSteamHostAsync(SteamRuntime runtime, SteamLobbyService lobby, int playerLimit,
            string playerName, string roomPassword, bool visible)
        {
            // Calling Stop first starts the host from a clean state. After each await the method
            // checks that Stop has not run in the meantime; if it has, it abandons the start with
            // OperationCanceledException.
            Stop();
            LastError = null;
            // Clamps the requested limit to 2 through 4; for example, 8 becomes 4 and 1 becomes 2.
            maxPlayers = Math.Max(2, Math.Min(4, playerLimit));
            localPlayerName = SanitizeName(playerName, "Host");
            connectionKey = BuildConnectionKey(roomPassword);
            requiresPassword = !string.IsNullOrEmpty(roomPassword);
            isHost = true;
            IsSteamSession = true;
            steamTransportActive = true;
            localPlayerId = 1;
            IsPublic = visible;
            ListenPort = 0;
            players[localPlayerId] = new PlayerSnapshot { PlayerId = localPlayerId, PlayerName = localPlayerName };
            IsRunning = true;
            IsConnected = false;
            SetStatus("Preparing P2P connection...");
            try
            {
                await runtime.Await(runtime.SignInAsync(playerName), "sign in");
                if (!IsRunning || !IsSteamSession) throw new OperationCanceledException();
                await runtime.Await(lobby.CreateAsync(LobbyName, playerName, LobbyMapName,
                    maxPlayers, visible, requiresPassword), "create room");
                if (!IsRunning || !IsSteamSession) { lobby.Close(); throw new OperationCanceledException(); }
                steamTransport = new SteamTransport(runtime, lobby, true, connectionKey);
                AttachSteamEvents(steamTransport);
                // The host counts as connected as soon as its transport exists. A client becomes
                // connected only when Welcome arrives.
                IsConnected = true;
                StartSnapshotPump();
                SetStatus("Hosting P2P room. Players can join from the room list.");
            }
            catch
            {
                if (IsSteamSession) Stop();
                lobby.Close();
                throw;
            }
        }

        public async Task StartSteamClientAsync(SteamRuntime runtime, SteamLobbyService lobby, string lobbyId,
            string playerName, string roomPassword)
        {
            // Same shape as the host start, but with no player slot yet. The host assigns the id
            // in Welcome after this client's Hello.
            Stop();
            LastError = null;
            localPlayerName = SanitizeName(playerName, "Player");
            // A new token for every join attempt; the host uses it to recognize a reconnect or a
            // kick.
            clientSessionToken = CreateSessionToken();
            connectionKey = BuildConnectionKey(roomPassword);
            requiresPassword = !string.IsNullOrEmpty(roomPassword);
            reconnectEnabled = false;
            isHost = false;
            IsSteamSession = true;
            steamTransportActive = true;
            ListenPort = 0;
            connectAttemptPending = true;
            IsRunning = true;
            SetStatus("Joining P2P room...");
            try
            {
                await runtime.Await(runtime.SignInAsync(playerName), "sign in");
                if (!IsRunning || !IsSteamSession) throw new OperationCanceledException();
                await runtime.Await(lobby.JoinAsync(lobbyId), "join room");
                if (!IsRunning || !IsSteamSession) { lobby.Close(); throw new OperationCanceledException(); }
                steamTransport = new SteamTransport(runtime, lobby, false, connectionKey);
                AttachSteamEvents(steamTransport);
                StartSnapshotPump();
            }
            catch
            {
                if (IsSteamSession) Stop();
                lobby.Close();
                throw;
            }
        }

        /// <summary>
        /// Transport handlers only queue work, so every state change happens later inside Update's
        /// drain.
        /// </summary>
        void AttachSteamEvents(IOnlineTransport transport)
        {
            transport.PeerConnected += id =>
            {
                // The peer object is fetched or created right away, so it is cached in
                // steamPeerMap before the queued callback runs.
                TransportPeer peer = GetSteamPeer(id);
                EnqueueNetworkEvent(() => HandlePeerConnected(peer));
            };
            transport.PeerDisconnected += id => EnqueueNetworkEvent(() =>
                HandlePeerDisconnected(GetSteamPeer(id), "Steam connection closed."));
            transport.PacketReceived += (id, packet) =>
            {
                // Packets from ids never announced as connected are dropped. If the queue refuses
                // a packet because a count or byte cap is reached, the sending connection is
                // closed.
                if (!steamPeerMap.TryGetValue(id, out TransportPeer peer)) return;
                if (!EnqueueNetworkEvent(() => { CountReceived(packet.Length); Process(peer, packet); },
                    payloadBytes: packet.Length))
                    transport.Disconnect(id);
            };
        }

        TransportPeer GetSteamPeer(int id)
        {
            // Creates the peer once per connection id and caches it. The ping and disconnect
            // delegates read steamTransport when called, so after Stop they return 0 or do
            // nothing.
            if (!steamPeerMap.TryGetValue(id, out TransportPeer peer))
            {
                peer = new TransportPeer
                {
                    SteamPeerId = id,
                    Address = "Steam player " + id,
                    ReadPing = () => (steamTransport as SteamTransport)?.Ping(id) ?? 0,
                    DisconnectAction = () => { if (steamTransport != null) steamTransport.Disconnect(id); }
                };
                steamPeerMap[id] = peer;
            }
            return peer;
        }

        public void Update(float deltaTime, Vector3 localPosition, Quaternion localRotation, Vector3 localVelocity)
        {
            // Convenience overload: movement flags 0, weapon slot 1, variation 0, health 100.
            Update(deltaTime, localPosition, localRotation, localVelocity, 0, 1, 0);
        }

        public void Update(float deltaTime, Vector3 localPosition, Quaternion localRotation,
            Vector3 localVelocity, byte movementFlags, byte weaponSlot, byte weaponVariation, int health = 100)
        {
            // Uses the body rotation as the view rotation.
            Update(deltaTime, localPosition, localRotation, localVelocity, movementFlags, weaponSlot,
                weaponVariation, health, localRotation);
        }

        public void Update(float deltaTime, Vector3 localPosition, Quaternion localRotation,
            Vector3 localVelocity, byte movementFlags, byte weaponSlot, byte weaponVariation, int health,
            Quaternion viewRotation, string weaponName = null, ulong weaponInventoryMask = 0UL,
            bool hasLocalPlayer = true, int animatorStateHash = 0, float animatorNormalizedTime = 0f,
            bool weaponAlternate = false)
        {
            // Each frame runs in order: poll the transport, run the queued network events, sample
            // pings, advance the clock, pump a snapshot, do host housekeeping, then record and
            // publish the local state.
            if (!IsRunning || steamTransport == null) return;
            try
            {
                if (steamTransportActive) steamTransport?.Update();
            }
            catch (Exception ex)
            {
                // A polling failure stops a Steam session. The message is saved and restored after
                // Stop, so a dispose failure during Stop cannot overwrite it.
                LastError = "Network event polling failed: " + ex.Message;
                if (IsSteamSession)
                {
                    string message = LastError;
                    Stop();
                    LastError = message;
                    SetStatus(message);
                    return;
                }
            }

            // Queued packets and connection changes run before the local snapshot is built, so the
            // host-owned vitals merged below are current.
            DrainPendingNetworkEvents();
            foreach (TransportPeer peer in steamPeerMap.Values)
                HandleNetworkLatencyUpdate(peer, peer.Ping);
            // A negative deltaTime is ignored, so the session clock never goes backward.
            networkTimeSeconds += Math.Max(0f, deltaTime);
            // With no timer set, the pump runs once per Update, and StartSnapshotPump leaves the
            // timer unset.
            if (steamTransportActive && snapshotPumpTimer == null) PumpNetworkSnapshots(null);
            if (isHost)
            {
                // Iterates a copy because due entries are removed inside the loop.
                foreach (KeyValuePair<TransportPeer, float> pendingKick in pendingKicks.ToArray())
                    if (networkTimeSeconds >= pendingKick.Value)
                    {
                        pendingKicks.Remove(pendingKick.Key);
                        pendingKick.Key.Disconnect();
                    }
                RemoveExpiredReconnectReservations();
                RemoveExpiredPlayerHandshakes();
            }
            currentPosition = localPosition; currentRotation = localRotation;
            currentVelocity = localVelocity; currentMovementFlags = movementFlags;
            currentWeaponSlot = weaponSlot; currentWeaponVariation = weaponVariation;
            currentWeaponName = weaponName ?? string.Empty;
            currentWeaponInventoryMask = weaponInventoryMask;
            // For example, -5 becomes 0 and 250 becomes 200.
            currentHealth = (ushort)Math.Max(0, Math.Min(200, health));
            currentViewRotation = viewRotation;
            // The tick here is the last sent tick, or 1 before any send. The pump overwrites it
            // with the next tick on a clone.
            var local = new PlayerSnapshot
            {
                PlayerId = localPlayerId,
                PlayerName = localPlayerName,
                Position = currentPosition,
                Rotation = currentRotation,
                ViewRotation = currentViewRotation,
                Velocity = currentVelocity,
                MovementFlags = currentMovementFlags,
                WeaponSlot = currentWeaponSlot,
                WeaponVariation = currentWeaponVariation,
                WeaponAlternate = weaponAlternate,
                WeaponName = currentWeaponName,
                WeaponInventoryMask = currentWeaponInventoryMask,
                Health = currentHealth,
                Tick = snapshotTick == 0 ? 1U : snapshotTick,
                PrimaryColor = currentPrimaryColor, SecondaryColor = currentSecondaryColor,
                LightColor = currentLightColor, GlowIntensity = currentGlowIntensity,
                AnimatorStateHash = animatorStateHash,
                AnimatorNormalizedTime = Mathf.Clamp(animatorNormalizedTime, 0f, 0.9999f)
            };

            // With no local player, or during a scene barrier without the override, nothing new is
            // published. Diagnostics still advance.
            if (!hasLocalPlayer || (!sceneSnapshotSyncReady && !localSnapshotsDuringBarrier))
            {
                UpdateDiagnostics(deltaTime);
                return;
            }
            // The host owns its own vitals. A client replaces its reported health and dead flag
            // with the values the host last sent, so the local game cannot override a death or
            // damage.
            if (isHost) authoritativeVitalsInitialized.Add(localPlayerId);
            else if (!isHost && sceneSnapshotSyncReady && players.TryGetValue(localPlayerId, out PlayerSnapshot authoritativeLocal))
            {
                local.Health = authoritativeLocal.Health;
                local.MovementFlags = (byte)((local.MovementFlags & ~PlayerMovementFlags.Dead) | (authoritativeLocal.MovementFlags & PlayerMovementFlags.Dead));
            }
            // Only the host compares with the previous local entry; a health or death change is
            // then pushed to clients as a lifecycle message.
            bool lifecycleChanged = isHost &&
                players.TryGetValue(localPlayerId, out PlayerSnapshot previousLocal) &&
                HasLifecycleChange(previousLocal, local);
            players[localPlayerId] = local;
            if (lifecycleChanged) BroadcastPlayerLifecycle(local);
            // The same object is stored in players and published to the pump; the pump clones it
            // before changing the tick.
            Interlocked.Exchange(ref latestLocalSnapshot, local);
            UpdateDiagnostics(deltaTime);
        }

        private void StartSnapshotPump()
        {
            // Enables pumping and restarts the heartbeat clock. Any timer is disposed and left
            // unset, so Update drives the pump.
            lock (snapshotPumpLock)
            {
                snapshotPumpEnabled = true;
                snapshotPumpHeartbeatElapsed = 0; snapshotPumpLastTimestamp = Stopwatch.GetTimestamp();
                if (snapshotPumpTimer != null) snapshotPumpTimer.Dispose();
                snapshotPumpTimer = null;
            }
        }

        private void PumpNetworkSnapshots(object state)
        {
            // Holding snapshotPumpLock for the whole run keeps barrier, epoch and stop changes
            // from interleaving with a send.
            lock (snapshotPumpLock)
            {
                if (!snapshotPumpEnabled || !IsRunning || steamTransport == null) return;
                try
                {
                    long now = Stopwatch.GetTimestamp();
                    double elapsed = (now - snapshotPumpLastTimestamp) / (double)Stopwatch.Frequency;
                    snapshotPumpLastTimestamp = now;
                    snapshotPumpHeartbeatElapsed += Math.Max(0.0, elapsed);
                    // Sends a ping every 2 s of wall time. The remainder is kept, so 2.3 s leaves
                    // 0.3 s toward the next ping. The payload is the sender's
                    // Environment.TickCount, and the receiver echoes it back as Pong.
                    if (snapshotPumpHeartbeatElapsed >= 2.0)
                    {
                        snapshotPumpHeartbeatElapsed %= 2.0;
                        byte[] pingPayload = BitConverter.GetBytes(Environment.TickCount);
                        if (isHost) BroadcastUnreliable(MessageType.Ping, pingPayload);
                        else if (IsConnected && hostPeer != null)
                            Send(hostPeer, MessageType.Ping, pingPayload, DeliveryMethod.Unreliable);
                    }
                    // Pings go out even during a scene barrier; snapshots go out only when sync is
                    // ready or the override is on.
                    if (!sceneSnapshotSyncReady && !localSnapshotsDuringBarrier) return;
                    PlayerSnapshot snapshot = Interlocked.CompareExchange(
                        ref latestLocalSnapshot, null, null);
                    if (snapshot == null) return;
                    // The clone keeps the tick change from touching the published snapshot or the
                    // players entry that shares it.
                    var localSnapshot = snapshot.Clone();
                    // One tick per pump run that has a snapshot. Zero is skipped on wrap because
                    // it means "no tick yet" elsewhere.
                    snapshotTick++;
                    if (snapshotTick == 0) snapshotTick = 1;
                    localSnapshot.Tick = snapshotTick;
                    if (isHost)
                    {
                        // A host with no peers still broadcasts, but its sent-snapshot rate counts
                        // only when someone is connected.
                        if (ConnectedPeerCount > 0) lock (diagnosticsLock) sentSnapshotsWindow++;
                        BroadcastSnapshot(localSnapshot, null);
                    }
                    else if (IsConnected && hostPeer != null)
                    {
                        // The position is recorded under its tick before sending, so the host's
                        // echo of this tick can be matched in ProcessClient.
                        RecordLocalPrediction(localSnapshot.Tick, localSnapshot.Position);
                        Send(hostPeer, MessageType.PlayerSnapshot, localSnapshot.Encode(), DeliveryMethod.Sequenced);
                        lock (diagnosticsLock) sentSnapshotsWindow++;
                    }
                }
                catch (Exception ex)
                {
                    LastError = "Snapshot network pump failed: " + ex.Message;
                }
            }
        }
        public void SetSceneSnapshotSyncReady(bool ready)
        {
            // Either direction turns off the barrier override, discards the pending local snapshot
            // and drops all predictions. Entering a barrier also clears accepted-movement times,
            // so the first snapshot after the barrier skips the speed check.
            lock (snapshotPumpLock)
            {
                sceneSnapshotSyncReady = ready;
                if (ready) localSnapshotsDuringBarrier = false;
                if (!ready)
                {
                    localSnapshotsDuringBarrier = false;
                    lastAcceptedMovementAt.Clear();
                }
                Interlocked.Exchange(ref latestLocalSnapshot, null);
                lock (predictionLock) predictedLocalPositionsByTick.Clear();
            }
        }
        public void SetLocalSnapshotsDuringBarrier(bool enabled) => localSnapshotsDuringBarrier = enabled;
        private void RecordLocalPrediction(uint tick, Vector3 position)
        {
            // Trims only once more than 180 ticks are pending, then removes those more than 120
            // ticks behind the newest, using wrap-aware subtraction. For example, at tick 300 with
            // ticks 100 through 300 pending, ticks 100 to 179 are dropped.
            lock (predictionLock)
            {
                predictedLocalPositionsByTick[tick] = position;
                if (predictedLocalPositionsByTick.Count <= 180) return;
                List<uint> staleTicks = stalePredictionTicks; staleTicks.Clear();
                foreach (uint predictedTick in predictedLocalPositionsByTick.Keys)
                    if (unchecked((int)(tick - predictedTick)) > 120) staleTicks.Add(predictedTick);
                foreach (uint predictedTick in staleTicks) predictedLocalPositionsByTick.Remove(predictedTick);
                staleTicks.Clear();
            }
        }

        public void RecordAppliedPositionCorrection(Vector3 correction)
        {
            // Shifts every pending prediction by a correction the game applied, so later echoes
            // are compared with the corrected path. Non-finite corrections are ignored. Keys are
            // copied first so the dictionary is not changed while its keys are enumerated.
            if (!IsFinite(correction)) return;
            lock (predictionLock)
            {
                List<uint> recordedTicks = correctionPredictionTicks; recordedTicks.Clear();
                recordedTicks.AddRange(predictedLocalPositionsByTick.Keys);
                foreach (uint recordedTick in recordedTicks)
                    predictedLocalPositionsByTick[recordedTick] += correction;
                recordedTicks.Clear();
            }
        }

        internal void ResetLocalPrediction()
        {
            // Drops the unsent local snapshot and all predictions under the pump lock, so a pump
            // run cannot send the stale snapshot afterward.
            lock (snapshotPumpLock)
            {
                Interlocked.Exchange(ref latestLocalSnapshot, null);
                lock (predictionLock) predictedLocalPositionsByTick.Clear();
            }
        }

        void ScheduleReconnect(string reason)
        {
            // Does nothing unless reconnect is enabled and this client was welcomed. The delay
            // comes from ReconnectBackoff for the current attempt count and is shown rounded to
            // whole seconds.
            if (!reconnectEnabled || !clientEverWelcomed) return;
            reconnectDelayTimer = ReconnectBackoff.DelaySeconds(reconnectAttempts);
            SetStatus(reason + " Retrying in " + reconnectDelayTimer.ToString("0") + " s.");
        }

        void RemoveExpiredReconnectReservations()
        {
            // Each expired reservation gives up the host-side authority records for its player id:
            // unlocks, ownership flags and lifecycle ticks.
            expiredReconnectPlayerIds.Clear();
            reconnectReservations.RemoveExpired(networkTimeSeconds, expiredReconnectPlayerIds);
            for (int i = 0; i < expiredReconnectPlayerIds.Count; i++)
            {
                uint playerId = expiredReconnectPlayerIds[i];
                authorizedWeaponUnlocks.Remove(playerId);
                authoritativeWeaponInventoryInitialized.Remove(playerId);
                authoritativeVitalsInitialized.Remove(playerId);
                latestLifecycleByPlayer.Remove(playerId);
                lifecycleEventTickByPlayer.Remove(playerId);
            }
            expiredReconnectPlayerIds.Clear();
        }

        public bool RequestReconnect() => false;

        public bool SendToHost(MessageType type, byte[] payload)
        {
            // Client only, and only while connected to a host. In Send, combat message types
            // switch to reliable unordered delivery.
            if (isHost || !IsConnected || hostPeer == null) return false;
            return Send(hostPeer, type, payload ?? Array.Empty<byte>(), DeliveryMethod.ReliableOrdered);
        }

        public bool SendUnreliableToHost(MessageType type, byte[] payload)
        {
            if (isHost || !IsConnected || hostPeer == null) return false;
            return Send(hostPeer, type, payload ?? Array.Empty<byte>(), DeliveryMethod.Unreliable);
        }

        public void SendToPlayer(uint playerId, MessageType type, byte[] payload)
        {
            // Host only. The message goes to the first peer mapped to the id; an unknown id sends
            // nothing.
            if (!isHost || steamTransport == null) return;
            foreach (KeyValuePair<TransportPeer, uint> entry in playerIds.ToArray())
                if (entry.Value == playerId)
                {
                    Send(entry.Key, type, payload ?? Array.Empty<byte>(), DeliveryMethod.ReliableOrdered);
                    return;
                }
        }

        public bool KickPlayer(uint playerId)
        {
            // The host cannot kick itself. The kicked player's token is banned for the rest of the
            // session, the peer is told Kicked, and the disconnect itself happens in Update 0.5 s
            // later.
            if (!isHost || playerId == LocalPlayerId) return false;
            foreach (KeyValuePair<TransportPeer, uint> entry in playerIds.ToArray())
                if (entry.Value == playerId)
                {
                    if (sessionTokenByPlayer.TryGetValue(playerId, out string token)) kickedSessionTokens.Add(token);
                    sessionTokenByPlayer.Remove(playerId);
                    Send(entry.Key, MessageType.Kicked, Array.Empty<byte>(), DeliveryMethod.ReliableOrdered);
                    pendingKicks[entry.Key] = networkTimeSeconds + 0.5f;
                    return true;
                }
            return false;
        }

        public void BroadcastReliable(MessageType type, byte[] payload)
        {
            // The frame is built once with one sequence number and counted once per connected
            // peer. Combat messages use reliable unordered delivery, and every other type uses
            // reliable ordered.
            if (!isHost || steamTransport == null) return;
            byte[] packet = Frame(type, payload ?? Array.Empty<byte>());
            CountSent(packet.Length, ConnectedPeerCount);
            if (steamTransportActive)
                steamTransport.SendToAll(packet, IsCombatMessage(type)
                    ? DeliveryMethod.ReliableUnordered : DeliveryMethod.ReliableOrdered);
        }

        public void BroadcastUnreliable(MessageType type, byte[] payload)
        {
            if (!isHost || steamTransport == null) return;
            byte[] packet = Frame(type, payload ?? Array.Empty<byte>());
            CountSent(packet.Length, ConnectedPeerCount);
            if (steamTransportActive) steamTransport.SendToAll(packet, DeliveryMethod.Unreliable);
        }

        private void Process(TransportPeer peer, byte[] bytes)
        {
            try
            {
                // Runs from the drained event queue. Messages from another world epoch are dropped
                // before routing. Any decode or handling exception rejects only this packet and is
                // recorded in LastError.
                NetworkMessage message = NetworkMessage.Decode(bytes);
                if (!WorldEpochPolicy.Accept(message.Type, message.WorldEpoch, worldEpoch)) return;
                if (isHost)
                {
                    ProcessHost(peer, message);
                }
                else
                {
                    ProcessClient(peer, message);
                }
            }
            catch (Exception ex)
            {
                LastError = "Rejected packet: " + ex.Message;
            }
        }

        private void ProcessHost(TransportPeer peer, NetworkMessage message)
        {
            // Only peers given an id in HandlePeerConnected are served; packets from peers removed
            // by timeout or disconnect are ignored.
            if (!playerIds.TryGetValue(peer, out uint assignedPlayerId))
            {
                return;
            }

            if (message.Type == MessageType.Hello)
            {
                // A second Hello from an already-admitted player changes nothing.
                if (sessionTokenByPlayer.ContainsKey(assignedPlayerId)) return;
                pendingPlayerHandshakes.Remove(peer);
                SessionHelloData hello = SessionHandshakeCodec.DecodeHello(message.Payload);
                if (kickedSessionTokens.Contains(hello.SessionToken))
                {
                    Send(peer, MessageType.Kicked, Array.Empty<byte>(), DeliveryMethod.ReliableOrdered);
                    pendingKicks[peer] = networkTimeSeconds + 0.5f;
                    return;
                }
                // Reservations are pruned before the lookup, so an expired one cannot be taken.
                string name = SanitizeName(hello.PlayerName, "Player " + assignedPlayerId);
                RemoveExpiredReconnectReservations();
                bool reconnected = reconnectReservations.TryTake(hello.SessionToken,
                    networkTimeSeconds, out ReconnectReservation reservation);
                // playerIds includes this peer, so the sum counts remote peers plus any
                // reservations still held for others. With maxPlayers 4: 3 peers and no
                // reservations give 3, which is accepted; 3 peers and 1 reservation give 4, which
                // is refused. A reconnect that is refused gets its reservation back with a fresh
                // 30 s expiry.
                int occupied = Math.Max(0, playerIds.Count - 1) + 1 + reconnectReservations.Count;
                if (occupied > maxPlayers - 1)
                {
                    if (reconnected)
                        reconnectReservations.Store(hello.SessionToken, reservation.PlayerId,
                            reservation.PlayerName, reservation.Snapshot,
                            networkTimeSeconds + ReconnectReservationSeconds);
                    peer.Disconnect();
                    return;
                }
                // If the reserved id is already in use by another connected peer, the reservation
                // is put back and this peer is dropped.
                if (reconnected && IsPlayerIdConnected(reservation.PlayerId))
                {
                    reconnectReservations.Store(hello.SessionToken, reservation.PlayerId, reservation.PlayerName,
                        reservation.Snapshot, networkTimeSeconds + ReconnectReservationSeconds);
                    peer.Disconnect();
                    return;
                }
                // A reconnect throws away the provisional id's state and moves the peer onto the
                // reserved id. Vitals and inventory are marked host-owned, so the restored
                // snapshot wins over the client's first report. The provisional id is not reused.
                if (reconnected)
                {
                    playerIds.Remove(peer);
                    playerNames.Remove(assignedPlayerId);
                    players.Remove(assignedPlayerId);
                    authorizedWeaponUnlocks.Remove(assignedPlayerId);
                    authoritativeWeaponInventoryInitialized.Remove(assignedPlayerId);
                    authoritativeVitalsInitialized.Remove(assignedPlayerId);
                    lastSnapshotTickByPlayer.Remove(assignedPlayerId);
                    assignedPlayerId = reservation.PlayerId;
                    playerIds[peer] = assignedPlayerId;
                    playerNames[assignedPlayerId] = name;
                    PlayerSnapshot restored = reservation.Snapshot.Clone();
                    restored.PlayerId = assignedPlayerId; restored.PlayerName = name;
                    players[assignedPlayerId] = restored;
                    authoritativeVitalsInitialized.Add(assignedPlayerId);
                    authoritativeWeaponInventoryInitialized.Add(assignedPlayerId);
                }
                else
                {
                    // A new player starts from an empty snapshot with no host ownership, so its
                    // first snapshot seeds health, death and inventory.
                    playerNames[assignedPlayerId] = name;
                    players[assignedPlayerId] = new PlayerSnapshot { PlayerId = assignedPlayerId, PlayerName = name };
                    authoritativeVitalsInitialized.Remove(assignedPlayerId);
                    authoritativeWeaponInventoryInitialized.Remove(assignedPlayerId);
                }
                sessionTokenByPlayer[assignedPlayerId] = hello.SessionToken;

                // Welcome goes first, then every current snapshot, the host's and the new player's
                // own included, all on the reliable ordered channel.
                Send(peer, MessageType.Welcome, EncodeWelcome(assignedPlayerId, maxPlayers), DeliveryMethod.ReliableOrdered);
                foreach (PlayerSnapshot existing in players.Values)
                    Send(peer, MessageType.PlayerSnapshot, existing.Encode(), DeliveryMethod.ReliableOrdered);
                PlayerJoined?.Invoke(players[assignedPlayerId]);
                SetStatus(reconnected
                    ? name + " reconnected as player " + assignedPlayerId + "."
                    : name + " connected.");
            }
            else if (message.Type == MessageType.PlayerSnapshot)
            {
                // Client snapshots are dropped during a scene barrier. Ticks that are not newer
                // than the last accepted one are dropped before any state changes.
                if (!sceneSnapshotSyncReady && !localSnapshotsDuringBarrier) return;
                PlayerSnapshot snapshot = PlayerSnapshot.Decode(message.Payload);
                if (!ObserveSnapshot(assignedPlayerId, snapshot.Tick)) return;
                snapshotFreshness.Record(assignedPlayerId, networkTimeSeconds);
                receivedSnapshotsWindow++;
                // The host replaces the id and name from its own records, so a client cannot claim
                // another player's slot or name.
                snapshot.PlayerId = assignedPlayerId;
                snapshot.PlayerName = playerNames.ContainsKey(assignedPlayerId)
                    ? playerNames[assignedPlayerId]
                    : "Player " + assignedPlayerId;
                // Health is first capped at MaximumPlayerHealth. If the host already owns this
                // player's vitals, the host's health and dead flag replace the reported ones;
                // otherwise the report seeds them.
                snapshot.Health = Math.Min(snapshot.Health, MaximumPlayerHealth);
                bool hadPrevious = players.TryGetValue(assignedPlayerId, out PlayerSnapshot previous);
                if (authoritativeVitalsInitialized.Contains(assignedPlayerId) && hadPrevious)
                {
                    snapshot.Health = previous.Health;
                    snapshot.MovementFlags = (byte)((snapshot.MovementFlags & ~PlayerMovementFlags.Dead) |
                        (previous.MovementFlags & PlayerMovementFlags.Dead));
                }
                else authoritativeVitalsInitialized.Add(assignedPlayerId);
                bool hadAuthoritativeInventory =
                    authoritativeWeaponInventoryInitialized.Contains(assignedPlayerId);
                ApplyWeaponInventoryAuthority(assignedPlayerId, snapshot, previous,
                    hadAuthoritativeInventory);
                authoritativeWeaponInventoryInitialized.Add(assignedPlayerId);
                // Lifecycle change is measured against the previous entry before movement is
                // clamped. The movement check needs a previous snapshot, and the accept time is
                // stamped afterward for the next check.
                bool lifecycleChanged = hadPrevious && HasLifecycleChange(previous, snapshot);
                if (hadPrevious) ApplyMovementAuthority(snapshot, previous, assignedPlayerId);
                lastAcceptedMovementAt[assignedPlayerId] = networkTimeSeconds;
                players[assignedPlayerId] = snapshot;
                RecordPlayerSnapshot(assignedPlayerId, snapshot);
                if (lifecycleChanged) BroadcastPlayerLifecycle(snapshot);
                // Rebroadcast to every peer, the sender included. The sender's client uses this
                // echo to reconcile its prediction.
                BroadcastSnapshot(snapshot, null);
            }
            else if (message.Type == MessageType.Ping)
            {
                // Pings are echoed unchanged as Pong.
                Send(peer, MessageType.Pong, message.Payload, DeliveryMethod.Unreliable);
            }
            else
            {
                // Any other type goes to listeners with the sender's assigned id.
                MessageReceived?.Invoke(assignedPlayerId, message.Type, message.Payload);
            }
        }

        private void ProcessClient(TransportPeer peer, NetworkMessage message)
        {
            // Clients accept traffic only from the host peer object.
            if (!ReferenceEquals(peer, hostPeer))
            {
                return;
            }

            if (message.Type == MessageType.Welcome)
            {
                // The epoch is set first, which clears per-player ordering state. The payload must
                // be exactly a uint id and a byte limit; trailing bytes throw, and Process rejects
                // the packet.
                SetWorldEpoch(message.WorldEpoch);
                using (var stream = new System.IO.MemoryStream(message.Payload, false))
                using (var reader = new System.IO.BinaryReader(stream))
                {
                    localPlayerId = reader.ReadUInt32();
                    maxPlayers = reader.ReadByte();
                    if (stream.Position != stream.Length)
                        throw new System.IO.InvalidDataException("Invalid welcome packet.");
                }
                // Remote state from any earlier connection is dropped, and the reconnect counters
                // are reset.
                players.Clear();
                playerSnapshotHistory.Clear();
                lastSnapshotTickByPlayer.Clear();
                snapshotFreshness.Clear();
                lock (predictionLock) predictedLocalPositionsByTick.Clear();
                latestLifecycleByPlayer.Clear();
                authoritativeVitalsInitialized.Clear();
                IsConnected = true;
                clientEverWelcomed = true;
                reconnectAttempts = 0;
                reconnectDelayTimer = 0f;
                connectAttemptPending = false;
                SetStatus("Connected as player " + localPlayerId);
            }
            else if (message.Type == MessageType.PlayerSnapshot)
            {
                PlayerSnapshot snapshot = PlayerSnapshot.Decode(message.Payload);
                if (!ObserveSnapshot(snapshot.PlayerId, snapshot.Tick)) return;
                snapshotFreshness.Record(snapshot.PlayerId, networkTimeSeconds);
                receivedSnapshotsWindow++;

                // Reconciles the host's copy of this client's own snapshot. The correction is the
                // host position minus the predicted position at that tick. An event fires only
                // between 0.01 and 8 units: predicted (0,0,0) against host (3,0,4) gives 5, which
                // fires. All predictions at or before the tick are then discarded.
                if (snapshot.PlayerId == localPlayerId && sceneSnapshotSyncReady)
                {
                    lock (predictionLock)
                    {
                        if (predictedLocalPositionsByTick.TryGetValue(snapshot.Tick, out Vector3 predicted))
                        {
                            Vector3 correction = snapshot.Position - predicted;
                            if (IsFinite(correction) && correction.sqrMagnitude > 0.0001f && correction.sqrMagnitude <= Mathf.Pow(MaximumLocalPositionCorrection, 2))
                                LocalPositionReconciled?.Invoke(snapshot, correction);
                            acknowledgedPredictionTicks.Clear();
                            foreach (uint predictedTick in predictedLocalPositionsByTick.Keys)
                                if (unchecked((int)(snapshot.Tick - predictedTick)) >= 0)
                                    acknowledgedPredictionTicks.Add(predictedTick);
                            foreach (uint acknowledgedTick in acknowledgedPredictionTicks)
                                predictedLocalPositionsByTick.Remove(acknowledgedTick);
                            acknowledgedPredictionTicks.Clear();
                        }
                    }
                }

                // The latest lifecycle update overrides health and death in the snapshot, so an
                // older snapshot cannot undo a death or revive.
                if (latestLifecycleByPlayer.TryGetValue(snapshot.PlayerId, out PlayerLifecycleUpdate lifecycle))
                    PlayerLifecycleStatePolicy.ApplyToSnapshot(lifecycle, snapshot);
                // PlayerJoined fires only for the first snapshot of a remote player; the local
                // entry is replaced silently.
                bool joined = !players.ContainsKey(snapshot.PlayerId);
                players[snapshot.PlayerId] = snapshot;
                if (joined && snapshot.PlayerId != localPlayerId) PlayerJoined?.Invoke(snapshot);
            }
            else if (message.Type == MessageType.PlayerLeft)
            {
                // The payload must be exactly the 4-byte player id. PlayerLeft fires only if that
                // player was known.
                if (message.Payload.Length != 4)
                    throw new System.IO.InvalidDataException("Invalid player-left packet.");
                uint playerId = BitConverter.ToUInt32(message.Payload, 0);
                latestLifecycleByPlayer.Remove(playerId);
                lastSnapshotTickByPlayer.Remove(playerId);
                snapshotFreshness.Remove(playerId);
                playerSnapshotHistory.Remove(playerId);
                lastAcceptedMovementAt.Remove(playerId);
                respawnMovementGraceUntil.Remove(playerId);
                authorizedWeaponUnlocks.Remove(playerId);
                authoritativeWeaponInventoryInitialized.Remove(playerId);
                if (players.Remove(playerId)) PlayerLeft?.Invoke(playerId);
            }
            else if (message.Type == MessageType.PlayerLifecycle)
            {
                PlayerLifecycleUpdate update = PlayerLifecycleCodec.Decode(message.Payload);
                // Updates that are not newer than the stored one are discarded. When the local
                // player goes from dead to alive, pending predictions are cleared so older
                // positions are not compared with post-respawn echoes.
                if (latestLifecycleByPlayer.TryGetValue(update.PlayerId, out PlayerLifecycleUpdate current) &&
                    !SnapshotTickPolicy.IsNewer(update.SnapshotTick, current.SnapshotTick)) return;
                latestLifecycleByPlayer[update.PlayerId] = update;
                if (!update.IsDead && current != null && current.IsDead &&
                    update.PlayerId == localPlayerId)
                    lock (predictionLock) predictedLocalPositionsByTick.Clear();
                // Patches an existing snapshot, or creates a placeholder entry holding only id,
                // name and vitals.
                if (players.TryGetValue(update.PlayerId, out PlayerSnapshot snapshot))
                {
                    snapshot.Health = update.Health;
                    snapshot.MovementFlags = update.IsDead
                        ? (byte)(snapshot.MovementFlags | PlayerMovementFlags.Dead) : (byte)(snapshot.MovementFlags & ~PlayerMovementFlags.Dead);
                }
                else
                    players[update.PlayerId] = new PlayerSnapshot
                    {
                        PlayerId = update.PlayerId,
                        PlayerName = update.PlayerId == localPlayerId
                            ? localPlayerName : "Player " + update.PlayerId,
                        Health = update.Health,
                        MovementFlags = update.IsDead ? PlayerMovementFlags.Dead : (byte)0
                    };
                PlayerLifecycleChanged?.Invoke(update);
            }
            else if (message.Type == MessageType.Ping)
            {
                Send(peer, MessageType.Pong, message.Payload, DeliveryMethod.Unreliable);
            }
            else
            {
                // Forwarded with sender id 1, the id the host always holds.
                MessageReceived?.Invoke(1, message.Type, message.Payload);
            }
        }

        private void BroadcastSnapshot(PlayerSnapshot snapshot, TransportPeer except)
        {
            if (steamTransport == null) return;
            // Snapshots use sequenced delivery. Bytes are counted once per connected peer.
            byte[] packet = Frame(MessageType.PlayerSnapshot, snapshot.Encode());
            int recipients = Math.Max(0, ConnectedPeerCount - (except == null ? 0 : 1));
            CountSent(packet.Length, recipients);
            if (steamTransportActive) steamTransport.SendToAll(packet, DeliveryMethod.Sequenced);
        }
        void BroadcastPlayerLifecycle(PlayerSnapshot snapshot)
        {
            // The event tick follows the snapshot tick but must be strictly newer than the last
            // one for this player, since clients discard lifecycle updates that are not newer. For
            // example, previous 50 and snapshot tick 48 give 51. Zero is skipped.
            uint eventTick = snapshot.Tick;
            if (lifecycleEventTickByPlayer.TryGetValue(snapshot.PlayerId, out uint previousEventTick) &&
                !SnapshotTickPolicy.IsNewer(eventTick, previousEventTick))
                eventTick = unchecked(previousEventTick + 1U);
            if (eventTick == 0U) eventTick = 1U;
            lifecycleEventTickByPlayer[snapshot.PlayerId] = eventTick;
            BroadcastReliable(MessageType.PlayerLifecycle,
                PlayerLifecycleCodec.Encode(snapshot.PlayerId, snapshot.Health,
                    (snapshot.MovementFlags & PlayerMovementFlags.Dead) != 0, eventTick));
        }

        void ApplyMovementAuthority(PlayerSnapshot snapshot, PlayerSnapshot previous, uint playerId)
        {
            // During a grace period, movement is accepted as reported; the entry is removed once
            // the grace time has passed.
            if (respawnMovementGraceUntil.TryGetValue(playerId, out float graceUntil))
            {
                if (networkTimeSeconds <= graceUntil) return;
                respawnMovementGraceUntil.Remove(playerId);
            }
            if (snapshot == null || previous == null ||
                !lastAcceptedMovementAt.TryGetValue(playerId, out float lastAccepted)) return;

            // The interval is clamped to between 1/60 s and 0.25 s, so a long pause does not
            // permit an unbounded jump.
            float plausibleInterval = Mathf.Clamp(networkTimeSeconds - lastAccepted, 1f / 60f, 0.25f);
            Vector3 displacement = snapshot.Position - previous.Position;
            float allowed = PlayerMovementPositionTolerance + MaximumPlayerMovementSpeed * plausibleInterval;
            // For example, at a 0.1 s interval the allowed step is 0.5 + 26 = 26.5. A 40-unit move
            // is cut to 26.5 along its direction, and velocity becomes that direction times
            // min(260, 265) = 260. Moves that match an authored level warp are kept unchanged.
            // Smaller moves keep their position, but velocity above 260 is scaled down to 260.
            if (displacement.sqrMagnitude > allowed * allowed)
            {
                if (ULTRAKILL.Bloodlink.Levels.NativeTraversalAuthority.IsAuthoredWarp(
                    previous.Position, snapshot.Position, allowed)) return;
                snapshot.Position = previous.Position + displacement.normalized * allowed;
                snapshot.Velocity = displacement.normalized * Mathf.Min(MaximumPlayerMovementSpeed,
                    allowed / plausibleInterval);
            }
            else if (snapshot.Velocity.sqrMagnitude > MaximumPlayerMovementSpeed * MaximumPlayerMovementSpeed)
                snapshot.Velocity = snapshot.Velocity.normalized * MaximumPlayerMovementSpeed;
        }

        private static bool IsFinite(Vector3 value)
        {
            // True only when no component is NaN or infinite.
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        void ApplyWeaponInventoryAuthority(uint playerId, PlayerSnapshot snapshot,
            PlayerSnapshot previous, bool hadPrevious)
        {
            // Once the host owns the inventory, bits already accepted are kept and new bits are
            // taken only where the host granted them; used grants are removed. For example,
            // previous 0011, reported 1111 and granted 0100 give 0111, and the remaining grants
            // become 0000. A first report is taken as is.
            if (snapshot == null) return;
            if (hadPrevious && previous != null)
            {
                ulong learnedByClient = previous.WeaponInventoryMask;
                authorizedWeaponUnlocks.TryGetValue(playerId, out ulong hostUnlocked);
                ulong grantedByHost = snapshot.WeaponInventoryMask & ~learnedByClient & hostUnlocked;
                snapshot.WeaponInventoryMask = learnedByClient | grantedByHost;
                authorizedWeaponUnlocks[playerId] = hostUnlocked & ~snapshot.WeaponInventoryMask;
            }
            // Slot 0 is always allowed. A selection outside the accepted mask reverts to the
            // previous weapon, or clears to slot 0 when there is no accepted history.
            if (snapshot.WeaponSlot == 0 || WeaponInventoryPolicy.IsUnlocked(
                    snapshot.WeaponInventoryMask, snapshot.WeaponSlot, snapshot.WeaponVariation)) return;
            if (hadPrevious && previous != null)
            {
                snapshot.WeaponSlot = previous.WeaponSlot;
                snapshot.WeaponVariation = previous.WeaponVariation;
                snapshot.WeaponName = previous.WeaponName;
            }
            else
            {
                snapshot.WeaponSlot = 0;
                snapshot.WeaponVariation = 0;
                snapshot.WeaponName = string.Empty;
            }
        }

        void RecordPlayerSnapshot(uint playerId, PlayerSnapshot snapshot)
        {
            // Stores a clone and keeps only the 16 newest, dropping the oldest first.
            if (!playerSnapshotHistory.TryGetValue(playerId, out List<PlayerSnapshot> history))
            {
                history = new List<PlayerSnapshot>(16);
                playerSnapshotHistory[playerId] = history;
            }
            history.Add(snapshot.Clone());
            while (history.Count > 16) history.RemoveAt(0);
        }

        public void AllowPlayerReposition(uint playerId)
        {
            // Host only. It gives 2 s of movement grace and clears history, so lookups by tick do
            // not return snapshots from before the reposition.
            if (!IsHost || !players.ContainsKey(playerId)) return;
            respawnMovementGraceUntil[playerId] = networkTimeSeconds + 2f;
            playerSnapshotHistory.Remove(playerId);
        }

        internal void ApplyAuthorizedTraversal(uint playerId, Vector3 position, Quaternion rotation,
            Vector3 velocity)
        {
            // Host only. It writes the position straight into the current snapshot, restarts the
            // movement baseline, gives 1 s of grace and clears history. A non-finite velocity
            // becomes zero.
            if (!IsHost || playerId == 0 || !players.TryGetValue(playerId, out PlayerSnapshot snapshot) ||
                snapshot == null) return;
            snapshot.Position = position;
            snapshot.Rotation = rotation;
            snapshot.ViewRotation = rotation;
            snapshot.Velocity = IsFinite(velocity) ? velocity : Vector3.zero;
            lastAcceptedMovementAt[playerId] = networkTimeSeconds;
            respawnMovementGraceUntil[playerId] = networkTimeSeconds + 1f;
            playerSnapshotHistory.Remove(playerId);
        }

        public bool SetAuthoritativePlayerVitals(uint playerId, ushort health, bool isDead)
        {
            // Values above 200 are refused before the MaximumPlayerHealth cap. Health reductions
            // are refused for a player the plugin marks with HasSlashGod.
            if (!IsHost || playerId == 0 || health > 200) return false;
            health = Math.Min(health, MaximumPlayerHealth);
            if (!players.TryGetValue(playerId, out PlayerSnapshot snapshot) || snapshot == null) return false;
            if (health < snapshot.Health && Bloodlink.Core.BloodlinkPlugin.Instance != null &&
                Bloodlink.Core.BloodlinkPlugin.Instance.HasSlashGod(playerId)) return false;
            bool wasDead = (snapshot.MovementFlags & PlayerMovementFlags.Dead) != 0;
            // An unchanged value is a no-op that returns false. A revive first grants
            // repositioning grace, then the new vitals become host-owned and are broadcast as a
            // lifecycle event.
            if (snapshot.Health == health && wasDead == isDead) return false;
            if (wasDead && !isDead) AllowPlayerReposition(playerId);
            snapshot.Health = health;
            snapshot.MovementFlags = isDead
                ? (byte)(snapshot.MovementFlags | PlayerMovementFlags.Dead) : (byte)(snapshot.MovementFlags & ~PlayerMovementFlags.Dead);
            authoritativeVitalsInitialized.Add(playerId);
            BroadcastPlayerLifecycle(snapshot);
            return true;
        }

        static bool HasLifecycleChange(PlayerSnapshot previous, PlayerSnapshot current) =>
            previous.Health != current.Health ||
            ((previous.MovementFlags ^ current.MovementFlags) & PlayerMovementFlags.Dead) != 0;

        private uint NextSequence()
        {
            lock (sequenceLock)
            {
                // Post-increment, so the first frame after Stop carries sequence 0.
                return sequence++;
            }
        }
        public ushort WorldEpoch => worldEpoch;
        internal void SetWorldEpoch(ushort epoch)
        {
            // Runs under the pump lock, so no snapshot built before the epoch change can be sent
            // after it. Ordering, freshness, history, movement baselines, lifecycle state and
            // predictions all restart for the new epoch.
            lock (snapshotPumpLock)
            {
                worldEpoch = epoch;
                latestLifecycleByPlayer.Clear();
                lifecycleEventTickByPlayer.Clear();
                lastSnapshotTickByPlayer.Clear();
                snapshotFreshness.Clear();
                playerSnapshotHistory.Clear();
                lastAcceptedMovementAt.Clear();
                Interlocked.Exchange(ref latestLocalSnapshot, null);
                lock (predictionLock) predictedLocalPositionsByTick.Clear();
            }
        }
        private byte[] Frame(MessageType type, byte[] payload)
        {
            // Each frame takes the next sequence number and the current world epoch.
            return new NetworkMessage(type, NextSequence(), payload, worldEpoch).Encode();
        }

        private bool Send(TransportPeer peer, MessageType type, byte[] payload, DeliveryMethod delivery)
        {
            if (peer == null) return false;
            try
            {
                var packet = Frame(type, payload);
                // Combat messages that ask for reliable ordered delivery use reliable unordered
                // instead. Only successful sends are counted. A failure or exception returns
                // false, and the exception text goes to LastError.
                bool sendUnordered = delivery == DeliveryMethod.ReliableOrdered && IsCombatMessage(type);
                if (steamTransport == null || !steamTransport.Send(peer.SteamPeerId, packet,
                    sendUnordered ? DeliveryMethod.ReliableUnordered : delivery)) return false;
                CountSent(packet.Length, 1);
                return true;
            }
            catch (Exception ex)
            {
                LastError = "Send failed: " + ex.Message;
                return false;
            }
        }
        private static bool IsCombatMessage(MessageType type) =>
            type == MessageType.DamageRequest || type == MessageType.EnemyDamageState ||
            type == MessageType.WeaponFire;
        private static bool IsImmediateMessage(MessageType type) =>
            IsCombatMessage(type) || type == MessageType.DoorRequest || type == MessageType.DoorState ||
            type == MessageType.CheckpointEvent || type == MessageType.PlayerLifecycle;

        private void UpdateDiagnostics(float deltaTime)
        {
            lock (diagnosticsLock)
            {
                diagnosticsAccumulator += Math.Max(0f, deltaTime);
                // Rates are published once at least one second has gathered, dividing by the
                // actual span: 5100 bytes over 1.02 s gives 5000 B/s. The window counters then
                // restart.
                if (diagnosticsAccumulator < 1f) return;
                float elapsed = diagnosticsAccumulator;
                diagnosticsAccumulator = 0f;
                SentBytesPerSecond = sentBytesWindow / elapsed;
                ReceivedBytesPerSecond = receivedBytesWindow / elapsed;
                SnapshotSendRate = sentSnapshotsWindow / elapsed;
                SnapshotReceiveRate = receivedSnapshotsWindow / elapsed;
                PacketSendRate = sentPacketsWindow / elapsed;
                PacketReceiveRate = receivedPacketsWindow / elapsed;
                sentBytesWindow = receivedBytesWindow = 0; sentPacketsWindow = receivedPacketsWindow = 0;
                sentSnapshotsWindow = receivedSnapshotsWindow = 0;
            }
        }

        private void CountSent(int frameBytes, int recipients)
        {
            // A frame sent to several peers counts once per recipient; for example, 120 bytes to 3
            // peers adds 360 bytes and 3 packets.
            if (recipients <= 0) return;
            lock (diagnosticsLock)
            {
                long bytes = (long)frameBytes * recipients;
                sentBytesWindow += bytes; TotalBytesSent += bytes; sentPacketsWindow += recipients;
            }
        }

        private void CountReceived(int frameBytes)
        {
            lock (diagnosticsLock)
            {
                receivedBytesWindow += frameBytes; TotalBytesReceived += frameBytes; receivedPacketsWindow++;
            }
        }

        private bool ObserveSnapshot(uint playerId, uint tick)
        {
            // The first tick from a player is always accepted. Later ticks must be newer under
            // SnapshotTickPolicy, and any gap counts as lost: last 10, new 14 gives 3 lost.
            if (lastSnapshotTickByPlayer.TryGetValue(playerId, out uint last))
            {
                uint distance = unchecked(tick - last);
                if (!SnapshotTickPolicy.IsNewer(tick, last)) return false;
                if (distance > 1) lostSnapshots += distance - 1;
            }
            lastSnapshotTickByPlayer[playerId] = tick;
            observedSnapshots++;
            return true;
        }

        private void ResetDiagnostics()
        {
            // Also resets the world epoch, ordering and lifecycle state, so a new session starts
            // with no leftover filters.
            worldEpoch = 0;
            lastSnapshotTickByPlayer.Clear();
            latestLifecycleByPlayer.Clear(); lifecycleEventTickByPlayer.Clear();
            snapshotFreshness.Clear(); lastLatencyByPeer.Clear(); latencyWindow.Clear();
            sentBytesWindow = receivedBytesWindow = sentPacketsWindow = receivedPacketsWindow = 0;
            sentSnapshotsWindow = receivedSnapshotsWindow = lostSnapshots = observedSnapshots = 0;
            TotalBytesSent = TotalBytesReceived = 0; ReceivedBytesPerSecond = jitterEwma = 0; SentBytesPerSecond = PacketReceiveRate = PacketSendRate = SnapshotReceiveRate = SnapshotSendRate = diagnosticsAccumulator = 0;
        }

        private static string BuildConnectionKey(string password)
        {
            // Without a password the shared default key is used. Otherwise the key is the
            // lowercase hex SHA-256 of the default key, a newline and the password. Both sides
            // must have the same password and protocol version for the keys to match.
            if (string.IsNullOrEmpty(password)) return DefaultConnectionKey;
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(DefaultConnectionKey + "\n" + password));
                var text = new StringBuilder(bytes.Length * 2);
                foreach (byte value in bytes) text.Append(value.ToString("x2"));
                return text.ToString();
            }
        }

        private static void WriteShortString(System.IO.BinaryWriter writer, string value, int maximumBytes)
        {
            // The text is encoded as UTF-8, cut to maximumBytes bytes (which can split a multibyte
            // character) and written after a one-byte length, so maximumBytes must not exceed 255.
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            if (bytes.Length > maximumBytes) Array.Resize(ref bytes, maximumBytes);
            writer.Write((byte)bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadShortString(System.IO.BinaryReader reader, int maximumBytes)
        {
            // Lengths above the limit throw. ReadBytes may return fewer bytes than asked at the
            // end of the stream.
            byte length = reader.ReadByte();
            if (length > maximumBytes) throw new System.IO.InvalidDataException("LAN metadata string is too long.");
            return Encoding.UTF8.GetString(reader.ReadBytes(length));
        }

        private static byte[] EncodeWelcome(uint id, int playerLimit)
        {
            // Five bytes: the little-endian uint id from BinaryWriter, then the limit as a byte.
            // This matches the exact-length parse in ProcessClient.
            using (var stream = new System.IO.MemoryStream(5))
            using (var writer = new System.IO.BinaryWriter(stream))
            {
                writer.Write(id);
                writer.Write((byte)playerLimit);
                return stream.ToArray();
            }
        }

        private static string CreateSessionToken()
        {
            // 32 bytes from the cryptographic generator become 64 lowercase hex characters.
            byte[] random = new byte[32];
            using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
            var text = new StringBuilder(64);
            foreach (byte value in random) text.Append(value.ToString("x2"));
            return text.ToString();
        }

        private bool IsPlayerIdConnected(uint playerId)
        {
            foreach (uint connectedPlayerId in playerIds.Values)
                if (connectedPlayerId == playerId) return true;
            return false;
        }

        private static string SanitizeName(string value, string fallback)
        {
            // Null or whitespace falls back to the default name, which is then trimmed and cut to
            // 24 UTF-16 characters.
            if (string.IsNullOrWhiteSpace(value)) value = fallback;
            value = value.Trim();
            return value.Length <= 24 ? value : value.Substring(0, 24);
        }

        private void SetStatus(string status)
        {
            StatusChanged?.Invoke(status);
        }

        private void HandlePeerConnected(TransportPeer peer)
        {
            if (isHost)
            {
                // A host at capacity refuses new peers unless a live reconnect reservation exists,
                // which lets one more peer in long enough to send its Hello; the final capacity
                // check happens there. Accepted peers get a provisional id and start the handshake
                // timer.
                if (ConnectedPeerCount > maxPlayers - 1 &&
                    !reconnectReservations.HasLiveReservation(networkTimeSeconds))
                {
                    peer.Disconnect();
                    return;
                }
                uint id = nextPlayerId++;
                playerIds[peer] = id;
                pendingPlayerHandshakes[peer] = networkTimeSeconds;
                playerNames[id] = "Player " + id;
                SetStatus("Peer connected from " + peer.Address + ". Waiting for player handshake.");
            }
            else
            {
                // On a client, the first connected peer is taken as the host and receives Hello
                // with the name and session token.
                hostPeer = peer;
                connectAttemptPending = false;
                Send(hostPeer, MessageType.Hello, SessionHandshakeCodec.EncodeHello(localPlayerName,
                    clientSessionToken), DeliveryMethod.ReliableOrdered);
                SetStatus("Connected to host. Handshaking...");
            }
        }

        private void HandlePeerDisconnected(TransportPeer peer, string disconnectReason)
        {
            // The host removes the player's state and tells every remaining peer with PlayerLeft.
            // A client reacts only to its host peer, or to a drop while still connecting. The
            // peer's cache entry is removed last in every case.
            pendingKicks.Remove(peer);
            pendingPlayerHandshakes.Remove(peer);
            if (isHost)
            {
                if (playerIds.TryGetValue(peer, out uint playerId))
                {
                    sessionTokenByPlayer.Remove(playerId);
                    playerIds.Remove(peer);
                    playerNames.Remove(playerId);
                    players.Remove(playerId);
                    lastSnapshotTickByPlayer.Remove(playerId);
                    playerSnapshotHistory.Remove(playerId);
                    lastAcceptedMovementAt.Remove(playerId);
                    snapshotFreshness.Remove(playerId);
                    byte[] packet = Frame(MessageType.PlayerLeft, BitConverter.GetBytes(playerId));
                    CountSent(packet.Length, ConnectedPeerCount);
                    if (steamTransportActive)
                        steamTransport.SendToAll(packet, DeliveryMethod.ReliableOrdered);
                    PlayerLeft?.Invoke(playerId);
                }
                lastLatencyByPeer.Remove(peer);
            }
            else if (ReferenceEquals(peer, hostPeer) || (hostPeer == null && connectAttemptPending))
            {
                IsConnected = false;
                hostPeer = null;
                connectAttemptPending = false;
                // Only a client that had been welcomed clears its remote players and schedules a
                // reconnect; otherwise it just reports the disconnect.
                if (clientEverWelcomed)
                {
                    ClearDisconnectedRemotePlayers();
                    ScheduleReconnect("Disconnected from host: " + disconnectReason);
                }
                else
                {
                    SetStatus("Disconnected from host: " + disconnectReason);
                }
            }
            steamPeerMap.Remove(peer.SteamPeerId);
        }

        private void RemoveExpiredPlayerHandshakes()
        {
            expiredHandshakePeers.Clear();
            // Expired peers are collected first and removed afterward, so the dictionary is not
            // changed while it is enumerated. Each one loses its provisional player entry and is
            // disconnected; a failed disconnect is recorded rather than thrown.
            foreach (KeyValuePair<TransportPeer, float> pending in pendingPlayerHandshakes)
            {
                if (networkTimeSeconds - pending.Value < PlayerHandshakeTimeoutSeconds) continue;
                expiredHandshakePeers.Add(pending.Key);
            }
            for (int i = 0; i < expiredHandshakePeers.Count; i++)
            {
                TransportPeer peer = expiredHandshakePeers[i];
                pendingPlayerHandshakes.Remove(peer);
                if (playerIds.TryGetValue(peer, out uint playerId))
                {
                    playerIds.Remove(peer);
                    playerNames.Remove(playerId);
                    players.Remove(playerId);
                }
                SetStatus("Player handshake timed out for " + peer.Address +
                    ". Check the connection and try again.");
                try
                {
                    peer.Disconnect();
                }
                catch (Exception ex)
                {
                    LastError = "Could not disconnect an unresponsive peer: " + ex.Message;
                }
            }
            expiredHandshakePeers.Clear();
        }

        void ClearDisconnectedRemotePlayers()
        {
            // Removes every player except the local one, raising PlayerLeft for each. The ids are
            // copied first because players is changed inside the loop.
            disconnectedRemotePlayerIds.Clear();
            foreach (uint playerId in players.Keys)
                if (playerId != localPlayerId) disconnectedRemotePlayerIds.Add(playerId);
            for (int i = 0; i < disconnectedRemotePlayerIds.Count; i++)
            {
                uint playerId = disconnectedRemotePlayerIds[i];
                players.Remove(playerId);
                latestLifecycleByPlayer.Remove(playerId);
                lastSnapshotTickByPlayer.Remove(playerId);
                snapshotFreshness.Remove(playerId); playerSnapshotHistory.Remove(playerId);
                lastAcceptedMovementAt.Remove(playerId);
                authorizedWeaponUnlocks.Remove(playerId);
                authoritativeWeaponInventoryInitialized.Remove(playerId);
                authoritativeVitalsInitialized.Remove(playerId); PlayerLeft?.Invoke(playerId);
            }
            disconnectedRemotePlayerIds.Clear();
        }

        private void HandleNetworkLatencyUpdate(TransportPeer peer, int latency)
        {
            // Jitter averages the change between a peer's consecutive ping readings, weighting the
            // new one 25%. For example, jitter 10 and a new change of 30 give 7.5 + 7.5 = 15. The
            // first change sets the average directly.
            latencyWindow.Add(latency);
            if (lastLatencyByPeer.TryGetValue(peer, out int previous))
            {
                int deviation = Math.Abs(latency - previous);
                jitterEwma = jitterEwma == 0 ? deviation : (jitterEwma * 0.75f + deviation * 0.25f);
            }
            lastLatencyByPeer[peer] = latency;
        }

        /// <summary>
        /// Equality and hash use only SteamPeerId, so distinct objects for the same connection
        /// collide as dictionary keys. Ping and disconnect go through delegates supplied when the
        /// peer was created.
        /// </summary>
        private sealed class TransportPeer
        {
            public int SteamPeerId;
            public string Address;
            public Action DisconnectAction;
            public Func<int> ReadPing;
            public int Ping => ReadPing?.Invoke() ?? 0;
            public void Disconnect() => DisconnectAction?.Invoke();
            public override bool Equals(object obj) =>
                obj is TransportPeer other && SteamPeerId == other.SteamPeerId;
            public override int GetHashCode() => SteamPeerId;
        }

        /// <summary>
        /// One queued callback together with the packet bytes it holds against the byte budget.
        /// </summary>
        private struct PendingNetworkEvent
        {
            public Action Callback;
            public int PayloadBytes;
        }

        private bool EnqueueNetworkEvent(Action callback, bool dropWhenBacklogged = false,
            int payloadBytes = 0)
        {
            // Null callbacks, negative sizes and single payloads over the byte cap are refused.
            // Otherwise a callback is accepted while the queue stays under its entry cap and byte
            // cap. The byte test subtracts from the cap so it cannot overflow: with 1000 bytes of
            // room left, a 2000-byte packet is refused.
            if (callback == null || payloadBytes < 0 || payloadBytes > MaximumPendingNetworkBytes)
                return false;
            bool accepted;
            lock (pendingNetworkEventsLock)
            {
                accepted = !(dropWhenBacklogged && pendingNetworkEvents.Count >= UnreliableBacklogLimit)
                    && pendingNetworkEvents.Count < MaximumPendingNetworkEvents
                    && pendingNetworkBytes <= MaximumPendingNetworkBytes - payloadBytes;
                if (accepted)
                {
                    pendingNetworkEvents.Enqueue(new PendingNetworkEvent
                    {
                        Callback = callback,
                        PayloadBytes = payloadBytes
                    });
                    pendingNetworkBytes += payloadBytes;
                }
            }
            return accepted;
        }

        private void DrainPendingNetworkEvents()
        {
            // Runs at most 512 events per call. Once 16 have run and 3 ms have passed, it stops;
            // whatever remains waits for the next Update. An exception from one event is recorded
            // and does not stop the others.
            int count = 0;
            long drainStarted = Stopwatch.GetTimestamp();
            while (count < UnreliableBacklogLimit)
            {
                // Bound each frame without leaving small reliable datagrams stranded.
                if (count >= 16 &&
                    (Stopwatch.GetTimestamp() - drainStarted) * (1000d / Stopwatch.Frequency) >= 3.0)
                    break;
                PendingNetworkEvent pending;
                lock (pendingNetworkEventsLock)
                {
                    if (pendingNetworkEvents.Count == 0) break;
                    pending = pendingNetworkEvents.Dequeue();
                    pendingNetworkBytes -= pending.PayloadBytes;
                }
                count++; try { pending.Callback(); }
                catch (Exception ex) { LastError = "Network event processing failed: " + ex.Message; }
            }
        }
        public void Stop()
        {
            // Resets everything, so both start methods can rely on it. The pump is disabled under
            // its lock before the transport is disposed, so an in-progress pump run finishes
            // first. Queued events are discarded so callbacks from this session never run in the
            // next one.
            pendingKicks.Clear(); kickedSessionTokens.Clear();
            reconnectEnabled = false;
            respawnMovementGraceUntil.Clear(); sceneSnapshotSyncReady = true;
            localSnapshotsDuringBarrier = false;
            clientEverWelcomed = false; connectAttemptPending = false;
            reconnectAttempts = 0; reconnectDelayTimer = 0f;
            lock (snapshotPumpLock)
            {
                snapshotPumpEnabled = false;
                if (snapshotPumpTimer != null) snapshotPumpTimer.Dispose();
                snapshotPumpTimer = null;
                Interlocked.Exchange(ref latestLocalSnapshot, null);
                snapshotPumpHeartbeatElapsed = 0; snapshotTick = 0;
            }
            if (steamTransport != null)
            {
                try { steamTransport.Dispose(); }
                catch (Exception ex) { LastError = "Steam stop failed: " + ex.Message; }
                steamTransport = null;
            }
            steamTransportActive = false; IsSteamSession = false; steamPeerMap.Clear();
            lock (pendingNetworkEventsLock) { pendingNetworkEvents.Clear(); pendingNetworkBytes = 0; }
            IsRunning = false;
            IsConnected = false;
            isHost = false;
            isDiscovering = false;
            hostPeer = null;
            ListenPort = 0;
            // Ids, clock and sequence return to their starting values; the host is again id 1 and
            // the next remote id is 2.
            localPlayerId = 1; nextPlayerId = 2; networkTimeSeconds = 0; sequence = 0;
            playerIds.Clear();
            pendingPlayerHandshakes.Clear();
            playerNames.Clear(); sessionTokenByPlayer.Clear(); reconnectReservations.Clear();
            players.Clear(); playerSnapshotHistory.Clear();
            authorizedWeaponUnlocks.Clear();
            authoritativeWeaponInventoryInitialized.Clear();
            authoritativeVitalsInitialized.Clear();
            lastSnapshotTickByPlayer.Clear(); lastAcceptedMovementAt.Clear();
            lock (predictionLock) predictedLocalPositionsByTick.Clear();
            discoveredLobbies.Clear();
            ResetDiagnostics(); clientSessionToken = null;
        }

        public void Dispose()
        {
            // Disposing is the same as stopping.
            Stop();
        }
    }
}
