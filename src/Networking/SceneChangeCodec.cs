/*
 * Encodes and decodes scene change notices. Decode reports bad input by returning false instead of
 * throwing.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal static class SceneChangeCodec {
        internal const byte KindAbrupt=0,KindNormal=1,KindPosition=2,KindMission=3,KindSaved=4;
        const int MaxSceneBytes=128;
        static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
        /// <summary>
        /// Layout: uint player, uint sequence, byte kind, ushort mission (only the low 16 bits of
        /// the int), byte scene length, then the scene bytes. This is a 12-byte header plus at most
        /// 128 bytes of scene.
        /// </summary>
        internal static byte[] Encode(uint player,uint sequence,byte kind,string scene,int mission){var bytes=Utf8.GetBytes(scene??string.Empty);if(bytes.Length>MaxSceneBytes)throw new InvalidDataException("Scene change scene is too long.");using(var stream=new MemoryStream(16+bytes.Length))using(var writer=new BinaryWriter(stream)){writer.Write(player);writer.Write(sequence);writer.Write(kind);writer.Write((ushort)mission);writer.Write((byte)bytes.Length);writer.Write(bytes);return stream.ToArray();}}
        /// <summary>
        /// Accepts 12–144 bytes, and the bytes left after the header must equal the scene length
        /// exactly. Player and sequence must be nonzero and kind at most 4. Kinds 0–2 need a scene
        /// of at least 2 bytes containing a space. Kind 3 needs a nonzero mission. Invalid UTF-8 or
        /// any control character fails.
        /// </summary>
        internal static bool Decode(byte[] payload,out uint player,out uint sequence,out byte kind,out string scene,out int mission){player=0;sequence=0;kind=0;scene=null;mission=0;if(payload==null||payload.Length<12||payload.Length>16+MaxSceneBytes)return false;using(var stream=new MemoryStream(payload,false))using(var reader=new BinaryReader(stream,Utf8)){if(stream.Length-stream.Position<12)return false;player=reader.ReadUInt32();sequence=reader.ReadUInt32();kind=reader.ReadByte();mission=reader.ReadUInt16();int sceneLength=reader.ReadByte();if(stream.Length-stream.Position!=sceneLength)return false;if(player==0||sequence==0||kind>4)return false;bool needsScene=kind==KindAbrupt||kind==KindNormal||kind==KindPosition;if(needsScene&&sceneLength<2)return false;if(sceneLength>0){try{scene=Utf8.GetString(reader.ReadBytes(sceneLength));}catch(DecoderFallbackException){return false;}foreach(var character in scene)if(char.IsControl(character))return false;}else scene=string.Empty;if(needsScene&&!scene.Contains(' '))return false;if(kind==KindMission&&mission==0)return false;return true;}}
    }
}
