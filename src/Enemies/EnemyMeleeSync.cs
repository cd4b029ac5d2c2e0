/*
 * Replicates enemy melee hits and enemy projectiles between host and clients. Harmony postfixes on
 * SwingCheck2's DamageStart and DamageStop register and unregister swings on the host. Each Update
 * periodically rescans the scene for missed swings, then sweeps every active swing's colliders
 * against each remote player's predicted position. Accepted hits pass through a shared hit ledger
 * before authoritative vitals are written. EnemyProjectileCodec packs projectile states into
 * bounded, validated binary batches, and RemoteEnemyProjectile applies decoded states to a local
 * Projectile, smoothing toward predicted positions or flying straight once parried.
 */
using System;
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies
{
    internal static class EnemyMeleeSync
    {
        /// <summary>
        /// Pairs a swing with its position at the end of the last Update, so the next Update can
        /// derive how far the swing moved in one frame.
        /// </summary>
        private sealed class Attack
        {
            public SwingCheck2 Swing;
            public Vector3 PreviousPosition;
        }

        /// <summary>
        /// Keyed by the swing's Unity instance id, which is also the attack id handed to the hit
        /// ledger.
        /// </summary>
        private static readonly Dictionary<int, Attack> attacks = new Dictionary<int, Attack>();
        /// <summary>
        /// Shared by local swings and external attack ids, so TryAccept decides on duplicate hits
        /// for both.
        /// </summary>
        private static readonly EnemyMeleeHitLedger hits = new EnemyMeleeHitLedger();
        /// <summary>
        /// Reused scratch list, because entries cannot be removed from attacks while the dictionary
        /// is being enumerated.
        /// </summary>
        private static readonly List<int> expired = new List<int>();
        private static int acceptedHits;
        /// <summary>
        /// Unscaled time at which Update next rescans the scene for damaging swings.
        /// </summary>
        private static float nextDiscovery;

        internal static string Diagnostics =>
            "melee: active=" + attacks.Count + ", hits=" + acceptedHits;

        /// <summary>
        /// Runs only on a connected host. A repeated DamageStart for the same swing replaces its
        /// entry and restarts its ledger record, so each swing starts with fresh hit bookkeeping.
        /// </summary>
        internal static void Begin(SwingCheck2 swing)
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsHost || !plugin.IsConnected || swing == null) return;
            // Fills missing identifier and collider references lazily, since Update and
            // TouchesPlayer depend on both.
            if (swing.eid == null) swing.eid = swing.GetComponentInParent<EnemyIdentifier>();
            if (swing.col == null) swing.col = swing.GetComponent<Collider>();
            attacks[swing.GetInstanceID()] = new Attack
            {
                Swing = swing,
                PreviousPosition = swing.transform.position
            };
            hits.BeginAttack(swing.GetInstanceID());
        }

        /// <summary>
        /// Has no host check, so a swing that stops after a disconnect is still removed from both
        /// collections.
        /// </summary>
        internal static void End(SwingCheck2 swing)
        {
            if (swing == null) return;
            attacks.Remove(swing.GetInstanceID());
            hits.EndAttack(swing.GetInstanceID());
        }

        /// <summary>
        /// Clears every static collection and counter, including the discovery timer, so the next
        /// Update rescans immediately.
        /// </summary>
        internal static void Reset()
        {
            attacks.Clear();
            hits.Reset();
            expired.Clear();
            acceptedHits = 0;
            nextDiscovery = 0f;
        }

        internal static void ForgetPlayer(uint playerId)
        {
            hits.ForgetPlayer(playerId);
        }

        /// <summary>
        /// External attacks use the ledger only. They get no collision tests, and their damage
        /// arrives through ApplyExternalDamage.
        /// </summary>
        internal static void BeginExternalAttack(int id) => hits.BeginAttack(id);
        internal static void EndExternalAttack(int id) => hits.EndAttack(id);

        /// <summary>
        /// Returns false when the player is unknown, already at zero health, or the ledger rejects
        /// the hit. Health is floored at zero, so 30 health hit for 50 becomes 0 and is reported as
        /// dead.
        /// </summary>
        internal static bool ApplyExternalDamage(int id, NetworkService network, uint player, int damage)
        {
            if (!network.Players.TryGetValue(player, out PlayerSnapshot snapshot) || snapshot.Health == 0 ||
                !hits.TryAccept(id, player, Time.unscaledTime, damage, false)) return false;
            ushort health = (ushort)Mathf.Max(0, snapshot.Health - damage);
            return network.SetAuthoritativePlayerVitals(player, health, health == 0);
        }

        /// <summary>
        /// Does nothing unless this is a connected host with synced scene snapshots, at least one
        /// other player, and an unpaused time scale.
        /// </summary>
        internal static void Update(NetworkService network)
        {
            if (network == null || !network.IsHost || !network.IsConnected ||
                !network.SceneSnapshotSyncReady || network.Players.Count <= 1 || Time.timeScale <= 0f) return;
            // Every five seconds, catches damaging swings that are not already tracked. Begin
            // repeats its own host checks.
            if (Time.unscaledTime >= nextDiscovery)
            {
                nextDiscovery = Time.unscaledTime + 5f;
                foreach (SwingCheck2 swing in SceneQuery.Find<SwingCheck2>(false))
                    if (swing != null && swing.damaging && !attacks.ContainsKey(swing.GetInstanceID())) Begin(swing);
            }
            expired.Clear();
            float now = Time.unscaledTime;
            foreach (KeyValuePair<int, Attack> pair in attacks)
            {
                Attack attack = pair.Value;
                SwingCheck2 swing = attack.Swing;
                // Drops attacks whose swing is destroyed, no longer damaging, inactive, or whose
                // enemy is missing or dead. Their ids are removed after the loop.
                if (swing == null || !swing.damaging || !swing.gameObject.activeInHierarchy ||
                    swing.eid == null || swing.eid.dead) { expired.Add(pair.Key); continue; }
                // Keeps the entry but tests no players. PreviousPosition is not refreshed on this
                // path.
                if (!swing.enabled || swing.damage <= 0) continue;
                Vector3 delta = swing.transform.position - attack.PreviousPosition;
                // Sweeps only for interpolating swings that moved under 5 units (squared 25).
                // Larger jumps give zero travel, so only the current position is tested.
                Vector3 travel = swing.interpolateBetweenFrames && delta.sqrMagnitude < 25f
                    ? delta : Vector3.zero;
                foreach (PlayerSnapshot player in network.Players.Values)
                {
                    // Skips the host's own player, dead or victorious players, and any player
                    // whose snapshot is older than 0.5 seconds.
                    if (player == null || player.PlayerId == network.LocalPlayerId || player.Health == 0 ||
                        (player.MovementFlags & (PlayerMovementFlags.Dead | PlayerMovementFlags.Victory)) != 0 ||
                        !network.HasFreshPlayerSnapshot(player.PlayerId, 0.5f)) continue;
                    if (swing.ignoreSlidingPlayer &&
                        (player.MovementFlags & PlayerMovementFlags.Sliding) != 0) continue;
                    // Extrapolates the player by one-way latency capped at 0.1 s, with the offset
                    // capped at 2 units. For example, 30 units/s times 0.08 s gives 2.4, which is
                    // clamped to 2.
                    float age = Mathf.Min(network.EstimateOneWayLatencySeconds(player.PlayerId), 0.1f);
                    Vector3 position = player.Position + Vector3.ClampMagnitude(player.Velocity * age, 2f);
                    bool touched = TouchesPlayer(swing.col, position, travel);
                    // Additional colliders are checked only when the main collider missed, and the
                    // first hit ends the search.
                    if (!touched && swing.additionalColliders != null)
                    {
                        foreach (Collider collider in swing.additionalColliders)
                        {
                            if (!TouchesPlayer(collider, position, travel)) continue;
                            touched = true;
                            break;
                        }
                    }
                    if (!touched) continue;
                    // Casts from the enemy's horizontal position at the player's height to the
                    // player. Any environment geometry in between blocks the hit.
                    if (swing.useRaycastCheck)
                    {
                        if (Physics.Linecast(new Vector3(swing.eid.transform.position.x, position.y,
                            swing.eid.transform.position.z), position,
                            LayerMask.GetMask("Environment", "Outdoors", "EnvironmentBaked", "OutdoorsBaked"),
                            QueryTriggerInteraction.Ignore)) continue;
                    }
                    // Scales base damage by the enemy's modifier, rounds, and clamps to 1..200.
                    // For example, 30 times 1.5 gives 45, and 0.3 rounds up to the minimum of 1.
                    int damage = Mathf.Clamp(Mathf.RoundToInt(swing.damage *
                        swing.eid.totalDamageModifier), 1, 200);
                    // The ledger applies the swing's own multiple-hit flag. A rejected hit changes
                    // neither the counter nor vitals.
                    if (!hits.TryAccept(pair.Key, player.PlayerId, now, damage,
                        swing.canHitPlayerMultipleTimes)) continue;
                    acceptedHits++;
                    ushort health = (ushort)Mathf.Max(0, player.Health - damage);
                    network.SetAuthoritativePlayerVitals(player.PlayerId, health, health == 0);
                }
                // Updated after the player loop, so the next frame's travel covers exactly one
                // frame of swing motion.
                attack.PreviousPosition = swing.transform.position;
            }
            foreach (int id in expired)
            {
                attacks.Remove(id);
                hits.EndAttack(id);
            }
        }

        /// <summary>
        /// Samples three points along the player's vertical axis, 0.65 units apart, centred on
        /// position. For each, the segment from (closest collider point minus travel) to that
        /// closest point approximates the collider's path this frame. A hit counts when the segment
        /// passes within 0.6 of the sample.
        /// </summary>
        private static bool TouchesPlayer(Collider collider, Vector3 position, Vector3 travel)
        {
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) return false;
            const float radius = 0.6f;
            for (int i = 0; i < 3; i++)
            {
                Vector3 point = position + Vector3.up * (-0.65f + i * 0.65f);
                // Collider.ClosestPoint returns the point itself when it lies inside the collider,
                // which gives a zero distance.
                Vector3 end = collider.ClosestPoint(point), start = end - travel;
                Vector3 swept = point - start, segment = end - start;
                float sqr = segment.sqrMagnitude;
                // With zero travel the segment collapses, time stays 0, and the test becomes a
                // plain distance check against the closest point.
                float time = sqr > 0.000001f
                    ? Mathf.Clamp01(Vector3.Dot(swept, segment) / sqr) : 0f;
                if ((point - (start + segment * time)).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(SwingCheck2), nameof(SwingCheck2.DamageStart))]
    internal static class RemoteMeleeStartPatch
    {
        private static void Postfix(SwingCheck2 __instance)
        {
            EnemyMeleeSync.Begin(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(SwingCheck2), nameof(SwingCheck2.DamageStop))]
    internal static class RemoteMeleeStopPatch
    {
        private static void Postfix(SwingCheck2 __instance)
        {
            EnemyMeleeSync.End(__instance);
        }
    }

    /// <summary>
    /// Frame is not written per state. ReadState copies it from the batch header.
    /// </summary>
    internal sealed class EnemyProjectileState
    {
        public uint Id;
        public uint Frame;
        public int SafeEnemyType;
        public string PrefabName;
        public string BulletType;
        public string WeaponType;
        public int Damage;
        public float CollisionRadius;
        public bool Explosive;
        public bool Parried;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Velocity;
    }

    /// <summary>
    /// Batch layout is a uint frame, a byte count of 1..8, then each state in the fixed field order
    /// shared by WriteState and ReadState.
    /// </summary>
    internal static class EnemyProjectileCodec
    {
        private const int MaximumBatchCount = 8;
        private const int MaximumPrefabNameBytes = 32;
        private const int MaximumTypeNameBytes = 16;

        /// <summary>
        /// Throws on a zero frame, a null list, or a range that is empty, longer than eight, or
        /// past the list end. The 120-byte figure only sizes the stream's initial capacity.
        /// </summary>
        public static byte[] EncodeBatch(uint frame, IList<EnemyProjectileState> states, int start, int count)
        {
            if (frame == 0 || states == null || start < 0 || count < 1 ||
                count > MaximumBatchCount || start + count > states.Count) throw new ArgumentOutOfRangeException();
            using (var stream = new System.IO.MemoryStream(5 + count * 120))
            using (var writer = new System.IO.BinaryWriter(stream))
            {
                writer.Write(frame);
                writer.Write((byte)count);
                for (int i = 0; i < count; i++) WriteState(writer, states[start + i], frame);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Rejects short payloads, bad headers, and trailing bytes. A truncated state makes
        /// BinaryReader throw EndOfStreamException.
        /// </summary>
        public static List<EnemyProjectileState> DecodeBatch(byte[] payload)
        {
            if (payload == null || payload.Length < 5) throw new System.IO.InvalidDataException("Enemy projectile batch is too short.");
            using (var stream = new System.IO.MemoryStream(payload, false))
            using (var reader = new System.IO.BinaryReader(stream))
            {
                uint frame = reader.ReadUInt32();
                int count = reader.ReadByte();
                if (frame == 0 || count == 0 || count > MaximumBatchCount) throw new System.IO.InvalidDataException("Invalid enemy projectile batch header.");
                var results = new List<EnemyProjectileState>(count);
                for (int i = 0; i < count; i++) results.Add(ReadState(reader, frame));
                if (stream.Position != stream.Length) throw new System.IO.InvalidDataException("Trailing bytes in enemy projectile batch.");
                return results;
            }
        }

        /// <summary>
        /// Rejects a zero id and non-finite vectors before writing anything for that state.
        /// </summary>
        private static void WriteState(System.IO.BinaryWriter writer, EnemyProjectileState state, uint frame)
        {
            if (state == null || state.Id == 0 || !Finite(state.Position) || !Finite(state.Rotation) || !Finite(state.Velocity))
                throw new System.IO.InvalidDataException("Invalid enemy projectile state.");
            writer.Write(state.Id);
            writer.Write(state.SafeEnemyType);
            WriteString(writer, state.PrefabName, MaximumPrefabNameBytes);
            WriteString(writer, state.BulletType, MaximumTypeNameBytes);
            WriteString(writer, state.WeaponType, MaximumTypeNameBytes);
            writer.Write(state.Damage);
            writer.Write(state.CollisionRadius);
            writer.Write(state.Explosive);
            writer.Write(state.Parried);
            WriteVector(writer, state.Position);
            writer.Write(state.Rotation.x); writer.Write(state.Rotation.y);
            writer.Write(state.Rotation.z); writer.Write(state.Rotation.w);
            WriteVector(writer, state.Velocity);
        }

        private static EnemyProjectileState ReadState(System.IO.BinaryReader reader, uint frame)
        {
            var result = new EnemyProjectileState
            {
                Id = reader.ReadUInt32(), Frame = frame, SafeEnemyType = reader.ReadInt32(),
                PrefabName = ReadString(reader, MaximumPrefabNameBytes),
                BulletType = ReadString(reader, MaximumTypeNameBytes), WeaponType = ReadString(reader, MaximumTypeNameBytes),
                Damage = reader.ReadInt32(), CollisionRadius = reader.ReadSingle(), Explosive = reader.ReadBoolean(),
                Parried = reader.ReadBoolean(), Position = ReadVector(reader),
                Rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                Velocity = ReadVector(reader)
            };
            // Squared quaternion length must fall in 0.01..4, so the length must fall in 0.1..2.
            float rotationLengthSquared = result.Rotation.x*result.Rotation.x + result.Rotation.y*result.Rotation.y +
                result.Rotation.z*result.Rotation.z + result.Rotation.w*result.Rotation.w;
            // Validates after reading. The enemy type must be defined, damage must be 0..10000,
            // radius 0..4, and position magnitude at most 1e5. Velocity magnitude is limited to
            // 1e4.
            if (result.Id == 0 || string.IsNullOrEmpty(result.PrefabName) ||
                !Enum.IsDefined(typeof(EnemyType), result.SafeEnemyType) || result.Damage < 0 ||
                result.Damage > 10000 || !Finite(result.CollisionRadius) ||
                result.CollisionRadius < 0f || result.CollisionRadius > 4f ||
                !Finite(result.Position) || result.Position.sqrMagnitude > 1e10f || !Finite(result.Rotation) ||
                rotationLengthSquared < 0.01f || rotationLengthSquared > 4f || !Finite(result.Velocity) || result.Velocity.sqrMagnitude > 1e8f)
                throw new System.IO.InvalidDataException("Invalid enemy projectile state values.");
            return result;
        }

        /// <summary>
        /// The limit counts UTF-8 bytes, not characters, and null is written as an empty string.
        /// The byte-length prefix is only valid because every limit is below 256.
        /// </summary>
        private static void WriteString(System.IO.BinaryWriter writer, string value, int maximumBytes)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty);
            if (bytes.Length > maximumBytes) throw new System.IO.InvalidDataException("Enemy projectile identifier is too long.");
            writer.Write((byte)bytes.Length); writer.Write(bytes);
        }

        /// <summary>
        /// Uses a strict decoder so invalid UTF-8 throws, and rewraps that error as
        /// InvalidDataException.
        /// </summary>
        private static string ReadString(System.IO.BinaryReader reader, int maximumBytes)
        {
            int length = reader.ReadByte();
            if (length > maximumBytes) throw new System.IO.InvalidDataException("Enemy projectile identifier is too long.");
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length) throw new System.IO.EndOfStreamException();
            try { return new System.Text.UTF8Encoding(false, true).GetString(bytes); }
            catch (System.Text.DecoderFallbackException exception)
            { throw new System.IO.InvalidDataException("Invalid enemy projectile identifier encoding.", exception); }
        }

        private static void WriteVector(System.IO.BinaryWriter writer, Vector3 value)
        { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        private static Vector3 ReadVector(System.IO.BinaryReader reader)
        { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
        private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        private static bool Finite(Quaternion value)
        { return Finite(value.x) && Finite(value.y) && Finite(value.z) && Finite(value.w); }
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    /// <summary>
    /// Drives a local copy of a host-owned enemy projectile from network state. The Projectile
    /// component's own behaviour is overridden through its flags.
    /// </summary>
    internal sealed class RemoteEnemyProjectile : MonoBehaviour
    {
        public uint NetworkId { get; private set; }
        private Vector3 targetPosition;
        private Quaternion targetRotation = Quaternion.identity;
        private Vector3 targetVelocity;
        private float stateReceivedAt;
        /// <summary>
        /// Captured once, on the first SetState that finds a Projectile, so an unparried state can
        /// restore them after a parry.
        /// </summary>
        private float originalSpeed;
        private HomingType originalHomingType;
        private bool originalStateCaptured;
        private bool parryMotion;
        private Vector3 parryVelocity;

        public void SetNetworkId(uint id) => NetworkId = id;

        /// <summary>
        /// Resets the projectile flags on every call. A parried state makes it friendly, non-homing
        /// and non-explosive. Otherwise it restores the captured speed and homing type and takes
        /// the explosive flag from state.
        /// </summary>
        public void SetState(EnemyProjectileState state)
        {
            Projectile projectile = GetComponent<Projectile>();
            if (!originalStateCaptured && projectile != null)
            {
                originalSpeed = projectile.speed;
                originalHomingType = projectile.homingType;
                originalStateCaptured = true;
            }
            if (projectile != null)
            {
                // Cleared on every state, whether or not the state is parried.
                projectile.hittingPlayer = false;
                if (state.Parried)
                {
                    projectile.friendly = true;
                    projectile.playerBullet = false;
                    projectile.parried = true;
                    projectile.homingType = HomingType.None;
                    projectile.explosive = false;
                }
                else
                {
                    projectile.friendly = false;
                    projectile.playerBullet = false;
                    projectile.parried = false;
                    projectile.speed = originalSpeed;
                    projectile.homingType = originalHomingType;
                    projectile.explosive = state.Explosive;
                }
            }
            targetPosition = state.Position;
            targetRotation = state.Rotation;
            targetVelocity = state.Velocity;
            parryMotion = state.Parried;
            if (state.Parried) parryVelocity = state.Velocity;
            // Parried projectiles face along their velocity immediately. Near-zero velocity keeps
            // the current facing, since LookRotation needs a direction.
            if (state.Parried && state.Velocity.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(state.Velocity);
            // Start of the extrapolation window used by Update.
            stateReceivedAt = Time.unscaledTime;
        }

        /// <summary>
        /// Ignores results addressed to another projectile id. Position is snapped rather than
        /// smoothed. Positive speed is doubled with a floor of 100, so 40 becomes 100 and 80
        /// becomes 160.
        /// </summary>
        public void ApplyParry(EnemyProjectileParryResult result)
        {
            if (result == null || result.ProjectileId != NetworkId) return;
            targetPosition = result.Position;
            parryVelocity = result.Velocity;
            parryMotion = true;
            transform.position = targetPosition;
            if (parryVelocity.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(parryVelocity);
            Projectile projectile = GetComponent<Projectile>();
            if (projectile != null)
            {
                projectile.friendly = true;
                projectile.parried = true;
                projectile.hittingPlayer = false;
                projectile.homingType = HomingType.None;
                projectile.explosive = false;
                if (projectile.speed > 0f) projectile.speed = Mathf.Max(100f, projectile.speed * 2f);
            }
        }

        /// <summary>
        /// Parried projectiles move in a straight line at parryVelocity. Otherwise the target is
        /// extrapolated by up to 0.1 s and approached with frame-rate-independent smoothing. At 60
        /// fps, 1 - e^(-22/60) is about 0.31 of the remaining gap per frame.
        /// </summary>
        private void Update()
        {
            if (parryMotion)
            {
                transform.position += parryVelocity * Time.unscaledDeltaTime;
                if (parryVelocity.sqrMagnitude > 0.001f)
                    transform.rotation = Quaternion.LookRotation(parryVelocity);
                return;
            }
            float age = Mathf.Clamp(Time.unscaledTime - stateReceivedAt, 0f, 0.1f);
            Vector3 predicted = targetPosition + targetVelocity * age;
            float smoothing = 1f - Mathf.Exp(-22f * Time.unscaledDeltaTime);
            transform.position = Vector3.Lerp(transform.position, predicted, smoothing);
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, smoothing);
        }
    }
}
