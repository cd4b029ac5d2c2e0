/*
 * Picks a join action by priority: a matching barrier completes first, a loaded target is ignored
 * on the main menu or resynced, otherwise load now or defer.
 */
namespace ULTRAKILL.Bloodlink.Levels;

public static class JoinScenePolicy
{
    public static JoinSceneAction Resolve(bool mainMenu, bool targetLoaded,
        bool matchingBarrier, bool pendingLoad)
    {
        if (matchingBarrier)
            return JoinSceneAction.CompleteBarrier;

        if (targetLoaded)
            return mainMenu ? JoinSceneAction.Ignore : JoinSceneAction.ResyncExisting;

        return pendingLoad ? JoinSceneAction.DeferLoad : JoinSceneAction.Load;
    }
}
