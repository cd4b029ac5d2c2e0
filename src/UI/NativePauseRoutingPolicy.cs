namespace ULTRAKILL.Bloodlink.UI;

/// <summary>
/// Decides when the game's pause handling may run while Bloodlink owns input, and when gameplay
/// input may be given back after a menu.
/// </summary>
internal static class NativePauseRoutingPolicy
{
    /// <summary>
    /// The main menu's options manager always updates. In a level the native update is held while
    /// a panel, overlay or chat owns input, and on the frame Bloodlink used Escape and the frame
    /// after, so the same key press cannot also open the pause menu.
    /// </summary>
    internal static bool AllowNativeUpdate(bool mainMenu, bool bloodlinkOwnsInput, int escapeConsumedFrame, int frame)
    {
        if (mainMenu) return true;
        if (bloodlinkOwnsInput) return false;
        return escapeConsumedFrame < 0 || frame - escapeConsumedFrame > 1;
    }

    /// <summary>
    /// Gameplay input comes back only in a level, with no Bloodlink input owner, no native pause or
    /// freeze, and no load or transition under way.
    /// </summary>
    internal static bool CanResume(bool bloodlinkOwnsInput, bool paused, bool frozen, bool mainMenu, bool loading)
    {
        return !bloodlinkOwnsInput && !paused && !frozen && !mainMenu && !loading;
    }
}
