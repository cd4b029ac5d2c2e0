/*
 * Wraps the Epic Online Services lobby interface so Bloodlink rooms can be created, searched,
 * joined, inspected and closed. Each SDK call that reports back through a callback is bridged into
 * a TaskCompletionSource and then awaited through runtime.Await. A shared generation counter is
 * bumped by every create, join and Close, and each callback compares its captured epoch with it,
 * so a result that arrives after a newer request or a close is undone and its task canceled.
 * SearchAsync caches LobbyDetails handles that JoinAsync reuses, and Close and Dispose give up the
 * lobby and release those handles.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class EosLobbyService : IDisposable
    {
        /// <summary>
        /// Protocol number used both in the bucket id and in the VERSION attribute; search and
        /// join-by-ID reject rooms whose VERSION text differs from it.
        /// </summary>
        private const byte Protocol = 62;
        private readonly EosRuntime runtime;
        /// <summary>
        /// LobbyDetails handles from the most recent successful search, keyed by lobby id; this
        /// service owns them until ClearResults releases them.
        /// </summary>
        private readonly Dictionary<string, LobbyDetails> results = new Dictionary<string, LobbyDetails>();
        /// <summary>
        /// Request counter; callbacks capture its value and act only if it is unchanged when they
        /// run.
        /// </summary>
        private int generation;
        /// <summary>
        /// With Protocol 62 this yields "Bloodlink-62"; create and search share it, so only lobbies
        /// of the same protocol are listed.
        /// </summary>
        private string Bucket => "Bloodlink-" + Protocol.ToString();
        private LobbyInterface Api => runtime.Platform.GetLobbyInterface();
        public string CurrentLobbyId { get; private set; }
        internal ProductUserId Owner { get; private set; }
        public bool IsOwner { get; private set; }
        public EosLobbyService(EosRuntime runtime) { this.runtime = runtime; }
        public async Task CreateAsync(string name, string hostName, string map, int limit, bool visible, bool password)
        {
            if (!runtime.IsReady) throw new InvalidOperationException("Sign in to EOS before creating a lobby.");
            TaskCompletionSource<string> completion = new TaskCompletionSource<string>();
            int epoch = ++generation;
            CreateLobbyOptions options = new CreateLobbyOptions
            {
                LocalUserId = runtime.User,
                MaxLobbyMembers = (uint)Math.Max(2, Math.Min(4, limit)),
                PermissionLevel = visible ? LobbyPermissionLevel.PublicAdvertised : LobbyPermissionLevel.JoinViaPresence,
                PresenceEnabled = false,
                AllowInvites = false,
                BucketId = Bucket,
                DisableHostMigration = true,
                EnableRTCRoom = false,
                EnableJoinById = true,
                RejoinAfterKickRequiresInvite = true
            };
            Api.CreateLobby(ref options, null, (ref CreateLobbyCallbackInfo info) =>
            {
                if (info.ResultCode != Result.Success) { completion.TrySetException(EosRuntime.Failure(info.ResultCode, "create lobby")); return; }
                string id = info.LobbyId.ToString();
                // If Close or another create or join ran while this request was pending, the new
                // lobby is destroyed and the task canceled, so CurrentLobbyId never names an
                // abandoned lobby.
                if (epoch != generation) { Destroy(id); completion.TrySetCanceled(); return; }
                CurrentLobbyId = id; Owner = runtime.User; IsOwner = true; completion.TrySetResult(id);
            });
            // Metadata is written only after the callback has set CurrentLobbyId and IsOwner,
            // because UpdateMetadataAsync silently does nothing without them.
            await runtime.Await(completion.Task, "create lobby", 35f);
            await UpdateMetadataAsync(name, hostName, map, password);
        }
        public async Task UpdateMetadataAsync(string name, string host, string map, bool password)
        {
            // Only the owner of an active lobby edits attributes; anyone else gets an immediate
            // no-op.
            if (!IsOwner || string.IsNullOrEmpty(CurrentLobbyId)) return;
            UpdateLobbyModificationOptions open = new UpdateLobbyModificationOptions
            {
                LocalUserId = runtime.User,
                LobbyId = CurrentLobbyId
            };
            // The modification handle is released in the finally block even when an attribute add
            // or the update itself throws.
            EosRuntime.Check(Api.UpdateLobbyModification(ref open, out LobbyModification modification), "edit lobby");
            try
            {
                // Null inputs are replaced with defaults here, so Add always receives a non-null
                // value.
                Add(modification, "NAME", name ?? "Bloodlink Room");
                Add(modification, "HOST", host ?? "Host");
                Add(modification, "MAP", map ?? "Main Menu");
                // This is the value SearchAsync and JoinByIdAsync compare against Protocol.
                Add(modification, "VERSION", Protocol.ToString());
                // Stored as "1" or "0"; readers treat only "1" as password-protected.
                Add(modification, "PASSWORD", password ? "1" : "0");
                UpdateLobbyOptions options = new UpdateLobbyOptions { LobbyModificationHandle = modification };
                TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
                Api.UpdateLobby(ref options, null, (ref UpdateLobbyCallbackInfo info) => Complete(completion, info.ResultCode, "update lobby"));
                await runtime.Await(completion.Task, "update lobby", 35f);
            }
            finally { modification.Release(); }
        }
        /// <summary>
        /// Stores one public string attribute, truncated to its first 128 characters; a
        /// 200-character name is saved as characters 0..127, while a shorter value is kept whole.
        /// </summary>
        private static void Add(LobbyModification modification, string key, string value)
        {
            LobbyModificationAddAttributeOptions options = new LobbyModificationAddAttributeOptions
            {
                Attribute = new AttributeData
                {
                    Key = key,
                    Value = new AttributeDataValue { AsUtf8 = value.Substring(0, Math.Min(128, value.Length)) }
                },
                Visibility = LobbyAttributeVisibility.Public
            };
            EosRuntime.Check(modification.AddAttribute(ref options), "set lobby attribute");
        }
        /// <summary>
        /// Runs one bucket-filtered search of up to 50 lobbies, keeps only those with a matching
        /// VERSION, and returns their summaries while caching their handles for JoinAsync.
        /// </summary>
        public async Task<IReadOnlyList<EosRoom>> SearchAsync()
        {
            CreateLobbySearchOptions create = new CreateLobbySearchOptions { MaxResults = 50 };
            EosRuntime.Check(Api.CreateLobbySearch(ref create, out LobbySearch search), "create lobby search");
            // Holds accepted handles until the search succeeds; if anything throws, the finally
            // block releases whatever is still here.
            Dictionary<string, LobbyDetails> retained = new Dictionary<string, LobbyDetails>();
            try
            {
                LobbySearchSetParameterOptions bucket = new LobbySearchSetParameterOptions
                {
                    Parameter = new AttributeData { Key = "bucket", Value = new AttributeDataValue { AsUtf8 = Bucket } },
                    ComparisonOp = ComparisonOp.Equal
                };
                bucket.Parameter = new AttributeData { Key = LobbyInterface.SEARCH_BUCKET_ID, Value = new AttributeDataValue { AsUtf8 = Bucket } };
                // Results are limited to lobbies whose bucket id equals Bucket.
                EosRuntime.Check(search.SetParameter(ref bucket), "filter lobby search");
                LobbySearchFindOptions options = new LobbySearchFindOptions { LocalUserId = runtime.User };
                TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
                search.Find(ref options, null, (ref LobbySearchFindCallbackInfo info) => Complete(completion, info.ResultCode, "find lobbies"));
                await runtime.Await(completion.Task, "find lobbies", 35f);
                LobbySearchGetSearchResultCountOptions count = new LobbySearchGetSearchResultCountOptions();
                // The result count is read only after Find has completed.
                uint resultCount = search.GetSearchResultCount(ref count);
                List<EosRoom> rooms = new List<EosRoom>();
                for (uint i = 0; i < resultCount; i++)
                {
                    LobbySearchCopySearchResultByIndexOptions indexOptions = new LobbySearchCopySearchResultByIndexOptions { LobbyIndex = i };
                    if (search.CopySearchResultByIndex(ref indexOptions, out LobbyDetails lobby) != Result.Success) continue;
                    LobbyDetailsCopyInfoOptions infoOptions = new LobbyDetailsCopyInfoOptions();
                    // Every rejection path releases the copied handle, so only accepted lobbies
                    // end up in retained.
                    if (lobby.CopyInfo(ref infoOptions, out LobbyDetailsInfo? infoValue) != Result.Success || infoValue is not LobbyDetailsInfo info) { lobby.Release(); continue; }
                    if (Get(lobby, "VERSION") != Protocol.ToString()) { lobby.Release(); continue; }
                    string lobbyId = info.LobbyId.ToString();
                    retained[lobbyId] = lobby;
                    rooms.Add(new EosRoom
                    {
                        Id = lobbyId,
                        Name = Get(lobby, "NAME"),
                        HostName = Get(lobby, "HOST"),
                        Map = Get(lobby, "MAP"),
                        Limit = (int)info.MaxMembers,
                        Players = (int)(info.MaxMembers - info.AvailableSlots),
                        Password = Get(lobby, "PASSWORD") == "1"
                    });
                }
                // Older handles are released only once the new search has succeeded, so a failed
                // search leaves the previous results usable by JoinAsync.
                ClearResults();
                foreach (KeyValuePair<string, LobbyDetails> entry in retained) results[entry.Key] = entry.Value;
                // Emptying retained after the handover stops the finally block from releasing
                // handles that now belong to results.
                retained.Clear();
                return rooms;
            }
            finally { search.Release(); foreach (LobbyDetails lobby in retained.Values) lobby.Release(); }
        }
        public async Task JoinAsync(string lobbyId)
        {
            // A handle cached by the last search is joined directly; any other string is treated
            // as a room ID and joined by ID.
            if (results.TryGetValue(lobbyId, out LobbyDetails details))
            {
                int epoch = ++generation;
                LobbyDetailsCopyInfoOptions copyOptions = new LobbyDetailsCopyInfoOptions();
                EosRuntime.Check(details.CopyInfo(ref copyOptions, out LobbyDetailsInfo? lobby), "read lobby");
                // Throws when lobby info is missing or when the local user already owns the lobby.
                if (!lobby.HasValue || lobby.Value.LobbyOwnerUserId == runtime.User) throw new InvalidOperationException("This EOS identity already owns that lobby. Use a different PC or user identity for the second player.");
                JoinLobbyOptions options = new JoinLobbyOptions { LocalUserId = runtime.User, LobbyDetailsHandle = details, PresenceEnabled = false };
                TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
                Api.JoinLobby(ref options, null, (ref JoinLobbyCallbackInfo info) =>
                {
                    if (info.ResultCode != Result.Success) { completion.TrySetException(EosRuntime.Failure(info.ResultCode, "join lobby")); return; }
                    string id = info.LobbyId.ToString();
                    // A stale join is left at once rather than recorded.
                    if (epoch != generation) { Leave(id); completion.TrySetCanceled(); return; }
                    // Owner comes from the info read before the join, not from the callback.
                    CurrentLobbyId = id; IsOwner = false; Owner = lobby.Value.LobbyOwnerUserId; completion.TrySetResult(true);
                });
                await runtime.Await(completion.Task, "join lobby", 35f);
                return;
            }
            await JoinByIdAsync(lobbyId);
        }
        private async Task JoinByIdAsync(string id)
        {
            // Blank IDs and IDs over 128 characters are rejected; the length check uses the
            // untrimmed text, and the trimmed text is what is sent.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 128) throw new InvalidOperationException("Enter a valid EOS room ID.");
            int epoch = ++generation;
            JoinLobbyByIdOptions options = new JoinLobbyByIdOptions { LobbyId = id.Trim(), LocalUserId = runtime.User, PresenceEnabled = false };
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            Api.JoinLobbyById(ref options, null, (ref JoinLobbyByIdCallbackInfo info) =>
            {
                if (info.ResultCode != Result.Success) { completion.TrySetException(EosRuntime.Failure(info.ResultCode, "join room by ID")); return; }
                string lobbyId = info.LobbyId.ToString();
                if (epoch != generation) { Leave(lobbyId); completion.TrySetCanceled(); return; }
                CopyLobbyDetailsHandleOptions copy = new CopyLobbyDetailsHandleOptions { LobbyId = lobbyId, LocalUserId = runtime.User };
                // Fresh details are needed to check the version; without them the lobby just
                // joined is left again.
                if (Api.CopyLobbyDetailsHandle(ref copy, out LobbyDetails details) != Result.Success)
                {
                    Leave(lobbyId);
                    completion.TrySetException(new InvalidOperationException("EOS room details unavailable."));
                    return;
                }
                try
                {
                    LobbyDetailsCopyInfoOptions infoOptions = new LobbyDetailsCopyInfoOptions();
                    // The version can only be checked after joining by ID, so an incompatible room
                    // is left and the task fails.
                    if (details.CopyInfo(ref infoOptions, out LobbyDetailsInfo? lobby) != Result.Success || !lobby.HasValue || Get(details, "VERSION") != Protocol.ToString())
                    {
                        Leave(lobbyId);
                        completion.TrySetException(new InvalidOperationException("EOS room uses an incompatible Bloodlink protocol."));
                        return;
                    }
                    Owner = lobby.Value.LobbyOwnerUserId;
                    CurrentLobbyId = lobbyId;
                    IsOwner = false;
                    completion.TrySetResult(true);
                }
                finally { details.Release(); }
            });
            await runtime.Await(completion.Task, "join room by ID", 35f);
        }
        /// <summary>
        /// Returns the current member ids from a fresh details handle, released before returning;
        /// the set is empty when there is no lobby or the handle cannot be copied.
        /// </summary>
        internal HashSet<ProductUserId> Members()
        {
            HashSet<ProductUserId> result = new HashSet<ProductUserId>();
            if (string.IsNullOrEmpty(CurrentLobbyId)) return result;
            CopyLobbyDetailsHandleOptions options = new CopyLobbyDetailsHandleOptions { LobbyId = CurrentLobbyId, LocalUserId = runtime.User };
            if (Api.CopyLobbyDetailsHandle(ref options, out LobbyDetails details) != Result.Success) return result;
            try
            {
                LobbyDetailsGetMemberCountOptions countOptions = default;
                uint count = details.GetMemberCount(ref countOptions);
                for (uint i = 0; i < count; i++) { LobbyDetailsGetMemberByIndexOptions member = new LobbyDetailsGetMemberByIndexOptions { MemberIndex = i }; result.Add(details.GetMemberByIndex(ref member)); }
            }
            finally { details.Release(); }
            return result;
        }
        /// <summary>
        /// Only the owner may kick; the request is sent and its result ignored.
        /// </summary>
        internal void Kick(ProductUserId member)
        {
            if (!IsOwner || string.IsNullOrEmpty(CurrentLobbyId)) return;
            KickMemberOptions options = new KickMemberOptions { LobbyId = CurrentLobbyId, LocalUserId = runtime.User, TargetUserId = member };
            Api.KickMember(ref options, null, static (ref KickMemberCallbackInfo info) => { });
        }
        /// <summary>
        /// Returns "" when the attribute is missing or cannot be copied, so a lobby without VERSION
        /// never matches Protocol.
        /// </summary>
        private static string Get(LobbyDetails details, string key)
        {
            LobbyDetailsCopyAttributeByKeyOptions options = new LobbyDetailsCopyAttributeByKeyOptions { AttrKey = key };
            if (details.CopyAttributeByKey(ref options, out Epic.OnlineServices.Lobby.Attribute? attribute) != Result.Success) return "";
            return attribute?.Data?.Value.AsUtf8?.ToString() ?? "";
        }
        /// <summary>
        /// Converts an SDK result into task completion, with TrySet so a second completion is
        /// ignored.
        /// </summary>
        private static void Complete(TaskCompletionSource<bool> completion, Result result, string action) { if (result == Result.Success) completion.TrySetResult(true); else completion.TrySetException(EosRuntime.Failure(result, action)); }
        /// <summary>
        /// Sends a destroy request without waiting for or checking its result.
        /// </summary>
        private void Destroy(string id) { DestroyLobbyOptions options = new DestroyLobbyOptions { LocalUserId = runtime.User, LobbyId = id }; Api.DestroyLobby(ref options, null, static (ref DestroyLobbyCallbackInfo info) => { }); }
        /// <summary>
        /// Sends a leave request without waiting for or checking its result.
        /// </summary>
        private void Leave(string id) { LeaveLobbyOptions options = new LeaveLobbyOptions { LocalUserId = runtime.User, LobbyId = id }; Api.LeaveLobby(ref options, null, static (ref LeaveLobbyCallbackInfo info) => { }); }
        public void Close()
        {
            // Bumping generation first makes any pending create or join callback treat itself as
            // stale and undo its lobby.
            generation++;
            string id = CurrentLobbyId;
            // An owner destroys the lobby and a member leaves it; state is cleared without waiting
            // for either request.
            if (id != null) { if (IsOwner) Destroy(id); else Leave(id); }
            CurrentLobbyId = null; Owner = null; IsOwner = false;
        }
        private void ClearResults() { foreach (LobbyDetails details in results.Values) details.Release(); results.Clear(); }
        /// <summary>
        /// Besides closing the lobby, also releases the cached search handles.
        /// </summary>
        public void Dispose() { Close(); ClearResults(); }
    }
}
