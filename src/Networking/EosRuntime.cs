/*
 * Owns one Epic Online Services platform instance and signs a local player in through the Connect
 * interface with a device-id credential. The constructor can load the native SDK from a given
 * directory, initializes the SDK once per process and creates the platform. SignInAsync chains
 * CreateDeviceId, Login and, for an unknown account, CreateUser into one task. Their callbacks run
 * only while Tick is being called, so a caller must keep ticking for that task to finish; Await
 * polls a task against a timeout for that reason. Dispose releases the platform, and any later
 * callback cancels its completion.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Epic.OnlineServices;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.Platform;

namespace ULTRAKILL.Bloodlink.Networking;

public sealed class EosRuntime : IDisposable
{
  /// <summary>
  /// Static so the one-time SDK initialization is shared by every instance in the same process.
  /// </summary>
  private static bool initialized;
  private readonly Stopwatch clock;
  private Task<ProductUserId> loginTask;
  private bool disposed;
  private ulong expirationNotification;
  private string displayName;

  internal PlatformInterface Platform { get; private set; }
  internal ProductUserId User { get; private set; }
  /// <summary>
  /// True only after a login callback has stored a valid user and before Dispose clears it.
  /// </summary>
  public bool IsReady => !disposed && User != null && User.IsValid();
  /// <summary>
  /// Monotonic time since construction; Await measures its timeouts against this value.
  /// </summary>
  internal double Seconds => clock.Elapsed.TotalSeconds;

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);

  public EosRuntime(EosConfiguration configuration, string nativeLibraryDirectory = null)
  {
    clock = Stopwatch.StartNew();
    // When a directory is given, the native library is loaded from there before any SDK call, and
    // a failure reports the Windows error code.
    if(nativeLibraryDirectory != null && LoadLibraryEx(Path.Combine(nativeLibraryDirectory,
          "EOSSDK-Win64-Shipping.dll"), IntPtr.Zero, 0x8) == IntPtr.Zero)
      throw new InvalidOperationException("Cannot load EOS native SDK (Windows error " +
          Marshal.GetLastWin32Error() + ").");
    // Initialization is process-wide; hot reinjection must not require restarting ULTRAKILL.
    if(!initialized)
    {
      var initialize = new InitializeOptions { ProductName = "Bloodlink", ProductVersion = "1" };
      Result initResult = PlatformInterface.Initialize(ref initialize);
      // AlreadyConfigured counts as success, so a repeated initialization in the same process does
      // not throw.
      if(initResult != Result.Success && initResult != Result.AlreadyConfigured)
        Check(initResult, "SDK initialization");
      initialized = true;
    }
    var options = new Options
    {
      // Launcher metadata is intentionally outside mod packaging: Bloodlink must receive it from its host/launcher.
      ProductId = configuration.ProductId,
      SandboxId = configuration.SandboxId,
      DeploymentId = configuration.DeploymentId,
      ClientCredentials = new ClientCredentials
      {
        ClientId = configuration.ClientId,
        ClientSecret = configuration.ClientSecret
      },
      IsServer = false,
      Flags = PlatformFlags.DisableOverlay,
      TickBudgetInMilliseconds = 2
    };
    Platform = PlatformInterface.Create(ref options);
    // A null platform is the only failure signal from Create, so it is turned into an exception
    // here.
    if(Platform == null)
      throw new InvalidOperationException("EOS platform creation failed. Check product, sandbox, deployment and client configuration.");
  }

  public Task SignInAsync(string playerName)
  {
    if(disposed) throw new ObjectDisposedException(nameof(EosRuntime));
    // Returns at once if already signed in, or hands back the in-flight task so that concurrent
    // callers share one sign-in.
    if(IsReady) return Task.CompletedTask;
    if(loginTask != null && !loginTask.IsCompleted) return loginTask;
    // Blank names fall back to a default; other names are cut to 24 characters, so a 30-character
    // name keeps only its first 24.
    displayName = string.IsNullOrWhiteSpace(playerName) ? "Bloodlink Player"
        : playerName.Substring(0, Math.Min(24, playerName.Length));
    var completion = new TaskCompletionSource<ProductUserId>();
    loginTask = completion.Task;
    var options = new CreateDeviceIdOptions { DeviceModel = "Bloodlink Windows PC" };
    Platform.GetConnectInterface().CreateDeviceId(ref options, null, (ref CreateDeviceIdCallbackInfo info) =>
    {
      // Each callback checks disposed first because it may fire after Dispose; the pending task is
      // then cancelled.
      if(disposed) { completion.TrySetCanceled(); return; }
      // DuplicateNotAllowed means a device id already exists for this machine, so login can go
      // ahead.
      if(info.ResultCode != Result.Success && info.ResultCode != Result.DuplicateNotAllowed)
      {
        completion.TrySetException(Failure(info.ResultCode, "device sign-in setup"));
        return;
      }
      Login(completion);
    });
    return loginTask;
  }

  private void Login(TaskCompletionSource<ProductUserId> completion)
  {
    var options = new LoginOptions
    {
      Credentials = new Credentials { Type = ExternalCredentialType.DeviceidAccessToken },
      UserLoginInfo = new UserLoginInfo { DisplayName = displayName }
    };
    Platform.GetConnectInterface().Login(ref options, null, (ref LoginCallbackInfo info) =>
    {
      if(disposed) { completion.TrySetCanceled(); return; }
      if(info.ResultCode == Result.Success) { LoggedIn(info.LocalUserId, completion); return; }

      // An unknown external account is normal for a new deployment/device: create its product-user id.
      if(info.ResultCode != Result.InvalidUser || info.ContinuanceToken == null)
      {
        completion.TrySetException(Failure(info.ResultCode, "Connect login"));
        return;
      }
      // The continuance token from the failed login ties the new product user to this device
      // credential.
      var create = new CreateUserOptions { ContinuanceToken = info.ContinuanceToken };
      Platform.GetConnectInterface().CreateUser(ref create, null, (ref CreateUserCallbackInfo created) =>
      {
        if(disposed) { completion.TrySetCanceled(); return; }
        if(created.ResultCode == Result.Success) LoggedIn(created.LocalUserId, completion);
        else completion.TrySetException(Failure(created.ResultCode, "creating player identity"));
      });
    });
  }

  private void LoggedIn(ProductUserId user, TaskCompletionSource<ProductUserId> completion)
  {
    User = user;
    // Registered only once; later logins, including re-logins after expiry, reuse the same handler
    // instead of adding another.
    if(expirationNotification == 0)
    {
      var options = new AddNotifyAuthExpirationOptions();
      expirationNotification = Platform.GetConnectInterface().AddNotifyAuthExpiration(ref options, null,
          (ref AuthExpirationCallbackInfo info) =>
      {
        // On auth expiration the login is repeated with a fresh completion that no caller awaits;
        // on success LoggedIn replaces User.
        if(!disposed) Login(new TaskCompletionSource<ProductUserId>());
      });
    }
    completion.TrySetResult(user);
  }

  public void Tick()
  {
    if(!disposed) Platform?.Tick();
  }

  internal async Task Await(Task operation, string action, double timeout = 35)
  {
    double started = Seconds;
    // Polls in 10 ms steps instead of awaiting directly, so disposal or the timeout, 35 seconds by
    // default, can end the wait even if the SDK never calls back.
    while(!operation.IsCompleted)
    {
      if(disposed) throw new ObjectDisposedException(nameof(EosRuntime));
      if(Seconds - started > timeout) throw new TimeoutException("EOS " + action + " timed out.");
      await Task.Delay(10);
    }
    // Awaiting the finished task rethrows its exception or cancellation to the caller.
    await operation;
  }

  internal static void Check(Result result, string action)
  {
    if(result != Result.Success) throw Failure(result, action);
  }

  internal static Exception Failure(Result result, string action)
  {
    return new InvalidOperationException("EOS " + action + " failed: " + result +
        ". Check the deployment and client policy for Connect, Lobbies and P2P.");
  }

  public void Dispose()
  {
    if(disposed) return;
    // Set first so any callback that arrives later sees disposed and cancels instead of touching
    // the released platform.
    disposed = true;
    if(expirationNotification != 0)
      Platform.GetConnectInterface().RemoveNotifyAuthExpiration(expirationNotification);
    Platform?.Release();
    Platform = null;
    User = null;
  }
}
