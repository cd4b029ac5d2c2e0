/*
 * Caps a client's request to damage or heal a player at what live scene hazards or pickups near
 * the player's reported position could plausibly cause. GetAuthorizedAmount routes by the
 * request's action to FindDamageLimit, which scans many enemy hazard types and keeps the largest
 * plausible hit, or to FindHealLimit, which scans blood splatters and supercharge bonuses.
 * Nearness is judged either by TouchesPlayer, which samples three heights on the player against
 * colliders, or by the squared distance from the body centre to a segment. A static set of claimed
 * supercharge keys is filled by RecordAcceptedHeal and emptied by ForgetPlayer or Reset;
 * FindHealLimit skips a supercharge once this player has claimed it.
 */
using System;
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Enemy;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Combat
{
    /// <summary>
    /// All state is static and shared by every player and call until Reset clears it.
    /// </summary>
    internal static class PlayerVitalsRequestAuthority
    {
        /// <summary>
        /// Added to a beam's width for beam hit tests; TouchesPlayer uses the same 0.72 as a
        /// literal.
        /// </summary>
        private const float PlayerProbeRadius = 0.72f;
        /// <summary>
        /// Keys built by ClaimKey: player id in the high 32 bits, bonus instance id in the low 32.
        /// </summary>
        private static readonly HashSet<ulong> claimedSuperCharges = new HashSet<ulong>();

        /// <summary>
        /// Returns the smaller of requested and the largest damage any current hazard touching the
        /// player could deal, or 0 when requested is not positive or nothing qualifies; most
        /// per-hazard values are clamped to 1..200.
        /// </summary>
        private static int FindDamageLimit(Vector3 position, int currentHealth, int requested)
        {
            var best = 0;
            foreach (var zone in UnityEngine.Object.FindObjectsOfType<HurtZone>())
            {
                if (zone == null || !zone.enabled || !zone.gameObject.activeInHierarchy ||
                    zone.affected == AffectedSubjects.EnemiesOnly || zone.setDamage <= 0f ||
                    !TouchesPlayer(position, zone.GetComponentsInChildren<Collider>(false))) continue;
                var damage = zone.setDamage;
                // Falls back to difficulty 2 when PrefsManager is missing, so no scaling is
                // applied.
                var difficulty = MonoSingleton<PrefsManager>.Instance != null ? MonoSingleton<PrefsManager>.Instance.GetInt("difficulty", 0) : 2;
                // Lower difficulties scale hits under 100: setDamage 40 gives 20 on difficulty 1
                // and 10 on difficulty 0; a scaled 0.75 floors to 0 and the clamp lifts it to 1.
                if (difficulty < 2 && damage < 100f) damage *= difficulty == 1 ? 0.5f : 0.25f;
                best = Math.Max(best, Mathf.Clamp(Mathf.FloorToInt(damage), 1, 200));
            }

            // Cannon flames are skipped whatever their damage.
            foreach (var zone in UnityEngine.Object.FindObjectsOfType<FireZone>())
            {
                if (zone == null || !zone.enabled || !zone.gameObject.activeInHierarchy ||
                    !zone.canHurtPlayer || zone.source == FlameSource.Cannon || zone.playerDamage <= 0 ||
                    !TouchesPlayer(position, zone.GetComponentsInChildren<Collider>(false))) continue;
                var damage = zone.playerDamage;
                // Streetcleaner flames count only while that enemy targets a player, scaled by its
                // modifier: 10 at 1.5 becomes 15.
                if (zone.source == FlameSource.Streetcleaner)
                {
                    var streetcleaner = zone.GetComponentInParent<Streetcleaner>();
                    if (streetcleaner == null || streetcleaner.eid == null ||
                        streetcleaner.eid.target == null || !streetcleaner.eid.target.isPlayer) continue;
                    damage = Mathf.FloorToInt(damage * streetcleaner.eid.totalDamageModifier);
                }
                best = Math.Max(best, Mathf.Clamp(damage, 1, 200));
            }

            // Instakill zones count as 200, the cap used throughout.
            foreach (var zone in UnityEngine.Object.FindObjectsOfType<DeathZone>())
                if (zone != null && zone.enabled && zone.gameObject.activeInHierarchy &&
                    zone.affected != AffectedSubjects.EnemiesOnly &&
                    TouchesPlayer(position, zone.GetComponentsInChildren<Collider>(false)))
                    best = Math.Max(best, zone.notInstakill ? Mathf.Clamp(zone.damage, 1, 200) : 200);

            // Nail hit radius grows with distance covered per physics step: speed 20 at a 0.02
            // step gives 0.4 + 0.45 = 0.85, kept within 0.7..2 of the body centre 0.9 above
            // position.
            foreach (var nail in UnityEngine.Object.FindObjectsOfType<Nail>())
            {
                if (nail == null || !nail.enabled || !nail.gameObject.activeInHierarchy ||
                    !nail.enemy || nail.hit) continue;
                var speed = nail.rb != null ? nail.rb.velocity.magnitude : 0f;
                var radius = Mathf.Clamp(speed * Time.fixedDeltaTime + 0.45f, 0.7f, 2f);
                var center = position + Vector3.up * 0.9f;
                if ((nail.transform.position - center).sqrMagnitude <= radius * radius)
                    best = Math.Max(best, 8);
            }

            // The spear's last physics step is swept as a segment from its previous position, so a
            // fast spear passing through the body still counts; damage multiplier 2 allows 50.
            foreach (var spear in UnityEngine.Object.FindObjectsOfType<MassSpear>())
            {
                if (spear == null || !spear.enabled ||
                    !spear.gameObject.activeInHierarchy || spear.hitPlayer ||
                    spear.targetHandle == null || spear.targetHandle.target == null ||
                    spear.targetHandle.target.Type != TargetType.Player) continue;
                var rigidbody = spear.GetComponent<Rigidbody>();
                var velocity = rigidbody != null ? rigidbody.velocity : Vector3.zero;
                var center = position + Vector3.up * 0.9f;
                var radius = Mathf.Clamp(velocity.magnitude * Time.fixedDeltaTime + 0.65f, 0.8f, 2.5f);
                var previous = spear.transform.position - velocity * Time.fixedDeltaTime;
                if (DistanceToSegmentSquared(center, previous, spear.transform.position) <= radius * radius)
                    best = Math.Max(best, Mathf.Clamp(Mathf.RoundToInt(25f * spear.damageMultiplier), 1, 200));
            }

            // Only counts while at least one of its colliders is enabled. Above 10 health it may
            // take the player down to 1: health 80 allows 79; at 10 or less it allows 10.
            foreach (var projectile in UnityEngine.Object.FindObjectsOfType<BlackHoleProjectile>())
            {
                if (projectile == null || !projectile.enabled ||
                    !projectile.gameObject.activeInHierarchy ||
                    !projectile.enemy ||
                    projectile.target == null ||
                    !projectile.target.isPlayer)
                    continue;
                var colliders = projectile.GetComponentsInChildren<Collider>(false);
                var enabled = false;
                for (var colliderIndex = 0; colliderIndex < colliders.Length; colliderIndex++)
                    if (colliders[colliderIndex] != null && colliders[colliderIndex].enabled)
                    {
                        enabled = true;
                        break;
                    }
                if (!enabled || !TouchesPlayer(position, colliders)) continue;
                best = Math.Max(best, currentHealth > 10 ? Math.Max(1, currentHealth - 1) : 10);
            }

            // Standing in water that a living enemy also touches allows 50; once best reaches 50
            // no water can raise it, so the scan stops.
            var waters = UnityEngine.Object.FindObjectsOfType<Water>();
            var enemies = UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>();
            for (var waterIndex = 0; waterIndex < waters.Length; waterIndex++)
            {
                var water = waters[waterIndex];
                if (water == null || !water.enabled || !water.gameObject.activeInHierarchy ||
                    !TouchesPlayer(position, water.GetComponentsInChildren<Collider>(false))) continue;
                for (var enemyIndex = 0; enemyIndex < enemies.Length; enemyIndex++)
                {
                    var enemy = enemies[enemyIndex];
                    if (enemy == null || enemy.dead || !enemy.gameObject.activeInHierarchy ||
                        enemy.touchingWaters == null || !enemy.touchingWaters.Contains(water)) continue;
                    best = Math.Max(best, 50);
                    break;
                }
                if (best >= 50) break;
            }

            foreach (var wicked in UnityEngine.Object.FindObjectsOfType<Wicked>())
            {
                if (wicked == null || !wicked.enabled || !wicked.gameObject.activeInHierarchy) continue;
                var enemy = wicked.GetComponent<EnemyIdentifier>();
                if (enemy == null || enemy.dead ||
                    !TouchesPlayer(position, wicked.GetComponentsInChildren<Collider>(false))) continue;
                best = Math.Max(best, 200);
            }

            // Without heat resistance, health above 100 may drain back to 100: health 150 allows
            // 50.
            var heat = MonoSingleton<HeatResistance>.Instance;
            if (currentHealth > 100 && heat != null && heat.heatResistance <= 0f)
                best = Math.Max(best, currentHealth - 100);

            // Hit when the body centre lies within beam width plus probe radius (clamped to
            // 0.75..3) of the line renderer's first-to-last segment; intermediate points are
            // ignored.
            foreach (var beam in UnityEngine.Object.FindObjectsOfType<ContinuousBeam>())
            {
                if (beam == null || !beam.enabled || !beam.gameObject.activeInHierarchy ||
                    !beam.enemy || !beam.canHitPlayer || beam.off || beam.dying || beam.damage <= 0f)
                    continue;
                var line = beam.GetComponent<LineRenderer>();
                if (line == null || !line.enabled || line.positionCount < 2) continue;
                var start = line.GetPosition(0);
                var end = line.GetPosition(line.positionCount - 1);
                var center = position + Vector3.up * 0.9f;
                var radius = Mathf.Clamp(beam.beamWidth + PlayerProbeRadius, 0.75f, 3f);
                if (DistanceToSegmentSquared(center, start, end) <= Mathf.Pow(radius, 2)) best = Math.Max(best, 200);
            }

            foreach (var beam in UnityEngine.Object.FindObjectsOfType<BeamgunBeam>())
            {
                if (beam == null || !beam.enabled || !beam.gameObject.activeInHierarchy ||
                    !beam.active || !beam.canHitPlayer) continue;
                var line = beam.GetComponent<LineRenderer>();
                if (line == null || !line.enabled || line.positionCount < 2) continue;
                var center = position + Vector3.up * 0.9f;
                var radius = Mathf.Clamp(beam.beamWidth + PlayerProbeRadius, 0.75f, 3f);
                if (DistanceToSegmentSquared(
                        center,
                        line.GetPosition(0),
                        line.GetPosition(line.positionCount - 1)) <= Mathf.Pow(radius, 2))
                    best = Math.Max(best, 10);
            }

            // Enemy revolver beams are measured with the line's width multiplier; damage 2.5
            // allows 25.
            foreach (var impact in UnityEngine.Object.FindObjectsOfType<RevolverBeam>())
            {
                if (impact == null || !impact.enabled || !impact.gameObject.activeInHierarchy ||
                    impact.beamType != BeamType.Enemy || impact.damage <= 0f) continue;
                var line = impact.GetComponent<LineRenderer>();
                if (line == null || !line.enabled || line.positionCount < 2) continue;
                var center = position + Vector3.up * 0.9f;
                var radius = Mathf.Clamp(line.widthMultiplier + PlayerProbeRadius, 0.75f, 3f);
                if (DistanceToSegmentSquared(
                        center,
                        line.GetPosition(0),
                        line.GetPosition(line.positionCount - 1)) <= Mathf.Pow(radius, 2))
                    best = Math.Max(best, Mathf.Clamp(Mathf.RoundToInt(impact.damage * 10f), 1, 200));
            }

            // Any thrown hostile sword within 1.25 of the body centre allows 30, with no collider
            // test.
            foreach (var sword in UnityEngine.Object.FindObjectsOfType<ThrownSword>())
                if (sword != null && sword.enabled && sword.gameObject.activeInHierarchy &&
                    sword.active && !sword.friendly && sword.thrownBy != null &&
                    (sword.transform.position - (position + Vector3.up * 0.9f)).sqrMagnitude <= 1.25f * 1.25f)
                    best = Math.Max(best, 30);

            foreach (var insignia in UnityEngine.Object.FindObjectsOfType<VirtueInsignia>())
            {
                if (insignia == null || !insignia.enabled ||
                    !insignia.gameObject.activeInHierarchy ||
                    insignia.target == null || !insignia.target.isPlayer ||
                    insignia.damage <= 0) continue;
                // Prefers the explosion's colliders when one is assigned, else the insignia's own.
                var colliders = insignia.explosion != null
                    ? insignia.explosion.GetComponentsInChildren<Collider>(false)
                    : insignia.GetComponentsInChildren<Collider>(false);
                if (TouchesPlayer(position, colliders))
                    best = Math.Max(best, Mathf.Clamp(insignia.damage, 1, 200));
            }

            foreach (var shockwave in UnityEngine.Object.FindObjectsOfType<PhysicalShockwave>())
            {
                if (shockwave == null || !shockwave.enabled ||
                    !shockwave.gameObject.activeInHierarchy ||
                    !shockwave.enemy || shockwave.fading || shockwave.hasHurtPlayer ||
                    shockwave.damage <= 0 || shockwave.target == null || !shockwave.target.isPlayer) continue;
                var colliders = shockwave.GetComponentsInChildren<Collider>(false);
                var entered = TouchesPlayer(position, colliders);
                // Also counts when the player's feet lie within the larger of maxSize and x scale
                // of the shockwave's origin, even if no collider touches.
                var radius = Mathf.Max(shockwave.maxSize, shockwave.transform.lossyScale.x);
                var center = (position - shockwave.transform.position).sqrMagnitude <= Mathf.Pow(radius, 2);
                if (entered || center)
                    best = Math.Max(best, Mathf.Clamp(shockwave.damage, 1, 200));
            }

            foreach (var trail in UnityEngine.Object.FindObjectsOfType<AttackTrail>())
            {
                if (trail == null || !trail.enabled || !trail.gameObject.activeInHierarchy ||
                    trail.target == null || trail.pivot == null) continue;
                // The segment runs from the trail's target outward, away from the pivot, for at
                // least 1 unit; the 5.7 radius is far wider than other checks.
                var start = trail.target.position;
                var end = trail.target.position +
                    (trail.target.position - trail.pivot.position).normalized *
                          Mathf.Max(1, trail.distance);
                var center = position + Vector3.up * 0.9f;
                if (DistanceToSegmentSquared(center, start, end) <= 5.7f * 5.7f)
                    best = Math.Max(best, 30);
            }

            if (requested <= 0 || best <= 0) return 0;
            return Math.Min(requested, best);
        }

        /// <summary>
        /// Same capping rule as FindDamageLimit. A touching splatter allows at least 3 (hpAmount 0
        /// gives 3); an unclaimed, touching supercharge allows 200.
        /// </summary>
        private static int FindHealLimit(uint playerId, Vector3 position, int requested)
        {
            var best = 0;
            foreach (var splatter in UnityEngine.Object.FindObjectsOfType<Bloodsplatter>())
            {
                if (splatter == null || !splatter.enabled ||
                    !splatter.gameObject.activeInHierarchy || !splatter.ready) continue;
                var colliders = splatter.GetComponentsInChildren<Collider>(false);
                if (TouchesPlayer(position, colliders))
                    best = Math.Max(best, Mathf.Clamp(Math.Max(3, splatter.hpAmount), 1, 200));
            }

            foreach (var bonus in UnityEngine.Object.FindObjectsOfType<Bonus>())
            {
                if (bonus == null || !bonus.enabled || !bonus.gameObject.activeInHierarchy ||
                    !bonus.superCharge ||
                    claimedSuperCharges.Contains(ClaimKey(playerId, bonus.GetInstanceID()))) continue;
                var colliders = bonus.GetComponentsInChildren<Collider>(false);
                if (TouchesPlayer(position, colliders)) best = Math.Max(best, 200);
            }

            if (requested <= 0 || best <= 0) return 0;
            return Math.Min(requested, best);
        }

        /// <summary>
        /// Damage uses the health held in network.Players when that entry exists, else the
        /// snapshot's; position always comes from the snapshot. Null inputs and other actions
        /// authorize 0.
        /// </summary>
        public static int GetAuthorizedAmount(NetworkService network, PlayerSnapshot player, PlayerVitalsRequest request)
        {
            if (network == null || player == null || request == null) return 0;
            if (request.Action == PlayerVitalsAction.Damage)
            {
                var currentHealth = network.Players.TryGetValue(player.PlayerId, out var current) && current != null
                    ? current.Health
                    : player.Health;
                return FindDamageLimit(player.Position, currentHealth, request.Amount);
            }
            if (request.Action == PlayerVitalsAction.Heal)
                return FindHealLimit(player.PlayerId, player.Position, request.Amount);
            return 0;
        }

        /// <summary>
        /// Claims every active supercharge touching position for this player, so later
        /// FindHealLimit calls skip it; unlike FindHealLimit it does not check the component's
        /// enabled flag. Player id 0 is ignored.
        /// </summary>
        public static void RecordAcceptedHeal(uint playerId, Vector3 position)
        {
            if (playerId == 0) return;
            foreach (var bonus in UnityEngine.Object.FindObjectsOfType<Bonus>())
            {
                if (bonus == null || !bonus.superCharge || !bonus.gameObject.activeInHierarchy) continue;
                var colliders = bonus.GetComponentsInChildren<Collider>(false);
                if (TouchesPlayer(position, colliders))
                    claimedSuperCharges.Add(ClaimKey(playerId, bonus.GetInstanceID()));
            }
        }

        public static void ForgetPlayer(uint playerId)
        {
            if (playerId == 0) return;
            // Matches the high 32 bits that ClaimKey filled with the player id.
            claimedSuperCharges.RemoveWhere(key => (uint)(key >> 32) == playerId);
        }

        public static void Reset()
        {
            claimedSuperCharges.Clear();
        }

        /// <summary>
        /// Probes three heights above position (0.25, 0.9, 1.55); a probe counts when the
        /// collider's closest point lies within 0.72 of it.
        /// </summary>
        private static bool TouchesPlayer(Vector3 position, Collider collider)
        {
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) return false;
            var samples = new[]
            {
                position + Vector3.up * 0.25f,
                position + Vector3.up * 0.9f,
                position + Vector3.up * 1.55f
            };
            for (var i = 0; i < samples.Length; i++)
                if ((collider.ClosestPoint(samples[i]) - samples[i]).sqrMagnitude <= 0.72f * 0.72f)
                    return true;
            return false;
        }

        private static bool TouchesPlayer(Vector3 position, Collider[] colliders)
        {
            if (colliders == null) return false;
            for (var i = 0; i < colliders.Length; i++)
                if (TouchesPlayer(position, colliders[i]))
                    return true;
            return false;
        }

        /// <summary>
        /// Projects point onto the segment, clamped to its ends: point (5,2,0) against
        /// (0,0,0)-(10,0,0) gives t 0.5 and 4. A near-zero-length segment falls back to the
        /// distance from start.
        /// </summary>
        private static float DistanceToSegmentSquared(Vector3 point, Vector3 start, Vector3 end)
        {
            var delta = end - start;
            var sqr = delta.sqrMagnitude;
            if (sqr <= 0.000001f) return (point - start).sqrMagnitude;
            var t = Mathf.Clamp01(Vector3.Dot(point - start, delta) / sqr);
            return (point - (start + delta * t)).sqrMagnitude;
        }

        private static ulong ClaimKey(uint playerId, int bonusInstanceId)
        {
            // The uint cast keeps a negative instance id from sign-extending into the player bits:
            // id -1 fills only the low 32.
            return ((ulong)playerId << 32) | unchecked((uint)bonusInstanceId);
        }
    }
}
