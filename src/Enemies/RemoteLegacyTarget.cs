/*
 * On a connected host, maps a player EnemyTarget to the RemotePlayerTargetProxy on its transform;
 * otherwise returns null.
 */
using ULTRAKILL.Bloodlink.Core;

namespace ULTRAKILL.Bloodlink.Enemies;

internal static class RemoteLegacyTarget {
    internal static RemotePlayerTargetProxy Resolve(EnemyTarget target) {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || !plugin.IsHost || target == null || !target.isPlayer || target.targetTransform == null) { return null; }
        return target.targetTransform.GetComponent<RemotePlayerTargetProxy>();
    }
}
