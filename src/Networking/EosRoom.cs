/*
 * Plain data holder for one listed room: ids, names, map, player counts and password flag.
 */
namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class EosRoom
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
