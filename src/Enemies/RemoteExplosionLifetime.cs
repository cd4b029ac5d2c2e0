/*
 * Keeps client-side explosion visuals for remote enemies harmless and short-lived, and destroys
 * the materials they leave behind. RemoteEnemyExplosionLifetime sits above the Explosion
 * components. Its Prepare estimates how long the effects need to grow and fade, Update counts that
 * time down while periodically recording materials, and OnDestroy destroys the materials tracked
 * as owned. The Harmony patches find the watcher through GetComponentInParent. An exception from
 * Start, Update or FixedUpdate aborts the whole visual. Start captures materials on connected
 * clients. Collide is skipped on clients, so explosion damage comes only from the host or offline
 * play.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;

namespace ULTRAKILL.Bloodlink.Enemies;

internal sealed class RemoteEnemyExplosionLifetime : MonoBehaviour {
    /// <summary>
    /// Maps each effect to the MeshRenderer found at Prepare time, so later material swaps are read
    /// from the same renderer.
    /// </summary>
    private readonly Dictionary<Explosion, NativeMaterial> renderers = new Dictionary<Explosion, NativeMaterial>();
    private readonly OwnedEffectResources<Material> materials = new OwnedEffectResources<Material>();
    /// <summary>
    /// Stays at the 30 second cap until Prepare replaces it.
    /// </summary>
    private float remaining = RemoteExplosionLifetimePolicy.MaximumSeconds;
    private float inspectAt;
    /// <summary>
    /// Static, so all watchers share one throttle: at most one warning per 5 seconds of unscaled
    /// time.
    /// </summary>
    private static float nextFailureWarning;
    private Light[] ownedLights = Array.Empty<Light>();

    private sealed class NativeMaterial {
        internal MeshRenderer Renderer;
    }

    internal void Prepare(Explosion[] effects, float radius) {
        ownedLights = GetComponentsInChildren<Light>(true);
        float longestLifetime = 0f;
        for (int index = 0; index < effects.Length; index++) {
            Explosion effect = effects[index];
            MeshRenderer renderer = effect.GetComponent<MeshRenderer>();
            renderers[effect] = new NativeMaterial { Renderer = renderer };
            materials.RegisterAuthored(renderer != null ? renderer.sharedMaterial : null);
            SphereCollider collider = effect.GetComponent<SphereCollider>();
            float effectRadius = collider != null ? Mathf.Abs(collider.radius) : 0f;
            float speed = effect.speed == 0f ? 1f : effect.speed;
            float globalScale = Explosion.globalSizeMulti;
            // Growth per second is 0.05 × speed × global size × collider radius, divided by the
            // fixed step. For example, radius 1, speed 1, scale 1 and step 0.02 give 2.5 units per
            // second. A zero speed counts as 1, and the step is floored at 0.001.
            float radialSpeed = 0.05f * speed * globalScale * effectRadius / Mathf.Max(0.001f, Time.fixedDeltaTime);
            float initialRadius = effectRadius * Mathf.Abs(effect.transform.lossyScale.x);
            // Alpha is read from the authored material's _Color and defaults to 1 when there is no
            // material or no such property.
            float alpha = renderer != null && renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty("_Color") ? renderer.sharedMaterial.GetColor("_Color").a : 1f;
            longestLifetime = Mathf.Max(longestLifetime, RemoteExplosionLifetimePolicy.Calculate(radius, initialRadius, radialSpeed, alpha));
        }
        // The longest effect sets the lifetime, with a floor of 1.5 seconds; an empty array also
        // gives 1.5.
        remaining = Mathf.Max(1.5f, longestLifetime);
    }

    /// <summary>
    /// Lights are disabled and the object is deactivated first, because Unity's Destroy only takes
    /// effect at the end of the frame.
    /// </summary>
    internal void Abort(Exception error) {
        for (int index = 0; index < ownedLights.Length; index++) {
            if (ownedLights[index] != null) { ownedLights[index].enabled = false; }
        }
        gameObject.SetActive(false);
        Destroy(gameObject);
        if (Time.unscaledTime >= nextFailureWarning) {
            nextFailureWarning = Time.unscaledTime + 5f;
            BloodlinkPlugin.Instance?.LogPresentationWarning("Removed a failed remote explosion visual: " + error.GetType().Name + ": " + error.Message);
        }
    }

    internal void CaptureMaterial(Explosion explosion) {
        // Effects not registered in Prepare, or having no renderer, are ignored.
        if (!renderers.TryGetValue(explosion, out NativeMaterial native) || native.Renderer == null) { return; }
        Material material = native.Renderer.sharedMaterial;
        if (material != null) { materials.Observe(material); }
        if (explosion.originalMaterial != null) { materials.Observe(explosion.originalMaterial); }
    }

    private void Update() {
        // The countdown stops only while the game is paused and the pause menu is visible.
        bool pauseMenu = OptionsManager.TryGetInstance(out OptionsManager options) && options != null && RemoteExplosionLifetimePolicy.SuspendCleanup(options.paused, options.pauseMenu != null && options.pauseMenu.activeInHierarchy);
        remaining -= RemoteExplosionLifetimePolicy.CleanupStep(Time.deltaTime, Time.unscaledDeltaTime, pauseMenu);
        if (Time.unscaledTime >= inspectAt) {
            inspectAt = Time.unscaledTime + 0.2f;
            // Every 0.2 unscaled seconds the renderers' current materials are recorded, so
            // materials swapped in while the effect plays are tracked too.
            foreach (Explosion effect in renderers.Keys) { if (effect != null) { CaptureMaterial(effect); } }
        }
        if (remaining <= 0f) { Destroy(gameObject); }
    }

    private void OnDestroy() {
        // A final capture runs before the owned materials are destroyed, so swaps made since the
        // last 0.2 second inspection are included.
        foreach (Explosion effect in renderers.Keys) { if (effect != null) { CaptureMaterial(effect); } }
        foreach (Material material in materials.Owned) { if (material != null) { Destroy(material); } }
        materials.Clear();
        renderers.Clear();
    }
}

[HarmonyPatch]
internal static class RemoteExplosionFailureCleanupPatch {
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() {
        yield return AccessTools.Method(typeof(Explosion), "Start");
        yield return AccessTools.Method(typeof(Explosion), "Update");
        yield return AccessTools.Method(typeof(Explosion), "FixedUpdate");
    }

    /// <summary>
    /// Harmony finalizer: returning null swallows the exception once the watcher has aborted the
    /// visual; an exception from an explosion with no watcher is returned unchanged.
    /// </summary>
    private static Exception Finalizer(Explosion __instance, Exception __exception) {
        if (__exception == null || __instance == null) { return __exception; }
        RemoteEnemyExplosionLifetime watcher = __instance.GetComponentInParent<RemoteEnemyExplosionLifetime>(true);
        if (watcher == null) { return __exception; }
        watcher.Abort(__exception);
        return null;
    }
}

[HarmonyPatch(typeof(Explosion), "Start")]
internal static class RemoteExplosionMaterialOwnershipPatch {
    private static void Postfix(Explosion __instance) {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        // Only a connected client that is not the host captures materials here.
        if (plugin == null || !plugin.IsConnected || plugin.IsHost) { return; }
        __instance.GetComponentInParent<RemoteEnemyExplosionLifetime>(true)?.CaptureMaterial(__instance);
    }
}

[HarmonyPatch(typeof(Explosion), "Collide")]
internal static class RemoteExplosionDamageAuthorityPatch {
    private static bool Prefix(Explosion __instance) {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        // Returning false skips the native Collide, which happens only on a connected client for
        // an explosion under a watcher.
        return plugin == null || !plugin.IsConnected || plugin.IsHost || __instance.GetComponentInParent<RemoteEnemyExplosionLifetime>(true) == null;
    }
}
