/*
 * Serializes rocket projectile launches into fixed-size little-endian payloads. A client sends a
 * 66-byte launch request, and the 70-byte relay adds a four-byte owner id in front. Both
 * directions run the same Validate bounds: encoding raises ArgumentOutOfRangeException and
 * decoding raises InvalidDataException. IsLaunchNearPlayer is a separate distance check against
 * the sender's position.
 */
using System;
using System.IO;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking;

public static class RocketProjectileCodec
{
    /// <summary>
    /// No owner id on ordinary launches; the server writes it on relay.
    /// </summary>
    private const int LaunchPayloadLength = 66;
    /// <summary>
    /// This is the launch length plus the four-byte owner id.
    /// </summary>
    private const int RelayPayloadLength = 70;

    /// <summary>
    /// Layout: variation byte, visual kind byte, then 32-bit floats for position, rotation (x, y,
    /// z, w), velocity, gravity and angular velocity. That is 2 + 12 + 16 + 36 = 66 bytes. The
    /// event's OwnerPlayerId is not written.
    /// </summary>
    public static byte[] EncodeLaunchRequest(RocketProjectileEvent value)
    {
        Validate(value);
        using (var stream = new MemoryStream(LaunchPayloadLength))
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(value.WeaponVariation);
            writer.Write(value.VisualKind);
            WriteState(writer, value);
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Uses the launch layout behind a nonzero owner id, so owner 7 starts the payload with bytes
    /// 07 00 00 00.
    /// </summary>
    public static byte[] EncodeRelay(
        uint ownerPlayerId, RocketProjectileEvent value)
    {
        if (ownerPlayerId == 0)
            throw new ArgumentOutOfRangeException(nameof(ownerPlayerId));
        Validate(value);
        using (var stream = new MemoryStream(RelayPayloadLength))
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(ownerPlayerId);
            writer.Write(value.WeaponVariation);
            writer.Write(value.VisualKind);
            WriteState(writer, value);
            return stream.ToArray();
        }
    }

    public static RocketProjectileEvent DecodeLaunchRequest(byte[] payload)
    {
        // Any size other than exactly 66, including null, is rejected before reading.
        if (payload == null || payload.Length != LaunchPayloadLength)
            throw new InvalidDataException(
                "Invalid rocket projectile launch request length.");
        using (var stream = new MemoryStream(payload, false))
        using (var reader = new BinaryReader(stream))
        {
            // C# evaluates arguments left to right, so the variation byte is read before the
            // visual kind, matching the write order. Owner is 0 for launch requests.
            return ReadState(
                reader, 0, reader.ReadByte(), reader.ReadByte());
        }
    }

    public static RocketProjectileEvent DecodeRelay(byte[] payload)
    {
        if (payload == null || payload.Length != RelayPayloadLength)
            throw new InvalidDataException(
                "Invalid rocket projectile relay length.");
        using (var stream = new MemoryStream(payload, false))
        using (var reader = new BinaryReader(stream))
        {
            // A relay whose owner is 0 is rejected, matching EncodeRelay.
            uint owner = reader.ReadUInt32();
            if (owner == 0)
                throw new InvalidDataException(
                    "Invalid rocket projectile owner.");
            return ReadState(
                reader, owner, reader.ReadByte(), reader.ReadByte());
        }
    }

    /// <summary>
    /// Compares squared distances, so the default radius of 7 accepts launches up to 7 units away.
    /// A null event, a nonfinite player position or radius, or a negative radius returns false. A
    /// NaN launch position makes the comparison false as well.
    /// </summary>
    public static bool IsLaunchNearPlayer(
        RocketProjectileEvent value,
        Vector3 playerPosition,
        float maximumDistance = 7f)
    {
        if (value == null
            || !Finite(playerPosition)
            || !Finite(maximumDistance)
            || maximumDistance < 0f)
        {
            return false;
        }
        return (value.Position - playerPosition).sqrMagnitude
            <= maximumDistance * maximumDistance;
    }

    private static void WriteState(
        BinaryWriter writer, RocketProjectileEvent value)
    {
        WriteVector(writer, value.Position);
        writer.Write(value.Rotation.x);
        writer.Write(value.Rotation.y);
        writer.Write(value.Rotation.z);
        writer.Write(value.Rotation.w);
        WriteVector(writer, value.Velocity);
        WriteVector(writer, value.Gravity);
        WriteVector(writer, value.AngularVelocity);
    }

    /// <summary>
    /// Variation and visual kind arrive already read, so each caller reads them after its own
    /// prefix.
    /// </summary>
    private static RocketProjectileEvent ReadState(
        BinaryReader reader,
        uint owner,
        byte variation,
        byte visualKind)
    {
        var value = new RocketProjectileEvent
        {
            OwnerPlayerId = owner,
            WeaponVariation = variation,
            VisualKind = visualKind,
            Position = ReadVector(reader),
            Rotation = new Quaternion(
                reader.ReadSingle(), reader.ReadSingle(),
                reader.ReadSingle(), reader.ReadSingle()),
            Velocity = ReadVector(reader),
            Gravity = ReadVector(reader),
            AngularVelocity = ReadVector(reader)
        };
        // Every byte must have been consumed by the fixed fields, otherwise the payload is
        // rejected.
        if (reader.BaseStream.Position != reader.BaseStream.Length)
            throw new InvalidDataException(
                "Trailing rocket projectile data.");
        // Validate throws ArgumentException subtypes, and they are rewrapped so decode callers
        // only need to catch InvalidDataException.
        try
        {
            Validate(value);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException(
                "Invalid rocket projectile values.", ex);
        }
        return value;
    }

    /// <summary>
    /// Bounds: variation 0–8 and visual kind 0–2. Position must be within 100000 units of the
    /// origin. The quaternion's squared length must be .25–2.25 (length .5–1.5), so exact
    /// normalization is not required. Speed must be 1–600, gravity at most 20 and angular velocity
    /// at most 1000. All components must be finite.
    /// </summary>
    private static void Validate(RocketProjectileEvent value)
    {
        if (value == null)
            throw new ArgumentNullException(nameof(value));
        bool validVariation = value.WeaponVariation <= 8;
        if (!validVariation
            || value.VisualKind > 2
            || !Finite(value.Position)
            || value.Position.sqrMagnitude > 10000000000f
            || !Finite(value.Rotation)
            || value.Rotation.x * value.Rotation.x
                + value.Rotation.y * value.Rotation.y
                + value.Rotation.z * value.Rotation.z
                + value.Rotation.w * value.Rotation.w < .25f
            || value.Rotation.x * value.Rotation.x
                + value.Rotation.y * value.Rotation.y
                + value.Rotation.z * value.Rotation.z
                + value.Rotation.w * value.Rotation.w > 2.25f
            || !Finite(value.Velocity)
            || value.Velocity.sqrMagnitude < 1f
            || value.Velocity.sqrMagnitude > 360000f
            || !Finite(value.Gravity)
            || value.Gravity.sqrMagnitude > 400f
            || !Finite(value.AngularVelocity)
            || value.AngularVelocity.sqrMagnitude > 1000000f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                "Rocket projectile state is outside supported bounds.");
        }
    }

    /// <summary>
    /// Writes x, y and z in the order ReadVector reads them back.
    /// </summary>
    private static void WriteVector(BinaryWriter writer, Vector3 value)
    {
        writer.Write(value.x);
        writer.Write(value.y);
        writer.Write(value.z);
    }

    private static Vector3 ReadVector(BinaryReader reader)
    {
        return new Vector3(
            reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    private static bool Finite(Vector3 value)
    {
        return Finite(value.x) && Finite(value.y) && Finite(value.z);
    }

    private static bool Finite(Quaternion value)
    {
        return Finite(value.x)
            && Finite(value.y)
            && Finite(value.z)
            && Finite(value.w);
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
