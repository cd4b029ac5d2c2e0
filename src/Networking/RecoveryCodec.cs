/*
 * Carries the state a client uses to restore its position and doors within a scene. It is encoded
 * as a length-prefixed scene string, three position floats, a teleport flag, a one-byte door count
 * and that many 32-bit keys. Encode and Decode both pass through Validate. Validate limits the
 * scene to 128 characters and the doors to 32 nonzero keys, and keeps the position within 100000
 * units of the origin.
 */
using System;
using System.IO;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>The small state a client needs to recover its encounter position and doors.</summary>
    internal sealed class EncounterRecoveryState
    {
        public string Scene;
        public Vector3 Position;
        /// <summary>
        /// Defaults to empty, so a new state encodes with a door count of zero.
        /// </summary>
        public uint[] DoorKeys = Array.Empty<uint>();
        public bool Teleport;
    }

    internal static class EncounterRecoveryCodec
    {
        internal static byte[] Encode(EncounterRecoveryState state)
        {
            Validate(state);
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(state.Scene);
                writer.Write(state.Position.x); writer.Write(state.Position.y); writer.Write(state.Position.z);
                writer.Write(state.Teleport);
                // Validate caps the list at 32 keys, so the count fits in a byte.
                writer.Write((byte)state.DoorKeys.Length);
                foreach (uint key in state.DoorKeys) writer.Write(key);
                return stream.ToArray();
            }
        }

        internal static EncounterRecoveryState Decode(byte[] payload)
        {
            // Only an upper size bound is checked here; a payload too short for the fixed fields
            // fails inside the reads with EndOfStreamException.
            if (payload == null || payload.Length > 700) throw new InvalidDataException("Invalid recovery packet length.");
            using (MemoryStream stream = new MemoryStream(payload))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                EncounterRecoveryState state = new EncounterRecoveryState {
                    Scene = reader.ReadString(),
                    Position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    Teleport = reader.ReadBoolean()
                };
                byte count = reader.ReadByte();
                // Exactly count × 4 bytes must remain, which rejects both missing and trailing key
                // bytes.
                if (count > 32 || stream.Length - stream.Position != count * 4) throw new InvalidDataException("Invalid recovery doors.");
                state.DoorKeys = new uint[count];
                for (int i = 0; i < count; i++) state.DoorKeys[i] = reader.ReadUInt32();
                Validate(state);
                return state;
            }
        }

        private static void Validate(EncounterRecoveryState state)
        {
            if (state == null || string.IsNullOrWhiteSpace(state.Scene) || state.Scene.Length > 128
                || state.DoorKeys == null || state.DoorKeys.Length > 32
                || float.IsNaN(state.Position.sqrMagnitude) || float.IsInfinity(state.Position.sqrMagnitude)
                || state.Position.sqrMagnitude > 10000000000f)
                throw new InvalidDataException("Invalid recovery state.");
            foreach (uint key in state.DoorKeys)
                if (key == 0) throw new InvalidDataException("Invalid recovery door identity.");
        }
    }
}
