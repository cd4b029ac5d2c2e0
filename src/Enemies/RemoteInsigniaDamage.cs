using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;

namespace ULTRAKILL.Bloodlink.Enemies;

/// <summary>
/// Client-side replacement for the insignia's trigger damage. It hurts only the local player, and
/// at most once per component.
/// </summary>
internal sealed class RemoteInsigniaDamage : MonoBehaviour {
    internal VirtueInsignia Spell;
    internal int Damage;
    private bool hit;

    internal void Touch(Collider other) {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (hit || plugin == null || !plugin.IsConnected || plugin.IsHost ||
            SceneLoadPatch.BlocksSharedWorldSimulation || Time.timeScale <= 0f ||
            Spell == null || Spell.explosion == null) { return; }
        // Spell.explosion is a mostly inactive wrapper. Only its unpaused lifecycle trigger is native.
        if (!Spell.explosion.activeInHierarchy || other == null || !other.gameObject.CompareTag("Player")) { return; }

        NewMovement player = MonoSingleton<NewMovement>.Instance;
        if (player == null || player.dead || other.GetComponentInParent<NewMovement>() != player) { return; }
        // Latched before launching and hurting the player, so later contacts do nothing.
        hit = true;
        player.LaunchFromPoint(player.transform.position, 200f, 5f);
        player.GetHurt(Damage, true, 1f, false, false, 0.35f, false);
    }
}

[HarmonyPatch(typeof(VirtueInsignia), "Start")]
internal static class InsigniaRegistrationPatch {
    private static void Postfix(VirtueInsignia __instance) {
        FraudAttackSync.RegisterInsignia(__instance);
    }
}

[HarmonyPatch(typeof(Drone), "Start")]
internal static class DroneAttackAssetPrewarmPatch {
    private static void Postfix(Drone __instance) {
        // The original attack path loads these assets inside GetProjectile, after
        // the cast animation has already reached its local fire frame.
        FraudAttackSync.PrewarmDrone(__instance);
    }
}

[HarmonyPatch(typeof(EnemyIdentifier), "OnEnable")]
internal static class StreamedDroneAttackPrewarmPatch {
    private static void Postfix(EnemyIdentifier __instance) {
        // Remote streaming may activate a representative before its centralized
        // AI component exists. Preparing here closes that activation race and
        // leaves every later cast to the replicated trigger path.
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (plugin != null && plugin.IsConnected && !plugin.IsHost) {
            FraudAttackSync.PrewarmDrone(__instance.GetComponent<Drone>());
        }
    }
}

[HarmonyPatch(typeof(VirtueInsignia), "OnTriggerEnter")]
internal static class InsigniaRemoteDamagePatch {
    /// <summary>
    /// Insignias carrying RemoteInsigniaDamage never run the native trigger; all others run it
    /// unchanged.
    /// </summary>
    private static bool Prefix(VirtueInsignia __instance, Collider other) {
        RemoteInsigniaDamage damage = __instance.GetComponent<RemoteInsigniaDamage>();
        if (damage == null) { return true; }
        damage.Touch(other);
        return false;
    }
}
