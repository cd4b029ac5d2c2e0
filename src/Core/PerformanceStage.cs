/*
 * Lists the tracked performance stages; Count follows the last stage.
 */
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Core
{
    internal enum PerformanceStage
    {
        /// <summary>
        /// Count equals 13, the number of stages before it, so it can size per-stage arrays.
        /// </summary>
        Transport, RemotePlayers, Enemies, Projectiles, Doors, WorldObjects, SceneObjects,
        Items, Mechanisms, Arenas, Replay, Hud, Voice, Count
    }
}
