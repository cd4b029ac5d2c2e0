/*
 * Holds one traversal claim as plain fields with no behaviour or checks of its own: scene, path,
 * index, positions before and after, rotation, optional camera positions, velocity and chain
 * entries.
 */
using System;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class TraversalClaim
    {
        public uint Sequence;
        public string Scene;
        public TraversalClaimKind Kind;
        public string Path;
        public byte Index;
        public float BeforeX, BeforeY, BeforeZ;
        /// <summary>
        /// AfterQw defaults to 1, which gives an identity rotation when unset, and the chain arrays
        /// start empty rather than null.
        /// </summary>
        public float AfterX, AfterY, AfterZ, AfterQx, AfterQy, AfterQz, AfterQw = 1f;
        public bool HasCamera;
        public float CameraBeforeX, CameraBeforeY, CameraBeforeZ;
        public float CameraAfterX, CameraAfterY, CameraAfterZ;
        public float VelocityX, VelocityY, VelocityZ;
        public byte ChainCount;
        public string[] ChainPaths = Array.Empty<string>();
        public byte[] ChainIndexes = Array.Empty<byte>();
        public byte[] ChainSides = Array.Empty<byte>();

    }
}
