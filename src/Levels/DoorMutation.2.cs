/*
 * Byte-backed door operations, including combined lock states and a snapshot.
 */
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels;

internal enum DoorMutation : byte { Open = 1, Close = 2, Lock = 3, Unlock = 4, LockOpen = 5, LockClose = 6, Snapshot = 7 }
