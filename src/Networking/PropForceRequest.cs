/*
 * Holds one prop force request: a sequence, scene and path strings, an index byte, an action, a
 * Unity force mode, and a value vector and point vector.
 */
using System;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>A validated bounded one-shot prop force request.</summary>
    internal sealed class PropForceRequest
    {
        internal uint Sequence;
        internal string Scene;
        internal string Path;
        internal byte Index;
        internal PropForceAction Action;
        internal UnityEngine.ForceMode Mode;
        internal UnityEngine.Vector3 Value;
        internal UnityEngine.Vector3 Point;
    }
}
