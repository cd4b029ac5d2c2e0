using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies;

/// <summary>Marks an enemy as a direct client replica of a factory-owned instance.</summary>
internal sealed class RuntimeEnemyReplicaMarker : MonoBehaviour {
    /// <summary>
    /// A copy gets a different instance id, so IsFactoryInstance holds only on the object
    /// MarkCreated ran on.
    /// </summary>
    [System.NonSerialized]
    private int factoryInstanceId;

    internal void MarkCreated() {
        factoryInstanceId = gameObject.GetInstanceID();
    }

    internal bool IsFactoryInstance => factoryInstanceId != 0 && factoryInstanceId == gameObject.GetInstanceID();
}
