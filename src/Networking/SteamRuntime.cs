/*
 * Checks that the Steam client is running, starts relay network access once, and supplies a
 * monotonic seconds clock. It also provides a 35-second timeout wrapper for Steam tasks.
 */
using Steamworks;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ULTRAKILL.Bloodlink.Networking;

public sealed class SteamRuntime:IDisposable
{
  private readonly Stopwatch clock=Stopwatch.StartNew();
  private bool relayAccessStarted;
  public bool IsReady=>SteamClient.IsValid;
  internal double Seconds=>clock.Elapsed.TotalSeconds;
  public Task SignInAsync(string ignored)
  {
    if(!SteamClient.IsValid)throw new InvalidOperationException("Steam is unavailable. Launch ULTRAKILL through Steam while signed in.");
    if(!relayAccessStarted){SteamNetworkingUtils.InitRelayNetworkAccess();relayAccessStarted=true;}
    return Task.CompletedTask;
  }
  public void Tick(){}
  public async Task Await(Task task,string action)
  {
    // After a timeout the underlying task keeps running. Awaiting it again rethrows its own
    // exception if it failed.
    if(await Task.WhenAny(task,Task.Delay(35000))!=task)throw new TimeoutException($"Steam {action} timed out.");
    await task;
  }
  /// <summary>
  /// The shared timeout applies first, then the finished task's result is returned.
  /// </summary>
  public async Task<T> Await<T>(Task<T> task,string action){await Await((Task)task,action);return await task;}
  public void Dispose(){}
}
