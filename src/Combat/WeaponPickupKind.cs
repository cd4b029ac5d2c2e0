/*
 * Names the three weapon pickup kinds with byte codes 1 to 3.
 */
namespace ULTRAKILL.Bloodlink.Combat
{
    internal enum WeaponPickupKind : byte
    {
        Weapon = 1,
        Alternate = 2,
        Arm = 3
    }
}
