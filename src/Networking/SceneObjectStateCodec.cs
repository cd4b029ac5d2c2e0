/*
 * Serializes one SceneObjectState to a binary payload in a fixed field order and parses it back,
 * with the same limits applied in both directions. Encode validates the state and converts scene,
 * path and component type to UTF-8. It then writes a header, three length-prefixed strings and a
 * 59-byte tail of vectors, delay and flags. Decode checks every length prefix against the bytes
 * still left, decodes strings strictly, rejects trailing bytes and finally runs the same Validate
 * used by Encode. TryEncode turns an InvalidDataException from these checks into a false result.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal static class SceneObjectStateCodec
    {
        /// <summary>
        /// Byte limits on the UTF-8 forms; Decode applies the same limits to the length prefixes it
        /// reads.
        /// </summary>
        private const int MaxScene = 96, MaxPath = 3072, MaxComponentType = 256;
        /// <summary>
        /// Only InvalidDataException is caught, which is what Validate and the length check throw;
        /// payload is null when false is returned.
        /// </summary>
        internal static bool TryEncode(SceneObjectState state, out byte[] payload)
        { try { payload = Encode(state); return true; } catch (InvalidDataException) { payload = null; return false; } }
        public static byte[] Encode(SceneObjectState state)
        { Validate(state);
            // A null ComponentType is written as a zero-length string, which Decode reads back as
            // empty.
            byte[] scene = Encoding.UTF8.GetBytes(state.Scene), path = Encoding.UTF8.GetBytes(state.Path), type = Encoding.UTF8.GetBytes(state.ComponentType ?? string.Empty);
            if (scene.Length > MaxScene || path.Length > MaxPath || type.Length > MaxComponentType) throw new InvalidDataException("Scene object identity exceeds limits.");
            // 78 counts the fixed fields as Decode reads them: a 13-byte header, scene and path
            // prefixes, component index, type prefix and the 59-byte tail.
            using (MemoryStream stream = new MemoryStream(78 + scene.Length + path.Length + type.Length)) using (BinaryWriter writer = new BinaryWriter(stream))
            { writer.Write(state.Sequence); writer.Write(state.Revision); writer.Write(state.OwnerId); writer.Write((byte)state.Operation);
              // The length casts cannot truncate because of the limit check above.
              writer.Write((byte)scene.Length); writer.Write(scene); writer.Write((ushort)path.Length); writer.Write(path); writer.Write(state.ComponentIndex); writer.Write((ushort)type.Length); writer.Write(type);
              WriteVector(writer,state.Position);WriteQuaternion(writer,state.Rotation);WriteVector(writer,state.Velocity);WriteVector(writer,state.AngularVelocity);writer.Write(state.Delay);writer.Write(state.Active);writer.Write(state.HostPhysics);writer.Write(state.BodyKinematic);
            return stream.ToArray(); }
        }
        public static SceneObjectState Decode(byte[] payload)
        {
            // 80 is the 78 fixed bytes plus at least one scene byte and one path byte, since
            // neither may be empty.
            if (payload == null || payload.Length < 80 || payload.Length > 4096) throw new InvalidDataException("Scene object state is truncated.");
            using (MemoryStream stream=new MemoryStream(payload,false)) using (BinaryReader reader=new BinaryReader(stream))
            {
                SceneObjectState state=new SceneObjectState{Sequence=reader.ReadUInt32(),Revision=reader.ReadUInt32(),OwnerId=reader.ReadUInt32(),Operation=(SceneObjectOperation)reader.ReadByte()};
                // Comparing the prefix with the bytes left keeps ReadBytes from silently returning
                // a shorter array.
                int sceneLength=reader.ReadByte(); if(sceneLength==0||sceneLength>MaxScene||sceneLength>stream.Length-stream.Position) throw new InvalidDataException("Invalid scene name length.");
                // 62 bytes must still follow the path: component index, type length prefix and the
                // 59-byte tail.
                state.Scene=ReadUtf8(reader.ReadBytes(sceneLength)); int pathLength=reader.ReadUInt16(); if(pathLength==0||pathLength>MaxPath||pathLength>stream.Length-stream.Position-(1+2+12+16+12+12+4+1+1+1)) throw new InvalidDataException("Invalid scene path length.");
                // 59 is three vectors, a quaternion, the delay float and three booleans; a zero
                // type length is allowed.
                state.Path=ReadUtf8(reader.ReadBytes(pathLength)); state.ComponentIndex=reader.ReadByte(); int typeLength=reader.ReadUInt16(); if(typeLength>MaxComponentType||typeLength>stream.Length-stream.Position-(12+16+12+12+4+3)) throw new InvalidDataException("Invalid component type length.");
                state.ComponentType=ReadUtf8(reader.ReadBytes(typeLength)); state.Position=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()); state.Rotation=new Quaternion(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()); state.Velocity=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()); state.AngularVelocity=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()); state.Delay=reader.ReadSingle(); state.Active=reader.ReadBoolean(); state.HostPhysics=reader.ReadBoolean(); state.BodyKinematic=reader.ReadBoolean();
                // The exact-length check plus Validate means a decoded state obeys the same rules
                // as one Encode accepts.
                if(stream.Position!=stream.Length) throw new InvalidDataException("Trailing scene object bytes."); Validate(state); return state;
            }
        }
        private static void WriteVector(BinaryWriter writer,Vector3 value){writer.Write(value.x);writer.Write(value.y);writer.Write(value.z);}
        private static void WriteQuaternion(BinaryWriter writer,Quaternion value){writer.Write(value.x);writer.Write(value.y);writer.Write(value.z);writer.Write(value.w);}
        /// <summary>
        /// A strict decoder throws on malformed UTF-8 instead of inserting replacement characters,
        /// and the error is rethrown as InvalidDataException.
        /// </summary>
        private static string ReadUtf8(byte[] bytes) { try { return new UTF8Encoding(false,true).GetString(bytes); } catch(System.Text.DecoderFallbackException exception) { throw new InvalidDataException("Invalid scene object UTF-8.",exception); } }
        private static void Validate(SceneObjectState state)
        {
            // Rejects a zero sequence, an undefined operation, a blank scene or path, and a
            // component type on any operation but Destroy. It also rejects physics flags outside
            // Pose, BodyKinematic without HostPhysics and non-finite values. By the squared
            // bounds, position is capped at length 100000 and both velocities at 10000. Delay must
            // lie between 0 and 60.
            if(state==null||state.Sequence==0||!Enum.IsDefined(typeof(SceneObjectOperation),state.Operation)||string.IsNullOrWhiteSpace(state.Scene)||string.IsNullOrWhiteSpace(state.Path)||(state.Operation!=SceneObjectOperation.Destroy&&!string.IsNullOrEmpty(state.ComponentType))||((state.HostPhysics||state.BodyKinematic)&&state.Operation!=SceneObjectOperation.Pose)||(state.BodyKinematic&&!state.HostPhysics)||!Finite(state.AngularVelocity)||state.AngularVelocity.sqrMagnitude>100000000||!Finite(state.Position)||!Finite(state.Velocity)||!Finite(state.Rotation)||state.Position.sqrMagnitude>10000000000||state.Velocity.sqrMagnitude>100000000||float.IsNaN(state.Delay)||float.IsInfinity(state.Delay)||state.Delay<0||state.Delay>60) throw new InvalidDataException("Invalid scene object state values.");
        }
        private static bool Finite(Vector3 value)=>Finite(value.x)&&Finite(value.y)&&Finite(value.z); 
        /// <summary>
        /// Besides finite parts, the squared length must exceed 0.00001, so an all-zero quaternion
        /// is refused.
        /// </summary>
        private static bool Finite(Quaternion value)=>Finite(value.x)&&Finite(value.y)&&Finite(value.z)&&Finite(value.w)&&value.x*value.x+value.y*value.y+value.z*value.z+value.w*value.w>0.00001f; 
        private static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
    }
}
