/*
 * Holds a scene name, a frame number and an array of ids, with no validation or behaviour of its
 * own.
 */
namespace ULTRAKILL.Bloodlink.Networking
{
    internal sealed class EnemyPresenceState
    {
        public string Scene;
        public uint Frame;
        public uint[] Ids;
    }
}
