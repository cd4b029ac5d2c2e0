/*
 * Decides how much damage or healing to grant a player's vitals request by scanning the live scene
 * for hazards or pickups near that player's position, and caps the request at what the strongest
 * nearby source can justify. Super-charge pickups a player has already used are kept in one static
 * set: RecordAcceptedHeal adds to it, FindHealLimit reads it, and ForgetPlayer or Reset removes
 * entries. Harmony prefixes stop the local parry, collision, explosion and portal-collision code
 * for projectiles marked with RemoteEnemyProjectile, and send parries to the plugin instead.
 * PropForceBridge sends rigidbody force calls through the plugin, except inside an enemy explosion
 * counted by paired EnterExplosion/ExitExplosion calls.
 */
using System.Collections.Generic;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Enemy;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Combat;

/// <summary>
/// Validates a player's damage or heal request against hazards and pickups near that player's position.
/// </summary>
internal static class PlayerVitalsRequestAuthority
{
    /// <summary>
    /// Used as the squared contact tolerance at each sample point in TouchesPlayer, and added to
    /// beam widths before clamping the beam hit radius.
    /// </summary>
    private const float PlayerProbeRadius = 0.72f;

    /// <summary>
    /// Returns the host-authorized amount for a damage or heal request, or zero.
    /// </summary>
    public static int GetAuthorizedAmount(NetworkService network, PlayerSnapshot player,
        PlayerVitalsRequest request)
    {
        // A missing network, snapshot or request grants nothing, because zero is the "not
        // authorized" result for both actions.
        if (network == null || player == null || request == null)
        {
            return 0;
        }

        if (request.Action == PlayerVitalsAction.Damage)
        {
            // The health kept in network.Players is preferred over the health carried in the
            // request's snapshot. Only the black-hole and heat-drain limits in FindDamageLimit use
            // this value.
            ushort currentHealth = network.Players.TryGetValue(player.PlayerId, out PlayerSnapshot tracked)
                                  && tracked != null
                ? tracked.Health
                : player.Health;
            return FindDamageLimit(player.Position, currentHealth, request.Amount);
        }

        // Any action other than Damage or Heal grants zero.
        return request.Action == PlayerVitalsAction.Heal
            ? FindHealLimit(player.PlayerId, player.Position, request.Amount)
            : 0;
    }

    /// <summary>
    /// Records the super-charge pickups touching the player after an accepted heal, so each one
    /// can authorize a heal for that player only once.
    /// </summary>
    public static void RecordAcceptedHeal(uint playerId, Vector3 position)
    {
        // Player id zero is ignored here and in ForgetPlayer, so no claim is ever stored under it.
        if (playerId == 0)
        {
            return;
        }

        // Every active super-charge touching the player is marked for this player only, whether or
        // not it paid for the heal. Later FindHealLimit calls for the same player skip it, while
        // other players can still be granted a heal by it.
        Bonus[] bonuses = Object.FindObjectsOfType<Bonus>();
        for (int i = 0; i < bonuses.Length; i++)
        {
            Bonus bonus = bonuses[i];
            if (bonus != null && bonus.superCharge && bonus.gameObject.activeInHierarchy
                && TouchesPlayer(position, bonus.GetComponentsInChildren<Collider>(false)))
            {
                claimedSuperCharges.Add(ClaimKey(playerId, bonus.GetInstanceID()));
            }
        }
    }

    /// <summary>Releases a departed player's consumed-pickup claims.</summary>
    public static void ForgetPlayer(uint playerId)
    {
        if (playerId == 0)
        {
            return;
        }
        // ClaimKey puts the player id in the upper 32 bits, so shifting it back out finds every
        // claim this player holds.
        claimedSuperCharges.RemoveWhere(key => (uint)(key >> 32) == playerId);
    }

    /// <summary>Clears all heal claims when a host session ends.</summary>
    public static void Reset()
    {
        claimedSuperCharges.Clear();
    }

    /// <summary>
    /// The running limit is the largest amount any one touching hazard can justify; it is not a
    /// sum. Hazard kinds are checked in a fixed order and the method returns the full request as
    /// soon as the limit covers it, so later scene searches are skipped. Example: a request of 30
    /// near only a hurt zone worth 10 falls through every check and returns 10; with no matching
    /// hazard it returns 0.
    /// </summary>
    private static int FindDamageLimit(Vector3 position, int currentHealth, int requested)
    {
        if (requested <= 0)
        {
            return 0;
        }

        // The fraud beam's allowance is the starting limit, so a request it already covers skips
        // every scene search.
        int limit = FraudAttackSync.GetAuthorizedBeamDamage(position);
        if (limit >= requested)
        {
            return requested;
        }

        HurtZone[] hurtZones = Object.FindObjectsByType<HurtZone>(FindObjectsSortMode.None);
        for (int zoneIndex = 0; zoneIndex < hurtZones.Length; zoneIndex++)
        {
            HurtZone zone = hurtZones[zoneIndex];
            if (zone != null && zone.enabled && zone.gameObject.activeInHierarchy
                && zone.affected != AffectedSubjects.EnemiesOnly
                && zone.setDamage > 0f
                && TouchesPlayer(position, zone.GetComponentsInChildren<Collider>(false)))
            {
                float multiplied = zone.setDamage;
                // Difficulty comes from prefs and counts as 2 when there is no PrefsManager. Below
                // 2, hits under 100 are halved at difficulty 1 and quartered at difficulty 0.
                // Example: setDamage 40 at difficulty 0 gives 10, clamped into 1..200.
                int difficulty = PrefsManager.Instance != null
                    ? PrefsManager.Instance.GetInt("difficulty", 0)
                    : 2;
                if (difficulty < 2 && multiplied < 100f)
                {
                    multiplied *= difficulty == 1 ? 0.5f : 0.25f;
                }
                limit = Mathf.Max(limit, Mathf.Clamp(Mathf.FloorToInt(multiplied), 1, 200));
            }
        }

        if (limit >= requested)
        {
            return requested;
        }

        FireZone[] fireZones = Object.FindObjectsByType<FireZone>(FindObjectsSortMode.None);
        for (int zoneIndex = 0; zoneIndex < fireZones.Length; zoneIndex++)
        {
            FireZone zone = fireZones[zoneIndex];
            // Fire zones whose source is ExplosiveBehaviour are excluded, as are zones that cannot
            // hurt the player or deal no player damage.
            if (zone == null || !zone.enabled || !zone.gameObject.activeInHierarchy
                || !zone.canHurtPlayer || zone.source == FlameSource.ExplosiveBehaviour
                || zone.playerDamage <= 0
                || !TouchesPlayer(position, zone.GetComponentsInChildren<Collider>(false)))
            {
                continue;
            }
            int contribution = zone.playerDamage;
            // Fire from an enemy attack counts only while its parent Streetcleaner is damaging and
            // targeting a player. It is then scaled by that enemy's damage modifier, e.g. 10 × 1.5
            // floors to 15.
            if (zone.source == FlameSource.EnemyAttackEventReceiver)
            {
                Streetcleaner cleaner = zone.GetComponentInParent<Streetcleaner>();
                if (cleaner == null || !cleaner.damaging || cleaner.eid == null || cleaner.eid.target == null
                    || !cleaner.eid.target.isPlayer)
                {
                    continue;
                }
                contribution = Mathf.FloorToInt(contribution * cleaner.eid.totalDamageModifier);
            }
            limit = Mathf.Max(limit, Mathf.Clamp(contribution, 1, 200));
        }

        if (limit >= requested)
        {
            return requested;
        }

        DeathZone[] deathZones = Object.FindObjectsByType<DeathZone>(FindObjectsSortMode.None);
        for (int zoneIndex = 0; zoneIndex < deathZones.Length; zoneIndex++)
        {
            DeathZone zone = deathZones[zoneIndex];
            if (zone != null && zone.enabled && zone.gameObject.activeInHierarchy
                && zone.affected != AffectedSubjects.EnemiesOnly
                && TouchesPlayer(position, zone.GetComponentsInChildren<Collider>(false)))
            {
                // A death zone that instakills justifies the full 200 cap; otherwise its own
                // damage is clamped into 1..200.
                limit = Mathf.Max(limit, zone.notInstakill
                    ? Mathf.Clamp(zone.damage, 1, 200)
                    : 200);
            }
        }

        if (limit >= requested)
        {
            return requested;
        }

        Nail[] nails = Object.FindObjectsByType<Nail>(FindObjectsSortMode.None);
        for (int nailIndex = 0; nailIndex < nails.Length; nailIndex++)
        {
            Nail nail = nails[nailIndex];
            if (nail == null || !nail.enabled || !nail.gameObject.activeInHierarchy
                || !nail.enemy || nail.hit)
            {
                continue;
            }
            // Hit radius grows with how far the nail moves in one physics step: speed ×
            // fixedDeltaTime + 0.45, clamped to 0.7..2. Example: 50 m/s at 0.02 s gives 1.45. It
            // is measured from a chest point 0.9 above the position, and a hit is worth a flat 8.
            float travelRadius = Mathf.Clamp((nail.rb != null ? nail.rb.velocity.magnitude : 0f)
                                                * Time.fixedDeltaTime + 0.45f, 0.7f, 2f);
            if ((nail.transform.position - (position + Vector3.up * 0.9f)).sqrMagnitude
                <= travelRadius * travelRadius)
            {
                limit = Mathf.Max(limit, 8);
            }
        }

        if (limit >= requested)
        {
            return requested;
        }

        MassSpear[] spears = Object.FindObjectsByType<MassSpear>(FindObjectsSortMode.None);
        for (int spearIndex = 0; spearIndex < spears.Length; spearIndex++)
        {
            MassSpear spear = spears[spearIndex];
            if (spear == null || !spear.enabled || !spear.gameObject.activeInHierarchy
                || spear.hitPlayer
                || (spear.targetHandle == null || spear.targetHandle.target == null
                    || spear.targetHandle.target.Type != TargetType.Player))
            {
                continue;
            }
            Rigidbody rb = spear.GetComponent<Rigidbody>();
            Vector3 travel = rb != null ? rb.velocity : Vector3.zero;
            Vector3 end = spear.transform.position;
            // The spear's position one physics step earlier is estimated from its velocity, so a
            // fast spear that passed through the player between frames still counts. The radius is
            // speed × dt + 0.65, clamped to 0.8..2.5.
            Vector3 previous = end - travel * Time.fixedDeltaTime;
            Vector3 body = position + Vector3.up * 0.9f;
            float travelRadius = Mathf.Clamp(travel.magnitude * Time.fixedDeltaTime + 0.65f, 0.8f, 2.5f);
            if (DistanceToSegmentSquared(body, previous, end) <= travelRadius * travelRadius)
            {
                // Spear damage is 25 scaled by its multiplier and rounded, e.g. a multiplier of
                // 1.5 gives 38.
                limit = Mathf.Max(limit, Mathf.Clamp(Mathf.RoundToInt(25f * spear.damageMultiplier), 1, 200));
            }
        }

        if (limit >= requested)
        {
            return requested;
        }

        BlackHoleProjectile[] blackHoles = Object.FindObjectsByType<BlackHoleProjectile>(FindObjectsSortMode.None);
        for (int holeIndex = 0; holeIndex < blackHoles.Length; holeIndex++)
        {
            BlackHoleProjectile holeProjectile = blackHoles[holeIndex];
            if (holeProjectile == null || !holeProjectile.enabled || !holeProjectile.gameObject.activeInHierarchy
                || !holeProjectile.enemy || holeProjectile.target == null
                || !holeProjectile.target.isPlayer)
            {
                continue;
            }
            Collider[] colliders = holeProjectile.GetComponentsInChildren<Collider>(false);
            bool hasActiveCollider = false;
            for (int colliderIndex = 0; colliderIndex < colliders.Length; colliderIndex++)
            {
                if (colliders[colliderIndex] != null && colliders[colliderIndex].enabled)
                {
                    hasActiveCollider = true;
                    break;
                }
            }
            if (hasActiveCollider && TouchesPlayer(position, colliders))
            {
                // A black hole may take the player down to 1 health when health is above 10, and
                // otherwise allows 10. Example: health 80 allows 79; health 5 allows 10.
                limit = Mathf.Max(limit, currentHealth > 10 ? System.Math.Max(1, currentHealth - 1) : 10);
            }
        }

        if (limit >= requested)
        {
            return requested;
        }

        // Water justifies 50 only when some living, active enemy lists that same water in
        // touchingWaters. The enemy list is fetched once, on the first touching water.
        Water[] waters = Object.FindObjectsByType<Water>(FindObjectsSortMode.None);
        EnemyIdentifier[] enemies = null;
        for (int waterIndex = 0; waterIndex < waters.Length; waterIndex++)
        {
            Water water = waters[waterIndex];
            if (water == null || !water.enabled || !water.gameObject.activeInHierarchy
                || !TouchesPlayer(position, water.GetComponentsInChildren<Collider>(false)))
            {
                continue;
            }
            enemies ??= Object.FindObjectsByType<EnemyIdentifier>(FindObjectsSortMode.None);
            for (int enemyIndex = 0; enemyIndex < enemies.Length; enemyIndex++)
            {
                EnemyIdentifier enemy = enemies[enemyIndex];
                if (enemy != null && !enemy.dead && enemy.gameObject.activeInHierarchy
                    && enemy.touchingWaters != null && enemy.touchingWaters.Contains(water))
                {
                    limit = Mathf.Max(limit, 50);
                    break;
                }
            }
            // Once the limit is 50 or more, no other water can raise it, so the search ends.
            if (limit >= 50)
            {
                break;
            }
        }

        if (limit >= requested)
        {
            return requested;
        }

        Wicked[] wickedObjects = Object.FindObjectsByType<Wicked>(FindObjectsSortMode.None);
        for (int wickedIndex = 0; wickedIndex < wickedObjects.Length; wickedIndex++)
        {
            Wicked wicked = wickedObjects[wickedIndex];
            if (wicked == null || !wicked.enabled || !wicked.gameObject.activeInHierarchy)
            {
                continue;
            }
            // A Wicked only counts when it carries a living EnemyIdentifier of its own; it then
            // justifies the full cap.
            EnemyIdentifier source = wicked.GetComponent<EnemyIdentifier>();
            if (source != null && !source.dead
                && TouchesPlayer(position, wicked.GetComponentsInChildren<Collider>(false)))
            {
                limit = Mathf.Max(limit, 200);
            }
        }

        if (limit >= requested)
        {
            return requested;
        }

        // With no heat resistance left, health above 100 may be drained down to 100.
        HeatResistance heatResistance = MonoSingleton<HeatResistance>.Instance;
        // Example: at 150 health with no heat resistance left, up to 50 damage is allowed.
        if (currentHealth > 100 && heatResistance != null && heatResistance.heatResistance <= 0f)
        {
            limit = Mathf.Max(limit, currentHealth - 100);
        }

        if (limit >= requested)
        {
            return requested;
        }

        ContinuousBeam[] beams = Object.FindObjectsByType<ContinuousBeam>(FindObjectsSortMode.None);
        for (int beamIndex = 0; beamIndex < beams.Length; beamIndex++)
        {
            ContinuousBeam beam = beams[beamIndex];
            if (beam == null || !beam.enabled || !beam.gameObject.activeInHierarchy
                || !beam.enemy || !beam.canHitPlayer || beam.off || beam.dying || beam.damage <= 0f)
            {
                continue;
            }
            LineRenderer line = beam.GetComponent<LineRenderer>();
            if (line == null || !line.enabled || line.positionCount < 2)
            {
                continue;
            }
            // The beam is treated as a straight segment from the line's first point to its last
            // point. Its hit radius is the beam width plus the probe radius, clamped to 0.75..3.
            Vector3 beamStart = line.GetPosition(0);
            Vector3 beamEnd = line.GetPosition(line.positionCount - 1);
            float beamRadius = Mathf.Clamp(beam.beamWidth + PlayerProbeRadius, 0.75f, 3f);
            float closestSquared = DistanceToSegmentSquared(position + Vector3.up * 0.9f,
                beamStart, beamEnd);
            if (closestSquared <= beamRadius * beamRadius)
            {
                limit = Mathf.Max(limit, 200);
            }
        }

        if (limit >= requested)
        {
            return requested;
        }

        // Beamgun beams follow the same segment test but justify a flat 10 at any width.
        BeamgunBeam[] fraudBeams = Object.FindObjectsByType<BeamgunBeam>(FindObjectsSortMode.None);
        for (int beamIndex = 0; beamIndex < fraudBeams.Length; beamIndex++)
        {
            BeamgunBeam beam = fraudBeams[beamIndex];
            if (beam == null || !beam.enabled || !beam.gameObject.activeInHierarchy
                || !beam.active || !beam.canHitPlayer)
            {
                continue;
            }
            LineRenderer line = beam.GetComponent<LineRenderer>();
            if (line == null || !line.enabled || line.positionCount < 2)
            {
                continue;
            }
            float beamRadius = Mathf.Clamp(beam.beamWidth + PlayerProbeRadius, 0.75f, 3f);
            float closestSquared = DistanceToSegmentSquared(position + Vector3.up * 0.9f,
                line.GetPosition(0), line.GetPosition(line.positionCount - 1));
            if (closestSquared <= beamRadius * beamRadius)
            {
                limit = Mathf.Max(limit, 10);
            }
        }

        if (limit >= requested)
        {
            return requested;
        }

        RevolverBeam[] revolverBeams = Object.FindObjectsByType<RevolverBeam>(FindObjectsSortMode.None);
        for (int beamIndex = 0; beamIndex < revolverBeams.Length; beamIndex++)
        {
            RevolverBeam beam = revolverBeams[beamIndex];
            if (beam == null || !beam.enabled || !beam.gameObject.activeInHierarchy
                || beam.beamType != BeamType.Enemy || beam.damage <= 0f)
            {
                continue;
            }
            LineRenderer line = beam.GetComponent<LineRenderer>();
            if (line == null || !line.enabled || line.positionCount < 2)
            {
                continue;
            }
            // Revolver beam thickness is read from the line's widthMultiplier. Damage is scaled by
            // 10 and rounded, e.g. 1.5 becomes 15.
            float beamRadius = Mathf.Clamp(line.widthMultiplier + PlayerProbeRadius, 0.75f, 3f);
            float closestSquared = DistanceToSegmentSquared(position + Vector3.up * 0.9f,
                line.GetPosition(0), line.GetPosition(line.positionCount - 1));
            if (closestSquared <= beamRadius * beamRadius)
            {
                limit = Mathf.Max(limit, Mathf.Clamp(Mathf.RoundToInt(beam.damage * 10f), 1, 200));
            }
        }

        if (limit >= requested)
        {
            return requested;
        }

        ThrownSword[] swords = Object.FindObjectsByType<ThrownSword>(FindObjectsSortMode.None);
        for (int swordIndex = 0; swordIndex < swords.Length; swordIndex++)
        {
            ThrownSword sword = swords[swordIndex];
            // Only active, hostile swords with a recorded thrower count. A sword within 1.25 of
            // the chest point justifies 30.
            if (sword == null || !sword.enabled || !sword.gameObject.activeInHierarchy
                || !sword.active || sword.friendly || sword.thrownBy == null)
            {
                continue;
            }
            if ((sword.transform.position - (position + Vector3.up * 0.9f)).sqrMagnitude <= 1.25f * 1.25f)
            {
                limit = Mathf.Max(limit, 30);
            }
        }

        if (limit >= requested)
        {
            return requested;
        }

        VirtueInsignia[] insignias = Object.FindObjectsByType<VirtueInsignia>(FindObjectsSortMode.None);
        for (int insigniaIndex = 0; insigniaIndex < insignias.Length; insigniaIndex++)
        {
            VirtueInsignia insignia = insignias[insigniaIndex];
            if (insignia == null || !insignia.enabled || !insignia.gameObject.activeInHierarchy
                || insignia.target == null || !insignia.target.isPlayer || insignia.damage <= 0)
            {
                continue;
            }
            // When the insignia has an explosion object, only that object's colliders are tested,
            // not the insignia's own.
            Collider[] colliders = insignia.explosion != null
                ? insignia.explosion.GetComponentsInChildren<Collider>(false)
                : insignia.GetComponentsInChildren<Collider>(false);
            if (TouchesPlayer(position, colliders))
            {
                limit = Mathf.Max(limit, Mathf.Clamp(insignia.damage, 1, 200));
            }
        }

        if (limit >= requested)
        {
            return requested;
        }

        PhysicalShockwave[] shockwaves = Object.FindObjectsByType<PhysicalShockwave>(FindObjectsSortMode.None);
        for (int waveIndex = 0; waveIndex < shockwaves.Length; waveIndex++)
        {
            PhysicalShockwave wave = shockwaves[waveIndex];
            if (wave == null || !wave.enabled || !wave.gameObject.activeInHierarchy
                || !wave.enemy || wave.fading || wave.damage <= 0)
            {
                continue;
            }
            Collider[] colliders = wave.GetComponentsInChildren<Collider>(false);
            bool touching = TouchesPlayer(position, colliders);
            // A shockwave also counts when the player touches one of its portal copies.
            if (!touching && wave.portalReplicas != null)
            {
                foreach (GameObject replica in wave.portalReplicas)
                {
                    if (replica != null && TouchesPlayer(position, replica.GetComponentsInChildren<Collider>(false)))
                    {
                        touching = true;
                        break;
                    }
                }
            }
            // This is a sphere test around the wave centre with radius max(maxSize, lossyScale.x).
            // It is measured from the feet, not the chest point, and counts even without collider
            // contact.
            bool largeRing = (position - wave.transform.position).sqrMagnitude
                <= Mathf.Pow(Mathf.Max(wave.maxSize, wave.transform.lossyScale.x), 2);
            if (touching || largeRing)
            {
                limit = Mathf.Max(limit, Mathf.Clamp(wave.damage, 1, 200));
            }
        }

        if (limit >= requested)
        {
            return requested;
        }

        AttackTrail[] attackTrails = Object.FindObjectsByType<AttackTrail>(FindObjectsSortMode.None);
        for (int trailIndex = 0; trailIndex < attackTrails.Length; trailIndex++)
        {
            AttackTrail trail = attackTrails[trailIndex];
            if (trail == null || !trail.enabled || !trail.gameObject.activeInHierarchy
                || trail.target == null || trail.pivot == null)
            {
                continue;
            }
            Vector3 trailStart = trail.target.position;
            // The trail runs from the target forward along the pivot-to-target direction for at
            // least 1 unit. A chest point within 5.7 of that segment justifies 30.
            Vector3 trailEnd = trail.target.position
                               + (trail.target.position - trail.pivot.position).normalized * Mathf.Max(1, trail.distance);
            if (DistanceToSegmentSquared(position + Vector3.up * 0.9f, trailStart, trailEnd)
                <= 5.7f * 5.7f)
            {
                limit = Mathf.Max(limit, 30);
            }
        }

        // The request is capped at the strongest single source found; zero when nothing matched.
        return requested > 0 && limit > 0 ? Mathf.Min(requested, limit) : 0;
    }

    /// <summary>
    /// Healing follows the same running-limit pattern as damage, using blood splatters first and
    /// then unclaimed super-charge pickups.
    /// </summary>
    private static int FindHealLimit(uint playerId, Vector3 position, int requested)
    {
        if (requested <= 0)
        {
            return 0;
        }
        int limit = 0;

        Bloodsplatter[] splatters = Object.FindObjectsByType<Bloodsplatter>(FindObjectsSortMode.None);
        for (int splatterIndex = 0; splatterIndex < splatters.Length; splatterIndex++)
        {
            Bloodsplatter splatter = splatters[splatterIndex];
            if (splatter == null || !splatter.enabled || !splatter.gameObject.activeInHierarchy || !splatter.ready)
            {
                continue;
            }
            Collider[] colliders = splatter.GetComponentsInChildren<Collider>(false);
            if (TouchesPlayer(position, colliders))
            {
                // Each ready splatter justifies at least 3, so a splatter with hpAmount 0 still
                // allows 3. The value is clamped into 1..200.
                limit = Mathf.Max(limit, Mathf.Clamp(Mathf.Max(3, splatter.hpAmount), 1, 200));
            }
        }

        if (limit >= requested)
        {
            return requested;
        }

        // An unclaimed super-charge pickup touching the player authorizes a full heal.
        Bonus[] bonuses = Object.FindObjectsOfType<Bonus>();
        for (int bonusIndex = 0; bonusIndex < bonuses.Length; bonusIndex++)
        {
            Bonus bonus = bonuses[bonusIndex];
            if (bonus != null && bonus.enabled && bonus.gameObject.activeInHierarchy
                && bonus.superCharge
                && !claimedSuperCharges.Contains(ClaimKey(playerId, bonus.GetInstanceID()))
                && TouchesPlayer(position, bonus.GetComponentsInChildren<Collider>(false)))
            {
                limit = Mathf.Max(limit, 200);
            }
        }

        return requested > 0 && limit > 0 ? Mathf.Min(requested, limit) : 0;
    }

    /// <summary>
    /// A cheap bounds check against the chest point with radius 1.37 rules out far colliders first.
    /// Three points along the body, at 0.25, 0.9 and 1.55 above the position, are then tested.
    /// Contact means the collider's closest point lies within PlayerProbeRadius of any one of them.
    /// </summary>
    private static bool TouchesPlayer(Vector3 position, Collider collider)
    {
        if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy)
        {
            return false;
        }
        Vector3 body = position + Vector3.up * 0.9f;
        const float proofRadius = 1.37f;
        if (collider.bounds.SqrDistance(body) > proofRadius * proofRadius)
        {
            return false;
        }
        Vector3[] points = { position + Vector3.up * 0.25f, body, position + Vector3.up * 1.55f };
        for (int i = 0; i < points.Length; i++)
        {
            if ((collider.ClosestPoint(points[i]) - points[i]).sqrMagnitude
                <= PlayerProbeRadius * PlayerProbeRadius)
            {
                return true;
            }
        }
        return false;
    }

    private static bool TouchesPlayer(Vector3 position, Collider[] colliders)
    {
        // A null array means no contact; any one touching element is enough.
        if (colliders == null)
        {
            return false;
        }
        for (int i = 0; i < colliders.Length; i++)
        {
            if (TouchesPlayer(position, colliders[i]))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Projects the point onto the segment and clamps the fraction to 0..1, so points beyond either
    /// end measure to that endpoint. A near-zero-length segment falls back to distance from start.
    /// Example: point (0,1,0), start at origin, end (2,0,0) gives fraction 0 and result 1.
    /// </summary>
    private static float DistanceToSegmentSquared(Vector3 point, Vector3 start, Vector3 end)
    {
        Vector3 segment = end - start;
        float lengthSquared = segment.sqrMagnitude;
        if (lengthSquared <= 0.000001f)
        {
            return (point - start).sqrMagnitude;
        }
        float distance01 = Mathf.Clamp01(Vector3.Dot(point - start, segment) / lengthSquared);
        return (point - (start + segment * distance01)).sqrMagnitude;
    }

    private static ulong ClaimKey(uint playerId, int bonusInstanceId)
    {
        // Casting the instance id to uint before widening keeps a negative id from sign-extending
        // into the player bits. Example: player 3 with id -2 gives 0x00000003FFFFFFFE.
        return ((ulong)playerId << 32) | (uint)bonusInstanceId;
    }

    /// <summary>
    /// Static, so claims outlive any one request and last until ForgetPlayer removes a player's
    /// entries or Reset clears them all.
    /// </summary>
    private static readonly HashSet<ulong> claimedSuperCharges = new HashSet<ulong>();
}

[HarmonyPatch(typeof(Punch), "ParryProjectile")]
internal static class RemoteEnemyProjectileParryPatch
{
    /// <summary>
    /// Parrying a projectile marked RemoteEnemyProjectile is handed to the plugin, and the game's
    /// own parry is skipped by returning false. Every other projectile parries normally.
    /// </summary>
    private static bool Prefix(Projectile proj)
    {
        if (proj != null && proj.GetComponent<RemoteEnemyProjectile>() != null)
        {
            // With no plugin instance nothing is requested, yet the local parry is still skipped.
            BloodlinkPlugin.Instance?.RequestEnemyProjectileParry(proj);
            return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(Projectile), "Collided")]
internal static class RemoteProjectileCollisionAuthorityPatch
{
    private static bool Prefix(Projectile __instance)
    {
        // Returning false for a remote-marked projectile skips the game's collision handling; all
        // other projectiles collide as usual.
        return __instance.GetComponent<RemoteEnemyProjectile>() == null;
    }
}

[HarmonyPatch(typeof(Projectile), "Explode")]
internal static class RemoteProjectileExplosionAuthorityPatch
{
    private static bool Prefix(Projectile __instance)
    {
        // Remote-marked projectiles never run the local explosion; others do.
        return __instance.GetComponent<RemoteEnemyProjectile>() == null;
    }
}

[HarmonyPatch(typeof(Projectile), "CollidedWithPortal")]
internal static class RemoteProjectilePortalCollisionAuthorityPatch
{
    private static bool Prefix(Projectile __instance)
    {
        // Portal collisions are skipped the same way for remote-marked projectiles.
        return __instance.GetComponent<RemoteEnemyProjectile>() == null;
    }
}

internal static class PropForceBridge
{
    /// <summary>
    /// Nesting depth of enemy explosions in progress. While it is above zero, Route sends no forces
    /// to the plugin.
    /// </summary>
    private static int enemyExplosionDepth;

    /// <summary>
    /// Only an enemy or harmless explosion on a connected, non-host client counts. The returned
    /// flag must be passed back to ExitExplosion so the depth stays balanced.
    /// </summary>
    internal static bool EnterExplosion(Explosion explosion)
    {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        bool enemyExplosion = plugin != null
            && plugin.IsConnected
            && !plugin.IsHost
            && (explosion.enemy || explosion.harmless);
        if (enemyExplosion)
        {
            enemyExplosionDepth++;
        }
        return enemyExplosion;
    }

    internal static void ExitExplosion(bool entered)
    {
        if (entered)
        {
            // Never drops below zero, even after an unmatched exit.
            enemyExplosionDepth = System.Math.Max(0, enemyExplosionDepth - 1);
        }
    }

    private static bool Route(Rigidbody body, Vector3 value, Vector3 point, ForceMode mode,
        PropForceAction action)
    {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        // The plugin's RoutePropForce result decides whether the force counts as routed; inside an
        // enemy explosion nothing is routed.
        return enemyExplosionDepth == 0
               && plugin != null && plugin.RoutePropForce(body, value, point, mode, action);
    }

    internal static void Add(Rigidbody body, Vector3 force, ForceMode mode)
    {
        if (body == null) return;
        // The force is applied locally when it was not routed, and also when it was routed but the
        // body is not kinematic. Only routed kinematic bodies skip the local call.
        if (!Route(body, force, body.worldCenterOfMass, mode, PropForceAction.Add) || !body.isKinematic)
            body.AddForce(force, mode);
    }

    internal static void AddDefault(Rigidbody body, Vector3 force)
    {
        // ForceMode.Force is the mode used when a caller passes none.
        Add(body, force, ForceMode.Force);
    }

    internal static void AtPoint(Rigidbody body, Vector3 force, Vector3 point, ForceMode mode)
    {
        if (body == null) return;
        if (!Route(body, force, point, mode, PropForceAction.AtPoint) || !body.isKinematic)
            body.AddForceAtPosition(force, point, mode);
    }

    internal static void Velocity(Rigidbody body, Vector3 velocity)
    {
        if (body == null) return;
        // A direct velocity set is reported to the plugin as a VelocityChange at the centre of
        // mass. The same routed-and-kinematic rule decides whether it is also set locally.
        if (!Route(body, velocity, body.worldCenterOfMass, ForceMode.VelocityChange,
                PropForceAction.Velocity) || !body.isKinematic)
            body.velocity = velocity;
    }
}
