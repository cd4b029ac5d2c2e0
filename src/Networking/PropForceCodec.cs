/*
 * Encodes and decodes a request that applies a force or velocity change to a scene prop. Validate
 * runs before writing and after reading, so both directions enforce the same rules. Strings are
 * written as a ushort byte count followed by strict UTF-8 bytes. Decoding rejects any size outside
 * 40–4096 bytes and any bytes left unread at the end.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    // Request to apply a force or a velocity change to a scene prop identified by scene, path and index.
    internal static class PropForceCodec
    {
        /// <summary>
        /// Writes no byte-order mark and throws on invalid bytes or surrogates instead of replacing
        /// them.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        internal static bool ValidVector(Vector3 v, float limit)
        {
            // Tests sqrMagnitude rather than each component. A vector with huge finite parts
            // overflows to infinity here and is rejected, and a limit of 100000 allows a magnitude
            // up to 1e5.
            return !float.IsNaN(v.sqrMagnitude) && !float.IsInfinity(v.sqrMagnitude) && v.sqrMagnitude <= limit*limit;
        }
        static void Validate(PropForceRequest q)
        {
            // Sequence must be nonzero, Scene non-blank and Path non-empty. Action must be 1–3 and
            // Mode a defined ForceMode. A Velocity action is only accepted with
            // ForceMode.VelocityChange.
            if (q == null || q.Sequence == 0 || string.IsNullOrWhiteSpace(q.Scene) || string.IsNullOrEmpty(q.Path) ||
                (byte)q.Action < 1 || (byte)q.Action > 3 ||
                !Enum.IsDefined(typeof(ForceMode), q.Mode) || !ValidVector(q.Value,100000f) || !ValidVector(q.Point,100000f) ||
                (q.Action == PropForceAction.Velocity && q.Mode != ForceMode.VelocityChange))
                throw new InvalidDataException("Invalid prop force request.");
            // Control characters are refused even when the length and blank checks pass.
            foreach (var c in q.Scene) if (char.IsControl(c)) throw new InvalidDataException("Invalid prop scene.");
            foreach (var c in q.Path) if (char.IsControl(c)) throw new InvalidDataException("Invalid prop path.");
        }
        internal static byte[] Encode(PropForceRequest q)
        {
            Validate(q);
            // Layout: uint sequence, scene of at most 96 UTF-8 bytes, path of at most 3072 bytes,
            // byte index, byte action, int32 mode, value vector, point vector.
            using (var stream = new MemoryStream()) using (var writer = new BinaryWriter(stream))
            { writer.Write(q.Sequence); String(writer,q.Scene,96); String(writer,q.Path,3072); writer.Write(q.Index); writer.Write((byte)q.Action); writer.Write((int)q.Mode); Vector(writer,q.Value); Vector(writer,q.Point); return stream.ToArray(); }
        }
        internal static PropForceRequest Decode(byte[] bytes)
        {
            // The minimum is 40 bytes: 4 for the sequence, then 3 for each of the two strings
            // (2-byte prefix plus at least 1 byte), then 1 + 1 + 4 for index, action and mode, and
            // 12 + 12 for the two vectors.
            if (bytes == null || bytes.Length < 4 + 3 + 3 + 1 + 1 + 4 + 12 + 12 || bytes.Length > 4096) throw new InvalidDataException("Invalid prop force size.");
            using (var stream = new MemoryStream(bytes,false)) using (var reader = new BinaryReader(stream))
            {
                var q = new PropForceRequest{Sequence=reader.ReadUInt32(),Scene=String(reader,96),Path=String(reader,3072),Index=reader.ReadByte(),
                    Action=(PropForceAction)reader.ReadByte(),Mode=(ForceMode)reader.ReadInt32(),Value=Vector(reader),Point=Vector(reader)};
                if (stream.Position != stream.Length) throw new InvalidDataException("Trailing prop force data.");
                Validate(q); return q;
            }
        }
        static void String(BinaryWriter w,string value,int max)
        {
            var bytes = Utf8.GetBytes(value); if (bytes.Length < 1 || bytes.Length > max) throw new InvalidDataException("Prop identity limit.");
            w.Write((ushort)bytes.Length); w.Write(bytes);
        }
        static string String(BinaryReader r,int max)
        {
            // Checking n against the bytes left makes a claimed length that runs past the payload
            // throw, instead of ReadBytes returning a short array. Limits count bytes, so a scene
            // of 50 three-byte characters (150 bytes) fails the 96 limit.
            int n = r.ReadUInt16(); if (n < 1 || n > max || n > r.BaseStream.Length-r.BaseStream.Position) throw new InvalidDataException("Prop identity size.");
            return Utf8.GetString(r.ReadBytes(n));
        }
        static void Vector(BinaryWriter w,Vector3 v){w.Write(v.x);w.Write(v.y);w.Write(v.z);}
        static Vector3 Vector(BinaryReader r){return new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());}
    }
}
