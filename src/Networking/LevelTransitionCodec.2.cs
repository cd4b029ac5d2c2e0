/*
 * Serializes a level transition: its id, stage, force-reload flag, scene, difficulty, ready and
 * total player counts, and the ready players' ids. Encode raises ArgumentException variants for
 * bad arguments, while Decode runs the same validators and rewraps their failures as
 * InvalidDataException, so both ends accept the same transitions. Player counts are capped at
 * four, ready may not exceed total, and stages other than Ready must count at least one
 * participant.
 */
using System;
using System.IO;
using System.Text;
namespace ULTRAKILL.Bloodlink.Networking;
public sealed class LevelTransition
{
 /// <summary>
 /// Properties are settable only inside the class, and the codec fills them through the internal
 /// constructor.
 /// </summary>
 public uint TransitionId { get; private set; }public LevelTransitionStage Stage { get; private set; }public string SceneName { get; private set; }public bool ForceReload { get; private set; }public byte ReadyPlayerCount { get; private set; }public byte TotalPlayerCount { get; private set; }public byte Difficulty { get; private set; }public uint[] ReadyPlayerIds { get; private set; }
 internal LevelTransition(uint transitionId,LevelTransitionStage stage,string sceneName,bool forceReload,byte readyPlayerCount,byte totalPlayerCount,uint[] readyPlayerIds,byte difficulty){TransitionId=transitionId;Stage=stage;SceneName=sceneName;ForceReload=forceReload;ReadyPlayerCount=readyPlayerCount;TotalPlayerCount=totalPlayerCount;Difficulty=difficulty;ReadyPlayerIds=readyPlayerIds;}
}
public static class LevelTransitionCodec
{
 /// <summary>
 /// The 128 limit bounds both the character count and the UTF-8 byte count, so it fits the single
 /// scene length byte.
 /// </summary>
 private const int MaximumSceneNameBytes=128; private static readonly UTF8Encoding StrictUtf8=new UTF8Encoding(false,true);
 public static byte[] Encode(uint transitionId,LevelTransitionStage stage,string sceneName,bool forceReload=false,byte readyPlayerCount=0,byte totalPlayerCount=0,uint[]readyPlayerIds=null,byte difficulty=2)
 {
  // readyPlayerIds may be null only when readyPlayerCount is 0.
  if(transitionId==0)throw new ArgumentOutOfRangeException(nameof(transitionId));if(!Enum.IsDefined(typeof(LevelTransitionStage),stage))throw new ArgumentOutOfRangeException(nameof(stage));ValidateSceneName(sceneName);ValidatePlayerCounts(readyPlayerCount,totalPlayerCount);ValidateDifficulty(difficulty);if(stage!=LevelTransitionStage.Ready&&totalPlayerCount==0)throw new ArgumentOutOfRangeException(nameof(totalPlayerCount),"A host transition must include at least the host participant.");ValidateReadyPlayerIds(readyPlayerCount,readyPlayerIds);
  byte[] sceneBytes=StrictUtf8.GetBytes(sceneName);if(sceneBytes.Length>MaximumSceneNameBytes)throw new ArgumentOutOfRangeException(nameof(sceneName));
  // After the id come the stage, the flag, the scene length, the scene, the difficulty, the ready
  // count and the total count. The ready count is then written again as the list length, followed
  // by 4 bytes per id. For example, the scene "Level 1-1" (9 bytes) with ids {7, 9} gives 11+9+8 =
  // 28 bytes.
  using(var stream=new MemoryStream(11+sceneBytes.Length+readyPlayerCount*4))using(var writer=new BinaryWriter(stream)){writer.Write(transitionId);writer.Write((byte)stage);writer.Write(forceReload);writer.Write((byte)sceneBytes.Length);writer.Write(sceneBytes);writer.Write(difficulty);writer.Write(readyPlayerCount);writer.Write(totalPlayerCount);writer.Write(readyPlayerCount);if(readyPlayerIds!=null)for(int index=0;index<readyPlayerIds.Length;index++)writer.Write(readyPlayerIds[index]);return stream.ToArray();}
 }
 public static LevelTransition Decode(byte[] payload)
 {
  if(payload==null)throw new ArgumentNullException(nameof(payload));
  using(var stream=new MemoryStream(payload,false))using(var reader=new BinaryReader(stream))
  {
   // 11 bytes is the fixed overhead without scene bytes or ids. A valid payload needs at least 12,
   // which the later length checks enforce.
   if(stream.Length<11)throw new InvalidDataException("Level transition payload is too short.");
   // ReadBoolean treats any nonzero byte as true.
   uint transitionId=reader.ReadUInt32();LevelTransitionStage stage=(LevelTransitionStage)reader.ReadByte();bool forceReload=reader.ReadBoolean();byte sceneNameLength=reader.ReadByte();
   // sceneNameLength+4 reserves room for the scene plus the difficulty byte and the three count
   // bytes still to come.
   if(transitionId==0||!Enum.IsDefined(typeof(LevelTransitionStage),stage)||sceneNameLength==0||sceneNameLength>MaximumSceneNameBytes||stream.Length-stream.Position<sceneNameLength+4)throw new InvalidDataException("Invalid level transition payload length or ID.");
   string sceneName;try{sceneName=StrictUtf8.GetString(reader.ReadBytes(sceneNameLength));}catch(DecoderFallbackException exception){throw new InvalidDataException("Invalid UTF-8 scene name.",exception);}
   try{ValidateSceneName(sceneName);}catch(ArgumentException exception){throw new InvalidDataException("Invalid scene name.",exception);}
   byte difficulty=reader.ReadByte();try{ValidateDifficulty(difficulty);}catch(ArgumentOutOfRangeException exception){throw new InvalidDataException("Invalid session difficulty.",exception);}byte readyPlayerCount=reader.ReadByte(),totalPlayerCount=reader.ReadByte(),readyPlayerListCount=reader.ReadByte();try{ValidatePlayerCounts(readyPlayerCount,totalPlayerCount);}catch(ArgumentOutOfRangeException exception){throw new InvalidDataException("Invalid transition player counts.",exception);}
   if(stage!=LevelTransitionStage.Ready&&totalPlayerCount==0)throw new InvalidDataException("Host transitions must include at least the host participant.");
   // The repeated count must equal readyPlayerCount and exactly 4 bytes per id must remain, so no
   // trailing data is accepted.
   if(readyPlayerListCount!=readyPlayerCount||stream.Length-stream.Position!=readyPlayerListCount*4)throw new InvalidDataException("Transition ready-player list does not match its declared count.");
   uint[] readyPlayerIds=new uint[readyPlayerListCount];for(int index=0;index<readyPlayerIds.Length;index++)readyPlayerIds[index]=reader.ReadUInt32();try{ValidateReadyPlayerIds(readyPlayerCount,readyPlayerIds);}catch(ArgumentException exception){throw new InvalidDataException("Invalid transition ready-player IDs.",exception);}
   return new LevelTransition(transitionId,stage,sceneName,forceReload,readyPlayerCount,totalPlayerCount,readyPlayerIds,difficulty);
  }
 }
 /// <summary>
 /// The total must be 0–4 with ready not above total; for example, ready 3 with total 2 fails.
 /// </summary>
 private static void ValidatePlayerCounts(byte readyPlayerCount,byte totalPlayerCount){if(readyPlayerCount>totalPlayerCount||totalPlayerCount>4)throw new ArgumentOutOfRangeException(nameof(totalPlayerCount),"Transition player counts must be between zero and four, with ready not exceeding total.");}
 /// <summary>
 /// A null list counts as empty. Every id must be nonzero and unique.
 /// </summary>
 private static void ValidateReadyPlayerIds(byte readyPlayerCount,uint[]readyPlayerIds){int count=readyPlayerIds==null?0:readyPlayerIds.Length;if(count!=readyPlayerCount||count>4)throw new ArgumentException("The ready-player ID list must match the declared ready count.",nameof(readyPlayerIds));var uniqueIds=new System.Collections.Generic.HashSet<uint>();for(int index=0;index<count;index++)if(readyPlayerIds[index]==0||!uniqueIds.Add(readyPlayerIds[index]))throw new ArgumentException("Ready-player IDs must be nonzero and unique.",nameof(readyPlayerIds));}
 private static void ValidateDifficulty(byte difficulty) { if(difficulty>4)throw new ArgumentOutOfRangeException(nameof(difficulty),"Session difficulty must be between 0 and 4."); }
 private static void ValidateSceneName(string sceneName)
 {
  if(string.IsNullOrWhiteSpace(sceneName))throw new ArgumentException("Scene name is required.",nameof(sceneName));if(sceneName.Length>MaximumSceneNameBytes)throw new ArgumentException("Scene name is too long.",nameof(sceneName));for(int index=0;index<sceneName.Length;index++)if(char.IsControl(sceneName[index]))throw new ArgumentException("Scene name contains control characters.",nameof(sceneName));
 }
}
