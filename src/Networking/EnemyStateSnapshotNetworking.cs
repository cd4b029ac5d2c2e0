/*
 * Plain data holders for an enemy's animator settings and visual snapshot. No code in these types
 * checks or serializes them.
 */
using System;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal sealed class EnemyAnimatorState
    {
        internal ulong Key;
        internal bool Enabled;
        /// <summary>
        /// A new state defaults to normal speed with empty layer and parameter arrays rather than
        /// null.
        /// </summary>
        internal float Speed = 1f;
        internal EnemyAnimationLayer[] Layers = Array.Empty<EnemyAnimationLayer>();
        internal EnemyAnimatorParameter[] Parameters = Array.Empty<EnemyAnimatorParameter>();
    }

    internal sealed class EnemyVisualState
    {
        internal string Scene;
        internal uint NetworkId;
        internal uint StableKey;
        internal uint Revision;
        internal EnemyType Type;
        internal byte StatusFlags;
        internal ushort SpecialFlags;
        internal int Blessings;
        internal EnemyMeshState[] Meshes;
        internal EnemyEffectState[] Effects;
    }
}
