/*
 * Encodes parry traffic for enemy projectiles as fixed-size little-endian records: a 12-byte
 * request of three nonzero uints, and a 32-byte result of projectile and player ids followed by
 * position and velocity vectors. Both directions of the result go through one Validate, so a
 * result that would fail decoding is also refused when encoding.
 */
using System; using System.IO; using UnityEngine;
namespace ULTRAKILL.Bloodlink.Networking;
/// <summary>
/// DecodeRequest fills these fields in wire order: Sequence, SnapshotTick, ProjectileId.
/// </summary>
public sealed class EnemyProjectileParryRequest { public uint Sequence, SnapshotTick, ProjectileId; }
public sealed class EnemyProjectileParryResult { public uint ProjectileId, PlayerId; public Vector3 Position, Velocity; }
public static class EnemyProjectileParryCodec
{
    /// <summary>
    /// A zero in any field is refused here with ArgumentOutOfRangeException, while DecodeRequest
    /// reports the same case as InvalidDataException.
    /// </summary>
    public static byte[] EncodeRequest(uint sequence, uint snapshotTick, uint projectileId){ if(sequence==0||snapshotTick==0||projectileId==0)throw new ArgumentOutOfRangeException();using var stream=new MemoryStream(12);using var writer=new BinaryWriter(stream);writer.Write(sequence);writer.Write(snapshotTick);writer.Write(projectileId);return stream.ToArray();}
    public static EnemyProjectileParryRequest DecodeRequest(byte[] payload){ if(payload==null||payload.Length!=12)throw new InvalidDataException("Invalid projectile parry request length.");using var stream=new MemoryStream(payload,false);using var reader=new BinaryReader(stream);var value=new EnemyProjectileParryRequest{Sequence=reader.ReadUInt32(),SnapshotTick=reader.ReadUInt32(),ProjectileId=reader.ReadUInt32()};if(value.Sequence==0||value.SnapshotTick==0||value.ProjectileId==0)throw new InvalidDataException("Invalid projectile parry request values.");return value;}
    public static byte[] EncodeResult(EnemyProjectileParryResult result){Validate(result);using var stream=new MemoryStream(32);using var writer=new BinaryWriter(stream);writer.Write(result.ProjectileId);writer.Write(result.PlayerId);WriteVector(writer,result.Position);WriteVector(writer,result.Velocity);return stream.ToArray();}
    /// <summary>
    /// 32 bytes is two 4-byte ids plus two vectors of three 4-byte floats.
    /// </summary>
    public static EnemyProjectileParryResult DecodeResult(byte[] payload){ if(payload==null||payload.Length!=32)throw new InvalidDataException("Invalid projectile parry result length.");using var stream=new MemoryStream(payload,false);using var reader=new BinaryReader(stream);var value=new EnemyProjectileParryResult{ProjectileId=reader.ReadUInt32(),PlayerId=reader.ReadUInt32(),Position=ReadVector(reader),Velocity=ReadVector(reader)};Validate(value);return value;}
    /// <summary>
    /// The sqrMagnitude bounds cap the position length at 100000 units and the velocity at 10000.
    /// NaN or infinite components are refused before the magnitude test runs.
    /// </summary>
    private static void Validate(EnemyProjectileParryResult result){if(result==null||result.ProjectileId==0||result.PlayerId==0||!Finite(result.Position)||result.Position.sqrMagnitude>1e10f||!Finite(result.Velocity)||result.Velocity.sqrMagnitude>1e8f)throw new InvalidDataException("Invalid projectile parry result values.");}
    private static void WriteVector(BinaryWriter writer,Vector3 value){writer.Write(value.x);writer.Write(value.y);writer.Write(value.z);}
    private static Vector3 ReadVector(BinaryReader reader){return new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());}
    private static bool Finite(Vector3 value){return !float.IsNaN(value.x)&&!float.IsInfinity(value.x)&&!float.IsNaN(value.y)&&!float.IsInfinity(value.y)&&!float.IsNaN(value.z)&&!float.IsInfinity(value.z);}
}
