/*
 * Read-only snapshot of a level transition: its id, stage, target scene, reload flag, difficulty,
 * the ready and total player counts, and the ready players' ids. All values are set once through
 * the internal constructor.
 */
namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class LevelTransition
    {
        public uint TransitionId { get; private set; }

        public LevelTransitionStage Stage { get; private set; }

        public string SceneName { get; private set; }

        public bool ForceReload { get; private set; }

        public byte ReadyPlayerCount { get; private set; }

        public byte TotalPlayerCount { get; private set; }

        public byte Difficulty { get; private set; }

        public uint[] ReadyPlayerIds { get; private set; }

        internal LevelTransition(uint transitionId, LevelTransitionStage stage, string sceneName,
            bool forceReload, byte readyPlayerCount, byte totalPlayerCount, uint[] readyPlayerIds,
            byte difficulty)
        {
            TransitionId = transitionId;
            Stage = stage;
            SceneName = sceneName;
            ForceReload = forceReload;
            ReadyPlayerCount = readyPlayerCount;
            TotalPlayerCount = totalPlayerCount;
            Difficulty = difficulty;
            // The array reference is stored as passed and returned by the getter, so element
            // changes by either side are visible to the other. Nothing here checks that its length
            // matches ReadyPlayerCount.
            ReadyPlayerIds = readyPlayerIds;
        }
    }
}
