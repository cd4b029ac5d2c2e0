/*
 * Copies arena activation and wave advancement from the host to clients. On clients, a Harmony
 * prefix blocks Activate and turns it into a request that is resent every second until the host's
 * ArenaActivated event arrives. The host checks the sender's snapshot, rate limit and trigger
 * distance, then activates. The host postfixes broadcast each false-to-true change and store it,
 * so SendCurrentToPlayer can replay it. Clients keep events for objects they cannot resolve yet
 * and retry them for up to 30 seconds.
 */
using System;using System.Collections.Generic;using HarmonyLib;using ULTRAKILL.Bloodlink.Core;using ULTRAKILL.Bloodlink.Networking;using UnityEngine;
namespace ULTRAKILL.Bloodlink.Levels{
 internal static class LevelProgressionCoordinator{
  /// <summary>
  /// Filled only while Receive runs a host-driven FixedUpdate. The wave prefix removes the entry,
  /// so exactly one client tick passes.
  /// </summary>
  static readonly HashSet<ActivateNextWave> authorizedRemoteWaves=new HashSet<ActivateNextWave>();
  /// <summary>
  /// Time of the last successful request per arena, limiting sends to one per second. It is cleared
  /// when the activation arrives.
  /// </summary>
  static readonly Dictionary<ActivateArena,float> lastArenaRequestAt=new Dictionary<ActivateArena,float>();
  /// <summary>
  /// Host limiter keyed by player id. Reset and ForgetPlayer clear it, but OnSceneChanged keeps it.
  /// </summary>
  static readonly DamageRequestRateLimiter hostArenaRequestLimiter=new DamageRequestRateLimiter(2f,1.5f);
  /// <summary>
  /// Host-only record of the latest payload for each event key; a later event with the same key
  /// replaces the earlier one.
  /// </summary>
  static readonly Dictionary<string,byte[]> committed=new Dictionary<string,byte[]>();
  /// <summary>
  /// Client events whose object could not be resolved yet. Update retries them every second until
  /// their 30-second expiry.
  /// </summary>
  static readonly Dictionary<string,Deferred> deferred=new Dictionary<string,Deferred>();
  static bool applyingRemoteArenaActivation;
  /// <summary>
  /// Outstanding client activation requests, resent every second by Update until the matching
  /// ArenaActivated removes them.
  /// </summary>
  static readonly Dictionary<string,byte[]> requested=new Dictionary<string,byte[]>();
  static float retryAt;
  /// <summary>
  /// For example, scene A, path Root/Arena, index 0 and kind ArenaActivated give
  /// A|Root/Arena|0|ArenaActivated.
  /// </summary>
  static string EventKey(LevelProgressionEventData data){return data.SceneName+"|"+data.ObjectPath+"|"+data.ComponentIndex+"|"+data.Kind;}
  static void Broadcast(NetworkService network,byte[] payload){var data=LevelProgressionEventCodec.Decode(payload);committed[EventKey(data)]=payload;network.BroadcastReliable(MessageType.LevelProgression,payload);}
  /// <summary>
  /// Replays each stored event to one player, in dictionary order.
  /// </summary>
  internal static void SendCurrentToPlayer(NetworkService network,uint playerId){foreach(var payload in committed.Values)network.SendToPlayer(playerId,MessageType.LevelProgression,payload);}
  /// <summary>
  /// Runs on clients only, at most once per second. The keys are copied because Receive removes
  /// entries from deferred while the loop runs, and each retried item is passed in as if the host
  /// sent it.
  /// </summary>
  internal static void Update(){var p=BloodlinkPlugin.Instance;if(p==null||!p.IsConnected||p.IsHost||Time.unscaledTime<retryAt)return;retryAt=Time.unscaledTime+1f;foreach(var r in requested.Values)p.Network.SendToHost(MessageType.LevelProgression,r);foreach(var key in new List<string>(deferred.Keys)){var item=deferred[key];if(item.ExpiresAt<Time.unscaledTime)deferred.Remove(key);else Receive(Networking.NetworkService.HostId,item.Payload);}}
  internal static void Reset(){authorizedRemoteWaves.Clear();lastArenaRequestAt.Clear();hostArenaRequestLimiter.Clear();applyingRemoteArenaActivation=false;committed.Clear();deferred.Clear();requested.Clear();retryAt=0f;}
  internal static void OnSceneChanged(){authorizedRemoteWaves.Clear();lastArenaRequestAt.Clear();applyingRemoteArenaActivation=false;committed.Clear();deferred.Clear();requested.Clear();retryAt=0f;}
  internal static void ForgetPlayer(uint playerId){hostArenaRequestLimiter.Remove(playerId);}
  /// <summary>
  /// The payload goes into requested before the send. If the send fails, Update still retries it
  /// while the throttle time stays unset.
  /// </summary>
  internal static void RequestArenaActivation(ActivateArena arena){var p=BloodlinkPlugin.Instance;if(p==null||!p.IsConnected||p.IsHost||arena==null)return;string scene,path;byte stage;if(!SceneObjectIdentity.TryBuild(arena,out scene,out path,out stage))return;var now=Time.unscaledTime;float last;if(lastArenaRequestAt.TryGetValue(arena,out last)&&now-last<1f)return;var payload=LevelProgressionEventCodec.Encode(LevelProgressionEventKind.ArenaActivationRequest,scene,path,stage);requested[scene+"|"+path+"|"+stage]=payload;if(p.Network.SendToHost(MessageType.LevelProgression,payload))lastArenaRequestAt[arena]=now;}
  /// <summary>
  /// Lets Activate run for the host, offline play, item scenarios and host-driven replays.
  /// Otherwise it sends a request and blocks the call.
  /// </summary>
  internal static bool ShouldRunArenaActivation(ActivateArena arena){var p=BloodlinkPlugin.Instance;if(p==null||!p.IsConnected||p.IsHost)return true;if(ItemSync.IsApplyingScenario)return true;if(applyingRemoteArenaActivation)return true;RequestArenaActivation(arena);return false;}
  /// <summary>
  /// Host postfix, acting only on a false-to-true activation. It allows all players to reposition,
  /// moves the host's player into the arena, then broadcasts.
  /// </summary>
  internal static void ArenaActivationCompleted(ActivateArena arena,bool wasActivated){var p=BloodlinkPlugin.Instance;if(p==null||!p.IsHost||!p.IsConnected||wasActivated||arena==null||!arena.activated)return;foreach(var player in p.Network.Players.Values)p.Network.AllowPlayerReposition(player.PlayerId);p.RelocateLocalPlayerIntoArena(arena);string scene,path;byte stage;if(!SceneObjectIdentity.TryBuild(arena,out scene,out path,out stage))return;Broadcast(p.Network,LevelProgressionEventCodec.Encode(LevelProgressionEventKind.ArenaActivated,scene,path,stage));}
  /// <summary>
  /// The prior activated flag becomes the Harmony state. Client ticks run only for authorized
  /// waves, with deadEnemies raised to enemyCount; for example, 3 of 5 becomes 5 so the tick
  /// advances.
  /// </summary>
  internal static bool ShouldRunWaveTick(ActivateNextWave wave,out bool wasActivated){wasActivated=wave!=null&&wave.activated;var p=BloodlinkPlugin.Instance;if(p==null||!p.IsConnected||p.IsHost)return true;if(wave==null||!authorizedRemoteWaves.Remove(wave))return false;wave.deadEnemies=Mathf.Max(wave.deadEnemies,wave.enemyCount);return true;}
  internal static void WaveTickCompleted(ActivateNextWave wave,bool wasActivated){var p=BloodlinkPlugin.Instance;if(p==null||!p.IsHost||!p.IsConnected||wasActivated||wave==null||!wave.activated)return;string scene,path;byte stage;if(!SceneObjectIdentity.TryBuild(wave,out scene,out path,out stage))return;Broadcast(p.Network,LevelProgressionEventCodec.Encode(LevelProgressionEventKind.WaveAdvanced,scene,path,stage));}
  internal static void Receive(uint senderId,byte[] payload){var plugin=BloodlinkPlugin.Instance;if(plugin==null||!plugin.IsConnected)return;var data=LevelProgressionEventCodec.Decode(payload);if(!SceneObjectIdentity.IsCurrentScene(data.SceneName))return;if(plugin.IsHost){
  // Host: accepts only activation requests, with a snapshot under 0.5 seconds old, an accepted
  // rate limit and flag bit 4 clear. The arena must be inactive and contain the snapshot, and any
  // required ArenaStatus level must be met. Activate then passes the prefix, and the postfix
  // broadcasts.
  if(data.Kind!=LevelProgressionEventKind.ArenaActivationRequest||!plugin.Network.HasFreshPlayerSnapshot(senderId,0.5f)||!hostArenaRequestLimiter.TryAccept(senderId,plugin.Network.NetworkTimeSeconds))return;PlayerSnapshot snapshot;if(!plugin.Network.Players.TryGetValue(senderId,out snapshot)||(snapshot.MovementFlags&4)!=0)return;var arena=SceneObjectIdentity.Resolve<ActivateArena>(data.SceneName,data.ObjectPath,data.ComponentIndex);if(arena==null||arena.activated||!IsPlayerInsideArenaTrigger(arena,snapshot.Position))return;if(arena.waitForStatus>0){var status=arena.GetComponentInParent<ArenaStatus>();if(status==null||status.currentStatus<arena.waitForStatus)return;}arena.Activate();return;}
  if(senderId!=Networking.NetworkService.HostId)return;var key=EventKey(data);
  // An unresolved arena keeps its first deferred copy without extending it. A resolved one clears
  // the request state. Activate runs with the applying flag so the client prefix allows it.
  if(data.Kind==LevelProgressionEventKind.ArenaActivated){var arena=SceneObjectIdentity.Resolve<ActivateArena>(data.SceneName,data.ObjectPath,data.ComponentIndex);if(arena==null){if(!deferred.ContainsKey(key))deferred[key]=new Deferred{Payload=payload,ExpiresAt=Time.unscaledTime+30f};return;}deferred.Remove(key);requested.Remove(data.SceneName+"|"+data.ObjectPath+"|"+data.ComponentIndex);lastArenaRequestAt.Remove(arena);if(arena.activated){plugin.RelocateLocalPlayerIntoArena(arena);return;}applyingRemoteArenaActivation=true;try{arena.Activate();}finally{applyingRemoteArenaActivation=false;}plugin.RelocateLocalPlayerIntoArena(arena);return;}
  if(data.Kind==LevelProgressionEventKind.WaveAdvanced){var wave=SceneObjectIdentity.Resolve<ActivateNextWave>(data.SceneName,data.ObjectPath,data.ComponentIndex);if(wave==null){if(!deferred.ContainsKey(key))deferred[key]=new Deferred{Payload=payload,ExpiresAt=Time.unscaledTime+30f};return;}deferred.Remove(key);if(wave.activated)return;
  // Forces one authorized tick. The finally block removes authorization even if the tick throws.
  wave.deadEnemies=Mathf.Max(wave.deadEnemies,wave.enemyCount);authorizedRemoteWaves.Add(wave);try{wave.FixedUpdate();}finally{authorizedRemoteWaves.Remove(wave);}}}
  /// <summary>
  /// Collects parent and child colliders, including inactive ones, into a set without duplicates.
  /// Any enabled trigger in an active object within 3.5 units passes. If there is no such trigger,
  /// being within 100 units of the arena counts.
  /// </summary>
  static bool IsPlayerInsideArenaTrigger(ActivateArena arena,Vector3 playerPosition)
  {
   var colliders=new HashSet<Collider>();
   foreach(var collider in arena.GetComponentsInParent<Collider>(true))if(collider!=null)colliders.Add(collider);
   foreach(var collider in arena.GetComponentsInChildren<Collider>(true))if(collider!=null)colliders.Add(collider);
   bool foundTrigger=false;
   foreach(var collider in colliders)
    if(collider!=null&&collider.enabled&&collider.isTrigger&&collider.gameObject.activeInHierarchy)
    {
     foundTrigger=true;
     if((collider.ClosestPoint(playerPosition)-playerPosition).sqrMagnitude<=3.5f*3.5f)return true;
    }
   if(!foundTrigger)return (playerPosition-arena.transform.position).sqrMagnitude<=100f*100f;
   return false;
  }
  sealed class Deferred{public byte[] Payload;public float ExpiresAt;}
 }
 /// <summary>
 /// __state carries the activated flag from before the call to the postfix, so only real
 /// transitions are broadcast.
 /// </summary>
 [HarmonyPatch(typeof(ActivateArena),"Activate")] static class ActivateArenaReplicationPatch{
  static bool Prefix(ActivateArena __instance,out bool __state){__state=__instance!=null&&__instance.activated;return LevelProgressionCoordinator.ShouldRunArenaActivation(__instance);}
  static void Postfix(ActivateArena __instance,bool __state){LevelProgressionCoordinator.ArenaActivationCompleted(__instance,__state);}
 }
 [HarmonyPatch(typeof(ActivateNextWave),"FixedUpdate")] static class ActivateNextWaveReplicationPatch{
  static bool Prefix(ActivateNextWave __instance,out bool __state){return LevelProgressionCoordinator.ShouldRunWaveTick(__instance,out __state);}
  static void Postfix(ActivateNextWave __instance,bool __state){LevelProgressionCoordinator.WaveTickCompleted(__instance,__state);}
 }
}
