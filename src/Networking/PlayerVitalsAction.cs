/*
 * Encodes and decodes an eleven-byte request to damage, heal or respawn. Each request carries a
 * sequence number and the snapshot tick it refers to. Decode re-checks Encode's rules: nonzero
 * sequence and tick, a defined action, and per-action amount limits. Failures surface as
 * InvalidDataException when decoding and as ArgumentOutOfRangeException when encoding.
 */
using System;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking;

/// <summary>
/// An authenticated damage, heal, or respawn request.
/// </summary>
public sealed class PlayerVitalsRequest
{
    public uint Sequence;
    public uint SnapshotTick;
    public PlayerVitalsAction Action;
    public ushort Amount;
}

public static class PlayerVitalsRequestCodec
{
    public static byte[] Encode(
        uint sequence,
        uint snapshotTick,
        PlayerVitalsAction action,
        int amount)
    {
        // A zero sequence or tick is rejected, and the exception names no parameter.
        if (sequence == 0 || snapshotTick == 0)
            throw new ArgumentOutOfRangeException();
        if (!Enum.IsDefined(typeof(PlayerVitalsAction), action))
            throw new ArgumentOutOfRangeException(nameof(action));
        // Per-action ceilings: Heal up to 1000, Damage up to 200, any other defined action 1.
        // Respawn must be exactly 1, so Respawn with 5 throws.
        int maximum = action == PlayerVitalsAction.Heal
            ? 1000
            : action == PlayerVitalsAction.Damage ? 200 : 1;
        if (amount < 1 || amount > maximum
            || (action == PlayerVitalsAction.Respawn && amount != 1))
            throw new ArgumentOutOfRangeException(nameof(amount));
        // Layout, little-endian: 4-byte sequence, 4-byte tick, 1-byte action, 2-byte amount.
        using var stream = new MemoryStream(11);
        using var writer = new BinaryWriter(stream);
        writer.Write(sequence);
        writer.Write(snapshotTick);
        writer.Write((byte)action);
        // The ushort cast cannot wrap, because amount was bounded to at most 1000 above.
        writer.Write((ushort)amount);
        return stream.ToArray();
    }

    public static PlayerVitalsRequest Decode(byte[] payload)
    {
        if (payload is not { Length: 11 })
            throw new InvalidDataException(
                "Invalid player vitals request length.");
        using var stream = new MemoryStream(payload, false);
        using var reader = new BinaryReader(stream);
        uint sequence = reader.ReadUInt32();
        uint tick = reader.ReadUInt32();
        // The action is read as one byte, and Enum.IsDefined below rejects any code with no named
        // value.
        var action = (PlayerVitalsAction)reader.ReadByte();
        ushort amount = reader.ReadUInt16();
        // These checks mirror Encode's limits, so a hand-built payload cannot exceed them.
        if (sequence == 0 || tick == 0
            || !Enum.IsDefined(typeof(PlayerVitalsAction), action)
            || amount == 0
            || (action == PlayerVitalsAction.Damage && amount > 200)
            || (action == PlayerVitalsAction.Heal && amount > 1000)
            || (action == PlayerVitalsAction.Respawn && amount != 1))
            throw new InvalidDataException(
                "Invalid player vitals request values.");
        return new PlayerVitalsRequest
        {
            Sequence = sequence,
            SnapshotTick = tick,
            Action = action,
            Amount = amount
        };
    }
}
