/*
 * Serializes one item's state change in this order: four uint counters and ids, an action byte, a
 * component index, four UTF-8 strings with ushort length prefixes, then position, velocity and
 * rotation floats. Encode validates before writing anything, and Decode validates after reading
 * and also refuses trailing bytes, so both sides enforce the same rules.
 */
using System.IO; using System.Text; using UnityEngine;
namespace ULTRAKILL.Bloodlink.Networking;
public sealed class ItemState
{
 /// <summary>
 /// Rotation defaults to identity so that an unset state still passes the non-zero quaternion
 /// check.
 /// </summary>
 public uint Sequence,Revision,OwnerId,ActorId; public string Scene,Path,ParentPath,SourcePath; public byte ComponentIndex; public ItemAction Action; public Vector3 Position,Velocity; public Quaternion Rotation=Quaternion.identity;
}
public static class ItemStateCodec
{
 public static byte[] Encode(ItemState state)
 {
  Validate(state);
  using var stream=new MemoryStream(); using var writer=new BinaryWriter(stream);
  writer.Write(state.Sequence); writer.Write(state.Revision); writer.Write(state.OwnerId); writer.Write(state.ActorId); writer.Write((byte)state.Action); writer.Write(state.ComponentIndex);
  WriteString(writer,state.Scene); WriteString(writer,state.Path); WriteString(writer,state.ParentPath); WriteString(writer,state.SourcePath);
  Vector(writer,state.Position); Vector(writer,state.Velocity); writer.Write(state.Rotation.x); writer.Write(state.Rotation.y); writer.Write(state.Rotation.z); writer.Write(state.Rotation.w);
  return stream.ToArray();
 }
 public static ItemState Decode(byte[] payload)
 {
  // 16384 is above the largest legal record: four 3072-byte strings with their prefixes (12296
  // bytes) plus 58 fixed bytes come to 12354.
  if(payload==null||payload.Length>16384) throw new InvalidDataException("Invalid item state size.");
  using var stream=new MemoryStream(payload,false); using var reader=new BinaryReader(stream);
  var state=new ItemState { Sequence=reader.ReadUInt32(),Revision=reader.ReadUInt32(),OwnerId=reader.ReadUInt32(),ActorId=reader.ReadUInt32(),Action=(ItemAction)reader.ReadByte(),ComponentIndex=reader.ReadByte(),Scene=ReadString(reader),Path=ReadString(reader),ParentPath=ReadString(reader),SourcePath=ReadString(reader),Position=Vector(reader),Velocity=Vector(reader),Rotation=new Quaternion(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()) };
  if(stream.Position!=stream.Length) throw new InvalidDataException("Trailing item bytes."); Validate(state); return state;
 }
 private static void Validate(ItemState state)
 {
  // Scene and Path must be non-empty, while ParentPath and SourcePath may be empty. A rotation
  // only needs a squared norm of at least 0.01 (a norm of 0.1), so it need not be normalized. A
  // non-finite sqrMagnitude catches NaN or infinite components.
  if(state==null||string.IsNullOrEmpty(state.Scene)||string.IsNullOrEmpty(state.Path)||(byte)state.Action<1||(byte)state.Action>3||!Finite(state.Position.sqrMagnitude)||!Finite(state.Velocity.sqrMagnitude)||state.Position.sqrMagnitude>1e10f||state.Velocity.sqrMagnitude>1e8f||!Finite(state.Rotation.x)||!Finite(state.Rotation.y)||!Finite(state.Rotation.z)||!Finite(state.Rotation.w)||state.Rotation.x*state.Rotation.x+state.Rotation.y*state.Rotation.y+state.Rotation.z*state.Rotation.z+state.Rotation.w*state.Rotation.w<0.01f) throw new InvalidDataException("Invalid item state values.");
 }
 private static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
 /// <summary>
 /// A null string is written as zero length and decodes as an empty string. The 3072 cap counts
 /// UTF-8 bytes, not characters.
 /// </summary>
 private static void WriteString(BinaryWriter writer,string value){byte[] bytes=Encoding.UTF8.GetBytes(value??"");if(bytes.Length>3072)throw new InvalidDataException("Item identity too long.");writer.Write((ushort)bytes.Length);writer.Write(bytes);}
 /// <summary>
 /// ReadBytes returns fewer bytes at the end of the stream, hence the explicit length check. The
 /// strict decoder throws on invalid UTF-8 instead of substituting characters.
 /// </summary>
 private static string ReadString(BinaryReader reader){ushort length=reader.ReadUInt16();if(length>3072)throw new InvalidDataException("Item identity too long.");byte[] bytes=reader.ReadBytes(length);if(bytes.Length!=length)throw new EndOfStreamException();return new UTF8Encoding(false,true).GetString(bytes);}
 private static void Vector(BinaryWriter writer,Vector3 value){writer.Write(value.x);writer.Write(value.y);writer.Write(value.z);}
 private static Vector3 Vector(BinaryReader reader)=>new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
}
