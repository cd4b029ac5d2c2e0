/*
 * Tracks which players have loaded a scene for one transition, so the transition starts only when
 * the host and every participant are ready. Begin sets the transition id, scene and participants.
 * Ready marks must match that id and the scene name exactly. MarkStarted then locks the barrier
 * until Begin or Reset.
 */
using System;using System.Collections.Generic;
namespace ULTRAKILL.Bloodlink.Levels{
 public sealed class LevelReadinessBarrier{
  /// <summary>
  /// Participants never include the host or id 0. readyPlayers only ever holds participants.
  /// </summary>
  private readonly HashSet<uint> participants=new HashSet<uint>();private readonly HashSet<uint> readyPlayers=new HashSet<uint>();private uint hostId;private bool hostReady;
  public uint TransitionId{get;private set;}public string SceneName{get;private set;}public bool IsStarted{get;private set;}public bool IsHostReady{get{return hostReady;}}public int ReadyCount{get{return readyPlayers.Count;}}public int ParticipantCount{get{return participants.Count;}}
  public void Begin(uint transitionId,string sceneName,IEnumerable<uint> playerIds,uint localHostId){
   if(transitionId==0)throw new ArgumentOutOfRangeException("transitionId");
   if(string.IsNullOrWhiteSpace(sceneName))throw new ArgumentException("Scene name is required.","sceneName");
   if(playerIds==null)throw new ArgumentNullException("playerIds");if(localHostId==0)throw new ArgumentOutOfRangeException("localHostId");
   TransitionId=transitionId;SceneName=sceneName;hostId=localHostId;hostReady=false;IsStarted=false;participants.Clear();readyPlayers.Clear();
   foreach(uint playerId in playerIds)AddPlayer(playerId);}
  /// <summary>
  /// A player added after Begin makes CanStart false until that player is ready.
  /// </summary>
  public void AddPlayer(uint playerId){if(playerId!=0&&playerId!=hostId)participants.Add(playerId);}
  /// <summary>
  /// Removing a player who was never ready can make the counts equal and allow the start.
  /// </summary>
  public void RemovePlayer(uint playerId){participants.Remove(playerId);readyPlayers.Remove(playerId);}
  public bool MarkHostReady(uint transitionId,string sceneName){if(!Matches(transitionId,sceneName))return false;hostReady=true;return true;}
  public bool MarkPlayerReady(uint playerId,uint transitionId,string sceneName){if(playerId==0||playerId==hostId||!participants.Contains(playerId)||!Matches(transitionId,sceneName))return false;readyPlayers.Add(playerId);return true;}
  public bool IsPlayerReady(uint playerId){return readyPlayers.Contains(playerId);}
  /// <summary>
  /// Because ready players are a subset of participants, equal counts mean every participant is
  /// ready. With no participants, the host being ready is enough.
  /// </summary>
  public bool CanStart(){return TransitionId!=0&&!IsStarted&&hostReady&&readyPlayers.Count==participants.Count;}
  /// <summary>
  /// The timeout argument is ignored.
  /// </summary>
  public bool CanStart(bool ignoredTimeout){return CanStart();}
  public void MarkStarted(){
 if(!CanStart())throw new InvalidOperationException("The host and every connected player must be ready before starting the barrier.");
 IsStarted=true;
}
  /// <summary>
  /// Includes the host id when the host is ready, sorted in ascending order.
  /// </summary>
  public uint[] GetReadyPlayerIds(){var result=new List<uint>(readyPlayers.Count+(hostReady?1:0));if(hostReady)result.Add(hostId);result.AddRange(readyPlayers);result.Sort();return result.ToArray();}
  public void Reset(){TransitionId=0;SceneName=null;hostId=0;hostReady=false;IsStarted=false;participants.Clear();readyPlayers.Clear();}
  bool Matches(uint transitionId,string sceneName){return TransitionId!=0&&transitionId==TransitionId&&string.Equals(SceneName,sceneName,StringComparison.Ordinal);}
 }
}
