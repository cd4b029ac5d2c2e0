/*
 * Tracks which players are ready for one scene transition and when it may begin. `Begin` sets the
 * transition id and scene name and records the participants, leaving out id 0 and the host. The
 * host and each participant then mark themselves ready, but only with the same id and the exact
 * scene name. The barrier can start once the host is ready and every remaining participant is
 * ready. After `MarkStarted`, `CanStart` returns false. The static policy class holds the scene
 * and transition comparisons used around this flow.
 */
using System;
using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Levels
{
    /// <summary>
    /// Transition barrier for scenes where authoritative work may otherwise sprawl
    /// into fragile room activation timings.  The Host finishes its work first; the
    /// logical scene completes only when every connected Client reports readiness.
    /// </summary>
    public sealed class LevelReadinessBarrier
    {
        /// <summary>
        /// Non-host players who must report ready; ready players are always a subset, because
        /// marking requires membership and removal clears both sets.
        /// </summary>
        private readonly HashSet<uint> participants = new HashSet<uint>();
        private readonly HashSet<uint> readyPlayers = new HashSet<uint>();
        private uint hostId;
        private bool hostReady;

        public uint TransitionId { get; private set; }
        public string SceneName { get; private set; }
        public bool IsStarted { get; private set; }
        public bool IsHostReady => hostReady;
        public int ReadyCount => readyPlayers.Count;
        public int ParticipantCount => participants.Count;

        /// <summary>
        /// Id 0 is rejected because a `TransitionId` of 0 means no barrier is active.
        /// </summary>
        public void Begin(uint transitionId, string sceneName, IEnumerable<uint> playerIds, uint localHostId)
        {
            if (transitionId == 0) throw new ArgumentOutOfRangeException(nameof(transitionId));
            if (string.IsNullOrWhiteSpace(sceneName)) throw new ArgumentException("Scene name is required.", nameof(sceneName));
            if (playerIds == null) throw new ArgumentNullException(nameof(playerIds));
            if (localHostId == 0) throw new ArgumentOutOfRangeException(nameof(localHostId));
            TransitionId = transitionId;
            SceneName = sceneName;
            // `hostId` is set before the players are added, so `AddPlayer` can leave out the host.
            hostId = localHostId;
            hostReady = false;
            IsStarted = false;
            participants.Clear();
            readyPlayers.Clear();
            foreach (uint playerId in playerIds) AddPlayer(playerId);
        }

        public void AddPlayer(uint playerId)
        {
            // Adding a player who is already present has no effect; adding one mid-barrier brings
            // in an unready participant and holds off the start.
            if (playerId != 0 && playerId != hostId) participants.Add(playerId);
        }

        /// <summary>A disconnected client leaves the active barrier.</summary>
        public void RemovePlayer(uint playerId)
        {
            participants.Remove(playerId);
            readyPlayers.Remove(playerId);
        }

        /// <summary>
        /// Returns false for a different transition id or scene, so a late report from an earlier
        /// transition is not counted.
        /// </summary>
        public bool MarkHostReady(uint transitionId, string sceneName)
        {
            if (!Matches(transitionId, sceneName)) return false;
            hostReady = true;
            return true;
        }

        public bool MarkPlayerReady(uint playerId, uint transitionId, string sceneName)
        {
            if (playerId == 0 || playerId == hostId || !participants.Contains(playerId) ||
                !Matches(transitionId, sceneName)) return false;
            readyPlayers.Add(playerId);
            return true;
        }

        internal bool ContainsParticipant(uint playerId) => participants.Contains(playerId);

        public bool IsPlayerReady(uint playerId) => readyPlayers.Contains(playerId);

        public bool CanStart()
        {
            if (TransitionId == 0 || IsStarted || !hostReady) return false;
            // Comparing counts works because ready players are a subset of participants. With no
            // participants, the host's readiness alone is enough.
            return readyPlayers.Count == participants.Count;
        }

        // Kept for call-site compatibility where an observer still supplies a
        // timeout decision.  Passive transition readiness never starts early.
        public bool CanStart(bool ignoredTimeout) => CanStart();

        public void MarkStarted()
        {
            // The barrier can be started only once per `Begin`, since `CanStart` is false
            // afterwards.
            if (!CanStart()) throw new InvalidOperationException("The host and every connected player must be ready before starting the barrier.");
            IsStarted = true;
        }

        public uint[] GetReadyPlayerIds()
        {
            // Sorted ascending with the host included when ready; for example, host 1 ready and
            // players {7, 3} give [1, 3, 7].
            var result = new List<uint>(readyPlayers.Count + (hostReady ? 1 : 0));
            if (hostReady) result.Add(hostId);
            result.AddRange(readyPlayers);
            result.Sort();
            return result.ToArray();
        }

        public void Reset()
        {
            // After this, `Matches` rejects every mark until `Begin` is called again.
            TransitionId = 0;
            SceneName = null;
            hostId = 0;
            hostReady = false;
            IsStarted = false;
            participants.Clear();
            readyPlayers.Clear();
        }

        /// <summary>
        /// Scene names compare case-sensitively.
        /// </summary>
        private bool Matches(uint transitionId, string sceneName) =>
            TransitionId != 0 && transitionId == TransitionId &&
            string.Equals(SceneName, sceneName, StringComparison.Ordinal);
    }

    public static class LevelSceneReadinessPolicy
    {
        /// <summary>
        /// Compares case-insensitively, unlike the other scene checks here.
        /// </summary>
        public static bool IsMainMenu(string sceneName) =>
            string.Equals(sceneName, "Main Menu", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The player must be available only for campaign levels.
        /// </summary>
        public static bool CanPresentOverlay(bool requested, bool gameLoading, bool targetLoaded,
            bool campaignLevel, bool playerAvailable) =>
            requested && !gameLoading && targetLoaded && (!campaignLevel || playerAvailable);

        /// <summary>
        /// Rejects an expected id of 0 or a blank expected scene even if the received values equal
        /// them.
        /// </summary>
        public static bool MatchesTransition(uint expectedId, string expectedScene, uint receivedId,
            string receivedScene) =>
            expectedId != 0 && expectedId == receivedId && !string.IsNullOrWhiteSpace(expectedScene) &&
            string.Equals(expectedScene, receivedScene, StringComparison.Ordinal);

        /// <summary>
        /// Matches either the logical or the Unity scene name, and never matches a blank identity.
        /// </summary>
        public static bool MatchesCurrentScene(string identity, string logicalScene, string unityScene) =>
            !string.IsNullOrWhiteSpace(identity) &&
            (string.Equals(identity, logicalScene, StringComparison.Ordinal) ||
             string.Equals(identity, unityScene, StringComparison.Ordinal));

        /// <summary>
        /// Any non-empty pending value, even whitespace, counts as a load still in progress.
        /// </summary>
        public static bool IsFullyLoaded(string target, string current, string pending,
            bool activeSceneValid, bool activeSceneLoaded) =>
            !string.IsNullOrWhiteSpace(target) && string.IsNullOrEmpty(pending) &&
            string.Equals(target, current, StringComparison.Ordinal) &&
            activeSceneValid && activeSceneLoaded;
    }
}
