using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.UI;

/// <summary>
/// Sits on the museum chess board. It drives the shared chess session every frame and, while a
/// co-op session is connected, draws the MuseumChessLayout panel in the top-right corner: the
/// session button (VS PLAYER, or the side and turn while a game runs), VS BOT, the Bloodlink panel,
/// the promotion piece and the seating rule. Buttons answer only while the cursor is free and no
/// Bloodlink interface holds the input.
/// </summary>
internal sealed class MuseumChessPanel : MonoBehaviour
{
    private static readonly string[] PromotionNames = { "", "ROOK", "KNIGHT", "BISHOP", "QUEEN" };
    private GUIStyle buttonStyle, labelStyle;
    private Font styleFont;
    private float styleScale;

    private void Update()
    {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (plugin != null) MuseumChessSession.Update(plugin);
    }

    private void OnGUI()
    {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || !MuseumChessSession.Available || plugin.IsMultiplayerPanelOpen) return;
        // Layout units are scaled with the screen height: 1080 lines draw the 168 x 94 panel at
        // twice its size.
        float scale = Mathf.Clamp(Screen.height / 540f, 1f, 3f);
        EnsureStyles(plugin.NativeHudFont, scale);
        float margin = 16f * scale;
        Rect panel = new Rect(Screen.width - margin - MuseumChessLayout.Width * scale, margin,
            MuseumChessLayout.Width * scale, MuseumChessLayout.Height * scale);
        Color oldColor = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.75f);
        GUI.DrawTexture(panel, Texture2D.whiteTexture);
        GUI.color = oldColor;

        bool oldEnabled = GUI.enabled;
        GUI.enabled = oldEnabled && Cursor.visible && !plugin.IsUiInputLocked;
        if (GUI.Button(Place(panel, MuseumChessLayout.Player, scale), BloodlinkLocalization.Text(MuseumChessSession.Status), buttonStyle))
            MuseumChessSession.RequestStart();
        if (GUI.Button(Place(panel, MuseumChessLayout.Bot, scale), BloodlinkLocalization.Text("VS BOT"), buttonStyle))
            MuseumChessSession.StartBotGame();
        if (GUI.Button(Place(panel, MuseumChessLayout.Settings, scale), "...", buttonStyle))
            plugin.OpenMultiplayerPanel();
        // Promotion cycles 1..4: rook, knight, bishop, queen.
        string piece = PromotionNames[Mathf.Clamp(MuseumChessSession.Promotion, 1, 4)];
        if (GUI.Button(Place(panel, MuseumChessLayout.Promotion, scale),
                BloodlinkLocalization.Text("PROMOTION: ") + BloodlinkLocalization.Text(piece), buttonStyle))
            MuseumChessSession.Promotion = (byte)(MuseumChessSession.Promotion % 4 + 1);
        GUI.enabled = oldEnabled;
        GUI.Label(Place(panel, MuseumChessLayout.Status, scale), BloodlinkLocalization.Text("HOST: WHITE / GUEST: BLACK"), labelStyle);
    }

    private static Rect Place(Rect panel, TerminalBounds bounds, float scale) =>
        new Rect(panel.x + bounds.X * scale, panel.y + bounds.Y * scale, bounds.Width * scale, bounds.Height * scale);

    private void EnsureStyles(Font font, float scale)
    {
        // Styles are rebuilt only when the font or the scale changes.
        if (buttonStyle != null && styleFont == font && Mathf.Approximately(styleScale, scale)) return;
        styleFont = font;
        styleScale = scale;
        buttonStyle = new GUIStyle(GUI.skin.button)
        {
            font = font != null ? font : GUI.skin.font,
            fontSize = Mathf.RoundToInt(10f * scale),
            richText = false,
            clipping = TextClipping.Clip
        };
        labelStyle = new GUIStyle(GUI.skin.label)
        {
            font = buttonStyle.font,
            fontSize = Mathf.RoundToInt(8f * scale),
            richText = false,
            clipping = TextClipping.Clip,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = new Color(0.85f, 0.85f, 0.85f) }
        };
    }
}
