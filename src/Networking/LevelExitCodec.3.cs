/*
 * Encodes a level-exit event as an action byte, two BinaryWriter length-prefixed strings and three
 * position floats. One shared Validate runs before encoding and again after decoding.
 */
using System; using System.IO; using UnityEngine;
namespace ULTRAKILL.Bloodlink.Networking;
internal sealed class LevelExitEvent { public LevelExitAction Action; public string Scene,Path; public Vector3 Position; }
internal static class LevelExitCodec
{
 internal static byte[] Encode(LevelExitEvent value)
 {
  // The 4096-byte limit is checked on the finished bytes, because a 3072-character path can take
  // more bytes than that once UTF-8 encoded.
  Validate(value); using var stream=new MemoryStream();using var writer=new BinaryWriter(stream);writer.Write((byte)value.Action);writer.Write(value.Scene);writer.Write(value.Path);writer.Write(value.Position.x);writer.Write(value.Position.y);writer.Write(value.Position.z);byte[] data=stream.ToArray();if(data.Length>4096)throw new InvalidDataException("Exit identity exceeds packet limit.");return data;
 }
 internal static LevelExitEvent Decode(byte[] payload)
 {
  // A short payload ends in EndOfStreamException from the reader, and leftover bytes are rejected
  // explicitly.
  if(payload==null||payload.Length>4096)throw new InvalidDataException("Invalid exit packet length.");using var stream=new MemoryStream(payload,false);using var reader=new BinaryReader(stream);var value=new LevelExitEvent { Action=(LevelExitAction)reader.ReadByte(),Scene=reader.ReadString(),Path=reader.ReadString(),Position=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()) };if(stream.Position!=stream.Length)throw new InvalidDataException("Trailing exit packet data.");Validate(value);return value;
 }
 /// <summary>
 /// The action must be 1–3 and the position within 100000 units. A NaN or infinite sqrMagnitude
 /// covers non-finite coordinates.
 /// </summary>
 private static void Validate(LevelExitEvent value){ if(value==null||(byte)value.Action<1||(byte)value.Action>3||string.IsNullOrWhiteSpace(value.Scene)||value.Scene.Length>128||string.IsNullOrWhiteSpace(value.Path)||value.Path.Length>3072||float.IsNaN(value.Position.sqrMagnitude)||float.IsInfinity(value.Position.sqrMagnitude)||value.Position.sqrMagnitude>1e10f)throw new InvalidDataException("Invalid exit state."); }
}
