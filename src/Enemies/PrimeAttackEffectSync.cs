/*
 * Mirrors the visual side of Sisyphus Prime and Minos Prime attacks from the host to the other
 * players. Harmony patches on the host call Publish with a numeric effect kind, a limb and two
 * vectors, which are encoded and broadcast reliably. Clients decode them in Receive, drop anything
 * not newer than the last accepted sequence, and queue them per enemy. Update drains that queue
 * through TryApply and Apply, which spawn inert copies of the boss's own effect prefabs via Visual
 * and track long-lived ones per enemy so later kinds can remove them. PrimeNativeSpawnCapture
 * covers trail and rubble objects spawned inside two boss methods by reading their placement in
 * LateUpdate.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies
{
    /// <summary>
    /// Host and client paths share these static fields; only Reset clears them, so tracked visuals
    /// and sequence counters otherwise carry over between scenes.
    /// </summary>
    internal static class PrimeAttackEffectSync
    {
        /// <summary>
        /// Client-side queue of decoded effects; Receive adds each one under its enemy network id
        /// and Update drains it.
        /// </summary>
        private static readonly OrderedEffectQueue<Effect> pending = new OrderedEffectQueue<Effect>(128);
        /// <summary>
        /// Held in a field so Update hands the queue the same delegate every frame instead of
        /// converting the method group on each call.
        /// </summary>
        private static readonly Func<Effect, bool> applyPending = TryApply;
        /// <summary>
        /// Unscaled time before which further presentation failures are not logged, limiting
        /// TryApply to one warning per five seconds.
        /// </summary>
        private static float nextFailureWarning;
        /// <summary>
        /// Host's outgoing counter; Publish increments it before each message and skips zero, so
        /// zero can mean nothing received on clients.
        /// </summary>
        private static uint sequence;
        /// <summary>
        /// Client's newest accepted sequence; zero means none accepted since Reset.
        /// </summary>
        private static uint lastReceived;
        /// <summary>
        /// Swing-snake visuals per enemy, kept so kind 3 can remove them all at once; Apply caps
        /// each list at 16.
        /// </summary>
        private static readonly Dictionary<uint, List<GameObject>> snakes = new Dictionary<uint, List<GameObject>>();
        /// <summary>
        /// At most one projectile-charge visual per enemy, replaced by kind 4 and removed by kind
        /// 5.
        /// </summary>
        private static readonly Dictionary<uint, GameObject> charges = new Dictionary<uint, GameObject>();
        /// <summary>
        /// At most one Sisyphus explosion-charge visual per enemy, replaced by kind 7 and removed
        /// by kind 8.
        /// </summary>
        private static readonly Dictionary<uint, GameObject> explosionCharges = new Dictionary<uint, GameObject>();

        /// <summary>
        /// Decoded form of one message; depending on Kind, From holds a position, a direction (kind
        /// 11) or Euler angles (kind 15).
        /// </summary>
        private sealed class Effect
        {
            public uint Enemy;
            public uint Sequence;
            public byte Kind;
            /// <summary>
            /// Index into the boss's swingLimbs, read only by kinds 2 and 13.
            /// </summary>
            public int Limb;
            public Vector3 Point;
            public Vector3 From;
            /// <summary>
            /// Seconds the host expects the sparkle explosion to last; only kind 1 uses it.
            /// </summary>
            public float Duration;
            /// <summary>
            /// Client unscaled time at receipt, so kind 1 can subtract the time already spent
            /// waiting in the queue.
            /// </summary>
            public float Received;
        }

        /// <summary>
        /// Destroys every tracked visual before clearing the maps, since clearing alone would leave
        /// the objects in the scene; the null checks skip objects Unity has already destroyed, such
        /// as ones whose timed Destroy has fired.
        /// </summary>
        internal static void Reset()
        {
            foreach (List<GameObject> visuals in snakes.Values)
                foreach (GameObject visual in visuals)
                    if (visual != null) UnityEngine.Object.Destroy(visual);
            foreach (GameObject visual in charges.Values)
                if (visual != null) UnityEngine.Object.Destroy(visual);
            foreach (GameObject visual in explosionCharges.Values)
                if (visual != null) UnityEngine.Object.Destroy(visual);
            snakes.Clear(); charges.Clear(); explosionCharges.Clear(); pending.Clear();
            // Both counters return to zero, so the next host message is numbered 1 and the next
            // client message is accepted whatever its number.
            sequence = lastReceived = 0;
        }

        /// <summary>
        /// Host-side entry point called by the patches; kind selects the branch in Apply, and point
        /// and from stay at the origin when a kind does not need them.
        /// </summary>
        internal static void Publish(MonoBehaviour boss, byte kind, int limb = 0, Vector3 point = default(Vector3), Vector3 from = default(Vector3))
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            // Sends nothing unless this instance is the connected host with at least one other
            // player, so solo play and clients never broadcast.
            if (plugin == null || !plugin.IsConnected || !plugin.IsHost || plugin.Network.Players.Count <= 1 || boss == null) return;
            EnemyIdentifier enemy = boss.GetComponent<EnemyIdentifier>();
            if (enemy == null) return;
            uint enemyId = plugin.GetEnemyNetworkId(enemy);
            // Zero is treated as no network id; clients could not resolve such an enemy, so
            // nothing is sent.
            if (enemyId == 0) return;
            // After 4294967295 the counter wraps to 0, which is bumped to 1 so zero stays
            // reserved.
            if (++sequence == 0) sequence = 1;
            float duration = 0.75f;
            SisyphusPrime sisyphus = boss as SisyphusPrime;
            ObjectActivator activator = sisyphus != null && sisyphus.sparkleExplosion != null ? sisyphus.sparkleExplosion.GetComponent<ObjectActivator>() : null;
            // Only for Sisyphus with an ObjectActivator on sparkleExplosion: the activator delay
            // is divided by the speed modifier (floored at 0.01) and clamped to 0.05–15 s.
            // Example: delay 1.5 at speed 2 gives 0.75; at speed 0 the divisor becomes 0.01 and
            // 150 clamps to 15.
            if (activator != null) duration = Mathf.Clamp(activator.delay / Mathf.Max(0.01f, enemy.totalSpeedModifier), 0.05f, 15f);
            plugin.Network.BroadcastReliable(MessageType.PrimeAttackEffect, PrimeAttackEffectCodec.Encode(new PrimeAttackEffectData { Sequence = sequence, Enemy = enemyId, Kind = kind, Limb = limb, X = point.x, Y = point.y, Z = point.z, FromX = from.x, FromY = from.y, FromZ = from.z, Duration = duration }));
        }

        internal static void Receive(uint sender, byte[] bytes)
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            // Accepted only on a connected client and only from sender 1; anything else is dropped
            // before decoding.
            if (plugin == null || !plugin.IsConnected || plugin.IsHost || sender != 1u) return;
            PrimeAttackEffectData data = PrimeAttackEffectCodec.Decode(bytes);
            Effect effect = new Effect { Sequence = data.Sequence, Enemy = data.Enemy, Kind = data.Kind, Limb = data.Limb, Point = new Vector3(data.X, data.Y, data.Z), From = new Vector3(data.FromX, data.FromY, data.FromZ), Duration = data.Duration, Received = Time.unscaledTime };
            // The signed difference of the uint sequences survives wraparound: with lastReceived
            // 4294967295 and a new sequence 1, the difference wraps to 2, positive, so it is
            // accepted; a repeat gives 0 and an older one a negative value, both dropped.
            if (lastReceived != 0 && unchecked((int)(effect.Sequence - lastReceived)) <= 0) return;
            // Recorded at receipt rather than when applied, so newer messages are accepted while
            // this one still waits in the queue.
            lastReceived = effect.Sequence;
            pending.Enqueue(effect.Enemy, effect, Time.unscaledTime);
        }

        internal static void Update()
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected || plugin.IsHost) return;
            // TryApply returns false only when Apply could not act yet (scene snapshot not ready
            // or enemy not found) and true once the effect is finished with, whether it succeeded
            // or not.
            pending.Process(Time.unscaledTime, 1f, 16, applyPending);
        }

        private static bool TryApply(Effect effect)
        {
            // An exception counts as finished (true), so a failing effect is discarded instead of
            // being offered again; the log is throttled to once per five seconds of unscaled time.
            try { return Apply(effect); }
            catch (Exception ex) { if (Time.unscaledTime >= nextFailureWarning) { nextFailureWarning = Time.unscaledTime + 5f; BloodlinkPlugin.Instance?.LogPresentationWarning("Prime effect discarded after presentation failure: " + ex.Message); } return true; }
        }

        /// <summary>
        /// Builds a harmless look-alike of a prefab: the copy is created under an inactive holder,
        /// so its components get no Awake or OnEnable while their damaging and triggering parts are
        /// switched off, and only afterwards is it moved into the world and activated. A null
        /// prefab returns null.
        /// </summary>
        private static GameObject Visual(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent = null, bool keepPhysics = false)
        {
            if (prefab == null) return null;
            GameObject holder = new GameObject("Bloodlink inactive Prime effect");
            holder.SetActive(false);
            // The finally destroys the holder in every case; if something throws before
            // reparenting, the half-prepared copy is still under the holder and goes with it.
            try
            {
                // instantiateInWorldSpace is false so the copy keeps the prefab's local transform;
                // its world pose is set two lines below.
                GameObject visual = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
                visual.AddComponent<RemotePrimeEffectMarker>();
                visual.transform.SetPositionAndRotation(position, rotation);
                // Explosions are disabled, made harmless with zero damage, and their renderers
                // hidden, so the copy shows its other effects without the blast.
                foreach (Explosion explosion in visual.GetComponentsInChildren<Explosion>(true)) { explosion.enabled = false; explosion.harmless = true; explosion.damage = 0; foreach (Renderer renderer in explosion.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false; }
                // Colliders stay on only when keepPhysics is set, which Apply does for rubble.
                if (!keepPhysics) foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                foreach (SwingCheck2 check in visual.GetComponentsInChildren<SwingCheck2>(true)) { check.damaging = false; check.enabled = false; }
                // Each ObjectActivator is disarmed on every trigger and its pending Invoke calls
                // are cancelled, so activating the copy cannot switch on the objects the activator
                // controls.
                foreach (ObjectActivator activator in visual.GetComponentsInChildren<ObjectActivator>(true)) { activator.onAwake = false; activator.dontActivateOnEnable = true; activator.reactivateOnEnable = false; activator.activateOnDisable = false; activator.CancelInvoke(); activator.enabled = false; }
                foreach (PhysicalShockwave shockwave in visual.GetComponentsInChildren<PhysicalShockwave>(true)) shockwave.enabled = false;
                foreach (Projectile projectile in visual.GetComponentsInChildren<Projectile>(true)) projectile.enabled = false;
                // Looping sources are left untouched; one-shot sources are stopped and disabled
                // before activation.
                foreach (AudioSource source in visual.GetComponentsInChildren<AudioSource>(true)) if (!source.loop) { source.playOnAwake = false; source.Stop(); source.enabled = false; }
                // worldPositionStays keeps the pose set above when moving under the final parent,
                // or to the scene root when parent is null.
                visual.transform.SetParent(parent, true);
                // Activation comes after every disabling step, so this is the first point at which
                // the copy's components run.
                visual.SetActive(true);
                return visual;
            }
            finally { UnityEngine.Object.Destroy(holder); }
        }

        /// <summary>
        /// Rotation looking from position toward the camera, so flashes face the local player;
        /// Vector3.forward is used without a camera controller, and identity when the camera is
        /// within 0.01 units.
        /// </summary>
        private static Quaternion FaceCamera(Vector3 position)
        {
            CameraController camera = MonoSingleton<CameraController>.Instance;
            Vector3 direction = camera != null ? camera.transform.position - position : Vector3.forward;
            return direction.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(direction) : Quaternion.identity;
        }

        /// <summary>
        /// Yaw-only rotation along direction with height dropped; when the flattened vector is near
        /// zero (squared length at most 0.0001), as for a straight-up direction, fallback is
        /// returned.
        /// </summary>
        private static Quaternion FlatRotation(Vector3 direction, Quaternion fallback)
        {
            direction.y = 0; return direction.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(direction.normalized, Vector3.up) : fallback;
        }

        /// <summary>
        /// Presents one effect. False is returned only while the scene snapshot is not ready or the
        /// enemy is not found; every other path returns true, including missing prefabs and unknown
        /// kinds.
        /// </summary>
        private static bool Apply(Effect e)
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.Network.SceneSnapshotSyncReady) return false;
            EnemyIdentifier enemy = plugin.FindNetworkEnemy(e.Enemy);
            if (enemy == null) return false;
            SisyphusPrime sisyphus = enemy.GetComponent<SisyphusPrime>();
            MinosPrime minos = enemy.GetComponent<MinosPrime>();
            // An enemy that is neither Prime returns true, so the effect is dropped rather than
            // kept.
            if (sisyphus == null && minos == null) return true;
            // Both bosses expose fields with the same names, so the branches below read them
            // through these locals and test the concrete type only where behavior differs.
            Transform bone = sisyphus != null ? sisyphus.aimingBone : minos.aimingBone;
            Transform[] limbs = sisyphus != null ? sisyphus.swingLimbs : minos.swingLimbs;
            GameObject snake = sisyphus != null ? sisyphus.swingSnake : minos.swingSnake;
            GameObject charge = sisyphus != null ? sisyphus.projectileCharge : minos.projectileCharge;
            GameObject trail = sisyphus != null ? sisyphus.attackTrail : minos.attackTrail;
            GameObject rubble = sisyphus != null ? sisyphus.rubble : minos.rubble;
            GameObject bigRubble = sisyphus != null ? sisyphus.bigRubble : minos.bigRubble;
            GameObject parryable = sisyphus != null ? sisyphus.parryableFlash : minos.parryableFlash;
            GameObject warning = sisyphus != null ? sisyphus.warningFlash : minos.warningFlash;
            // Projectile charges sit on swing limb 1 for Sisyphus and limb 0 for Minos.
            int projectileChargeLimb = minos == null ? 1 : 0;
            if (e.Kind == 1 && sisyphus != null)
            {
                // Kind 1, Sisyphus only: sparkle explosion at the target, its line drawn back to
                // From, which the telegraph patch sets to limb 1's position.
                GameObject explosion = Visual(sisyphus.sparkleExplosion, e.Point, Quaternion.identity);
                if (explosion != null)
                {
                    LineRenderer line = explosion.GetComponentInChildren<LineRenderer>(true);
                    if (line != null) { line.positionCount = 2; line.SetPosition(0, e.Point); line.SetPosition(1, e.From); }
                    // Lifetime is what remains of the host's Duration after the queue delay,
                    // floored at 0.05, plus 0.15. Example: Duration 0.75 received 0.3 s ago gives
                    // 0.45 + 0.15 = 0.6 s; received 2 s ago gives 0.05 + 0.15 = 0.2 s.
                    UnityEngine.Object.Destroy(explosion, Mathf.Max(0.05f, e.Duration - (Time.unscaledTime - e.Received)) + 0.15f);
                }
            }
            else if ((e.Kind == 2 || e.Kind == 13) && limbs != null && e.Limb < limbs.Length && bone != null)
            {
                // Kinds 2 and 13: swing snake 4 units ahead of the aiming bone, parented to the
                // enemy so it moves with it.
                GameObject visual = Visual(snake, bone.position + enemy.transform.forward * 4f, Quaternion.identity, enemy.transform);
                if (visual == null) return true;
                // For Minos the first child is aimed: straight up for kind 13, otherwise toward
                // From unless From lies within 0.01 units of it.
                if (minos != null && visual.transform.childCount > 0) { Transform beam = visual.transform.GetChild(0); if (e.Kind == 13) beam.rotation = Quaternion.LookRotation(Vector3.up); else if ((e.From - beam.position).sqrMagnitude > 0.0001f) beam.LookAt(e.From); }
                AttackTrail attackTrail = visual.GetComponentInChildren<AttackTrail>(true);
                // Kind 13 leaves the trail unbound; other kinds tie it to the swinging limb and
                // the aiming bone.
                if (attackTrail != null && e.Kind != 13) { attackTrail.target = limbs[e.Limb]; attackTrail.pivot = bone; }
                List<GameObject> active;
                if (!snakes.TryGetValue(e.Enemy, out active)) snakes[e.Enemy] = active = new List<GameObject>();
                // The oldest entry is destroyed once 16 are held; entries are not pruned when
                // their 4-second timers fire, so the list can contain destroyed objects.
                if (active.Count >= 16) { UnityEngine.Object.Destroy(active[0]); active.RemoveAt(0); }
                active.Add(visual);
                UnityEngine.Object.Destroy(visual, 4f);
            }
            else if (e.Kind == 3)
            {
                // Kind 3 ends the swing: each tracked snake for the enemy is destroyed 0.1 s later
                // and the list is dropped.
                List<GameObject> active;
                if (snakes.TryGetValue(e.Enemy, out active)) { foreach (GameObject visual in active) if (visual != null) UnityEngine.Object.Destroy(visual, 0.1f); snakes.Remove(e.Enemy); }
            }
            else if (e.Kind == 4)
            {
                // Kind 4 first destroys any existing charge so only one exists per enemy, then
                // attaches a new one to the charge limb with a 5-second lifetime.
                GameObject existing;
                if (charges.TryGetValue(e.Enemy, out existing) && existing != null) UnityEngine.Object.Destroy(existing);
                // When the limb array is too short or the slot is empty, no new charge is made,
                // but the old one is still destroyed.
                if (limbs != null && limbs.Length > projectileChargeLimb && limbs[projectileChargeLimb] != null)
                {
                    Transform limb = limbs[projectileChargeLimb];
                    GameObject visual = Visual(charge, limb.position, limb.rotation, limb);
                    if (visual != null) { charges[e.Enemy] = visual; UnityEngine.Object.Destroy(visual, 5f); }
                }
            }
            else if (e.Kind == 5)
            {
                // Kind 5 removes the charge; the map entry goes even if the object was already
                // destroyed.
                GameObject visual;
                if (charges.TryGetValue(e.Enemy, out visual) && visual != null) UnityEngine.Object.Destroy(visual);
                charges.Remove(e.Enemy);
            }
            else if (e.Kind == 6)
            {
                // Kind 6, the teleport: Sisyphus gets a 0.5 s trail from the old position (From)
                // to the new one (Point); Minos gets none here.
                GameObject trace = minos == null ? Visual(trail, e.From, Quaternion.identity) : null;
                if (trace != null)
                {
                    LineRenderer line = trace.GetComponentInChildren<LineRenderer>();
                    if (line != null) { line.positionCount = 2; line.SetPosition(0, e.From); line.SetPosition(1, e.Point); }
                    UnityEngine.Object.Destroy(trace, 0.5f);
                }
                GameObject rubbleEffect = rubble;
                float length = Vector3.Distance(e.From, e.Point);
                // Samples the path every 3 units from From and casts down from 1 unit above each
                // sample for up to 3 units onto environment geometry; each hit spawns rubble with
                // random yaw and live colliders. Example: a 10-unit teleport samples at 0, 3, 6
                // and 9.
                if (rubbleEffect != null && length > 0.01f)
                    for (float distance = 0; distance < length; distance += 3)
                        if (Physics.Raycast(Vector3.Lerp(e.From, e.Point, distance / length) + Vector3.up, Vector3.down, out RaycastHit hit, 3f, LayerMaskDefaults.Get(LMD.Environment)))
                            Visual(rubbleEffect, hit.point, Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0), null, true);
                CameraController camera = MonoSingleton<CameraController>.Instance;
                if (camera != null) camera.CameraShake(0.5f);
            }
            else if (e.Kind == 7 && sisyphus != null)
            {
                // Kind 7, Sisyphus only: replaces any explosion charge with a new one at the
                // aiming bone, or at the enemy root without one; it is not parented and lives 5 s.
                GameObject existing;
                if (explosionCharges.TryGetValue(e.Enemy, out existing) && existing != null) UnityEngine.Object.Destroy(existing);
                GameObject visual = Visual(sisyphus.explosionChargeEffect, bone != null ? bone.position : enemy.transform.position, bone != null ? bone.rotation : enemy.transform.rotation);
                if (visual != null) { explosionCharges[e.Enemy] = visual; UnityEngine.Object.Destroy(visual, 5f); }
            }
            else if (e.Kind == 8)
            {
                // Kind 8 removes it; the host sends this kind both when the explosion fires and
                // when Sisyphus is parried.
                GameObject visual;
                if (explosionCharges.TryGetValue(e.Enemy, out visual) && visual != null) UnityEngine.Object.Destroy(visual);
                explosionCharges.Remove(e.Enemy);
            }
            else if (e.Kind == 9)
            {
                // Kinds 9 and 10 spawn the parryable and unparryable flashes at Point facing the
                // camera, scaling the prefab by 10 or 5 for Minos and 30 or 15 for Sisyphus.
                GameObject visual = Visual(parryable, e.Point, FaceCamera(e.Point));
                if (visual != null) visual.transform.localScale *= minos != null ? 10f : 30f;
            }
            else if (e.Kind == 10)
            {
                GameObject visual = Visual(warning, e.Point, FaceCamera(e.Point));
                if (visual != null) visual.transform.localScale *= minos != null ? 5f : 15f;
            }
            else if (e.Kind == 11)
            {
                // Kind 11: big rubble at Point, turned toward the flattened From, which the Rubble
                // patch fills with the boss's forward vector; the enemy's rotation is the
                // fallback.
                Visual(bigRubble, e.Point, FlatRotation(e.From, enemy.transform.rotation), null, true);
            }
            else if (e.Kind == 12)
            {
                // Kind 12: a 0.5 s trail from From to Point, plus big rubble at Point facing along
                // the travel direction.
                GameObject trace = Visual(trail, e.From, Quaternion.identity);
                if (trace != null)
                {
                    LineRenderer line = trace.GetComponentInChildren<LineRenderer>(true);
                    if (line != null) { line.positionCount = 2; line.SetPosition(0, e.From); line.SetPosition(1, e.Point); }
                    UnityEngine.Object.Destroy(trace, 0.5f);
                }
                Visual(bigRubble, e.Point, FlatRotation(e.Point - e.From, enemy.transform.rotation), null, true);
            }
            // Kinds 14 and 15 come from PrimeNativeSpawnCapture and are tested in a second chain
            // that kinds 1 to 13 never match. Kind 15 reads From as Euler angles, matching what
            // the capture publishes for rubble.
            if (e.Kind == 14)
            {
                GameObject visual = Visual(trail, e.From, Quaternion.identity);
                if (visual != null)
                {
                    LineRenderer line = visual.GetComponentInChildren<LineRenderer>(true);
                    // useWorldSpace is forced on because the capture converted the endpoints to
                    // world space before publishing.
                    if (line != null) { line.useWorldSpace = true; line.positionCount = 2; line.SetPosition(0, e.From); line.SetPosition(1, e.Point); }
                    UnityEngine.Object.Destroy(visual, 0.5f);
                }
            }
            else if (e.Kind == 15) Visual(bigRubble, e.Point, Quaternion.Euler(e.From), null, true);
            // Reached for every kind, known or not, so unrecognized kinds are consumed without
            // effect.
            return true;
        }
    }

    /// <summary>
    /// Each patch below runs after the named SisyphusPrime method on every instance, and Publish
    /// filters to the networked host. The telegraph sends the target as Point and limb 1's position
    /// as From, falling back to the boss root.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(SisyphusPrime), "DelayedExplosion")] internal static class SisyphusDelayedTelegraphPatch { private static void Postfix(SisyphusPrime __instance, Vector3 target) { PrimeAttackEffectSync.Publish(__instance, 1, 0, target, __instance.swingLimbs != null && __instance.swingLimbs.Length > 1 && __instance.swingLimbs[1] != null ? __instance.swingLimbs[1].position : __instance.transform.position); } }
    [HarmonyLib.HarmonyPatch(typeof(SisyphusPrime), "SnakeSwingStart")] internal static class SisyphusSnakeVisualPatch { private static void Postfix(SisyphusPrime __instance, int limb) { PrimeAttackEffectSync.Publish(__instance, 2, limb); } }
    [HarmonyLib.HarmonyPatch(typeof(SisyphusPrime), "DamageStop")] internal static class SisyphusSnakeStopVisualPatch { private static void Postfix(SisyphusPrime __instance) { PrimeAttackEffectSync.Publish(__instance, 3); } }
    [HarmonyLib.HarmonyPatch(typeof(SisyphusPrime), "ProjectileCharge")] internal static class SisyphusChargeVisualPatch { private static void Postfix(SisyphusPrime __instance) { PrimeAttackEffectSync.Publish(__instance, 4); } }
    [HarmonyLib.HarmonyPatch(typeof(SisyphusPrime), "ProjectileShoot")] internal static class SisyphusChargeStopVisualPatch { private static void Postfix(SisyphusPrime __instance) { PrimeAttackEffectSync.Publish(__instance, 5); } }
    /// <summary>
    /// The prefix stores the aiming-bone position before the teleport in Harmony's __state; the
    /// postfix receives it after the move, so From is the old spot and Point the new one.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(SisyphusPrime), "Teleport")] internal static class SisyphusTeleportVisualPatch { private static void Prefix(SisyphusPrime __instance, out Vector3 __state) { __state = __instance.aimingBone != null ? __instance.aimingBone.position : __instance.transform.position; } private static void Postfix(SisyphusPrime __instance, Vector3 __state) { PrimeAttackEffectSync.Publish(__instance, 6, 0, __instance.transform.position, __state); } }
    [HarmonyLib.HarmonyPatch(typeof(SisyphusPrime), "Vibrate")] internal static class SisyphusExplosionChargeVisualPatch { private static void Postfix(SisyphusPrime __instance) { PrimeAttackEffectSync.Publish(__instance, 7, 0, __instance.aimingBone != null ? __instance.aimingBone.position : __instance.transform.position); } }
    [HarmonyLib.HarmonyPatch(typeof(SisyphusPrime), "Explosion")] internal static class SisyphusExplosionChargeStopPatch { private static void Postfix(SisyphusPrime __instance) { PrimeAttackEffectSync.Publish(__instance, 8); } }
    /// <summary>
    /// Parrying also clears the explosion charge, reusing kind 8.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(SisyphusPrime), "GotParried")] internal static class SisyphusParriedChargeStopPatch { private static void Postfix(SisyphusPrime __instance) { PrimeAttackEffectSync.Publish(__instance, 8); } }
    /// <summary>
    /// Flashes are placed at the weak point when there is one, otherwise at the boss root.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(SisyphusPrime), "Parryable")] internal static class SisyphusParryableFlashPatch { private static void Postfix(SisyphusPrime __instance) { EnemyIdentifier e = __instance.GetComponent<EnemyIdentifier>(); PrimeAttackEffectSync.Publish(__instance, 9, 0, e != null && e.weakPoint != null ? e.weakPoint.transform.position : __instance.transform.position); } }
    [HarmonyLib.HarmonyPatch(typeof(SisyphusPrime), "Unparryable")] internal static class SisyphusUnparryableFlashPatch { private static void Postfix(SisyphusPrime __instance) { EnemyIdentifier e = __instance.GetComponent<EnemyIdentifier>(); PrimeAttackEffectSync.Publish(__instance, 10, 0, e != null && e.weakPoint != null ? e.weakPoint.transform.position : __instance.transform.position); } }
    /// <summary>
    /// Point is one unit ahead of the boss, and From carries the forward vector itself, a direction
    /// rather than a position.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(SisyphusPrime), "Rubble")] internal static class SisyphusRubbleVisualPatch { private static void Postfix(SisyphusPrime __instance) { PrimeAttackEffectSync.Publish(__instance, 11, 0, __instance.transform.position + __instance.transform.forward, __instance.transform.forward); } }
    /// <summary>
    /// Attached by Instantiate to trail and rubble objects; execution order 2000 runs its
    /// LateUpdate after default-order scripts, so changes they make that frame are seen before it
    /// publishes once and removes itself.
    /// </summary>
    [DefaultExecutionOrder(2000)]
    internal sealed class PrimeNativeSpawnCapture : MonoBehaviour
    {
        /// <summary>
        /// The boss that spawned the object; if it is gone by LateUpdate nothing is sent.
        /// </summary>
        internal MonoBehaviour Owner;
        internal byte Kind;
        private void LateUpdate()
        {
            if (Owner != null)
            {
                // Kind 14 sends the line's endpoints; the other kind, 15, sends the object's
                // position and its rotation as Euler angles in From.
                if (Kind == 14)
                {
                    LineRenderer line = GetComponentInChildren<LineRenderer>(true);
                    if (line != null && line.positionCount >= 2)
                    {
                        Vector3 start = line.GetPosition(0), end = line.GetPosition(line.positionCount - 1);
                        // Local line points are converted so Apply can draw them in world space.
                        if (!line.useWorldSpace) { start = line.transform.TransformPoint(start); end = line.transform.TransformPoint(end); }
                        // The last point becomes Point and the first From, matching kind 14 in
                        // Apply, which draws from From to Point.
                        PrimeAttackEffectSync.Publish(Owner, Kind, 0, end, start);
                    }
                }
                else PrimeAttackEffectSync.Publish(Owner, Kind, 0, transform.position, transform.rotation.eulerAngles);
            }
            // Runs whether or not anything was published, so the capture acts on its first
            // LateUpdate only.
            enabled = false; Destroy(this);
        }
        /// <summary>
        /// Called in place of Object.Instantiate by the patched boss methods; it always spawns the
        /// object first and only adds a capture on a connected host with other players whose actor
        /// is a Prime.
        /// </summary>
        internal static GameObject Instantiate(GameObject prefab, Vector3 position, Quaternion rotation, MonoBehaviour actor)
        {
            GameObject visual = UnityEngine.Object.Instantiate(prefab, position, rotation);
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            MinosPrime minos = actor as MinosPrime;
            SisyphusPrime sisyphus = actor as SisyphusPrime;
            if (plugin == null || !plugin.IsConnected || !plugin.IsHost || plugin.Network.Players.Count <= 1 || (minos == null && sisyphus == null)) return visual;
            GameObject attackTrail = minos != null ? minos.attackTrail : sisyphus.attackTrail, landRubble = minos != null ? minos.bigRubble : sisyphus.bigRubble;
            // Prefabs are matched by reference against the boss's own attackTrail and bigRubble:
            // trail gives kind 14, rubble 15, anything else 0 and no capture.
            byte kind = ReferenceEquals(prefab, attackTrail) ? (byte)14 : ReferenceEquals(prefab, landRubble) ? (byte)15 : (byte)0;
            if (kind != 0) { PrimeNativeSpawnCapture capture = visual.AddComponent<PrimeNativeSpawnCapture>(); capture.Owner = actor; capture.Kind = kind; }
            return visual;
        }
    }
    /// <summary>
    /// Patches Minos Prime's AirRaycastAttack and Sisyphus Prime's DropAttackActivate.
    /// </summary>
    [HarmonyLib.HarmonyPatch] internal static class PrimeImpactSpawnPatch
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() { yield return HarmonyLib.AccessTools.Method(typeof(MinosPrime), "AirRaycastAttack"); yield return HarmonyLib.AccessTools.Method(typeof(SisyphusPrime), "DropAttackActivate"); }
        /// <summary>
        /// Hands the instructions to FraudInstantiationInstructions.Rewrite together with
        /// UnityEngine.Object and PrimeNativeSpawnCapture.Instantiate, which takes the spawning
        /// boss after position and rotation.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions) { return FraudInstantiationInstructions.Rewrite(instructions, typeof(UnityEngine.Object), HarmonyLib.AccessTools.Method(typeof(PrimeNativeSpawnCapture), "Instantiate")); }
    }
}
