/*
 * Carries a player's id, health, dead flag and snapshot tick in a fixed eleven-byte message.
 * PlayerLifecycleCodec writes and reads the message, and PlayerLifecycleUpdate holds the decoded
 * values. Both directions reject player id 0 and health above 200, so a value that encodes also
 * decodes.
 */
using System;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking;

/// <summary>
/// Server-authored lifecycle state only.
/// </summary>
public sealed class PlayerLifecycleUpdate
{
    public uint PlayerId { get; private set; }
    public ushort Health { get; private set; }
    public bool IsDead { get; private set; }
    public uint SnapshotTick { get; private set; }

    /// <summary>
    /// The constructor is internal, so callers in other assemblies get updates through
    /// PlayerLifecycleCodec.Decode.
    /// </summary>
    internal PlayerLifecycleUpdate(
        uint playerId,
        ushort health,
        bool isDead,
        uint snapshotTick)
    {
        PlayerId = playerId;
        Health = health;
        IsDead = isDead;
        SnapshotTick = snapshotTick;
    }
}

public static class PlayerLifecycleCodec
{
    public static byte[] Encode(
        uint playerId,
        ushort health,
        bool isDead,
        uint snapshotTick)
    {
        if (playerId == 0)
            throw new ArgumentOutOfRangeException(nameof(playerId));
        if (health > 200)
            throw new ArgumentOutOfRangeException(nameof(health));
        // Layout, little-endian: 4-byte id, 2-byte health, 1-byte dead flag, 4-byte tick, 11 bytes
        // in all.
        using var stream = new MemoryStream(11);
        using var writer = new BinaryWriter(stream);
        writer.Write(playerId);
        writer.Write(health);
        writer.Write(isDead);
        writer.Write(snapshotTick);
        return stream.ToArray();
    }

    public static PlayerLifecycleUpdate Decode(byte[] payload)
    {
        // The exact length check (which also rejects null) guarantees every read below succeeds
        // before the values are validated.
        if (payload is not { Length: 11 })
            throw new InvalidDataException(
                "Invalid player lifecycle payload length.");
        using var stream = new MemoryStream(payload, false);
        using var reader = new BinaryReader(stream);
        uint playerId = reader.ReadUInt32();
        ushort health = reader.ReadUInt16();
        // BinaryReader.ReadBoolean treats any nonzero byte as true.
        bool dead = reader.ReadBoolean();
        uint snapshotTick = reader.ReadUInt32();
        // Only id and health are range-checked. Any tick, including 0, is accepted.
        if (playerId == 0 || health > 200)
            throw new InvalidDataException(
                "Invalid player lifecycle values.");
        return new PlayerLifecycleUpdate(
            playerId, health, dead, snapshotTick);
    }
}
