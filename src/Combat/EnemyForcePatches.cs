using System;
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Core;
using HarmonyLib;
using ULTRAKILL.Portal;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Combat
{
    /// <summary>
    /// Routes enemy Rigidbody forces through the authoritative prop flow without
    /// changing the single-player call paths when no Bloodlink session exists.
    /// </summary>
    [HarmonyPatch]
    internal static class PropForceRoutingPatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Methods are matched by name, so every declared overload of the two portal-aware
            // helpers is patched.
            foreach (System.Reflection.MethodInfo method in AccessTools.GetDeclaredMethods(typeof(PortalUtils)))
            {
                if (method.Name == nameof(PortalUtils.AddForcePortalAware)
                    || method.Name == nameof(PortalUtils.AddForceAtPositionPortalAware))
                    yield return method;
            }
            yield return AccessTools.Method(typeof(Explosion), nameof(Explosion.Collide));
            yield return AccessTools.Method(typeof(HookArm), nameof(HookArm.Update));
            yield return AccessTools.Method(typeof(HookArm), nameof(HookArm.FixedUpdate));
            yield return AccessTools.Method(typeof(HookArm), nameof(HookArm.Cancel));
            yield return AccessTools.Method(typeof(Magnet), nameof(Magnet.Launch));
            yield return AccessTools.Method(typeof(Magnet), nameof(Magnet.Update));
        }

        /// <summary>
        /// Replaces direct Rigidbody literals nested anywhere in these audited
        /// branches. That preserves normal-call behavior outside a session,
        /// covering ternaries, compound expressions, and multiple calls in one
        /// statement while keeping the original method body intact.
        /// </summary>
        private static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            // Each overload is matched by exact signature. AddForce(Vector3) and AddForce(Vector3,
            // ForceMode) are separate methods, so each needs its own bridge target.
            System.Reflection.MethodInfo add = AccessTools.Method(
                typeof(Rigidbody),
                nameof(Rigidbody.AddForce),
                new Type[] { typeof(Vector3), typeof(ForceMode) });
            System.Reflection.MethodInfo addDefault = AccessTools.Method(
                typeof(Rigidbody),
                nameof(Rigidbody.AddForce),
                new Type[] { typeof(Vector3) });
            System.Reflection.MethodInfo at = AccessTools.Method(
                typeof(Rigidbody),
                nameof(Rigidbody.AddForceAtPosition),
                new Type[] { typeof(Vector3), typeof(Vector3), typeof(ForceMode) });
            // Direct velocity writes are rerouted as well as force calls.
            System.Reflection.MethodInfo velocity = AccessTools.PropertySetter(
                typeof(Rigidbody),
                nameof(Rigidbody.velocity));

            // Matching instructions are changed in place and every other instruction passes
            // through untouched, so labels and branch targets in the method stay valid.
            foreach (HarmonyLib.CodeInstruction instruction in instructions)
            {
                System.Reflection.MethodInfo replacement = null;
                if (instruction.Calls(add))
                    replacement = AccessTools.Method(typeof(PropForceBridge), nameof(PropForceBridge.Add));
                else if (instruction.Calls(addDefault))
                    replacement = AccessTools.Method(typeof(PropForceBridge), nameof(PropForceBridge.AddDefault));
                else if (instruction.Calls(at))
                    replacement = AccessTools.Method(typeof(PropForceBridge), nameof(PropForceBridge.AtPoint));
                else if (instruction.Calls(velocity))
                    replacement = AccessTools.Method(typeof(PropForceBridge), nameof(PropForceBridge.Velocity));

                if (replacement != null)
                {
                    // The Rigidbody members are instance calls, but the bridge methods are static,
                    // so the opcode must become call. The receiver already on the stack becomes
                    // the bridge's first argument. Each bridge method must therefore take the
                    // Rigidbody first, then the original arguments in order.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = replacement;
                }
                yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(Explosion), nameof(Explosion.Collide))]
    internal static class PropEnemyExplosionScopePatch
    {
        private static void Prefix(Explosion __instance, out bool __state)
        {
            // __state carries the value EnterExplosion returned into the Finalizer of the same
            // call.
            __state = PropForceBridge.EnterExplosion(__instance);
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            // The Finalizer runs even when Collide throws, so the scope opened in the Prefix is
            // always closed. Returning __exception leaves any exception as it was.
            PropForceBridge.ExitExplosion(__state);
            return __exception;
        }
    }

    /// <summary>
    /// Common Grenade.Start postfix covering the rocket launcher's Shoot and
    /// MiniBossJump grenade spawns.
    /// </summary>
    [HarmonyPatch(typeof(Grenade), nameof(Grenade.Start))]
    internal static class RocketProjectilePatch
    {
        /// <summary>
        /// Announces the projectile once Start has assigned all authoritative-
        /// setup fields. Postfix is the only safe point to read them.
        /// </summary>
        private static void Postfix(Grenade __instance)
        {
            // Nothing is announced when no plugin instance exists.
            BloodlinkPlugin.Instance?.NotifyLocalRocketSpawn(__instance);
        }
    }

    /// <summary>
    /// Ownership announcement for Beamacharge's held cannonball.
    /// Start is common to the direct Shoot, Hitter Arm, and Saw outputs.
    /// </summary>
    [HarmonyPatch(typeof(Cannonball), nameof(Cannonball.Start))]
    internal static class CannonballProjectilePatch
    {
        private static void Postfix(Cannonball __instance)
        {
            BloodlinkPlugin.Instance?.NotifyLocalCannonballSpawn(__instance);
        }
    }

    /// <summary>
    /// Ownership announcement for the grenade launcher's napalm
    /// secondary. Initialize owns both its sound timing (Explode) and its
    /// persistent flame (Spawn), so Start is the correct creation boundary.
    /// </summary>
    [HarmonyPatch(typeof(GasolineProjectile), nameof(GasolineProjectile.Start))]
    internal static class NapalmProjectilePatch
    {
        private static void Postfix(GasolineProjectile __instance)
        {
            BloodlinkPlugin.Instance?.NotifyLocalNapalmSpawn(__instance);
        }
    }

    /// <summary>
    /// Camera-parent guards. ULTRAKILL's native property and default-
    /// position expressions both read ccParent.position; a missing parent throws
    /// before the existing mod's legitimate explicit position assignment can run.
    /// Return a neutral Traveller preview position instead. This is source-
    /// sensitive to 35/1333 and leaves non-Bloodlink single-player untouched.
    /// </summary>
    internal static class SpectatorNativeSafety
    {
        internal static bool HasCameraParent(CameraController controller)
        {
            // Both the controller and its transform parent must exist; a null controller counts as
            // having no parent.
            return controller != null && controller.transform.parent != null;
        }
    }

    [HarmonyPatch(typeof(NewMovement), nameof(NewMovement.travellerPosition), MethodType.Getter)]
    internal static class TravellerPositionGuardPatch
    {
        private static bool Prefix(NewMovement __instance, ref Vector3 __result)
        {
            // When a parent exists, returning true lets the original getter run unchanged.
            if (SpectatorNativeSafety.HasCameraParent(__instance != null ? __instance.cc : null))
                return true;

            // Returning false skips the original getter. The fallback is one unit above the
            // player's own position, or the origin when the instance is null; a player at (4, 0,
            // 2) yields (4, 1, 2).
            __result = __instance != null ? __instance.transform.position + Vector3.up : Vector3.zero;
            return false;
        }
    }

    [HarmonyPatch(typeof(CameraController), nameof(CameraController.GetDefaultPos))]
    internal static class CameraDefaultPositionGuardPatch
    {
        private static bool Prefix(CameraController __instance, ref Vector3 __result)
        {
            // This is the same test as HasCameraParent, written inline.
            if (__instance != null && __instance.transform.parent != null)
                return true;

            // Without a parent, the default position is where the camera already is, or the origin
            // for a null instance.
            __result = __instance != null ? __instance.transform.position : Vector3.zero;
            return false;
        }
    }

    internal static class WeaponFirePatchRelay
    {
        internal static void Fire(byte kind)
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            // Without a running plugin the shot is not reported.
            if (plugin != null)
                plugin.NotifyLocalWeaponFire(kind);
        }
    }

    [HarmonyPatch(typeof(Revolver), nameof(Revolver.Shoot))]
    internal static class RevolverFirePatch
    {
        /// <summary>
        /// Harmony fills shotType by name from Shoot's argument. Shot type 2 is sent as kind 1 and
        /// every other shot type as kind 0.
        /// </summary>
        private static void Postfix(int shotType) => WeaponFirePatchRelay.Fire((byte)(shotType == 2 ? 1 : 0));
    }

    [HarmonyPatch(typeof(Shotgun), nameof(Shotgun.Shoot))]
    internal static class ShotgunFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(2);
    }

    [HarmonyPatch(typeof(Shotgun), nameof(Shotgun.ShootSinks))]
    internal static class ShotgunSinksFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(3);
    }

    /// <summary>
    /// This method is named by a string and picked by its single bool parameter, so a rename in the
    /// game surfaces only when patching.
    /// </summary>
    [HarmonyPatch(typeof(Shotgun), "ShootSaw", new Type[] { typeof(bool) })]
    internal static class ShotgunSawFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(4);
    }

    [HarmonyPatch(typeof(Railcannon), nameof(Railcannon.Shoot))]
    internal static class RailcannonFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(5);
    }

    [HarmonyPatch(typeof(Nailgun), nameof(Nailgun.Shoot))]
    internal static class NailgunFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(6);
    }

    [HarmonyPatch(typeof(Nailgun), nameof(Nailgun.ShootMagnet))]
    internal static class NailgunMagnetFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(7);
    }

    [HarmonyPatch(typeof(Nailgun), nameof(Nailgun.ShootZapper))]
    internal static class NailgunZapperFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(7);
    }

    [HarmonyPatch(typeof(RocketLauncher), nameof(RocketLauncher.Shoot))]
    internal static class RocketLauncherFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(7);
    }

    /// <summary>
    /// This method is named by a string, like ShootSaw, so a rename is caught only at patch time.
    /// </summary>
    [HarmonyPatch(typeof(RocketLauncher), "ShootCannonball")]
    internal static class RocketCannonballFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(8);
    }

    [HarmonyPatch(typeof(RocketLauncher), "ShootNapalm")]
    internal static class RocketNapalmFirePatch
    {
        private static void Postfix() => WeaponFirePatchRelay.Fire(9);
    }
}
