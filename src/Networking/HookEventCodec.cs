/*
 * Converts a hook event request to and from a payload of two length-prefixed UTF-8 strings, an
 * index byte, an action byte and a 32-bit sequence. The same validation runs on both sides, so an
 * invalid request is neither sent nor accepted.
 */
using System.IO;
using System.Text;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class HookEventRequest
    {
        public string Scene;
        public string Path;
        public byte Index;
        public byte Action;
        public uint Sequence;
    }

    public static class HookEventCodec
    {
        public static byte[] Encode(HookEventRequest value)
        {
            Validate(value);
            using (var memory = new MemoryStream())
            using (var writer = new BinaryWriter(memory, new UTF8Encoding(false, true)))
            {
                // BinaryWriter prefixes each string with its UTF-8 byte length in 7-bit encoded
                // form, which ReadString expects on the other side.
                writer.Write(value.Scene); writer.Write(value.Path); writer.Write(value.Index); writer.Write(value.Action); writer.Write(value.Sequence);
                // The size is checked only after writing, so an oversized request throws instead
                // of producing a payload that Decode would refuse.
                if (memory.Length > 4096) throw new InvalidDataException("Hook request too large.");
                return memory.ToArray();
            }
        }

        public static HookEventRequest Decode(byte[] bytes)
        {
            // Ten bytes is the smallest valid payload: two one-byte prefixes each followed by at
            // least one character, then index, action and a four-byte sequence.
            if (bytes == null || bytes.Length < 10 || bytes.Length > 4096) throw new InvalidDataException("Hook request size.");
            using (var memory = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(memory, new UTF8Encoding(false, true)))
            {
                var value = new HookEventRequest { Scene = reader.ReadString(), Path = reader.ReadString(), Index = reader.ReadByte(), Action = reader.ReadByte(), Sequence = reader.ReadUInt32() };
                // Bytes left unread mean the layout does not match, so the payload is rejected.
                if (memory.Position != memory.Length) throw new InvalidDataException("Trailing hook request.");
                Validate(value); return value;
            }
        }

        private static void Validate(HookEventRequest value)
        {
            // Lengths count characters, not bytes. A Sequence of 0 and actions outside 1..4 are
            // rejected, while Index may be any byte.
            if (value == null || string.IsNullOrWhiteSpace(value.Scene) || value.Scene.Length > 128 || string.IsNullOrWhiteSpace(value.Path) || value.Path.Length > 3072 || value.Sequence == 0 || value.Action < 1 || value.Action > 4)
                throw new InvalidDataException("Invalid hook request.");
        }
    }
}
