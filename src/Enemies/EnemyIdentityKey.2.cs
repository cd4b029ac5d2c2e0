using UnityEngine;
using ULTRAKILL.Bloodlink.Levels;

namespace ULTRAKILL.Bloodlink.Enemies;

/// <summary>Provides compact, deterministic keys for enemies in the current local scene.</summary>
public static class EnemyIdentityKey
{
    /// <summary>FNV-1a over a Unicode scene path, with 0 reserved as an invalid key.</summary>
    public static uint HashPath(string path)
    {
        // Null and empty paths map to 0, the reserved invalid key.
        if (string.IsNullOrEmpty(path)) return 0U;
        unchecked
        {
            uint hash = 2166136261U;
            for (var index = 0; index < path.Length; index++)
            {
                // Each UTF-16 code unit is mixed in as a whole, so the result differs from FNV-1a
                // over UTF-8 bytes for non-ASCII paths.
                hash ^= path[index];
                hash *= 16777619U;
            }
            // A genuine hash of 0 is moved to 1 so that 0 stays free to mean "no key".
            return hash == 0U ? 1U : hash;
        }
    }

    /// <summary>Gets the identifier for a normally placed transform.</summary>
    public static uint For(Transform transform)
    {
        return SceneObjectIdentity.GetStableTransformKey(transform);
    }
}
