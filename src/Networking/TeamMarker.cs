/*
 * Packs team markers into fixed-size little-endian frames: a 17-byte request (sequence, x, y, z,
 * kind) and a 21-byte relay that adds the owning player id in front. Both directions run the same
 * Validate, so a bad marker is rejected before it is written and after it is read.
 */
using System;
using System.IO;
using UnityEngine;
namespace ULTRAKILL.Bloodlink.Networking {
/// <summary>
/// OwnerPlayerId stays 0 on markers decoded from requests, because only relays carry it.
/// </summary>
public sealed class TeamMarker {
    public uint OwnerPlayerId,Sequence;
    public Vector3 Position;
    public byte Kind;
}
public static class TeamMarkerCodec {
    public static byte[] EncodeRequest(uint sequence,Vector3 position,byte kind){Validate(sequence,position,kind);using(MemoryStream memory=new MemoryStream(17))using(BinaryWriter writer=new BinaryWriter(memory)){writer.Write(sequence);WritePosition(writer,position);writer.Write(kind);return memory.ToArray();}}
    /// <summary>
    /// The length must be exactly 17 bytes (4 + 12 + 1), and anything else is rejected before
    /// reading.
    /// </summary>
    public static TeamMarker DecodeRequest(byte[] payload){if(payload==null||payload.Length!=17)throw new InvalidDataException("Invalid team marker request length.");using(MemoryStream memory=new MemoryStream(payload,false))using(BinaryReader reader=new BinaryReader(memory)){var marker=new TeamMarker{Sequence=reader.ReadUInt32(),Position=ReadPosition(reader),Kind=reader.ReadByte()};Validate(marker.Sequence,marker.Position,marker.Kind);return marker;}}
    public static byte[] EncodeRelay(uint ownerPlayerId,uint sequence,Vector3 position,byte kind){if(ownerPlayerId==0)throw new ArgumentOutOfRangeException("ownerPlayerId");Validate(sequence,position,kind);using(MemoryStream memory=new MemoryStream(21))using(BinaryWriter writer=new BinaryWriter(memory)){writer.Write(ownerPlayerId);writer.Write(sequence);WritePosition(writer,position);writer.Write(kind);return memory.ToArray();}}
    public static TeamMarker DecodeRelay(byte[] payload){if(payload==null||payload.Length!=21)throw new InvalidDataException("Invalid team marker relay length.");using(MemoryStream memory=new MemoryStream(payload,false))using(BinaryReader reader=new BinaryReader(memory)){var marker=new TeamMarker{OwnerPlayerId=reader.ReadUInt32(),Sequence=reader.ReadUInt32(),Position=ReadPosition(reader),Kind=reader.ReadByte()};if(marker.OwnerPlayerId==0)throw new InvalidDataException("Invalid team marker owner.");Validate(marker.Sequence,marker.Position,marker.Kind);return marker;}}
    /// <summary>
    /// Sequence 0 is invalid, and kind must be 0 or 1. The squared-length test keeps markers within
    /// 100,000 units of the origin: (200000, 0, 0) gives 4e10 and fails, while (30000, 40000, 0)
    /// gives 2.5e9 and passes.
    /// </summary>
    static void Validate(uint sequence,Vector3 position,byte kind){if(sequence==0||kind>1||!Finite(position)||position.sqrMagnitude>1e10f)throw new InvalidDataException("Invalid team marker values.");}
    static bool Finite(Vector3 value){return !float.IsNaN(value.x)&&!float.IsInfinity(value.x)&&!float.IsNaN(value.y)&&!float.IsInfinity(value.y)&&!float.IsNaN(value.z)&&!float.IsInfinity(value.z);}
    static void WritePosition(BinaryWriter writer,Vector3 position){writer.Write(position.x);writer.Write(position.y);writer.Write(position.z);}
    static Vector3 ReadPosition(BinaryReader reader){return new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());}
}
}
