/*
 * Thread-safe store of reconnect reservations, each keyed by a token lower-cased with
 * ToLowerInvariant. Store overwrites any earlier reservation for the same token. TryTake removes
 * the entry whether it is live or expired, so a token can be redeemed at most once. RemoveExpired
 * sweeps out stale entries and can report their player ids. All access to the dictionary and the
 * scratch key list goes through the same lock.
 */
using System;
using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Only code in the same assembly can construct one, and it keeps the result of
    /// snapshot.Clone() rather than the instance it was passed.
    /// </summary>
    public sealed class ReconnectReservation {
        public uint PlayerId { get; private set; }
        public string PlayerName { get; private set; }
        public PlayerSnapshot Snapshot { get; private set; }
        public float ExpiresAt { get; private set; }
        internal ReconnectReservation(uint playerId, string playerName, PlayerSnapshot snapshot, float expiresAt)
        {
            PlayerId=playerId;
            PlayerName=playerName;
            Snapshot=snapshot.Clone();
            ExpiresAt=expiresAt;
        }
    }

    // One-use reservations keep a disconnected player's last snapshot until they expire.
    // Tokens are lower-cased before they are stored or looked up.
    public sealed class ReconnectReservationStore
    {
        /// <summary>
        /// Ordinal comparison over lower-cased keys makes token lookups ignore case.
        /// </summary>
        readonly Dictionary<string,ReconnectReservation> reservations=new Dictionary<string,ReconnectReservation>(StringComparer.Ordinal);
        /// <summary>
        /// Reused scratch list for RemoveExpiredLocked, only touched while holding gate.
        /// </summary>
        readonly List<string> expiredKeys=new List<string>(4);
        readonly object gate=new object();

        public int Count { get { lock(gate)return reservations.Count; } }

        public void Store(string token,uint playerId,string playerName,PlayerSnapshot snapshot,float expiresAt)
        {
            SessionHandshakeCodec.ValidateToken(token);
            if(playerId==0)throw new ArgumentOutOfRangeException("playerId");
            if(string.IsNullOrWhiteSpace(playerName))throw new ArgumentException("Player name is required.","playerName");
            if(snapshot==null)throw new ArgumentNullException("snapshot");
            if(!Finite(expiresAt)||expiresAt<0)throw new ArgumentOutOfRangeException("expiresAt");

            // Checks run before the lock is taken, so bad arguments throw without touching the
            // dictionary.
            lock(gate)reservations[token.ToLowerInvariant()]=new ReconnectReservation(playerId,playerName,snapshot.Clone(),expiresAt);
        }

        public bool TryTake(string token,float now,out ReconnectReservation reservation)
        {
            reservation=null;
            // An invalid token makes this return false instead of throwing, unlike Store.
            if(!SessionHandshakeTokenIsValid(token)||!Finite(now)||now<0)return false;

            lock(gate)
            {
                string key=token.ToLowerInvariant();
                if(!reservations.TryGetValue(key,out reservation))return false;
                // Removed before the expiry check, so an expired reservation is discarded by the
                // same call that rejects it.
                reservations.Remove(key);
                // Expiry is inclusive: ExpiresAt 30 with now 30 counts as expired.
                if(reservation.ExpiresAt<=now){reservation=null;return false;}
                return true;
            }
        }

        public void RemoveExpired(float now)
        {
            RemoveExpired(now,null);
        }

        /// <summary>
        /// Removed entries' player ids are appended to expiredPlayerIds when it is non-null. A
        /// non-finite or negative now returns without removing anything.
        /// </summary>
        public void RemoveExpired(float now,IList<uint> expiredPlayerIds)
        {
            if(!Finite(now)||now<0)return;
            lock(gate)RemoveExpiredLocked(now,expiredPlayerIds);
        }

        public bool HasLiveReservation(float now)
        {
            if(!Finite(now)||now<0)return false;
            lock(gate)foreach(var reservation in reservations.Values)if(reservation.ExpiresAt>now)return true;
            return false;
        }

        public void Clear()
        {
            lock(gate)reservations.Clear();
        }

        void RemoveExpiredLocked(float now,IList<uint> expiredPlayerIds)
        {
            expiredKeys.Clear();
            foreach(var pair in reservations)
                if(!(pair.Value.ExpiresAt>now))
                {
                    expiredKeys.Add(pair.Key);
                    if(expiredPlayerIds!=null)expiredPlayerIds.Add(pair.Value.PlayerId);
                }
            // Keys are gathered first because removing from a Dictionary while enumerating it
            // throws.
            for(int i=0;i<expiredKeys.Count;i++)reservations.Remove(expiredKeys[i]);
            expiredKeys.Clear();
        }

        static bool SessionHandshakeTokenIsValid(string token)
        {
            try{ SessionHandshakeCodec.ValidateToken(token); return true; }
            catch(ArgumentException){ return false; }
        }

        static bool Finite(float value)
        {
            return !float.IsNaN(value)&&!float.IsInfinity(value);
        }
    }
}
