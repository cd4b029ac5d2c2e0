/*
 * Splits byte frames into packets of at most 1170 bytes and reassembles them per peer and sequence
 * number. Each packet has a 14-byte header: marker bytes 211 and 1, then sequence, chunk index,
 * chunk count and total frame length, written little-endian. `Accept` buffers partial frames under
 * fixed limits on bytes, frame count and frames per peer. `Prune`, called on each `Accept`, drops
 * reassemblies older than 10 seconds.
 */
using System;using System.Collections.Generic;namespace ULTRAKILL.Bloodlink.Networking;
using System.IO;
internal sealed class SteamPacketAssembler
{
  /// <summary>
  /// `ChunkSize` is 1156. The largest frame needs 908 chunks, which fits the 16-bit index and count
  /// fields.
  /// </summary>
  internal const int PacketSize=1170,Header=14,ChunkSize=PacketSize-Header,MaximumFrame=1048592;
  private sealed class Pending{internal byte[]Data=null!;internal bool[]Received=null!;internal int Count;internal double Started;}
  private int allocated;
  private readonly Dictionary<(int Peer,uint Sequence),Pending>frames=[];
  private readonly List<(int,uint)>expired=new(32);
  internal int BufferedBytes=>allocated;
  internal static IEnumerable<byte[]>Split(uint sequence,byte[]frame)
  {
    if(sequence==0||frame==null||frame.Length==0||frame.Length>MaximumFrame)throw new InvalidDataException("Invalid Steam frame.");
    // This is ceiling division. A 2500-byte frame gives (2500+1155)/1156 = 3 chunks of 1156, 1156
    // and 188 bytes.
    var count=(frame.Length+ChunkSize-1)/ChunkSize;
    for(int index=0;index<count;index++)
    {
      var length=Math.Min(ChunkSize,frame.Length-index*ChunkSize);var packet=new byte[Header+length];
      packet[0]=211;packet[1]=1;Write32(packet,2,sequence);Write16(packet,6,(ushort)index);Write16(packet,8,(ushort)count);Write32(packet,10,(uint)frame.Length);
      Buffer.BlockCopy(frame,index*ChunkSize,packet,Header,length);
      yield return packet;
    }
  }
  private static void Write16(byte[]destination,int offset,ushort value){destination[offset]=(byte)value;destination[offset+1]=(byte)(value>>8);}
  private static void Write32(byte[]destination,int offset,uint value){destination[offset]=(byte)value;destination[offset+1]=(byte)(value>>8);destination[offset+2]=(byte)(value>>16);destination[offset+3]=(byte)(value>>24);}
  private int FramesForPeer(int peer){int count=0;foreach(var key in frames.Keys)if(key.Peer==peer)count++;return count;}
  internal byte[]? Accept(int peer,byte[]?packet,double now)
  {
    Prune(now);
    if(packet==null||packet.Length<=Header||packet.Length>PacketSize||packet[0]!=211||packet[1]!=1)return null;
    var sequence=BitConverter.ToUInt32(packet,2);var index=BitConverter.ToUInt16(packet,6);var total=BitConverter.ToUInt16(packet,8);var frame=BitConverter.ToInt32(packet,10);
    // The header must be self-consistent. Its count must equal the chunks implied by the frame
    // length, and the packet length must equal the expected size of that chunk.
    if(sequence==0||frame<1||frame>MaximumFrame||total!=(frame+ChunkSize-1)/ChunkSize||index>=total||packet.Length!=Header+Math.Min(ChunkSize,frame-index*ChunkSize))return null;
    // Single-chunk frames are copied out directly and never buffered.
    if(total==1){var single=new byte[frame];Buffer.BlockCopy(packet,Header,single,0,frame);return single;}
    // A new reassembly is refused if it would exceed 4194368 buffered bytes, 32 pending frames, or
    // 8 frames for this peer. Its full size is reserved at once.
    var key=(peer,sequence);if(!frames.TryGetValue(key,out var pending)){if(allocated+frame>4194368||frames.Count>=32||FramesForPeer(peer)>=8)return null;pending=new(){Data=new byte[frame],Received=new bool[total],Started=now};frames.Add(key,pending);allocated+=frame;}
    // Drops duplicate chunks and chunks whose header disagrees with the first one seen for this
    // key.
    if(pending.Data.Length!=frame||pending.Received.Length!=total||pending.Received[index])return null;
    Buffer.BlockCopy(packet,Header,pending.Data,index*ChunkSize,packet.Length-Header);pending.Received[index]=true;
    if(++pending.Count!=total)return null;
    // Returns the completed frame and releases its reserved bytes.
    frames.Remove(key);allocated-=frame;return pending.Data;
  }
  internal void Prune(double now)
  {
    if(frames.Count==0)return;
    expired.Clear();
    // `now` must come from the same clock as the `Started` values.
    foreach(var item in frames)if(now-item.Value.Started>10)expired.Add(item.Key);
    RemoveSelected();
  }
  internal void RemovePeer(int peer)
  {
    if(frames.Count==0)return;
    expired.Clear();
    foreach(var item in frames)if(item.Key.Peer==peer)expired.Add(item.Key);
    RemoveSelected();
  }
  private void RemoveSelected()
  {
    // Keys are gathered first because entries cannot be removed while `frames` is being
    // enumerated.
    foreach(var key in expired){allocated-=frames[key].Data.Length;frames.Remove(key);}
    expired.Clear();
  }
  internal void Clear()
  {
    frames.Clear();expired.Clear();allocated=0;
  }
}
