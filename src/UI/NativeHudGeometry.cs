using UnityEngine;

namespace ULTRAKILL.Bloodlink.UI;

/// <summary>
/// Geometry of the 3-D HUD canvas that hangs in front of the HUD camera, and of the teammate
/// cards placed on it. It is independent of Unity objects.
/// </summary>
internal static class NativeHudGeometry
{
    private const float CardLeft = 0.018f;
    private const float CardTop = 0.975f;
    private const float CardWidth = 0.247f;
    private const float CardHeight = 0.108f;
    private const float CardStep = 0.122f;

    /// <summary>
    /// Size of the camera's view at the canvas distance, in the units of a canvas that is a child
    /// of the camera with unit scale. The view is measured in world units at distance * scale and
    /// divided by the same scale, so a 60 degree view at distance 2 gives a height of 2.31.
    /// </summary>
    internal static void WorldSize(float fieldOfView, float aspect, float cameraScale, float distance, out float width, out float height)
    {
        float scale = Mathf.Abs(cameraScale) > 1e-6f ? Mathf.Abs(cameraScale) : 1f;
        float fov = Mathf.Clamp(fieldOfView, 1f, 179f);
        float worldHeight = 2f * distance * scale * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
        height = worldHeight / scale;
        width = height * (aspect > 0f ? aspect : 16f / 9f);
    }

    /// <summary>
    /// Pixel box of teammate card slot, measured from the bottom-left of the usable area. Cards
    /// stack down from the top-left corner; when count cards do not fit, the step and height
    /// shrink so the last one still ends above the bottom edge.
    /// </summary>
    internal static void TeammateBox(float usableWidth, float usableHeight, int slot, int count,
        out float x, out float y, out float width, out float height)
    {
        count = Mathf.Max(1, count);
        slot = Mathf.Clamp(slot, 0, count - 1);
        float step = Mathf.Min(CardStep, (CardTop - 0.02f) / count);
        float cardHeight = Mathf.Min(CardHeight, step * (CardHeight / CardStep));
        height = usableHeight * cardHeight;
        width = usableWidth * CardWidth;
        x = usableWidth * CardLeft;
        y = usableHeight * (CardTop - slot * step) - height;
    }

    /// <summary>
    /// Factor for the source scale so that the source panel fits inside the target box, keeping
    /// its aspect. A source of 400 x 100 at scale 1 in a box of 200 x 80 gives 0.5.
    /// </summary>
    internal static float FitPanel(float sourceWidth, float sourceHeight, float sourceScaleX, float sourceScaleY,
        float targetWidth, float targetHeight)
    {
        float width = Mathf.Abs(sourceWidth * sourceScaleX);
        float height = Mathf.Abs(sourceHeight * sourceScaleY);
        if (width < 1e-6f || height < 1e-6f || targetWidth <= 0f || targetHeight <= 0f) return 1f;
        return Mathf.Min(targetWidth / width, targetHeight / height);
    }
}
