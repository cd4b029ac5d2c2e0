/*
 * Produces 32-bit keys for synchronized objects, either by hashing a path string or by delegating
 * to the scene object identity for a transform. 0 stands for no key.
 */
using ULTRAKILL.Bloodlink.Levels;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies
{
    /// <summary>
    /// Deterministic identity for already synchronized gameplay objects.
    /// </summary>
    public static class EnemyIdentityKey
    {
        public static uint HashPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return 0;
            unchecked
            {
                // Each UTF-16 character is XORed into the hash, which is then multiplied by a
                // fixed prime, so the same path always gives the same key.
                uint hash = 2166136261u;
                for (int index = 0; index < path.Length; index++)
                {
                    hash ^= path[index];
                    hash *= 16777619u;
                }
                // 0 is reserved for empty paths, so a hash that lands on 0 is replaced with 1.
                return hash == 0 ? 1u : hash;
            }
        }

        public static uint For(Transform transform)
        {
            return SceneObjectIdentity.GetStableTransformKey(transform);
        }
    }
}
