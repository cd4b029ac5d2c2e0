/*
 * Maps an enemy name to a 32-bit FNV-1a hash of its UTF-16 characters, after trimming whitespace
 * and stripping the replica and "(Clone)" suffixes. Zero is reserved for blank names.
 */
using System;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Stable visual spelling identity.
    /// </summary>
    public static class EnemyArchetypeKey
    {
        public static uint ForName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return 0;
            }
            int start = 0, end = name.Length;
            while (start < end && char.IsWhiteSpace(name[start])) start++;
            while (end > start && char.IsWhiteSpace(name[end - 1])) end--;
            // The replica suffix is stripped before "(Clone)". So "X(Clone) (Bloodlink replica)"
            // reduces to "X", while "X (Bloodlink replica)(Clone)" keeps the replica suffix.
            end = WithoutSuffix(name, start, end, " (Bloodlink replica)");
            end = WithoutSuffix(name, start, end, "(Clone)");

            unchecked
            {
                uint hash = 2166136261;
                for (int index = start; index < end; index++)
                {
                    // Each full 16-bit character is mixed in, not its UTF-8 bytes.
                    hash ^= name[index];
                    hash *= 16777619;
                }
                // A real hash of 0 is moved to 1 so that it cannot look like the blank-name key.
                return hash == 0 ? 1u : hash;
            }
        }

        private static int WithoutSuffix(string name, int start, int end,
            string suffix)
        {
            // Whitespace left before a removed suffix is trimmed too, so "Zombie (Clone)" hashes
            // the same as "Zombie".
            if (end - start < suffix.Length ||
                string.CompareOrdinal(name, end - suffix.Length, suffix, 0,
                    suffix.Length) != 0)
            {
                return end;
            }
            end -= suffix.Length;
            while (end > start && char.IsWhiteSpace(name[end - 1])) end--;
            return end;
        }

        public static bool CanUse(uint requested, uint candidate, int variantsOfType)
        {
            // A defaulted request permits the historical enum fallback only
            // when that type has one spelling. An explicit key matches exactly.
            return requested == 0
                ? variantsOfType == 1
                : requested == candidate;
        }
    }
}
