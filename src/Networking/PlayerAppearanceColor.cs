/*
 * Converts a Unity Color to and from a 24-bit 0xRRGGBB integer, and holds the default packed
 * colors and glow value.
 */
using System;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>Encodes and decodes subject-owned sRGB appearance colors and one glow intensity.</summary>
    public static class PlayerAppearanceColor
    {
        public const uint DefaultPrimary = 13381437;
        public const uint DefaultSecondary = 3159099;
        public const uint DefaultLight = 7723519;
        public const byte DefaultGlow = 96;

        public static uint Pack(Color color)
        {
            // Each channel is clamped to 0..1, scaled to 0..255 and rounded. For example, r=1,
            // g=0.5, b=0 becomes 255<<16 | 128<<8 | 0 = 0xFF8000. Alpha is dropped.
            return (uint)(Mathf.RoundToInt(Mathf.Clamp01(color.r) * 255f) << 16
                | Mathf.RoundToInt(Mathf.Clamp01(color.g) * 255f) << 8
                | Mathf.RoundToInt(Mathf.Clamp01(color.b) * 255f));
        }

        public static Color Unpack(uint packed)
        {
            // Values above 24 bits are rejected. The result always has alpha 1.
            if (packed > 0xffffff) throw new ArgumentOutOfRangeException(nameof(packed));
            return new Color(((packed >> 16) & byte.MaxValue) / 255f,
                             ((packed >> 8) & byte.MaxValue) / 255f,
                             (packed & byte.MaxValue) / 255f, 1f);
        }
    }
}
