/*
 * Allows a nail launch only when the player snapshot is alive, slot 3 is selected with the
 * launch's variation unlocked, the Nailgun name check passes, the launch starts within 6 units and
 * WeaponFireCodec accepts the aim at tolerance 155.
 */
namespace ULTRAKILL.Bloodlink.Networking
{
    public static class NailProjectilePolicy
    {
        public static bool IsAuthorizedLaunch(PlayerSnapshot player, NailProjectileEvent launch)
        {
            if (player == null || launch == null || (player.MovementFlags & PlayerMovementFlags.Dead) != 0 ||
                player.WeaponSlot != 3 || player.WeaponVariation != launch.WeaponVariation ||
                !WeaponInventoryPolicy.IsUnlocked(player.WeaponInventoryMask, 3, player.WeaponVariation) ||
                !DamageRequestPolicy.IsSelectedWeapon("Nailgun", player.WeaponName) ||
                !NailProjectileCodec.IsLaunchNearPlayer(launch, player.Position) ||
                !WeaponFireCodec.IsPlausibleAimRotation(launch.Rotation, player.ViewRotation, 155f))
            {
                return false;
            }
            return true;
        }
    }
}
