/*
 * Carries game packets between Steam lobby members over relay connections, either as the listening
 * host with at most three peers or as a guest connected to the lobby owner. Socket callbacks feed
 * Connecting, Connected, Message and Remove, which register peers by connection id, run a password
 * handshake and reassemble fragments. Update must be called regularly to pump receives, enforce
 * lobby membership and timeouts, and flush the two queues that Send fills. All state is shared
 * under one lock, and failures seen in callbacks are stored and rethrown from the next Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Steamworks;
using Steamworks.Data;
using ULTRAKILL.Bloodlink.Networking;
namespace ULTRAKILL.Bloodlink.Networking {
internal sealed class SteamTransport:IOnlineTransport,IDisposable {
/// <summary>
/// QueueLimit caps the bytes waiting in both send queues together at 8,388,608.
/// </summary>
const int Port=4261,QueueLimit=8*1024*1024;
/// <summary>
/// peers is keyed by Steam connection id, while callers address peers by the Id stored inside each
/// Peer.
/// </summary>
private readonly SteamRuntime runtime;readonly SteamLobbyService lobby;readonly object gate=new object();readonly Dictionary<uint,Peer> peers=new Dictionary<uint,Peer>();
private sealed class Peer{
/// <summary>
/// A host numbers its peers 2, 3, 4 from nextPeer, and a guest gives its host Id 1. Started times
/// the 3 s and 30 s grace periods in Update.
/// </summary>
public int Id;public Connection Connection;public SteamId User;public double Started;public bool Ready,MultipleLanes,PasswordAccepted;
readonly Func<int> readPing;readonly TimedLatencyCache ping=new TimedLatencyCache();
public Peer(){readPing=ReadNativePing;}
int ReadNativePing(){return Connection.QuickStatus().Ping;}
/// <summary>
/// PeerSnapshot copies up to three peers into a struct so loops can call Authorize or Remove, which
/// change the dictionary, without iterating it. A fourth Add throws, and every index from 2 up
/// reads the third slot.
/// </summary>
internal int Ping(double now){return ping.Read(now,readPing);}};private struct PeerSnapshot {Peer first;Peer second;Peer third;internal int Count;internal void Add(Peer peer) {switch(Count++) {case 0:first=peer;return;case 1:second=peer;return;case 2:third=peer;return;default:throw new InvalidOperationException("Steam peer capacity exceeded.");}}internal Peer this[int index]{get{switch(index) {case 0:return first;case 1:return second;default:return third;}}}}
    private PeerSnapshot CapturePeers() {
        PeerSnapshot values=new PeerSnapshot();
        foreach(Peer peer in peers.Values) values.Add(peer);
        return values;
    }
private readonly Queue<Outgoing> reliable=new Queue<Outgoing>(),realtime=new Queue<Outgoing>();readonly SteamPacketAssembler assembler=new SteamPacketAssembler();
/// <summary>
/// PendingFragment keeps a fragment the socket refused so the same bytes are retried later.
/// BackpressureSince is 0 while no LimitExceeded streak is running.
/// </summary>
private sealed class Outgoing{public int Peer;public byte[] Bytes;public DeliveryMethod Delivery;public double Enqueued;public System.Collections.Generic.IEnumerator<byte[]> Fragments;public byte[] PendingFragment;public double BackpressureSince;}
private readonly bool host;readonly String key;readonly SteamId owner;private HostSocket socket;
public sealed class HostSocket:SocketManager{internal SteamTransport Transport;public override void OnConnecting(Connection c,ConnectionInfo i){Transport?.Connecting(c,i);}public override void OnConnected(Connection c,ConnectionInfo i){base.OnConnected(c,i);Transport?.Connected(c,i);}public override void OnDisconnected(Connection c,ConnectionInfo i){Transport?.Remove(c);}public override void OnMessage(Connection c,NetIdentity n,IntPtr d,int s,long q,long t,int ch){Transport?.Message(c,d,s);}}
public sealed class GuestConnection:ConnectionManager{internal SteamTransport Transport;public override void OnConnected(ConnectionInfo i){Transport?.Connected(Connection,i);}public override void OnDisconnected(ConnectionInfo i){Transport?.Remove(Connection);}public override void OnMessage(IntPtr d,int s,long q,long t,int ch){Transport?.Message(Connection,d,s);}}
private GuestConnection client;
public event Action<int> PeerConnected,PeerDisconnected;public event Action<int,byte[]> PacketReceived;
/// <summary>
/// If opening the socket or connection fails, Dispose closes whatever was created, including the
/// lobby, before the exception is rethrown. started anchors the guest's 35 s timeout.
/// </summary>
public SteamTransport(SteamRuntime runtime,SteamLobbyService lobby,bool host,string key){this.runtime=runtime;this.lobby=lobby;this.host=host;this.key=key;owner=lobby.Owner;started=runtime.Seconds;try{if(host){socket=SteamNetworkingSockets.CreateRelaySocket<HostSocket>(Port);socket.Transport=this;if((uint)socket.Socket==0)throw new InvalidOperationException("Steam could not open the P2P listening socket.");}else{client=SteamNetworkingSockets.ConnectRelay<GuestConnection>(owner,Port);client.Transport=this;if(client.Connection.Id==0)throw new InvalidOperationException("Steam could not connect to the room host.");}}catch{Dispose();throw;}}
private int nextPeer=2;
private double started;
private int queuedBytes;private uint sequence;private bool disposed,failedSend;private Exception failure;private double nextMembership;
/// <summary>
/// A user is allowed when it is not the local user, is in the lobby and, on a guest, is the lobby
/// owner. Update rechecks this every 0.5 s.
/// </summary>
bool Allowed(SteamId user){return user!=SteamClient.SteamId&&lobby.Contains(user)&&(host||user==owner);}
/// <summary>
/// Rejects zero or self ids, a guest hearing from anyone but the owner, a second connection from
/// the same user, or a fourth peer. Lobby membership is left to Authorize and Update. A host keeps
/// the peer only if Accept succeeds.
/// </summary>
void Connecting(Connection connection,ConnectionInfo info){lock(gate){SteamId user=info.Identity.SteamId;if(disposed||user.Value==0||user==SteamClient.SteamId||(!host&&user!=owner)||peers.Values.Any(p=>p.User==user)||peers.Count>=3){connection.Close(false,0,"Not an eligible room member");return;}peers[connection.Id]=new Peer{Id=host?nextPeer++:1,Connection=connection,User=info.Identity.SteamId,Started=runtime.Seconds};if(host&&connection.Accept()!=Result.OK)Remove(connection);}}
/// <summary>
/// A guest registers its host here because GuestConnection forwards no connecting callback. Lanes
/// 0, 1 and 2 get priorities 20, 10 and 0; if that fails, Flush uses lane 0 only. The guest then
/// sends kind 1 with the key.
/// </summary>
void Connected(Connection connection,ConnectionInfo info){lock(gate){if(!host&&!peers.ContainsKey(connection.Id))Connecting(connection,info);if(!peers.ContainsKey(connection.Id)){connection.Close(false,0,"Closing Connection");return;}peers[connection.Id].MultipleLanes=connection.ConfigureConnectionLanes(new[]{20,10,0},new ushort[]{1,1,1})==Result.OK;if(!host)Control(connection,1,key);}}
/// <summary>
/// Control packets are a kind byte plus UTF-8 text: 1 is the password, 2 is acceptance and 4 is
/// rejection. Kind 3 marks the data fragments sent by Flush.
/// </summary>
void Control(Connection connection,byte kind,string text=""){byte[] value=Encoding.UTF8.GetBytes(text), packet=new byte[value.Length+1];packet[0]=kind;Buffer.BlockCopy(value,0,packet,1,value.Length);var result=connection.SendMessage(packet,SendType.Reliable|SendType.NoNagle);if(result!=Result.OK) {
    // Never leave a queued peer looking alive merely because the handshake
    // message could not be queued. A guest must fail; a host drops the peer.
    if(host)Remove(connection); else failedSend=true;
}}
        void Message(Connection connection,IntPtr data,int size){
lock(gate){
// Empty messages, messages over 1171 bytes and messages from unknown connections are ignored. So
// are unknown kinds and kinds that arrive on the wrong side or at the wrong handshake stage.
if(disposed||size<1||size>1171||!peers.TryGetValue(connection.Id,out Peer peer))return;
                    byte kind=Marshal.ReadByte(data);
                    if(kind==1&&host&&!peer.Ready){
                        byte[] text=size==1?Array.Empty<byte>():new byte[size-1];
                        if(text.Length>0)Marshal.Copy(IntPtr.Add(data,1),text,0,text.Length);
                        if(Encoding.UTF8.GetString(text)!=key){
                            // Mark the terminal outcome rather than letting a guest
                            // reconnect forever and masquerade as a transport fault.
                            Control(connection,4,"");
                            connection.Close(true,0,"Wrong password or unauthorized member");
                            Remove(connection);return;
                        }
                        // A correct password is not enough: Authorize also needs lobby membership,
                        // and Update retries it every 0.5 s.
                        peer.PasswordAccepted=true;
                        Authorize(peer);
                    }else if(kind==2&&!host&&!peer.Ready){
                        // A guest's host becomes usable only when kind 2 arrives. Kind 4 below is
                        // only stored, and the next Update throws it.
                        peer.Ready=true;PeerConnected?.Invoke(peer.Id);
                    }else if(kind==4&&!host){failure=new InvalidOperationException("The Steam room password is incorrect.");
                    }else if(kind==3&&peer.Ready&&size>1){
                        // PacketReceived is raised only when Accept returns a packet, and it is
                        // raised while gate is still held.
                        byte[] cargo=new byte[size-1];Marshal.Copy(IntPtr.Add(data,1),cargo,0,cargo.Length);
                        byte[] complete=assembler.Accept(peer.Id,cargo,runtime.Seconds);
                        if(complete!=null)PacketReceived?.Invoke(peer.Id,complete);
                    }
                }
        }
    void Authorize(Peer peer){if(!host||peer.Ready||!peer.PasswordAccepted||!Allowed(peer.User))return;
this.Control(peer.Connection,2);
// Control removes the peer if the acceptance cannot be queued, so readiness is set only while the
// peer is still registered.
if(!this.peers.ContainsKey(peer.Connection.Id))return;
peer.Ready=true;PeerConnected?.Invoke(peer.Id);
}
        /// <summary>
        /// Drops the peer's reassembly state and queued sends, and reports a disconnect only if
        /// PeerConnected had been raised. On a guest, any loss of the host becomes a stored failure
        /// unless one already exists or the transport is disposed.
        /// </summary>
        void Remove(Connection connection){lock(gate){if(!peers.TryGetValue(connection.Id,out Peer peer))return;peers.Remove(connection.Id);assembler.RemovePeer(peer.Id);PurgePeerQueue(reliable,peer.Id);PurgePeerQueue(realtime,peer.Id);connection.Close(false,0,"Closing Connection");if(peer.Ready)PeerDisconnected?.Invoke(peer.Id);if(!host&&!disposed&&failure==null)failure=new InvalidOperationException("Steam P2P connection to the host closed.");}}
void PurgePeerQueue(Queue<Outgoing> queue,int peer){
// Rotates the queue exactly once: other peers' entries are re-enqueued in their original order,
// and matching entries release their bytes.
for(int i=queue.Count;i-->0;){
Outgoing packet=queue.Dequeue();
if(packet.Peer!=peer){queue.Enqueue(packet);continue;}
queuedBytes-=packet.Bytes.Length;packet.Fragments?.Dispose();
}
}
/// <summary>
/// Stored callback failures are thrown here first. After the membership sweep, it receives up to
/// 128 messages per socket and drops peers still unready after 30 s. A guest without a ready host
/// times out 35 s after construction. Finally the realtime queue is flushed before the reliable
/// one.
/// </summary>
public void Update(){lock(gate){if(disposed)return;if(!runtime.IsReady)throw new InvalidOperationException("Steam connection is unavailable.");if(failure!=null)throw failure;if(failedSend)throw new InvalidOperationException("Steam send queue is full or the connection failed.");
if(!host&&lobby.Owner!=owner)throw new InvalidOperationException("The Steam room host has left.");
// Every 0.5 s, allowed peers are offered Authorize. Other peers are removed if they are ready, or
// once 3 s have passed since registration, which gives newcomers time to appear in the lobby.
if(runtime.Seconds>=nextMembership){nextMembership=runtime.Seconds+.5;PeerSnapshot snapshot=CapturePeers();
for(int i=0;i<snapshot.Count;i++){
var peer=snapshot[i];
if(Allowed(peer.User))Authorize(peer);
else if(peer.Ready||runtime.Seconds-peer.Started>3.0)Remove(peer.Connection);
}
}
// Keep relay and control latency short; bulk state must not starve the receive pump.
socket?.Receive(128);client?.Receive(128);PeerSnapshot active=CapturePeers();for(int i=0;i<active.Count;i++){ if(!active[i].Ready&&runtime.Seconds-active[i].Started>30.0)Remove(active[i].Connection); }if(!host&&!HasReadyPeer()&&runtime.Seconds-started>35.0)throw new TimeoutException("Steam P2P connection timed out.");Flush(realtime,48);Flush(reliable,96);assembler.Prune(runtime.Seconds);}}
        /// <summary>
        /// Each loop either sends or drops one fragment, up to budget. Packets for unready peers,
        /// and realtime packets older than 0.15 s, are dropped. Packets over ChunkSize are forced
        /// reliable, on lane 2 where lanes are configured. Sequence numbers skip 0 on wraparound. A
        /// failed unreliable fragment is discarded. A reliable LimitExceeded stops this queue and
        /// retries the same fragment next Update; after 3 s of that, or on any other error, a host
        /// drops the peer and a guest fails.
        /// </summary>
        void Flush(Queue<Outgoing> queue,int budget){while(budget-- >0&&queue.Count>0){Outgoing packet=queue.Peek();Peer peer=FindPeer(packet.Peer,true);if(peer==null||(queue==realtime&&runtime.Seconds-packet.Enqueued>.15)){queue.Dequeue();queuedBytes-=packet.Bytes.Length;packet.Fragments?.Dispose();continue;}SendType type=(packet.Delivery==DeliveryMethod.Unreliable||packet.Delivery==DeliveryMethod.Sequenced?SendType.Unreliable:SendType.Reliable)|SendType.NoNagle;if(packet.Bytes.Length>SteamPacketAssembler.ChunkSize)type=SendType.Reliable|SendType.NoNagle;ushort lane=(ushort)(packet.Bytes.Length>SteamPacketAssembler.ChunkSize?2:packet.Delivery==DeliveryMethod.ReliableOrdered?1:0);if(!peer.MultipleLanes)lane=0;if(packet.Fragments==null){unchecked{if(++sequence==0)sequence++;}packet.Fragments=SteamPacketAssembler.Split(sequence,packet.Bytes).GetEnumerator();}if(packet.PendingFragment==null){if(!packet.Fragments.MoveNext()){queue.Dequeue();queuedBytes-=packet.Bytes.Length;packet.Fragments.Dispose();continue;}byte[] fragment=packet.Fragments.Current;packet.PendingFragment=new byte[fragment.Length+1];packet.PendingFragment[0]=3;Buffer.BlockCopy(fragment,0,packet.PendingFragment,1,fragment.Length);}Result result=peer.Connection.SendMessage(packet.PendingFragment,type,lane);if(result==Result.OK){packet.PendingFragment=null;packet.BackpressureSince=0;}else if((type&SendType.Reliable)==0) packet.PendingFragment=null;else{if(result==Result.LimitExceeded){if(packet.BackpressureSince==0)packet.BackpressureSince=runtime.Seconds;if(runtime.Seconds-packet.BackpressureSince<3.0)return;}if(host)Remove(peer.Connection);else failedSend=true;}}}
        /// <summary>
        /// Bytes are queued by reference, so the array must stay unchanged until it is flushed.
        /// Over the limit, a realtime packet is simply refused, while a reliable one costs a host
        /// that peer or fails a guest. For example, with 8,388,000 bytes queued, a 1,000-byte
        /// reliable send would exceed 8,388,608.
        /// </summary>
        public bool Send(int id,byte[] bytes,DeliveryMethod delivery){lock(gate){if(disposed||bytes==null||bytes.Length==0||bytes.Length>SteamPacketAssembler.MaximumFrame||FindPeer(id,true)==null)return false;bool realtime=delivery==DeliveryMethod.Unreliable||delivery==DeliveryMethod.Sequenced;if(queuedBytes+bytes.Length>QueueLimit){if(!realtime){if(host){Peer overflowed=FindPeer(id);if(overflowed!=null)Remove(overflowed.Connection);}else failedSend=true;}return false;}(realtime?this.realtime:reliable).Enqueue(new Outgoing{Peer=id,Bytes=bytes,Delivery=delivery,Enqueued=runtime.Seconds});queuedBytes+=bytes.Length;return true;}}
        /// <summary>
        /// Uses a snapshot because Send may remove peers on overflow. Returns how many ready peers
        /// accepted the packet.
        /// </summary>
        public int SendToAll(byte[] bytes,DeliveryMethod delivery){lock(gate){int queued=0;PeerSnapshot snapshot=CapturePeers();for(int i=0;i<snapshot.Count;i++){var peer=snapshot[i];if(peer.Ready&&this.Send(peer.Id,bytes,delivery))queued++;}return queued;}}
internal int Ping(int id){lock(gate){Peer peer=FindPeer(id,true);return peer==null?0:peer.Ping(runtime.Seconds);}}
internal ulong UserId(int id){lock(gate){Peer peer=FindPeer(id,true);return peer==null?0:peer.User.Value;}}
/// <summary>
/// Unlike the other lookups, this also reaches peers still in the handshake. A host bans the user
/// from the lobby before removing the peer.
/// </summary>
public void Disconnect(int id){lock(gate){Peer peer=FindPeer(id);if(peer==null)return;if(host)lobby.Ban(peer.User);Remove(peer.Connection);}}
Peer FindPeer(int id,bool readyOnly=false){foreach(var p in peers.Values)if(p.Id==id&&(!readyOnly||p.Ready))return p;return null;}
bool HasReadyPeer(){foreach(var p in peers.Values)if(p.Ready)return true;return false;}
public int PeerCount { get { lock(gate){int count=0;foreach(var p in peers.Values)if(p.Ready)count++;return count;} } }
/// <summary>
/// Clears peers directly, so no PeerDisconnected is raised and later close callbacks find nothing
/// to remove.
/// </summary>
public void Dispose(){lock(gate){if(disposed)return;disposed=true;foreach(var p in peers.Values)p.Connection.Close(false,0,"Closing Connection");foreach(var p in reliable.Concat(realtime))p.Fragments?.Dispose();peers.Clear();reliable.Clear();realtime.Clear();queuedBytes=0;client?.Close(false,0,"Closing Connection");socket?.Close();lobby.Close();}}
}
}
