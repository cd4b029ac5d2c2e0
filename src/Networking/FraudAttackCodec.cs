/*
 * Defines the networked state of a Fraud attack: a root transform and progress plus up to 128
 * nodes, with a codec that turns it into one binary payload and back. Each node writes a fixed
 * 52-byte core, then optional blocks chosen by its own values. Hurt data comes when HurtFlags is
 * nonzero, colour when VisualKind is nonzero, a sprite variant for kind 1, and beam data with
 * segments for the knockback-beam kind. Decode tests the same conditions in the same order,
 * rejects trailing bytes, then runs the same Validate that Encode runs first.
 */
using System;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// The field defaults matter on decode. A node whose optional blocks were not sent keeps colour
    /// 1,1,1,1, identity rotation, unit scale and an empty Segments array, all of which pass
    /// Validate.
    /// </summary>
    public sealed class FraudAttackNode
    {
        public byte Flags, VisualKind, Layer, SpriteVariant;
        public float LightIntensity, LightRange;
        public float R = 1, G = 1, B = 1, A = 1;
        public float Width, BeamRadius;
        public int BeamDamage;
        public float HurtDamage, HurtCooldown, HurtHardDamage, HurtBounce;
        public byte HurtFlags;
        public float X, Y, Z, Qx, Qy, Qz, Qw = 1, Sx = 1, Sy = 1, Sz = 1;
        /// <summary>
        /// Flat groups of six floats per segment. Validate requires a multiple of 6, at most 96
        /// floats.
        /// </summary>
        public float[] Segments = Array.Empty<float>();
    }

    /// <summary>
    /// A removed state must carry no nodes, and a live one must carry at least one.
    /// </summary>
    public sealed class FraudAttackState
    {
        public uint Id, Owner, Revision;
        public byte Kind;
        public bool Removed;
        public float X, Y, Z, Qx, Qy, Qz, Qw = 1;
        public float Progress;
        public FraudAttackNode[] Nodes = Array.Empty<FraudAttackNode>();
    }

    public static class FraudAttackCodec
    {
        public const int MaximumNodes = 128;
        /// <summary>
        /// Kind 9 is the only kind that gets the shorter value.
        /// </summary>
        public static float PresentationTimeout(byte kind) { return kind == 9 ? .75f : 1.5f; }

        public static byte[] Encode(FraudAttackState state)
        {
            // Validation comes first, so the node count and segment count each fit their single
            // byte.
            Validate(state);
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // The header is 46 bytes through Progress. Together with the node count byte, that
                // gives Decode's 47-byte minimum.
                writer.Write(state.Id); writer.Write(state.Owner); writer.Write(state.Revision); writer.Write(state.Kind); writer.Write(state.Removed);
                writer.Write(state.X); writer.Write(state.Y); writer.Write(state.Z);
                writer.Write(state.Qx); writer.Write(state.Qy); writer.Write(state.Qz); writer.Write(state.Qw); writer.Write(state.Progress);
                writer.Write((byte)state.Nodes.Length);
                foreach (FraudAttackNode node in state.Nodes)
                {
                    writer.Write(node.Flags); writer.Write(node.Layer); writer.Write(node.LightIntensity); writer.Write(node.LightRange);
                    writer.Write(node.X); writer.Write(node.Y); writer.Write(node.Z);
                    writer.Write(node.Qx); writer.Write(node.Qy); writer.Write(node.Qz); writer.Write(node.Qw);
                    writer.Write(node.Sx); writer.Write(node.Sy); writer.Write(node.Sz);
                    writer.Write(node.VisualKind);
                    writer.Write(node.HurtFlags);
                    // The 16-byte hurt block is present only for a nonzero HurtFlags. Otherwise
                    // the hurt fields decode as 0, which Validate accepts.
                    if (node.HurtFlags != 0)
                    {
                        writer.Write(node.HurtDamage); writer.Write(node.HurtCooldown); writer.Write(node.HurtHardDamage); writer.Write(node.HurtBounce);
                    }
                    // Colour is sent only for a nonzero VisualKind, so kind 0 decodes with the
                    // default colour of 1s.
                    if (node.VisualKind != 0) { writer.Write(node.R); writer.Write(node.G); writer.Write(node.B); writer.Write(node.A); }
                    if (node.VisualKind == 1) writer.Write(node.SpriteVariant);
                    if (node.VisualKind == FraudAttackVisualKind.KnockbackBeam)
                    {
                        writer.Write(node.Width); writer.Write(node.BeamRadius); writer.Write(node.BeamDamage);
                        // Segments has already been validated as a multiple of 6 and at most 96
                        // long, so this count is 0..16; for example, 18 floats are written as 3.
                        writer.Write((byte)(node.Segments.Length / 6));
                        foreach (float point in node.Segments) writer.Write(point);
                    }
                }
                return stream.ToArray();
            }
        }

        public static FraudAttackState Decode(byte[] payload)
        {
            // 47 bytes is a removed state with no nodes: the 46-byte header plus the count byte.
            if (payload == null || payload.Length < 47 || payload.Length > 65536) throw new InvalidDataException("Fraud attack size.");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                FraudAttackState state = new FraudAttackState
                {
                    Id = reader.ReadUInt32(), Owner = reader.ReadUInt32(), Revision = reader.ReadUInt32(), Kind = reader.ReadByte(), Removed = reader.ReadBoolean(),
                    X = reader.ReadSingle(), Y = reader.ReadSingle(), Z = reader.ReadSingle(),
                    Qx = reader.ReadSingle(), Qy = reader.ReadSingle(), Qz = reader.ReadSingle(), Qw = reader.ReadSingle(), Progress = reader.ReadSingle()
                };
                int count = reader.ReadByte();
                // Every node needs more than 47 bytes (its core is 52), so counts the remaining
                // bytes cannot hold are refused before allocation. For example, with 10 bytes
                // left, any count above 0 fails.
                if (count > MaximumNodes || stream.Length - stream.Position < 47 * count) throw new InvalidDataException("Fraud node count.");
                state.Nodes = new FraudAttackNode[count];
                for (int index = 0; index < count; index++)
                {
                    FraudAttackNode node = new FraudAttackNode
                    {
                        Flags = reader.ReadByte(), Layer = reader.ReadByte(), LightIntensity = reader.ReadSingle(), LightRange = reader.ReadSingle(),
                        X = reader.ReadSingle(), Y = reader.ReadSingle(), Z = reader.ReadSingle(),
                        Qx = reader.ReadSingle(), Qy = reader.ReadSingle(), Qz = reader.ReadSingle(), Qw = reader.ReadSingle(),
                        Sx = reader.ReadSingle(), Sy = reader.ReadSingle(), Sz = reader.ReadSingle(), VisualKind = reader.ReadByte()
                    };
                    // The optional blocks must be read in Encode's order: hurt, colour, sprite
                    // variant, beam.
                    node.HurtFlags = reader.ReadByte();
                    if (node.HurtFlags != 0)
                    {
                        node.HurtDamage = reader.ReadSingle();
                        node.HurtCooldown = reader.ReadSingle();
                        node.HurtHardDamage = reader.ReadSingle();
                        node.HurtBounce = reader.ReadSingle();
                    }
                    if (node.VisualKind != 0) { node.R = reader.ReadSingle(); node.G = reader.ReadSingle(); node.B = reader.ReadSingle(); node.A = reader.ReadSingle(); }
                    if (node.VisualKind == 1) node.SpriteVariant = reader.ReadByte();
                    if (node.VisualKind == FraudAttackVisualKind.KnockbackBeam)
                    {
                        node.Width = reader.ReadSingle(); node.BeamRadius = reader.ReadSingle(); node.BeamDamage = reader.ReadInt32();
                        // Sixteen segments of six floats match Validate's limit of 96 values.
                        int segmentCount = reader.ReadByte(); if (segmentCount > 16) throw new InvalidDataException("Fraud beam segment count.");
                        node.Segments = new float[segmentCount * 6];
                        for (int item = 0; item < node.Segments.Length; item++) node.Segments[item] = reader.ReadSingle();
                    }
                    state.Nodes[index] = node;
                }
                // Leftover bytes mean the layout disagreed with the writer, so the whole payload
                // is rejected.
                if (stream.Position != stream.Length) throw new InvalidDataException("Trailing Fraud attack data.");
                Validate(state);
                return state;
            }
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Each component must be finite and within ±100000.
        /// </summary>
        private static bool Vector(float x, float y, float z)
        {
            return Finite(x) && Finite(y) && Finite(z) && Math.Abs(x) <= 100000 && Math.Abs(y) <= 100000 && Math.Abs(z) <= 100000;
        }
        /// <summary>
        /// Accepts a squared length from 0.25 to 4, so (0, 0, 0, 0.4), with a squared length of
        /// 0.16, fails.
        /// </summary>
        private static bool Rotation(float x, float y, float z, float w)
        {
            float magnitude = x*x + y*y + z*z + w*w;
            return Finite(x) && Finite(y) && Finite(z) && Finite(w) && magnitude >= .25f && magnitude <= 4;
        }
        private static void Validate(FraudAttackState state)
        {
            // Kind must lie in 1..16 or 32..128, with the upper bound borrowed from MaximumNodes;
            // for example, 20 is rejected. Progress must lie in 0..1.
            if (state == null || state.Id == 0 || state.Owner == 0 || state.Revision == 0
                || state.Kind < 1 || state.Kind > 16 && (state.Kind < 32 || state.Kind > MaximumNodes)
                || !Vector(state.X, state.Y, state.Z) || !Rotation(state.Qx, state.Qy, state.Qz, state.Qw)
                || !Finite(state.Progress) || state.Progress < 0 || state.Progress > 1
                || state.Nodes == null || state.Nodes.Length > MaximumNodes || (state.Removed ? state.Nodes.Length != 0 : state.Nodes.Length == 0))
                throw new InvalidDataException("Fraud attack state.");
            foreach (FraudAttackNode node in state.Nodes)
            {
                // Fields that a node's flags leave out of the stream are still range-checked here
                // on Encode; on Decode they hold defaults that pass. SpriteVariant must be 0
                // unless VisualKind is 1. A nonzero HurtFlags needs bit 1 set. HurtHardDamage must
                // lie in 0..1.
                if (node == null || node.Layer > 31
                    || !Finite(node.LightRange) || node.LightRange < 0 || node.LightRange > 100000
                    || !Finite(node.LightIntensity) || node.LightIntensity < 0 || node.LightIntensity > 100000
                    || node.Flags > 127 || !Vector(node.X, node.Y, node.Z) || !Vector(node.Sx, node.Sy, node.Sz) || !Rotation(node.Qx, node.Qy, node.Qz, node.Qw)
                    || node.VisualKind > 4 || node.SpriteVariant > 2 || node.VisualKind != 1 && node.SpriteVariant != 0
                    || !Finite(node.R) || !Finite(node.G) || !Finite(node.B) || !Finite(node.A) || Math.Abs(node.R) > 100 || Math.Abs(node.G) > 100 || Math.Abs(node.B) > 100 || Math.Abs(node.A) > 100
                    || !Finite(node.Width) || node.Width < 0 || node.Width > 1000 || !Finite(node.BeamRadius) || node.BeamRadius < 0 || node.BeamRadius > 100
                    || node.BeamDamage < 0 || node.BeamDamage > 10000
                    || node.Segments == null || node.Segments.Length > 96 || node.Segments.Length % 6 != 0
                    || node.HurtFlags > 0x0F || node.HurtFlags != 0 && (node.HurtFlags & 1) == 0
                    || !Finite(node.HurtDamage) || node.HurtDamage < 0 || node.HurtDamage > 10000
                    || !Finite(node.HurtCooldown) || node.HurtCooldown < 0 || node.HurtCooldown > 3600
                    || !Finite(node.HurtHardDamage) || node.HurtHardDamage < 0 || node.HurtHardDamage > 1
                    || !Finite(node.HurtBounce) || Math.Abs(node.HurtBounce) > 100000)
                    throw new InvalidDataException("Fraud attack node.");
            }
            // Segment points are checked in a second pass, after every node has passed, so each
            // Segments array is known to be non-null and a multiple of 6 here.
            foreach (FraudAttackNode node in state.Nodes) foreach (float point in node.Segments)
                if (!Finite(point) || Math.Abs(point) > 100000) throw new InvalidDataException("Fraud segment point.");
        }
    }
}
