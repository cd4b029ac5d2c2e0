/*
 * Builds and parses the binary hello payload that a joining player sends. The payload is a
 * one-byte length and a strict UTF-8 player name, then a one-byte length and a 64-character
 * hexadecimal token. EncodeHello and DecodeHello enforce the same bounds and both pass the token
 * through ValidateToken. A payload from the encoder therefore decodes to the trimmed name and a
 * lower-cased token.
 */
using System;
using System.IO;
using System.Text;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Length-prefixed session admission payload.  It is parsed from bytes rather
    /// than strings cast to bytes so that Relay/LiteNetLib source boundaries
    /// always use the same binary layout as the host.
    /// </summary>
    public static class SessionHandshakeCodec
    {
        /// <summary>
        /// Token length in characters. Every accepted character is ASCII, so this is also the
        /// token's byte count on the wire.
        /// </summary>
        public const int SessionTokenHexLength = 64;

        // Keep Hello well below the pre-connection LiteNetLib packet limit.
        // The token is fixed-width; this bounds the player-name contribution.
        private const int MaximumPlayerNameBytes = 96;
        /// <summary>
        /// No byte-order mark, and throwOnInvalidBytes is set, so malformed bytes raise
        /// DecoderFallbackException instead of becoming replacement characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public static byte[] EncodeHello(string playerName, string sessionToken)
        {
            ValidateToken(sessionToken);
            if (string.IsNullOrWhiteSpace(playerName))
                throw new ArgumentException("Player name is required.", nameof(playerName));

            // The limit counts trimmed UTF-8 bytes, not characters. Forty two-byte characters make
            // 80 bytes and pass; 49 such characters make 98 bytes and throw.
            byte[] nameBytes = StrictUtf8.GetBytes(playerName.Trim());
            if (nameBytes.Length == 0 || nameBytes.Length > MaximumPlayerNameBytes)
                throw new ArgumentOutOfRangeException(nameof(playerName));

            byte[] tokenBytes = Encoding.ASCII.GetBytes(sessionToken);
            // The capacity is exact: the name "Ana" gives 1 + 3 + 1 + 64 = 69 bytes.
            using (var stream = new MemoryStream(2 + nameBytes.Length + tokenBytes.Length))
            using (var writer = new BinaryWriter(stream))
            {
                // Each length fits in one byte because the name is capped at 96 bytes and the
                // token at 64.
                writer.Write((byte)nameBytes.Length);
                writer.Write(nameBytes);
                writer.Write((byte)tokenBytes.Length);
                writer.Write(tokenBytes);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads the fields in the order EncodeHello writes them. Every malformed case, including
        /// decoder and token errors, is reported as InvalidDataException.
        /// </summary>
        public static SessionHelloData DecodeHello(byte[] payload)
        {
            if (payload == null)
                throw new ArgumentNullException(nameof(payload));

            using (var stream = new MemoryStream(payload, writable: false))
            using (var reader = new BinaryReader(stream))
            {
                // Two bytes is the least that can hold both length prefixes, so anything shorter
                // is rejected before any read.
                if (stream.Length < 2)
                    throw new InvalidDataException("Session hello is too short.");

                byte nameLength = reader.ReadByte();
                // Requiring nameLength + 1 remaining bytes guarantees the token-length byte is
                // still present after the name.
                if (nameLength == 0 || nameLength > MaximumPlayerNameBytes ||
                    stream.Length - stream.Position < nameLength + 1)
                    throw new InvalidDataException("Invalid player name length in session hello.");

                string playerName;
                try { playerName = StrictUtf8.GetString(reader.ReadBytes(nameLength)); }
                catch (DecoderFallbackException exception)
                { throw new InvalidDataException("Invalid player name encoding in session hello.", exception); }

                byte tokenLength = reader.ReadByte();
                // The token must fill exactly the rest of the payload, so trailing bytes are
                // rejected as well.
                if (tokenLength != SessionTokenHexLength ||
                    stream.Length - stream.Position != tokenLength)
                    throw new InvalidDataException("Invalid session token length.");

                // Non-ASCII bytes come out as '?', which ValidateToken then rejects as a non-hex
                // character.
                string sessionToken = Encoding.ASCII.GetString(reader.ReadBytes(tokenLength));
                try { ValidateToken(sessionToken); }
                catch (ArgumentException exception)
                { throw new InvalidDataException("Invalid session token.", exception); }

                if (string.IsNullOrWhiteSpace(playerName))
                    throw new InvalidDataException("Player name is empty.");

                // The token is lower-cased so that upper- and lower-case hex spellings compare
                // equal. The name is returned as sent, without trimming.
                return new SessionHelloData(playerName, sessionToken.ToLowerInvariant());
            }
        }

        /// <summary>
        /// Accepts both upper- and lower-case hex digits. A null token or any length other than 64
        /// throws.
        /// </summary>
        public static void ValidateToken(string token)
        {
            if (token == null || token.Length != SessionTokenHexLength)
                throw new ArgumentException(
                    "Session token must contain 64 hexadecimal characters.", nameof(token));
            for (int index = 0; index < token.Length; ++index)
            {
                if (!Uri.IsHexDigit(token[index]))
                    throw new ArgumentException(
                        "Session token must contain only hexadecimal characters.", nameof(token));
            }
        }
    }
}
