/*
 * Draws a UI octagon by cutting the rect's corners: the outer and inset point rings (indices 0–7
 * and 8–15) form a border band, then a separate fan fills the inner ring.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ULTRAKILL.Bloodlink.UI;

internal sealed class BloodlinkChatFrame : MaskableGraphic
{
    internal float Thickness = 2, Corner = 8;
    internal Color Fill, Border;
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect r = rectTransform.rect;
        // Capped at a quarter of the shorter side; a 100 by 40 rect allows up to 10.
        float thickness = Mathf.Clamp(Thickness, 0, Mathf.Min(r.width, r.height) * .25f);
        Vector2[] outside = Points(r, Corner);
        Vector2[] inside = Points(new Rect(r.x + thickness, r.y + thickness, r.width - thickness * 2, r.height - thickness * 2), Mathf.Max(0, Corner - thickness * .5f));
        for (int i = 0; i < 8; i++) mesh.AddVert(outside[i], Border, Vector2.zero);
        for (int i = 0; i < 8; i++) mesh.AddVert(inside[i], Border, Vector2.zero);
        if (thickness > 0) for (int i = 0; i < 8; i++)
        {
            int next = (i + 1) % 8;
            mesh.AddTriangle(i, next, 8 + next);
            mesh.AddTriangle(i, 8 + next, 8 + i);
        }
        mesh.AddVert(r.center, Fill, Vector2.zero);
        for (int i = 0; i < 8; i++) mesh.AddVert(inside[i], Fill, Vector2.zero);
        // Vertex 16 is the centre, 17 to 24 copy the inner ring in the fill colour.
        for (int i = 0; i < 8; i++) mesh.AddTriangle(16, 17 + i, 17 + (i + 1) % 8);
    }
    private static Vector2[] Points(Rect r, float cut)
    {
        // The cut never exceeds half the shorter side, so opposite corner points cannot cross.
        float v = Mathf.Min(cut, Mathf.Min(r.width, r.height) * .5f);
        return new[] { new Vector2(r.xMin + v, r.yMin), new Vector2(r.xMax - v, r.yMin), new Vector2(r.xMax, r.yMin + v), new Vector2(r.xMax, r.yMax - v), new Vector2(r.xMax - v, r.yMax), new Vector2(r.xMin + v, r.yMax), new Vector2(r.xMin, r.yMax - v), new Vector2(r.xMin, r.yMin + v) };
    }
}
