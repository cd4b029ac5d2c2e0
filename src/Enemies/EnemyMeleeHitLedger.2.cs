using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Enemies;

/// <summary>Deduplicates snapshot samples so each player receives a defined melee hit once per attack.</summary>
public sealed class EnemyMeleeHitLedger
{
    private readonly Dictionary<int, HashSet<uint>> attacks = new();
    private readonly Dictionary<uint, float> hurtUntil = new();

    /// <summary>Starts a ledger for one attack instance.</summary>
    public void BeginAttack(int attackId)
    {
        // Restarting an attack with the same id clears who it has already hit.
        attacks[attackId] = new HashSet<uint>();
    }

    /// <summary>Discards attack state; an already accepted damage hurt window remains.</summary>
    public void EndAttack(int attackId)
    {
        attacks.Remove(attackId);
    }

    /// <summary>Clears all attack and hurt-window state.</summary>
    public void Reset()
    {
        attacks.Clear();
        hurtUntil.Clear();
    }

    /// <summary>Discards attack and hurt state for a player regardless of replayed notification order.</summary>
    public void ForgetPlayer(uint playerId)
    {
        hurtUntil.Remove(playerId);
        foreach (var attack in attacks.Values) attack.Remove(playerId);
    }

    /// <summary>Accepts one hit per player and attack, unless repeats are allowed, outside the player's hurt window.</summary>
    public bool TryAccept(int attackId, uint playerId, float now, int damage, bool canRepeat)
    {
        if (playerId == 0 || damage <= 0 || float.IsNaN(now) || float.IsInfinity(now)) return false;
        // Hits for an attack that was never begun, or has ended, are refused.
        if (!attacks.TryGetValue(attackId, out var players) || (!canRepeat && players.Contains(playerId))) return false;
        // The hurt window is per player across all attacks, so two enemies cannot stack damage
        // inside it.
        if (hurtUntil.TryGetValue(playerId, out var until) && now < until) return false;
        players.Add(playerId);
        // Heavy hits of 50 or more give 0.8 s of protection, lighter ones 0.5 s.
        hurtUntil[playerId] = now + (damage >= 50 ? 0.8F : 0.5F);
        return true;
    }
}
