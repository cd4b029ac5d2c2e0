/*
 * Byte-backed codes for the three kinds of weapon pickup, starting at 1.
 */
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Combat;

internal enum WeaponPickupKind : byte { Weapon = 1, Alternate = 2, Arm = 3 }
