using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Enemies;

/// <summary>
/// Builds local enemy copies from prefabs and removes them on checkpoint restarts.
/// </summary>
internal static class EnemyReplicaFactory
{
    private static EnemyIdentifier[] framePrefabs;
    private static float nextPrefabRefresh;

    internal static void ResetFrameCache()
    {
        framePrefabs = null;
        nextPrefabRefresh = 0f;
    }

    // Destroys every factory-made replica in the active scene and returns how
    // many were removed.
    internal static int ClearRuntimeReplicasForCheckpoint()
    {
        Scene active = SceneManager.GetActiveScene();
        if (!active.IsValid() || !active.isLoaded) return 0;

        int cleared = 0;
        foreach (GameObject root in active.GetRootGameObjects())
        {
            foreach (RuntimeEnemyReplicaMarker marker in
                     root.GetComponentsInChildren<RuntimeEnemyReplicaMarker>(true))
            {
                // Only factory-made copies in the active scene are removed.
                if (marker == null || marker.gameObject.scene != active ||
                    !marker.IsFactoryInstance) continue;
                // Destroy is deferred to the end of the frame. Deactivating first stops the copy
                // from updating or rendering in the meantime.
                marker.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(marker.gameObject);
                cleared++;
            }
        }
        ResetFrameCache();
        return cleared;
    }

    private static EnemyIdentifier[] GetPrefabs()
    {
        // Refreshing a bounded cache avoids scanning on every spawn while not
        // permanently retaining prefabs across scene/addressable churn.
        if (framePrefabs == null || Time.unscaledTime >= nextPrefabRefresh)
        {
            // The result also includes objects living in scenes. Create filters those out by
            // scene.
            framePrefabs = Resources.FindObjectsOfTypeAll<EnemyIdentifier>();
            // The cache lives for one unscaled second.
            nextPrefabRefresh = Time.unscaledTime + 1f;
        }
        return framePrefabs;
    }

    internal static EnemyIdentifier Create(EnemyType type, uint archetypeKey, Vector3 position, Quaternion rotation)
    {
        EnemyIdentifier prefab = null;
        int authoredCount = 0;
        foreach (EnemyIdentifier candidate in GetPrefabs())
        {
            // Matching type alone may be ambiguous. Count authored matches so
            // ambiguous prefabs can be told apart by their archetype key.
            if (candidate != null && candidate.enemyType == type &&
                !candidate.gameObject.scene.IsValid()) authoredCount++;
        }
        // This relies on the loop above having just filled framePrefabs.
        foreach (EnemyIdentifier candidate in framePrefabs)
        {
            if (candidate == null || candidate.enemyType != type) continue;
            // A candidate that entered a scene is not a prefab. Never
            // instantiate live vanilla objects as replicas.
            if (candidate.gameObject.scene.IsValid()) continue;
            // The first candidate whose name key passes this check is used, with the authored
            // count taken into account.
            if (!EnemyArchetypeKey.CanUse(archetypeKey, EnemyArchetypeKey.ForName(candidate.name),
                                          authoredCount))
            {
                continue;
            }
            prefab = candidate;
            break;
        }
        // Callers get null when no prefab matches.
        if (prefab == null) return null;

        // Construct while detached and inactive so the clone never runs or is
        // visible before its controllers are suppressed.
        var construction = new GameObject("Bloodlink inactive enemy construction");
        // The parent is inactive, so the clone's Awake and OnEnable wait until it is activated
        // below.
        construction.SetActive(false);
        GameObject clone = null;
        try
        {
            clone = UnityEngine.Object.Instantiate(prefab.gameObject, construction.transform, false);
            clone.name = prefab.name + " (Bloodlink replica)";
            clone.transform.SetPositionAndRotation(position, rotation);
            var identifier = clone.GetComponent<EnemyIdentifier>();
            if (identifier == null)
            {
                UnityEngine.Object.Destroy(clone);
                return null;
            }
            // Mark the clone and suppress its controllers before it becomes active.
            var marker = clone.GetComponent<RuntimeEnemyReplicaMarker>();
            if (marker == null) marker = clone.AddComponent<RuntimeEnemyReplicaMarker>();
            // The order matters. The marker goes on first, then controllers are suppressed, and
            // only then is the clone activated.
            marker.MarkCreated();
            var authority = clone.GetComponent<EnemyReplicaAuthority>();
            if (authority == null) authority = clone.AddComponent<EnemyReplicaAuthority>();
            authority.Activate();
            clone.SetActive(true);
            // The clone has to be detached, keeping its world pose, before the finally block
            // destroys its parent.
            clone.transform.SetParent(null, true);
            return identifier;
        }
        finally
        {
            // This runs on every path. If an exception occurs, the clone is still a child and is
            // destroyed along with the parent.
            UnityEngine.Object.Destroy(construction);
        }
    }
}

internal sealed class EnemyReplicationProfile
{
    internal readonly EnemyType Type;
    internal readonly string Animations;
    internal readonly string Attacks;
    internal readonly string Effects;
    internal EnemyReplicationProfile(EnemyType type, string animations, string attacks, string effects)
    {
        Type = type;
        Animations = animations;
        Attacks = attacks;
        Effects = effects;
    }

    // No profile is treated as runtime-validated for multiplayer yet.
    internal bool RuntimeValidated => false;

}
