/*
 * Encodes and decodes the session hello, which carries a player name and a 64-character hex token,
 * and the host's session rules. The hello is a length-prefixed strict UTF-8 name followed by a
 * length-prefixed ASCII token. Encoding trims the name and decoding lower-cases the token. The
 * rules payload is eleven fixed bytes of flags, settings, mission and game mode followed by a
 * length-prefixed room name. Each decoder checks lengths against the remaining bytes, rejects
 * trailing data and reapplies the validation used when encoding, reporting failures as
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Text;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class SessionHelloData
    {
        public string PlayerName { get; private set; }
        public string SessionToken { get; private set; }

        /// <summary>
        /// Internal, so outside this assembly these objects come from DecodeHello.
        /// </summary>
        internal SessionHelloData(string playerName, string sessionToken)
        {
            PlayerName = playerName;
            SessionToken = sessionToken;
        }
    }

    public static class SessionHandshakeCodec
    {
        public const int SessionTokenHexLength = 64;
        private const int MaximumPlayerNameBytes = 96;
        /// <summary>
        /// Throws instead of substituting replacement characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public static byte[] EncodeHello(string playerName, string sessionToken)
        {
            // Validating first guarantees the token is pure hex, so the ASCII conversion below
            // replaces nothing and yields exactly 64 bytes.
            ValidateToken(sessionToken);
            if (string.IsNullOrWhiteSpace(playerName)) throw new ArgumentException("Player name is required.", nameof(playerName));
            // The name is measured after trimming, so "  abc  " is sent as 3 bytes.
            byte[] nameBytes = StrictUtf8.GetBytes(playerName.Trim());
            if (nameBytes.Length == 0 || nameBytes.Length > MaximumPlayerNameBytes) throw new ArgumentOutOfRangeException(nameof(playerName));
            byte[] tokenBytes = Encoding.ASCII.GetBytes(sessionToken);

            // The 2 covers the two length bytes.
            using (MemoryStream stream = new MemoryStream(2 + nameBytes.Length + tokenBytes.Length))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((byte)nameBytes.Length);
                writer.Write(nameBytes);
                writer.Write((byte)tokenBytes.Length);
                writer.Write(tokenBytes);
                return stream.ToArray();
            }
        }

        public static SessionHelloData DecodeHello(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (stream.Length < 2) throw new InvalidDataException("Session hello is too short.");
                byte nameLength = reader.ReadByte();
                // The +1 makes sure the token length byte still follows the name.
                if (nameLength == 0 || nameLength > MaximumPlayerNameBytes || stream.Length - stream.Position < nameLength + 1) throw new InvalidDataException("Invalid player name length in session hello.");
                string playerName;
                try
                {
                    playerName = StrictUtf8.GetString(reader.ReadBytes(nameLength));
                }
                catch (DecoderFallbackException exception)
                {
                    throw new InvalidDataException("Invalid player name encoding in session hello.", exception);
                }
                byte tokenLength = reader.ReadByte();
                // Requiring the token to fill the rest of the payload rejects trailing bytes.
                if (tokenLength != SessionTokenHexLength || stream.Length - stream.Position != tokenLength) throw new InvalidDataException("Invalid session token length.");
                string token = Encoding.ASCII.GetString(reader.ReadBytes(tokenLength));
                try
                {
                    ValidateToken(token);
                }
                catch (ArgumentException exception)
                {
                    throw new InvalidDataException("Invalid session token.", exception);
                }
                // Checked separately because a name made only of spaces passes the length checks;
                // decoded names are not trimmed.
                if (string.IsNullOrWhiteSpace(playerName)) throw new InvalidDataException("Player name is empty.");
                // Lower-casing gives one form for tokens, since ValidateToken accepts both letter
                // cases.
                return new SessionHelloData(playerName, token.ToLowerInvariant());
            }
        }

        public static void ValidateToken(string token)
        {
            if (token == null || token.Length != SessionTokenHexLength) throw new ArgumentException("Session token must contain 64 hexadecimal characters.", nameof(token));
            for (int index = 0; index < token.Length; index++)
            {
                // Uri.IsHexDigit accepts 0-9, a-f and A-F.
                if (!Uri.IsHexDigit(token[index])) throw new ArgumentException("Session token must contain only hexadecimal characters.", nameof(token));
            }
        }
    }

    internal sealed class SessionRulesData
    {
        /// <summary>
        /// Plain result of SessionRulesCodec.Decode, with no checks of its own.
        /// </summary>
        internal bool FriendlyFire, IsPublic;
        internal byte Difficulty, CooperativeMode, PlayerLimit, GameMode;
        internal int Mission;
        internal string RoomName;
    }

    internal static class SessionRulesCodec
    {
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        internal static byte[] Encode(bool friendlyFire,int difficulty,int cooperativeMode,int playerLimit,bool isPublic,int mission,string roomName,byte gameMode=0)
        {
            // A blank room name falls back to a default; any other name is trimmed before
            // validation.
            string name=string.IsNullOrWhiteSpace(roomName)?"Bloodlink Room":roomName.Trim();
            if(gameMode>2) throw new InvalidDataException("Invalid game mode.");
            // Validate runs before the byte casts below, so each int already lies in its checked
            // range and is not truncated.
            Validate(difficulty,cooperativeMode,playerLimit,mission,name); byte[] text=Utf8.GetBytes(name);
            using(MemoryStream stream=new MemoryStream()) using(BinaryWriter writer=new BinaryWriter(stream))
            {
                // Friendly fire, difficulty, cooperative mode, player limit and public flag are
                // one byte each, mission is a 4-byte int, then game mode and name length: 11 bytes
                // before the name.
                writer.Write((byte)(friendlyFire?1:0)); writer.Write((byte)difficulty); writer.Write((byte)cooperativeMode); writer.Write((byte)playerLimit); writer.Write((byte)(isPublic?1:0)); writer.Write(mission); writer.Write(gameMode); writer.Write((byte)text.Length); writer.Write(text);
                return stream.ToArray();
            }
        }
        internal static SessionRulesData Decode(byte[] payload)
        {
            // 12 is the 11 fixed bytes plus at least one name byte, and 11+160 allows the longest
            // name Validate accepts.
            if(payload==null||payload.Length<12||payload.Length>11+160) throw new InvalidDataException("Invalid session settings length.");
            using(MemoryStream stream=new MemoryStream(payload,false)) using(BinaryReader reader=new BinaryReader(stream))
            {
                byte friendly=reader.ReadByte(); byte difficulty=reader.ReadByte(); byte profile=reader.ReadByte(); byte limit=reader.ReadByte(); byte publicFlag=reader.ReadByte(); int mission=reader.ReadInt32(); byte gameMode=reader.ReadByte(); byte length=reader.ReadByte();
                // Boolean bytes must be exactly 0 or 1, and the name must fill the rest of the
                // payload.
                if(gameMode>2||friendly>1||publicFlag>1||length==0||length>160||length!=stream.Length-stream.Position) throw new InvalidDataException("Invalid session settings payload.");
                string name;
                try { name=Utf8.GetString(reader.ReadBytes(length)); } catch(DecoderFallbackException exception) { throw new InvalidDataException("Invalid room name.",exception); }
                Validate(difficulty,profile,limit,mission,name);
                return new SessionRulesData{FriendlyFire=friendly==1,Difficulty=difficulty,CooperativeMode=profile,PlayerLimit=limit,GameMode=gameMode,IsPublic=publicFlag==1,Mission=mission,RoomName=name};
            }
        }
        private static void Validate(int difficulty,int profile,int limit,int mission,string name)
        {
            // Difficulty 0-4, cooperative mode 0-2, player limit 2-4, mission as
            // SecretMissionCatalog.IsValid allows, and a non-blank name of at most 40 characters
            // and 160 UTF-8 bytes.
            if(difficulty<0||difficulty>4||profile<0||profile>2||limit<2||limit>4||!ULTRAKILL.Bloodlink.Core.SecretMissionCatalog.IsValid(mission)||string.IsNullOrWhiteSpace(name)||name.Length>40||Utf8.GetByteCount(name)>160) throw new InvalidDataException("Invalid host session settings.");
        }
    }
}
