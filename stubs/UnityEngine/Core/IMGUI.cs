// Stand-in for the game engine (UnityEngine): immediate-mode GUI that records the text each pass draws, clicks buttons the host names and types into fields.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8,
        Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, ContextClick = 16
    }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum FocusType { Keyboard = 1, Passive = 2 }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public static GUIContent none = new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public string text { get; set; } = "";
        public Texture image { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        private static GUIStyle noneStyle;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            focused = Copy(other.focused);
            alignment = other.alignment;
            border = other.border;
            padding = other.padding;
            margin = other.margin;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            richText = other.richText;
            wordWrap = other.wordWrap;
        }

        public static GUIStyle none => noneStyle ?? (noneStyle = new GUIStyle());
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }

        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            return new Vector2((content?.text?.Length ?? 0) * size * 0.55f, size * 1.3f);
        }

        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUIState.Record(content?.text);
        public void Draw(Rect position, GUIContent content, int controlID, bool on) => GUIState.Record(content?.text);

        private static GUIStyleState Copy(GUIStyleState state) => new GUIStyleState { textColor = state.textColor, background = state.background };
    }

    public sealed class GUISkin : Object
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb", fixedWidth = 12f };
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    internal static class GUIState
    {
        private static List<string> recording;
        internal static int controlId;

        internal static void BeginPass(List<string> recorded)
        {
            recording = recorded;
            controlId = 0;
        }

        internal static void BeginBehaviour()
        {
            GUI.color = Color.white;
            GUI.enabled = true;
            GUI.matrix = Matrix4x4.identity;
        }

        internal static void EndPass()
        {
            recording = null;
        }

        internal static void Record(string text)
        {
            if (recording != null && !string.IsNullOrEmpty(text)) recording.Add(text);
        }

        internal static bool Clicked(string text)
        {
            Record(text);
            Event e = Event.current;
            if (e == null || e.type != EventType.MouseUp || !GUI.enabled || string.IsNullOrEmpty(text) || text != EngineLoop.clickText) return false;
            e.Use();
            return true;
        }

        internal static Rect Layout(float width, float height, GUILayoutOption[] options)
        {
            foreach (GUILayoutOption option in options ?? new GUILayoutOption[0])
            {
                if (option.kind == "width") width = option.value;
                else if (option.kind == "height") height = option.value;
            }
            return new Rect(0f, 0f, width, height);
        }
    }

    public class GUI
    {
        private static GUISkin currentSkin;

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get => currentSkin ?? (currentSkin = new GUISkin()); set => currentSkin = value; }

        public static void Label(Rect position, string text) => GUIState.Record(text);
        public static void Label(Rect position, string text, GUIStyle style) => GUIState.Record(text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => GUIState.Record(content?.text);
        public static void Box(Rect position, string text) => GUIState.Record(text);
        public static void Box(Rect position, string text, GUIStyle style) => GUIState.Record(text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => GUIState.Record(content?.text);
        public static bool Button(Rect position, string text) => GUIState.Clicked(text);
        public static bool Button(Rect position, string text, GUIStyle style) => GUIState.Clicked(text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => GUIState.Clicked(content?.text);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
    }

    public class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expandwidth", expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("expandheight", expand ? 1f : 0f);
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void Label(string text, params GUILayoutOption[] options) => GUIState.Record(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUIState.Record(text);
        public static void Label(Texture image, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) => GUIState.Clicked(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUIState.Clicked(text);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;

    }

    public class GUILayoutUtility
    {
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            Vector2 size = (style ?? GUIStyle.none).CalcSize(content ?? GUIContent.none);
            return GUIState.Layout(size.x, size.y, options);
        }

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUIState.Layout(width, height, options);
    }

    public class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
        public static int GetControlID(FocusType focus) => ++GUIState.controlId;
        public static int GetControlID(FocusType focus, Rect position) => ++GUIState.controlId;
    }
}
