/*
 * Converts chess session packets to and from a compact little-endian binary form. Both directions
 * enforce the same bounds: Encode validates before writing and Decode validates after reading.
 * Neither direction lets through an undefined action, an oversized scene, more than 1024 moves, an
 * off-board square or an inconsistent seat/history combination. The layout is an action byte, a
 * scene length byte, the UTF-8 scene, three 32-bit fields, a 16-bit ply, a 16-bit move count, and
 * then three bytes per move.
 */
using System;
using System.IO;
using System.Text;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal static class ChessSessionCodec
    {
        /// <summary>
        /// Upper bound for both the move list length and the ply counter; it also keeps the move
        /// count within the ushort that Encode writes.
        /// </summary>
        internal const int MaximumMoves = 1024;

        internal static byte[] Encode(ChessSessionPacket packet)
        {
            Validate(packet);
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((byte)packet.Action);
                byte[] scene = Encoding.UTF8.GetBytes(packet.Scene);
                // The length is sent in a single byte; Validate has already capped the scene at
                // 128 UTF-8 bytes, so the cast cannot wrap.
                writer.Write((byte)scene.Length); writer.Write(scene);
                writer.Write(packet.Session); writer.Write(packet.White);
                writer.Write(packet.Black); writer.Write(packet.Ply);
                writer.Write((ushort)packet.Moves.Length);
                foreach (ChessMoveCommand move in packet.Moves)
                {
                    writer.Write(move.From); writer.Write(move.To);
                    writer.Write(move.Promotion);
                }
                return stream.ToArray();
            }
        }

        internal static ChessSessionPacket Decode(byte[] bytes)
        {
            // 18 bytes is the header with an empty scene and no moves; 3300 covers the largest
            // valid packet, 18 + 128 scene bytes + 1024 × 3 move bytes = 3218.
            if (bytes == null || bytes.Length < 18 || bytes.Length > 3300)
                throw new InvalidDataException("Invalid chess packet length.");
            using (MemoryStream stream = new MemoryStream(bytes))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                ChessSessionPacket packet = new ChessSessionPacket
                {
                    Action = (ChessAction)reader.ReadByte()
                };
                byte sceneLength = reader.ReadByte();
                // A strict UTF-8 decoder throws on malformed byte sequences instead of
                // substituting replacement characters.
                packet.Scene = new UTF8Encoding(false, true).GetString(reader.ReadBytes(sceneLength));
                packet.Session = reader.ReadUInt32(); packet.White = reader.ReadUInt32();
                packet.Black = reader.ReadUInt32(); packet.Ply = reader.ReadUInt16();
                ushort count = reader.ReadUInt16();
                // Requiring exactly count × 3 remaining bytes rejects both truncated move lists
                // and trailing data.
                if (count > MaximumMoves || stream.Length - stream.Position != count * 3)
                    throw new InvalidDataException("Invalid chess moves.");
                packet.Moves = new ChessMoveCommand[count];
                for (int i = 0; i < count; i++)
                    packet.Moves[i] = new ChessMoveCommand(
                        reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                Validate(packet);
                return packet;
            }
        }

        private static void Validate(ChessSessionPacket packet)
        {
            if (packet == null || !Enum.IsDefined(typeof(ChessAction), packet.Action)
                || string.IsNullOrWhiteSpace(packet.Scene)
                || Encoding.UTF8.GetByteCount(packet.Scene) > 128
                || packet.Moves == null || packet.Moves.Length > MaximumMoves
                || packet.Ply > MaximumMoves)
                throw new InvalidDataException("Invalid chess state.");
            // A full state needs a session, two distinct nonzero seats and one stored move per
            // ply, e.g. Ply 5 with exactly 5 moves.
            if (packet.Action == ChessAction.State
                && (packet.Session == 0 || packet.White == 0 || packet.Black == 0
                    || packet.White == packet.Black || packet.Ply != packet.Moves.Length))
                throw new InvalidDataException("Invalid chess seats/history.");
            // A move request must carry exactly one move under a nonzero session.
            if (packet.Action == ChessAction.MoveRequest
                && (packet.Session == 0 || packet.Moves.Length != 1))
                throw new InvalidDataException("Invalid chess move request.");
            foreach (ChessMoveCommand move in packet.Moves)
            {
                // Squares are indices 0..63 and a piece must actually change square; every move,
                // even one that does not promote, must carry a promotion value from 1 to 4.
                if (move.From > 63 || move.To > 63 || move.From == move.To
                    || move.Promotion < 1 || move.Promotion > 4)
                    throw new InvalidDataException("Invalid chess square/promotion.");
            }
        }
    }
}
