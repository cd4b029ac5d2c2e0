/*
 * Mirror Reaper and ground-wave hooks for FraudAttackSync, plus NativeAttachedEffectGuard, which
 * makes a native effect hierarchy inert and can later put it back. After SpawnGroundWave the
 * newest wave is registered as a native effect. On a wave marked as remote, ChangeVelocity is
 * skipped and a parry request is sent instead. The guard's constructor records the state of the
 * objects and components it handles under a root, including inactive ones, as undo actions. It
 * then disables physics, colliders, animators and most scripts, and limits hurt zones to the
 * player; Restore replays the recorded actions once.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Patches;

namespace ULTRAKILL.Bloodlink.Enemies
{
    [HarmonyPatch(typeof(MirrorReaper), "SpawnGroundWave")]
    internal static class MirrorReaperWavePresentationPatch
    {
        private static void Postfix(MirrorReaper __instance)
        {
            List<GroundWave> waves = __instance.currentGroundWaves;
            // Both the spawned wave and the groundWave field are needed, so an empty list or an
            // unset field registers nothing.
            if (waves == null || waves.Count == 0 || __instance.groundWave == null)
            {
                return;
            }
            // The last list entry is treated as the wave this call just spawned; 14 is passed
            // through unchanged as the effect code.
            GroundWave wave = waves[waves.Count - 1];
            if (wave != null)
            {
                FraudAttackSync.RegisterNativeEffect(
                    __instance, wave.gameObject, __instance.groundWave.gameObject, 14);
            }
        }
    }

    [HarmonyPatch(typeof(GroundWave), "ChangeVelocity")]
    internal static class RemoteGroundWaveParryPatch
    {
        /// <summary>
        /// Returning false skips the native ChangeVelocity, so the remote wave is not changed
        /// locally and RequestWaveParry takes over; waves without the marker run the native method.
        /// </summary>
        private static bool Prefix(GroundWave __instance)
        {
            if (__instance.GetComponent<RemoteFraudAttackMarker>() == null)
            {
                return true;
            }
            FraudAttackSync.RequestWaveParry(__instance);
            return false;
        }
    }

    internal sealed class NativeAttachedEffectGuard
    {
        /// <summary>
        /// Undo actions in capture order; each closure holds one component and the values it had
        /// when the guard was built.
        /// </summary>
        private readonly List<Action> restore = new List<Action>();

        internal NativeAttachedEffectGuard(GameObject root)
        {
            // Passing true includes inactive children. Transforms, renderers and lights are only
            // recorded, not changed, so Restore undoes later edits to them.
            foreach (Transform target in root.GetComponentsInChildren<Transform>(true))
            {
                Vector3 position = target.localPosition;
                Quaternion rotation = target.localRotation;
                Vector3 scale = target.localScale;
                bool active = target.gameObject.activeSelf;
                restore.Add(() =>
                {
                    // Unity's null check is also true for destroyed objects, so parts destroyed
                    // before Restore are skipped.
                    if (target != null)
                    {
                        target.localPosition = position;
                        target.localRotation = rotation;
                        target.localScale = scale;
                        target.gameObject.SetActive(active);
                    }
                });
            }
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                bool enabled = renderer.enabled;
                int layer = renderer.gameObject.layer;
                var block = new MaterialPropertyBlock();
                // The property block is copied now and set back on restore, undoing per-renderer
                // overrides applied in between.
                renderer.GetPropertyBlock(block);
                restore.Add(() =>
                {
                    if (renderer != null)
                    {
                        renderer.enabled = enabled;
                        renderer.gameObject.layer = layer;
                        renderer.SetPropertyBlock(block);
                    }
                });
            }
            foreach (Rigidbody body in root.GetComponentsInChildren<Rigidbody>(true))
            {
                bool kinematic = body.isKinematic;
                bool gravity = body.useGravity;
                restore.Add(() =>
                {
                    if (body != null)
                    {
                        body.isKinematic = kinematic;
                        body.useGravity = gravity;
                    }
                });
                // Kinematic and gravity-free, so the copy neither falls nor is pushed.
                body.isKinematic = true;
                body.useGravity = false;
            }
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                bool enabled = collider.enabled;
                restore.Add(() => { if (collider != null) { collider.enabled = enabled; } });
                collider.enabled = false;
            }
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                bool enabled = light.enabled;
                float intensity = light.intensity;
                float range = light.range;
                restore.Add(() =>
                {
                    if (light != null)
                    {
                        light.enabled = enabled;
                        light.intensity = intensity;
                        light.range = range;
                    }
                });
            }
            foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particles.main;
                ParticleSystemStopAction stopAction = main.stopAction;
                // Playing and paused are read now so restore can return the system to playing,
                // paused, or stopped and cleared.
                bool playing = particles.isPlaying;
                bool paused = particles.isPaused;
                restore.Add(() =>
                {
                    if (particles == null)
                    {
                        return;
                    }
                    var restored = particles.main;
                    restored.stopAction = stopAction;
                    // The false argument limits each call to this system; every child system has
                    // its own entry from the loop.
                    if (playing) { particles.Play(false); }
                    else if (paused) { particles.Play(false); particles.Pause(false); }
                    else { particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); }
                });
                // The local caller must own the lifetime.
                main.stopAction = ParticleSystemStopAction.None;
            }
            foreach (Animator animator in root.GetComponentsInChildren<Animator>(true))
            {
                bool enabled = animator.enabled;
                restore.Add(() => { if (animator != null) { animator.enabled = enabled; } });
                animator.enabled = false;
            }
            foreach (ObjectActivator activator in root.GetComponentsInChildren<ObjectActivator>(true))
            {
                bool onAwake = activator.onAwake;
                bool dontEnable = activator.dontActivateOnEnable;
                bool reactivate = activator.reactivateOnEnable;
                bool onDisable = activator.activateOnDisable;
                restore.Add(() =>
                {
                    if (activator != null)
                    {
                        activator.onAwake = onAwake;
                        activator.dontActivateOnEnable = dontEnable;
                        activator.reactivateOnEnable = reactivate;
                        activator.activateOnDisable = onDisable;
                    }
                });
                // The four activation flags are recorded above and switched to their inactive
                // settings here.
                activator.onAwake = false;
                activator.dontActivateOnEnable = true;
                activator.reactivateOnEnable = false;
                activator.activateOnDisable = false;
            }
            // Every script's enabled flag is recorded before the branches below. Hurt zones, the
            // marker and the portal-aware components keep their state; every other script is
            // disabled.
            foreach (MonoBehaviour script in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                bool enabled = script.enabled;
                restore.Add(() => { if (script != null) { script.enabled = enabled; } });
                // Hurt zones have affected set to PlayerOnly and both hit events replaced with new
                // empty events; the other recorded fields are not changed here.
                if (script is HurtZone zone)
                {
                    UltrakillEvent onPlayer = zone.onHitPlayer;
                    UltrakillEvent onEnemy = zone.onHitEnemy;
                    AffectedSubjects affected = zone.affected;
                    float damage = zone.setDamage;
                    float cooldown = zone.hurtCooldown;
                    float hard = zone.hardDamagePercentage;
                    float bounce = zone.bounceForce;
                    bool dash = zone.ignoreDashingPlayer;
                    bool invincible = zone.ignoreInvincibility;
                    bool trigger = zone.trigger;
                    restore.Add(() =>
                    {
                        if (zone != null)
                        {
                            zone.onHitPlayer = onPlayer;
                            zone.onHitEnemy = onEnemy;
                            zone.affected = affected;
                            zone.setDamage = damage;
                            zone.hurtCooldown = cooldown;
                            zone.hardDamagePercentage = hard;
                            zone.bounceForce = bounce;
                            zone.ignoreDashingPlayer = dash;
                            zone.ignoreInvincibility = invincible;
                            zone.trigger = trigger;
                        }
                    });
                    zone.affected = AffectedSubjects.PlayerOnly;
                    zone.onHitPlayer = new UltrakillEvent();
                    zone.onHitEnemy = new UltrakillEvent();
                }
                else if (script is RemoteFraudAttackMarker) { /* root lifetime marker */ }
                else if (script is ULTRAKILL.Portal.PortalAwareRenderer) { /* portal support copy */ }
                else if (script is ULTRAKILL.Portal.PortalAwareParticleSystem) { /* portal support copy */ }
                else if (script is PortalAwareLight) { /* portal support copy */ }
                else if (script is ULTRAKILL.Portal.PortalAwareRendererIgnore) { /* portal support copy */ }
                else { script.enabled = false; }
            }
        }

        /// <summary>
        /// Runs every undo action in recorded order; a failing one is logged and the rest still
        /// run. The list is then cleared, so a second call does nothing.
        /// </summary>
        internal void Restore()
        {
            foreach (Action action in restore)
            {
                try { action(); }
                catch (Exception error)
                {
                    BloodlinkPlugin.Instance?.LogPresentationWarning(
                        "Native effect restoration: " + error.Message);
                }
            }
            restore.Clear();
        }
    }
}
