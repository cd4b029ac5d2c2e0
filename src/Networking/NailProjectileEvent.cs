/*
 * Plain field bag for one nail projectile: the owning player, weapon variation, visual kind, and
 * its pose and motion vectors.
 */
using UnityEngine;
namespace ULTRAKILL.Bloodlink.Networking;
public sealed class NailProjectileEvent
{
 public uint OwnerPlayerId;
 public byte WeaponVariation;
 public byte VisualKind;
 public Vector3 Position;
 public Quaternion Rotation;
 public Vector3 Velocity;
 public Vector3 Gravity;
 public Vector3 AngularVelocity;
}
