/*
 * Describes one rocket launch: its owner, weapon variation, visual kind, and the initial transform
 * and motion that RocketProjectileCodec serializes.
 */
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking;

/// <summary>
/// Cosmetic rocket projectile publication.
/// </summary>
public sealed class RocketProjectileEvent
{
    /// <summary>
    /// Stays 0 on decoded launch requests; relays fill it in from the payload.
    /// </summary>
    public uint OwnerPlayerId;
    public byte WeaponVariation;
    public byte VisualKind;
    public Vector3 Position;
    public Quaternion Rotation;
    public Vector3 Velocity;
    public Vector3 Gravity;
    public Vector3 AngularVelocity;
}
