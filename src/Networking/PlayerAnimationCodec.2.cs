/*
 * Serializes player animation events to compact byte payloads. The plain form is two bytes: an
 * action code and a speed in whole percent. The relay form is six bytes, adding a four-byte owner
 * player id in front. Encoding and decoding accept only the five actions listed in IsSupported and
 * speeds from 25 to 200 percent, so a payload built by Encode passes Decode.
 * RequiresReliableDelivery lets the sender choose a delivery channel per action.
 */
using System;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking;

public static class PlayerAnimationCodec
{
    /// <summary>
    /// These are the bounds Decode checks, in percent. They match the .25 to 2 float range that
    /// Encode checks.
    /// </summary>
    private const byte MinimumSpeedPercent = 25;
    private const byte MaximumSpeedPercent = 200;

    public static byte[] Encode(
        PlayerAnimationAction action, float speed = 1f)
    {
        if (!IsSupported(action))
            throw new ArgumentOutOfRangeException(nameof(action));
        // NaN, infinities and speeds outside .25–2 are rejected before the cast, so the rounded
        // percent fits in a byte and lands within the decode bounds.
        if (float.IsNaN(speed) || float.IsInfinity(speed)
            || speed is < .25f or > 2f)
            throw new ArgumentOutOfRangeException(nameof(speed));
        // Speed is stored as a rounded percent, so a round trip loses precision below one percent.
        // For example, 1.234 becomes 123 and decodes to 1.23.
        return new[]
        {
            (byte)action,
            (byte)Math.Round((double)(speed * 100f))
        };
    }

    public static PlayerAnimationEvent Decode(byte[] payload)
    {
        // This pattern also rejects null, which raises InvalidDataException rather than a null
        // reference error.
        if (payload is not { Length: 2 })
            throw new InvalidDataException(
                "Invalid player-animation event length.");
        // The enum cast accepts any byte. IsSupported below is what rejects unknown codes.
        var action = (PlayerAnimationAction)payload[0];
        byte speed = payload[1];
        if (!IsSupported(action)
            || speed is < MinimumSpeedPercent
                or > MaximumSpeedPercent)
            throw new InvalidDataException(
                "Invalid player-animation event values.");
        return new PlayerAnimationEvent
        {
            Action = action,
            Speed = speed / 100f
        };
    }

    /// <summary>
    /// Relay layout is the owner id as four little-endian bytes (BinaryWriter order), then the
    /// two-byte event from Encode, six bytes in all. The event's own OwnerPlayerId is ignored; only
    /// the parameter is written. Owner 0 is rejected here and in DecodeRelay.
    /// </summary>
    public static byte[] EncodeRelay(
        uint ownerPlayerId, PlayerAnimationEvent animation)
    {
        if (ownerPlayerId == 0)
            throw new ArgumentOutOfRangeException(
                nameof(ownerPlayerId));
        if (animation == null)
            throw new ArgumentNullException(nameof(animation));
        // Reusing Encode applies the same action and speed checks, so a bad speed throws
        // ArgumentOutOfRangeException here.
        byte[] value = Encode(animation.Action, animation.Speed);
        using var stream = new MemoryStream(4 + value.Length);
        using var writer = new BinaryWriter(stream);
        writer.Write(ownerPlayerId);
        writer.Write(value);
        return stream.ToArray();
    }

    /// <summary>
    /// This overload wraps action and speed in an event and validates through the same path.
    /// </summary>
    public static byte[] EncodeRelay(
        uint ownerPlayerId,
        PlayerAnimationAction action,
        float speed = 1f)
    {
        return EncodeRelay(ownerPlayerId, new PlayerAnimationEvent
        {
            Action = action,
            Speed = speed
        });
    }

    public static PlayerAnimationEvent DecodeRelay(byte[] payload)
    {
        // Length must be exactly 6: four owner bytes plus the two-byte event.
        if (payload is not { Length: 6 })
            throw new InvalidDataException(
                "Invalid relayed player-animation event length.");
        using var stream = new MemoryStream(payload, false);
        using var reader = new BinaryReader(stream);
        uint owner = reader.ReadUInt32();
        if (owner == 0)
            throw new InvalidDataException(
                "Invalid relayed player-animation owner.");
        byte[] action = reader.ReadBytes(2);
        if (action.Length != 2)
            throw new InvalidDataException(
                "Truncated relayed player-animation event.");
        // Decode applies the action and speed checks and leaves OwnerPlayerId at 0, so the owner
        // read above is filled in afterwards.
        var result = Decode(action);
        result.OwnerPlayerId = owner;
        return result;
    }

    /// <summary>
    /// Feedback and movement-state changes must not be lost. Cosmetic
    /// motions remain unreliable.
    /// </summary>
    public static bool RequiresReliableDelivery(
        PlayerAnimationAction action)
    {
        // Parry, Jump and Land are sent reliably. Punch, CoinToss and any other value return
        // false.
        return action == PlayerAnimationAction.Parry
            || action == PlayerAnimationAction.Jump
            || action == PlayerAnimationAction.Land;
    }

    /// <summary>
    /// Encode and Decode share this allow-list, so any value outside these five is rejected on both
    /// sides.
    /// </summary>
    private static bool IsSupported(PlayerAnimationAction action)
    {
        return action == PlayerAnimationAction.Punch
            || action == PlayerAnimationAction.CoinToss
            || action == PlayerAnimationAction.Parry
            || action == PlayerAnimationAction.Jump
            || action == PlayerAnimationAction.Land;
    }
}
