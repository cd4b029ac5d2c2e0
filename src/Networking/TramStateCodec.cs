/*
 * Serializes one tram's state in a fixed field order: scene, path, index, revision, position,
 * rotation quaternion, powered flag, speed, zap, speed step, three optional strings and distance.
 * Strings use length-prefixed strict UTF-8. Null optional strings are written as empty and come
 * back as empty, not null. Both directions run Validate, the frame is capped at 16384 bytes, and
 * Decode rejects trailing data.
 */
using System;
using System.Text;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>Verified payload for exactly one retained tram object.</summary>
    public sealed class TramStateData
    {
        public string Scene;
        public string Path;
        public string Point;
        public string Start;
        public string End;
        public byte Index;
        public uint Revision;
        /// <summary>
        /// Qw defaults to 1 so a new state starts as the identity rotation, which passes the
        /// quaternion length check.
        /// </summary>
        public float X, Y, Z, Qx, Qy, Qz, Qw = 1f, Speed, Zap;
        public float Distance;
        public bool Powered;
        public int SpeedStep;
    }

    /// <summary>Encode one tram's complete state without touching other objects.</summary>
    public static class TramStateCodec
    {
        public static byte[] Encode(TramStateData state)
        {
            Validate(state);
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, new UTF8Encoding(false, true))) {
                writer.Write(state.Scene); writer.Write(state.Path); writer.Write(state.Index);
                writer.Write(state.Revision); writer.Write(state.X); writer.Write(state.Y); writer.Write(state.Z);
                writer.Write(state.Qx); writer.Write(state.Qy); writer.Write(state.Qz); writer.Write(state.Qw);
                writer.Write(state.Powered); writer.Write(state.Speed); writer.Write(state.Zap); writer.Write(state.SpeedStep);
                writer.Write(state.Point ?? string.Empty); writer.Write(state.Start ?? string.Empty); writer.Write(state.End ?? string.Empty); writer.Write(state.Distance);
                if (stream.Length > 16384) throw new InvalidDataException("Tram state too large.");
                return stream.ToArray();
            }
        }

        public static TramStateData Decode(byte[] bytes)
        {
            // 55 bytes is the structural minimum: five one-byte empty-string prefixes plus 50
            // bytes of fixed fields (1 + 4 + 12 + 16 + 1 + 8 + 4 + 4).
            if (bytes == null || bytes.Length < 55 || bytes.Length > 16384) throw new InvalidDataException("Tram state size.");
            using (var stream = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(stream, new UTF8Encoding(false, true))) {
                var state = new TramStateData {
                    Scene = reader.ReadString(), Path = reader.ReadString(), Index = reader.ReadByte(), Revision = reader.ReadUInt32(),
                    X = reader.ReadSingle(), Y = reader.ReadSingle(), Z = reader.ReadSingle(), Qx = reader.ReadSingle(),
                    Qy = reader.ReadSingle(), Qz = reader.ReadSingle(), Qw = reader.ReadSingle(), Powered = reader.ReadBoolean(),
                    Speed = reader.ReadSingle(), Zap = reader.ReadSingle(), SpeedStep = reader.ReadInt32(), Point = reader.ReadString(),
                    Start = reader.ReadString(), End = reader.ReadString(), Distance = reader.ReadSingle() };
                if (stream.Position != stream.Length) throw new InvalidDataException("Trailing tram data.");
                Validate(state);
                return state;
            }
        }

        private static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n); }
        private static void Validate(TramStateData s)
        {
            // Each position axis must lie within 100,000. The quaternion need not be unit length,
            // only have a squared length between 0.25 and 4: (0,0,0,1) passes, while (0,0,0,0.4)
            // gives 0.16 and fails. SpeedStep is widened to long before Math.Abs because
            // Math.Abs(int.MinValue) throws OverflowException.
            if (s == null || s.Revision == 0 || string.IsNullOrWhiteSpace(s.Scene) || s.Scene.Length > 128 ||
                string.IsNullOrWhiteSpace(s.Path) || s.Path.Length > 3072 || (s.Point ?? string.Empty).Length > 3072 ||
                (s.Start ?? string.Empty).Length > 3072 || (s.End ?? string.Empty).Length > 3072 ||
                !Finite(s.X) || !Finite(s.Y) || !Finite(s.Z) || Math.Abs(s.X) > 100000f || Math.Abs(s.Y) > 100000f || Math.Abs(s.Z) > 100000f ||
                !Finite(s.Qx) || !Finite(s.Qy) || !Finite(s.Qz) || !Finite(s.Qw) ||
                s.Qx * s.Qx + s.Qy * s.Qy + s.Qz * s.Qz + s.Qw * s.Qw < .25f ||
                s.Qx * s.Qx + s.Qy * s.Qy + s.Qz * s.Qz + s.Qw * s.Qw > 4f ||
                !Finite(s.Speed) || Math.Abs(s.Speed) > 10000f || !Finite(s.Zap) || s.Zap < 0 || s.Zap > 100f ||
                !Finite(s.Distance) || Math.Abs(s.Distance) > 10000000f ||
                Math.Abs((long)s.SpeedStep) > 65535)
                throw new InvalidDataException("Invalid tram state.");
        }
    }
}
