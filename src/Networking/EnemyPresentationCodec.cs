/*
 * Serializes enemy presentation data to and from little-endian binary: animator state arrays with
 * their layers, whole visual-state payloads, and boss pose lists. Each writer validates its input
 * before writing, and each reader validates after reading, using the same Validate or ValidPose
 * checks, so one set of rules governs both directions. Counts are stored as single bytes and
 * capped by the constants here. Duplicate keys or roles are rejected on both sides by scanning
 * earlier entries, which stays cheap under those caps. Rule violations throw InvalidDataException,
 * and running out of bytes makes BinaryReader throw EndOfStreamException.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal static class EnemyPresentationCodec
    {
        /// <summary>
        /// Each cap is small enough to fit the single count byte written before its array.
        /// MaximumMeshes also caps the UTF-8 byte length of the visual scene name.
        /// </summary>
        internal const int MaximumAnimators = 8, MaximumLayers = 8, MaximumMeshes = 128, MaximumEffects = 48;
        /// <summary>
        /// Writes a count byte, then for each animator its key, enabled flag, speed, layer count
        /// and layers, followed by its parameters. A null array is written as count 0, which
        /// ReadAnimation returns as an empty array rather than null.
        /// </summary>
        internal static void WriteAnimation(BinaryWriter writer, EnemyAnimatorState[] states)
        {
            int count = states == null ? 0 : states.Length;
            if (count > MaximumAnimators) throw new InvalidDataException("Too many enemy animators.");
            writer.Write((byte)count);
            for (int index = 0; index < count; index++)
            {
                // Validation runs before any byte of this state is written, but earlier states are
                // already in the stream, so a throw here leaves the writer holding a partial
                // record.
                EnemyAnimatorState state = states[index]; Validate(state);
                // Keys must be unique within one array, checked against every earlier entry; 8
                // animators need at most 28 comparisons.
                for (int previous = 0; previous < index; previous++) if (states[previous].Key == state.Key) throw new InvalidDataException("Duplicate enemy animator key.");
                // The layer count fits in a byte because Validate has already capped it at
                // MaximumLayers.
                writer.Write(state.Key); writer.Write(state.Enabled); writer.Write(state.Speed); writer.Write((byte)state.Layers.Length);
                foreach (EnemyAnimationLayer layer in state.Layers)
                {
                    writer.Write(layer.Hash); writer.Write(layer.Time); writer.Write(layer.Weight); writer.Write(layer.Loop); writer.Write(layer.InTransition);
                    // Transition fields are written only while a transition is active, so a layer
                    // costs 14 bytes, plus 22 more when InTransition is set.
                    if (!layer.InTransition) continue;
                    writer.Write(layer.NextHash); writer.Write(layer.NextTime); writer.Write(layer.NextLength); writer.Write(layer.NextLoop);
                    writer.Write(layer.TransitionTime); writer.Write(layer.TransitionDuration); writer.Write(layer.FixedDuration);
                }
                // Parameter bytes follow the layers, so ReadAnimation must read them at the same
                // point.
                EnemyAnimatorParameterCodec.Write(writer, state.Parameters);
            }
        }
        /// <summary>
        /// Mirrors WriteAnimation field for field, so the read order must match the write order
        /// exactly.
        /// </summary>
        internal static EnemyAnimatorState[] ReadAnimation(BinaryReader reader)
        {
            // The count is checked before allocation, so the array never exceeds 8 entries.
            int count = reader.ReadByte(); if (count > MaximumAnimators) throw new InvalidDataException("Too many enemy animators.");
            EnemyAnimatorState[] states = new EnemyAnimatorState[count];
            for (int index = 0; index < count; index++)
            {
                EnemyAnimatorState state = new EnemyAnimatorState { Key = reader.ReadUInt64(), Enabled = reader.ReadBoolean(), Speed = reader.ReadSingle() };
                int layers = reader.ReadByte(); if (layers > MaximumLayers) throw new InvalidDataException("Too many enemy animation layers.");
                state.Layers = new EnemyAnimationLayer[layers];
                for (int layer = 0; layer < layers; layer++)
                {
                    EnemyAnimationLayer value = new EnemyAnimationLayer { Hash = reader.ReadInt32(), Time = reader.ReadSingle(), Weight = reader.ReadSingle(), Loop = reader.ReadBoolean(), InTransition = reader.ReadBoolean() };
                    // Layers that are not in transition keep default Next and Transition fields,
                    // which Validate inspects only when InTransition is set.
                    if (value.InTransition)
                    {
                        value.NextHash = reader.ReadInt32(); value.NextTime = reader.ReadSingle(); value.NextLength = reader.ReadSingle(); value.NextLoop = reader.ReadBoolean();
                        value.TransitionTime = reader.ReadSingle(); value.TransitionDuration = reader.ReadSingle(); value.FixedDuration = reader.ReadBoolean();
                    }
                    state.Layers[layer] = value;
                }
                // Range checks run only after the whole record, parameters included, has been
                // consumed. The duplicate scan below only looks at states already stored, which
                // are all non-null by then.
                state.Parameters = EnemyAnimatorParameterCodec.Read(reader); Validate(state);
                for (int previous = 0; previous < index; previous++) if (states[previous].Key == state.Key) throw new InvalidDataException("Duplicate enemy animator key.");
                states[index] = state;
            }
            return states;
        }
        /// <summary>
        /// Rejects a null state, a zero key, a speed outside 0..16 and more than MaximumLayers
        /// layers. Layer Time and Weight must lie in 0..1. A transitioning layer also needs a
        /// nonzero NextHash, NextTime and TransitionTime in 0..1, NextLength in (0, 3600] and
        /// TransitionDuration in (0, 60]. Finite is tested first because NaN fails every comparison
        /// and would otherwise slip past the range tests.
        /// </summary>
        private static void Validate(EnemyAnimatorState state)
        {
            if (state == null || state.Key == 0 || !Finite(state.Speed) || state.Speed < 0f || state.Speed > 16f || state.Layers == null || state.Layers.Length > MaximumLayers)
                throw new InvalidDataException("Invalid enemy animator state.");
            foreach (EnemyAnimationLayer layer in state.Layers) if (!Finite(layer.Time) || layer.Time < 0f || layer.Time > 1f || !Finite(layer.Weight) || layer.Weight < 0f || layer.Weight > 1f || layer.InTransition && (layer.NextHash == 0 || !Finite(layer.NextTime) || layer.NextTime < 0f || layer.NextTime > 1f || !Finite(layer.NextLength) || layer.NextLength <= 0f || layer.NextLength > 3600f || !Finite(layer.TransitionTime) || layer.TransitionTime < 0f || layer.TransitionTime > 1f || !Finite(layer.TransitionDuration) || layer.TransitionDuration <= 0f || layer.TransitionDuration > 60f)) throw new InvalidDataException("Invalid enemy animation layer.");
        }
        /// <summary>
        /// Builds one standalone payload in this order: scene length byte, UTF-8 scene bytes,
        /// identity fields, mesh count and meshes, then effect count and effects. A null Effects
        /// array is written as zero effects and decodes as an empty array.
        /// </summary>
        internal static byte[] Encode(EnemyVisualState state)
        {
            // Utf8 throws on text it cannot encode, such as an unpaired surrogate, instead of
            // substituting a replacement character.
            Validate(state); byte[] scene = Utf8.GetBytes(state.Scene);
            // The byte length is capped, not the character count. For example, 65 two-byte
            // characters make 130 bytes and are rejected.
            if (scene.Length == 0 || scene.Length > MaximumMeshes) throw new InvalidDataException("Enemy visual scene limit.");
            using (MemoryStream stream = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // The fixed part after the scene is 25 bytes: NetworkId, StableKey, Type, Revision
                // and Blessings at 4 bytes each, StatusFlags 1, SpecialFlags 2, and one byte each
                // for the mesh and effect counts. Decode relies on that figure.
                writer.Write((byte)scene.Length); writer.Write(scene); writer.Write(state.NetworkId); writer.Write(state.StableKey); writer.Write((int)state.Type); writer.Write(state.Revision); writer.Write(state.StatusFlags); writer.Write(state.Blessings); writer.Write(state.SpecialFlags); writer.Write((byte)state.Meshes.Length);
                // Decode reads each mesh back as an 8-byte key plus two single bytes, 10 bytes in
                // all. Effects use the same layout.
                foreach (EnemyMeshState mesh in state.Meshes) { writer.Write(mesh.Key); writer.Write(mesh.Flags); writer.Write(mesh.LayerToken); }
                EnemyEffectState[] effects = state.Effects ?? Array.Empty<EnemyEffectState>(); writer.Write((byte)effects.Length);
                foreach (EnemyEffectState effect in effects) { writer.Write(effect.Key); writer.Write(effect.Flags); writer.Write(effect.LayerToken); }
                return stream.ToArray();
            }
        }
        /// <summary>
        /// 27 is the smallest possible payload: the length byte, one scene byte and the 25 fixed
        /// bytes, with both counts zero.
        /// </summary>
        internal static EnemyVisualState Decode(byte[] payload)
        {
            if (payload == null || payload.Length < 27 || payload.Length > 2400) throw new InvalidDataException("Invalid enemy visual payload size.");
            using (MemoryStream stream = new MemoryStream(payload, false)) using (BinaryReader reader = new BinaryReader(stream))
            {
                // The scene must leave room for the 25 fixed bytes. For example, a 30-byte payload
                // allows a scene of at most 4 bytes (30 - 1 - 25).
                int sceneLength = reader.ReadByte(); if (sceneLength < 1 || sceneLength > MaximumMeshes || sceneLength > stream.Length - stream.Position - 25L) throw new InvalidDataException("Invalid enemy visual scene.");
                // Type is cast here without a range check; Validate rejects undefined enum values
                // afterwards. Utf8 throws on malformed bytes instead of yielding replacement
                // characters.
                EnemyVisualState state = new EnemyVisualState { Scene = Utf8.GetString(reader.ReadBytes(sceneLength)), NetworkId = reader.ReadUInt32(), StableKey = reader.ReadUInt32(), Type = (EnemyType)reader.ReadInt32(), Revision = reader.ReadUInt32(), StatusFlags = reader.ReadByte(), Blessings = reader.ReadInt32(), SpecialFlags = reader.ReadUInt16() };
                int count = reader.ReadByte(); if (count > MaximumMeshes) throw new InvalidDataException("Invalid enemy visual component count."); state.Meshes = new EnemyMeshState[count];
                for (int i = 0; i < count; i++) state.Meshes[i] = new EnemyMeshState { Key = reader.ReadUInt64(), Flags = reader.ReadByte(), LayerToken = reader.ReadByte() };
                // Exactly 10 bytes must remain per effect. This both rejects trailing data and
                // keeps the effect reads from running short; for example, 3 effects need exactly
                // 30 bytes left.
                int effectCount = reader.ReadByte(); if (effectCount > MaximumEffects || stream.Length - stream.Position != effectCount * 10) throw new InvalidDataException("Invalid enemy visual effect count."); state.Effects = new EnemyEffectState[effectCount];
                for (int i = 0; i < effectCount; i++) state.Effects[i] = new EnemyEffectState { Key = reader.ReadUInt64(), Flags = reader.ReadByte(), LayerToken = reader.ReadByte() };
                Validate(state);
                return state;
            }
        }
        /// <summary>
        /// Identity rules: a non-blank scene, nonzero NetworkId and Revision, a defined EnemyType,
        /// StatusFlags at most 3, SpecialFlags within 14 bits, and Blessings in 0..10000. Bit
        /// 0x1000 is allowed only together with 0x800, so 0x1800 passes and 0x1000 alone fails.
        /// StableKey is not constrained.
        /// </summary>
        private static void Validate(EnemyVisualState state)
        {
            if (state == null || string.IsNullOrWhiteSpace(state.Scene) || state.NetworkId == 0 || state.Revision == 0 || !Enum.IsDefined(typeof(EnemyType), state.Type) || state.StatusFlags > 3 || state.SpecialFlags > 0x3FFF || ((state.SpecialFlags & 0x1000) != 0 && (state.SpecialFlags & 0x800) == 0) || state.Blessings < 0 || state.Blessings > 10000 || state.Meshes == null || state.Meshes.Length > MaximumMeshes || state.Effects != null && state.Effects.Length > MaximumEffects) throw new InvalidDataException("Invalid enemy visual identity.");
            // A control character anywhere in the scene name is rejected.
            string scene = state.Scene; for (int i = 0; i < scene.Length; i++) if (char.IsControl(scene[i])) throw new InvalidDataException("Invalid enemy visual scene.");
            for (int i = 0; i < state.Meshes.Length; i++)
            {
                // Each mesh needs a nonzero key, Flags in 0..7 and LayerToken in 0..32.
                if (state.Meshes[i].LayerToken > 32 || state.Meshes[i].Key == 0 || state.Meshes[i].Flags > 7) throw new InvalidDataException("Invalid enemy mesh state.");
                for (int previous = 0; previous < i; previous++) if (state.Meshes[previous].Key == state.Meshes[i].Key) throw new InvalidDataException("Duplicate enemy mesh key.");
            }
            if (state.Effects == null) return;
            for (int i = 0; i < state.Effects.Length; i++)
            {
                // Effect flags use five bits. Values from 8 upward also need bit 16, so 24 passes
                // while 8 fails; values 0 to 7 need nothing extra.
                if (state.Effects[i].LayerToken > 32 || state.Effects[i].Key == 0 || state.Effects[i].Flags > 31 || state.Effects[i].Flags > 7 && (state.Effects[i].Flags & 16) == 0)
                    throw new InvalidDataException("Invalid enemy effect state.");
                for (int previous = 0; previous < i; previous++) if (state.Effects[previous].Key == state.Effects[i].Key) throw new InvalidDataException("Duplicate enemy effect key.");
            }
        }
        /// <summary>
        /// Each pose starts with a header byte that holds Role in the low 7 bits and HasTransform
        /// in the top bit; for example, role 5 with a transform becomes 0x85. The 16-byte rotation
        /// always follows, and the 24 bytes of position and scale follow only when the bit is set.
        /// </summary>
        internal static void WriteBossPoses(BinaryWriter writer, EnemyBossPose[] poses)
        {
            int count = poses == null ? 0 : poses.Length;
            // 127 is also the highest role the 7-bit header field can carry.
            if (count > 127) throw new InvalidDataException("Too many boss pose roles.");
            writer.Write((byte)count);
            for (int index = 0; index < count; index++)
            {
                EnemyBossPose pose = poses[index];
                if (!ValidPose(pose)) throw new InvalidDataException("Invalid boss pose.");
                for (int previous = 0; previous < index; previous++) if (poses[previous].Role == pose.Role) throw new InvalidDataException("Duplicate boss pose role.");
                // ValidPose has limited Role to 1..127, so setting 0x80 cannot clash with role
                // bits.
                writer.Write((byte)(pose.Role | (pose.HasTransform ? 0x80 : 0)));
                writer.Write(pose.Rotation.x); writer.Write(pose.Rotation.y); writer.Write(pose.Rotation.z); writer.Write(pose.Rotation.w);
                if (!pose.HasTransform) continue;
                writer.Write(pose.Position.x); writer.Write(pose.Position.y); writer.Write(pose.Position.z);
                writer.Write(pose.Scale.x); writer.Write(pose.Scale.y); writer.Write(pose.Scale.z);
            }
        }
        /// <summary>
        /// Splits each header back into role and flag. The pose is validated only after all of its
        /// bytes are read, so the stream stays aligned up to the point of any throw.
        /// </summary>
        internal static EnemyBossPose[] ReadBossPoses(BinaryReader reader)
        {
            int count = reader.ReadByte(); if (count > 127) throw new InvalidDataException("Too many boss pose roles.");
            EnemyBossPose[] poses = new EnemyBossPose[count];
            for (int index = 0; index < count; index++)
            {
                byte header = reader.ReadByte();
                EnemyBossPose pose = new EnemyBossPose { Role = (byte)(header & 127), HasTransform = (header & 0x80) != 0, Rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) };
                if (pose.HasTransform)
                {
                    pose.Position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    pose.Scale = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }
                if (!ValidPose(pose)) throw new InvalidDataException("Invalid boss pose.");
                for (int previous = 0; previous < index; previous++) if (poses[previous].Role == pose.Role) throw new InvalidDataException("Duplicate boss pose role.");
                poses[index] = pose;
            }
            return poses;
        }
        internal static bool ValidPose(EnemyBossPose pose)
        {
            // Role 0 is rejected, so a header byte of 0x00 or 0x80 is always invalid. Position and
            // Scale are checked only when HasTransform is set.
            return pose.Role >= 1 && pose.Role <= 127
                && ValidPoseRotation(pose.Rotation)
                && (!pose.HasTransform || ValidPoseVector(pose.Position) && ValidPoseVector(pose.Scale));
        }
        private static bool ValidPoseVector(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z)
                && Math.Abs(value.x) <= 100000f && Math.Abs(value.y) <= 100000f && Math.Abs(value.z) <= 100000f;
        }
        /// <summary>
        /// Holds the squared length, accepted in 0..1.5 around unit length. Quaternions that are
        /// not exactly normalized pass, while a zero quaternion fails. A NaN or infinite component,
        /// or an overflowing sum, makes the total non-finite, so one Finite test covers all four
        /// components.
        /// </summary>
        internal static bool ValidPoseRotation(Quaternion rotation)
        {
            float magnitude = rotation.x * rotation.x + rotation.y * rotation.y
                + rotation.z * rotation.z + rotation.w * rotation.w;
            return Finite(magnitude) && magnitude >= 0.5f && magnitude <= 1.5f;
        }
        /// <summary>
        /// Callers test this before range comparisons, because NaN fails every comparison and would
        /// otherwise pass them.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Emits no byte-order mark, and throws on invalid input instead of replacing it.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    }
}
