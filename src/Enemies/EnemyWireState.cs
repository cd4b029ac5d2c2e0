/*
 * A plain mutable record of one enemy's replicated state, with flags marking which optional
 * kinematic and animation parts it carries.
 */
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies
{
    internal sealed class EnemyWireState
    {
        /// <summary>
        /// Starts active, so a new state counts as live unless cleared.
        /// </summary>
        public bool Active = true;
        public uint NetworkId;
        public uint StableKey;
        public EnemyType Type;
        public Vector3 Position;
        public Quaternion Rotation;
        public float Health;
        /// <summary>
        /// Defaults to normal speed 1 rather than 0.
        /// </summary>
        public float AnimationSpeed = 1f;
        public bool Dead;
        public float HealthBefore;
        public byte[] ImpactPayload;
        public Vector3 Velocity;
        public int AnimationStateHash;
        public float AnimationNormalizedTime;
        public EnemyAnimatorParameter[] AnimationParameters;
        public float ReceivedAt;
        public bool HasKinematics;
        public bool HasAnimation;
        public uint Frame;
    }
}
