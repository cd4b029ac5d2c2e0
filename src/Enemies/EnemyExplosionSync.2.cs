/*
 * Replicates enemy explosions from the host to clients as compact binary events. On the host,
 * Broadcast keeps only live, harmful enemy explosions and gives each one a wrapping sequence
 * number. It then applies absolute HP updates to remote players from their snapshots and sends the
 * encoded event reliably. On a client, Receive decodes the event and drops any that is not newer
 * than the last accepted one. It spawns an inert copy of the matching prefab and launches the
 * local player if that player is in range and not blocked by environment geometry.
 * EnemyExplosionCodec fixes the wire order and checks every field against the same bounds on
 * encode and decode.
 */
using System;
using System.IO;
using System.Text;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies;

/// <summary>
/// Plain field bag for one explosion; its wire layout comes from the write order in
/// EnemyExplosionCodec, not from the field order here.
/// </summary>
internal sealed class EnemyExplosionEvent
{
    /// <summary>
    /// Never zero on the wire, because Validate rejects zero and Broadcast skips it when the
    /// counter wraps.
    /// </summary>
    public uint Sequence;
    public Vector3 Position;
    public float Radius;
    public int Damage;
    /// <summary>
    /// A value of -1 leaves the base or ultrabooster damage in place, and any value from 0 upward
    /// replaces it in ApplyAuthoritativeRemotePlayerDamage; Validate allows -1 through 10000.
    /// </summary>
    public int PlayerDamageOverride;
    public float PushForceMultiplier;
    public bool UltraBooster;
    public bool Boosted;
    public bool IsFup;
    /// <summary>
    /// Holds at most MaximumPrefabNameBytes of UTF-8 once encoded; null is sent as an empty name,
    /// which SpawnVisual treats as no visual.
    /// </summary>
    public string PrefabName;
}

internal static class EnemyExplosionCodec
{
    /// <summary>
    /// Also keeps the name length within the single length byte that Encode writes.
    /// </summary>
    internal const int MaximumPrefabNameBytes = 48;

    /// <summary>
    /// Validates before writing anything, so an out-of-range event throws InvalidDataException on
    /// the host and never reaches the network.
    /// </summary>
    public static byte[] Encode(EnemyExplosionEvent value)
    {
        Validate(value);
        byte[] prefab = Encoding.UTF8.GetBytes(value.PrefabName ?? string.Empty);
        if (prefab.Length > MaximumPrefabNameBytes)
        {
            throw new InvalidDataException("Enemy explosion prefab name is too long.");
        }
        using var stream = new MemoryStream(34 + prefab.Length);
        using var writer = new BinaryWriter(stream);
        // Field order is sequence, position x/y/z, radius, damage, player override, push
        // multiplier, the three flags as one byte each, the name length byte, then the raw name
        // bytes; Decode must read in exactly this order.
        writer.Write(value.Sequence);
        writer.Write(value.Position.x);
        writer.Write(value.Position.y);
        writer.Write(value.Position.z);
        writer.Write(value.Radius);
        writer.Write(value.Damage);
        writer.Write(value.PlayerDamageOverride);
        writer.Write(value.PushForceMultiplier);
        writer.Write(value.UltraBooster);
        writer.Write(value.Boosted);
        writer.Write(value.IsFup);
        // The cast cannot truncate because the check above caps the length at 48.
        writer.Write((byte)prefab.Length);
        writer.Write(prefab);
        return stream.ToArray();
    }

    /// <summary>
    /// Reads the fields in Encode's order and throws InvalidDataException for a short payload, a
    /// bad name length, invalid UTF-8 or out-of-range values, so callers handle one exception type.
    /// </summary>
    public static EnemyExplosionEvent Decode(byte[] payload)
    {
        if (payload == null || payload.Length < 34)
        {
            throw new InvalidDataException("Invalid enemy explosion payload length.");
        }
        using var stream = new MemoryStream(payload, false);
        using var reader = new BinaryReader(stream);
        var value = new EnemyExplosionEvent
        {
            Sequence = reader.ReadUInt32(),
            Position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
            Radius = reader.ReadSingle(),
            Damage = reader.ReadInt32(),
            PlayerDamageOverride = reader.ReadInt32(),
            PushForceMultiplier = reader.ReadSingle(),
            UltraBooster = reader.ReadBoolean(),
            Boosted = reader.ReadBoolean(),
            IsFup = reader.ReadBoolean()
        };
        byte prefabLength = reader.ReadByte();
        // The bytes left must equal the declared length exactly, so both truncated and trailing
        // data are rejected; for example, a length byte of 5 followed by 7 bytes fails.
        if (prefabLength > MaximumPrefabNameBytes || stream.Length - stream.Position != prefabLength)
        {
            throw new InvalidDataException("Invalid enemy explosion prefab name length.");
        }
        byte[] prefab = reader.ReadBytes(prefabLength);
        try
        {
            // With throwOnInvalidBytes set, a malformed sequence raises DecoderFallbackException
            // instead of being replaced by U+FFFD, so a corrupted name cannot silently match
            // another prefab.
            value.PrefabName = new UTF8Encoding(false, true).GetString(prefab);
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("Invalid enemy explosion prefab name encoding.", exception);
        }
        // Encode and Decode share these bounds, so anything one side accepts the other accepts
        // too.
        Validate(value);
        return value;
    }

    /// <summary>
    /// Requires a non-null event and a nonzero sequence, a finite position within 100000 units of
    /// the origin (1e10 is 100000 squared), a radius in (0, 200], damage in 0..10000, an override
    /// in -1..10000 and a push multiplier in 0..100.
    /// </summary>
    private static void Validate(EnemyExplosionEvent value)
    {
        if (value == null || value.Sequence == 0 || !Finite(value.Position.x) || !Finite(value.Position.y) || !Finite(value.Position.z) ||
            value.Position.sqrMagnitude > 1e10f || !Finite(value.Radius) || value.Radius <= 0f || value.Radius > 200f ||
            value.Damage < 0 || value.Damage > 10000 || value.PlayerDamageOverride < -1 || value.PlayerDamageOverride > 10000 ||
            !Finite(value.PushForceMultiplier) || value.PushForceMultiplier < 0f || value.PushForceMultiplier > 100f)
        {
            throw new InvalidDataException("Invalid enemy explosion values.");
        }
    }

    /// <summary>
    /// NaN and both infinities count as not finite; float.IsFinite is not used here.
    /// </summary>
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

/// <summary>
///     Enemy explosions are native encounter actions, not replicated world objects. The host owns the
///     radial damage and sends one event for clients, where only their own movement can be launched.
///     Local visuals use an inert clone of the original prefab.
/// </summary>
public sealed class EnemyExplosionSync
{
    /// <summary>
    /// Last sequence sent; zero means nothing has been sent since construction or Reset.
    /// </summary>
    private uint nextSequence;
    /// <summary>
    /// Zero means nothing has been accepted yet, so Receive takes the first event whatever its
    /// number.
    /// </summary>
    private uint lastReceivedSequence;

    public void Reset()
    {
        nextSequence = 0u;
        lastReceivedSequence = 0u;
    }

    /// <summary>
    /// Runs only on a connected host, and ignores null, non-enemy, harmless or zero-size
    /// explosions.
    /// </summary>
    public void Broadcast(NetworkService network, Explosion explosion)
    {
        if (network is not { IsConnected: true, IsHost: true } || explosion == null || !explosion.enemy ||
            explosion.harmless || explosion.maxSize <= 0f)
        {
            return;
        }

        // After 4294967295 the increment wraps to 0, which is replaced by 1 because Validate
        // rejects a zero sequence.
        nextSequence = unchecked(nextSequence + 1u);
        if (nextSequence == 0u)
        {
            nextSequence = 1u;
        }

        // The prefab name drops a trailing "(Clone)" and is trimmed to 48 bytes, the same steps
        // SpawnVisual applies to asset names, so both sides compare equal strings.
        var state = new EnemyExplosionEvent
        {
            Sequence = nextSequence,
            Position = explosion.transform.position,
            Radius = explosion.maxSize,
            Damage = Mathf.Clamp(explosion.damage, 1, 10000),
            PlayerDamageOverride = explosion.playerDamageOverride,
            PushForceMultiplier = explosion.pushForceMultiplier,
            UltraBooster = explosion.ultrabooster,
            Boosted = explosion.boosted,
            IsFup = explosion.isFup,
            PrefabName = FitIdentifier(NormalizePrefabName(explosion.gameObject.name), EnemyExplosionCodec.MaximumPrefabNameBytes)
        };
        // Encoding happens before any damage is applied, so an event that fails Validate throws
        // before any remote player's HP changes.
        byte[] bytes = EnemyExplosionCodec.Encode(state);
        // Receives the unclamped explosion.damage, not the event's value clamped to 1..10000.
        ApplyAuthoritativeRemotePlayerDamage(network, explosion.transform.position, explosion.maxSize, explosion.damage,
            explosion.playerDamageOverride, explosion.ultrabooster);
        network.BroadcastReliable(MessageType.EnemyExplosion, bytes);
    }

    /// <summary>
    ///     NewMovement is authoritative only for its own player. The host computes remote damage from those
    ///     players' snapshots and sends an absolute HP update, never another additive explosion.
    /// </summary>
    private static void ApplyAuthoritativeRemotePlayerDamage(NetworkService network, Vector3 origin, float radius,
        int baseDamage, int playerDamageOverride, bool ultraBooster)
    {
        // Skips null snapshots, the host itself, players at zero health or flagged dead, and
        // players that fail the freshness check with 0.25.
        foreach (var player in network.Players)
        {
            var snapshot = player.Value;
            if (snapshot == null || snapshot.PlayerId == network.LocalPlayerId || snapshot.Health == 0 ||
                (snapshot.MovementFlags & PlayerMovementStateMask.Dead) != 0 ||
                !network.HasFreshPlayerSnapshot(snapshot.PlayerId, 0.25f))
            {
                continue;
            }

            // Aims 0.9 units above the snapshot position rather than at its base.
            var target = snapshot.Position + Vector3.up * 0.9f;
            var direction = target - origin;
            float distance = direction.magnitude;
            // Out of radius or blocked by environment means no hit; within 0.05 units the raycast
            // is skipped, because dividing by a near-zero distance would give no usable direction.
            if (distance > radius ||
                (distance > 0.05f && Physics.Raycast(origin, direction / distance, distance,
                    LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore)))
            {
                continue;
            }

            // An ultrabooster deals 35 within 3 units and 50 beyond; for example, at distance 2
            // with override -1 the result is 35, and with override 0 the player is skipped.
            int damage = ultraBooster
                ? (distance < 3f ? 35 : 50)
                : baseDamage;
            if (playerDamageOverride >= 0) damage = playerDamageOverride;
            if (damage <= 0)
            {
                continue;
            }
            // Each hit is clamped to 1..200 and HP floors at 0; for example, 100 HP hit for 500
            // becomes 100 - 200, floored to 0, which also sets the dead flag in the absolute
            // update.
            ushort remaining = (ushort)Mathf.Max(0, snapshot.Health - Mathf.Clamp(damage, 1, 200));
            network.SetAuthoritativePlayerVitals(snapshot.PlayerId, remaining, remaining == 0);
        }
    }

    /// <summary>
    /// Only connected clients act, and a malformed payload throws out of Decode to the caller.
    /// </summary>
    public void Receive(NetworkService network, byte[] payload)
    {
        if (network is not { IsConnected: true, IsHost: false })
        {
            return;
        }

        var state = EnemyExplosionCodec.Decode(payload);
        // Duplicates and older events are dropped through the wrap-aware IsNewer comparison.
        if (lastReceivedSequence != 0 && !IsNewer(state.Sequence, lastReceivedSequence))
        {
            return;
        }
        // The sequence is recorded before the visual and the push, so a repeated packet cannot
        // launch the player twice.
        lastReceivedSequence = state.Sequence;
        SpawnVisual(state);

        var movement = UnityEngine.Object.FindObjectOfType<NewMovement>();
        if (movement == null || movement.dead)
        {
            return;
        }
        var collider = movement.playerCollider;
        // Without a collider it falls back to one unit above the player's transform.
        var closest = collider != null ? collider.ClosestPoint(state.Position) : movement.transform.position + Vector3.up;
        var direction = closest - state.Position;
        float distance = direction.magnitude;
        if (distance > state.Radius || (distance > 0.05f && Physics.Raycast(state.Position, direction / distance, distance,
            LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore)))
        {
            return;
        }

        // Reproduce the native push here, independent of a later owner-damage packet,
        // while retaining native cooldown and burst checks.
        if (movement.exploded || movement.explosionLaunchResistance > 0f ||
            (movement.safeExplosionLaunchCooldown > 0f && state.Damage == 0))
        {
            return;
        }
        // Local explosions must never be centered exactly on the player. Use the closest point on the
        // local collider so the direction is grounded in the body being launched.
        var force = new Vector3(direction.x, 0f, direction.z).sqrMagnitude < 0.0625f ? closest : state.Position;
        // A boosted launch keeps at least the current speed; for example, with velocity 80 and a
        // multiplier of 1.5 the speed is max(60, 80) * 1.5 = 120.
        if (state.Boosted)
        {
            movement.LaunchFromPointAtSpeed(force,
                Mathf.Max(60f, movement.rb != null ? movement.rb.velocity.magnitude : 0f) * state.PushForceMultiplier);
        }
        else if (state.IsFup)
        {
            // Uses a fixed speed of 60 scaled by the push multiplier, ignoring the current
            // velocity.
            movement.LaunchFromPointAtSpeed(force, 60f * state.PushForceMultiplier);
        }
        else
        {
            // This is the ordinary push using the event radius; an ultrabooster within 12 units
            // applies the same push a second time.
            movement.LaunchFromPoint(force, 200f * state.PushForceMultiplier, state.Radius);
            if (state.UltraBooster && distance < 12f)
            {
                movement.LaunchFromPoint(force, 200f * state.PushForceMultiplier, state.Radius);
            }
        }
    }

    /// <summary>
    /// Compares by signed 32-bit difference: candidate 2 after 4294967294 gives +4 and counts as
    /// newer, while 5 after 10 gives -5 and does not; a gap of 2^31 or more reads as older.
    /// </summary>
    private static bool IsNewer(uint candidate, uint previous) => unchecked((int)(candidate - previous) > 0);

    /// <summary>
    /// Searches loaded Explosion objects outside any valid scene, which in Unity means assets, and
    /// instantiates the first name match at the event position; with no match, nothing is spawned.
    /// </summary>
    private void SpawnVisual(EnemyExplosionEvent state)
    {
        if (string.IsNullOrEmpty(state.PrefabName))
        {
            return;
        }
        var candidates = Resources.FindObjectsOfTypeAll<Explosion>();
        GameObject prefab = null;
        for (int index = 0; index < candidates.Length; index++)
        {
            var candidate = candidates[index];
            if (candidate == null || candidate.gameObject.scene.IsValid())
            {
                continue;
            }
            var name = NormalizePrefabName(candidate.gameObject.name);
            // Applies the same normalise-then-fit steps as Broadcast, compared ordinally, so only
            // an identical transformed name matches.
            if (string.Equals(FitIdentifier(name, EnemyExplosionCodec.MaximumPrefabNameBytes), state.PrefabName, StringComparison.Ordinal))
            {
                prefab = candidate.gameObject;
                break;
            }
        }
        if (prefab == null)
        {
            return;
        }
        var visual = UnityEngine.Object.Instantiate(prefab, state.Position, prefab.transform.rotation);
        visual.name = "Bloodlink Enemy Explosion " + state.Sequence;
        // Includes inactive children so that no nested Explosion in the copy can deal damage or
        // count as an enemy blast.
        foreach (var explosion in visual.GetComponentsInChildren<Explosion>(true))
        {
            explosion.harmless = true;
            explosion.enemy = false;
            explosion.damage = 0;
            explosion.playerDamageOverride = 0;
            // Takes the host's radius so the visual matches the size used for damage and push.
            explosion.maxSize = state.Radius;
        }
    }

    /// <summary>
    /// For example, "Big Explosion (Clone)" becomes "Big Explosion", while null or empty input
    /// gives an empty string.
    /// </summary>
    private static string NormalizePrefabName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }
        return name.EndsWith("(Clone)", StringComparison.Ordinal)
            ? name.Substring(0, name.Length - "(Clone)".Length).TrimEnd()
            : name;
    }

    /// <summary>
    /// Drops characters from the end until the UTF-8 byte count fits; for example, a 50-character
    /// ASCII name keeps its first 48 characters.
    /// </summary>
    private static string FitIdentifier(string value, int maximumUtf8Bytes)
    {
        value = value ?? string.Empty;
        if (Encoding.UTF8.GetByteCount(value) <= maximumUtf8Bytes)
        {
            return value;
        }
        for (int length = value.Length - 1; length > 0; length--)
        {
            string candidate = value.Substring(0, length);
            if (Encoding.UTF8.GetByteCount(candidate) <= maximumUtf8Bytes)
            {
                return candidate;
            }
        }
        return string.Empty;
    }
}
