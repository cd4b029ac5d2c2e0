using ULTRAKILL.Bloodlink.Runtime;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies
{
    internal static class EnemyReplicaFactory
    {
        internal static EnemyIdentifier Create(
            EnemyType type,
            Vector3 position,
            Quaternion rotation)
        {
            EnemyIdentifier source = null;
            foreach (EnemyIdentifier candidate in Resources.FindObjectsOfTypeAll<EnemyIdentifier>())
            {
                if (candidate == null || candidate.enemyType != type) continue;
                // Only templates outside every loaded scene are used, so a live enemy already in
                // the level is never cloned.
                if (candidate.gameObject.scene.IsValid()) continue;
                source = candidate;
                break;
            }

            if (source == null) return null;

            // Build under a disabled parent, then activate the clone in place so
            // Start() and EnemyIdentifier registration happen once.
            GameObject construction = new("Bloodlink inactive enemy construction");
            // The parent is inactive before instantiation, so the clone's Awake and OnEnable wait
            // until it is switched on below.
            construction.SetActive(false);
            GameObject clone = null;
            try
            {
                clone = Object.Instantiate(source.gameObject, construction.transform, false);
                clone.name = source.name + " (Bloodlink replica)";
                clone.transform.SetPositionAndRotation(position, rotation);
                EnemyIdentifier identity = clone.GetComponent<EnemyIdentifier>();
                if (identity == null)
                {
                    // The finally block still removes the construction parent on this early
                    // return.
                    Object.Destroy(clone);
                    return null;
                }

                EnemyReplicaAuthority authority = clone.GetComponent<EnemyReplicaAuthority>();
                if (authority == null) authority = clone.AddComponent<EnemyReplicaAuthority>();
                // Authority is activated while the clone is still inactive, so it is already in
                // place when the enemy's start-up runs.
                authority.Activate();
                clone.SetActive(true);
                // The clone must be detached before the deferred destroy of the construction
                // parent takes effect, or it would be destroyed with it.
                clone.transform.SetParent(null, true);
                return identity;
            }
            finally
            {
                // Destroy is deferred. The replica is already unparented, so the temporary
                // parent disappears at the end of the frame without affecting its lifecycle.
                Object.Destroy(construction);
            }
        }
    }
}
