/*
 * Defines three small protocols for chess sessions: an arrival request holding only a token, with
 * a grant holding that token plus a position; a session packet that carries seats, ply and move
 * history; and a turn check for incoming moves. The arrival packets are fixed-size BitConverter
 * byte arrays. ChessSessionCodec instead uses BinaryWriter and BinaryReader with a variable-length
 * scene string and move list. Encode and Decode for session packets both run the same Validate, so
 * packets that break its rules fail with InvalidDataException on either side.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>Conventional paired Chess request/grant packets.</summary>
    internal static class ChessArrivalCodec
    {
        /// <summary>
        /// The payload is four bytes of token. Zero is reserved as invalid and refused here, and
        /// Grant relies on this for its own token check.
        /// </summary>
        internal static byte[] Request(uint token)
        {
            if (token == 0) throw new InvalidDataException("Invalid chess arrival token.");
            return BitConverter.GetBytes(token);
        }
        /// <summary>
        /// The grant is 16 bytes: the token at offset 0, then the x, y and z floats at offsets 4, 8
        /// and 12.
        /// </summary>
        internal static byte[] Grant(uint token, Vector3 position)
        {
            byte[] bytes = new byte[16];
            Array.Copy(Request(token), bytes, 4);
            Array.Copy(BitConverter.GetBytes(position.x), 0, bytes, 4, 4);
            Array.Copy(BitConverter.GetBytes(position.y), 0, bytes, 8, 4);
            Array.Copy(BitConverter.GetBytes(position.z), 0, bytes, 12, 4);
            // Reading the bytes back runs the same checks a receiver would, so a NaN, infinite or
            // out-of-range coordinate throws before the grant is returned.
            ReadGrant(bytes, out _);
            return bytes;
        }
        internal static uint ReadRequest(byte[] payload)
        {
            if (payload == null || payload.Length != 4) throw new InvalidDataException("Invalid chess arrival request.");
            uint token = BitConverter.ToUInt32(payload, 0);
            if (token == 0) throw new InvalidDataException("Invalid chess arrival token.");
            return token;
        }
        internal static uint ReadGrant(byte[] payload, out Vector3 position)
        {
            if (payload == null || payload.Length != 16) throw new InvalidDataException("Invalid chess arrival grant.");
            uint token = BitConverter.ToUInt32(payload, 0);
            position = new Vector3(BitConverter.ToSingle(payload, 4), BitConverter.ToSingle(payload, 8), BitConverter.ToSingle(payload, 12));
            if (token == 0 || !Finite(position.x) || !Finite(position.y) || !Finite(position.z)) throw new InvalidDataException("Invalid chess arrival position.");
            return token;
        }
        /// <summary>
        /// Besides rejecting NaN and infinity, each coordinate must lie strictly within ±100000, so
        /// 100000f itself fails.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) < 100000f; }
    }
    /// <summary>
    /// Squares are indexed 0 to 63. Validate requires Promotion from 1 to 4 on every move, not only
    /// on promoting ones.
    /// </summary>
    internal struct ChessMoveCommand { internal byte From, To, Promotion; internal ChessMoveCommand(byte from, byte to, byte promotion) { From = from; To = to; Promotion = promotion; } }
    /// <summary>
    /// Moves defaults to an empty array, so a packet built without history still passes the null
    /// check in Validate.
    /// </summary>
    internal sealed class ChessSessionPacket { internal ChessAction Action; internal string Scene; internal uint Session, White, Black; internal ushort Ply; internal ChessMoveCommand[] Moves = Array.Empty<ChessMoveCommand>(); }

    internal static class ChessSessionCodec
    {
        internal const int MaximumMoves = 1024;
        internal static byte[] Encode(ChessSessionPacket packet)
        {
            Validate(packet);
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((byte)packet.Action);
                // Validate caps the scene at 128 UTF-8 bytes, so the length byte cannot wrap.
                byte[] scene = Encoding.UTF8.GetBytes(packet.Scene); writer.Write((byte)scene.Length); writer.Write(scene);
                writer.Write(packet.Session); writer.Write(packet.White); writer.Write(packet.Black); writer.Write(packet.Ply);
                // Validate caps the move count at 1024, so the ushort cast cannot wrap either.
                writer.Write((ushort)packet.Moves.Length);
                foreach (ChessMoveCommand move in packet.Moves) { writer.Write(move.From); writer.Write(move.To); writer.Write(move.Promotion); }
                return stream.ToArray();
            }
        }
        internal static ChessSessionPacket Decode(byte[] bytes)
        {
            // The 18-byte floor is the header with an empty scene: action, scene length, three
            // uints, ply and move count. The 3300-byte ceiling rejects oversized buffers before
            // parsing.
            if (bytes == null || bytes.Length < 18 || bytes.Length > 3300) throw new InvalidDataException("Invalid chess packet length.");
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                ChessSessionPacket packet = new ChessSessionPacket { Action = (ChessAction)reader.ReadByte() };
                // The strict decoder throws on invalid UTF-8 instead of substituting characters.
                byte sceneLength = reader.ReadByte(); packet.Scene = new UTF8Encoding(false, true).GetString(reader.ReadBytes(sceneLength));
                packet.Session = reader.ReadUInt32(); packet.White = reader.ReadUInt32(); packet.Black = reader.ReadUInt32();
                packet.Ply = reader.ReadUInt16(); ushort count = reader.ReadUInt16();
                // Exactly three bytes per move must remain. A count of 2 needs 6 trailing bytes,
                // and anything more or less is refused.
                if (count > MaximumMoves || stream.Length - stream.Position != count * 3) throw new InvalidDataException("Invalid chess moves.");
                packet.Moves = new ChessMoveCommand[count];
                for (int i = 0; i < count; i++) packet.Moves[i] = new ChessMoveCommand(reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                Validate(packet); return packet;
            }
        }
        private static void Validate(ChessSessionPacket packet)
        {
            if (packet == null || !Enum.IsDefined(typeof(ChessAction), packet.Action) || string.IsNullOrWhiteSpace(packet.Scene) || Encoding.UTF8.GetByteCount(packet.Scene) > 128 || packet.Moves == null || packet.Moves.Length > MaximumMoves || packet.Ply > MaximumMoves)
                throw new InvalidDataException("Invalid chess state.");
            // A State packet must describe a full game: distinct nonzero seats and a Ply equal to
            // the number of moves, such as Ply 5 with 5 moves.
            if (packet.Action == ChessAction.State && (packet.Session == 0 || packet.White == 0 || packet.Black == 0 || packet.White == packet.Black || packet.Ply != packet.Moves.Length)) throw new InvalidDataException("Invalid chess seats/history.");
            // A move request carries exactly one move. Other actions get only the general checks
            // above plus the per-move square and promotion check below.
            if (packet.Action == ChessAction.MoveRequest && (packet.Session == 0 || packet.Moves.Length != 1)) throw new InvalidDataException("Invalid chess move request.");
            foreach (ChessMoveCommand move in packet.Moves) if (move.From > 63 || move.To > 63 || move.From == move.To || move.Promotion < 1 || move.Promotion > 4) throw new InvalidDataException("Invalid chess square/promotion.");
        }
    }
    /// <summary>
    /// A move is allowed only from the nonzero player whose seat is to move, and only when the
    /// requested ply equals the expected one. For example, with white to move, white = 7 and
    /// expected ply 4, sender 7 at ply 4 passes, but sender 7 at ply 3 is refused.
    /// </summary>
    internal static class ChessTurnPolicy
    { internal static bool CanMove(uint sender, uint white, uint black, bool whiteTurn, int expectedPly, int requestedPly) { return sender != 0 && sender == (whiteTurn ? white : black) && expectedPly == requestedPly; } }
}
