/*
 * Splits outgoing frames of up to MaximumFrame bytes into packets of at most PacketSize bytes,
 * each with a 14-byte header, and rebuilds them on receipt. Split is static and stateless. Accept
 * keeps partly received frames keyed by peer and sequence, and counts their bytes in allocated.
 * Prune, RemovePeer and Clear drop pending frames and keep that count in step. Accept prunes on
 * every call, so callers must pass it the same clock they pass to Prune.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ULTRAKILL.Bloodlink.Networking;

internal sealed class EosPacketAssembler
{
  internal const int PacketSize = 1170;
  internal const int Header = 14;
  internal const int ChunkSize = 1156;
  internal const int MaximumFrame = 1_048_592;
  private readonly Dictionary<(int Peer, uint Sequence), Pending> frames = new();
  /// <summary>
  /// Running total of Data lengths for pending frames; every add or removal in frames adjusts it by
  /// the same amount.
  /// </summary>
  private int allocated;
  internal int BufferedBytes => allocated;

  internal static IEnumerable<byte[]> Split(uint sequence, byte[] frame)
  {
    if(sequence == 0 || frame == null || frame.Length == 0 || frame.Length > MaximumFrame)
    throw new InvalidDataException("Invalid EOS frame.");
    // Ceiling division: a 2500-byte frame gives (2500 + 1155) / 1156 = 3 chunks of 1156, 1156 and
    // 188 bytes. At MaximumFrame this reaches 908, which still fits the ushort index and total
    // fields.
    int total = (frame.Length + ChunkSize - 1) / ChunkSize;
    for(int i = 0; i < total; i++)
    {
      int count = Math.Min(ChunkSize, frame.Length - i * ChunkSize);
      byte[] p = new byte[Header + count];
      // Header layout: bytes 0-1 are a fixed marker, 2-5 the sequence, 6-7 the chunk index, 8-9
      // the chunk total and 10-13 the full frame length, all in BitConverter's machine byte order.
      p[0] = 0xD3;
      p[1] = 1;
      Buffer.BlockCopy(BitConverter.GetBytes(sequence), 0, p, 2, 4);
      Buffer.BlockCopy(BitConverter.GetBytes((ushort)i), 0, p, 6, 2);
      Buffer.BlockCopy(BitConverter.GetBytes((ushort)total), 0, p, 8, 2);
      Buffer.BlockCopy(BitConverter.GetBytes(frame.Length), 0, p, 10, 4);
      Buffer.BlockCopy(frame, i * ChunkSize, p, Header, count);
      yield return p;
    }
  }

  internal byte[] Accept(int peer, byte[] packet, double now)
  {
    Prune(now);
    if(packet == null || packet.Length <= Header || packet.Length > PacketSize || packet[0] != 0xD3 || packet[1] != 1)
    return null;
    uint sequence = BitConverter.ToUInt32(packet, 2);
    ushort index = BitConverter.ToUInt16(packet, 6), total = BitConverter.ToUInt16(packet, 8);
    int size = BitConverter.ToInt32(packet, 10);
    // Rejects any header whose total, index or packet length disagrees with size, so the copy
    // below can never run past the end of Data.
    if(sequence == 0 || size < 1 || size > MaximumFrame || total != (size + ChunkSize - 1) / ChunkSize ||
        index >= total || packet.Length != Header + Math.Min(ChunkSize, size - index * ChunkSize))
      return null;
    // A one-chunk frame is copied out at once and never enters the pending table or the byte
    // budget.
    if(total == 1)
    {
      byte[] single = new byte[size];
      Buffer.BlockCopy(packet, Header, single, 0, size);
      return single;
    }
    var key = (peer, sequence);
    if(!frames.TryGetValue(key, out Pending value))
    {
      // Caps pending work at four maximum frames of bytes, 32 frames overall and 8 per peer; a
      // packet that would open a new frame beyond these limits is dropped.
      if(allocated + size > MaximumFrame * 4 || frames.Count >= 32 ||
          frames.Keys.Count(k => k.Peer == peer) >= 8)
          return null;
      value = new Pending { Data = new byte[size], Received = new bool[total], Started = now };
      frames.Add(key, value);
      allocated += size;
    }
    // A repeated chunk, or one whose size or total differs from the first packet seen for this
    // key, is ignored without changing state.
    if(value.Data.Length != size || value.Received.Length != total || value.Received[index])
    return null;
    Buffer.BlockCopy(packet, Header, value.Data, index * ChunkSize, packet.Length - Header);
    value.Received[index] = true;
    if(++value.Count != total)
      return null;
    frames.Remove(key);
    allocated -= size;
    return value.Data;
  }

  internal void Prune(double now)
  {
    // ToArray snapshots the matches so entries can be removed while iterating; frames started more
    // than 10 units of now ago are discarded unfinished.
    foreach(var old in frames.Where(pair => now - pair.Value.Started > 10).ToArray())
    {
      allocated -= old.Value.Data.Length;
      frames.Remove(old.Key);
    }
  }

  internal void RemovePeer(int peer)
  {
    foreach(var old in frames.Where(pair => pair.Key.Peer == peer).ToArray())
    {
      allocated -= old.Value.Data.Length;
      frames.Remove(old.Key);
    }
  }

  internal void Clear()
  {
    frames.Clear();
    allocated = 0;
  }

  private sealed class Pending
  {
    internal byte[] Data;
    internal bool[] Received;
    internal int Count;
    internal double Started;
  }
}
