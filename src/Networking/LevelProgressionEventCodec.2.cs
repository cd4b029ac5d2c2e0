/*
 * Serializes arena and wave progression events as a kind byte, a component index, a scene length
 * byte and a ushort path length, followed by the scene and path UTF-8 bytes. Encode and Decode
 * share the same kind, scene and path checks. Decode wraps encoding and identity failures as
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Text;
namespace ULTRAKILL.Bloodlink.Networking;
/// <summary>
/// The property setters are private, and Decode builds instances from validated fields through the
/// internal constructor.
/// </summary>
public sealed class LevelProgressionEventData { public LevelProgressionEventKind Kind { get; private set; } public string SceneName { get; private set; } public string ObjectPath { get; private set; } public byte ComponentIndex { get; private set; } internal LevelProgressionEventData(LevelProgressionEventKind kind, string sceneName, string objectPath, byte componentIndex) { Kind=kind; SceneName=sceneName; ObjectPath=objectPath; ComponentIndex=componentIndex; } }
public static class LevelProgressionEventCodec
{
 /// <summary>
 /// The scene and path limits apply both to character counts and to UTF-8 byte counts.
 /// </summary>
 private static readonly UTF8Encoding StrictUtf8=new UTF8Encoding(false,true); private const int MaxSceneBytes=64,MaxPathBytes=3072;
 public static byte[] Encode(LevelProgressionEventKind kind,string sceneName,string objectPath,byte componentIndex)
 {
  ValidateKind(kind);ValidateScene(sceneName);ValidatePath(objectPath);byte[]scene=StrictUtf8.GetBytes(sceneName),path=StrictUtf8.GetBytes(objectPath);if(scene.Length>MaxSceneBytes||path.Length>MaxPathBytes)throw new ArgumentOutOfRangeException(scene.Length>MaxSceneBytes?nameof(sceneName):nameof(objectPath));
  // Both lengths come before the strings so that Decode can check the remaining byte count before
  // reading either string.
  using(var stream=new MemoryStream(4+scene.Length+path.Length))using(var writer=new BinaryWriter(stream)){writer.Write((byte)kind);writer.Write(componentIndex);writer.Write((byte)scene.Length);writer.Write((ushort)path.Length);writer.Write(scene);writer.Write(path);return stream.ToArray();}
 }
 public static LevelProgressionEventData Decode(byte[] payload)
 {
  if(payload==null)throw new ArgumentNullException(nameof(payload));using(var stream=new MemoryStream(payload,false))using(var reader=new BinaryReader(stream))
  {
   // Five bytes is the fixed header, and the remaining bytes must equal sceneLength+pathLength
   // exactly; for example, lengths 4 and 20 need 24 bytes. An unknown kind throws
   // ArgumentOutOfRangeException here, outside the wrapping try blocks. The component index is
   // read into origin.
   if(stream.Length<5)throw new InvalidDataException("Progression event is too short.");LevelProgressionEventKind kind=(LevelProgressionEventKind)reader.ReadByte();byte origin=reader.ReadByte(),sceneLength=reader.ReadByte();ushort pathLength=reader.ReadUInt16();ValidateKind(kind);if(sceneLength==0||sceneLength>MaxSceneBytes||pathLength==0||pathLength>MaxPathBytes||stream.Length-stream.Position!=sceneLength+pathLength)throw new InvalidDataException("Invalid progression event lengths.");string scene,path;try{scene=StrictUtf8.GetString(reader.ReadBytes(sceneLength));path=StrictUtf8.GetString(reader.ReadBytes(pathLength));}catch(DecoderFallbackException exception){throw new InvalidDataException("Invalid progression event encoding.",exception);}try{ValidateScene(scene);ValidatePath(path);}catch(ArgumentException exception){throw new InvalidDataException("Invalid progression event identity.",exception);}
   return new LevelProgressionEventData(kind,scene,path,origin);
  }
 }
 /// <summary>
 /// Any value other than these three kinds is refused.
 /// </summary>
 private static void ValidateKind(LevelProgressionEventKind kind){if(kind!=LevelProgressionEventKind.ArenaActivationRequest&&kind!=LevelProgressionEventKind.ArenaActivated&&kind!=LevelProgressionEventKind.WaveAdvanced)throw new ArgumentOutOfRangeException(nameof(kind));}
 private static void ValidateScene(string sceneName){if(string.IsNullOrWhiteSpace(sceneName)||sceneName.Length>MaxSceneBytes)throw new ArgumentException("Scene name is empty or too long.",nameof(sceneName));foreach(char character in sceneName)if(char.IsControl(character))throw new ArgumentException("Scene name contains control characters.",nameof(sceneName));}
 /// <summary>
 /// Each '/'-separated segment must pass StableHierarchyPath.TryDecodeSegment, including the empty
 /// segments produced by leading or doubled slashes.
 /// </summary>
 private static void ValidatePath(string path){if(string.IsNullOrEmpty(path)||path.Length>MaxPathBytes)throw new ArgumentException("Object path is empty or too long.",nameof(path));foreach(string segment in path.Split('/'))if(!StableHierarchyPath.TryDecodeSegment(segment,out _,out _))throw new ArgumentException("Object path must contain stable named segments.",nameof(path));}
}
