/*
 * Lets the host detect when native enemy attacks touch remote players, and lets clients replay
 * enemy physical shockwaves the host spawned. It also holds helpers that hide a pending enemy's
 * parts and clean up remote effect copies. On the host, NativeHostAttackContact is attached by
 * Register and checks its object's damaging parts against each remote player snapshot every
 * LateUpdate. Damage goes through EnemyMeleeSync under an attack id that lives as long as the
 * component. For shockwaves, the host writes a binary record when each enemy wave starts; clients
 * validate, deduplicate, queue and rebuild it from a loaded prefab, and marker-aware patches limit
 * its collisions and material cleanup. NativeInstantiationTargets scans a method's IL for generic
 * Instantiate calls on a given type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies
{
    /// <summary>
    /// Host-side proxy on a native attack object. Each frame it tests remote player snapshot
    /// positions against the object's beam, swords, spear, black hole, mine, grenade or Wicked
    /// parts and applies damage through EnemyMeleeSync. The execution order makes its LateUpdate
    /// run after scripts with a lower order value in the same frame.
    /// </summary>
    [DefaultExecutionOrder(2100)]
    internal sealed class NativeHostAttackContact : MonoBehaviour
    {
        private RevolverBeam beam;
        private LineRenderer beamLine;
        private ThrownSword[] swords;
        private Collider[] swordColliders;
        private MassSpear spear;
        private BlackHoleProjectile hole;
        private Landmine mine;
        private Grenade rocket;
        private Wicked wicked;
        private EnemyIdentifier identity;
        private Collider volume;
        /// <summary>
        /// Becomes true after a LateUpdate reaches its end having copied a non-empty beam. From
        /// then on the beam is no longer tested.
        /// </summary>
        private bool sampledBeam;
        /// <summary>
        /// External attack id, which is the component's instance id. Register opens it and
        /// OnDestroy closes it.
        /// </summary>
        private int attack;
        /// <summary>
        /// Flat buffer of six floats per segment, start xyz then end xyz, filled by
        /// FraudAttackSync.CopyLineSegments. The initial capacity fits 16 segments.
        /// </summary>
        private readonly List<float> segments = new List<float>(96);

        /// <summary>
        /// Adds at most one proxy per object, and only when it has at least one supported attack
        /// component; swords are also searched in inactive children. swordColliders is kept
        /// index-aligned with swords so LateUpdate can pair them. identity is fetched only when a
        /// Wicked is present, because only that path reads it. The external attack opens here, so a
        /// second call returns at the first check and never reopens it.
        /// </summary>
        internal static void Register(GameObject instance)
        {
            if (instance.GetComponent<NativeHostAttackContact>() != null) return;
            RevolverBeam beamSource = instance.GetComponent<RevolverBeam>();
            ThrownSword[] swordList = instance.GetComponentsInChildren<ThrownSword>(true);
            MassSpear spearProjectile = instance.GetComponent<MassSpear>();
            BlackHoleProjectile holeProjectile = instance.GetComponent<BlackHoleProjectile>();
            Landmine mineObject = instance.GetComponent<Landmine>();
            Grenade grenadeObject = instance.GetComponent<Grenade>();
            Wicked trapObject = instance.GetComponent<Wicked>();
            if (beamSource == null && swordList.Length == 0 && spearProjectile == null && holeProjectile == null && mineObject == null && grenadeObject == null && trapObject == null) return;
            NativeHostAttackContact proxy = instance.AddComponent<NativeHostAttackContact>();
            proxy.beam = beamSource;
            proxy.beamLine = beamSource != null ? beamSource.GetComponent<LineRenderer>() : null;
            proxy.swords = swordList;
            proxy.spear = spearProjectile;
            proxy.hole = holeProjectile;
            proxy.mine = mineObject;
            proxy.rocket = grenadeObject;
            proxy.wicked = trapObject;
            proxy.identity = trapObject != null ? instance.GetComponent<EnemyIdentifier>() : null;
            proxy.swordColliders = new Collider[swordList.Length];
            for (int ordinal = 0; ordinal < swordList.Length; ordinal++) proxy.swordColliders[ordinal] = swordList[ordinal].GetComponent<Collider>();
            proxy.volume = instance.GetComponent<Collider>();
            proxy.attack = proxy.GetInstanceID();
            EnemyMeleeSync.BeginExternalAttack(proxy.attack);
        }

        /// <summary>
        /// Samples three points along the player's vertical axis, at -0.9, 0 and +0.9 units from
        /// the snapshot position. Contact counts when the collider's closest point is within 0.72
        /// units of any of them; squared distances avoid a square root. For example, 0.7 units away
        /// gives 0.49, which is within 0.5184 and counts. A missing, disabled or inactive collider
        /// never touches.
        /// </summary>
        private bool Touches(Collider collider, Vector3 player)
        {
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) return false;
            for (int ordinal = -1; ordinal <= 1; ordinal++)
            {
                Vector3 point = player + Vector3.up * (ordinal * 0.9f);
                if ((collider.ClosestPoint(point) - point).sqrMagnitude <= 0.72f * 0.72f) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs only on a connected host with at least one other player, once scene snapshots are
        /// ready, shared simulation is not blocked and time is not paused. Damage is computed per
        /// player and applied once.
        /// </summary>
        private void LateUpdate()
        {
            Networking.NetworkService network = Core.BloodlinkPlugin.Instance?.Network;
            if (network == null || !network.IsConnected || !network.IsHost || network.Players.Count <= 1 ||
                !network.SceneSnapshotSyncReady || Levels.SceneLoadPatch.BlocksSharedWorldSimulation || Time.timeScale <= 0f) return;
            // The beam qualifies only while unsampled, live, an undeflected non-fake enemy beam
            // with positive damage. Its line is copied once per frame and reused for every player.
            bool hasBeam = beam != null && beamLine != null && !sampledBeam && beam.isActiveAndEnabled &&
                beam.beamType == BeamType.Enemy && !beam.fake && !beam.deflected && beam.damage > 0f;
            if (hasBeam) FraudAttackSync.CopyLineSegments(beamLine, segments);
            foreach (Networking.PlayerSnapshot snapshot in network.Players.Values)
            {
                // Skips the local player, players at zero health, snapshots with any bit of mask 5
                // set, and snapshots older than half a second.
                if (snapshot == null || snapshot.PlayerId == network.LocalPlayerId || snapshot.Health == 0 || (snapshot.MovementFlags & 5) != 0 ||
                    !network.HasFreshPlayerSnapshot(snapshot.PlayerId, 0.5f)) continue;
                int damage = 0;
                bool wickedHit = wicked != null && identity != null && !identity.dead && Touches(volume, snapshot.Position);
                // Scales 999 by the enemy's damage modifier and clamps the result to 1..200. A
                // modifier of 1 gives 200, and 0.1 gives 100.
                if (wickedHit) damage = Mathf.Clamp(Mathf.RoundToInt(999f * identity.totalDamageModifier), 1, 200);
                if (hasBeam)
                {
                    // Only whole six-float groups are read. The first segment that touches sets
                    // damage to ten times beam damage, clamped to 1..200, and this replaces any
                    // Wicked value; beam damage 2.5 gives 25.
                    for (int point = 0; point + 5 < segments.Count; point += 6)
                    {
                        if (NativeAttackContactPolicy.TouchesBeam(snapshot.Position, new Vector3(segments[point], segments[point + 1], segments[point + 2]),
                            new Vector3(segments[point + 3], segments[point + 4], segments[point + 5]), beamLine.widthMultiplier))
                        {
                            damage = Mathf.Clamp(Mathf.RoundToInt(beam.damage * 10f), 1, 200);
                            break;
                        }
                    }
                }
                if (swords != null)
                {
                    for (int ordinal = 0; ordinal < swords.Length; ordinal++)
                    {
                        ThrownSword sword = swords[ordinal];
                        // The first active hostile sword whose collider touches raises damage to
                        // at least 30.
                        if (sword != null && sword.active && !sword.friendly && sword.gameObject.activeInHierarchy && Touches(swordColliders[ordinal], snapshot.Position))
                        {
                            damage = Mathf.Max(damage, 30);
                            break;
                        }
                    }
                }
                // A spear that has not hit the player and is not deflected deals 25 times its
                // multiplier, clamped to 1..200. A multiplier of 2 gives 50.
                if (spear != null && !spear.hitPlayer && !spear.deflected && Touches(volume, snapshot.Position))
                    damage = Mathf.Max(damage, Mathf.Clamp(Mathf.RoundToInt(25f * spear.damageMultiplier), 1, 200));
                // The black hole counts only when it is an enemy hole and its resolved target is
                // this snapshot's player.
                var holeTarget = hole != null ? RemoteLegacyTarget.Resolve(hole.target) : null;
                bool holeHit = hole != null && hole.enemy && holeTarget != null && holeTarget.PlayerId == snapshot.PlayerId &&
                    Touches(volume, snapshot.Position);
                // Captured before damage is applied, from health above 10. It later decides
                // whether an impact message is sent.
                bool holeImpact = holeHit && snapshot.Health > 10;
                if (holeHit) damage = Mathf.Max(damage, NativeAttackContactPolicy.BlackHoleDamage(snapshot.Health));
                // Follow-ups run only when ApplyExternalDamage accepts the hit. A Wicked hit calls
                // GetHit, then closes and reopens the same attack id. Returning here skips the
                // remaining players for this frame.
                if (damage > 0 && EnemyMeleeSync.ApplyExternalDamage(attack, network, snapshot.PlayerId, damage))
                {
                    if (wickedHit)
                    {
                        wicked.GetHit();
                        EnemyMeleeSync.EndExternalAttack(attack);
                        EnemyMeleeSync.BeginExternalAttack(attack);
                        return;
                    }
                    if (holeHit)
                    {
                        if (holeImpact) network.SendToPlayer(snapshot.PlayerId, Networking.MessageType.EnemyContactImpact,
                            Networking.EnemyContactImpactCodec.Encode(snapshot.PlayerId));
                        // Runs after the optional impact message. The return skips the remaining
                        // players.
                        hole.Explode();
                        return;
                    }
                }
                // Mine and grenade contact runs whether or not damage was applied. Either trigger
                // returns from the method, which skips the remaining players and leaves
                // sampledBeam unchanged this frame.
                if (mine != null && !mine.activated && Touches(volume, snapshot.Position)) { mine.Activate(1f); return; }
                if (rocket != null && rocket.enemy && !rocket.exploded && Touches(volume, snapshot.Position))
                { rocket.Explode(false, false, false); return; }
            }
            if (hasBeam && segments.Count > 0) sampledBeam = true;
        }

        /// <summary>
        /// Closes the external attack that Register opened.
        /// </summary>
        private void OnDestroy()
        {
            EnemyMeleeSync.EndExternalAttack(attack);
        }
    }

    /// <summary>
    /// Walks a method body's raw IL and yields every generic Instantiate method declared on
    /// nativeType that it calls, one result per call site.
    /// </summary>
    internal static class NativeInstantiationTargets
    {
        /// <summary>
        /// Every public static OpCode from OpCodes, keyed by its 16-bit value and built once.
        /// Two-byte opcodes key as 0xFE00 combined with their second byte.
        /// </summary>
        private static readonly Dictionary<short, OpCode> codes = Build();

        private static Dictionary<short, OpCode> Build()
        {
            Dictionary<short, OpCode> values = new Dictionary<short, OpCode>();
            foreach (FieldInfo field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (field.GetValue(null) is OpCode value) values[value.Value] = value;
            return values;
        }

        /// <summary>
        /// Decodes one instruction at a time. It reads one byte, or two when the first is the 0xFE
        /// prefix, looks up the opcode, then skips the operand by the size its OperandType implies.
        /// Truncated bodies and unknown opcodes throw InvalidOperationException. Methods without a
        /// body yield nothing. Because this is an iterator, nothing runs and nothing throws until
        /// enumeration.
        /// </summary>
        internal static IEnumerable<MethodInfo> Calls(MethodBase method, Type nativeType)
        {
            byte[] bytes = method.GetMethodBody()?.GetILAsByteArray();
            if (bytes == null) yield break;
            int offset = 0;
            while (offset < bytes.Length)
            {
                byte code = bytes[offset++];
                short opcode = code;
                if (code == 0xFE)
                {
                    if (offset >= bytes.Length) throw new InvalidOperationException("Incomplete native IL opcode.");
                    opcode = (short)(0xFE00 | bytes[offset++]);
                }
                if (!codes.TryGetValue(opcode, out OpCode instruction)) throw new InvalidOperationException("Unknown native IL opcode.");
                int operand;
                // Operand sizes: none, one byte for short forms, two for InlineVar, eight for
                // 64-bit integers and doubles, and four for tokens, 32-bit branches, integers and
                // single floats.
                switch (instruction.OperandType)
                {
                    case OperandType.InlineNone: operand = 0; break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar: operand = 1; break;
                    case OperandType.InlineVar: operand = 2; break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR: operand = 8; break;
                    case OperandType.InlineSwitch:
                        // A switch has a 4-byte target count followed by that many 4-byte offsets.
                        // The count is bounded by the bytes remaining, so the size can neither
                        // overrun nor overflow. A count of 3 gives a 16-byte operand.
                        if (offset + 4 > bytes.Length) throw new InvalidOperationException("Incomplete native switch.");
                        int count = BitConverter.ToInt32(bytes, offset);
                        if (count < 0 || count > (bytes.Length - offset - 4) / 4) throw new InvalidOperationException("Invalid native switch.");
                        operand = 4 + count * 4;
                        break;
                    default: operand = 4; break;
                }
                if (offset + operand > bytes.Length) throw new InvalidOperationException("Incomplete native IL operand.");
                // Only call and callvirt tokens are resolved, and offset still points at the
                // operand here. Passing the type's and method's generic arguments lets tokens that
                // refer to generic parameters resolve. Matching on exact declaring type, name and
                // genericness excludes non-generic Instantiate overloads.
                if ((instruction == OpCodes.Call || instruction == OpCodes.Callvirt) && instruction.OperandType == OperandType.InlineMethod)
                {
                    MethodInfo called = method.Module.ResolveMethod(BitConverter.ToInt32(bytes, offset),
                        method.DeclaringType?.GetGenericArguments(), method.IsGenericMethod ? method.GetGenericArguments() : Type.EmptyTypes) as MethodInfo;
                    if (called != null && called.DeclaringType == nativeType && called.Name == "Instantiate" && called.IsGenericMethod) yield return called;
                }
                offset += operand;
            }
        }
    }

    /// <summary>Exposes owned resources beneath an authored effect while excluding
    /// pre-existing dependencies. It does not synchronize live material state.</summary>
    internal sealed class OwnedEffectResources<T> where T : class
    {
        /// <summary>
        /// authored holds values present when the effect was prepared; owned holds values seen
        /// later that are not authored. Registering a value as authored also removes it from owned.
        /// </summary>
        private readonly HashSet<T> authored = new HashSet<T>();
        private readonly HashSet<T> owned = new HashSet<T>();
        /// <summary>
        /// Returns the live set itself, so it must not be enumerated while Observe or
        /// RegisterAuthored run.
        /// </summary>
        internal IEnumerable<T> Owned { get { return owned; } }
        internal int Count { get { return owned.Count; } }

        internal void RegisterAuthored(T value)
        {
            if (value == null) return;
            authored.Add(value);
            owned.Remove(value);
        }

        internal void Observe(T value)
        {
            // Nulls are ignored, and repeat observations collapse in the set.
            if (value != null && !authored.Contains(value)) owned.Add(value);
        }

        internal void Clear()
        {
            authored.Clear();
            owned.Clear();
        }
    }

    /// <summary>
    /// Disables one enemy's colliders and renderers, remembers each original enabled state, and
    /// puts them back on Confirm or destruction.
    /// </summary>
    internal sealed class PendingEnemyPresentation : MonoBehaviour
    {
        private readonly Dictionary<Renderer, bool> visible = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Collider, bool> colliders = new Dictionary<Collider, bool>();
        internal void Hide(EnemyIdentifier owner)
        {
            foreach (Collider collider in owner.GetComponentsInChildren<Collider>(true))
            {
                // Skips parts under a nested EnemyIdentifier, so only components belonging to
                // owner are hidden.
                if (collider.GetComponentInParent<EnemyIdentifier>(true) != owner) continue;
                // The first recorded state wins. Calling Hide twice therefore never stores the
                // already-disabled state as the original.
                if (!colliders.ContainsKey(collider)) colliders.Add(collider, collider.enabled);
                collider.enabled = false;
            }
            foreach (Renderer renderer in owner.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.GetComponentInParent<EnemyIdentifier>(true) != owner) continue;
                if (!visible.ContainsKey(renderer)) visible.Add(renderer, renderer.enabled);
                renderer.enabled = false;
            }
        }
        /// <summary>
        /// Restores and then destroys. The Restore in OnDestroy finds empty maps and does nothing.
        /// </summary>
        internal void Confirm() { Restore(); Destroy(this); }
        private void Restore()
        {
            // Destroyed components are skipped. Both maps are cleared afterwards.
            foreach (KeyValuePair<Renderer, bool> pair in visible) if (pair.Key != null) pair.Key.enabled = pair.Value;
            visible.Clear();
            foreach (KeyValuePair<Collider, bool> pair in colliders) if (pair.Key != null) pair.Key.enabled = pair.Value;
            colliders.Clear();
        }
        /// <summary>
        /// Hidden state is kept only on a connected client; without a plugin, disconnected or
        /// acting as host, it restores at the first Update.
        /// </summary>
        private void Update()
        {
            Core.BloodlinkPlugin plugin = Core.BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected || plugin.IsHost) Confirm();
        }
        private void OnDestroy() { Restore(); }
    }

    /// <summary>
    /// Marks a client-side copy of a host shockwave. On destruction it destroys the materials that
    /// appeared on its renderers after Prepare and leaves the ones present at Prepare alone.
    /// </summary>
    internal sealed class RemoteShockwaveMarker : MonoBehaviour
    {
        private Renderer[] renderers = Array.Empty<Renderer>();
        private readonly List<Material> scratch = new List<Material>();
        private readonly OwnedEffectResources<Material> materials = new OwnedEffectResources<Material>();

        /// <summary>
        /// Caches every renderer, including inactive ones, and registers their current shared
        /// materials as authored. It must run before any capture so those materials are excluded
        /// from destruction.
        /// </summary>
        internal void Prepare()
        {
            renderers = GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                scratch.Clear();
                renderer.GetSharedMaterials(scratch);
                foreach (Material material in scratch) materials.RegisterAuthored(material);
            }
        }

        /// <summary>
        /// Covers only the renderers cached by Prepare.
        /// </summary>
        internal void CaptureMaterials()
        {
            foreach (Renderer renderer in renderers) CaptureMaterial(renderer);
        }

        /// <summary>
        /// Records materials on renderer that Prepare did not register. The ScaleNFade patch calls
        /// this once that component starts.
        /// </summary>
        internal void CaptureMaterial(Renderer renderer)
        {
            if (renderer == null) return;
            scratch.Clear();
            renderer.GetSharedMaterials(scratch);
            foreach (Material material in scratch) materials.Observe(material);
        }

        /// <summary>
        /// A last capture catches materials assigned since the previous one. Every owned material
        /// is then destroyed, and the marker leaves the sync registry.
        /// </summary>
        private void OnDestroy()
        {
            CaptureMaterials();
            foreach (Material material in materials.Owned) if (material != null) Destroy(material);
            materials.Clear();
            scratch.Clear();
            PhysicalShockwaveSync.Forget(this);
        }
    }

    /// <summary>
    /// Moves enemy shockwaves from host to clients. The host writes one binary record per wave;
    /// clients validate and deduplicate it, then spawn a local copy at once or queue it for retry.
    /// </summary>
    internal static class PhysicalShockwaveSync
    {
        /// <summary>
        /// A decoded wave plus two receive times: unscaled time for expiry, and game time for how
        /// far the wave has grown.
        /// </summary>
        private sealed class PendingWave
        {
            internal string Name; internal Vector3 Position, Scale; internal Quaternion Rotation;
            internal float Speed, MaxSize, Force, Received, GameReceived; internal int Damage; internal bool IgnoreDash; internal EnemyType Type;
        }

        /// <summary>
        /// Receive caps this queue at 64 entries.
        /// </summary>
        private static readonly Queue<PendingWave> pending = new Queue<PendingWave>();
        /// <summary>
        /// Received sequence ids go through AttackRevisionWindow.Accept; rejected ids are dropped.
        /// </summary>
        private static readonly Networking.AttackRevisionWindow received = new Networking.AttackRevisionWindow();
        /// <summary>
        /// Prefab cache keyed by name with the clone suffix trimmed, compared ordinally.
        /// </summary>
        private static readonly Dictionary<string, PhysicalShockwave> prefabs = new Dictionary<string, PhysicalShockwave>(StringComparer.Ordinal);
        private static readonly HashSet<RemoteShockwaveMarker> instances = new HashSet<RemoteShockwaveMarker>();
        /// <summary>
        /// The host's last id. It wraps past 0 to 1, so 0 is never sent, and clients reject 0.
        /// </summary>
        private static uint sequence;
        /// <summary>
        /// Throttle deadlines on the unscaled clock, for the retry pass, the failure warning and
        /// the prefab lookup.
        /// </summary>
        private static float nextRetry, nextFailureWarning, nextLookup;

        internal static void Forget(RemoteShockwaveMarker marker) { instances.Remove(marker); }

        /// <summary>
        /// Destroys every tracked remote copy and clears the queue, prefab cache, id window and
        /// counters.
        /// </summary>
        internal static void Reset()
        {
            foreach (RemoteShockwaveMarker marker in instances) if (marker != null) UnityEngine.Object.Destroy(marker.gameObject);
            instances.Clear();
            sequence = 0; nextLookup = nextRetry = 0f; prefabs.Clear(); pending.Clear(); received.Clear();
        }

        /// <summary>
        /// Removes a trailing "(Clone)" and the whitespace before it so instance names match prefab
        /// names. "Shockwave (Clone)" becomes "Shockwave", and null becomes empty.
        /// </summary>
        private static string Name(string name)
        {
            if (name == null) return "";
            return name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - 7).TrimEnd() : name;
        }

        /// <summary>
        /// Host only, with another player present, for enemy waves that are not remote copies;
        /// names over 128 characters are dropped, as the receiver does. Record order: uint
        /// sequence, length-prefixed name, position (3 floats), rotation (4), scale (3), speed,
        /// maxSize, force, int damage, bool ignore-dash, int enemy type. Receive reads the same
        /// order.
        /// </summary>
        internal static void Publish(PhysicalShockwave wave)
        {
            Core.BloodlinkPlugin plugin = Core.BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected || !plugin.IsHost || plugin.Network.Players.Count <= 1 || wave == null ||
                !wave.enemy || wave.GetComponent<RemoteShockwaveMarker>() != null) return;
            string name = Name(wave.name);
            if (name.Length > 128) return;
            if (++sequence == 0) sequence = 1;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(sequence); writer.Write(name);
                Vector3 position = wave.transform.position;
                Quaternion rotation = wave.transform.rotation;
                Vector3 scale = wave.transform.localScale;
                writer.Write(position.x); writer.Write(position.y); writer.Write(position.z);
                writer.Write(rotation.x); writer.Write(rotation.y); writer.Write(rotation.z); writer.Write(rotation.w);
                writer.Write(scale.x); writer.Write(scale.y); writer.Write(scale.z);
                writer.Write(wave.speed); writer.Write(wave.maxSize); writer.Write(wave.force);
                writer.Write(wave.damage); writer.Write(wave.ignorePlayerDash); writer.Write((int)wave.enemyType);
                plugin.Network.BroadcastReliable(Networking.MessageType.PhysicalShockwave, stream.ToArray());
            }
        }

        /// <summary>
        /// Client only. Accepts sender 1 and payloads up to 1024 bytes. Short payloads throw from
        /// BinaryReader, and out-of-range or trailing data throws InvalidDataException, so the
        /// caller must handle both.
        /// </summary>
        internal static void Receive(uint sender, byte[] bytes)
        {
            Core.BloodlinkPlugin plugin = Core.BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected || plugin.IsHost || sender != 1 || bytes == null || bytes.Length > 1024) return;
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                uint id = reader.ReadUInt32();
                string name = reader.ReadString();
                Vector3 position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                Quaternion rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                Vector3 scale = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                float speed = reader.ReadSingle(), maxSize = reader.ReadSingle(), force = reader.ReadSingle();
                int damage = reader.ReadInt32(); bool ignoreDash = reader.ReadBoolean(); EnemyType type = (EnemyType)reader.ReadInt32();
                // Limits: position within 100000 of the origin, and rotation squared length
                // between 0.25 and 4 so near-zero quaternions fail. Scale length is capped at
                // 10000; speed and force magnitudes at 10000 and 100000; maxSize at 0..100000;
                // damage at 0..10000. The type must be a defined EnemyType, and the stream must be
                // fully consumed.
                if (id == 0 || name.Length > 128 || stream.Position != stream.Length || !Finite(position.x) || !Finite(position.y) || !Finite(position.z) ||
                    position.sqrMagnitude > 100000f * 100000f || !Finite(rotation.x) || !Finite(rotation.y) || !Finite(rotation.z) || !Finite(rotation.w) ||
                    Quaternion.Dot(rotation, rotation) < 0.25f || Quaternion.Dot(rotation, rotation) > 4f || !Finite(scale.x) || !Finite(scale.y) ||
                    !Finite(scale.z) || scale.sqrMagnitude > 10000f * 10000f || !Finite(speed) || Mathf.Abs(speed) > 10000f || !Finite(maxSize) ||
                    maxSize < 0f || maxSize > 100000f || !Finite(force) || Mathf.Abs(force) > 100000f || damage < 0 || damage > 10000 ||
                    !Enum.IsDefined(typeof(EnemyType), type)) throw new InvalidDataException("Invalid physical shockwave.");
                // Ids that are repeated or rejected stop here, before anything is queued.
                if (!received.Accept(id, 1u)) return;
                PendingWave state = new PendingWave { Name = name, Position = position, Rotation = rotation, Scale = scale, Speed = speed,
                    MaxSize = maxSize, Force = force, Damage = damage, IgnoreDash = ignoreDash, Type = type,
                    Received = Time.unscaledTime, GameReceived = Time.time };
                // A wave that cannot spawn yet is queued unless 64 are already waiting; otherwise
                // it is dropped.
                if (!TrySpawn(state) && pending.Count < 64) pending.Enqueue(state);
            }
        }

        /// <summary>
        /// At most once per 0.1 s of unscaled time, retries up to four queued waves. Entries older
        /// than 1.5 s are discarded, and failures go to the tail, so no entry is tried twice in one
        /// pass.
        /// </summary>
        internal static void Update()
        {
            Core.BloodlinkPlugin plugin = Core.BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected || plugin.IsHost || !plugin.Network.SceneSnapshotSyncReady || pending.Count == 0 || Time.unscaledTime < nextRetry) return;
            nextRetry = Time.unscaledTime + 0.10f;
            int count = Math.Min(4, pending.Count);
            while (count-- > 0)
            {
                PendingWave state = pending.Dequeue();
                if (Time.unscaledTime - state.Received > 1.5f) continue;
                if (!TrySpawn(state)) pending.Enqueue(state);
            }
        }

        /// <summary>
        /// True means stop retrying: the wave spawned, TryAdvance declined it, or spawning threw.
        /// False only when scene sync is not ready or the prefab is not yet found.
        /// </summary>
        private static bool TrySpawn(PendingWave state)
        {
            if (Core.BloodlinkPlugin.Instance == null || !Core.BloodlinkPlugin.Instance.Network.SceneSnapshotSyncReady) return false;
            // Passes elapsed game time since receipt, clamped to zero or more. The width and depth
            // it returns become the copy's x and z scale.
            if (!ShockwaveSpawnTiming.TryAdvance(state.Scale.x, state.Scale.z, state.Speed, Mathf.Max(0f, Time.time - state.GameReceived), state.MaxSize, out float width, out float depth))
                return true;
            // On a cache miss, all loaded PhysicalShockwave objects are rescanned at most every
            // 0.5 s. Only objects outside any valid scene are cached, keyed by trimmed name.
            if (!prefabs.TryGetValue(state.Name, out PhysicalShockwave source) || source == null)
            {
                if (Time.unscaledTime >= nextLookup)
                {
                    nextLookup = Time.unscaledTime + 0.5f;
                    foreach (PhysicalShockwave wave in Resources.FindObjectsOfTypeAll<PhysicalShockwave>())
                        if (wave != null && !wave.gameObject.scene.IsValid()) prefabs[Name(wave.name)] = wave;
                }
                prefabs.TryGetValue(state.Name, out source);
            }
            if (source == null) return false;
            // Instantiating under an inactive holder keeps the copy from waking before it is
            // configured. It is then unparented with its world pose and activated, and the finally
            // block destroys the holder in every case.
            GameObject holder = new GameObject("Bloodlink inactive shockwave");
            holder.SetActive(false);
            GameObject local = null;
            try
            {
                local = UnityEngine.Object.Instantiate(source.gameObject, state.Position, state.Rotation, holder.transform);
                RemoteShockwaveMarker marker = local.AddComponent<RemoteShockwaveMarker>();
                marker.Prepare();
                instances.Add(marker);
                local.transform.localScale = new Vector3(width, state.Scale.y, depth);
                PhysicalShockwave wave = local.GetComponent<PhysicalShockwave>();
                // The copy is silent, cannot damage enemies and has not hurt the player yet. It
                // takes the host's speed, size, force, damage, type and dash setting.
                wave.soundEffect = null; wave.speed = state.Speed; wave.maxSize = state.MaxSize;
                wave.force = state.Force; wave.damage = state.Damage; wave.enemy = true;
                wave.enemyType = state.Type; wave.ignorePlayerDash = state.IgnoreDash;
                wave.hasHurtPlayer = false; wave.noDamageToEnemy = true;
                // Each ObjectActivator is disabled and its pending invokes are cancelled, so the
                // copy does not fire its prefab's activations.
                foreach (ObjectActivator activator in local.GetComponentsInChildren<ObjectActivator>(true))
                {
                    activator.onAwake = false; activator.dontActivateOnEnable = true;
                    activator.reactivateOnEnable = false; activator.activateOnDisable = false;
                    activator.CancelInvoke(); activator.enabled = false;
                }
                local.transform.SetParent(null, true);
                local.SetActive(true);
                return true;
            }
            catch (Exception error)
            {
                // The partial copy is destroyed and a warning is logged at most every 5 s.
                // Returning true keeps a failing wave from being retried.
                if (local != null) UnityEngine.Object.Destroy(local);
                if (Time.unscaledTime >= nextFailureWarning)
                {
                    nextFailureWarning = Time.unscaledTime + 5f;
                    Core.BloodlinkPlugin.Instance?.LogPresentationWarning("Remote shockwave visual failed: " + error.Message);
                }
                return true;
            }
            finally { UnityEngine.Object.Destroy(holder); }
        }

        private static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n); }
    }

    /// <summary>
    /// After every PhysicalShockwave starts, hands it to Publish, which sends only from the host.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(PhysicalShockwave), "Start")]
    internal static class PhysicalShockwaveSpawnPatch
    {
        private static void Postfix(PhysicalShockwave __instance) { PhysicalShockwaveSync.Publish(__instance); }
    }

    /// <summary>
    /// On clients, after a ScaleNFade under a remote shockwave copy starts, records its renderer's
    /// materials so the marker destroys them later.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ScaleNFade), "Start")]
    internal static class RemoteShockwaveMaterialOwnershipPatch
    {
        private static void Postfix(ScaleNFade __instance)
        {
            Core.BloodlinkPlugin plugin = Core.BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected || plugin.IsHost) return;
            __instance.GetComponentInParent<RemoteShockwaveMarker>(true)?.CaptureMaterial(__instance.rend);
        }
    }

    /// <summary>
    /// Remote copies collide only with the local player's object; returning false skips the
    /// original CheckCollision for all other colliders. Ordinary shockwaves run unchanged.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(PhysicalShockwave), "CheckCollision")]
    internal static class RemoteShockwaveCollisionPatch
    {
        private static bool Prefix(PhysicalShockwave __instance, Collider col)
        {
            if (__instance.GetComponent<RemoteShockwaveMarker>() == null) return true;
            NewMovement player = NewMovement.Instance;
            return col != null && player != null && col.gameObject == player.gameObject;
        }
    }

    /// <summary>
    /// Destroys its GameObject once its 10-unit budget is used up. CleanupStep receives scaled and
    /// unscaled delta plus a suspend flag derived from the options' pause state; with no
    /// OptionsManager the flag is false.
    /// </summary>
    internal sealed class RemotePrimeEffectMarker : MonoBehaviour
    {
        private float remaining = 10f;
        private void Update()
        {
            bool exists = MonoSingleton<OptionsManager>.TryGetInstance(out OptionsManager options) && options != null;
            remaining -= Enemies.RemoteExplosionLifetimePolicy.CleanupStep(Time.deltaTime, Time.unscaledDeltaTime,
                exists && Enemies.RemoteExplosionLifetimePolicy.SuspendCleanup(options.paused, options.pauseMenu != null && options.pauseMenu.activeInHierarchy));
            if (remaining <= 0f) Destroy(gameObject);
        }
    }
}
