/*
 * Serializes an item's networked state (ownership, revisions, scene identity, action, and world
 * and local transforms) into a fixed-order, untagged payload, and reads it back. Encode and Decode
 * share Validate, so a state is checked before it is sent and again after it is read; every
 * rejection is an InvalidDataException. Strings go through WriteString and ReadString with a
 * 16-bit byte length capped at 3072. Vectors and quaternions are written as raw floats.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class ItemState
    {
        public uint Sequence;
        public uint Revision;
        public uint OwnerId;
        public uint ActorId;
        public uint TransitionRevision;
        public bool Initial;
        public bool Kinematic;
        public string Scene;
        public string Path;
        public string ParentPath;
        public string SourcePath;
        public byte ComponentIndex;
        public ItemAction Action;
        public Vector3 Position;
        public Vector3 Velocity;
        public Vector3 LocalPosition;
        public Vector3 Scale = Vector3.one;
        public Quaternion LocalRotation = Quaternion.identity;
        public Quaternion Rotation = Quaternion.identity;
    }

    public static class ItemStateCodec
    {
        /// <summary>
        /// With throwOnInvalidBytes set, unpaired surrogates on encode and invalid UTF-8 on decode
        /// throw instead of being replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        public static byte[] Encode(ItemState state)
        {
            Validate(state);
            using (var memory = new MemoryStream())
            using (var writer = new BinaryWriter(memory))
            {
                // Field order here must match the initializer in Decode exactly, because the
                // payload carries no field tags.
                writer.Write(state.Sequence); writer.Write(state.Revision); writer.Write(state.OwnerId); writer.Write(state.ActorId); writer.Write(state.TransitionRevision);
                writer.Write(state.Initial); writer.Write(state.Kinematic);
                writer.Write((byte)state.Action); writer.Write(state.ComponentIndex);
                WriteString(writer, state.Scene); WriteString(writer, state.Path); WriteString(writer, state.ParentPath); WriteString(writer, state.SourcePath);
                Vector(writer, state.Position); Vector(writer, state.Velocity); Vector(writer, state.Scale);
                writer.Write(state.Rotation.x); writer.Write(state.Rotation.y); writer.Write(state.Rotation.z); writer.Write(state.Rotation.w);
                Vector(writer, state.LocalPosition);
                writer.Write(state.LocalRotation.x); writer.Write(state.LocalRotation.y); writer.Write(state.LocalRotation.z); writer.Write(state.LocalRotation.w);
                return memory.ToArray();
            }
        }

        public static ItemState Decode(byte[] payload)
        {
            // 114 is the smallest valid payload: 24 bytes of integers, flags and bytes, four
            // 2-byte string lengths, 80 bytes of vectors and quaternions, plus at least one byte
            // each for Scene and Path. The 16 KiB cap covers the largest encodable state: four
            // 3072-byte strings plus 112 fixed bytes, 12400 bytes.
            if (payload == null || payload.Length < 114 || payload.Length > 16 * 1024) throw new InvalidDataException("Invalid item state size.");
            using (var memory = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(memory))
            {
                var state = new ItemState
                {
                    Sequence = reader.ReadUInt32(), Revision = reader.ReadUInt32(), OwnerId = reader.ReadUInt32(), ActorId = reader.ReadUInt32(), TransitionRevision = reader.ReadUInt32(),
                    Initial = reader.ReadBoolean(), Kinematic = reader.ReadBoolean(),
                    Action = (ItemAction)reader.ReadByte(), ComponentIndex = reader.ReadByte(),
                    Scene = ReadString(reader), Path = ReadString(reader), ParentPath = ReadString(reader), SourcePath = ReadString(reader),
                    Position = Vector(reader), Velocity = Vector(reader), Scale = Vector(reader),
                    Rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    LocalPosition = Vector(reader),
                    LocalRotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle())
                };
                // Any unread bytes mean a layout mismatch, so the whole payload is rejected.
                if (memory.Position != memory.Length) throw new InvalidDataException("Trailing item bytes.");
                Validate(state); return state;
            }
        }

        /// <summary>
        /// Cross-field rules enforced here: an initial state must be a Pose with a nonzero
        /// Revision; a Revision of 0 forces a TransitionRevision of 0; an owned item has no
        /// ParentPath; PickUp needs an owner; PutDown and Throw need none. With a nonzero Revision,
        /// Throw is refused and other non-Pose actions need TransitionRevision equal to Revision.
        /// TransitionRevision may never run ahead of Revision, compared by wrapping signed
        /// difference, so 1 counts as ahead of 0xFFFFFFFF.
        /// </summary>
        private static void Validate(ItemState state)
        {
            // Finite checks guard the magnitude limits because NaN fails every comparison; a huge
            // component also squares to infinity and is caught. The limits are 100000 units for
            // both positions, 10000 for velocity and 100 for scale.
            if (state == null || string.IsNullOrEmpty(state.Scene) || string.IsNullOrEmpty(state.Path) || state.Sequence == 0 || (byte)state.Action < 1 || (byte)state.Action > 4 ||
                !Finite(state.Position.sqrMagnitude) || !Finite(state.LocalPosition.sqrMagnitude) || state.LocalPosition.sqrMagnitude > 100000f * 100000f || !ValidRotation(state.LocalRotation) ||
                !Finite(state.Scale.sqrMagnitude) || state.Scale.sqrMagnitude > 100f * 100f ||
                !Finite(state.Velocity.sqrMagnitude) || state.Position.sqrMagnitude > 100000f * 100000f || state.Velocity.sqrMagnitude > 10000f * 10000f || !ValidRotation(state.Rotation) ||
                (state.Initial && (state.Action != ItemAction.Pose || state.Revision == 0)) ||
                (state.Revision == 0 && state.TransitionRevision != 0) ||
                (state.OwnerId != 0 && !string.IsNullOrEmpty(state.ParentPath)) ||
                (state.Action == ItemAction.PickUp && state.OwnerId == 0) ||
                ((state.Action == ItemAction.PutDown || state.Action == ItemAction.Throw) && state.OwnerId != 0) ||
                (state.Revision != 0 && (state.Action == ItemAction.Throw ||
                 ((state.TransitionRevision != state.Revision && state.Action != ItemAction.Pose) ||
                  unchecked((int)(state.TransitionRevision - state.Revision)) > 0))))
                throw new InvalidDataException("Invalid item state values.");
        }

        private static bool ValidRotation(Quaternion q)
        {
            // A squared norm within 0.5..1.5 accepts quaternions that drift from unit length,
            // since a norm of 0.9 squares to 0.81, while a zero quaternion is rejected.
            float magnitude = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return Finite(magnitude) && magnitude >= 0.5f && magnitude <= 1.5f;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            // A null string is written as length 0, which Validate allows only for ParentPath and
            // SourcePath.
            var bytes = Utf8.GetBytes(value ?? "");
            if (bytes.Length > 3072) throw new InvalidDataException("Item identity too long.");
            writer.Write((ushort)bytes.Length); writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader)
        {
            ushort length = reader.ReadUInt16();
            // The length is checked before reading, so a corrupt prefix cannot make the reader
            // pull up to 65535 bytes.
            if (length > 3072) throw new InvalidDataException("Item identity too long.");
            var bytes = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream rather than throwing, so a
            // short read is turned into an EndOfStreamException here.
            if (bytes.Length != length) throw new EndOfStreamException();
            return Utf8.GetString(bytes);
        }

        /// <summary>
        /// Three floats in x, y, z order; the reader overload below reads them back in the same
        /// order.
        /// </summary>
        private static void Vector(BinaryWriter writer, Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        private static Vector3 Vector(BinaryReader reader) { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
    }
}
