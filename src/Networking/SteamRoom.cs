/*
 * Plain room listing record: id, name, host, map, player counts and password flag.
 */
namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class SteamRoom
    {
        public string Id;
        public string Name;
        public string HostName;
        public string Map;
        public int Players;
        public int Limit;
        public bool Password;
    }
}
