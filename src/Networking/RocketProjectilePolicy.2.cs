/*
 * Decides whether a player's snapshot permits a claimed rocket launch, rejecting it on the first
 * failed condition.
 */
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking;

public static class RocketProjectilePolicy
{
    /// <summary>
    /// Requires a live player with bit 4 of MovementFlags clear. Slot 5 must be selected, holding
    /// the launch's variation unlocked and named "RocketLauncher". The launch must lie within 7
    /// units, with aim passing WeaponFireCodec at tolerance 155.
    /// </summary>
    public static bool IsAuthorizedLaunch(
        PlayerSnapshot player, RocketProjectileEvent launch)
    {
        if (player == null || launch == null
            || (player.MovementFlags & 4) != 0
            || player.WeaponSlot != 5
            || player.WeaponVariation != launch.WeaponVariation
            || !WeaponInventoryPolicy.IsUnlocked(
                player.WeaponInventoryMask, 5, player.WeaponVariation)
            || !DamageRequestPolicy.IsSelectedWeapon(
                "RocketLauncher", player.WeaponName)
            || !RocketProjectileCodec.IsLaunchNearPlayer(
                launch, player.Position)
            || !WeaponFireCodec.IsPlausibleAimRotation(
                launch.Rotation, player.ViewRotation, 155f))
        {
            return false;
        }
        return true;
    }
}
