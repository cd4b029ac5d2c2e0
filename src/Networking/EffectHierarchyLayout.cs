/*
 * Records a tree of named nodes and later maps each recorded node to its counterpart in a live
 * tree. Both trees are given as parallel name and parent arrays in parent-first order, with the
 * root at index 0. A node is identified by its parent, its name, and its occurrence among
 * same-named siblings. Resolve returns, for each recorded node, the matching live index or -1.
 */
using System;
using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal sealed class EffectHierarchyLayout
    {
        private readonly string[] names;
        private readonly int[] parents;
        private readonly int[] ordinals;

        internal int Count
        {
            get { return names.Length; }
        }

        internal EffectHierarchyLayout(string[] names, int[] parents)
        {
            Validate(names, parents);
            // Copies are kept, so later changes to the caller's arrays do not alter the layout.
            this.names = (string[])names.Clone();
            this.parents = (int[])parents.Clone();
            ordinals = Occurrences(names, parents);
        }

        private static void Validate(string[] names, int[] parents)
        {
            // Index 0 must be the root, with parent -1.
            if (names == null || parents == null || names.Length == 0 ||
                names.Length != parents.Length || parents[0] != -1)
            {
                throw new ArgumentException("Invalid effect hierarchy.");
            }
            for (int index = 0; index < names.Length; index++)
            {
                // Each parent must come before its child. Resolve relies on this to have a
                // parent's mapping ready before it maps the child.
                if (names[index] == null ||
                    (index > 0 && (parents[index] < 0 || parents[index] >= index)))
                {
                    throw new ArgumentException(
                        "Effect hierarchy must be parent-first.");
                }
            }
        }

        /// <summary>
        /// Numbers repeated siblings. For example, names [root, A, A] with parents [-1, 0, 0] give
        /// ordinals [0, 0, 1]. The root keeps ordinal 0.
        /// </summary>
        private static int[] Occurrences(string[] names, int[] parents)
        {
            int[] result = new int[names.Length];
            var seen = new Dictionary<Tuple<int, string>, int>();
            for (int index = 1; index < names.Length; index++)
            {
                var key = Tuple.Create(parents[index], names[index]);
                int occurrence;
                seen.TryGetValue(key, out occurrence);
                result[index] = occurrence;
                seen[key] = occurrence + 1;
            }
            return result;
        }

        internal int[] Resolve(string[] liveNames, int[] liveParents)
        {
            Validate(liveNames, liveParents);
            int[] liveOrdinals = Occurrences(liveNames, liveParents);
            var lookup = new Dictionary<Tuple<int, string, int>, int>();
            for (int index = 1; index < liveNames.Length; index++)
            {
                lookup[Tuple.Create(
                    liveParents[index], liveNames[index],
                    liveOrdinals[index])] = index;
            }

            int[] result = new int[Count];
            result[0] = 0;
            for (int index = 1; index < Count; index++)
            {
                // A child whose parent failed to resolve is also -1, so a missing node hides its
                // whole subtree. For example, recorded [root, A, A] against live [root, B, A, A]
                // resolves to [0, 2, 3].
                int liveParent = result[parents[index]];
                int liveChild;
                result[index] = liveParent >= 0 &&
                    lookup.TryGetValue(Tuple.Create(
                        liveParent, names[index], ordinals[index]),
                    out liveChild)
                    ? liveChild
                    : -1;
            }
            return result;
        }
    }
}
