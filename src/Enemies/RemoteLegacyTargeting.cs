/*
 * Lets Sisyphus Prime and Wicked aim at networked remote players as well as the local one. A
 * transpiler rewrites Sisyphus's physics so its reads of the local player's sliding flag and body
 * velocity go through helpers that prefer the remote proxy resolved from the boss's current
 * target. A host-only prefix keeps Wicked's player reference on the living local player, or else
 * on a proxy still valid as a legacy target.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies;

[HarmonyLib.HarmonyPatch(typeof(SisyphusPrime), "CustomPhysics")]
internal static class SisyphusRemoteMovementPatch
{
    /// <summary>
    /// The `is { }` pattern rejects a C# null, and the `!= null` then uses Unity's equality to also
    /// reject a destroyed proxy before falling back to the local movement component.
    /// </summary>
    private static bool IsSliding(NewMovement local, SisyphusPrime boss) =>
        RemoteLegacyTarget.Resolve(boss.eid.target) is { } proxy && proxy != null ? proxy.IsSliding : local != null && local.sliding;

    private static Vector3 PlayerVelocity(Rigidbody local, SisyphusPrime boss) =>
        RemoteLegacyTarget.Resolve(boss.eid.target) is { } proxy && proxy != null ? proxy.Velocity : local != null ? local.velocity : Vector3.zero;

    private static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        FieldInfo playerSliding = HarmonyLib.AccessTools.Field(typeof(NewMovement), nameof(NewMovement.sliding));
        FieldInfo playerBody = HarmonyLib.AccessTools.Field(typeof(NewMovement), "rb");
        MethodInfo playerVelocity = HarmonyLib.AccessTools.PropertyGetter(typeof(Rigidbody), nameof(Rigidbody.velocity));
        MethodInfo readSlide = HarmonyLib.AccessTools.Method(typeof(SisyphusRemoteMovementPatch), nameof(IsSliding));
        MethodInfo readSpeed = HarmonyLib.AccessTools.Method(typeof(SisyphusRemoteMovementPatch), nameof(PlayerVelocity));
        bool sawBody = false;

        foreach (HarmonyLib.CodeInstruction instruction in instructions)
        {
            // A velocity getter is rewritten only when the instruction just before it loaded the
            // player's body field, so other Rigidbody velocity reads in the method are kept.
            if (instruction.LoadsField(playerSliding) || (sawBody && instruction.Calls(playerVelocity)))
            {
                MethodInfo method = instruction.LoadsField(playerSliding) ? readSlide : readSpeed;
                // The copy keeps the original labels and exception blocks; the value already on
                // the stack becomes the helper's first argument and `this` (the boss) its second.
                yield return new(instruction) { opcode = OpCodes.Ldarg_0, operand = null };
                yield return new(OpCodes.Call, method);
            }
            else
            {
                yield return instruction;
            }

            // Reset on every instruction, so only the immediately following instruction counts as
            // a read through the body.
            sawBody = instruction.LoadsField(playerBody);
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Wicked), "Update")]
internal static class WickedRemoteTargetPatch
{
    private static void Prefix(Wicked __instance)
    {
        // Only a connected host retargets; a client leaves Wicked's targeting to the host.
        BloodlinkPlugin manager = BloodlinkPlugin.Instance;
        if (manager == null || !manager.IsConnected || !manager.IsHost)
        {
            return;
        }

        NewMovement player = MonoSingleton<NewMovement>.Instance;

        if (player != null && !player.dead)
        {
            __instance.player = player.gameObject;
            return;
        }

        // A proxy already targeted and still valid is kept, so the choice does not hop between
        // remote players each frame.
        RemotePlayerTargetProxy current = __instance.player != null ? __instance.player.GetComponent<RemotePlayerTargetProxy>() : null;
        if (current != null && current.ValidForLegacyTarget)
        {
            return;
        }

        // If no proxy is available, the previous target is left as is.
        if (RemotePlayerTargetProxy.TryGetNextLegacyTarget(out RemotePlayerTargetProxy proxy))
        {
            __instance.player = proxy.gameObject;
        }
    }
}
