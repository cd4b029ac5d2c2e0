// Stand-in for the game engine (UnityEngine physics module): rigidbodies, colliders and joints holding their settings (no simulation; a box collider's bounds follow its box).
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezeRotation = 112,
        FreezePosition = 14,
        FreezeAll = 126
    }

    public class Rigidbody : Component
    {
        private Vector3 currentVelocity;

        public Vector3 velocity
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => currentVelocity;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => currentVelocity = value;
        }

        public Vector3 angularVelocity { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.position;

        /// <summary>
        /// Force calls do nothing in this stub, unlike Unity, which applies them on the next
        /// physics step; velocity changes only when it is set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddForce(Vector3 force)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddForce(Vector3 force, ForceMode mode)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddForce(float x, float y, float z, ForceMode mode)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddForceAtPosition(Vector3 force, Vector3 position)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
        }

        /// <summary>
        /// Returns the point unchanged in this stub, unlike Unity, which clamps it to the bounds of
        /// the attached colliders.
        /// </summary>
        public Vector3 ClosestPointOnBounds(Vector3 position) => position;
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        public void WakeUp() { }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// Sphere, capsule and mesh colliders keep this zero-size box at the object's position in
        /// this stub, unlike Unity, where the bounds enclose the collider's shape.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Joint : Component
    {
    }

    public class ConstantForce : Behaviour
    {
    }
}
