// Stand-in for the game engine (UnityEngine.AI): navigation with no baked mesh, so every query fails.
using System;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners => Array.Empty<Vector3>();
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) => false;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            return false;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool isOnNavMesh => false;
        public Vector3 velocity { get; set; }

        /// <summary>
        /// Never moves the agent here; Unity returns true when it warps onto a NavMesh.
        /// </summary>
        public bool Warp(Vector3 newPosition) => false;
    }

    public sealed class NavMeshObstacle : Behaviour
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }
}
