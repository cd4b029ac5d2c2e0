// Stand-in for the Steam SDK (Facepunch.Steamworks): relay sockets as loopback TCP; the listener's port is kept in sockets/<steamid>-<vport>.port of the shared temp folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamNetworkingSockets
    {
        public static T CreateRelaySocket<T>(int virtualPort = 0) where T : SocketManager, new()
        {
            T socket = new T();
            socket.Listen(virtualPort);
            return socket;
        }

        public static T ConnectRelay<T>(SteamId serverId, int virtualPort = 0) where T : ConnectionManager, new()
        {
            T manager = new T();
            manager.Connect(serverId, virtualPort);
            return manager;
        }
    }

    // Connection events and messages are queued by background threads and raised by Receive on the caller's thread.
    public class SocketManager
    {
        private readonly ConcurrentQueue<Action> events = new ConcurrentQueue<Action>();
        private readonly List<Link> links = new List<Link>();
        private TcpListener listener;
        private string portFile;
        private int port;

        public uint Socket { get; private set; }

        internal void Listen(int virtualPort)
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Socket = Link.NextId();
            portFile = Shared.PathOf("sockets", SteamClient.SteamId.Value + "-" + virtualPort + ".port");
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Shared.WriteAll(portFile, port.ToString());
            new Thread(Accepting) { IsBackground = true }.Start();
        }

        private void Accepting()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Link link = new Link(client, default, Frame, End);
                lock (links)
                {
                    links.Add(link);
                }
            }
        }

        private void Frame(Link link, byte kind, byte[] payload)
        {
            if (kind == Link.Hello && payload.Length == 8)
            {
                link.Remote = BitConverter.ToUInt64(payload, 0);
                link.Accepted = () => events.Enqueue(() => OnConnected(link.Connection, link.Info));
                events.Enqueue(() => OnConnecting(link.Connection, link.Info));
            }
            else if (kind == Link.Data && link.IsAccepted)
            {
                long number = ++link.Received, time = Stopwatch.GetTimestamp();
                // The channel is always 0 in this stub, whereas Steamworks reports the lane the
                // message came on.
                events.Enqueue(() => Link.Deliver(link, payload, (data, size) => OnMessage(link.Connection, link.Info.Identity, data, size, number, time, 0)));
            }
        }

        private void End(Link link)
        {
            if (link.Remote.Value != 0)
            {
                events.Enqueue(() => OnDisconnected(link.Connection, link.Info));
            }
        }

        public int Receive(int bufferSize = 32) => Link.Dispatch(events, bufferSize);

        public void Close()
        {
            listener?.Stop();
            lock (links)
            {
                links.ForEach(link => link.Close());
                links.Clear();
            }
            if (portFile != null && Shared.ReadAll(portFile) == port.ToString())
            {
                File.Delete(portFile);
            }
        }

        public virtual void OnConnecting(Connection connection, ConnectionInfo info)
        {
        }

        public virtual void OnConnected(Connection connection, ConnectionInfo info)
        {
        }

        public virtual void OnDisconnected(Connection connection, ConnectionInfo info)
        {
        }

        public virtual void OnMessage(Connection connection, NetIdentity identity, IntPtr data, int size, long messageNum, long recvTime, int channel)
        {
        }
    }

    // Connection events and messages are queued by a background thread and raised by Receive on the caller's thread.
    public class ConnectionManager
    {
        private readonly ConcurrentQueue<Action> events = new ConcurrentQueue<Action>();
        private Link link;

        public Connection Connection => link.Connection;

        internal void Connect(SteamId server, int virtualPort)
        {
            TcpClient client = null;
            string port = Shared.ReadAll(Shared.PathOf("sockets", server.Value + "-" + virtualPort + ".port"));
            try
            {
                if (port != null)
                {
                    client = new TcpClient();
                    client.Connect(IPAddress.Loopback, int.Parse(port));
                }
            }
            catch (Exception)
            {
                client?.Dispose();
                client = null;
            }
            link = new Link(client, server, Frame, ended => events.Enqueue(() => OnDisconnected(ended.Info)));
            link.Send(Link.Hello, BitConverter.GetBytes(SteamClient.SteamId.Value));
        }

        private void Frame(Link link, byte kind, byte[] payload)
        {
            if (kind == Link.Accept)
            {
                events.Enqueue(() => OnConnected(link.Info));
            }
            else if (kind == Link.Data)
            {
                long number = ++link.Received, time = Stopwatch.GetTimestamp();
                // As on the listening side, the channel is always 0 here, whereas Steamworks
                // reports the message's lane.
                events.Enqueue(() => Link.Deliver(link, payload, (data, size) => OnMessage(data, size, number, time, 0)));
            }
        }

        public int Receive(int bufferSize = 32) => Link.Dispatch(events, bufferSize);

        /// <summary>
        /// This stub ignores linger, reason and debugString; Steamworks passes them on when it
        /// closes the connection.
        /// </summary>
        public void Close(bool linger = false, int reason = 0, string debugString = "Closing Connection")
        {
            link?.Close();
        }

        public virtual void OnConnected(ConnectionInfo info)
        {
        }

        public virtual void OnDisconnected(ConnectionInfo info)
        {
        }

        public virtual void OnMessage(IntPtr data, int size, long messageNum, long recvTime, int channel)
        {
        }
    }

    // One TCP connection: frames are a 4-byte length, a kind byte and the payload; a ping is sent every second.
    internal sealed class Link
    {
        internal const byte Hello = 1, Accept = 2, Data = 3, Ping = 4, Pong = 5, Bye = 6;
        private static int lastId;
        private static readonly ConcurrentDictionary<uint, Link> open = new ConcurrentDictionary<uint, Link>();
        private static readonly Timer pinger = new Timer(_ =>
        {
            foreach (Link link in open.Values)
            {
                link.Send(Ping, BitConverter.GetBytes(Stopwatch.GetTimestamp()));
            }
        }, null, 1000, 1000);
        internal readonly uint Id = NextId();
        internal SteamId Remote;
        internal int RoundTrip;
        internal long Received;
        internal Action Accepted;
        internal bool IsAccepted;
        private bool closed, closedHere;
        private readonly TcpClient client;
        private readonly Action<Link, byte, byte[]> frame;
        private readonly Action<Link> end;

        internal Link(TcpClient client, SteamId remote, Action<Link, byte, byte[]> frame, Action<Link> end)
        {
            this.client = client;
            Remote = remote;
            this.frame = frame;
            this.end = end;
            if (client == null)
            {
                closed = true;
                end(this);
                return;
            }
            client.NoDelay = true;
            open[Id] = this;
            new Thread(Reading) { IsBackground = true }.Start();
            Send(Ping, BitConverter.GetBytes(Stopwatch.GetTimestamp()));
        }

        internal Connection Connection => new Connection { Id = Id };
        internal ConnectionInfo Info => new ConnectionInfo { Identity = new NetIdentity { SteamId = Remote } };

        internal static uint NextId() => (uint)Interlocked.Increment(ref lastId);

        internal static Link Find(uint id) => open.TryGetValue(id, out Link link) ? link : null;

        internal static int Dispatch(ConcurrentQueue<Action> events, int max)
        {
            int count = 0;
            while (count < max && events.TryDequeue(out Action raise))
            {
                raise();
                count++;
            }
            return count;
        }

        // Hands the message to the callback in unmanaged memory that is freed after the call. Messages that arrived
        // before the other side closed are still delivered; none are after this side closed.
        internal static void Deliver(Link link, byte[] payload, Action<IntPtr, int> call)
        {
            if (link.closedHere)
            {
                return;
            }
            IntPtr data = Marshal.AllocHGlobal(Math.Max(1, payload.Length));
            try
            {
                Marshal.Copy(payload, 0, data, payload.Length);
                call(data, payload.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
        }

        internal Result AcceptConnection()
        {
            if (IsAccepted)
            {
                return Result.Fail;
            }
            // Accepted, with the connected event queued, before the frame goes out: the other side may answer at once.
            IsAccepted = true;
            Accepted?.Invoke();
            return Send(Accept, Array.Empty<byte>()) ? Result.OK : Result.Fail;
        }

        internal bool Send(byte kind, byte[] payload)
        {
            byte[] bytes = new byte[5 + payload.Length];
            BitConverter.GetBytes(1 + payload.Length).CopyTo(bytes, 0);
            bytes[4] = kind;
            payload.CopyTo(bytes, 5);
            lock (this)
            {
                if (closed)
                {
                    return false;
                }
                try
                {
                    client.GetStream().Write(bytes, 0, bytes.Length);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        // A connection closed here raises no disconnect event here; the other side gets one. The socket is
        // closed once the other side closes too, so the last frames are not lost.
        internal void Close()
        {
            Send(Bye, Array.Empty<byte>());
            lock (this)
            {
                closed = closedHere = true;
            }
            open.TryRemove(Id, out _);
            try
            {
                client?.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception)
            {
            }
        }

        private void Reading()
        {
            try
            {
                Stream stream = client.GetStream();
                while (true)
                {
                    byte[] header = ReadExactly(stream, 5);
                    int length = BitConverter.ToInt32(header, 0);
                    if (length < 1 || length > 16 * 1024 * 1024)
                    {
                        break;
                    }
                    byte[] payload = ReadExactly(stream, length - 1);
                    if (header[4] == Bye)
                    {
                        break;
                    }
                    if (header[4] == Ping)
                    {
                        Send(Pong, payload);
                    }
                    else if (header[4] == Pong && payload.Length == 8)
                    {
                        RoundTrip = (int)((Stopwatch.GetTimestamp() - BitConverter.ToInt64(payload, 0)) * 1000 / Stopwatch.Frequency);
                    }
                    else if (!closed)
                    {
                        frame(this, header[4], payload);
                    }
                }
            }
            catch (Exception)
            {
            }
            bool local;
            lock (this)
            {
                local = closed;
                closed = true;
            }
            open.TryRemove(Id, out _);
            client.Close();
            if (!local)
            {
                end(this);
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            for (int read = 0; read < count;)
            {
                int got = stream.Read(bytes, read, count - read);
                if (got <= 0)
                {
                    throw new EndOfStreamException();
                }
                read += got;
            }
            return bytes;
        }
    }
}

namespace Steamworks.Data
{
    public struct Connection
    {
        public uint Id;

        public Result Accept() => Link.Find(Id)?.AcceptConnection() ?? Result.Fail;

        /// <summary>
        /// This stub ignores linger, reasonCode and debugString, which Steamworks hands to the
        /// closed connection.
        /// </summary>
        public void Close(bool linger = false, int reasonCode = 0, string debugString = "Closing Connection")
        {
            Link.Find(Id)?.Close();
        }

        /// <summary>
        /// This stub ignores sendType and laneIndex, so every message goes reliably and in order
        /// over the one TCP stream. Steamworks may drop messages sent unreliably.
        /// </summary>
        public Result SendMessage(byte[] data, SendType sendType = SendType.Reliable, ushort laneIndex = 0) => Link.Find(Id) is Link link && link.Send(Link.Data, data) ? Result.OK : Result.Fail;

        /// <summary>
        /// This stub ignores priorities and weights and only checks that the connection is open;
        /// Steamworks sets up the lanes.
        /// </summary>
        public Result ConfigureConnectionLanes(int[] priorities, ushort[] weights) => Link.Find(Id) != null ? Result.OK : Result.Fail;

        /// <summary>
        /// Only Ping is filled here, from this stub's one-second ping frames; the other status
        /// fields stay at their defaults, unlike in Steamworks.
        /// </summary>
        public ConnectionStatus QuickStatus() => new ConnectionStatus { Ping = Link.Find(Id)?.RoundTrip ?? 0 };
    }
}
