/*
 * Mutable record of one weapon firing by a player, with no behaviour of its own.
 */
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class WeaponFireEvent
    {
        public uint OwnerPlayerId;
        public byte WeaponSlot;
        public byte WeaponVariation;
        public byte FireKind;
        public bool WeaponAlternate;
        public Quaternion AimRotation;
    }
}
