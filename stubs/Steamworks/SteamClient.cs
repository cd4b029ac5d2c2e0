// Stand-in for the Steam SDK (Facepunch.Steamworks): the signed-in user (from BLOODLINK_STEAM_ID / BLOODLINK_STEAM_NAME) and the folder every process on this machine shares.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Steamworks
{
    public static class SteamClient
    {
        /// <summary>
        /// Always true here; in Facepunch.Steamworks it is true only after SteamClient.Init
        /// succeeds.
        /// </summary>
        public static bool IsValid => true;
        /// <summary>
        /// No Steam client is asked: a nonzero number in BLOODLINK_STEAM_ID is used, otherwise a
        /// fixed base plus this process's id, so each process on one machine gets its own.
        /// </summary>
        public static SteamId SteamId { get; } = Environment.GetEnvironmentVariable("BLOODLINK_STEAM_ID") is string id && ulong.TryParse(id, out ulong value) && value != 0 ? value : 76561197960265728UL + (ulong)Shared.Pid;
        public static string Name { get; } = Environment.GetEnvironmentVariable("BLOODLINK_STEAM_NAME") is string name && name.Length > 0 ? name : "Player" + Shared.Pid;

        static SteamClient()
        {
            Shared.WriteAll(Shared.PathOf("users", SteamId.Value + ".name"), Name);
        }
    }

    public struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public static bool operator ==(SteamId a, SteamId b) => a.Value == b.Value;
        public static bool operator !=(SteamId a, SteamId b) => a.Value != b.Value;
        public bool Equals(SteamId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SteamId other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        public SteamId Id;

        public Friend(SteamId id)
        {
            Id = id;
        }

        /// <summary>
        /// Read from the name file another process wrote to the shared folder, or the id as text if
        /// there is none, not from Steam's persona data.
        /// </summary>
        public string Name => Id == SteamClient.SteamId ? SteamClient.Name : Shared.ReadAll(Shared.PathOf("users", Id.Value + ".name")) ?? Id.ToString();
    }

    internal static class Shared
    {
        internal static readonly int Pid = Process.GetCurrentProcess().Id;
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "bloodlink-steam-standin");
        private static readonly Dictionary<int, (DateTime Checked, bool Alive)> alive = new Dictionary<int, (DateTime, bool)>();

        internal static string Folder(string name)
        {
            string directory = Path.Combine(Root, name);
            Directory.CreateDirectory(directory);
            return directory;
        }

        internal static string PathOf(string folder, string file) => Path.Combine(Folder(folder), file);

        // Opens a file with FileShare.None, retrying while another process holds it; null when it does not exist.
        internal static FileStream Open(string path, FileMode mode)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new FileStream(path, mode, FileAccess.ReadWrite, FileShare.None);
                }
                catch (FileNotFoundException)
                {
                    return null;
                }
                catch (IOException) when (attempt < 400)
                {
                    Thread.Sleep(5);
                }
            }
        }

        internal static string ReadAll(string path)
        {
            using (FileStream stream = Open(path, FileMode.Open))
            {
                return stream == null ? null : new StreamReader(stream).ReadToEnd();
            }
        }

        internal static void WriteAll(string path, string text)
        {
            using (FileStream stream = Open(path, FileMode.Create))
            using (StreamWriter writer = new StreamWriter(stream))
            {
                writer.Write(text);
            }
        }

        internal static bool Alive(int pid)
        {
            if (pid == Pid)
            {
                return true;
            }
            lock (alive)
            {
                if (alive.TryGetValue(pid, out var entry) && DateTime.UtcNow - entry.Checked < TimeSpan.FromSeconds(1))
                {
                    return entry.Alive;
                }
                bool result;
                try
                {
                    using (Process process = Process.GetProcessById(pid))
                    {
                        result = !process.HasExited;
                    }
                }
                catch (Exception)
                {
                    result = false;
                }
                alive[pid] = (DateTime.UtcNow, result);
                return result;
            }
        }
    }
}
