/*
 * Defines enemy-projectile samples, a binary codec packing up to eight samples behind one frame
 * number, and a client component that displays them. Decoding checks every field and throws
 * InvalidDataException on malformed input. SetState takes decoded samples and ApplyParry takes
 * parry results. Each frame the component blends toward a latency-extrapolated target, or flies
 * straight along a parry velocity once parried.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Enemies;

/// <summary>One immutable enemy-projectile state sample.</summary>
internal sealed class EnemyProjectileState
{
    /// <summary>
    /// Frame is never written per state; ReadState copies the batch frame into each sample.
    /// </summary>
    public uint Id, Frame;
    public int SafeEnemyType;
    public string PrefabName, BulletType, WeaponType;
    public int Damage;
    public float CollisionRadius;
    public bool Explosive, Parried;
    public Vector3 Position;
    public Quaternion Rotation;
    public Vector3 Velocity;
}

/// <summary>Bounded binary encoding for enemy-projectile batches.</summary>
internal static class EnemyProjectileCodec
{
    /// <summary>
    /// The count and each string length are stored as single bytes, so these limits also keep them
    /// within a byte.
    /// </summary>
    private const int MaximumBatchCount = 8, MaximumPrefabNameBytes = 32, MaximumTypeNameBytes = 16;

    public static byte[] EncodeBatch(uint frame, IList<EnemyProjectileState> states, int start, int count)
    {
        // Frame 0 is rejected here and in DecodeBatch.
        if (frame == 0 || states == null || start < 0 || count < 1 || count > MaximumBatchCount || start + count > states.Count) throw new ArgumentOutOfRangeException();
        // The capacity is only a starting estimate. The header is 5 bytes (a uint frame plus a
        // byte count), and one state takes 61 fixed bytes plus up to 64 string bytes.
        using var stream = new MemoryStream(5 + count * 120);
        using var writer = new BinaryWriter(stream);
        writer.Write(frame);
        writer.Write((byte)count);
        for (var index = 0; index < count; index++) WriteState(writer, states[start + index], frame);
        return stream.ToArray();
    }

    public static List<EnemyProjectileState> DecodeBatch(byte[] payload)
    {
        if (payload == null || payload.Length < 5) throw new InvalidDataException("Enemy projectile batch is too short.");
        using var stream = new MemoryStream(payload, false);
        using var reader = new BinaryReader(stream);
        var frame = reader.ReadUInt32(); var count = reader.ReadByte();
        if (frame == 0 || count == 0 || count > MaximumBatchCount) throw new InvalidDataException("Invalid enemy projectile batch header.");
        var states = new List<EnemyProjectileState>(count);
        for (var index = 0; index < count; index++) states.Add(ReadState(reader, frame));
        // Leftover bytes reject the whole batch, while truncated input throws EndOfStreamException
        // from the reader.
        if (stream.Position != stream.Length) throw new InvalidDataException("Trailing bytes in enemy projectile batch.");
        return states;
    }

    private static void WriteState(BinaryWriter writer, EnemyProjectileState state, uint frame)
    {
        // Encoding checks only the id and finiteness; ReadState is stricter. A state with damage
        // 20000 or an empty prefab name encodes but fails decoding.
        if (state == null || state.Id == 0 || !Finite(state.Position) || !Finite(state.Rotation) || !Finite(state.Velocity)) throw new InvalidDataException("Invalid enemy projectile state.");
        // This field order must match ReadState exactly.
        writer.Write(state.Id); writer.Write(state.SafeEnemyType);
        WriteString(writer, state.PrefabName, MaximumPrefabNameBytes);
        WriteString(writer, state.BulletType, MaximumTypeNameBytes);
        WriteString(writer, state.WeaponType, MaximumTypeNameBytes);
        writer.Write(state.Damage); writer.Write(state.CollisionRadius); writer.Write(state.Explosive); writer.Write(state.Parried);
        WriteVector(writer, state.Position); writer.Write(state.Rotation.x); writer.Write(state.Rotation.y); writer.Write(state.Rotation.z); writer.Write(state.Rotation.w);
        WriteVector(writer, state.Velocity);
    }

    private static EnemyProjectileState ReadState(BinaryReader reader, uint frame)
    {
        var state = new EnemyProjectileState { Id = reader.ReadUInt32(), Frame = frame, SafeEnemyType = reader.ReadInt32(),
            PrefabName = ReadString(reader, MaximumPrefabNameBytes), BulletType = ReadString(reader, MaximumTypeNameBytes), WeaponType = ReadString(reader, MaximumTypeNameBytes),
            Damage = reader.ReadInt32(), CollisionRadius = reader.ReadSingle(), Explosive = reader.ReadBoolean(), Parried = reader.ReadBoolean(),
            Position = ReadVector(reader), Rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()), Velocity = ReadVector(reader) };
        // This is the squared norm. Accepting 0.01..4 allows magnitudes 0.1..2, and the rotation
        // is not normalised.
        var norm = state.Rotation.x * state.Rotation.x + state.Rotation.y * state.Rotation.y + state.Rotation.z * state.Rotation.z + state.Rotation.w * state.Rotation.w;
        // The bounds allow damage 0..10000, a radius of 0..4, a position magnitude up to 1e5 and a
        // speed up to 1e4.
        if (state.Id == 0 || string.IsNullOrEmpty(state.PrefabName) || !Enum.IsDefined(typeof(EnemyType), state.SafeEnemyType) ||
            state.Damage < 0 || state.Damage > 10000 || !Finite(state.CollisionRadius) || state.CollisionRadius < 0F || state.CollisionRadius > 4F ||
            !Finite(state.Position) || state.Position.sqrMagnitude > 1e10F || !Finite(state.Rotation) || norm < 0.01F || norm > 4F || !Finite(state.Velocity) || state.Velocity.sqrMagnitude > 1e8F) throw new InvalidDataException("Invalid enemy projectile state values.");
        return state;
    }

    private static void WriteVector(BinaryWriter writer, Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    private static Vector3 ReadVector(BinaryReader reader) { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
    private static void WriteString(BinaryWriter writer, string value, int maximumBytes)
    {
        // A null string is written as empty. The limit counts UTF-8 bytes, so eleven three-byte
        // characters (33 bytes) exceed 32.
        var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        if (bytes.Length > maximumBytes) throw new InvalidDataException("Enemy projectile identifier is too long.");
        writer.Write((byte)bytes.Length); writer.Write(bytes);
    }
    private static string ReadString(BinaryReader reader, int maximumBytes)
    {
        var length = reader.ReadByte();
        // The length is checked before reading, so a bad prefix cannot pull more than the limit.
        if (length > maximumBytes) throw new InvalidDataException("Enemy projectile identifier is too long.");
        var bytes = reader.ReadBytes(length);
        // ReadBytes returns fewer bytes at end of stream instead of throwing, so the short read is
        // turned into an exception here.
        if (bytes.Length != length) throw new EndOfStreamException();
        // The throwing decoder rejects invalid UTF-8 instead of substituting replacement
        // characters.
        try { return new UTF8Encoding(false, true).GetString(bytes); } catch (DecoderFallbackException error) { throw new InvalidDataException("Invalid enemy projectile identifier encoding.", error); }
    }
    private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
    private static bool Finite(Quaternion value) { return Finite(value.x) && Finite(value.y) && Finite(value.z) && Finite(value.w); }
    private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
}

/// <summary>Client-side representation of a host-owned enemy projectile.</summary>
internal sealed class RemoteEnemyProjectile : MonoBehaviour
{
    public uint NetworkId { get; private set; }
    private Vector3 targetPosition;
    private Quaternion targetRotation = Quaternion.identity;
    private Vector3 targetVelocity;
    private float stateReceivedAt;
    /// <summary>
    /// Speed and homing are captured once, from the first SetState that finds a Projectile, and
    /// restored when a non-parried sample arrives.
    /// </summary>
    private float originalSpeed;
    private HomingType originalHomingType;
    private bool originalStateCaptured;
    private bool parryMotion;
    private Vector3 parryVelocity;

    public void SetNetworkId(uint id) { NetworkId = id; }

    public void SetState(EnemyProjectileState state)
    {
        var projectile = GetComponent<Projectile>();
        // Preserve the streamed projectile's original gameplay attributes before any remote parry.
        if (!originalStateCaptured && projectile != null)
        {
            originalSpeed = projectile.speed;
            originalHomingType = projectile.homingType;
            originalStateCaptured = true;
        }
        if (projectile != null)
        {
            // hittingPlayer is cleared on every sample, parried or not.
            projectile.hittingPlayer = false;
            if (state.Parried)
            {
                // A parried projectile is enemy-damaging and must not remain local-parryable/homing.
                projectile.friendly = true;
                projectile.playerBullet = false;
                projectile.parried = true;
                projectile.homingType = HomingType.None;
                projectile.explosive = false;
            }
            else
            {
                projectile.friendly = false;
                projectile.playerBullet = false;
                projectile.parried = false;
                // Restoring the captured speed undoes ApplyParry's speed change if a later sample
                // reports the projectile as not parried.
                projectile.speed = originalSpeed;
                projectile.homingType = originalHomingType;
                projectile.explosive = state.Explosive;
            }
        }
        targetPosition = state.Position;
        targetRotation = state.Rotation;
        targetVelocity = state.Velocity;
        // parryMotion follows the latest sample, so a non-parried sample switches Update back to
        // smoothing.
        parryMotion = state.Parried;
        if (state.Parried) parryVelocity = state.Velocity;
        if (state.Parried && state.Velocity.sqrMagnitude > 0.001F) transform.rotation = Quaternion.LookRotation(state.Velocity);
        // Unscaled time stamps the sample so Update can measure its age.
        stateReceivedAt = Time.unscaledTime;
    }

    public void ApplyParry(EnemyProjectileParryResult result)
    {
        if (result == null || result.ProjectileId != NetworkId) return;
        targetPosition = result.Position;
        parryVelocity = result.Velocity;
        parryMotion = true;
        // The parry position is applied immediately rather than blended.
        transform.position = targetPosition;
        if (parryVelocity.sqrMagnitude > 0.001F) transform.rotation = Quaternion.LookRotation(parryVelocity);
        var projectile = GetComponent<Projectile>();
        if (projectile != null)
        {
            projectile.friendly = true; projectile.parried = true; projectile.hittingPlayer = false;
            projectile.homingType = HomingType.None;
            projectile.explosive = false;
            // Positive speed doubles with a floor of 100: 40 becomes 100 and 80 becomes 160, and
            // each further call doubles it again.
            if (projectile.speed > 0F) projectile.speed = Mathf.Max(100F, projectile.speed * 2F);
        }
    }

    private void Update()
    {
        if (parryMotion)
        {
            // Parried motion integrates velocity directly and ignores the streamed target.
            transform.position += parryVelocity * Time.unscaledDeltaTime;
            if (parryVelocity.sqrMagnitude > 0.001F) transform.rotation = Quaternion.LookRotation(parryVelocity);
            return;
        }
        // The sample age used for extrapolation is capped at 0.1 s.
        var latency = Mathf.Clamp(Time.unscaledTime - stateReceivedAt, 0F, 0.1F);
        var estimated = targetPosition + targetVelocity * latency;
        // This exponential blend is frame-rate independent. At 60 fps it moves about 31% of the
        // remaining gap each frame.
        var blend = 1F - Mathf.Exp(-22F * Time.unscaledDeltaTime);
        transform.position = Vector3.Lerp(transform.position, estimated, blend);
        transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, blend);
    }
}
