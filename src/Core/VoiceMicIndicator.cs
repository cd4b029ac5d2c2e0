/*
 * Tints a microphone icon built from several UI images by voice state: red when muted, green when
 * speaking, grey otherwise.
 */
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Core;
using UI = UnityEngine.UI;

internal sealed class VoiceMicIndicator
{
    internal UI.Image Body;
    internal UI.Image[] Cradle;
    internal UI.Image Stem;
    internal UI.Image Stand;
    internal UI.Image Slash;

    internal void Apply(bool speaking, bool muted)
    {
        var color = muted ? new Color(0.95f, 0.35f, 0.35f, 1f)
                  : speaking ? new Color(0.30f, 1.00f, 0.45f, 1f)
                  : new Color(0.62f, 0.68f, 0.72f, 1f);

        if (Body != null) Body.color = color;
        if (Cradle != null)
            foreach (UI.Image image in Cradle)
                if (image != null) image.color = color;
        if (Stem != null) Stem.color = color;
        if (Stand != null) Stand.color = color;
        // Muted takes priority over speaking. The slash is visible only while muted, and any
        // unassigned part is skipped.
        if (Slash != null) Slash.enabled = muted;
    }
}
