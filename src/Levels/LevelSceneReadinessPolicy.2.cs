/*
 * Pure checks for scene readiness. They test whether a received transition matches the expected
 * one, whether an identity names the current scene, and whether the target scene is fully loaded.
 * Every string comparison is ordinal, so it is case-sensitive.
 */
namespace ULTRAKILL.Bloodlink.Levels;

public static class LevelSceneReadinessPolicy
{
    public static bool MatchesTransition(uint expectedId, string expectedScene, uint receivedId, string receivedScene)
    {
        // A zero expected id never matches, even when the received id is also zero.
        return expectedId != 0
            && expectedId == receivedId
            && !string.IsNullOrWhiteSpace(expectedScene)
            && string.Equals(expectedScene, receivedScene, System.StringComparison.Ordinal);
    }

    public static bool MatchesCurrentScene(string identity, string logicalScene, string unityScene)
    {
        // A blank identity never matches, even when both scene names are blank.
        return !string.IsNullOrWhiteSpace(identity)
            && (string.Equals(identity, logicalScene, System.StringComparison.Ordinal)
                || string.Equals(identity, unityScene, System.StringComparison.Ordinal));
    }

    public static bool IsFullyLoaded(
        string target,
        string current,
        string pending,
        bool activeSceneValid,
        bool activeSceneLoaded)
    {
        // Pending is tested with IsNullOrEmpty, so a whitespace-only pending name still blocks
        // readiness.
        return !string.IsNullOrWhiteSpace(target)
            && string.IsNullOrEmpty(pending)
            && string.Equals(target, current, System.StringComparison.Ordinal)
            && activeSceneValid
            && activeSceneLoaded;
    }
}
