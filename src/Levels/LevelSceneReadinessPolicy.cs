/*
 * Stateless checks on scene names, transition ids and load flags; callers pass in all state, so
 * each result depends only on the arguments.
 */
namespace ULTRAKILL.Bloodlink.Levels;

/// <summary>Pure scene-state predicates.</summary>
public static class LevelSceneReadinessPolicy
{
    /// <summary>
    /// Comparison ignores case, so "main menu" also matches.
    /// </summary>
    public static bool IsMainMenu(string sceneName)
        => string.Equals(sceneName, "Main Menu", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Campaign levels also need a player: requested, not loading, loaded, campaign, no player
    /// gives false.
    /// </summary>
    public static bool CanPresentOverlay(bool requested, bool gameLoading, bool targetLoaded, bool campaignLevel, bool playerAvailable)
        => requested && !gameLoading && targetLoaded && (!campaignLevel || playerAvailable);

    /// <summary>
    /// Id zero never matches, even against zero; scene names compare case-sensitively.
    /// </summary>
    public static bool MatchesTransition(uint expectedId, string expectedScene, uint receivedId, string receivedScene)
        => expectedId != 0 && expectedId == receivedId && !string.IsNullOrWhiteSpace(expectedScene)
            && string.Equals(expectedScene, receivedScene, System.StringComparison.Ordinal);

    /// <summary>
    /// Blank identity never matches; equality with either scene name suffices.
    /// </summary>
    public static bool MatchesCurrentScene(string identity, string logicalScene, string unityScene)
        => !string.IsNullOrWhiteSpace(identity)
            && (string.Equals(identity, logicalScene, System.StringComparison.Ordinal) || string.Equals(identity, unityScene, System.StringComparison.Ordinal));

    /// <summary>
    /// Any non-empty pending scene blocks readiness even when target equals current.
    /// </summary>
    public static bool IsFullyLoaded(string target, string current, string pending,
        bool activeSceneValid, bool activeSceneLoaded)
        => !string.IsNullOrWhiteSpace(target) && string.IsNullOrEmpty(pending)
            && string.Equals(target, current, System.StringComparison.Ordinal)
            && activeSceneValid && activeSceneLoaded;
}
