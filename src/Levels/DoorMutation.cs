/*
 * Byte codes for door actions, from Open (1) through Snapshot (7); default(DoorMutation) is 0,
 * which names no action.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using UnityEngine;

[assembly: IgnoresAccessChecksTo("Assembly-CSharp")]

namespace ULTRAKILL.Bloodlink.Levels
{
    internal enum DoorMutation : byte
    {
        Open = 1, Close = 2, Lock = 3, Unlock = 4, LockOpen = 5, LockClose = 6, Snapshot = 7
    }
}
