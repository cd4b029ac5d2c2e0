/*
 * Carries an encounter-recovery record: a scene name, a position, a teleport flag and up to 32
 * nonzero door keys. The codec writes these in a fixed binary order and reads them back in the
 * same order. Both directions run the same validation, and decoding also requires the payload to
 * end exactly after the last door key.
 */
using System;
using System.IO;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal sealed class EncounterRecoveryState
    {
        public string Scene;
        public Vector3 Position;
        public bool Teleport;
        /// <summary>
        /// Starts empty so that an unset record still passes the null check in Validate.
        /// </summary>
        public uint[] DoorKeys = Array.Empty<uint>();
    }

    internal static class EncounterRecoveryCodec
    {
        internal static byte[] Encode(EncounterRecoveryState state)
        {
            // Validation runs first, which limits the door count to 32 and so lets it fit in a
            // single byte.
            Validate(state);
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // The scene string is length-prefixed by BinaryWriter.
                writer.Write(state.Scene);
                writer.Write(state.Position.x);
                writer.Write(state.Position.y);
                writer.Write(state.Position.z);
                writer.Write(state.Teleport);
                writer.Write((byte)state.DoorKeys.Length);
                foreach (uint key in state.DoorKeys) writer.Write(key);
                return stream.ToArray();
            }
        }

        internal static EncounterRecoveryState Decode(byte[] payload)
        {
            // Payloads over 700 bytes are refused before any parsing starts. A truncated payload
            // makes BinaryReader throw while reading.
            if (payload == null || payload.Length > 700)
            {
                throw new InvalidDataException("Invalid recovery packet length.");
            }
            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream))
            {
                var state = new EncounterRecoveryState
                {
                    Scene = reader.ReadString(),
                    Position = new Vector3(reader.ReadSingle(), reader.ReadSingle(),
                        reader.ReadSingle()),
                    Teleport = reader.ReadBoolean()
                };
                int count = reader.ReadByte();
                // The remaining bytes must equal exactly four per door key, so both missing and
                // trailing bytes are rejected.
                if (count > 32 || stream.Length - stream.Position != count * 4)
                {
                    throw new InvalidDataException("Invalid recovery doors.");
                }
                state.DoorKeys = new uint[count];
                for (int index = 0; index < count; index++)
                {
                    state.DoorKeys[index] = reader.ReadUInt32();
                }
                Validate(state);
                return state;
            }
        }

        private static void Validate(EncounterRecoveryState state)
        {
            // The scene limit counts characters. A squared position length above 1e10 puts the
            // point more than 100000 units from the origin, and any NaN component makes the
            // squared length NaN.
            if (state == null || string.IsNullOrWhiteSpace(state.Scene) ||
                state.Scene.Length > 128 || state.DoorKeys == null ||
                state.DoorKeys.Length > 32 ||
                float.IsNaN(state.Position.sqrMagnitude) ||
                float.IsInfinity(state.Position.sqrMagnitude) ||
                state.Position.sqrMagnitude > 10000000000.0f)
            {
                throw new InvalidDataException("Invalid recovery state.");
            }
            foreach (uint key in state.DoorKeys)
            {
                // Zero is not accepted as a door key.
                if (key == 0) throw new InvalidDataException("Invalid recovery door identity.");
            }
        }
    }
}
