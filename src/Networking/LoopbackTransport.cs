/*
 * Carries length-prefixed byte messages between processes over TCP on the loopback address, with
 * the instance acting either as the listening host or as a connecting client. Each frame is a
 * 4-byte length written by BitConverter followed by that many payload bytes. Send and SendToAll
 * only queue frames. Update must be called repeatedly to accept connections, read frames and flush
 * the queues, using non-blocking sockets. All peer state is guarded by one lock, and every event
 * is raised while that lock is held.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal sealed class LoopbackTransport : IOnlineTransport, IDisposable
    {
        internal const int Port = 4262;

        /// <summary>
        /// Largest payload accepted in either direction, 1,048,592 bytes; the 4-byte prefix is not
        /// counted.
        /// </summary>
        private const int MaxFrame = 1024 * 1024 + 16;

        /// <summary>
        /// Per-connection state. HeaderRead counts prefix bytes gathered across partial receives. A
        /// non-null Body means the prefix is complete and Read is the fill offset. Write is the
        /// offset already sent from the head of Outgoing, and Queued totals the queued framed
        /// bytes.
        /// </summary>
        private sealed class Peer
        {
            internal int Id;
            internal readonly byte[] Header = new byte[4];
            internal int HeaderRead;
            internal byte[] Body;
            internal int Read;
            internal readonly Queue<byte[]> Outgoing = new Queue<byte[]>();
            internal int Write;
            internal int Queued;
            internal Socket Socket;
        }

        private readonly object gate = new object();
        private readonly List<Peer> peers = new List<Peer>();
        private TcpListener listener;
        /// <summary>
        /// A client's only peer is the host with id 1; peers accepted by a host get 2, 3 and so on,
        /// and ids are never reused.
        /// </summary>
        private int nextId = 2;
        private bool disposed;
        /// <summary>
        /// Set by the client constructor so that PeerConnected(1) is raised on the first Update,
        /// once handlers can be attached.
        /// </summary>
        private bool announce;

        public event Action<int> PeerConnected;
        public event Action<int> PeerDisconnected;
        public event Action<int, byte[]> PacketReceived;

        public int PeerCount { get { lock (gate) return peers.Count; } }

        internal LoopbackTransport(bool host)
        {
            if (host)
            {
                listener = new TcpListener(IPAddress.Loopback, Port);
                listener.Start(3);
                return;
            }

            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // Connect runs while the socket is still blocking; Configure switches it to
                // non-blocking afterwards. On failure the socket is disposed and the exception
                // passes to the caller.
                socket.Connect(IPAddress.Loopback, Port);
                Configure(socket);
                peers.Add(new Peer { Id = 1, Socket = socket });
                announce = true;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        private static void Configure(Socket socket)
        {
            socket.NoDelay = true;
            socket.Blocking = false;
        }

        public void Update()
        {
            lock (gate)
            {
                if (disposed) return;
                if (announce)
                {
                    announce = false;
                    PeerConnected?.Invoke(1);
                }
                if (listener != null && listener.Pending())
                {
                    Socket accepted = listener.AcceptSocket();
                    Configure(accepted);
                    // A host keeps at most three peers. A fourth connection is closed at once and
                    // raises no event. At most one connection is accepted per Update.
                    if (peers.Count >= 3)
                        accepted.Dispose();
                    else
                    {
                        Peer peer = new Peer { Id = nextId++, Socket = accepted };
                        peers.Add(peer);
                        PeerConnected?.Invoke(peer.Id);
                    }
                }

                // Iterates a copy because Remove, including from event handlers, changes the list
                // during the loop.
                Peer[] snapshot = peers.ToArray();
                for (int i = 0; i < snapshot.Length; i++)
                {
                    Peer peer = snapshot[i];
                    try
                    {
                        // A socket that polls readable with no bytes available has been closed by
                        // the other side.
                        if (peer.Socket.Poll(0, SelectMode.SelectRead) && peer.Socket.Available == 0)
                        {
                            Remove(peer);
                            continue;
                        }

                        // Per-peer budgets for one Update are 256 KiB read and 128 complete
                        // packets, so one busy peer cannot hold the loop indefinitely.
                        int remaining = 256 * 1024;
                        int packetsRead = 0;
                        while (peer.Socket.Available > 0 && remaining > 0 && packetsRead < 128)
                        {
                            if (peer.Body == null)
                            {
                                int read = peer.Socket.Receive(peer.Header, peer.HeaderRead,
                                    4 - peer.HeaderRead, SocketFlags.None);
                                if (read == 0) { Remove(peer); break; }
                                peer.HeaderRead += read;
                                remaining -= read;
                                if (peer.HeaderRead == 4)
                                {
                                    // Decoded in the same byte order Send wrote it. A zero,
                                    // negative or oversize length drops the peer instead of
                                    // allocating.
                                    int length = BitConverter.ToInt32(peer.Header, 0);
                                    if (length < 1 || length > MaxFrame)
                                    {
                                        Remove(peer);
                                        break;
                                    }
                                    peer.Body = new byte[length];
                                    peer.Read = 0;
                                }
                                // Returns to the loop top so the body is read in the same pass
                                // when bytes remain.
                                continue;
                            }

                            int bodyRead = peer.Socket.Receive(peer.Body, peer.Read,
                                Math.Min(peer.Body.Length - peer.Read, remaining), SocketFlags.None);
                            if (bodyRead == 0) { Remove(peer); break; }
                            peer.Read += bodyRead;
                            remaining -= bodyRead;
                            if (peer.Read == peer.Body.Length)
                            {
                                byte[] packet = peer.Body;
                                peer.Body = null;
                                peer.HeaderRead = 0;
                                packetsRead++;
                                // Body is cleared before the event, so a handler that reenters
                                // Send or Update, which the reentrant lock permits, sees the peer
                                // ready for the next header.
                                PacketReceived?.Invoke(peer.Id, packet);
                            }
                        }

                        // Sending gets its own 256 KiB budget per peer per Update.
                        remaining = 256 * 1024;
                        while (peer.Outgoing.Count > 0 && remaining > 0)
                        {
                            byte[] outgoing = peer.Outgoing.Peek();
                            int sent = peer.Socket.Send(outgoing, peer.Write,
                                Math.Min(outgoing.Length - peer.Write, remaining), SocketFlags.None);
                            peer.Write += sent;
                            remaining -= sent;
                            if (peer.Write == outgoing.Length)
                            {
                                peer.Outgoing.Dequeue();
                                peer.Queued -= outgoing.Length;
                                peer.Write = 0;
                            }
                            // Stops if the socket took nothing; Write keeps any partial progress
                            // for the next Update.
                            if (sent == 0) break;
                        }
                    }
                    catch (SocketException socketError)
                        when (socketError.SocketErrorCode == SocketError.WouldBlock) { }
                    catch (SocketException) { Remove(peer); }
                    catch (ObjectDisposedException) { Remove(peer); }
                }
            }
        }

        public bool Send(int id, byte[] bytes, DeliveryMethod delivery)
        {
            lock (gate)
            {
                if (disposed || bytes == null || bytes.Length == 0 ||
                    bytes.Length > MaxFrame) return false;
                Peer peer = peers.Find(p => p.Id == id);
                if (peer == null) return false;
                // Caps a peer's unsent backlog at 8 MiB. For example, with 8,388,000 queued, a
                // 600-byte payload (604 framed) exceeds 8,388,608, so the peer is disconnected.
                if (peer.Queued + bytes.Length + 4 > 8 * 1024 * 1024)
                {
                    Remove(peer);
                    return false;
                }
                byte[] framed = new byte[bytes.Length + 4];
                // The prefix holds the payload length only, excluding its own 4 bytes, matching
                // what Update expects.
                Buffer.BlockCopy(BitConverter.GetBytes(bytes.Length), 0, framed, 0, 4);
                Buffer.BlockCopy(bytes, 0, framed, 4, bytes.Length);
                peer.Outgoing.Enqueue(framed);
                peer.Queued += framed.Length;
                return true;
            }
        }

        public int SendToAll(byte[] bytes, DeliveryMethod delivery)
        {
            lock (gate)
            {
                int sent = 0;
                // Counts only peers that accepted the frame. Send may remove a peer over its
                // backlog limit, hence the copy.
                Peer[] snapshot = peers.ToArray();
                for (int i = 0; i < snapshot.Length; i++)
                    if (Send(snapshot[i].Id, bytes, delivery)) sent++;
                return sent;
            }
        }

        /// <summary>
        /// Callers must hold the lock. Returns early for a peer already removed, so
        /// PeerDisconnected fires once per peer.
        /// </summary>
        private void Remove(Peer peer)
        {
            if (!peers.Remove(peer)) return;
            peer.Socket.Dispose();
            peer.Outgoing.Clear();
            PeerDisconnected?.Invoke(peer.Id);
        }

        public void Disconnect(int id)
        {
            lock (gate)
            {
                Peer peer = peers.Find(p => p.Id == id);
                if (peer != null) Remove(peer);
            }
        }

        /// <summary>
        /// Closes every socket without raising PeerDisconnected. Afterwards Update and Send do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                listener?.Stop();
                foreach (Peer peer in peers) peer.Socket.Dispose();
                peers.Clear();
            }
        }
    }
}
