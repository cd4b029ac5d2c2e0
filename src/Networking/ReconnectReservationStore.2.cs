/*
 * Keeps player snapshots reserved for reconnecting clients, keyed by session token and each with
 * an expiry time. Tokens go through SessionHandshakeCodec.ValidateToken and are stored
 * lower-cased, so lookups ignore letter case. Every member that reads or writes the dictionary
 * does so under one lock. TryTake removes an entry when it looks it up, so a reservation can be
 * claimed once. Expiry is compared against a clock value the caller supplies, and RemoveExpired
 * sweeps stale entries and can report their player ids.
 */
using System;
using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Networking;

/// <summary>
/// A reserved player snapshot that a reconnecting client can reclaim with
/// its session token. Reservations are immutable and single-use.
/// </summary>
public sealed class ReconnectReservation
{
    public uint PlayerId { get; private set; }
    public string PlayerName { get; private set; }
    public PlayerSnapshot Snapshot { get; private set; }
    public float ExpiresAt { get; private set; }

    /// <summary>
    /// The reservation keeps the result of snapshot.Clone() rather than the reference it was
    /// passed.
    /// </summary>
    internal ReconnectReservation(
        uint playerId,
        string playerName,
        PlayerSnapshot snapshot,
        float expiresAt)
    {
        PlayerId = playerId;
        PlayerName = playerName;
        Snapshot = snapshot.Clone();
        ExpiresAt = expiresAt;
    }
}

public sealed class ReconnectReservationStore
{
    /// <summary>
    /// The comparer is ordinal. Case folding happens in Store and TryTake by lower-casing the key.
    /// </summary>
    private readonly Dictionary<string, ReconnectReservation> reservations
        = new Dictionary<string, ReconnectReservation>(
            StringComparer.Ordinal);
    /// <summary>
    /// Scratch list reused by RemoveExpiredLocked. It is touched only while gate is held.
    /// </summary>
    private readonly List<string> expiredKeys = new List<string>(4);
    /// <summary>
    /// This lock guards both reservations and expiredKeys.
    /// </summary>
    private readonly object gate = new object();

    public int Count
    {
        get
        {
            lock (gate) return reservations.Count;
        }
    }

    /// <summary>
    /// Stores a copy under the lower-cased token key.
    /// </summary>
    public void Store(
        string token,
        uint playerId,
        string playerName,
        PlayerSnapshot snapshot,
        float expiresAt)
    {
        // A bad token makes ValidateToken throw before any state changes. TokenIsValid treats an
        // ArgumentException from the same call as invalid.
        SessionHandshakeCodec.ValidateToken(token);
        if (playerId == 0)
            throw new ArgumentOutOfRangeException(nameof(playerId));
        if (string.IsNullOrWhiteSpace(playerName))
            throw new ArgumentException(
                "Player name is required.", nameof(playerName));
        if (snapshot == null)
            throw new ArgumentNullException(nameof(snapshot));
        // Expiry must be finite and nonnegative. It is compared with the clock values passed to
        // TryTake and RemoveExpired.
        if (!Finite(expiresAt) || expiresAt < 0f)
            throw new ArgumentOutOfRangeException(nameof(expiresAt));
        lock (gate)
        {
            // Storing again under the same token, in any letter case, replaces the earlier
            // reservation.
            reservations[token.ToLowerInvariant()]
                = new ReconnectReservation(
                    playerId, playerName, snapshot.Clone(), expiresAt);
        }
    }

    /// <summary>
    /// Removes the token whether or not it is still live.
    /// </summary>
    public bool TryTake(
        string token, float now, out ReconnectReservation reservation)
    {
        reservation = null;
        // Bad input returns false instead of throwing, unlike Store.
        if (!TokenIsValid(token) || !Finite(now) || now < 0f)
            return false;
        lock (gate)
        {
            string key = token.ToLowerInvariant();
            if (!reservations.TryGetValue(key, out reservation))
                return false;
            // The entry is removed before the expiry check, so an expired reservation is discarded
            // too, and a second TryTake with the same token fails.
            reservations.Remove(key);
            // Expiry is exclusive. A reservation expiring at 10 and taken at now=10 fails.
            if (reservation.ExpiresAt <= now)
            {
                reservation = null;
                return false;
            }
            return true;
        }
    }

    public void RemoveExpired(float now)
    {
        RemoveExpired(now, null);
    }

    /// <summary>
    /// For each reservation removed, appends its player id to expiredPlayerIds when that list is
    /// not null. A nonfinite or negative now does nothing.
    /// </summary>
    public void RemoveExpired(float now, IList<uint> expiredPlayerIds)
    {
        if (!Finite(now) || now < 0f)
            return;
        lock (gate)
        {
            RemoveExpiredLocked(now, expiredPlayerIds);
        }
    }

    public bool HasLiveReservation(float now)
    {
        if (!Finite(now) || now < 0f)
            return false;
        lock (gate)
        {
            foreach (ReconnectReservation reservation
                in reservations.Values)
            {
                // Uses the same boundary as TryTake: a reservation is live only while ExpiresAt is
                // strictly after now.
                if (reservation.ExpiresAt > now)
                    return true;
            }
            return false;
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            reservations.Clear();
        }
    }

    /// <summary>
    /// The caller must hold gate. Keys are collected first and removed afterwards, because removing
    /// from a Dictionary during foreach invalidates its enumerator.
    /// </summary>
    private void RemoveExpiredLocked(
        float now, IList<uint> expiredPlayerIds)
    {
        expiredKeys.Clear();
        foreach (var item in reservations)
        {
            if (item.Value.ExpiresAt <= now)
            {
                expiredKeys.Add(item.Key);
                expiredPlayerIds?.Add(item.Value.PlayerId);
            }
        }
        for (int i = 0; i < expiredKeys.Count; i++)
            reservations.Remove(expiredKeys[i]);
        expiredKeys.Clear();
    }

    /// <summary>
    /// Turns an ArgumentException from ValidateToken into false. Other exception types still
    /// propagate.
    /// </summary>
    private static bool TokenIsValid(string token)
    {
        try
        {
            SessionHandshakeCodec.ValidateToken(token);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
