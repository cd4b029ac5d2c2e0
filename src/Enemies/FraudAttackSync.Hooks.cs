/*
 * Harmony hooks that pass Fraud enemy attacks to FraudAttackSync, plus a host-side guard that
 * keeps ground enemies on walkable space. Deathcatcher and Drone are registered by postfixes, and
 * a transpiler rewrites three-argument Instantiate calls in a fixed list of Geryon, Deathcatcher,
 * Drone, MaliciousFace and MirrorReaper methods into calls to FraudAttackSync.Instantiate that
 * also receive the owning object. GroundEnemyGuard works on its own: it remembers the enemy's last
 * grounded NavMesh point and warps the agent back after a long fall or after crossing a closed
 * door.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Patches;

namespace ULTRAKILL.Bloodlink.Enemies
{
    [HarmonyPatch(typeof(Deathcatcher), "Start")]
    internal static class FraudDeathcatcherPresentationPatch
    {
        private static void Postfix(Deathcatcher __instance)
        {
            FraudAttackSync.Register(__instance);
        }
    }

    [HarmonyPatch(typeof(Drone), "ShootSecondary")]
    internal static class FraudDroneSecondaryPresentationPatch
    {
        private static void Postfix(Drone __instance)
        {
            FraudAttackSync.RegisterDronePincer(__instance);
        }
    }

    [HarmonyPatch]
    internal static class FraudAttackInstantiationPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[] geryonMethods =
            {
                "BowUpShoot",
                "BowForwardShoot",
                "WaveClapShoot",
                "DustHands"
            };
            foreach (string method in geryonMethods)
            {
                yield return AccessTools.Method(typeof(Geryon), method);
            }
            // Iterator bodies run in the enumerator's MoveNext, so that method is patched rather
            // than SpawnBeamCoroutine, which only creates the enumerator.
            yield return AccessTools.EnumeratorMoveNext(
                AccessTools.Method(typeof(Geryon), "SpawnBeamCoroutine"));
            yield return AccessTools.Method(typeof(Deathcatcher), "Update");
            yield return AccessTools.Method(typeof(Drone), "ShootSecondary");
            yield return AccessTools.Method(typeof(MaliciousFace), "BeamFire");
            yield return AccessTools.Method(typeof(MaliciousFace), "BeamChargeEnd");
            yield return AccessTools.Method(typeof(MirrorReaper), "Teleport", new[] { typeof(Vector3) });
            yield return AccessTools.Method(typeof(MirrorReaper), "TeleportNow");
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var factory = AccessTools.Method(typeof(FraudAttackSync), "Instantiate");
            FieldInfo ownerField = null;
            // In a MonoBehaviour, ldarg_0 already loads the enemy, so no owner field is needed.
            if (!typeof(MonoBehaviour).IsAssignableFrom(__originalMethod.DeclaringType))
            {
                // Coroutine state machines are not MonoBehaviours; find the
                // field that holds the owning enemy.
                foreach (FieldInfo field in AccessTools.GetDeclaredFields(__originalMethod.DeclaringType))
                {
                    // The first field typed as one of these three enemies is taken as the owner.
                    if (field.FieldType == typeof(Geryon) ||
                        field.FieldType == typeof(Deathcatcher) ||
                        field.FieldType == typeof(Drone))
                    {
                        ownerField = field;
                        break;
                    }
                }
                // Without an owner the factory's fourth argument could not be loaded, so the
                // transpiler throws instead.
                if (ownerField == null)
                {
                    throw new InvalidOperationException(
                        "Could not identify native Fraud coroutine owner.");
                }
            }

            return FraudInstantiationInstructions.Rewrite(
                instructions, typeof(UnityEngine.Object), factory, ownerField);
        }
    }

    internal static class FraudInstantiationInstructions
    {
        /// <summary>
        /// Swaps each call to a generic nativeObjectType.Instantiate&lt;T&gt; with three
        /// parameters, whose T and last two parameter types match the factory's first three, for a
        /// call to the factory, adding the owner as a fourth argument. The factory must be static,
        /// take four parameters and return its first parameter's type. Because this is an iterator,
        /// the check and its exception run on first enumeration, not when Rewrite is called.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Rewrite(
            IEnumerable<CodeInstruction> instructions,
            Type nativeObjectType,
            MethodInfo factory,
            FieldInfo coroutineOwner = null)
        {
            ParameterInfo[] parameters = factory?.GetParameters();
            if (parameters == null || parameters.Length != 4 ||
                !factory.IsStatic ||
                factory.ReturnType != parameters[0].ParameterType ||
                coroutineOwner != null &&
                    !parameters[3].ParameterType.IsAssignableFrom(coroutineOwner.FieldType))
            {
                throw new InvalidOperationException("Unsupported Fraud factory signature.");
            }
            foreach (CodeInstruction instruction in instructions)
            {
                var source = instruction.operand as MethodInfo;
                if (source == null || source.DeclaringType != nativeObjectType ||
                    source.Name != "Instantiate" || !source.IsGenericMethod ||
                    source.GetGenericArguments()[0] != parameters[0].ParameterType ||
                    source.GetParameters().Length != 3 ||
                    source.GetParameters()[1].ParameterType != parameters[1].ParameterType ||
                    source.GetParameters()[2].ParameterType != parameters[2].ParameterType)
                {
                    yield return instruction;
                    continue;
                }
                // The original three arguments stay on the stack. Copying the old instruction
                // keeps its labels and exception blocks, so jumps to the Instantiate call land on
                // this load of the instance or coroutine object.
                yield return new CodeInstruction(instruction) { opcode = OpCodes.Ldarg_0, operand = null };
                if (coroutineOwner != null)
                {
                    // In a coroutine, ldarg_0 is the state machine; the owner is read from its
                    // field.
                    yield return new CodeInstruction(OpCodes.Ldfld, coroutineOwner);
                }
                yield return new CodeInstruction(OpCodes.Call, factory);
            }
        }
    }

    internal sealed class GroundEnemyGuard : MonoBehaviour
    {
        private EnemyIdentifier enemy;
        private UnityEngine.AI.NavMeshAgent agent;
        private Rigidbody body;
        /// <summary>
        /// Last NavMesh point that passed the grounding checks; valid stays false until one is
        /// recorded.
        /// </summary>
        private Vector3 safe;
        private bool valid;
        private float next;

        private void Update()
        {
            BloodlinkPlugin instance = BloodlinkPlugin.Instance;
            if (instance == null || !instance.IsConnected || !instance.IsHost ||
                !instance.Network.SceneSnapshotSyncReady || Time.timeScale <= 0f ||
                Time.unscaledTime < next)
            {
                return;
            }
            next = Time.unscaledTime + 0.15f;
            if (enemy == null)
            {
                enemy = GetComponent<EnemyIdentifier>();
                agent = GetComponent<UnityEngine.AI.NavMeshAgent>();
                body = GetComponent<Rigidbody>();
            }
            if (enemy == null || enemy.dead || enemy.isBoss || enemy.flying ||
                GetComponent<V2>() != null || agent == null || !agent.enabled)
            {
                return;
            }

            Vector3 position = transform.position;
            int environment = LayerMask.GetMask(
                "Environment", "Outdoors", "EnvironmentBaked", "OutdoorsBaked");
            // Fall recovery needs a drop of more than 18 units below safe and no environment
            // within 25 units below. Example: safe.y 10 and position.y -9 qualifies, as -9 < 10 -
            // 18 = -8.
            if (valid && position.y < safe.y - 18f &&
                !Physics.Raycast(position + Vector3.up, Vector3.down, 25f, environment,
                    QueryTriggerInteraction.Ignore))
            {
                // Warps to the NavMesh point within 2 units of safe and clears the Rigidbody's
                // velocity. If sampling fails nothing moves, but the return still keeps safe from
                // being overwritten by the fallen position.
                if (UnityEngine.AI.NavMesh.SamplePosition(
                    safe, out UnityEngine.AI.NavMeshHit emergency, 2f, agent.areaMask))
                {
                    agent.Warp(emergency.position);
                    if (body != null)
                    {
                        body.position = emergency.position;
                        body.velocity = Vector3.zero;
                    }
                }
                return;
            }

            // A new safe point needs the agent on the NavMesh, a NavMesh point within 0.8 units,
            // and environment within 2 units below the feet (the ray starts 1 unit up and runs 3).
            if (!agent.isOnNavMesh)
            {
                return;
            }
            if (!UnityEngine.AI.NavMesh.SamplePosition(
                position, out UnityEngine.AI.NavMeshHit hit, 0.8f, agent.areaMask))
            {
                return;
            }
            if (!Physics.Raycast(position + Vector3.up, Vector3.down, 3f, environment,
                QueryTriggerInteraction.Ignore))
            {
                return;
            }
            if (valid)
            {
                Vector3 delta = position - safe;
                // Only moves under 20 units are door-checked, with a mask that clears bit 2 only.
                // If the first hit is a locked or closed Door, the enemy goes back to the safe
                // side and safe is kept.
                if (delta.sqrMagnitude < 20f * 20f &&
                    Physics.Linecast(safe, position, out RaycastHit blocker, ~4,
                        QueryTriggerInteraction.Ignore))
                {
                    Door door = blocker.collider.GetComponentInParent<Door>();
                    if (door != null && (door.locked || !door.open))
                    {
                        agent.Warp(safe);
                        if (body != null)
                        {
                            body.position = safe;
                            body.velocity = Vector3.zero;
                        }
                        return;
                    }
                }
            }
            // Otherwise the sampled NavMesh point, not the raw position, becomes the new safe
            // point.
            safe = hit.position;
            valid = true;
        }
    }
}
