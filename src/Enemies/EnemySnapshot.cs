/*
 * Defines the per-enemy state carried each frame, a marker component holding a remote attack id,
 * and a host-side attack component. Each frame that component hands itself to
 * FraudAttackSync.Capture. When it is disabled it either forces one final capture or removes
 * itself, and when it is destroyed it always removes itself.
 */
using System;
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies
{
    /// <summary>Per-frame wire state of a replicated enemy.</summary>
    internal sealed class EnemyWireState
    {
        public uint NetworkId, StableKey;
        public EnemyType Type;
        public uint ArchetypeKey;
        public Vector3 Position;
        public Quaternion Rotation;
        public float Health;
        /// <summary>
        /// A new state starts active and not dead unless the sender sets otherwise.
        /// </summary>
        public bool Active = true, Dead;
        public float HealthBefore;
        public byte[] ImpactPayload;
        /// <summary>
        /// Defaults to 1 rather than 0, so a state built without animation data does not carry a
        /// zero speed.
        /// </summary>
        public float AnimationSpeed = 1f;
        public Vector3 Velocity;
        public int AnimationStateHash;
        public float AnimationNormalizedTime;
        public EnemyAnimatorParameter[] AnimationParameters;
        public EnemyAnimatorState[] AnimationLayers;
        public EnemyBossPose[] BossPoses;
        public float ReceivedAt;
        public bool HasKinematics, HasAnimation;
        public uint Frame;
    }

    internal sealed class RemoteFraudAttackMarker : MonoBehaviour { internal uint Id; }

    /// <summary>
    /// An execution order of 2000 makes Unity run this LateUpdate after scripts with lower order
    /// values, so the capture sees transforms already moved this frame.
    /// </summary>
    [DefaultExecutionOrder(2000)]
    internal sealed class FraudHostAttack : MonoBehaviour
    {
        internal EnemyIdentifier Owner;
        internal GameObject Prefab;
        internal uint NetworkOwner;
        internal byte Kind;
        internal uint Id;
        internal Transform[] Nodes;
        internal FraudAttackSync.NodeBinding[] Bindings;
        internal float NextSend;
        internal float NextError;
        internal bool Published;
        internal readonly FraudBeamHistory BeamHistory = new FraudBeamHistory();
        private void LateUpdate() { FraudAttackSync.Capture(this, false); }
        private void OnDisable()
        {
            // An Id of zero makes disabling do nothing at all.
            if (Id == 0u) return;
            // Kinds reported as attached get one last forced capture with NextSend cleared. Other
            // kinds except 8 are removed, and kind 8 stays registered until OnDestroy.
            if (NativeEnemyEffectResources.IsAttached(Kind)) { NextSend = 0f; FraudAttackSync.Capture(this, true); }
            else if (Kind != 8) FraudAttackSync.Remove(this);
        }
        /// <summary>
        /// Runs regardless of Id or Kind, so a kind 8 attack that was skipped in OnDisable is
        /// removed here.
        /// </summary>
        private void OnDestroy() { FraudAttackSync.Remove(this); }
    }
}
