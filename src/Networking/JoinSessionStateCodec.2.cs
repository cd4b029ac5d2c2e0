/*
 * Carries the scene a joining player should load and the session difficulty as one length byte,
 * the scene's UTF-8 bytes and one difficulty byte. Encode holds the naming rules, and DecodeState
 * reuses them by re-encoding the decoded name, so both sides accept the same scenes.
 */
using System;
using System.IO;
using System.Text;
namespace ULTRAKILL.Bloodlink.Networking;
public sealed class JoinSessionState { public string SceneName { get; private set; } public byte Difficulty { get; private set; } internal JoinSessionState(string sceneName, byte difficulty) { SceneName = sceneName; Difficulty = difficulty; } }
public static class JoinSessionStateCodec
{
 /// <summary>
 /// The 128 limit applies to characters and again to the encoded UTF-8 bytes, so the length always
 /// fits the single length byte.
 /// </summary>
 private static readonly UTF8Encoding StrictUtf8=new UTF8Encoding(false,true); private const int MaximumSceneBytes=128;
 public static byte[] Encode(string sceneName,byte difficulty=2)
 {
  if(string.IsNullOrWhiteSpace(sceneName)||sceneName.Length>MaximumSceneBytes)throw new ArgumentException("A valid active scene is required.","sceneName");if(difficulty>4)throw new ArgumentOutOfRangeException(nameof(difficulty));
  foreach(char character in sceneName) if(char.IsControl(character))throw new ArgumentException("Scene name contains control characters.","sceneName");
  byte[] sceneBytes=StrictUtf8.GetBytes(sceneName); if(sceneBytes.Length>MaximumSceneBytes)throw new ArgumentOutOfRangeException(nameof(sceneName));
  using(var stream=new MemoryStream(sceneBytes.Length+2))using(var writer=new BinaryWriter(stream)){writer.Write((byte)sceneBytes.Length);writer.Write(sceneBytes);writer.Write(difficulty);return stream.ToArray();}
 }
 public static string Decode(byte[] payload)=>DecodeState(payload).SceneName;
 public static JoinSessionState DecodeState(byte[] payload)
 {
  if(payload==null)throw new ArgumentNullException(nameof(payload));
  using(var stream=new MemoryStream(payload,false))using(var reader=new BinaryReader(stream))
  {
   // Three bytes is the smallest valid record: the length byte, one scene byte and the difficulty
   // byte.
   if(stream.Length<3)throw new InvalidDataException("Join-state payload is too short.");
   byte sceneLength=reader.ReadByte();
   // Exactly sceneLength+1 bytes must follow; for example, a length of 5 needs 6 remaining bytes,
   // and shorter or padded payloads fail.
   if(sceneLength==0||sceneLength>MaximumSceneBytes||stream.Length-stream.Position!=sceneLength+1u)throw new InvalidDataException("Invalid join-state scene length.");
   string sceneName;
   try{sceneName=StrictUtf8.GetString(reader.ReadBytes((int)sceneLength));}catch(DecoderFallbackException exception){throw new InvalidDataException("Invalid UTF-8 join-state scene.",exception);}
   // The returned bytes are discarded. Only the whitespace, length and control-character checks
   // matter here, and their failures are rethrown as InvalidDataException.
   try{Encode(sceneName);}catch(ArgumentException exception){throw new InvalidDataException("Invalid join-state scene.",exception);}
   byte difficulty=reader.ReadByte();if(difficulty>4)throw new InvalidDataException("Invalid join-state difficulty.");
   return new JoinSessionState(sceneName,difficulty);
  }
 }
}
