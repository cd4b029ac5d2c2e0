/*
 * Makes the host own secret bonus pickups during co-op. On a replica, a player touching a secret
 * bonus sends a pickup request and the native trigger is skipped. On the host, the prefix stores
 * the bonus's scene location as pending. The postfix then announces the pickup if the native
 * trigger activated or destroyed the bonus. ApplyRemotePickup runs the native trigger with a flag
 * set, so a pickup arriving from the network is neither re-requested nor re-announced.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Combat;

// Intercepts the player-trigger entry point of secret bonuses so the host owns each pickup.
[HarmonyPatch(typeof(Bonus), "OnTriggerEnter")]
internal static class SecretBonusReplicationPatch
{
    /// <summary>
    /// Pending host pickups matched by reference. An entry lives only from a prefix to its postfix.
    /// </summary>
    private static readonly List<KeyValuePair<Bonus, SecretBonusLocation>> pendingHostPickups =
        new List<KeyValuePair<Bonus, SecretBonusLocation>>();
    /// <summary>
    /// True only for the duration of ApplyRemotePickup's native call.
    /// </summary>
    private static bool applyingRemotePickup;

    private static bool Prefix(Bonus __instance, Collider other, out bool __state)
    {
        __state = false;
        // Dropping any stale entry first keeps at most one pending entry per bonus, even if an
        // earlier postfix never took it.
        RemovePending(__instance);
        var plugin = BloodlinkPlugin.Instance;
        // Offline play, ghost or supercharge bonuses, negative secret numbers and non-player
        // colliders all use the native trigger untouched.
        if (plugin == null || !plugin.IsConnected || __instance == null || __instance.ghost ||
            __instance.superCharge || __instance.secretNumber < 0 || other == null ||
            !other.CompareTag("Player")) return true;

        // An already-activated bonus runs natively, and __state tells the postfix not to announce
        // it again.
        __state = IsActivated(__instance);
        if (__state || applyingRemotePickup) return true;

        if (!plugin.IsHost)
        {
            plugin.RequestSecretBonusPickup(__instance);
            return false;
        }

        // Without a scene identity the pickup still happens locally, but with no pending entry it
        // is never announced.
        if (!SceneObjectIdentity.TryBuild(__instance, out string scene, out string path,
                                          out byte ordinal))
        {
            return true;
        }
        pendingHostPickups.Add(new KeyValuePair<Bonus, SecretBonusLocation>(
            __instance, new SecretBonusLocation(scene, path, ordinal, __instance.secretNumber)));
        return true;
    }

    private static void Postfix(Bonus __instance, bool __state)
    {
        // ReferenceEquals is used because Unity's == treats a destroyed bonus as null, and a bonus
        // destroyed by its own pickup must still match its pending entry.
        if (ReferenceEquals(__instance, null) ||
            !TakePending(__instance, out SecretBonusLocation location)) return;
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsHost || !plugin.IsConnected || __state ||
            applyingRemotePickup || location == null)
        {
            return;
        }
        // A destroyed bonus counts as collected. A live one must now be activated, or the touch
        // did not collect it.
        if (!(__instance == null) && !IsActivated(__instance)) return;
        plugin.NotifyHostSecretBonusPickedUp(location);
    }

    private static void RemovePending(Bonus bonus)
    {
        for (int i = pendingHostPickups.Count - 1; i >= 0; i--)
            if (ReferenceEquals(pendingHostPickups[i].Key, bonus)) pendingHostPickups.RemoveAt(i);
    }

    private static bool TakePending(Bonus bonus, out SecretBonusLocation location)
    {
        for (int i = pendingHostPickups.Count - 1; i >= 0; i--)
        {
            if (!ReferenceEquals(pendingHostPickups[i].Key, bonus)) continue;
            location = pendingHostPickups[i].Value;
            pendingHostPickups.RemoveAt(i);
            return true;
        }
        location = null;
        return false;
    }

    internal static bool IsActivated(Bonus bonus) => bonus != null && bonus.activated;

    internal static bool ApplyRemotePickup(Bonus bonus, Collider playerCollider)
    {
        if (bonus == null || playerCollider == null) return false;
        applyingRemotePickup = true;
        try { bonus.OnTriggerEnter(playerCollider); }
        finally { applyingRemotePickup = false; }
        // Success means the bonus was destroyed or is now activated.
        return bonus == null || IsActivated(bonus);
    }
}
