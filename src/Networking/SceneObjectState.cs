using System.IO;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    // Replicated state of one scene object with its owner and revision.
    internal sealed class SceneObjectState
    {
        /// <summary>
        /// No ranges are checked here; the fields hold whatever the writer sets.
        /// </summary>
        public uint Sequence,Revision,OwnerId;
        public SceneObjectOperation Operation;
        public string Scene,Path,ComponentType;
        public byte ComponentIndex;
        public Vector3 Position,Velocity,AngularVelocity;
        public Quaternion Rotation;
        public bool HostPhysics,BodyKinematic,Active;
        public float Delay;
    }
}
