/*
 * Binary codecs for puzzle state and for rocket projectile launches, each validating a value
 * before encoding it and again after decoding it. Puzzle payloads carry length-prefixed strings
 * written with a strict UTF-8 encoding, so invalid bytes make decoding throw. Rocket payloads have
 * a fixed size: a launch request holds only the projectile state, and a relay puts a 4-byte owner
 * id in front of the same bytes. Decoders reject wrong sizes and leftover bytes, so each encoder
 * and its decoder must keep the same field order.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    // Puzzle state with bounded scene, path and panel data.
    public sealed class PuzzleStateData { public string Scene; public string Path; public string Panel; public byte Index; public byte Action; public byte Flags; public uint Revision; public string[] Panels = Array.Empty<string>(); public byte[] Colors = Array.Empty<byte>(); }
    /// <summary>
    /// Fields go out in the order Scene, Path, Index, Revision, Action, Flags, Panel, then a ushort
    /// count followed by one panel string and one color byte per entry. This is not the declaration
    /// order, and Decode must read it the same way. A null Panel is written as an empty string, and
    /// Validate's 512-panel cap keeps the count within a ushort. Output larger than 65536 bytes
    /// throws.
    /// </summary>
    public static class PuzzleStateCodec { public static byte[] Encode(PuzzleStateData s){Validate(s);using(var m=new MemoryStream()){using(var w=new BinaryWriter(m,new UTF8Encoding(false,true))){w.Write(s.Scene);w.Write(s.Path);w.Write(s.Index);w.Write(s.Revision);w.Write(s.Action);w.Write(s.Flags);w.Write(s.Panel??"");w.Write((ushort)s.Panels.Length);for(int i=0;i<s.Panels.Length;i++){w.Write(s.Panels[i]);w.Write(s.Colors[i]);}if(m.Length>65536)throw new InvalidDataException("Puzzle payload too large.");return m.ToArray();}}}
        /// <summary>
        /// Reads the same layout Encode writes. Too few bytes cause BinaryReader to throw before
        /// any field check runs. A count over 512 is rejected before the arrays are allocated, and
        /// unread bytes left at the end are rejected. Validate runs last, so a decoded value obeys
        /// the same rules as one that is about to be encoded.
        /// </summary>
        public static PuzzleStateData Decode(byte[] bytes){if(bytes==null||bytes.Length<12||bytes.Length>65536)throw new InvalidDataException("Puzzle payload size.");using(var m=new MemoryStream(bytes,false)){using(var r=new BinaryReader(m,new UTF8Encoding(false,true))){var s=new PuzzleStateData{Scene=r.ReadString(),Path=r.ReadString(),Index=r.ReadByte(),Revision=r.ReadUInt32(),Action=r.ReadByte(),Flags=r.ReadByte(),Panel=r.ReadString()};int n=r.ReadUInt16();if(n>512)throw new InvalidDataException("Too many puzzle panels.");s.Panels=new string[n];s.Colors=new byte[n];for(int i=0;i<n;i++){s.Panels[i]=r.ReadString();s.Colors[i]=r.ReadByte();}if(m.Position!=m.Length)throw new InvalidDataException("Trailing puzzle data.");Validate(s);return s;}}}
        /// <summary>
        /// Revision must be nonzero and Action and Flags must each be 0–3. Scene must be non-blank
        /// and at most 128 chars, and Path and Panel at most 3072 chars, counted in chars rather
        /// than bytes. Panels and Colors must have equal length of at most 512. Any nonzero Action
        /// requires an empty panel list and Flags 0, and Actions 1 and 2 also need a Panel. Each
        /// panel name must be non-blank and at most 3072 chars, with a color of at most 16.
        /// </summary>
        static void Validate(PuzzleStateData s){if(s==null||s.Revision==0||string.IsNullOrWhiteSpace(s.Scene)||s.Scene.Length>128||string.IsNullOrWhiteSpace(s.Path)||s.Path.Length>3072||(s.Panel??"").Length>3072||s.Action>3||s.Flags>3||s.Panels==null||s.Colors==null||s.Panels.Length>512||s.Panels.Length!=s.Colors.Length||(s.Action>0&&s.Panels.Length!=0)||(s.Action>0&&s.Flags!=0)||(s.Action>0&&s.Action<3&&string.IsNullOrEmpty(s.Panel)))throw new InvalidDataException("Invalid puzzle state.");for(int i=0;i<s.Panels.Length;i++)if(string.IsNullOrWhiteSpace(s.Panels[i])||s.Panels[i].Length>3072||s.Colors[i]>16)throw new InvalidDataException("Invalid puzzle panel.");}
    }

    public static class RocketProjectileCodec {
        /// <summary>
        /// 1 byte weapon variation + 1 byte visual kind + 12 position + 16 rotation quaternion + 12
        /// velocity + 12 gravity + 12 angular velocity = 66 bytes.
        /// </summary>
        const int LaunchPayloadLength=2+12+16+12+12+12;
        /// <summary>
        /// The launch layout with a 4-byte owner id in front: 70 bytes.
        /// </summary>
        const int RelayPayloadLength=4+LaunchPayloadLength;
        /// <summary>
        /// Carries no owner id, so DecodeLaunchRequest gives back OwnerPlayerId 0.
        /// </summary>
        public static byte[] EncodeLaunchRequest(RocketProjectileEvent value){Validate(value);using(var m=new MemoryStream(LaunchPayloadLength))using(var w=new BinaryWriter(m)){w.Write(value.WeaponVariation);w.Write(value.VisualKind);WriteState(w,value);return m.ToArray();}}
        /// <summary>
        /// Owner 0 is refused here, and DecodeRelay refuses it too, so a relay always names a real
        /// owner.
        /// </summary>
        public static byte[] EncodeRelay(uint ownerPlayerId,RocketProjectileEvent value){if(ownerPlayerId==0)throw new ArgumentOutOfRangeException("ownerPlayerId");Validate(value);using(var m=new MemoryStream(RelayPayloadLength))using(var w=new BinaryWriter(m)){w.Write(ownerPlayerId);w.Write(value.WeaponVariation);w.Write(value.VisualKind);WriteState(w,value);return m.ToArray();} }
        /// <summary>
        /// C# evaluates arguments left to right, so variation and visual kind are read before
        /// ReadState reads the rest of the state.
        /// </summary>
        public static RocketProjectileEvent DecodeLaunchRequest(byte[] payload){if(payload==null||payload.Length!=LaunchPayloadLength)throw new InvalidDataException("Invalid rocket projectile launch request length.");using(var m=new MemoryStream(payload,false))using(var r=new BinaryReader(m))return ReadState(r,0,r.ReadByte(),r.ReadByte());}
        public static RocketProjectileEvent DecodeRelay(byte[] payload){if(payload==null||payload.Length!=RelayPayloadLength)throw new InvalidDataException("Invalid rocket projectile relay length.");using(var m=new MemoryStream(payload,false))using(var r=new BinaryReader(m)){uint owner=r.ReadUInt32();if(owner==0)throw new InvalidDataException("Invalid rocket projectile owner.");return ReadState(r,owner,r.ReadByte(),r.ReadByte());}}
        /// <summary>
        /// Compares squared distances to avoid a square root. With the default of 7, an offset of
        /// (3,4,5) gives 50 &gt; 49 and is rejected. Null input, non-finite input or a negative
        /// limit returns false instead of throwing.
        /// </summary>
        public static bool IsLaunchNearPlayer(RocketProjectileEvent value,Vector3 playerPosition,float maximumDistance=7f){if(value==null||!Finite(playerPosition)||!Finite(maximumDistance)||maximumDistance<0)return false;return (value.Position-playerPosition).sqrMagnitude<=maximumDistance*maximumDistance;}
        /// <summary>
        /// Order: position, rotation x/y/z/w, velocity, gravity, angular velocity. ReadState reads
        /// in this same order.
        /// </summary>
        static void WriteState(BinaryWriter writer,RocketProjectileEvent value){WriteVector(writer,value.Position);writer.Write(value.Rotation.x);writer.Write(value.Rotation.y);writer.Write(value.Rotation.z);writer.Write(value.Rotation.w);WriteVector(writer,value.Velocity);WriteVector(writer,value.Gravity);WriteVector(writer,value.AngularVelocity);}
        /// <summary>
        /// Validate's ArgumentException is wrapped as InvalidDataException, so callers of either
        /// decoder catch one exception type for bad payloads.
        /// </summary>
        static RocketProjectileEvent ReadState(BinaryReader reader,uint owner,byte variation,byte visualKind){var value=new RocketProjectileEvent{OwnerPlayerId=owner,WeaponVariation=variation,VisualKind=visualKind,Position=ReadVector(reader),Rotation=new Quaternion(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()),Velocity=ReadVector(reader),Gravity=ReadVector(reader),AngularVelocity=ReadVector(reader)};if(reader.BaseStream.Position!=reader.BaseStream.Length)throw new InvalidDataException("Trailing rocket projectile data.");try{Validate(value);}catch(ArgumentException ex){throw new InvalidDataException("Invalid rocket projectile values.",ex);}return value;}
        /// <summary>
        /// Limits: variation at most 8 and visual kind at most 2. Position magnitude must be at
        /// most 1e5 (squared at most 1e10). The quaternion's squared norm must be 0.25–2.25, so its
        /// norm is 0.5–1.5. Speed must be 1–600, gravity at most 20 and angular speed at most 1000.
        /// </summary>
        static void Validate(RocketProjectileEvent value){if(value==null)throw new ArgumentNullException("value");if(value.WeaponVariation>8||value.VisualKind>2||!Finite(value.Position)||value.Position.sqrMagnitude>1e10f||!Finite(value.Rotation)||value.Rotation.x*value.Rotation.x+value.Rotation.y*value.Rotation.y+value.Rotation.z*value.Rotation.z+value.Rotation.w*value.Rotation.w<0.25f||value.Rotation.x*value.Rotation.x+value.Rotation.y*value.Rotation.y+value.Rotation.z*value.Rotation.z+value.Rotation.w*value.Rotation.w>2.25f||!Finite(value.Velocity)||value.Velocity.sqrMagnitude<1||value.Velocity.sqrMagnitude>600*600||!Finite(value.Gravity)||value.Gravity.sqrMagnitude>20*20||!Finite(value.AngularVelocity)||value.AngularVelocity.sqrMagnitude>1000*1000)throw new ArgumentOutOfRangeException("value","Rocket projectile state is outside supported bounds.");}
        static void WriteVector(BinaryWriter writer,Vector3 value){writer.Write(value.x);writer.Write(value.y);writer.Write(value.z);}
        static Vector3 ReadVector(BinaryReader reader){return new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());}
        static bool Finite(Vector3 value){return Finite(value.x)&&Finite(value.y)&&Finite(value.z);}
        static bool Finite(Quaternion value){return Finite(value.x)&&Finite(value.y)&&Finite(value.z)&&Finite(value.w);}
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
    }
}
