/*
 * Runs a peer-to-peer link over Epic Online Services P2P on a single socket named "Bloodlink",
 * admitting only users the lobby allows: a host takes any other lobby member, a client only the
 * lobby owner. A client sends hello packets carrying the connection key to the owner until the
 * host answers with its own hello or a rejection, and both sides register a peer only after the
 * keys match. Update must be called repeatedly: it ticks the runtime, refreshes lobby members,
 * drains incoming packets through the assembler, and flushes the two outgoing queues. Send only
 * splits and queues data under a shared byte budget, and Dispose tears everything down, including
 * the lobby.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Epic.OnlineServices;
using Epic.OnlineServices.P2P;
namespace ULTRAKILL.Bloodlink.Networking;
internal sealed class EosTransport : IOnlineTransport, IDisposable
{
    private sealed class Peer { internal int Id; internal ProductUserId User; }
    private sealed class Outgoing
    {
        internal ProductUserId User;
        internal byte[] Data;
        internal PacketReliability Reliability;
        internal byte Channel;
    }
    private readonly EosRuntime runtime;
    private readonly EosLobbyService lobby;
    private readonly Dictionary<int, Peer> peers = new();
    private readonly Queue<Outgoing> reliable = new();
    private readonly Queue<Outgoing> realtime = new();
    private readonly EosPacketAssembler assembler = new();
    private readonly SocketId socket = new() { SocketName = "Bloodlink" };
    /// <summary>
    /// Sets ReceivePacket's MaxDataSizeBytes in Update; each packet is copied out of this shared
    /// buffer before the next receive overwrites it.
    /// </summary>
    private readonly byte[] receiveBuffer = new byte[1170];
    private readonly string connectionKey;
    private readonly bool host;
    private ulong incomingNotification;
    private ulong closedNotification;
    /// <summary>
    /// Replaced wholesale by each RefreshMembers; on the host, Allowed checks users against it.
    /// </summary>
    private HashSet<ProductUserId> members = new();
    private double nextMembers;
    /// <summary>
    /// Starts at zero, so a client's first Update sends a hello at once.
    /// </summary>
    private double nextHello;
    /// <summary>
    /// Time of construction, used for the client's 35-second handshake timeout.
    /// </summary>
    private double started;
    /// <summary>
    /// Host-assigned ids begin at 2; a client always gives its single peer id 1.
    /// </summary>
    private int nextPeer = 2;
    /// <summary>
    /// Message identifier counter for fragments; zero is skipped when it wraps.
    /// </summary>
    private uint sequence;
    /// <summary>
    /// Sum of fragment lengths in both queues: added in Send, subtracted whenever Flush dequeues,
    /// and zeroed by Dispose.
    /// </summary>
    private int queuedBytes;
    private bool disposed;
    private P2PInterface Api => runtime.Platform.GetP2PInterface();
    public int PeerCount => peers.Count;
    public event Action<int> PeerConnected;
    public event Action<int> PeerDisconnected;
    public event Action<int, byte[]> PacketReceived;
    /// <summary>
    /// Allows relays, then registers the connection-request and connection-closed callbacks. If
    /// either handle comes back 0, Dispose removes whichever one did register and also closes the
    /// lobby before the exception is thrown. The final RefreshMembers accepts connections from
    /// members who are already allowed.
    /// </summary>
    public EosTransport(EosRuntime runtime, EosLobbyService lobby, bool host, string connectionKey)
    {
        this.runtime = runtime;
        this.lobby = lobby;
        this.host = host;
        this.connectionKey = connectionKey;
        started = runtime.Seconds;
        SetRelayControlOptions relay = new() { RelayControl = RelayControl.AllowRelays };
        EosRuntime.Check(Api.SetRelayControl(ref relay), "configure P2P relays");
        AddNotifyPeerConnectionRequestOptions incoming = new() { LocalUserId = runtime.User, SocketId = socket };
        incomingNotification = Api.AddNotifyPeerConnectionRequest(ref incoming, null, Incoming);
        AddNotifyPeerConnectionClosedOptions closed = new() { LocalUserId = runtime.User, SocketId = socket };
        closedNotification = Api.AddNotifyPeerConnectionClosed(ref closed, null, Closed);
        if (incomingNotification == 0 || closedNotification == 0)
        {
            Dispose();
            throw new InvalidOperationException("EOS P2P connection notifications unavailable.");
        }
        RefreshMembers();
    }
    /// <summary>
    /// Ignores requests for other sockets. It refreshes members first so a user who just joined the
    /// lobby passes Allowed; a request from anyone else is simply left unaccepted.
    /// </summary>
    private void Incoming(ref OnIncomingConnectionRequestInfo info)
    {
        if (disposed || info.SocketId?.SocketName.ToString() != "Bloodlink") return;
        RefreshMembers();
        if (!Allowed(info.RemoteUserId)) return;
        AcceptConnectionOptions accept = new() { LocalUserId = runtime.User, RemoteUserId = info.RemoteUserId, SocketId = socket };
        Api.AcceptConnection(ref accept);
    }
    /// <summary>
    /// Rejects null and the local user. A host then requires lobby membership, while a client
    /// requires the lobby owner, so a client can hold at most one peer.
    /// </summary>
    private bool Allowed(ProductUserId user) =>
        user != null && user != runtime.User &&
        (host ? members.Contains(user) : user == lobby.Owner);
    /// <summary>
    /// Reacts to a remote close without calling CloseConnection, unlike Remove. Users who never
    /// finished the handshake have no Peer and are ignored.
    /// </summary>
    private void Closed(ref OnRemoteConnectionClosedInfo info)
    {
        ProductUserId remote = info.RemoteUserId;
        Peer peer = peers.Values.FirstOrDefault(value => value.User == remote);
        if (peer == null) return;
        peers.Remove(peer.Id);
        assembler.RemovePeer(peer.Id);
        PeerDisconnected?.Invoke(peer.Id);
    }
    /// <summary>
    /// Pulls the member set, schedules the next refresh half a second ahead, and calls
    /// AcceptConnection for every allowed member, repeating it for the same users on each refresh.
    /// </summary>
    private void RefreshMembers()
    {
        members = lobby.Members();
        nextMembers = runtime.Seconds + 0.5d;
        foreach (ProductUserId user in members)
            if (Allowed(user))
            {
                AcceptConnectionOptions accept = new() { LocalUserId = runtime.User, RemoteUserId = user, SocketId = socket };
                Api.AcceptConnection(ref accept);
            }
    }
    /// <summary>
    /// Idempotent: a repeated hello from a known user returns the existing peer without raising
    /// PeerConnected again.
    /// </summary>
    private Peer Connected(ProductUserId user)
    {
        Peer peer = peers.Values.FirstOrDefault(value => value.User == user);
        if (peer != null) return peer;
        peer = new Peer { Id = host ? nextPeer++ : 1, User = user };
        peers.Add(peer.Id, peer);
        PeerConnected?.Invoke(peer.Id);
        return peer;
    }
    /// <summary>
    /// Layout is [209, kind, UTF-8 key bytes]; for example the key "ab" gives four bytes {209,
    /// kind, 0x61, 0x62}. Kind 1 is a client hello, kind 2 the host's reply, and the host rejects
    /// with the bare pair {209, 3}.
    /// </summary>
    private byte[] Hello(byte kind)
    {
        byte[] key = Encoding.UTF8.GetBytes(connectionKey);
        byte[] payload = new byte[key.Length + 2];
        payload[0] = 209; payload[1] = kind;
        Buffer.BlockCopy(key, 0, payload, 2, key.Length);
        return payload;
    }
    public void Update()
    {
        if (disposed) return;
        runtime.Tick();
        if (runtime.Seconds >= nextMembers)
        {
            RefreshMembers();
            // Snapshots with ToArray because Remove mutates the peers dictionary during the loop.
            foreach (Peer peer in peers.Values.Where(peer => !Allowed(peer.User)).ToArray())
                Remove(peer, false);
            // A client treats the owner's absence from the member list as fatal.
            if (!host && !members.Contains(lobby.Owner)) throw new InvalidOperationException("The EOS lobby host has left.");
        }
        // Until a handshake completes, a client resends hello every second; 35 seconds after
        // construction it throws instead.
        if (!host && peers.Count == 0 && runtime.Seconds >= nextHello)
        {
            if (runtime.Seconds - started > 35d) throw new TimeoutException("EOS P2P host handshake timed out. Check the room password and P2P client policy.");
            nextHello = runtime.Seconds + 1d;
            SendNative(new Outgoing { User = lobby.Owner, Data = Hello(1), Reliability = PacketReliability.ReliableOrdered });
        }
        ReceivePacketOptions options = new() { LocalUserId = runtime.User, MaxDataSizeBytes = (uint)receiveBuffer.Length };
        // Caps the work at 256 packets per Update, and anything left waits for the next call.
        // NotFound means the receive queue is empty.
        for (int i = 0; i < 256; i++) {
            ProductUserId sender = null;
            SocketId received = default; byte channel = 0; uint length = 0;
            Result result = Api.ReceivePacket(ref options, ref sender, ref received, ref channel, new ArraySegment<byte>(receiveBuffer), ref length);
            if (result == Result.NotFound) break;
            if (result != Result.Success) { EosRuntime.Check(result, "receive P2P packet"); break; }
            // Drops packets from other sockets, from users not allowed, or shorter than the
            // two-byte handshake minimum.
            if (received.SocketName.ToString() != "Bloodlink" || !Allowed(sender) || length < 2) continue;
            byte[] data = new byte[(int)length]; Buffer.BlockCopy(receiveBuffer, 0, data, 0, (int)length);
            if (data[0] == 209)
            {
                // Checked before the length and key tests because the rejection packet is only two
                // bytes.
                if (!host && data[1] == 3) throw new InvalidOperationException("The EOS room password is incorrect.");
                if (data.Length > 160) continue;
                // A key mismatch is ignored, except that a host answers a mismatching hello with a
                // rejection, which makes the client throw at its next receive.
                if (Encoding.UTF8.GetString(data, 2, data.Length - 2) != connectionKey)
                {
                    if (host && data[1] == 1) SendNative(new Outgoing { User = sender, Data = new byte[] { 209, 3 }, Reliability = PacketReliability.ReliableOrdered });
                    continue;
                }
                // A host replies before registering the sender, and a client registers on the
                // reply. A matching key with any other kind/role pairing does nothing.
                if (host && data[1] == 1) { SendNative(new Outgoing { User = sender, Data = Hello(2), Reliability = PacketReliability.ReliableOrdered }); Connected(sender); }
                else if (!host && data[1] == 2) Connected(sender);
            }
            else
            {
                // Data from a sender with no completed handshake is dropped; the assembler returns
                // non-null only when a whole message is ready.
                Peer peer = peers.Values.FirstOrDefault(value => value.User == sender);
                if (peer != null)
                {
                    byte[] packet = assembler.Accept(peer.Id, data, runtime.Seconds);
                    if (packet != null) PacketReceived?.Invoke(peer.Id, packet);
                }
            }
        }
        // Sends at most 96 reliable and 24 realtime fragments per Update; the rest stay queued.
        Flush(reliable, 96); Flush(realtime, 24);
        assembler.Prune(runtime.Seconds);
    }
    /// <summary>
    /// Returns false without queuing anything for a disposed transport, an unknown id, null bytes,
    /// or a payload over 1048592 bytes. The dropped flag is set only for Unreliable or Sequenced
    /// payloads over 1156 bytes, and selects UnreliableUnordered on channel 2 via the realtime
    /// queue. Every other case goes reliable on channel 1, ordered only for ReliableOrdered.
    /// </summary>
    public bool Send(int id, byte[] bytes, LiteNetLib.DeliveryMethod delivery)
    {
        if (disposed || !peers.TryGetValue(id, out Peer peer) || bytes == null || bytes.Length > 1048592) return false;
        bool fits = bytes.Length <= 1156;
        bool dropped = (delivery == LiteNetLib.DeliveryMethod.Unreliable || delivery == LiteNetLib.DeliveryMethod.Sequenced) && !fits;
        PacketReliability reliability = dropped ? PacketReliability.UnreliableUnordered :
            delivery == LiteNetLib.DeliveryMethod.ReliableOrdered ? PacketReliability.ReliableOrdered : PacketReliability.ReliableUnordered;
        // Estimated queued size; for example 3000 bytes gives 3000 + (2 + 1) * 14 = 3042.
        int encodedBytes = bytes.Length + (bytes.Length / 1156 + 1) * 14;
        // Rejects the whole message if the budget would pass 8388736 bytes, or if a flagged send
        // meets more than 128 queued realtime fragments.
        if ((long)queuedBytes + encodedBytes > 8388736 || (dropped && realtime.Count > 128)) return false;
        // Wraps without overflow checking; after uint.MaxValue the counter lands on 0 and is reset
        // to 1.
        uint identifier = unchecked(++sequence);
        if (identifier == 0) sequence = identifier = 1;
        // All fragments of one message share a queue and reliability. queuedBytes grows by the
        // real fragment lengths, not by the estimate.
        foreach (byte[] fragment in EosPacketAssembler.Split(identifier, bytes))
        {
            Outgoing packet = new() { User = peer.User, Data = fragment, Reliability = reliability, Channel = (byte)(dropped ? 2 : 1) };
            (dropped ? realtime : reliable).Enqueue(packet);
            queuedBytes += fragment.Length;
        }
        return true;
    }
    /// <summary>
    /// Returns how many peers accepted the message, so 0 can mean no peers or all sends refused.
    /// </summary>
    public int SendToAll(byte[] bytes, LiteNetLib.DeliveryMethod delivery)
    { int count = 0; foreach (Peer peer in peers.Values) if (Send(peer.Id, bytes, delivery)) count++; return count; }
    /// <summary>
    /// Bypasses queues and the byte budget; handshake packets use it directly and leave Channel at
    /// 0.
    /// </summary>
    private Result SendNative(Outgoing packet)
    {
        SendPacketOptions options = new()
        {
            LocalUserId = runtime.User, RemoteUserId = packet.User, SocketId = socket, Channel = packet.Channel,
            Data = new ArraySegment<byte>(packet.Data), Reliability = packet.Reliability,
            AllowDelayedDelivery = true, DisableAutoAcceptConnection = false
        };
        return Api.SendPacket(ref options);
    }
    /// <summary>
    /// Fragments for users no longer allowed are discarded unsent. On LimitExceeded the head
    /// fragment stays queued for the next Update. Any other result is dequeued before being
    /// checked, so a failed send is not retried.
    /// </summary>
    private void Flush(Queue<Outgoing> queue, int limit)
    {
        for (int sent = 0; sent < limit && queue.Count > 0; sent++)
        {
            Outgoing packet = queue.Peek();
            if (!Allowed(packet.User)) { queuedBytes -= queue.Dequeue().Data.Length; continue; }
            Result result = SendNative(packet);
            if (result == Result.LimitExceeded) return;
            queuedBytes -= queue.Dequeue().Data.Length;
            EosRuntime.Check(result, "send P2P packet");
        }
    }
    /// <summary>
    /// Passes kick as true, so on a host the user is also removed from the lobby.
    /// </summary>
    public void Disconnect(int id)
    { if (peers.TryGetValue(id, out Peer peer)) Remove(peer, true); }
    /// <summary>
    /// Closes the connection, forgets the peer and its partial reassembly, then raises
    /// PeerDisconnected last.
    /// </summary>
    private void Remove(Peer peer, bool kick)
    {
        CloseConnectionOptions close = new() { LocalUserId = runtime.User, RemoteUserId = peer.User, SocketId = socket };
        Api.CloseConnection(ref close);
        peers.Remove(peer.Id);
        assembler.RemovePeer(peer.Id);
        if (kick && host) lobby.Kick(peer.User);
        PeerDisconnected?.Invoke(peer.Id);
    }
    /// <summary>
    /// Repeated calls do nothing. The disposed flag is set first so Update and Incoming return
    /// early. Peers are removed without kicking, remaining connections on the socket are closed,
    /// queues and budget are reset, and the lobby is closed.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (incomingNotification != 0) Api.RemoveNotifyPeerConnectionRequest(incomingNotification);
        if (closedNotification != 0) Api.RemoveNotifyPeerConnectionClosed(closedNotification);
        foreach (Peer peer in peers.Values.ToArray()) Remove(peer, false);
        CloseConnectionsOptions close = new() { LocalUserId = runtime.User, SocketId = socket };
        Api.CloseConnections(ref close);
        reliable.Clear(); realtime.Clear(); queuedBytes = 0;
        assembler.Clear();
        lobby.Close();
    }
}
