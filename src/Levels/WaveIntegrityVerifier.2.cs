using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels;

/// <summary>
///     Waves are grounded scene definitions: each child contains exactly the enemy named by that definition.
///     This verifier lets the native wave activate and, separately, corrects a confirmed dead definition that
///     a native batch of simultaneous gibs shattered before its own death event could count it once.
/// </summary>
internal static class WaveIntegrityVerifier
{
    /// <summary>
    /// Caches the enemies of one wave in child order; InstanceIds stay usable after the enemy
    /// object is destroyed.
    /// </summary>
    private sealed class Observation
    {
        internal ActivateNextWave Wave;
        internal EnemyIdentifier[] Enemies;
        internal int[] InstanceIds;
    }

    private static readonly Dictionary<int, Observation> waves = new();
    /// <summary>
    /// Instance IDs rather than references, so a death still counts after its object is gone.
    /// </summary>
    private static readonly HashSet<int> confirmedDeaths = new();
    private static float nextScan;

    internal static void Reset()
    {
        waves.Clear();
        confirmedDeaths.Clear();
        nextScan = 0f;
    }

    internal static void RecordDeath(EnemyIdentifier enemy)
    {
        if (enemy != null)
        {
            confirmedDeaths.Add(enemy.GetInstanceID());
        }
    }

    internal static void Observe(ActivateNextWave wave)
    {
        // Each wave is observed once, before activation; an already tracked wave is never rebuilt.
        if (wave == null || wave.activated || wave.enemyCount <= 0 || waves.ContainsKey(wave.GetInstanceID()))
        {
            return;
        }

        // Some authored sequences use a non-wave child with the same wave component; enemyCount=0 means the child
        // is not a wave definition. A count mismatch is ambiguous and must never receive inferred deaths.
        if (wave.transform.childCount != wave.enemyCount)
        {
            return;
        }

        var enemies = new EnemyIdentifier[wave.enemyCount];
        var instanceIds = new int[wave.enemyCount];
        for (int index = 0; index < enemies.Length; index++)
        {
            var candidates = wave.transform.GetChild(index).GetComponentsInChildren<EnemyIdentifier>(true);
            // Each definition must contribute exactly one tracked identifier, so counting remains unambiguous.
            if (candidates.Length != 1)
            {
                // Any child with zero or several identifiers abandons the whole wave, leaving it
                // untracked.
                return;
            }

            var enemy = candidates[0];
            var code = enemy.GetComponent<global::Enemy>();
            // Bosses, uncounted kills and enemies that cannot die or die en masse would skew the
            // count, so such waves are never repaired.
            if (enemy.isBoss || enemy.dontCountAsKills || (code != null && (code.dontDie || code.isMassDieing)))
            {
                return;
            }

            enemies[index] = enemy;
            instanceIds[index] = enemy.GetInstanceID();
        }

        waves[wave.GetInstanceID()] = new Observation { Wave = wave, Enemies = enemies, InstanceIds = instanceIds };
    }

    internal static void Update(BloodlinkPlugin plugin)
    {
        // Only the host repairs counts, and only once scene sync is ready and no level exit is
        // underway.
        if (!plugin.IsHost || !plugin.IsConnected || !plugin.Network.SceneSnapshotSyncReady || LevelExitCoordinator.IsExiting || Time.unscaledTime < nextScan)
        {
            return;
        }

        // One scan per second avoids scanning every wave definition on every rendered frame.
        nextScan = Time.unscaledTime + 1f;
        foreach (var wave in Object.FindObjectsOfType<ActivateNextWave>())
        {
            Observe(wave);
        }

        var completed = new List<int>();
        foreach (var pair in waves)
        {
            var observation = pair.Value;
            if (observation.Wave == null || observation.Wave.activated)
            {
                // Activated or destroyed waves need no more repair and are removed after the loop,
                // not while enumerating.
                completed.Add(pair.Key);
                continue;
            }

            int confirmed = 0;
            for (int index = 0; index < observation.Enemies.Length; index++)
            {
                // Either source counts a slot once, so a slot that is both recorded and flagged
                // dead still adds 1.
                if (confirmedDeaths.Contains(observation.InstanceIds[index]) ||
                    (observation.Enemies[index] != null && observation.Enemies[index].dead))
                {
                    confirmed++;
                }
            }

            // Repair only an authored undercount. Extra unrelated deaths near a wave marker must never activate it.
            if (confirmed > observation.Wave.deadEnemies)
            {
                observation.Wave.deadEnemies = confirmed;
                plugin.LogLevelTransition(
                    "Repaired wave death count from confirmed host deaths: " +
                    confirmed + "/" + observation.Wave.enemyCount);
            }
        }

        foreach (int instanceId in completed)
        {
            waves.Remove(instanceId);
        }
    }
}
