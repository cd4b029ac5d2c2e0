/*
 * On the host, repairs ActivateNextWave death counters that lag behind deaths the host has itself
 * confirmed. Observe snapshots each unactivated wave's counted enemies and death markers, keyed by
 * the wave's instance id. RecordDeath collects enemy instance ids. Update runs at most once per
 * unscaled second: it recounts each wave's deaths from both sources and only ever raises
 * deadEnemies. Reset clears all of this state together with ArenaIntegrityMonitor's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ULTRAKILL.Bloodlink.Core;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels;

internal static class WaveIntegrityVerifier
{
    /// <summary>
    /// Snapshot of one wave. Enemies and InstanceIds are parallel arrays, so an id can still be
    /// matched against confirmedDeaths after its enemy object is destroyed. NativeOutroSince is -1
    /// while no outro is seen; otherwise it holds the Time.time of the first scan that saw one.
    /// </summary>
    private sealed class Observation
    {
        internal ActivateNextWave Wave;
        internal EnemyIdentifier[] Enemies;
        internal int[] InstanceIds;
        internal DeathMarker[] Markers;
        internal float NativeOutroSince = -1f;
    }

    private static readonly Dictionary<int, Observation> waves = new();
    /// <summary>
    /// Instance ids of enemies whose death the host recorded. They are looked up by id, so they
    /// still count even when the enemy object is gone.
    /// </summary>
    private static readonly HashSet<int> confirmedDeaths = new();
    private static float nextScan;

    internal static bool IsConfirmedDead(int id) => confirmedDeaths.Contains(id);

    internal static void Reset()
    {
        waves.Clear();
        confirmedDeaths.Clear();
        nextScan = 0f;
        ArenaIntegrityMonitor.Reset();
    }

    internal static void RecordDeath(EnemyIdentifier enemy) { if (enemy != null) confirmedDeaths.Add(enemy.GetInstanceID()); }

    internal static void Observe(ActivateNextWave wave)
    {
        // Skips waves that have already advanced, count no enemies, or are already observed, so
        // the first snapshot is kept.
        if (wave == null || wave.activated || wave.enemyCount <= 0 || waves.ContainsKey(wave.GetInstanceID())) return;
        var enemies = new List<EnemyIdentifier>(Math.Max(1, wave.enemyCount));
        var ids = new List<int>(Math.Max(1, wave.enemyCount));
        var markers = new List<DeathMarker>();
        // Only direct children are scanned. A child with no EnemyIdentifier anywhere beneath it
        // may instead contribute a DeathMarker.
        for (int i = 0; i < wave.transform.childCount; i++)
        {
            var enemyRoots = wave.transform.GetChild(i).GetComponentsInChildren<EnemyIdentifier>(true);
            if (enemyRoots.Length == 0)
            {
                var marker = wave.transform.GetChild(i).GetComponent<DeathMarker>();
                // The marker counts only if its nearest ActivateNextWave ancestor is this wave.
                if (marker != null && marker.GetComponentInParent<ActivateNextWave>()?.transform == wave.transform) markers.Add(marker);
                continue;
            }
            foreach (var enemy in enemyRoots)
            {
                // An enemy whose nearest wave is a nested one belongs to that wave. Enemies
                // flagged dontCountAsKills and duplicate ids are skipped too.
                if (enemy == null || enemy.GetComponentInParent<ActivateNextWave>() == null ||
                    enemy.GetComponentInParent<ActivateNextWave>().transform != wave.transform ||
                    enemy.dontCountAsKills || ids.Contains(enemy.GetInstanceID())) continue;
                enemies.Add(enemy);
                ids.Add(enemy.GetInstanceID());
            }
        }
        // Waves with nothing to count are not stored, so Observe is simply retried on the next
        // scan.
        if (enemies.Count > 0 || markers.Count > 0) waves[wave.GetInstanceID()] = new Observation { Wave = wave, Enemies = enemies.ToArray(), InstanceIds = ids.ToArray(), Markers = markers.ToArray() };
    }

    internal static void Update(BloodlinkPlugin plugin)
    {
        // Runs only on a host with at least one other player, after scene sync and outside a level
        // exit.
        if (!plugin.IsHost || !plugin.IsConnected || !plugin.Network.SceneSnapshotSyncReady ||
            plugin.Network.Players.Count <= 1 || LevelExitCoordinator.IsExiting ||
            Time.unscaledTime < nextScan) return;
        // Throttled with unscaled time, so the scan continues even while timeScale is zero.
        nextScan = Time.unscaledTime + 1f;
        foreach (var wave in SceneQuery.Find<ActivateNextWave>()) Observe(wave);
        var stale = new List<int>();
        foreach (var pair in waves)
        {
            var obs = pair.Value;
            // Stale keys are removed after the loop because the dictionary cannot change while it
            // is being enumerated.
            if (obs.Wave == null || obs.Wave.activated) { stale.Add(pair.Key); continue; }
            bool outro = false;
            foreach (var enemy in obs.Enemies) if (ArenaIntegrityMonitor.HasPrimeOutro(enemy)) { outro = true; break; }
            if (!outro) obs.NativeOutroSince = -1f;
            else
            {
                // While any enemy plays its prime outro, the repair is deferred for as long as
                // ArenaGatePolicy asks. The wait is measured from the first scan that saw the
                // outro.
                if (obs.NativeOutroSince < 0f) obs.NativeOutroSince = Time.time;
                if (ArenaGatePolicy.AwaitNativeOutro(true, Time.time - obs.NativeOutroSince)) continue;
            }
            int dead = 0;
            for (int i = 0; i < obs.Enemies.Length; i++)
                if (confirmedDeaths.Contains(obs.InstanceIds[i]) || (obs.Enemies[i] != null && obs.Enemies[i].dead)) dead++;
            foreach (var marker in obs.Markers) if (marker != null && marker.activated) dead++;
            // Clamped so the counter never exceeds enemyCount. For example, 5 deaths plus 1
            // activated marker on a wave of 5 writes 5.
            dead = Mathf.Min(dead, obs.Wave.enemyCount);
            // Only increases, so a lower recount never undoes kills the game has already counted.
            if (dead > obs.Wave.deadEnemies)
            {
                obs.Wave.deadEnemies = dead;
                plugin.LogLevelTransition("Repaired wave death count from confirmed host deaths: " + dead + "/" + obs.Wave.enemyCount);
            }
        }
        foreach (int id in stale) waves.Remove(id);
    }
}
