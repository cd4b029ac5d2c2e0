/*
 * Computes where the shortened museum button and the new button sit inside the native button's
 * rect. Both widths share what is left after the 10-unit gap, split 44 to 56.
 */
using System;

namespace ULTRAKILL.Bloodlink.UI;

// Geometry for splitting the native museum button slot into two side-by-side
// buttons. It is independent of Unity objects.
internal readonly struct MainMenuButtonRow
{
    internal const float Gap = 10f;
    internal const float MuseumShare = .44f;

    internal readonly float Left;
    internal readonly float Top;
    internal readonly float MuseumWidth;
    internal readonly float BloodlinkWidth;
    internal readonly float Height;
    internal float BloodlinkLeft => Left + MuseumWidth + Gap;

    internal MainMenuButtonRow(
        float width, float height, float x, float y, float pivotX, float pivotY)
    {
        // A width must exceed Gap so that both shares come out positive. NaN, infinite or
        // non-positive sizes throw.
        if (float.IsNaN(width) || float.IsInfinity(width) || width <= Gap
            || float.IsNaN(height) || float.IsInfinity(height) || height <= 0f)
            throw new ArgumentOutOfRangeException(nameof(width),
                "The native menu button must have a valid size.");

        // Worked example: width 400, height 50, position (0,0), pivot (0.5,0.5). This gives Left =
        // -200, Top = 25, MuseumWidth = 390 × 0.44 = 171.6, BloodlinkWidth = 218.4, and
        // BloodlinkLeft = -200 + 171.6 + 10 = -18.4.
        Left = x - pivotX * width;
        Top = y + (1f - pivotY) * height;
        MuseumWidth = (width - Gap) * MuseumShare;
        BloodlinkWidth = width - Gap - MuseumWidth;
        Height = height;
    }
}
