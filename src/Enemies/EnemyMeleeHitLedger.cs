using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Enemies
{
    /// <summary>
    /// Host side damage arbiter for swept melee hitters. Each open attack window
    /// may damage an individual player once unless repeats are allowed, and a
    /// per-player cooldown suppresses duplicate requests. Hits outside an open
    /// attack window are rejected.
    /// </summary>
    public sealed class EnemyMeleeHitLedger
    {
        /// <summary>
        /// Maps each open attack window to the players it has already hit.
        /// </summary>
        private readonly Dictionary<int, HashSet<uint>> attacks = new Dictionary<int, HashSet<uint>>();
        private readonly Dictionary<uint, float> hurtUntil = new Dictionary<uint, float>();

        /// <summary>
        /// Reopening an existing attack id replaces its set, clearing earlier hits.
        /// </summary>
        public void BeginAttack(int attackId) { attacks[attackId] = new HashSet<uint>(); }
        public void EndAttack(int attackId) { attacks.Remove(attackId); }
        public void Reset() { attacks.Clear(); hurtUntil.Clear(); }

        public void ForgetPlayer(uint playerId)
        {
            hurtUntil.Remove(playerId);
            foreach (HashSet<uint> hit in attacks.Values) hit.Remove(playerId);
        }

        public bool TryAccept(int attackId, uint playerId, float now, int damage, bool canRepeat)
        {
            if (playerId == 0 || damage <= 0 || float.IsNaN(now) || float.IsInfinity(now)) return false;
            HashSet<uint> hit;
            // canRepeat skips only the once-per-window check; the per-player cooldown below still
            // applies.
            if (!attacks.TryGetValue(attackId, out hit) || (!canRepeat && hit.Contains(playerId))) return false;
            float until;
            if (hurtUntil.TryGetValue(playerId, out until) && now < until) return false;
            hit.Add(playerId);
            // The cooldown is 0.8 s for hits of 50 or more and 0.5 s otherwise. The player is
            // recorded even when repeats are allowed.
            hurtUntil[playerId] = now + (damage >= 50 ? 0.8f : 0.5f);
            return true;
        }
    }
}
