/*
 * Moves raw byte packets between players over a Unity Relay allocation through Unity Transport and
 * exposes the other side as numbered peers with connect, disconnect and packet events.
 * StartHostAsync or StartClientAsync first brings up Unity Gaming Services and anonymous sign-in,
 * then creates the driver. From then on the caller pumps Update on the main thread, which raises
 * the events, and uses Send, SendToAll and Disconnect to act on peers. A client sees the host as
 * peer 1, while the host numbers clients from 2 upward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Jobs;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Core.Internal;
using Unity.Services.Qos;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using Unity.Services.Relay.Scheduler;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Byte transport backend for Bloodlink's existing LiteNetLib protocol.
    /// Unity Relay carries allocation IDs and bytes; it never makes
    /// gameplay decisions.
    /// </summary>
    internal sealed class UnityRelayTransport : IDisposable
    {
        private NetworkDriver driver;
        /// <summary>
        /// Host-only native list of accepted connections, allocated persistently in CreateDriver.
        /// Entries for dropped peers are set to default and swept out at the end of UpdateHost.
        /// </summary>
        private NativeList<NetworkConnection> hostConnections;
        private NetworkConnection clientConnection;
        private NetworkPipeline reliablePipeline;
        /// <summary>
        /// Has the same stages as reliablePipeline but is a separate pipeline, so ReliableUnordered
        /// traffic keeps its own reliable sequence apart from ordered traffic.
        /// </summary>
        private NetworkPipeline combatReliablePipeline;
        private NetworkPipeline sequencedPipeline;
        private NetworkPipeline fragmentedPipeline;
        private NetworkPipeline fragmentedSequencedPipeline;
        /// <summary>
        /// Picks UpdateHost or UpdateClient in Update and is set on every CreateDriver call.
        /// </summary>
        private bool isHost;

        /// <summary>
        /// Captured in the constructor together with unityThreadId; EnsureUnityThread compares
        /// against both.
        /// </summary>
        private readonly SynchronizationContext unityContext;
        private readonly int unityThreadId;
        /// <summary>
        /// Set only by Dispose. The start methods check it after each await to abandon setup.
        /// </summary>
        private volatile bool disposed;

        public string JoinCode { get; private set; }
        public bool IsCreated => driver.IsCreated;
        /// <summary>
        /// On a client this is 0 or 1; on the host it is the number of accepted clients still
        /// connected.
        /// </summary>
        public int PeerCount => peers.Count;

        public event Action<int> PeerConnected;
        public event Action<int> PeerDisconnected;
        /// <summary>
        /// Raised only from inside Update, with the peer id and a freshly copied byte array.
        /// </summary>
        public event Action<int, byte[]> PacketReceived;

        private sealed class RelayPeer
        {
            public int Id;
            public NetworkConnection Connection;
        }

        private readonly List<RelayPeer> peers = new List<RelayPeer>(4);
        /// <summary>
        /// Host ids start at 2 and only increase, so a client that reconnects gets a new id. Id 1
        /// is what a client uses for the host.
        /// </summary>
        private int nextPeerId = 2;

        /// <summary>
        /// Must be constructed on Unity's main thread. A null context captured here makes every
        /// later thread check throw.
        /// </summary>
        public UnityRelayTransport()
        {
            unityContext = SynchronizationContext.Current;
            unityThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        public async Task<string> StartHostAsync(string projectId, int maximumPlayers)
        {
            EnsureUnityThread("starting a Relay host");
            await InitializeServices(projectId);
            ThrowIfDisposed("Relay hosting was cancelled during Unity Services initialization.");

            // Requests one slot per other player, clamped to 1..3. A maximumPlayers of 4 asks for
            // 3, 2 asks for 1, 1 or less still asks for 1, and 10 still asks for 3.
            Allocation allocation = await RelayService.Instance.CreateAllocationAsync(
                Math.Max(1, Math.Min(3, maximumPlayers - 1)));
            // Dispose may run while an await is pending. These checks turn that into
            // OperationCanceledException before any driver is created.
            ThrowIfDisposed("Relay hosting was cancelled while the allocation was being created.");
            JoinCode = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);
            ThrowIfDisposed("Relay hosting was cancelled while its join code was being created.");

            // Rechecks that the continuation resumed on the main thread, because the driver is
            // created here.
            EnsureUnityThread("creating the Relay host transport");
            RelayServerData relayData = new RelayServerData(allocation, "udp");
            CreateDriver(ref relayData, host: true);
            return JoinCode;
        }

        public async Task StartClientAsync(string projectId, string joinCode)
        {
            EnsureUnityThread("joining a Relay allocation");
            await InitializeServices(projectId);
            ThrowIfDisposed("Joining Relay was cancelled during Unity Services initialization.");
            // Trimmed so that a code pasted with surrounding whitespace still resolves; a null
            // joinCode throws here.
            JoinAllocation allocation = await RelayService.Instance.JoinAllocationAsync(joinCode.Trim());
            ThrowIfDisposed("Joining Relay was cancelled while its allocation was being resolved.");

            EnsureUnityThread("creating the Relay client transport");
            RelayServerData relayData = new RelayServerData(allocation, "udp");
            CreateDriver(ref relayData, host: false);
            // Connect only starts the handshake. Peer 1 and PeerConnected appear later, when
            // UpdateClient sees the Connect event.
            clientConnection = driver.Connect();
            if (!clientConnection.IsCreated)
                throw new InvalidOperationException("Unity Relay could not start the client connection.");
        }

        private async Task InitializeServices(string projectId)
        {
            EnsureUnityThread("initializing Unity Gaming Services");
            if (string.IsNullOrWhiteSpace(projectId))
                throw new ArgumentException("Unity Gaming Services Project ID is required.", nameof(projectId));
            DateTime waitStarted = DateTime.UtcNow;
            // If another caller is mid-initialization, this yields on the current context and
            // rechecks, giving up after 30 seconds.
            while (UnityServices.State == ServicesInitializationState.Initializing)
            {
                if ((DateTime.UtcNow - waitStarted).TotalSeconds > 30)
                    throw new TimeoutException("Unity Gaming Services initialization did not finish within 30 seconds.");
                await Task.Yield();
                EnsureUnityThread("waiting for Unity Gaming Services initialization");
            }
            // Packages are registered by hand only when Core has not initialized at all.
            if (UnityServices.State == ServicesInitializationState.Uninitialized)
                RegisterDynamicallyLoadedServicePackages();
            var options = new InitializationOptions().SetOption(
                "com.unity.services.core.project-id", projectId.Trim());
            try
            {
                await UnityServices.InitializeAsync(options);
                EnsureUnityThread("resuming after Unity Services initialization");
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    "UnityServices.InitializeAsync failed for the configured Project ID: " +
                    exception.Message, exception);
            }

            // Relay's HTTP scheduler must be initialized on the Unity main thread.
            InitializeRelayThreadHelper();

            // Modding frameworks can resume this task after late-loaded mods
            // have extended Unity Core's active registry. Ensure those added
            // dependencies are initialized now, then restore Core's normal
            // load-order lock so a late mod cannot mutate services that this
            // transport has already retained.
            EnsureLateLoadedServicesInitialized();
            // Signs in only when no session exists, so a second start reuses the existing
            // anonymous session.
            if (!AuthenticationService.Instance.IsSignedIn)
            {
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
                EnsureUnityThread("resuming after Unity Authentication sign-in");
            }

        }

        /// <summary>
        /// Fails at once without a synchronization context. After ThreadHelper.Init the Relay
        /// scheduler must be non-null or setup stops.
        /// </summary>
        internal static void InitializeRelayThreadHelper()
        {
            if (SynchronizationContext.Current == null)
                throw new InvalidOperationException(
                    "Unity's main-thread synchronization context is unavailable; " +
                    "Relay's HTTP scheduler cannot be initialized.");

            ThreadHelper.Init();
            if (ThreadHelper.TaskScheduler == null)
                throw new InvalidOperationException(
                    "Relay's HTTP TaskScheduler is still null after main-thread initialization.");
        }

        private static void RegisterDynamicallyLoadedServicePackages()
        {
            // Core auto-initialization discovers packages with reflection.
            // Register only the packages this transport requires instead.
            AuthenticationPackageInitializer.Register();
            RelayServiceProvider.Register();
            new QosPackageInitializer().Register(CoreRegistry.Instance);
        }
        private static void EnsureLateLoadedServicesInitialized()
        {
            // Returns early when both services already resolve, leaving the registry untouched.
            bool authenticationReady = IsServiceInitialized<IAuthenticationService>(() => AuthenticationService.Instance);
            bool relayReady = IsServiceInitialized<IRelayService>(() => RelayService.Instance);
            if (authenticationReady && relayReady)
                return;

            CoreRegistry registry = CoreRegistry.Instance;
            if (registry == null)
                throw new InvalidOperationException(
                    "Unity Services Core has no active registry after InitializeAsync; " +
                    "Authentication and Relay packages could not be registered.");

            // InitializeAsync seals Core's registry after calling package
            // initializers. Widen registration only long enough for missing
            // required packages, then restore the seal for late mod safety.
            var lockedRegistry = registry.ComponentRegistry as LockedComponentRegistry;
            // Only a registry wrapped in LockedComponentRegistry is swapped for its inner,
            // writable registry.
            if (!object.ReferenceEquals(lockedRegistry, null))
                registry.ComponentRegistry = lockedRegistry.Registry;

            try
            {
                // Each initializer is blocked on until it finishes, in the order Authentication,
                // QoS, Relay, and runs only if its service is missing.
                if (!authenticationReady)
                    new AuthenticationPackageInitializer().Initialize(registry).GetAwaiter().GetResult();
                if (!IsServiceInitialized<IQosService>(() => QosService.Instance))
                    new QosPackageInitializer().Initialize(registry).GetAwaiter().GetResult();
                if (!relayReady)
                    new RelayServiceProvider().Initialize(registry).GetAwaiter().GetResult();
            }
            finally
            {
                // Relocking in finally keeps the registry sealed even if an initializer throws. A
                // registry that was not locked is left unlocked.
                if (!object.ReferenceEquals(lockedRegistry, null))
                    registry.LockComponentRegistration();
            }

            // Checked again because the initializers can complete and still leave a service
            // unresolved.
            if (!IsServiceInitialized<IAuthenticationService>(() => AuthenticationService.Instance) ||
                !IsServiceInitialized<IRelayService>(() => RelayService.Instance))
                throw new InvalidOperationException(
                    "Unity Services initialized without usable Authentication and Relay providers.");
        }

        private static bool IsServiceInitialized<T>(Func<T> getService) where T : class
        {
            // An accessor that throws InvalidOperationException counts as not initialized; any
            // other exception propagates.
            try { return getService() != null; }
            catch (InvalidOperationException) { return false; }
        }
        private void CreateDriver(ref RelayServerData relayData, bool host)
        {
            EnsureUnityThread("creating the Unity Transport driver");
            if (disposed)
                throw new ObjectDisposedException(nameof(UnityRelayTransport));
            // Any previous driver is disposed first, so a second start replaces the old transport.
            DisposeDriver();
            isHost = host;
            try
            {
                var settings = new NetworkSettings();
                // Messages on the pipelines with a fragmentation stage may be up to 4096 bytes.
                settings.WithFragmentationStageParameters(4096);
                settings.WithRelayParameters(ref relayData, 3000);

                driver = NetworkDriver.Create(settings);
                if (!driver.IsCreated)
                    throw new InvalidOperationException("Unity Transport failed to create a Relay driver.");
                // The bind goes through the Relay settings above; a non-zero result is an error
                // code.
                if (driver.Bind(NetworkEndPoint.AnyIpv4) != 0)
                    throw new InvalidOperationException("Unity Transport could not bind the Relay endpoint.");
                if (host)
                {
                    if (driver.Listen() != 0)
                        throw new InvalidOperationException("Unity Transport could not listen on the Relay allocation.");
                    // Capacity 3 matches the largest client count StartHostAsync allocates, though
                    // the list can grow.
                    hostConnections = new NativeList<NetworkConnection>(3, Allocator.Persistent);
                }

                reliablePipeline = driver.CreatePipeline(
                    typeof(FragmentationPipelineStage), typeof(ReliableSequencedPipelineStage));
                combatReliablePipeline = driver.CreatePipeline(
                    typeof(FragmentationPipelineStage), typeof(ReliableSequencedPipelineStage));
                sequencedPipeline = driver.CreatePipeline(
                    typeof(UnreliableSequencedPipelineStage));
                fragmentedPipeline = driver.CreatePipeline(typeof(FragmentationPipelineStage));
                fragmentedSequencedPipeline = driver.CreatePipeline(
                    typeof(FragmentationPipelineStage), typeof(UnreliableSequencedPipelineStage));
            }
            catch
            {
                // On any failure the native list and driver are released and the exception is
                // rethrown, leaving IsCreated false.
                if (hostConnections.IsCreated)
                    hostConnections.Dispose();
                hostConnections = default;
                DisposeDriver();
                throw;
            }
        }

        public void Update()
        {
            EnsureUnityThread("polling the Relay transport");
            if (!driver.IsCreated)
                return;
            try
            {
                // The driver's update job is completed immediately, so every received event is
                // available before the draining below.
                JobHandle handle = driver.ScheduleUpdate();
                handle.Complete();
                if (isHost) UpdateHost(); else UpdateClient();
            }
            catch (Exception exception)
            {
                // Exceptions thrown by PeerConnected, PeerDisconnected or PacketReceived handlers
                // also land here and are wrapped.
                throw new InvalidOperationException(
                    "Unity Relay transport update failed: " + exception.Message, exception);
            }
        }
        private void UpdateHost()
        {
            NetworkConnection connection;
            // Accept returns default when no connection is waiting, which ends the loop.
            while ((connection = driver.Accept()) != default(NetworkConnection))
            {
                hostConnections.Add(connection);
                var peer = new RelayPeer { Id = nextPeerId++, Connection = connection };
                peers.Add(peer);
                PeerConnected?.Invoke(peer.Id);
            }

            DataStreamReader reader;
            for (int index = 0; index < peers.Count; ++index)
            {
                RelayPeer peer = peers[index];
                NetworkEvent.Type type;
                bool disconnected = false;
                // Drains this peer's events. Anything queued after a Disconnect is left unread.
                while ((type = driver.PopEventForConnection(peer.Connection, out reader)) != NetworkEvent.Type.Empty)
                {
                    if (type == NetworkEvent.Type.Data)
                        PacketReceived?.Invoke(peer.Id, ReadPacket(reader));
                    else if (type == NetworkEvent.Type.Disconnect)
                    {
                        disconnected = true;
                        break;
                    }
                }

                if (!disconnected)
                    continue;

                // The entry at the peer's index is cleared rather than removed, so positions stay
                // put during this loop; the sweep below drops it.
                hostConnections[index] = default;
                PeerDisconnected?.Invoke(peer.Id);
                // index-- makes the next iteration revisit the slot that the following peer
                // shifted into.
                peers.RemoveAt(index--);
            }

            // Walks backwards so that RemoveAt never shifts entries not yet checked.
            for (int connectionIndex = hostConnections.Length - 1; connectionIndex >= 0; --connectionIndex)
            {
                NetworkConnection current = hostConnections[connectionIndex];
                if (!current.IsCreated)
                    hostConnections.RemoveAt(connectionIndex);
            }
        }

        private void UpdateClient()
        {
            if (!clientConnection.IsCreated)
                return;
            NetworkEvent.Type type;
            DataStreamReader reader;
            while ((type = clientConnection.PopEvent(driver, out reader)) != NetworkEvent.Type.Empty)
            {
                if (type == NetworkEvent.Type.Connect)
                {
                    // The host peer is added only once, but PeerConnected fires for each Connect
                    // event.
                    if (peers.Count == 0)
                        peers.Add(new RelayPeer { Id = 1, Connection = clientConnection });
                    PeerConnected?.Invoke(1);
                }
                else if (type == NetworkEvent.Type.Data)
                    PacketReceived?.Invoke(1, ReadPacket(reader));
                else if (type == NetworkEvent.Type.Disconnect)
                {
                    // PeerDisconnected fires only if a peer existed. The cleared connection makes
                    // later Update calls return from this method at once.
                    if (peers.Count > 0)
                        PeerDisconnected?.Invoke(1);
                    peers.Clear();
                    clientConnection = default;
                }
            }
        }

        public bool Send(int peerId, byte[] payload, LiteNetLib.DeliveryMethod delivery)
        {
            EnsureUnityThread("sending a Relay packet");
            // Returns false, without throwing, for a missing driver or null payload, and below for
            // an unknown or closed peer or a failed BeginSend.
            if (!driver.IsCreated || payload == null)
                return false;
            RelayPeer peer = peers.Find(candidate => candidate.Id == peerId);
            if (peer == null || !peer.Connection.IsCreated)
                return false;
            NetworkPipeline pipeline = SelectPipeline(delivery);
            DataStreamWriter writer;
            if (driver.BeginSend(pipeline, peer.Connection, out writer) != 0)
                return false;
            // Copies the payload one byte at a time. If the writer runs out of room, the send is
            // aborted and nothing goes out. An empty payload sends an empty message.
            for (int index = 0; index < payload.Length; ++index)
            {
                if (!writer.WriteByte(payload[index]))
                {
                    driver.AbortSend(writer);
                    return false;
                }
            }
            // EndSend returns a negative error code on failure.
            return driver.EndSend(writer) >= 0;
        }

        public int SendToAll(byte[] payload, LiteNetLib.DeliveryMethod delivery)
        {
            int count = 0;
            for (int index = 0; index < peers.Count; ++index)
            {
                // A failed send to one peer does not stop the rest; the result is the number of
                // sends that succeeded.
                if (Send(peers[index].Id, payload, delivery)) ++count;
            }
            return count;
        }

        public void Disconnect(int peerId)
        {
            EnsureUnityThread("disconnecting a Relay peer");
            RelayPeer peer = peers.Find(candidate => candidate.Id == peerId);
            if (peer != null && peer.Connection.IsCreated)
            {
                // The peer leaves peers immediately, so UpdateHost will never see its Disconnect
                // event; that is why PeerDisconnected is raised in this method.
                driver.Disconnect(peer.Connection);
                peers.Remove(peer);
                if (isHost)
                {
                    // Cleared here and removed by the sweep in UpdateHost.
                    for (int index = 0; index < hostConnections.Length; ++index)
                        if (hostConnections[index] == peer.Connection)
                            hostConnections[index] = default;
                }
                else
                    clientConnection = default;
                PeerDisconnected?.Invoke(peer.Id);
            }
        }

        private NetworkPipeline SelectPipeline(LiteNetLib.DeliveryMethod delivery)
        {
            // ReliableUnordered uses the separate reliable pipeline, ReliableOrdered and
            // ReliableSequenced share reliablePipeline, Sequenced uses fragmentation with
            // unreliable sequencing, and every other method gets fragmentation only.
            if (delivery == LiteNetLib.DeliveryMethod.ReliableUnordered)
                return combatReliablePipeline;
            if (delivery == LiteNetLib.DeliveryMethod.ReliableOrdered)
                return reliablePipeline;
            if (delivery == LiteNetLib.DeliveryMethod.ReliableSequenced)
                return reliablePipeline;
            if (delivery == LiteNetLib.DeliveryMethod.Sequenced)
                return fragmentedSequencedPipeline;
            return fragmentedPipeline;
        }

        private static byte[] ReadPacket(DataStreamReader reader)
        {
            // Copies exactly reader.Length bytes into a new array, so handlers can keep it after
            // Update returns.
            byte[] buffer = new byte[reader.Length];
            for (int index = 0; index < buffer.Length; ++index)
                buffer[index] = reader.ReadByte();
            return buffer;
        }

        public void Dispose()
        {
            // Later calls return before the thread check and do nothing.
            if (disposed) return;
            EnsureUnityThread("disposing the Relay transport");
            // Setting this first makes any start method still awaiting throw
            // OperationCanceledException at its next check.
            disposed = true;
            JoinCode = null;
            peers.Clear();
            if (hostConnections.IsCreated) hostConnections.Dispose();
            hostConnections = default;
            DisposeDriver();
        }

        private void DisposeDriver()
        {
            if (driver.IsCreated)
                driver.Dispose();
            // Reset to default so that IsCreated reads false and Update returns early.
            driver = default;
            clientConnection = default;
        }

        private void EnsureUnityThread(string operation)
        {
            // All three must hold: a context was captured, this is the constructing thread, and
            // that same context is current now.
            if (unityContext == null ||
                Thread.CurrentThread.ManagedThreadId != unityThreadId ||
                SynchronizationContext.Current != unityContext)
                throw new InvalidOperationException(
                    "Unity main-thread context is required for " + operation +
                    ". Start Relay from the Bloodlink UI and keep the game running during setup.");
        }

        private void ThrowIfDisposed(string message)
        {
            // Reported as cancellation, so setup abandoned by Dispose surfaces as
            // OperationCanceledException rather than ObjectDisposedException.
            if (disposed) throw new OperationCanceledException(message);
        }
    }
}
