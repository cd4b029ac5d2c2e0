/*
 * Decides whether a player may launch a rocket, using their latest snapshot.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    // A rocket is sent once at launch; each peer simulates the projectile from the advertised state.
    public sealed class RocketProjectileEvent { public uint OwnerPlayerId; public byte WeaponVariation; public byte VisualKind; public Vector3 Position,Velocity,Gravity,AngularVelocity; public Quaternion Rotation; }
    public static class RocketProjectilePolicy {
        /// <summary>
        /// The launch passes only if the player is alive and holds slot 5 with the same variation
        /// as the launch, that variation is unlocked and RocketLauncher is selected. The launch
        /// must also start within the default 7 units of the player, and its rotation must pass
        /// WeaponFireCodec's aim check against the view rotation with 155.
        /// </summary>
        public static bool IsAuthorizedLaunch(PlayerSnapshot player,RocketProjectileEvent launch){if(player==null||launch==null||(player.MovementFlags&PlayerMovementFlags.Dead)!=0||player.WeaponSlot!=5||player.WeaponVariation!=launch.WeaponVariation||!WeaponInventoryPolicy.IsUnlocked(player.WeaponInventoryMask,5,player.WeaponVariation)||!DamageRequestPolicy.IsSelectedWeapon("RocketLauncher",player.WeaponName)||!RocketProjectileCodec.IsLaunchNearPlayer(launch,player.Position)||!WeaponFireCodec.IsPlausibleAimRotation(launch.Rotation,player.ViewRotation,155f))return false;return true;}
    }
}
