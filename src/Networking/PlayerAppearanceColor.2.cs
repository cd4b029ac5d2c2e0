/*
 * Converts a color to and from a 24-bit 0xRRGGBB integer, dropping alpha. The default appearance
 * colors are given in that packed form.
 */
using System;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking;

/// <summary>
/// Packs a normalized color into a 24-bit RGB value.
/// </summary>
public static class PlayerAppearanceColor
{
    public const uint DefaultPrimary = 0xCC2F3Du;
    public const uint DefaultSecondary = 0x30343Bu;
    public const uint DefaultLight = 0x75D9FFu;
    public const byte DefaultGlow = 96;

    public static uint Pack(Color color)
    {
        // Each channel is clamped to 0–1 and scaled to 0–255, so out-of-range values saturate. For
        // example, r=1.3 clamps to 1 and becomes 255.
        int red = Mathf.RoundToInt(
            Mathf.Clamp01(color.r) * byte.MaxValue);
        int green = Mathf.RoundToInt(
            Mathf.Clamp01(color.g) * byte.MaxValue);
        int blue = Mathf.RoundToInt(
            Mathf.Clamp01(color.b) * byte.MaxValue);
        // Red occupies bits 16–23, green bits 8–15 and blue bits 0–7.
        return checked((uint)(
            (red << 16) | (green << 8) | blue));
    }

    public static Color Unpack(uint packed)
    {
        // Values with any bit above bit 23 set are rejected. The Color built below has full alpha,
        // because the three-argument constructor sets alpha to 1.
        if (packed > 0xFFFFFFu)
            throw new ArgumentOutOfRangeException(nameof(packed));
        return new Color(
            ((packed >> 16) & 0xFFu) / (float)byte.MaxValue,
            ((packed >> 8) & 0xFFu) / (float)byte.MaxValue,
            (packed & 0xFFu) / (float)byte.MaxValue);
    }
}
