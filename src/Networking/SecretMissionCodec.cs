/*
 * Builds and parses the binary form of a secret mission location, either alone for an unlock or
 * prefixed with a nonzero uint sequence for a request. WriteLocation and ReadLocation share one
 * layout: component index, mission number, flags, scene byte length, path byte length, then the
 * two strict UTF-8 strings. Both directions go through Validate, so a decoded location meets the
 * same rules as an encoded one. Encoding reports bad input with ArgumentException types; decoding
 * reports it with InvalidDataException, except for a null payload.
 */
using System;
using System.IO;
using System.Text;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class SecretMissionLocation
    {
        /// <summary>
        /// Only these two bits may be set in Flags; Validate rejects any other bit.
        /// </summary>
        public const byte HalfUnlock=0x01; public const byte PrimeMission=0x02;
        public string SceneName{get;} public string ObjectPath{get;} public byte ComponentIndex{get;} public ushort MissionNumber{get;} public byte Flags{get;}
        /// <summary>
        /// The unchecked cast keeps the low 16 bits of missionNumber, so 65537 is stored as 1.
        /// </summary>
        public SecretMissionLocation(string sceneName,string objectPath,byte componentIndex,int missionNumber,byte flags){SceneName=sceneName;ObjectPath=objectPath;ComponentIndex=componentIndex;MissionNumber=unchecked((ushort)missionNumber);Flags=flags;}
    }

    /// <summary>
    /// The constructor is internal, so code outside this assembly gets requests only from
    /// DecodeRequest.
    /// </summary>
    public sealed class SecretMissionRequest { public uint Sequence{get;} public SecretMissionLocation Location{get;} internal SecretMissionRequest(uint sequence,SecretMissionLocation location){Sequence=sequence;Location=location;} }

    public static class SecretMissionCodec
    {
        private const int MaxSceneBytes = 128, MaxPathBytes = 3072;
        public static byte[] EncodeRequest(uint sequence,SecretMissionLocation location){ if(sequence==0) throw new ArgumentOutOfRangeException(nameof(sequence)); Validate(location); using(MemoryStream stream=new MemoryStream()) using(BinaryWriter writer=new BinaryWriter(stream)){ writer.Write(sequence); WriteLocation(writer,location); return stream.ToArray(); } }
        public static byte[] EncodeUnlock(SecretMissionLocation location){ Validate(location); using(MemoryStream stream=new MemoryStream()) using(BinaryWriter writer=new BinaryWriter(stream)){ WriteLocation(writer,location); return stream.ToArray(); } }
        /// <summary>
        /// Five bytes covers the sequence plus at least one more byte; ReadLocation then demands
        /// its own nine.
        /// </summary>
        public static SecretMissionRequest DecodeRequest(byte[] payload){ if(payload==null) throw new ArgumentNullException(nameof(payload)); using(MemoryStream stream=new MemoryStream(payload,false)) using(BinaryReader reader=new BinaryReader(stream)){ if(stream.Length<5) throw new InvalidDataException("Secret mission request is too short."); uint sequence=reader.ReadUInt32(); if(sequence==0) throw new InvalidDataException("Secret mission request sequence is invalid."); return new SecretMissionRequest(sequence,ReadLocation(reader,stream)); } }
        public static SecretMissionLocation DecodeUnlock(byte[] payload){ if(payload==null) throw new ArgumentNullException(nameof(payload)); using(MemoryStream stream=new MemoryStream(payload,false)) using(BinaryReader reader=new BinaryReader(stream)) return ReadLocation(reader,stream); }

        /// <summary>
        /// Strict in both directions: invalid surrogates throw when encoding and malformed bytes
        /// throw when decoding.
        /// </summary>
        private static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
        private static void WriteLocation(BinaryWriter writer,SecretMissionLocation location){
            byte[] scene=Utf8.GetBytes(location.SceneName); byte[] path=Utf8.GetBytes(location.ObjectPath);
            // Repeats the byte limits so the one-byte and two-byte length casts below cannot
            // truncate.
            if(scene.Length>MaxSceneBytes||path.Length>MaxPathBytes) throw new ArgumentOutOfRangeException(scene.Length>MaxSceneBytes?"SceneName":"ObjectPath");
            writer.Write(location.ComponentIndex); writer.Write(location.MissionNumber); writer.Write(location.Flags); writer.Write((byte)scene.Length); writer.Write((ushort)path.Length); writer.Write(scene); writer.Write(path);
        }
        private static SecretMissionLocation ReadLocation(BinaryReader reader,MemoryStream stream){
            // Nine bytes is the 7-byte header plus at least one scene byte and one path byte.
            if(stream.Length-stream.Position<9) throw new InvalidDataException("Secret mission payload is too short.");
            byte component=reader.ReadByte(); ushort mission=reader.ReadUInt16(); byte flags=reader.ReadByte(); byte sceneLength=reader.ReadByte(); ushort pathLength=reader.ReadUInt16();
            // The remaining bytes must equal the two lengths exactly, which guards ReadBytes and
            // rejects trailing data; lengths 5 and 10 require exactly 15 bytes after the header.
            if(sceneLength==0||sceneLength>MaxSceneBytes||pathLength==0||pathLength>MaxPathBytes||stream.Length-stream.Position!=sceneLength+pathLength) throw new InvalidDataException("Invalid secret mission lengths.");
            string scene,path; SecretMissionLocation location;
            try{scene=Utf8.GetString(reader.ReadBytes(sceneLength));path=Utf8.GetString(reader.ReadBytes(pathLength));}catch(System.Text.DecoderFallbackException exception){throw new InvalidDataException("Invalid secret mission encoding.",exception);}
            location=new SecretMissionLocation(scene,path,component,mission,flags);
            // Validate's ArgumentException is rewrapped so decoding callers only need to catch
            // InvalidDataException.
            try{Validate(location);}catch(ArgumentException exception){throw new InvalidDataException("Invalid secret mission identity.",exception);}
            return location;
        }
        private static void Validate(SecretMissionLocation location){
            if(location==null) throw new ArgumentNullException(nameof(location));
            // Scene names must be non-blank, at most 128 characters and 128 UTF-8 bytes, and free
            // of control characters.
            if(string.IsNullOrWhiteSpace(location.SceneName)||location.SceneName.Length>MaxSceneBytes||Utf8.GetByteCount(location.SceneName)>MaxSceneBytes) throw new ArgumentException("Secret mission scene name is empty or too long.",nameof(location));
            foreach(char c in location.SceneName) if(char.IsControl(c)) throw new ArgumentException("Secret mission scene contains control characters.",nameof(location));
            if(string.IsNullOrEmpty(location.ObjectPath)||location.ObjectPath.Length>MaxPathBytes||Utf8.GetByteCount(location.ObjectPath)>MaxPathBytes) throw new ArgumentException("Secret mission path is empty or too long.",nameof(location));
            // Every '/'-separated segment must parse as an ordinal:name segment, so
            // 0:Canvas/1:Door passes while a plain name or the empty segment left by a doubled
            // slash fails.
            string[] parts=location.ObjectPath.Split('/');
            for(int i=0;i<parts.Length;i++){string name;int ordinal;if(!StableHierarchyPath.TryDecodeSegment(parts[i],out name,out ordinal)) throw new ArgumentException("Secret mission path must contain stable named segments.",nameof(location));}
            if((location.Flags&~(SecretMissionLocation.HalfUnlock|SecretMissionLocation.PrimeMission))!=0) throw new ArgumentException("Invalid secret mission flags.",nameof(location));
            // The mission number must fit in 12 bits.
            if(location.MissionNumber>4095) throw new ArgumentException("Secret mission number is out of range.",nameof(location));
        }
    }
}
