/*
 * On the host, tracks enemy melee swings between the Harmony-patched DamageStart and DamageStop
 * calls. Each Update tests them against remote players' latency-extrapolated positions and lowers
 * health through the network service for hits the ledger accepts. Attacks and ledger entries share
 * the swing's instance id as key, so Begin must run before hits can count. Swings that stop
 * damaging, deactivate or whose enemy dies are removed after the loop. Reset clears all of this
 * state, and ForgetPlayer drops only one player's ledger entries.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Enemies;

internal static class EnemyMeleeSync
{
    private sealed class Attack { public SwingCheck2 Swing; public Vector3 PreviousPosition; }
    private static readonly Dictionary<int, Attack> attacks = new();
    private static readonly EnemyMeleeHitLedger hits = new();
    private static readonly List<int> expired = new();
    private static int acceptedHits;
    internal static string Diagnostics => "melee: active=" + attacks.Count + ", hits=" + acceptedHits;

    internal static void Begin(SwingCheck2 swing)
    {
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsHost || !plugin.IsConnected || swing == null) return;
        // Restarting the same swing replaces its entry and gives it a fresh hit set, so earlier
        // hits do not block the new attack.
        attacks[swing.GetInstanceID()] = new Attack { Swing = swing, PreviousPosition = swing.transform.position };
        hits.BeginAttack(swing.GetInstanceID());
    }
    internal static void End(SwingCheck2 swing)
    {
        if (swing == null) return;
        attacks.Remove(swing.GetInstanceID());
        hits.EndAttack(swing.GetInstanceID());
    }
    internal static void Reset() { attacks.Clear(); hits.Reset(); expired.Clear(); acceptedHits = 0; }
    internal static void ForgetPlayer(uint playerId) { hits.ForgetPlayer(playerId); }

    internal static void Update(NetworkService network)
    {
        if (network == null || !network.IsHost || !network.IsConnected ||
            !network.SceneSnapshotSyncReady || Time.timeScale <= 0F) return;
        // Ended swings are gathered and removed after enumeration, because removing from a
        // dictionary while iterating it throws.
        expired.Clear();
        var now = Time.unscaledTime;
        foreach (var pair in attacks)
        {
            var attack = pair.Value;
            var swing = attack.Swing;
            if (swing == null || !swing.damaging || !swing.gameObject.activeInHierarchy ||
                swing.eid == null || swing.eid.dead) { expired.Add(pair.Key); continue; }
            if (!swing.enabled || swing.damage <= 0) continue;
            var delta = swing.transform.position - attack.PreviousPosition;
            // The swept segment is used only with interpolation on and a move under 5 units (25
            // squared). Larger jumps test just the current collider position.
            var travel = swing.interpolateBetweenFrames && delta.sqrMagnitude < 25F ? delta : Vector3.zero;
            foreach (var player in network.Players.Values)
            {
                // Skips the local player, players at zero health, players with flag bit 1 or 4 set
                // (mask 5), and players with no snapshot in the last 0.5 s.
                if (player == null || player.PlayerId == network.LocalPlayerId || player.Health == 0 ||
                    (player.MovementFlags & 5) != 0 || !network.HasFreshPlayerSnapshot(player.PlayerId, 0.5F)) continue;
                if (swing.ignoreSlidingPlayer && (player.MovementFlags & 2) != 0) continue;
                // Extrapolates along velocity by one-way latency capped at 0.1 s, with the offset
                // capped at 2 units. At velocity 30 and 0.08 s the offset is 2.4, clamped to 2.
                var estimatedPlayer = player.Position + Vector3.ClampMagnitude(
                    player.Velocity * Mathf.Min(network.EstimateOneWayLatencySeconds(player.PlayerId), 0.1F), 2F);
                var touched = TouchesPlayer(swing.col, estimatedPlayer, travel);
                if (!touched && swing.additionalColliders != null)
                {
                    foreach (var extraCollider in swing.additionalColliders)
                        if (TouchesPlayer(extraCollider, estimatedPlayer, travel)) { touched = true; break; }
                }
                if (!touched) continue;
                // A line is cast from the enemy's horizontal position at target height to 0.9
                // above the player. Any environment hit blocks the damage.
                if (swing.useRaycastCheck)
                {
                    var target = estimatedPlayer + Vector3.up * 0.9F;
                    if (Physics.Linecast(new Vector3(swing.eid.transform.position.x, target.y, swing.eid.transform.position.z), target,
                        LayerMask.GetMask("Environment", "Outdoors", "EnvironmentBaked", "OutdoorsBaked"), QueryTriggerInteraction.Ignore)) continue;
                }
                // Damage is scaled, rounded and clamped to 1..200. For example, 30 × 1.5 gives 45.
                var damage = Mathf.Clamp(Mathf.RoundToInt(swing.damage * swing.eid.totalDamageModifier), 1, 200);
                // The ledger refuses repeat hits in this attack unless repeats are allowed. It
                // also refuses hits inside the player's hurt window, which is 0.8 s for damage of
                // 50 or more and 0.5 s otherwise.
                if (!hits.TryAccept(pair.Key, player.PlayerId, now, damage, swing.canHitPlayerMultipleTimes)) continue;
                acceptedHits++;
                // Health is floored at zero, so 40 − 45 gives 0 and marks the player dead.
                var updatedHealth = (ushort)Mathf.Max(0, player.Health - damage);
                network.SetAuthoritativePlayerVitals(player.PlayerId, updatedHealth, updatedHealth == 0);
            }
            attack.PreviousPosition = swing.transform.position;
        }
        foreach (var id in expired) { attacks.Remove(id); hits.EndAttack(id); }
    }

    private static bool TouchesPlayer(Collider collider, Vector3 position, Vector3 travel)
    {
        if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) return false;
        // Match the swing's causal path: where the volume was, where it is, and the segment between.
        for (var sample = 0; sample < 3; sample++)
        {
            // Samples three heights, 0.25, 0.9 and 1.55 above the player. Each sample is measured
            // against the segment from the collider's closest point back along travel. With zero
            // travel this is just the distance to the closest point, and within 0.6 units (0.36
            // squared) counts as a touch.
            var current = position + Vector3.up * (0.25F + sample * 0.65F);
            var after = collider.ClosestPoint(current);
            var before = after - travel;
            var beam = after - before;
            var lengthSquared = beam.sqrMagnitude;
            var alongBeam = lengthSquared > 0.000001F
                ? Mathf.Clamp01(Vector3.Dot(current - before, beam) / lengthSquared)
                : 0F;
            if ((current - (before + beam * alongBeam)).sqrMagnitude <= 0.36F) return true;
        }
        return false;
    }
}

/// <summary>
/// Postfixes run after the game's DamageStart and DamageStop, registering and ending tracked
/// attacks.
/// </summary>
[HarmonyPatch(typeof(SwingCheck2), "DamageStart")]
internal static class RemoteMeleeStartPatch { private static void Postfix(SwingCheck2 __instance) { EnemyMeleeSync.Begin(__instance); } }
[HarmonyPatch(typeof(SwingCheck2), "DamageStop")]
internal static class RemoteMeleeStopPatch { private static void Postfix(SwingCheck2 __instance) { EnemyMeleeSync.End(__instance); } }
