/*
 * Encodes saw motion states into a fixed 55-byte payload and tracks which saws are live. Phase 0
 * introduces a saw, phase 1 moves a known saw and phase 2 retires it. The codec validates both
 * when encoding and when decoding. SawMotionLedger then accepts a state only if its phase fits
 * what is already known about that id and the sequence window accepts it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    // Saw motion is relayed with an owner, id and sequence. Phase 0 introduces a saw, phase 1
    // moves a known saw and phase 2 retires it.
    internal sealed class SawMotionState { internal uint Owner,Id,Sequence;internal byte Phase,Kind,Variation;internal Vector3 Position,Velocity;internal Quaternion Rotation;internal SawMotionState Copy(){return (SawMotionState)MemberwiseClone();} }
    internal static class SawMotionCodec {
        /// <summary>
        /// 4 owner + 4 id + 4 sequence + 1 phase + 1 kind + 1 variation + 12 position + 16 rotation
        /// + 12 velocity = 55.
        /// </summary>
        internal const int Length=55;
        internal static byte[] Encode(SawMotionState state){Validate(state);using(var stream=new MemoryStream(Length))using(var writer=new BinaryWriter(stream)){writer.Write(state.Owner);writer.Write(state.Id);writer.Write(state.Sequence);writer.Write(state.Phase);writer.Write(state.Kind);writer.Write(state.Variation);writer.Write(state.Position.x);writer.Write(state.Position.y);writer.Write(state.Position.z);writer.Write(state.Rotation.x);writer.Write(state.Rotation.y);writer.Write(state.Rotation.z);writer.Write(state.Rotation.w);writer.Write(state.Velocity.x);writer.Write(state.Velocity.y);writer.Write(state.Velocity.z);return stream.ToArray();}}
        /// <summary>
        /// Requiring the exact length rules out both truncated and trailing data without a position
        /// check.
        /// </summary>
        internal static SawMotionState Decode(byte[] payload){if(payload==null||payload.Length!=Length)throw new InvalidDataException("Invalid saw motion length.");using(var stream=new MemoryStream(payload,false))using(var reader=new BinaryReader(stream)){var state=new SawMotionState{Owner=reader.ReadUInt32(),Id=reader.ReadUInt32(),Sequence=reader.ReadUInt32(),Phase=reader.ReadByte(),Kind=reader.ReadByte(),Variation=reader.ReadByte(),Position=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()),Rotation=new Quaternion(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()),Velocity=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle())};Validate(state);return state;}}
        static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
        /// <summary>
        /// Owner, id and sequence must be nonzero, phase at most 2, kind 2–4 and variation at most
        /// 7. Each position axis must be within ±100000 and speed at most 2000. The rotation's
        /// squared norm must be within 0.02 of 1, and a NaN component makes that squared norm
        /// non-finite, which is rejected.
        /// </summary>
        static void Validate(SawMotionState state){if(state==null||state.Owner==0||state.Id==0||state.Sequence==0||state.Phase>2||state.Kind<2||state.Kind>4||state.Variation>7)throw new InvalidDataException("Invalid saw identity.");var position=state.Position;var velocity=state.Velocity;var rotation=state.Rotation;float square=rotation.x*rotation.x+rotation.y*rotation.y+rotation.z*rotation.z+rotation.w*rotation.w;if(!Finite(position.x)||!Finite(position.y)||!Finite(position.z)||Math.Abs(position.x)>100000||Math.Abs(position.y)>100000||Math.Abs(position.z)>100000||!Finite(velocity.x)||!Finite(velocity.y)||!Finite(velocity.z)||velocity.sqrMagnitude>2000f*2000f||!Finite(square)||Math.Abs(square-1f)>0.02f)throw new InvalidDataException("Invalid saw pose.");}
    }
    internal sealed class SawMotionLedger { // Stale sequences and kind changes are rejected.
        readonly AttackRevisionWindow revisions=new AttackRevisionWindow();
        /// <summary>
        /// Maps each live saw id to the kind it was introduced with.
        /// </summary>
        readonly Dictionary<uint,byte> live=new Dictionary<uint,byte>();
        internal bool Contains(uint id){return live.ContainsKey(id);}
        /// <summary>
        /// A known id must keep its kind. An unknown id is refused for phase 1, and for phase 0
        /// once 64 saws are live. revisions.Accept is only reached after these checks pass. Phase 2
        /// then removes the id, while phases 0 and 1 record its kind.
        /// </summary>
        internal bool Accept(SawMotionState state){byte kind;if(live.TryGetValue(state.Id,out kind)){if(kind!=state.Kind)return false;}else if(state.Phase==1||(state.Phase==0&&live.Count>=64))return false;if(!revisions.Accept(state.Id,state.Sequence))return false;if(state.Phase==2)live.Remove(state.Id);else live[state.Id]=state.Kind;return true;}
    }
}
