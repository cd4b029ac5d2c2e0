// Stand-in for the Steam SDK (Facepunch.Steamworks): lobbies as files in the shared temp folder (lobbies/<id>.lobby, chat in lobbies/<id>.chat).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamMatchmaking
    {
        private static readonly Dictionary<ulong, long> watched = new Dictionary<ulong, long>();
        private static readonly Random random = new Random();
        private static readonly object polling = new object();
        private static Timer poll;
        private static SynchronizationContext callbackContext;

        // Raised on a background timer thread for chat lines other members wrote.
        public static event Action<Lobby, Friend, string> OnChatMessage;

        public static LobbyQuery LobbyList => new LobbyQuery();

        public static Task<Lobby?> CreateLobbyAsync(int maxMembers)
        {
            while (true)
            {
                ulong id;
                lock (random)
                {
                    id = 109775240000000000UL + (ulong)random.Next(1, int.MaxValue);
                }
                try
                {
                    using (FileStream stream = new FileStream(LobbyRecord.PathOf(id), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                    {
                        LobbyRecord record = new LobbyRecord { Owner = SteamClient.SteamId, Max = maxMembers };
                        record.Members.Add((SteamClient.SteamId, Shared.Pid));
                        record.Write(stream);
                    }
                }
                catch (IOException)
                {
                    continue;
                }
                Watch(id, true);
                // The task is already complete when returned, whereas the SDK's task completes
                // only after Steam answers.
                return Task.FromResult<Lobby?>(new Lobby { Id = id });
            }
        }

        public static Task<Lobby?> JoinLobbyAsync(SteamId lobbyId)
        {
            bool entered = false;
            LobbyRecord.Update(lobbyId, record =>
            {
                if (record.Members.Exists(m => m.Id == SteamClient.SteamId))
                {
                    entered = true;
                    return false;
                }
                if (!record.Joinable || record.Members.Count >= record.Max)
                {
                    return false;
                }
                record.Members.Add((SteamClient.SteamId, Shared.Pid));
                entered = true;
                return true;
            });
            if (!entered)
            {
                return Task.FromResult<Lobby?>(null);
            }
            Watch(lobbyId, true);
            return Task.FromResult<Lobby?>(new Lobby { Id = lobbyId });
        }

        internal static void Watch(ulong id, bool on)
        {
            lock (watched)
            {
                if (!on)
                {
                    watched.Remove(id);
                    return;
                }
                callbackContext = SynchronizationContext.Current ?? callbackContext;
                FileInfo chat = new FileInfo(LobbyRecord.ChatOf(id));
                watched[id] = chat.Exists ? chat.Length : 0;
                if (poll == null)
                {
                    poll = new Timer(_ => Poll(), null, 50, 50);
                }
            }
        }

        private static void Poll()
        {
            if (!Monitor.TryEnter(polling))
            {
                return;
            }
            try
            {
                List<(ulong Lobby, ulong Sender, string Text)> lines = new List<(ulong, ulong, string)>();
                lock (watched)
                {
                    foreach (ulong id in watched.Keys.ToArray())
                    {
                        using (FileStream stream = Shared.Open(LobbyRecord.ChatOf(id), FileMode.Open))
                        {
                            if (stream == null || stream.Length <= watched[id])
                            {
                                continue;
                            }
                            byte[] bytes = new byte[stream.Length - watched[id]];
                            stream.Position = watched[id];
                            stream.Read(bytes, 0, bytes.Length);
                            int end = Array.LastIndexOf(bytes, (byte)'\n') + 1;
                            watched[id] += end;
                            foreach (string line in Encoding.UTF8.GetString(bytes, 0, end).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                string[] parts = line.Split(' ');
                                // Lines this client wrote itself are skipped, whereas Steam
                                // delivers a lobby chat message to its sender as well.
                                if (parts.Length == 2 && ulong.TryParse(parts[0], out ulong sender) && sender != SteamClient.SteamId)
                                {
                                    lines.Add((id, sender, Uri.UnescapeDataString(parts[1])));
                                }
                            }
                        }
                    }
                }
                foreach (var line in lines)
                {
                    // Callbacks reach the game's main thread when the caller had one, as the SDK's do.
                    SendOrPostCallback raise = _ =>
                    {
                        try
                        {
                            OnChatMessage?.Invoke(new Lobby { Id = line.Lobby }, new Friend(line.Sender), line.Text);
                        }
                        catch (Exception error)
                        {
                            Console.Error.WriteLine(error);
                        }
                    };
                    if (callbackContext != null) callbackContext.Post(raise, null);
                    else raise(null);
                }
            }
            finally
            {
                Monitor.Exit(polling);
            }
        }
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        public SteamId Id;

        private LobbyRecord Record => LobbyRecord.Update(Id);
        private bool Owned => Record?.Owner == SteamClient.SteamId;
        public Friend Owner => new Friend(Record?.Owner ?? 0);
        public IEnumerable<Friend> Members => (Record?.Members ?? new List<(ulong, int)>()).Select(m => m.Id).Distinct().Select(id => new Friend(id)).ToArray();
        public int MemberCount => Record?.Members.Count ?? 0;
        public int MaxMembers => Record?.Max ?? 0;

        public string GetData(string key) => Record?.Get(key) ?? "";

        public bool SetData(string key, string value) => Change(record => record.Data[key] = value ?? "");

        public bool SetPublic() => Change(record => record.Type = "public");

        public bool SetInvisible() => Change(record => record.Type = "invisible");

        public bool SetJoinable(bool joinable) => Change(record => record.Joinable = joinable);

        public void Leave()
        {
            SteamMatchmaking.Watch(Id, false);
            LobbyRecord.Update(Id, record => record.Members.RemoveAll(m => m.Id == SteamClient.SteamId) > 0);
        }

        public bool SendChatString(string text)
        {
            LobbyRecord record = Record;
            if (record == null || !record.Members.Exists(m => m.Id == SteamClient.SteamId))
            {
                return false;
            }
            using (FileStream stream = Shared.Open(LobbyRecord.ChatOf(Id), FileMode.OpenOrCreate))
            {
                stream.Seek(0, SeekOrigin.End);
                byte[] line = Encoding.UTF8.GetBytes(SteamClient.SteamId.Value + " " + Uri.EscapeDataString(text ?? "") + "\n");
                stream.Write(line, 0, line.Length);
            }
            return true;
        }

        // Only the owner may change the lobby.
        private bool Change(Action<LobbyRecord> change)
        {
            bool owned = false;
            LobbyRecord.Update(Id, record =>
            {
                owned = record.Owner == SteamClient.SteamId;
                if (owned)
                {
                    change(record);
                }
                return owned;
            });
            return owned;
        }
    }

    public sealed class LobbyQuery
    {
        private readonly List<KeyValuePair<string, string>> filters = new List<KeyValuePair<string, string>>();
        private int max = 50;

        /// <summary>
        /// Distance has no effect in this stub: every lobby file in the shared folder is
        /// considered, whereas Steam limits results to nearby regions unless this filter is set.
        /// </summary>
        public LobbyQuery FilterDistanceWorldwide() => this;

        public LobbyQuery WithKeyValue(string key, string value)
        {
            filters.Add(new KeyValuePair<string, string>(key, value));
            return this;
        }

        public LobbyQuery WithMaxResults(int count)
        {
            max = count;
            return this;
        }

        // Public, joinable lobbies whose owner is alive and whose data matches every filter.
        public Task<Lobby[]> RequestAsync()
        {
            List<Lobby> found = new List<Lobby>();
            foreach (string file in Directory.GetFiles(Shared.Folder("lobbies"), "*.lobby"))
            {
                if (found.Count >= max || !ulong.TryParse(Path.GetFileNameWithoutExtension(file), out ulong id))
                {
                    continue;
                }
                LobbyRecord record = LobbyRecord.Update(id);
                if (record != null && record.Type == "public" && record.Joinable && filters.TrueForAll(f => record.Get(f.Key) == f.Value))
                {
                    found.Add(new Lobby { Id = id });
                }
            }
            // No match gives an empty array here, whereas the SDK's request gives null when no
            // lobby matches.
            return Task.FromResult(found.ToArray());
        }
    }

    internal sealed class LobbyRecord
    {
        internal ulong Owner;
        internal int Max;
        internal string Type = "private";
        internal bool Joinable = true;
        internal readonly List<(ulong Id, int Pid)> Members = new List<(ulong, int)>();
        internal readonly Dictionary<string, string> Data = new Dictionary<string, string>();

        internal static string PathOf(ulong id) => Shared.PathOf("lobbies", id + ".lobby");

        internal static string ChatOf(ulong id) => Shared.PathOf("lobbies", id + ".chat");

        internal string Get(string key) => Data.TryGetValue(key, out string value) ? value : "";

        // Reads the lobby under the file lock, drops members whose process ended, passes ownership on when the
        // owner is gone and applies the change; null when the lobby no longer exists.
        internal static LobbyRecord Update(ulong id, Func<LobbyRecord, bool> change = null)
        {
            LobbyRecord record;
            using (FileStream stream = Shared.Open(PathOf(id), FileMode.Open))
            {
                if (stream == null)
                {
                    return null;
                }
                record = Parse(new StreamReader(stream).ReadToEnd());
                bool dirty = record.Members.RemoveAll(m => !Shared.Alive(m.Pid)) > 0;
                dirty |= change != null && change(record);
                if (record.Members.Count > 0 && !record.Members.Exists(m => m.Id == record.Owner))
                {
                    record.Owner = record.Members[0].Id;
                    dirty = true;
                }
                if (dirty && record.Members.Count > 0)
                {
                    stream.SetLength(0);
                    record.Write(stream);
                }
            }
            if (record.Members.Count == 0)
            {
                File.Delete(PathOf(id));
                File.Delete(ChatOf(id));
                return null;
            }
            return record;
        }

        internal void Write(Stream stream)
        {
            StringBuilder text = new StringBuilder();
            text.Append("owner=").Append(Owner).Append('\n').Append("max=").Append(Max).Append('\n');
            text.Append("type=").Append(Type).Append('\n').Append("joinable=").Append(Joinable ? 1 : 0).Append('\n');
            foreach (var member in Members)
            {
                text.Append("member=").Append(member.Id).Append(':').Append(member.Pid).Append('\n');
            }
            foreach (var pair in Data)
            {
                text.Append("data=").Append(Uri.EscapeDataString(pair.Key)).Append('=').Append(Uri.EscapeDataString(pair.Value)).Append('\n');
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        private static LobbyRecord Parse(string text)
        {
            LobbyRecord record = new LobbyRecord();
            foreach (string line in text.Split('\n'))
            {
                int split = line.IndexOf('=');
                if (split < 0)
                {
                    continue;
                }
                string key = line.Substring(0, split), value = line.Substring(split + 1);
                switch (key)
                {
                    case "owner": record.Owner = ulong.Parse(value); break;
                    case "max": record.Max = int.Parse(value); break;
                    case "type": record.Type = value; break;
                    case "joinable": record.Joinable = value == "1"; break;
                    case "member":
                        string[] member = value.Split(':');
                        record.Members.Add((ulong.Parse(member[0]), int.Parse(member[1])));
                        break;
                    case "data":
                        int equals = value.IndexOf('=');
                        record.Data[Uri.UnescapeDataString(value.Substring(0, equals))] = Uri.UnescapeDataString(value.Substring(equals + 1));
                        break;
                }
            }
            return record;
        }
    }
}
