/*
 * Holds one lobby entry produced by a lobby browse: its Steam id, name, map, host, ping,
 * occupancy, password flag, network endpoint and the UTC time it was last seen. The setters are
 * internal, so only this assembly can fill in or change the values.
 */
using System;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>Steam lobby returned by a lobby browse.</summary>
    public sealed class DiscoveredLobby
    {
        public string SteamLobbyId { get; internal set; }
        public string MapName { get; internal set; }
        public int PingMilliseconds { get; internal set; }
        public string Name { get; internal set; }
        public string HostName { get; internal set; }
        public int PlayerCount { get; internal set; }
        public int MaxPlayers { get; internal set; }
        public bool RequiresPassword { get; internal set; }
        public string Address { get; internal set; }
        public int Port { get; internal set; }
        public DateTime LastSeenUtc { get; internal set; }
    }
}
