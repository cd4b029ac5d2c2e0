/*
 * Watches combat rooms on the host and unlocks their gates once every enemy tied to them is
 * confirmed dead and nothing is still spawning. Door locks, forced closes and arena activations
 * feed ObserveLock and ObserveArena; these come from the Harmony patches at the end and from a
 * periodic scene scan in Update. Those two methods group doors into an Encounter and walk the
 * scene outward from its roots to collect enemies, wave controllers and further doors. Update
 * checks each encounter every half second and drops any that has no shut door left. Once an
 * encounter has stayed finished for three seconds, Update releases its doors and broadcasts each
 * one. All state lives in static collections that Reset clears.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Levels
{
    /// <summary>
    /// Recovers an optional prompt door after its confirmed wave has finished. This is deliberately
    /// outside the combat path: statues, checkpoint compositing, and AFK remaps cannot veto it.
    /// </summary>
    internal static class ArenaIntegrityMonitor
    {
        /// <summary>
        /// Keeps the enemy reference together with the instance id captured when it was added, so
        /// Dead can still ask the verifier about it after the Unity object is destroyed and the
        /// reference compares equal to null.
        /// </summary>
        sealed class Member { internal EnemyIdentifier Enemy; internal int Id; }
        /// <summary>
        /// One group of doors plus everything found by walking from its roots. The sets double as
        /// visited markers: AddRoot only expands a root, arena or wave the first time it is added.
        /// Retired marks an encounter folded into another by AddDoors, and Update removes it on its
        /// next pass.
        /// </summary>
        sealed class Encounter { internal bool Retired;
            /// <summary>
            /// RetryAfter and NextMemberScan are unscaled-time deadlines; InvalidGraph, once set,
            /// keeps the encounter from ever counting as complete.
            /// </summary>
            internal float RetryAfter, NextMemberScan; internal bool InvalidGraph;
            internal readonly HashSet<Door> Doors = new HashSet<Door>();
            /// <summary>
            /// Holds doors shut through a forced or combat Close, and doors unlocked by the repair
            /// itself; such a door counts as still shut while it is not open, even when it is no
            /// longer locked.
            /// </summary>
            internal readonly HashSet<Door> ForcedClosed = new HashSet<Door>();
            internal readonly Dictionary<int, Member> Members = new Dictionary<int, Member>();
            internal readonly HashSet<GameObject> Roots = new HashSet<GameObject>();
            internal readonly HashSet<ActivateNextWave> Waves = new HashSet<ActivateNextWave>();
            internal readonly HashSet<ActivateNextWaveHP> HealthWaves = new HashSet<ActivateNextWaveHP>();
            internal readonly HashSet<ActivateArena> Arenas = new HashSet<ActivateArena>();
            internal readonly HashSet<GoreZone> Zones = new HashSet<GoreZone>();
            /// <summary>
            /// Scaled-time marks, -1 when unset: EmptySince is when all members were first seen
            /// dead with nothing pending, and NativeOutroSince is when a Prime outro was first
            /// seen.
            /// </summary>
            internal float EmptySince = -1f; internal float NativeOutroSince = -1f; }
        static readonly List<Encounter> encounters = new List<Encounter>();
        /// <summary>
        /// Reverse index from each door to the encounter that currently holds it; AddDoors
        /// re-points it on merges, and Remove deletes only the entries that still point at the
        /// removed encounter.
        /// </summary>
        static readonly Dictionary<Door, Encounter> owners = new Dictionary<Door, Encounter>();
        /// <summary>
        /// nextTick and nextDiscovery are unscaled-time deadlines for the half-second check and the
        /// five-second scene scan; repairs counts releases for Diagnostics.
        /// </summary>
        static float nextTick, nextDiscovery; static int repairs;
        internal static string Diagnostics
        { get { return "arena-watch: groups=" + encounters.Count + ", repairs=" + repairs; } }
        static Core.BloodlinkPlugin Plugin { get { return Core.BloodlinkPlugin.Instance; } }
        /// <summary>
        /// The observers and Update all return early unless this client is connected and hosting,
        /// so only the host builds encounters and unlocks doors.
        /// </summary>
        static bool Host { get { return Plugin != null && Plugin.IsConnected && Plugin.IsHost; } }
        internal static void Reset()
        { encounters.Clear(); owners.Clear(); nextTick = nextDiscovery = 0f; repairs = 0; }
        /// <summary>
        /// Rejects null or destroyed components and any that live in a scene other than the active
        /// one.
        /// </summary>
        static bool InScene(Component c)
        { return c != null && c.gameObject.scene == SceneManager.GetActiveScene(); }
        /// <summary>
        /// Reuses the encounter that owns the first already-owned door in the array, otherwise
        /// creates a new one. TryGetValue leaves e null on each miss, so only a hit survives the
        /// loop. AddDoors then claims the rest of the doors, merging in any other encounter that
        /// held them.
        /// </summary>
        static Encounter ForDoors(Door[] doors)
        {
            Encounter e = null;
            if (doors != null) foreach (var d in doors) if (d != null && owners.TryGetValue(d, out e)) break;
            if (e == null) { e = new Encounter(); encounters.Add(e); }
            AddDoors(e, doors); return e;
        }
        /// <summary>
        /// Skips arenas flagged forEnemy. The arena's doors pick or create the encounter, and each
        /// enemy object it lists becomes a root.
        /// </summary>
        internal static void ObserveArena(ActivateArena arena)
        {
            if (!Host || !InScene(arena) || arena.forEnemy) return;
            var e = ForDoors(arena.doors); e.Arenas.Add(arena);
            var zone = arena.GetComponentInParent<GoreZone>(); if (zone != null) e.Zones.Add(zone);
            if (arena.enemies != null) foreach (var enemy in arena.enemies) AddRoot(e, enemy);
        }
        internal static void ObserveLock(Door door, bool forced = false)
        {
            // Non-forced calls only care about locked doors; a forced close is recorded even for
            // an unlocked door.
            if (!Host || !InScene(door) || (!door.locked && !forced)) return;
            Encounter known;
            // A door already in an encounter only needs its forced state noted, because its graph
            // was built when it was first claimed.
            if (owners.TryGetValue(door, out known)) { if (forced) known.ForcedClosed.Add(door); return; }
            var zone = door.GetComponentInParent<GoreZone>();
            // Doors outside a GoreZone are ignored, and so are doors with entries in locks.
            if (zone == null || door.locks.Count > 0) return;
            // A native locked-open door is either a room preseal or an unobservable boss engine.
            // Only a door already used by its room's combat control is eligible for watchdog repair.
            if (!HasCombatController(door)) return;
            var enemies = zone.GetComponentsInChildren<EnemyIdentifier>();
            bool combat = false;
            // Only an enemy whose nearest GoreZone is this zone counts, so living enemies in
            // nested zones do not start an encounter here.
            foreach (var enemy in enemies)
                if (enemy != null && !enemy.dead && enemy.GetComponentInParent<GoreZone>() == zone) { combat = true; break; }
            if (!combat) return;
            var e = ForDoors(new[] { door }); e.Zones.Add(zone);
            if (forced) e.ForcedClosed.Add(door);
            // The whole zone becomes the root, so every enemy under it is tracked.
            AddRoot(e, zone.gameObject);
        }
        static bool HasCombatController(Door door)
        {
            var controllers = door.docons;
            if (controllers == null) return false;
            foreach (var controller in controllers) if (controller != null && controller.enemyIn) return true;
            return false;
        }
        /// <summary>
        /// Depth-first walk that adds a root once and records every EnemyIdentifier under it,
        /// inactive ones included. It then follows what those enemies' deaths activate, plus arenas
        /// and wave controllers below or above the root and whatever they list. Each root, arena
        /// and wave enters a set before it is expanded, so cycles end. Passing 2048 roots marks the
        /// graph invalid and stops expansion, which blocks release for this encounter.
        /// </summary>
        static void AddRoot(Encounter e, GameObject root)
        {
            if (root == null || root.scene != SceneManager.GetActiveScene() || !e.Roots.Add(root)) return;
            if (e.Roots.Count > 2048) { e.InvalidGraph = true; return; }
            var enemies = root.GetComponentsInChildren<EnemyIdentifier>(true);
            for (int i = 0; i < enemies.Length; i++) { var enemy = enemies[i];
                if (InScene(enemy)) { int id = enemy.GetInstanceID();
                if (!e.Members.ContainsKey(id)) { e.Members.Add(id, new Member { Enemy = enemy, Id = id });
                    AddRoots(e, enemy.activateOnDeath);
                    // Persistent onDeath listeners are followed only for GameObject.SetActive,
                    // ActivateArena.Activate and ObjectActivator.Activate; other listeners are not
                    // traced.
                    if (enemy.onDeath != null) for (int c = 0; c < enemy.onDeath.GetPersistentEventCount(); c++) {
                        var target = enemy.onDeath.GetPersistentTarget(c);
                        string method = enemy.onDeath.GetPersistentMethodName(c);
                        var gameObject = target as GameObject;
                        if (gameObject != null && method == "SetActive") { AddRoot(e, gameObject); continue; }
                        var arena = target as ActivateArena;
                        if (arena != null && method == "Activate") { AddRoot(e, arena.gameObject); continue; }
                        var activator = target as ObjectActivator;
                        if (activator != null && method == "Activate") AddRoots(e, activator.events.toActivateObjects);
                    }
                } } }
            var arenas = root.GetComponentsInChildren<ActivateArena>(true);
            for (int i = 0; i < arenas.Length; i++) { var arena = arenas[i];
                // AddDoors here can merge another encounter into e when a door is shared.
                if (!arena.forEnemy && e.Arenas.Add(arena)) { AddDoors(e, arena.doors); AddRoots(e, arena.enemies); } }
            var waves = root.GetComponentsInChildren<ActivateNextWave>(true);
            for (int i = 0; i < waves.Length; i++) { var wave = waves[i];
                if (e.Waves.Add(wave)) { AddDoors(e, wave.doors); AddRoots(e, wave.nextEnemies); AddRoots(e, wave.toActivate); } }
            var healthWaves = root.GetComponentsInChildren<ActivateNextWaveHP>(true);
            for (int i = 0; i < healthWaves.Length; i++) { var wave = healthWaves[i];
                if (e.HealthWaves.Add(wave)) {
                    // The enemy whose health triggers this wave is tracked too.
                    if (wave.target != null) AddRoot(e, wave.target.gameObject);
                    AddDoors(e, wave.doors); AddRoots(e, wave.nextEnemies); AddRoots(e, wave.toActivate); } }
            // Include parent wave controllers so their whole activation chain is tracked.
            foreach (var wave in root.GetComponentsInParent<ActivateNextWave>(true)) AddRoot(e, wave.gameObject);
            foreach (var wave in root.GetComponentsInParent<ActivateNextWaveHP>(true)) AddRoot(e, wave.gameObject);
        }
        static void AddRoots(Encounter e, GameObject[] roots)
        {
            if (roots == null) return;
            for (int i = 0; i < roots.Length; i++) AddRoot(e, roots[i]);
        }
        static void AddDoors(Encounter e, Door[] doors)
        {
            if (doors == null) return;
            foreach (var door in doors) if (InScene(door)) {
                Encounter old;
                // A selected/orphan encounter can consume doors discovered by its containing zone.
                // Treat that overlap as one encounter; otherwise either confirmation could unlock
                // a sibling door after the sibling's activation chain already finished.
                if (owners.TryGetValue(door, out old) && old != e && !old.Retired) {
                    old.Retired = true;
                    e.Doors.UnionWith(old.Doors); e.ForcedClosed.UnionWith(old.ForcedClosed);
                    foreach (var item in old.Members) if (!e.Members.ContainsKey(item.Key)) e.Members.Add(item.Key, item.Value);
                    e.Roots.UnionWith(old.Roots); e.Waves.UnionWith(old.Waves);
                    e.HealthWaves.UnionWith(old.HealthWaves); e.Arenas.UnionWith(old.Arenas); e.Zones.UnionWith(old.Zones);
                    e.InvalidGraph |= old.InvalidGraph; e.EmptySince = -1f;
                    foreach (var owned in old.Doors) if (owned != null) owners[owned] = e;
                }
                e.Doors.Add(door); owners[door] = e; }
        }
        /// <summary>
        /// A verifier-confirmed id counts first, which covers enemies whose objects are already
        /// destroyed; a destroyed enemy without that confirmation counts as alive and holds the
        /// gate. A second-encounter V2 also counts as dead when its V2 component reports dead.
        /// </summary>
        static bool Dead(Member m)
        {
            if (WaveIntegrityVerifier.IsConfirmedDead(m.Id)) return true;
            var e = m.Enemy; if (e == null) return false;
            if (e.dead) return true;
            var v2 = e.GetComponent<V2>();
            return v2 != null && v2.secondEncounter && v2.dead;
        }
        // A native terminal guard is gate authority, not cosmetic body persistence: the boss
        // versions of MinosPrime and SisyphusPrime remain ordinary for a while after death.
        internal static bool HasPrimeOutro(EnemyIdentifier enemy)
        {
            // True only for a dead, still active, boss-version MinosPrime or SisyphusPrime whose
            // component is not activated; every other enemy returns false.
            if (enemy == null || !enemy.dead || !enemy.gameObject.activeInHierarchy) return false;
            if (enemy.enemyType == EnemyType.MinosPrime)
            { var minos = enemy.GetComponent<MinosPrime>();
              return minos != null && minos.bossVersion && !minos.activated; }
            if (enemy.enemyType == EnemyType.SisyphusPrime)
            { var sisyphus = enemy.GetComponent<SisyphusPrime>();
              return sisyphus != null && sisyphus.bossVersion && !sisyphus.activated; }
            return false;
        }
        /// <summary>
        /// Reports that the encounter can't be released yet. A Prime outro blocks for up to 30 s of
        /// scaled time from first sight: seen at Time.time 100, it blocks until 130, then stops
        /// blocking even if it is still showing. Otherwise, release is held by an arena with
        /// SpawnEnemy queued, or by a wave controller that is not yet activated or has SpawnEnemy
        /// or EndWaves queued.
        /// </summary>
        static bool Pending(Encounter e)
        {
            bool oldNativeOutro = false;
            foreach (var member in e.Members.Values) if (HasPrimeOutro(member.Enemy)) { oldNativeOutro = true; break; }
            // Clearing the mark here restarts the 30 s window if a later outro appears.
            if (!oldNativeOutro) e.NativeOutroSince = -1f;
            else {
                if (e.NativeOutroSince < 0f) e.NativeOutroSince = Time.time;
                if (ArenaGatePolicy.AwaitNativeOutro(true, Time.time - e.NativeOutroSince)) return true;
            }
            foreach (var a in e.Arenas) if (a != null && a.IsInvoking("SpawnEnemy")) return true;
            foreach (var w in e.Waves) if (w != null && (!w.activated || w.IsInvoking("SpawnEnemy") || w.IsInvoking("EndWaves"))) return true;
            foreach (var w in e.HealthWaves) if (w != null && (!w.activated || w.IsInvoking("SpawnEnemy") || w.IsInvoking("EndWaves"))) return true;
            return false;
        }
        internal static void Update()
        {
            // Skips when no other player is present, before scene sync, during loads or exits,
            // while paused, and between half-second ticks.
            if (!Host || Plugin.Network.Players.Count <= 1 || !Plugin.Network.SceneSnapshotSyncReady
                || SceneLoadPatch.BlocksSharedWorldSimulation
                || LevelExitCoordinator.IsExiting || !string.IsNullOrEmpty(SceneHelper.PendingScene) || Time.timeScale <= 0f
                || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + .5f;
            // Every five seconds the scene is rescanned, so locked doors and activated arenas are
            // picked up even without a patch call.
            if (Time.unscaledTime >= nextDiscovery)
            { nextDiscovery = Time.unscaledTime + 5f;
                var arenas = Core.SceneQuery.FindInActiveScene<ActivateArena>();
                foreach (var arena in arenas) if (arena != null && arena.activated) {
                    // An activated arena with no doors, or with a door still locked or forced
                    // shut, goes to ObserveArena; one whose doors are all open is left alone.
                    bool invalidOrphan = arena.doors == null || arena.doors.Length == 0;
                    if (arena.doors != null) foreach (var door in arena.doors)
                        if (door != null) { Encounter owner;
                            if (door.locked || (owners.TryGetValue(door, out owner) && owner.ForcedClosed.Contains(door) && !door.open)) { invalidOrphan = true; break; } }
                    if (invalidOrphan) ObserveArena(arena); }
                var doors = Core.SceneQuery.FindInActiveScene<Door>();
                foreach (var door in doors) if (door.locked) ObserveLock(door); }
            // Iterates backwards because Remove deletes by index inside the loop.
            for (int i = encounters.Count - 1; i >= 0; i--) { var e = encounters[i];
                if (e.Retired) { Remove(i); continue; }
                bool active = false;
                // An encounter with no shut door left in the active scene has nothing to release
                // and is dropped.
                foreach (var d in e.Doors) if (InScene(d) && (d.locked || (e.ForcedClosed.Contains(d) && !d.open))) { active = true; break; }
                if (!active) { Remove(i); continue; }
                // Every two seconds, enemies now present in the tracked zones are added as
                // members, so late spawns keep the gate closed until they die.
                if (Time.unscaledTime >= e.NextMemberScan)
                { e.NextMemberScan = Time.unscaledTime + 2f;
                  // Iterates over a copy because a merge inside AddRoot can add zones to this set.
                  foreach (var zone in new List<GoreZone>(e.Zones)) if (zone != null)
                    foreach (var enemy in zone.GetComponentsInChildren<EnemyIdentifier>()) if (enemy != null
                      && enemy.GetComponentInParent<GoreZone>() == zone) AddRoot(e, enemy.gameObject);
                }
                // An encounter with no members, or with an invalid graph, never completes.
                bool complete = !e.InvalidGraph && e.Members.Count > 0;
                foreach (var m in e.Members.Values) if (!Dead(m)) { complete = false; break; }
                // Any living member or pending spawn resets the settle timer.
                if (!complete || Pending(e)) { e.EmptySince = -1f; continue; }
                // The first finished pass only starts the settle timer; release happens on a later
                // tick.
                if (e.EmptySince < 0f) { e.EmptySince = Time.time; continue; }
                // Needs 3 s of scaled time spent finished: if first finished at 50.0, release
                // comes no earlier than the first tick at or after 53.0, and never before a failed
                // attempt's retry time.
                if (Time.time - e.EmptySince < 3f || Time.unscaledTime < e.RetryAfter) continue;
                int released = 0; bool retryLater = false;
                foreach (var d in e.Doors) if (InScene(d) && (d.locked || (e.ForcedClosed.Contains(d) && !d.open))) {
                    try {
                        // Apply the same incremental latch used by KeyItem/user remaps. Never clear
                        // native locks earlier in the list merely because one has since emptied.
                        if (ArenaGatePolicy.SkullLockPending(d.locks.Count, d.openLocks)) continue;
                        // Marking the door forced-closed before Unlock keeps it counted as shut by
                        // the checks above until it actually opens, so a retry can still find it.
                        e.ForcedClosed.Add(d);
                        d.Unlock();
                        // Arena gates are prompt doors. Prove room visibility and relay only after
                        // the door object is actually released; transient proof/save races keep retry.
                        RoomStreaming.OpenForPlayer(d, Plugin.Network.LocalPlayerId, true, true);
                        Plugin.BroadcastDoorMutation(d, DoorMutation.Unlock, false, false, false);
                        released++;
                    } catch (Exception ex) { retryLater = true; Plugin.LogLevelTransition("Arena gate repair will retry: " + d.name + ": " + ex.Message); }
                }
                // A failure on any door keeps the whole encounter and tries again after 5 s of
                // unscaled time; doors already unlocked but not yet open stay in the loop through
                // ForcedClosed.
                if (retryLater) { e.RetryAfter = Time.unscaledTime + 5f; continue; }
                repairs++; Plugin.NotifyArenaReleased(released);
                Plugin.LogLevelTransition("Arena watchdog repaired " + released + " gates after " + e.Members.Count + " confirmed deaths.");
                Remove(i);
            }
        }
        /// <summary>
        /// Drops the encounter and only the owner entries that still point at it.
        /// </summary>
        static void Remove(int index)
        {
            var e = encounters[index]; foreach (var d in e.Doors) { Encounter owner; if (d != null && owners.TryGetValue(d, out owner) && owner == e) owners.Remove(d); }
            encounters.RemoveAt(index);
        }
    }

    /// <summary>
    /// Prefix, so the arena is observed before its own Activate runs.
    /// </summary>
    [HarmonyPatch(typeof(ActivateArena), "Activate")]
    static class ArenaWatchActivationPatch { static void Prefix(ActivateArena __instance) { ArenaIntegrityMonitor.ObserveArena(__instance); } }

    /// <summary>
    /// After any Door.Close, a forced close, or a close on a door whose controller reports an enemy
    /// inside, is recorded as a forced closure.
    /// </summary>
    [HarmonyPatch(typeof(Door), "Close")]
    static class ArenaWatchForcedClosePatch { static void Postfix(Door __instance, bool force)
    {
        bool combat = force;
        if (!combat && __instance.docons != null)
            foreach (var controller in __instance.docons) if (controller != null && controller.enemyIn) { combat = true; break; }
        if (combat) ArenaIntegrityMonitor.ObserveLock(__instance, true);
    } }

    /// <summary>
    /// Every lock is reported; ObserveLock does the filtering.
    /// </summary>
    [HarmonyPatch(typeof(Door), "Lock")]
    static class ArenaWatchLockPatch { static void Postfix(Door __instance) { ArenaIntegrityMonitor.ObserveLock(__instance); } }
}
