/*
 * Holds a fixed 168 by 94 layout and five rectangles. Bot and Settings share the row at 28, and
 * each rectangle's first and third arguments sum to 162, except Bot's, which sum to 124.
 */
namespace ULTRAKILL.Bloodlink.UI;

internal static class MuseumChessLayout
{
    internal const float Width = 168f;
    internal const float Height = 94f;
    internal static readonly TerminalBounds Player = new TerminalBounds(6f, 4f, 156f, 20f);
    internal static readonly TerminalBounds Bot = new TerminalBounds(6f, 28f, 118f, 20f);
    internal static readonly TerminalBounds Settings = new TerminalBounds(128f, 28f, 34f, 20f);
    internal static readonly TerminalBounds Promotion = new TerminalBounds(6f, 52f, 156f, 18f);
    internal static readonly TerminalBounds Status = new TerminalBounds(6f, 74f, 156f, 16f);
}
