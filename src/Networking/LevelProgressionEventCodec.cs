/*
 * Turns an arena or wave progression event into a payload and back. The layout is a kind byte, a
 * component index byte, a one-byte scene length and a two-byte path length, then the scene and
 * path as strict UTF-8. Decode checks the header lengths against the bytes left before reading the
 * strings. It then runs the same scene and path validators Encode uses, converting their
 * ArgumentException into InvalidDataException.
 */
using System;
using System.IO;
using System.Text;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>Immutable, bidirectionally decodable gameplay-progression event.</summary>
    public sealed class LevelProgressionEventData
    {
        public LevelProgressionEventKind Kind { get; private set; }
        public string SceneName { get; private set; }
        public string ObjectPath { get; private set; }
        public byte ComponentIndex { get; private set; }

        internal LevelProgressionEventData(LevelProgressionEventKind kind, string sceneName, string objectPath, byte componentIndex)
        {
            Kind = kind;
            SceneName = sceneName;
            ObjectPath = objectPath;
            ComponentIndex = componentIndex;
        }
    }

    public static class LevelProgressionEventCodec
    {
        /// <summary>
        /// The scene is checked against 64 characters and again against 64 UTF-8 bytes; its length
        /// must fit the one-byte header field.
        /// </summary>
        private const int MaxSceneBytes = 64;
        private const int MaxPathBytes = 3072;
        private static readonly UTF8Encoding StrictUtf8=new UTF8Encoding(false,true);

        public static byte[] Encode(LevelProgressionEventKind kind,string sceneName,string objectPath,byte componentIndex)
        {
            ValidateKind(kind); ValidateScene(sceneName); ValidatePath(objectPath);
            var scene=StrictUtf8.GetBytes(sceneName); var path=StrictUtf8.GetBytes(objectPath);
            // Character limits were checked by the validators, but multi-byte characters can still
            // exceed the byte limits. The exception names whichever argument overflowed, checking
            // the scene first.
            if(scene.Length>MaxSceneBytes||path.Length>MaxPathBytes) throw new ArgumentOutOfRangeException(scene.Length>MaxSceneBytes?"sceneName":"objectPath");
            using(var memory=new MemoryStream(4+scene.Length+path.Length))
            using(var writer=new BinaryWriter(memory))
            {
                // The header is 5 bytes; the path length is written as a little-endian ushort,
                // which holds 3072.
                writer.Write((byte)kind); writer.Write(componentIndex); writer.Write((byte)scene.Length); writer.Write((ushort)path.Length);
                writer.Write(scene); writer.Write(path); return memory.ToArray();
            }
        }

        public static LevelProgressionEventData Decode(byte[] payload)
        {
            if(payload==null) throw new ArgumentNullException("payload");
            using(var memory=new MemoryStream(payload,false))
            using(var reader=new BinaryReader(memory))
            {
                // Five bytes covers just the header; the length check below then requires at least
                // one scene byte and one path byte.
                if(memory.Length<5) throw new InvalidDataException("Progression event is too short.");
                var kind=(LevelProgressionEventKind)reader.ReadByte();
                byte component=reader.ReadByte();
                byte sceneLength=reader.ReadByte();
                ushort pathLength=reader.ReadUInt16();
                // The kind is checked before the lengths, and an unknown kind surfaces as
                // ArgumentOutOfRangeException rather than InvalidDataException.
                ValidateKind(kind);
                // Remaining bytes must equal scene plus path exactly; a 4-byte scene and a 10-byte
                // path make a payload of 5 + 14 = 19 bytes.
                if(sceneLength==0||sceneLength>MaxSceneBytes||pathLength==0||pathLength>MaxPathBytes||memory.Length-memory.Position!=sceneLength+pathLength)
                    throw new InvalidDataException("Invalid progression event lengths.");
                string scene,path;
                try { scene=StrictUtf8.GetString(reader.ReadBytes(sceneLength)); path=StrictUtf8.GetString(reader.ReadBytes(pathLength)); }
                catch(DecoderFallbackException ex) { throw new InvalidDataException("Invalid progression event encoding.",ex); }
                // The decoded text is validated again because byte lengths alone do not rule out
                // whitespace-only names, control characters or segments that TryDecodeSegment
                // rejects.
                try { ValidateScene(scene); ValidatePath(path); } catch(ArgumentException ex) { throw new InvalidDataException("Invalid progression event identity.",ex); }
                return new LevelProgressionEventData(kind,scene,path,component);
            }
        }

        private static void ValidateKind(LevelProgressionEventKind kind)
        {
            // Exactly these four kinds are accepted; any other byte value is rejected.
            if(kind!=LevelProgressionEventKind.ArenaActivationRequest && kind!=LevelProgressionEventKind.ArenaActivated &&
               kind!=LevelProgressionEventKind.WaveAdvanced && kind!=LevelProgressionEventKind.HealthWaveAdvanced)
                throw new ArgumentOutOfRangeException("kind");
        }

        private static void ValidateScene(string sceneName)
        {
            if(string.IsNullOrWhiteSpace(sceneName)||sceneName.Length>MaxSceneBytes) throw new ArgumentException("Scene name is empty or too long.","sceneName");
            foreach(char character in sceneName) if(char.IsControl(character)) throw new ArgumentException("Scene name contains control characters.","sceneName");
        }

        private static void ValidatePath(string path)
        {
            if(string.IsNullOrEmpty(path)||path.Length>MaxPathBytes) throw new ArgumentException("Object path is empty or too long.","path");
            // Every '/'-separated segment must pass StableHierarchyPath.TryDecodeSegment; the
            // decoded name and index are discarded here.
            foreach(string segment in path.Split('/'))
            {
                string name;
                int index;
                if(!StableHierarchyPath.TryDecodeSegment(segment,out name,out index))
                    throw new ArgumentException("Object path must contain stable named segments.","path");
            }
        }
    }
}
