/*
 * Wraps one Steam matchmaking lobby at a time: creating, searching, joining and leaving rooms,
 * publishing their metadata, and relaying lobby chat. The lobby is held in `current`. `Close`
 * leaves it, clears bans and advances `generation`, which cancels any create or join still
 * awaiting Steam. Rooms count as compatible only when their "mod", "protocol" and "build" data all
 * match this client's values.
 */
using Steamworks;
using Steamworks.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
namespace ULTRAKILL.Bloodlink.Networking;
public sealed class SteamLobbyService : IDisposable
{
  internal const string Product="BLOODLINK-STEAM";
  internal static string Build=>Core.BloodlinkPlugin.PluginVersion;
  private Lobby? current;
  private readonly HashSet<ulong>banned=[];
  /// <summary>
  /// Every `Close` increments this. `CreateAsync` and `JoinAsync` read it before awaiting Steam. If
  /// it changed meanwhile, they leave the new lobby and throw `OperationCanceledException`.
  /// </summary>
  private int generation;
  public string? CurrentLobbyId=>current?.Id.ToString();
  /// <summary>
  /// All three keys must match exactly. A lobby missing any key returns a different value and is
  /// rejected.
  /// </summary>
  internal static bool Compatible(Lobby lobby)=>lobby.GetData("mod")==Product&&lobby.GetData("protocol")==NetworkMessage.CurrentProtocolVersion.ToString(CultureInfo.InvariantCulture)&&lobby.GetData("build")==Build;
  /// <summary>
  /// Yields a default `SteamId` when there is no lobby or the owner lookup throws, instead of
  /// propagating the failure.
  /// </summary>
  internal SteamId Owner{get{if(current==null)return default;try{return current.Value.Owner.Id;}catch{return default;}}}
  public bool IsOwner=>current!=null&&Owner.Value==SteamClient.SteamId.Value;
  public bool HasRoom=>current!=null;
  /// <summary>
  /// Subscribes to a static Steam event. `Dispose` must run to unsubscribe it.
  /// </summary>
  public SteamLobbyService(SteamRuntime runtime)=>SteamMatchmaking.OnChatMessage+=ReceiveChat;
  public event Action<ulong,string,string>? ChatReceived;
  private void ReceiveChat(Lobby lobby,Friend sender,string text)
  {
    // Ignores messages from other lobbies and from senders who are absent or banned. Also ignores
    // blank text and text over 240 characters, the same limit `SendChat` enforces.
    if(current==null||lobby.Id.Value!=current.Value.Id.Value||!Contains(sender.Id)||string.IsNullOrWhiteSpace(text)||text.Length>240)return;
    ChatReceived?.Invoke(sender.Id.Value,sender.Name,text);
  }
  public bool SendChat(string text)=>current!=null&&!string.IsNullOrWhiteSpace(text)&&text.Length<=240&&current.Value.SendChatString(text);
  public async Task CreateAsync(string name,string host,string map,int limit,bool visible,bool password)
  {
    // Any existing lobby is closed first. The member limit is clamped to 2..4, so 8 becomes 4 and
    // 1 becomes 2.
    Close();var epoch=generation;var lobby=await SteamMatchmaking.CreateLobbyAsync(Math.Max(2,Math.Min(4,limit)));
    if(lobby==null)throw new InvalidOperationException("Steam could not create a lobby.");
    if(epoch!=generation){lobby.Value.Leave();throw new OperationCanceledException();}
    // `current` is set before publishing, so `Close` can leave the lobby if a `SetData` call
    // fails. `UpdateMetadataAsync` also needs it set to pass its `IsOwner` check.
    current=lobby;if(!lobby.Value.SetData("mod",Product)||!lobby.Value.SetData("protocol",NetworkMessage.CurrentProtocolVersion.ToString(CultureInfo.InvariantCulture))||!lobby.Value.SetData("build",Build)){Close();throw new InvalidOperationException("Steam could not publish room compatibility data.");}
    await UpdateMetadataAsync(name,host,map,password);if(!(visible?lobby.Value.SetPublic():lobby.Value.SetInvisible())||!lobby.Value.SetJoinable(true)){Close();throw new InvalidOperationException("Steam could not publish the room.");}
  }
  /// <summary>
  /// Non-owners return without writing. Null values become empty strings, each value is cut to 128
  /// characters, and the password flag is stored as "1" or "0".
  /// </summary>
  public Task UpdateMetadataAsync(string name,string host,string map,bool password){if(!IsOwner)return Task.CompletedTask;var lobby=current!.Value;foreach(var(key,value)in new[]{("name",name),("host",host),("map",map),("password",password?"1":"0")})if(!lobby.SetData(key,(value??"")[..Math.Min(128,(value??"").Length)]))throw new InvalidOperationException("Steam could not update room metadata.");return Task.CompletedTask;}
  /// <summary>
  /// Steam filters by mod and build. `Compatible` then also checks the protocol, and a null result
  /// becomes an empty list.
  /// </summary>
  public async Task<IReadOnlyList<SteamRoom>> SearchAsync()
  {var query=SteamMatchmaking.LobbyList.FilterDistanceWorldwide().WithKeyValue("mod",Product).WithKeyValue("build",Build).WithMaxResults(50);return(await query.RequestAsync()??Array.Empty<Lobby>()).Where(Compatible).Select(lobby=>new SteamRoom{Id=lobby.Id.ToString(),Name=lobby.GetData("name"),HostName=lobby.GetData("host"),Map=lobby.GetData("map"),Players=lobby.MemberCount,Limit=lobby.MaxMembers,Password=lobby.GetData("password")=="1"}).ToArray();}
  public async Task JoinAsync(string id)
  {
    // `NumberStyles.None` rejects signs, spaces and separators, so only plain digits pass. Zero is
    // also rejected.
    if(!ulong.TryParse(id,NumberStyles.None,CultureInfo.InvariantCulture,out var numeric)||numeric==0)throw new InvalidOperationException("Enter a numeric Steam room code.");
    Close();var epoch=generation;var lobby=await SteamMatchmaking.JoinLobbyAsync(numeric);
    if(lobby==null)throw new InvalidOperationException("Steam room is unavailable, private, or full.");
    if(epoch!=generation){lobby.Value.Leave();throw new OperationCanceledException();}
    // Rooms owned by the local account are refused and left, as are incompatible ones.
    if(!Compatible(lobby.Value)||lobby.Value.Owner.Id.Value==SteamClient.SteamId.Value){lobby.Value.Leave();throw new InvalidOperationException("Room uses a different Bloodlink build or belongs to this Steam account.");}
    current=lobby;
  }
  /// <summary>
  /// A banned user counts as absent even while still a lobby member.
  /// </summary>
  internal bool Contains(SteamId user)=>current!=null&&!banned.Contains(user.Value)&&current.Value.Members.Any(m=>m.Id==user);
  internal HashSet<SteamId>Members()=>current==null?new():new(current.Value.Members.Select(m=>m.Id));
  internal void Ban(SteamId user){if(IsOwner)banned.Add(user.Value);}
  /// <summary>
  /// Failures from `SetJoinable` and `Leave` are swallowed, so the state is always reset.
  /// </summary>
  public void Close(){generation++;if(current!=null){var lobby=current.Value;try{if(IsOwner)lobby.SetJoinable(false);}catch{}try{lobby.Leave();}catch{}}current=null;banned.Clear();}
  public void Dispose(){SteamMatchmaking.OnChatMessage-=ReceiveChat;Close();}
}
