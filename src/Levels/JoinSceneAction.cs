/*
 * Possible actions on joining a scene; Ignore is 0 and therefore the default.
 */
namespace ULTRAKILL.Bloodlink.Levels
{
    public enum JoinSceneAction
    {
        Ignore = 0,
        CompleteBarrier = 1,
        ResyncExisting = 2,
        DeferLoad = 3,
        Load = 4
    }
}
