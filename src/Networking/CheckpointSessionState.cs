/*
 * Remembers at most one committed checkpoint path together with the scene it belongs to, and
 * returns it only when asked for that exact scene.
 */
using System;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class CheckpointSessionState
    {
        private string sceneName;
        private string checkpointPath;

        public void BeginScene(string loadedSceneName)
        {
            if (String.IsNullOrWhiteSpace(loadedSceneName))
                throw new ArgumentException("Scene name is required.", "loadedSceneName");
            sceneName = loadedSceneName;
            // Entering a scene forgets any earlier checkpoint, so TryGetForScene reports false
            // until RecordCommit runs.
            checkpointPath = null;
        }

        public void RecordCommit(string committedSceneName, string path)
        {
            if (String.IsNullOrWhiteSpace(committedSceneName))
                throw new ArgumentException("Scene name is required.", "committedSceneName");
            if (String.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Checkpoint path is required.", "path");
            // A commit for another scene replaces both values, so only the latest commit is kept.
            sceneName = committedSceneName;
            checkpointPath = path;
        }

        public bool TryGetForScene(string requestedSceneName, out string path)
        {
            path = null;
            // Scene names compare ordinally, so "Level" and "level" do not match.
            if (String.IsNullOrWhiteSpace(requestedSceneName) || checkpointPath == null ||
                !String.Equals(sceneName, requestedSceneName, StringComparison.Ordinal))
                return false;
            path = checkpointPath;
            return true;
        }
    }
}
