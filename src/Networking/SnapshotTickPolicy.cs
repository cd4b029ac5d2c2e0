/*
 * Compares uint ticks across wraparound: 1 counts as newer than 4294967295.
 */
namespace ULTRAKILL.Bloodlink.Networking
{
    public static class SnapshotTickPolicy
    {
        public static bool IsNewer(uint candidate,uint previous)=>unchecked((int)(candidate-previous))>0;
    }
}
