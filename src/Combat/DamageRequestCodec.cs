/*
 * Packs one damage event aimed at an enemy into a binary payload and unpacks it with strict
 * checks. The game-facing Encode gathers values from the enemy, the shooter snapshot and the hit
 * into a DamageRequestData. It then hands that to the data-level Encode, which validates and
 * writes each field in one fixed order. Decode reads the same order, bounds each string and the
 * attribute list, refuses leftover bytes and runs the same Validate.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ULTRAKILL.Bloodlink.Enemies;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ULTRAKILL.Bloodlink.Combat;

/// <summary>
/// Plain field bag. The codec writes and reads these fields in an order that differs from their
/// declaration order, so a new field must be added to both Encode and Decode at matching positions.
/// </summary>
internal sealed class DamageRequestData
{
    public uint RequestSequence;
    public uint EnemyId;
    public uint StableKey;
    public uint ShooterTick;
    public int EnemyType;
    public Vector3 EnemyPosition;
    public Vector3 ShooterPosition;
    public Vector3 ShotDirection;
    public Vector3 Force;
    public Vector3 HitPoint;
    public string TargetPath;
    public string WeaponName;
    public string Hitter;
    public float Multiplier;
    public float CritMultiplier;
    public bool TryForExplode;
    public bool IgnoreDamageMultiplier;
    public bool FromExplosion;
    /// <summary>
    /// Hitter attribute values cast to int. Validate allows at most 32, which keeps the one-byte
    /// count on the wire from wrapping.
    /// </summary>
    public int[] HitterAttributes;
}

internal static class DamageRequestCodec
{
    /// <summary>
    /// Throws ArgumentNullException when enemy or shooter is null. A null target gives an empty
    /// TargetPath, and a null sourceWeapon falls through to the other weapon names.
    /// </summary>
    public static byte[] Encode(uint sequence, uint enemyId, EnemyIdentifier enemy, GameObject target,
        Networking.PlayerSnapshot shooter, Vector3 origin, Vector3 force, Vector3 hitPoint,
        float multiplier, bool explode, float critical, GameObject sourceWeapon, bool ignoreScale, bool fromExplosion)
    {
        if (enemy == null || shooter == null) throw new ArgumentNullException();
        // Weapon name order: the source weapon's object name, then "Fist" when the policy treats
        // the hitter as a fist hit, then the snapshot's weapon name, then "Unarmed". Because ??
        // binds tighter than the conditional, "Unarmed" only replaces a null snapshot name.
        var data = new DamageRequestData
        {
            RequestSequence = sequence, EnemyId = enemyId, StableKey = EnemyIdentityKey.For(enemy.transform),
            EnemyType = (int)enemy.enemyType, EnemyPosition = enemy.transform.position,
            ShooterTick = shooter.Tick, ShooterPosition = origin,
            ShotDirection = shooter.ViewRotation * Vector3.forward,
            TargetPath = RelativePath(target != null ? target.transform : null, enemy.transform),
            WeaponName = sourceWeapon != null
                ? sourceWeapon.name
                : Networking.DamageRequestPolicy.IsFistHitter(enemy.hitter) ? "Fist" : shooter.WeaponName ?? "Unarmed",
            Hitter = enemy.hitter ?? "",
            HitterAttributes = enemy.hitterAttributes != null
                ? enemy.hitterAttributes.Select(value => (int)value).ToArray()
                : Array.Empty<int>(),
            Force = force, HitPoint = hitPoint, Multiplier = multiplier, CritMultiplier = critical,
            TryForExplode = explode, IgnoreDamageMultiplier = ignoreScale, FromExplosion = fromExplosion
        };
        return Encode(data);
    }

    public static byte[] Encode(DamageRequestData data)
    {
        Validate(data);
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // The write order must match Decode exactly. The fixed part is 98 bytes: 16 for the four
        // ids, 12 for each of the five vectors, 4 for the tick, 2 per string length, 8 for the
        // multipliers, 1 per flag and 1 for the attribute count.
        writer.Write(data.RequestSequence); writer.Write(data.EnemyId); writer.Write(data.StableKey); writer.Write(data.EnemyType);
        WriteVector(writer, data.EnemyPosition); writer.Write(data.ShooterTick); WriteVector(writer, data.ShooterPosition);
        WriteVector(writer, data.ShotDirection); WriteString(writer, data.TargetPath, 2048);
        WriteString(writer, data.WeaponName, 256); WriteString(writer, data.Hitter, 128);
        WriteVector(writer, data.Force); WriteVector(writer, data.HitPoint);
        writer.Write(data.Multiplier); writer.Write(data.CritMultiplier);
        writer.Write(data.TryForExplode); writer.Write(data.IgnoreDamageMultiplier); writer.Write(data.FromExplosion);
        var attributes = data.HitterAttributes ?? Array.Empty<int>();
        writer.Write((byte)attributes.Length);
        foreach (var attribute in attributes) writer.Write(attribute);
        return stream.ToArray();
    }

    public static DamageRequestData Decode(byte[] payload)
    {
        // 4096 is above the largest payload Encode can produce: 98 fixed bytes plus 2048, 256 and
        // 128 string bytes plus 32 four-byte attributes gives 2658. A payload that is too short
        // fails later inside the reader with EndOfStreamException.
        if (payload == null || payload.Length > 4096) throw new InvalidDataException("Invalid native damage request length.");
        using var stream = new MemoryStream(payload, false);
        using var reader = new BinaryReader(stream);
        var data = new DamageRequestData
        {
            RequestSequence = reader.ReadUInt32(), EnemyId = reader.ReadUInt32(), StableKey = reader.ReadUInt32(),
            EnemyType = reader.ReadInt32(),
            EnemyPosition = ReadVector(reader), ShooterTick = reader.ReadUInt32(), ShooterPosition = ReadVector(reader),
            ShotDirection = ReadVector(reader), TargetPath = ReadString(reader, 2048),
            WeaponName = ReadString(reader, 256), Hitter = ReadString(reader, 128), Force = ReadVector(reader),
            HitPoint = ReadVector(reader), Multiplier = reader.ReadSingle(), CritMultiplier = reader.ReadSingle(),
            TryForExplode = reader.ReadBoolean(), IgnoreDamageMultiplier = reader.ReadBoolean(),
            FromExplosion = reader.ReadBoolean()
        };
        var attributeCount = reader.ReadByte();
        if (attributeCount > 32) throw new InvalidDataException("Too many hit attributes.");
        data.HitterAttributes = new int[attributeCount];
        for (var index = 0; index < attributeCount; index++) data.HitterAttributes[index] = reader.ReadInt32();
        // Leftover bytes are refused, so a payload must hold exactly one request.
        if (stream.Position != stream.Length) throw new InvalidDataException("Trailing native hit bytes.");
        Validate(data);
        return data;
    }

    /// <summary>
    /// Shared by both directions. A request needs a nonzero sequence and at least one nonzero id of
    /// EnemyId and StableKey. Multipliers must be finite, with the main one from 0 to 100000 and
    /// the critical one from 0 to 10000.
    /// </summary>
    private static void Validate(DamageRequestData data)
    {
        if (data == null || data.RequestSequence == 0 || (data.EnemyId == 0 && data.StableKey == 0) ||
            data.EnemyType < 0 || data.HitterAttributes != null && data.HitterAttributes.Length > 32 ||
            !Finite(data.Multiplier) || data.Multiplier < 0 || data.Multiplier > 100000 ||
            !Finite(data.CritMultiplier) || data.CritMultiplier < 0 || data.CritMultiplier > 10000 ||
            !VectorValid(data.EnemyPosition) || !VectorValid(data.ShooterPosition) || !VectorValid(data.HitPoint) ||
            !VectorValid(data.Force, 10000000) || !VectorValid(data.ShotDirection))
            throw new InvalidDataException("Invalid native hit values.");
    }
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    /// <summary>
    /// Squared length is compared with the squared limit, which avoids a square root. For example,
    /// (60000, 80000, 0) has length exactly 100000 and passes. Force is checked against 10000000
    /// instead.
    /// </summary>
    private static bool VectorValid(Vector3 value, float maximum = 100000)
        => Finite(value.x) && Finite(value.y) && Finite(value.z) && value.sqrMagnitude <= maximum * maximum;

    /// <summary>
    /// Walks up from the target, pushing names until it meets root. The stack's array lists the
    /// last-pushed name first, so root E with target E/Body/Head yields "Body/Head". A target
    /// outside root's hierarchy yields "".
    /// </summary>
    private static string RelativePath(Transform target, Transform root)
    {
        if (target == null || target == root) return "";
        var parts = new System.Collections.Generic.Stack<string>();
        for (var transform = target; transform != null; transform = transform.parent)
        {
            if (transform == root) return string.Join("/", parts.ToArray());
            parts.Push(transform.name);
        }
        return "";
    }
    private static void WriteString(BinaryWriter writer, string value, int maximum)
    {
        var bytes = Encoding.UTF8.GetBytes(value ?? "");
        if (bytes.Length > maximum) throw new InvalidDataException("Native hit string too long.");
        writer.Write((ushort)bytes.Length); writer.Write(bytes);
    }
    private static string ReadString(BinaryReader reader, int maximum)
    {
        var count = reader.ReadUInt16();
        if (count > maximum) throw new InvalidDataException("Native hit string too long.");
        var bytes = reader.ReadBytes(count);
        // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so the short
        // read is turned into an error here.
        if (bytes.Length != count) throw new EndOfStreamException();
        // This decoder throws on invalid UTF-8, so malformed text fails the request instead of
        // becoming replacement characters.
        return new UTF8Encoding(false, true).GetString(bytes);
    }
    private static void WriteVector(BinaryWriter writer, Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    private static Vector3 ReadVector(BinaryReader reader) => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}
