/*
 * Byte-backed replication states with codes 1 to 3; 0 names none.
 */
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Core
{
    internal enum ReplicationState : byte { ImplementedStatic = 1, RuntimePending = 2, AdapterGap = 3 }
}
