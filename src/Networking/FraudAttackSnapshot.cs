/*
 * Copies a Fraud attack state into a reusable display buffer, field by field. Node objects and
 * segment arrays are reused when their lengths already match, so repeated copies of a state with
 * the same shape allocate nothing. Segment floats are copied into the destination's own arrays
 * with Array.Copy.
 */
using System;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal static class FraudAttackSnapshot
    {
        /// <summary>
        /// Returns the destination, creating one when null. Passing the returned object back in on
        /// the next call reuses its storage.
        /// </summary>
        internal static FraudAttackState Copy(FraudAttackState source, FraudAttackState destination)
        {
            // The source and destination must be different objects; passing the same object throws
            // ArgumentException.
            if (ReferenceEquals(source, destination)) throw new ArgumentException("A display buffer cannot alias its source.");
            if (destination == null) destination = new FraudAttackState();
            destination.Id = source.Id;
            destination.Owner = source.Owner;
            destination.Revision = source.Revision;
            destination.Kind = source.Kind;
            destination.Removed = source.Removed;
            destination.Progress = source.Progress;
            destination.X = source.X;
            destination.Y = source.Y;
            destination.Z = source.Z;
            destination.Qx = source.Qx;
            destination.Qy = source.Qy;
            destination.Qz = source.Qz;
            destination.Qw = source.Qw;
            // A length change replaces the whole array, so every node object is recreated on that
            // call.
            if (destination.Nodes.Length != source.Nodes.Length) destination.Nodes = new FraudAttackNode[source.Nodes.Length];
            for (int index = 0; index < source.Nodes.Length; index++)
            {
                FraudAttackNode input = source.Nodes[index];
                // Null slots, including every slot of a freshly created array, get a new node.
                // Existing nodes are overwritten in place.
                FraudAttackNode output = destination.Nodes[index] ?? (destination.Nodes[index] = new FraudAttackNode());
                output.Layer = input.Layer; output.Flags = input.Flags; output.VisualKind = input.VisualKind;
                output.SpriteVariant = input.SpriteVariant;
                output.LightIntensity = input.LightIntensity; output.LightRange = input.LightRange;
                output.R = input.R; output.G = input.G; output.B = input.B; output.A = input.A;
                output.Width = input.Width; output.BeamRadius = input.BeamRadius; output.BeamDamage = input.BeamDamage;
                output.HurtDamage = input.HurtDamage; output.HurtCooldown = input.HurtCooldown;
                output.HurtHardDamage = input.HurtHardDamage; output.HurtBounce = input.HurtBounce; output.HurtFlags = input.HurtFlags;
                output.X = input.X; output.Y = input.Y; output.Z = input.Z;
                output.Qx = input.Qx; output.Qy = input.Qy; output.Qz = input.Qz; output.Qw = input.Qw;
                output.Sx = input.Sx; output.Sy = input.Sy; output.Sz = input.Sz;
                // The segment array is reallocated only when its length differs; otherwise the old
                // one is overwritten.
                if (output.Segments.Length != input.Segments.Length) output.Segments = new float[input.Segments.Length];
                Array.Copy(input.Segments, output.Segments, input.Segments.Length);
            }
            return destination;
        }
    }
}
