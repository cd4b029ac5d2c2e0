/*
 * Serializes a traversal claim to a little-endian binary payload and parses it back under strict
 * bounds. Encode validates first and then writes the fields in a fixed order. Decode reads the
 * same order and caps the payload size, each string's byte length and the ancestor chain count
 * before allocating anything. It then rejects trailing bytes and runs the same Validate with
 * fromWire set. Both sides must keep the field order, the camera block guarded by HasCamera, and
 * the three parallel chain arrays in step, or every later field shifts.
 */
using System;
using System.IO;
using System.Text;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Authenticated traversal that the host recognized before replication could rubber-band it.
    /// The ID and ordered scene path select an authored collider without guessing from coordinates.
    /// </summary>
    public static class TraversalClaimCodec
    {
        /// <summary>
        /// Used as a byte cap on decoded scene strings in ReadBoundedString, while Validate
        /// compares it to the string's character count.
        /// </summary>
        private const int MaximumSceneBytes = 128;
        private const int MaximumPathBytes = 3 * 1024;

        /// <summary>
        /// Throws InvalidDataException before writing anything when Validate fails; the 96-byte
        /// capacity only presizes the stream, which grows for long paths.
        /// </summary>
        public static byte[] Encode(TraversalClaim claim)
        {
            Validate(claim, false);
            using (MemoryStream stream = new MemoryStream(96))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(claim.Sequence);
                writer.Write(claim.Scene);
                writer.Write((byte)claim.Kind);
                // A null Path is written as an empty string, so a decoded claim never has a null
                // Path and only the emptiness rule in Validate applies to it.
                writer.Write(claim.Path ?? string.Empty);
                writer.Write(claim.Index);
                writer.Write(claim.ChainCount);
                // Writes one path, index and side per ancestor from the three parallel arrays;
                // Validate has already confirmed each array holds at least ChainCount entries.
                for (int ancestor = 0; ancestor < claim.ChainCount; ancestor++)
                {
                    writer.Write(claim.ChainPaths[ancestor] ?? string.Empty);
                    writer.Write(claim.ChainIndexes[ancestor]);
                    writer.Write(claim.ChainSides[ancestor]);
                }
                writer.Write(claim.BeforeX); writer.Write(claim.BeforeY); writer.Write(claim.BeforeZ);
                writer.Write(claim.AfterX); writer.Write(claim.AfterY); writer.Write(claim.AfterZ);
                writer.Write(claim.AfterQx); writer.Write(claim.AfterQy); writer.Write(claim.AfterQz); writer.Write(claim.AfterQw);
                // The six camera floats are present only when this flag is true, so Decode must
                // read the flag before deciding whether to expect them.
                writer.Write(claim.HasCamera);
                if (claim.HasCamera)
                {
                    writer.Write(claim.CameraBeforeX); writer.Write(claim.CameraBeforeY); writer.Write(claim.CameraBeforeZ);
                    writer.Write(claim.CameraAfterX); writer.Write(claim.CameraAfterY); writer.Write(claim.CameraAfterZ);
                }
                writer.Write(claim.VelocityX); writer.Write(claim.VelocityY); writer.Write(claim.VelocityZ);
                return stream.ToArray();
            }
        }

        public static TraversalClaim Decode(byte[] payload)
        {
            // Rejects payloads under 40 bytes or over 64 KiB before any parsing, which caps
            // allocation and work per packet.
            if (payload == null || payload.Length < 40 || payload.Length > 64 * 1024)
            {
                throw new InvalidDataException("Invalid traversal claim size.");
            }
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // Object initializer assignments run in textual order, so these reads consume the
                // stream in the same order Encode wrote the fields.
                TraversalClaim claim = new TraversalClaim
                {
                    Sequence = reader.ReadUInt32(),
                    Scene = ReadBoundedString(reader, stream, MaximumSceneBytes),
                    Kind = (TraversalClaimKind)reader.ReadByte(),
                    Path = ReadBoundedString(reader, stream, MaximumPathBytes),
                    Index = reader.ReadByte()
                };
                claim.ChainCount = reader.ReadByte();
                // Checked right after the count byte is read, so at most 8 chain entries are ever
                // allocated or parsed.
                if (claim.ChainCount > 8)
                {
                    throw new InvalidDataException("Invalid traversal claim chain count.");
                }
                claim.ChainPaths = new string[claim.ChainCount];
                claim.ChainIndexes = new byte[claim.ChainCount];
                claim.ChainSides = new byte[claim.ChainCount];
                for (int ancestor = 0; ancestor < claim.ChainCount; ancestor++)
                {
                    claim.ChainPaths[ancestor] = ReadBoundedString(reader, stream, MaximumPathBytes);
                    claim.ChainIndexes[ancestor] = reader.ReadByte();
                    claim.ChainSides[ancestor] = reader.ReadByte();
                }
                claim.BeforeX = reader.ReadSingle(); claim.BeforeY = reader.ReadSingle(); claim.BeforeZ = reader.ReadSingle();
                claim.AfterX = reader.ReadSingle(); claim.AfterY = reader.ReadSingle(); claim.AfterZ = reader.ReadSingle();
                claim.AfterQx = reader.ReadSingle(); claim.AfterQy = reader.ReadSingle(); claim.AfterQz = reader.ReadSingle(); claim.AfterQw = reader.ReadSingle();
                claim.HasCamera = reader.ReadBoolean();
                if (claim.HasCamera)
                {
                    claim.CameraBeforeX = reader.ReadSingle(); claim.CameraBeforeY = reader.ReadSingle(); claim.CameraBeforeZ = reader.ReadSingle();
                    claim.CameraAfterX = reader.ReadSingle(); claim.CameraAfterY = reader.ReadSingle(); claim.CameraAfterZ = reader.ReadSingle();
                }
                claim.VelocityX = reader.ReadSingle(); claim.VelocityY = reader.ReadSingle(); claim.VelocityZ = reader.ReadSingle();
                // A payload that parses fully but carries extra bytes is refused, so every byte
                // must belong to a field.
                if (stream.Position != stream.Length) { throw new InvalidDataException("Trailing traversal claim data."); }
                Validate(claim, true);
                return claim;
            }
        }

        /// <summary>
        /// Reads the 7-bit variable-length prefix that BinaryWriter.Write(string) emits, low group
        /// first, and checks it before reading the bytes. Example: prefix bytes 0x85 0x01 give 5 |
        /// (1 &lt;&lt; 7) = 133, which exceeds the 128-byte scene budget and throws.
        /// </summary>
        private static string ReadBoundedString(BinaryReader reader, MemoryStream stream, int maximumBytes)
        {
            int length = 0, shift = 0; byte part;
            do
            {
                // Allows at most five prefix bytes, at shifts 0 to 28; a sixth continuation byte
                // throws instead of shifting past 32 bits.
                if (shift > 28) { throw new InvalidDataException("Invalid traversal claim string length."); }
                part = reader.ReadByte();
                length |= (part & 0x7F) << shift; shift += 7;
            } while ((part & 0x80) != 0);
            // A fifth prefix byte can set the sign bit, hence the negative check; the
            // remaining-bytes check keeps ReadBytes from quietly returning a shorter array.
            if (length < 0 || length > maximumBytes || stream.Length - stream.Position < length)
            {
                throw new InvalidDataException("Traversal claim string exceeds its budget.");
            }
            // Encoding.UTF8 substitutes replacement characters for malformed sequences rather than
            // throwing.
            return Encoding.UTF8.GetString(reader.ReadBytes(length));
        }

        private static void Validate(TraversalClaim claim, bool fromWire)
        {
            // Sequence 0 is invalid. Kind must lie between Portal and Pit in enum order,
            // so new kinds have to be declared inside that range.
            if (claim == null || claim.Sequence == 0 || string.IsNullOrEmpty(claim.Scene) || claim.Scene.Length > MaximumSceneBytes ||
                (claim.Path != null && claim.Path.Length > MaximumPathBytes) || claim.Kind < TraversalClaimKind.Portal || claim.Kind > TraversalClaimKind.Pit)
            {
                throw new InvalidDataException("Invalid traversal claim values.");
            }
            // Each position axis must lie within ±100000 and squared speed at most 1e8, so speed
            // is at most 10000. The rotation's squared length must lie between 0.25 and 4, a
            // length of 0.5 to 2, so a roughly normalized quaternion passes.
            if (!Finite(claim.BeforeX) || !Finite(claim.BeforeY) || !Finite(claim.BeforeZ) ||
                !Finite(claim.AfterX) || !Finite(claim.AfterY) || !Finite(claim.AfterZ) ||
                !Finite(claim.VelocityX) || !Finite(claim.VelocityY) || !Finite(claim.VelocityZ) ||
                Math.Abs(claim.BeforeX) > 100000f || Math.Abs(claim.BeforeY) > 100000f || Math.Abs(claim.BeforeZ) > 100000f ||
                Math.Abs(claim.AfterX) > 100000f || Math.Abs(claim.AfterY) > 100000f || Math.Abs(claim.AfterZ) > 100000f ||
                claim.VelocityX * claim.VelocityX + claim.VelocityY * claim.VelocityY + claim.VelocityZ * claim.VelocityZ > 1e8f ||
                !Finite(claim.AfterQx) || !Finite(claim.AfterQy) || !Finite(claim.AfterQz) || !Finite(claim.AfterQw) ||
                claim.AfterQx * claim.AfterQx + claim.AfterQy * claim.AfterQy + claim.AfterQz * claim.AfterQz + claim.AfterQw * claim.AfterQw < 0.25f ||
                claim.AfterQx * claim.AfterQx + claim.AfterQy * claim.AfterQy + claim.AfterQz * claim.AfterQz + claim.AfterQw * claim.AfterQw > 4f)
            {
                throw new InvalidDataException("Invalid traversal claim vector.");
            }
            // Camera values are checked only when present; with HasCamera false they are neither
            // validated nor encoded.
            if (claim.HasCamera && (
                !Finite(claim.CameraBeforeX) || !Finite(claim.CameraBeforeY) || !Finite(claim.CameraBeforeZ) ||
                !Finite(claim.CameraAfterX) || !Finite(claim.CameraAfterY) || !Finite(claim.CameraAfterZ) ||
                Math.Abs(claim.CameraBeforeX) > 100000f || Math.Abs(claim.CameraBeforeY) > 100000f || Math.Abs(claim.CameraBeforeZ) > 100000f ||
                Math.Abs(claim.CameraAfterX) > 100000f || Math.Abs(claim.CameraAfterY) > 100000f || Math.Abs(claim.CameraAfterZ) > 100000f))
            {
                throw new InvalidDataException("Invalid traversal claim camera.");
            }
            // With ChainCount 0 the arrays may be null. Otherwise they may be longer than
            // ChainCount, and only the first ChainCount entries are written or checked.
            if (claim.ChainCount > 8 || (claim.ChainCount > 0 &&
                (claim.ChainPaths == null || claim.ChainIndexes == null || claim.ChainSides == null ||
                 claim.ChainPaths.Length < claim.ChainCount || claim.ChainIndexes.Length < claim.ChainCount || claim.ChainSides.Length < claim.ChainCount)))
            {
                throw new InvalidDataException("Invalid traversal claim chain.");
            }
            for (int ancestor = 0; ancestor < claim.ChainCount; ancestor++)
            {
                // Each ancestor needs a non-empty path and a side of 1 or 2; its index byte is
                // accepted as is.
                if (string.IsNullOrEmpty(claim.ChainPaths[ancestor]) || claim.ChainPaths[ancestor].Length > MaximumPathBytes ||
                    (claim.ChainSides[ancestor] != 1 && claim.ChainSides[ancestor] != 2))
                {
                    throw new InvalidDataException("Invalid traversal claim chain entry.");
                }
            }
            // Applied only to decoded claims, so a locally built non-Portal claim with an empty
            // Path still encodes but is refused by Decode.
            if (claim.Kind != TraversalClaimKind.Portal && string.IsNullOrEmpty(claim.Path) && fromWire)
            {
                throw new InvalidDataException("Authored traversal claim without identity.");
            }
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
