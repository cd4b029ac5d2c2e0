/*
 * Keeps item pick-ups, put-downs, copies and the poses of loose items consistent across a
 * networked session, with the host as the authority. Harmony patches let the game's PickUp and
 * PutDown run only on the host, while disconnected, or while this code applies a state, and then
 * report the action to Notify. The host commits the action at once, while a client sends a request
 * that ReceiveRequest checks before Commit stores, applies and reliably broadcasts it. Peers apply
 * incoming states through Receive and park states for unresolved items in a pending table that
 * Update retries. Static depth counters mark when this code is driving game methods, so the
 * patches and Notify do not echo those changes back.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels;

internal sealed class ItemSync
{
    /// <summary>
    /// Latest known state per item key, which is iterated by Update and resent by SendCurrent; on
    /// the host it is the authoritative record.
    /// </summary>
    private readonly Dictionary<string,ItemState> states=new();
    /// <summary>
    /// Maps a copy's key to the path of the item it was copied from, so Notify can attach it as
    /// SourcePath; RegisterCopy and Resolve fill it.
    /// </summary>
    private readonly Dictionary<string,string> copySources=new();
    /// <summary>
    /// States whose item could not be resolved yet, one per key, with newer arrivals replacing
    /// older ones.
    /// </summary>
    private readonly Dictionary<string,ItemState> pending=new();
    /// <summary>
    /// Last applied revision per key; Receive compares through a wrapped difference, so with
    /// done=4294967295 and Revision=1 the difference is 2 and the state is still accepted.
    /// </summary>
    private readonly Dictionary<string,uint> applied=new();
    /// <summary>
    /// Last applied event id per item, so the game's PickUp/PutDown reactions fire once per event
    /// even when the same state is received or reapplied again.
    /// </summary>
    private readonly Dictionary<string,string> appliedEvents=new();
    /// <summary>
    /// Tracks request sequences per sender; requests it refuses are answered with the current state
    /// instead.
    /// </summary>
    private readonly ReliableEventSequenceTracker requests=new();
    /// <summary>
    /// sequence numbers local actions, revision numbers host commits and pose updates, and copies
    /// makes each local copy path unique.
    /// </summary>
    private uint sequence,revision,copies;
    private float nextPoseAt,nextPendingAt;
    /// <summary>
    /// These counters are static so the patches, which have no instance, can read them, and nested
    /// applies stack correctly.
    /// </summary>
    private static int applyDepth,scenarioDepth;
    internal static bool IsApplyingRemote=>applyDepth>0;
    internal static bool IsApplyingScenario=>applyDepth>0||scenarioDepth>0;
    internal static void BeginScenario()=>scenarioDepth++;
    /// <summary>
    /// Used as a Harmony finalizer: it decrements without going below zero and returns the
    /// exception unchanged, so Harmony rethrows it.
    /// </summary>
    internal static Exception EndScenario(Exception error)
    {
        scenarioDepth=Math.Max(0,scenarioDepth-1);
        return error;
    }
    public string Diagnostics=>"items: tracked="+states.Count+", deferred="+pending.Count;
    /// <summary>
    /// RegisterCopy builds the same "scene|path|index" form by hand with index 0, so the two must
    /// stay in step.
    /// </summary>
    private static string Key(ItemState state)=>state.Scene+"|"+state.Path+"|"+state.ComponentIndex;
    public void Reset()
    {
        states.Clear();copySources.Clear();pending.Clear();applied.Clear();appliedEvents.Clear();requests.Clear();
        sequence=revision=copies=0;
    }
    /// <summary>
    /// Gives a fresh copy a path beneath its source that is unique per player, e.g. player 3's
    /// second copy of "A/B" becomes "A/B/bloodlink-copy:3:2". Skipped while applying remote state
    /// so copies recreated by Resolve keep the path they arrived with.
    /// </summary>
    public void RegisterCopy(ItemIdentifier original,ItemIdentifier copy,NetworkService network)
    {
        if(IsApplyingRemote||original==null||copy==null||network==null||!network.IsConnected)return;
        if(!SceneObjectIdentity.TryBuild(original,out string scene,out string sourcePath,out byte _))return;
        string path=sourcePath+"/bloodlink-copy:"+network.LocalPlayerId+":"+(++copies);
        SceneObjectIdentity.AssignPath(copy.transform,scene,path);
        copySources[scene+"|"+path+"|0"]=sourcePath;
    }
    /// <summary>
    /// Snapshots a local action into an ItemState; returns early while either sync is applying
    /// remote state, so applied changes are not sent back.
    /// </summary>
    public void Notify(ItemIdentifier item,ItemAction action,NetworkService network)
    {
        if(IsApplyingRemote||SceneObjectStateSync.IsApplyingRemote||item==null||network==null||!network.IsConnected)return;
        if(!SceneObjectIdentity.TryBuild(item,out string scene,out string path,out byte index))return;
        string parent="";
        // The parent is recorded only for put-downs, so peers can reattach the item to whatever it
        // was placed into.
        if(action==ItemAction.PutDown&&item.transform.parent!=null)SceneObjectIdentity.TryBuildPath(item.transform.parent,out parent);
        Rigidbody body=item.GetComponent<Rigidbody>();
        // OwnerId is the local player on pick-up and 0, meaning unheld, otherwise.
        var state=new ItemState{Sequence=++sequence,ActorId=network.LocalPlayerId,OwnerId=action==ItemAction.PickUp?network.LocalPlayerId:0u,
            Scene=scene,Path=path,ComponentIndex=index,Action=action,ParentPath=parent,Position=item.transform.position,
            Rotation=item.transform.rotation,Velocity=body!=null?body.velocity:Vector3.zero};
        // Copies carry their source path so peers can recreate them.
        if(copySources.TryGetValue(Key(state),out string source))state.SourcePath=source;
        // The host skips ApplyState because the game has already performed the action locally; a
        // client only requests and waits for the broadcast.
        if(network.IsHost)Commit(state,network,false);
        else network.SendToHost(MessageType.ItemRequest,ItemStateCodec.Encode(state));
    }
    /// <summary>
    /// Host-side validation: unknown senders, other scenes and pose messages are ignored.
    /// </summary>
    public void ReceiveRequest(uint sender,byte[] payload,NetworkService network)
    {
        if(!network.IsHost||!network.Players.ContainsKey(sender))return;
        ItemState state=ItemStateCodec.Decode(payload);
        if(!SceneObjectIdentity.IsCurrentScene(state.Scene)||state.Action==ItemAction.Pose)return;
        // A refused sequence gets the latest stored state back so the requester can correct
        // itself.
        if(!requests.TryAccept(sender,state.Sequence)){if(states.TryGetValue(Key(state),out ItemState latest))network.SendToPlayer(sender,MessageType.ItemState,ItemStateCodec.Encode(latest));return;}
        // An item held by another player stays with them; the requester gets the current state back.
        if(states.TryGetValue(Key(state),out ItemState current)&&current.OwnerId!=0&&current.OwnerId!=sender){network.SendToPlayer(sender,MessageType.ItemState,ItemStateCodec.Encode(current));return;}
        // Owner and actor come from the sender, not from the payload.
        state.OwnerId=state.Action==ItemAction.PickUp?sender:0;
        state.ActorId=sender;
        // A missing copy is only recreated under the path the requesting player's own copies use.
        bool existing=SceneObjectIdentity.Resolve<ItemIdentifier>(state.Scene,state.Path,state.ComponentIndex)!=null;
        // A copy that does not exist here is only created when its path matches the sender's own
        // copy naming.
        if(!existing&&!string.IsNullOrEmpty(state.SourcePath)&&!IsCopyPathOf(state,sender))return;
        ItemIdentifier authorityItem=Resolve(state);
        if(authorityItem==null)return;
        // A pick-up of an existing item is refused when the sender is more than 30 units away (900
        // is 30 squared); freshly recreated copies skip this check.
        if(state.Action==ItemAction.PickUp&&(network.Players[sender].Position-authorityItem.transform.position).sqrMagnitude>900f&&existing)return;
        Commit(state,network,true);
    }
    /// <summary>
    /// True only for component 0 and a path of SourcePath, the copy marker, the player id, a colon
    /// and one or more digits, e.g. source "A" and player 3 accept "A/bloodlink-copy:3:12" but not
    /// "...:3:" or "...:3:1x".
    /// </summary>
    private static bool IsCopyPathOf(ItemState state,uint player)
    {
        if(state.Path==null||state.ComponentIndex!=0)return false;
        string prefix=state.SourcePath+"/bloodlink-copy:"+player+":";
        if(!state.Path.StartsWith(prefix,StringComparison.Ordinal)||state.Path.Length==prefix.Length)return false;
        for(int i=prefix.Length;i<state.Path.Length;i++)if(state.Path[i]<'0'||state.Path[i]>'9')return false;
        return true;
    }
    /// <summary>
    /// Bumps the revision, stores the state, optionally applies it, and reliably broadcasts it to
    /// everyone.
    /// </summary>
    private void Commit(ItemState state,NetworkService network,bool apply)
    {
        state.Revision=++revision;
        states[Key(state)]=state;
        if(apply)ApplyState(state,network);
        network.BroadcastReliable(MessageType.ItemState,ItemStateCodec.Encode(state));
    }
    public void Receive(byte[] payload,NetworkService network)
    {
        ItemState state=ItemStateCodec.Decode(payload);
        if(!SceneObjectIdentity.IsCurrentScene(state.Scene))return;
        string key=Key(state);
        if(applied.TryGetValue(key,out uint done)&&(int)(state.Revision-done)<=0)return;
        // Stored even when deferred, so Update keeps tracking the item.
        states[key]=state;
        bool ready=ApplyState(state,network);
        if(ready)
        {
            applied[key]=state.Revision;
            pending.Remove(key);
        }
        else pending[key]=state;
    }
    /// <summary>
    /// Finds the item by identity, or recreates a missing copy from its source item at component 0.
    /// </summary>
    private ItemIdentifier Resolve(ItemState state)
    {
        ItemIdentifier item=SceneObjectIdentity.Resolve<ItemIdentifier>(state.Scene,state.Path,state.ComponentIndex);
        if(item==null&&!string.IsNullOrEmpty(state.SourcePath))
        {
            // Recreate a missing copy from its source item.
            ItemIdentifier source=SceneObjectIdentity.Resolve<ItemIdentifier>(state.Scene,state.SourcePath,0);
            if(source!=null)
            {
                // The raised depth makes the CreateCopy patch ignore this copy, so it keeps the
                // received path.
                applyDepth++;
                try{item=source.CreateCopy();SceneObjectIdentity.AssignPath(item.transform,state.Scene,state.Path);}
                finally{applyDepth--;}
                copySources[Key(state)]=state.SourcePath;
            }
        }
        return item;
    }
    /// <summary>
    /// Returns false only when the item cannot be resolved; every other case counts as applied.
    /// </summary>
    private bool ApplyState(ItemState state,NetworkService network)
    {
        ItemIdentifier item=Resolve(state);
        if(item==null)return false;
        // Identifies an event by actor, sequence and action; poses never count as new events.
        string actionKey=state.ActorId+":"+state.Sequence+":"+(byte)state.Action;
        bool newEvent=state.Action!=ItemAction.Pose&&
            (!appliedEvents.TryGetValue(Key(state),out string seen)||seen!=actionKey);
        bool authorFistCloud=MonoSingleton<FistControl>.Instance!=null&&
            MonoSingleton<FistControl>.Instance.heldObject==item;
        // The local hand already holds the item the host confirms as ours, so only the game's
        // pick-up reaction is replayed, once, and the hand keeps control of the transform.
        if(state.Action==ItemAction.PickUp&&state.OwnerId==network.LocalPlayerId&&authorFistCloud)
        {
            if(newEvent)
            {
                applyDepth++;
                try
                {
                    item.SendMessage("PickUp",SendMessageOptions.DontRequireReceiver);
                    // Rechecked because a destroyed Unity object compares equal to null.
                    if(item!=null&&item.ipz!=null)item.ipz.CheckItem(false);
                }
                finally{applyDepth--;}
                appliedEvents[Key(state)]=actionKey;
            }
            return true;
        }
        if(authorFistCloud&&state.OwnerId!=network.LocalPlayerId)
        {
            // Another player owns the item the local hand is holding: release it locally.
            Punch punch=MonoSingleton<FistControl>.Instance.currentPunch;
            punch.ResetHeldState();punch.heldItem=null;
            MonoSingleton<FistControl>.Instance.heldObject=null;
        }
        applyDepth++;
        try
        {
            // Zones are gathered before reparenting so the zone the item leaves is rechecked along
            // with the one it enters.
            var zones=item.GetComponentsInParent<ItemPlaceZone>(true);
            Transform parent=null;
            // Only unheld items reattach to a parent; otherwise the item moves to the scene root,
            // keeping its world pose.
            if(state.OwnerId==0&&!string.IsNullOrEmpty(state.ParentPath))parent=SceneObjectIdentity.Resolve<Transform>(state.Scene,state.ParentPath,0);
            item.transform.SetParent(parent,true);
            item.transform.SetPositionAndRotation(state.Position,state.Rotation);
            item.pickedUp=state.OwnerId!=0;
            if(item.pickedUp)item.beenPickedUp=true;
            // Colliders are disabled while the item is held.
            foreach(Collider collider in item.GetComponentsInChildren<Collider>(true))collider.enabled=!item.pickedUp;
            foreach(Rigidbody body in item.GetComponentsInChildren<Rigidbody>(true))
            {
                // Only the host simulates loose items; clients keep them kinematic and follow pose
                // broadcasts.
                body.isKinematic=item.pickedUp||!network.IsHost;
                if(!body.isKinematic)body.velocity=state.Velocity;
            }
            if(newEvent)
            {
                item.SendMessage(state.Action==ItemAction.PickUp?"PickUp":"PutDown",SendMessageOptions.DontRequireReceiver);
                foreach(ItemPlaceZone zone in zones)if(zone!=null)zone.CheckItem(false);
                if(item!=null)foreach(ItemPlaceZone zone in item.GetComponentsInParent<ItemPlaceZone>(true))if(zone!=null)zone.CheckItem(false);
                appliedEvents[Key(state)]=actionKey;
            }
            return true;
        }
        finally{applyDepth--;}
    }
    public void Update(NetworkService network)
    {
        if(!network.IsConnected)return;
        // Retry deferred state every quarter second until the item resolves.
        if(Time.unscaledTime>=nextPendingAt)
        {
            nextPendingAt=Time.unscaledTime+.25f;
            // Keys are copied because entries are removed during the loop.
            foreach(string key in new List<string>(pending.Keys))
                if(ApplyState(pending[key],network)){applied[key]=pending[key].Revision;pending.Remove(key);}
        }
        // Poses go out at most every 0.1 seconds, about ten per second.
        bool broadcast=network.IsHost&&Time.unscaledTime>=nextPoseAt;
        if(broadcast)nextPoseAt=Time.unscaledTime+.1f;
        foreach(var pair in states)
        {
            ItemState state=pair.Value;
            ItemIdentifier item=Resolve(state);
            if(item==null)continue;
            // Items held by another known player are placed 1.1 units up and 0.7 units along that
            // player's view direction each frame.
            if(state.OwnerId!=0&&state.OwnerId!=network.LocalPlayerId&&network.Players.TryGetValue(state.OwnerId,out PlayerSnapshot holder))
            {
                // Keep the item in front of the remote holder.
                item.transform.SetPositionAndRotation(
                    holder.Position+Vector3.up*1.1f+holder.ViewRotation*Vector3.forward*.7f,
                    holder.ViewRotation);
            }
            if(broadcast&&state.OwnerId==0)
            {
                // The stored state is updated in place and its revision bumped, so receivers
                // accept the pose; marking it as Pose keeps it from firing events.
                state.Position=item.transform.position;state.Rotation=item.transform.rotation;state.Revision=++revision;
                var pose=new ItemState{Sequence=state.Sequence,Revision=state.Revision,ActorId=state.ActorId,OwnerId=state.OwnerId,
                    Action=ItemAction.Pose,Scene=state.Scene,Path=state.Path,ParentPath=state.ParentPath,SourcePath=state.SourcePath,ComponentIndex=state.ComponentIndex,
                    Position=state.Position,Rotation=state.Rotation,Velocity=state.Velocity};
                network.BroadcastUnreliable(MessageType.ItemState,ItemStateCodec.Encode(pose));
            }
        }
    }
    /// <summary>
    /// Sends every stored state to one player, as used for late joiners.
    /// </summary>
    public void SendCurrent(NetworkService network,uint player){foreach(ItemState state in states.Values)network.SendToPlayer(player,MessageType.ItemState,ItemStateCodec.Encode(state));}
    public void ForgetPlayer(NetworkService network,uint player)
    {
        // Drop the player's request sequence, then release any items they held.
        requests.Remove(player);
        if(!network.IsHost)return;
        foreach(ItemState candidate in new List<ItemState>(states.Values))
        {
            if(candidate.OwnerId!=player)continue;
            ItemIdentifier item=Resolve(candidate);
            if(item==null)continue;
            // The held item becomes a loose put-down at its current world pose with no parent, and
            // is applied here before the broadcast.
            candidate.OwnerId=0;candidate.ActorId=0;candidate.Action=ItemAction.PutDown;
            candidate.ParentPath="";
            candidate.Position=item.transform.position;candidate.Rotation=item.transform.rotation;
            Commit(candidate,network,true);
        }
    }
}

/// <summary>
/// The prefix skips the game's PickUp on connected clients unless this code is applying it; the
/// postfix still runs and passes the action to Notify, which turns it into a request.
/// </summary>
[HarmonyPatch(typeof(ItemIdentifier),nameof(ItemIdentifier.PickUp))]
internal static class ItemPickedUpSyncPatch
{
    private static bool Prefix()
    {
        ItemSync.BeginScenario();
        BloodlinkPlugin plugin=BloodlinkPlugin.Instance;
        return plugin==null||!plugin.IsConnected||plugin.IsHost||ItemSync.IsApplyingRemote;
    }
    private static void Postfix(ItemIdentifier __instance)
    {
        BloodlinkPlugin plugin=BloodlinkPlugin.Instance;
        if(plugin!=null)plugin.ItemSync.Notify(__instance,ItemAction.PickUp,plugin.Network);
    }
    private static Exception Finalizer(Exception __exception)=>ItemSync.EndScenario(__exception);
}
/// <summary>
/// Same gating as the pick-up patch, for PutDown.
/// </summary>
[HarmonyPatch(typeof(ItemIdentifier),nameof(ItemIdentifier.PutDown))]
internal static class ItemPutDownSyncPatch
{
    private static bool Prefix()
    {
        ItemSync.BeginScenario();
        BloodlinkPlugin plugin=BloodlinkPlugin.Instance;
        return plugin==null||!plugin.IsConnected||plugin.IsHost||ItemSync.IsApplyingRemote;
    }
    private static void Postfix(ItemIdentifier __instance)
    {
        BloodlinkPlugin plugin=BloodlinkPlugin.Instance;
        if(plugin!=null)plugin.ItemSync.Notify(__instance,ItemAction.PutDown,plugin.Network);
    }
    private static Exception Finalizer(Exception __exception)=>ItemSync.EndScenario(__exception);
}
/// <summary>
/// Registers every copy the game creates so it gets a network path.
/// </summary>
[HarmonyPatch(typeof(ItemIdentifier),"CreateCopy")]
internal static class ItemCopySyncPatch
{
    private static void Postfix(ItemIdentifier __instance,ItemIdentifier __result)
    {
        BloodlinkPlugin plugin=BloodlinkPlugin.Instance;
        if(plugin!=null)plugin.ItemSync.RegisterCopy(__instance,__result,plugin.Network);
    }
}
/// <summary>
/// Preliminary checks always run; full checks run only on the host, while disconnected, or while
/// applying remote state.
/// </summary>
[HarmonyPatch(typeof(ItemPlaceZone),nameof(ItemPlaceZone.CheckItem))]
internal static class ItemPlaceZoneAuthorityPatch
{
    private static bool Prefix(bool prelim)
    {
        BloodlinkPlugin plugin=BloodlinkPlugin.Instance;
        return prelim||plugin==null||!plugin.IsConnected||plugin.IsHost||ItemSync.IsApplyingRemote;
    }
}
