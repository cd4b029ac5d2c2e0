// Stand-in for the game engine (UnityEngine): immediate-mode GUI that lays out GUILayout controls, records the text and screen rect of each control a pass draws, clicks buttons the host names and types into fields.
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
            // The size here is estimated from the character count rather than measured with the
            // font, and padding is ignored. For "OK" at the default size 13, the width is 2 × 13 ×
            // 0.55 = 14.3 and the height is 13 × 1.3 = 16.9.
            float size = fontSize > 0 ? fontSize : 13f;
            return new Vector2((content?.text?.Length ?? 0) * size * 0.55f, size * 1.3f);
        }

        /// <summary>
        /// Nothing is drawn here. Both overloads only record the text and rect for the host to read
        /// back.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUIState.Record(content?.text, position);
        public void Draw(Rect position, GUIContent content, int controlID, bool on) => GUIState.Record(content?.text, position);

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

    /// <summary>A GUILayout control or group: its size from the Layout pass, then its rect inside its area.</summary>
    internal sealed class LayoutEntry
    {
        internal List<LayoutEntry> children;
        internal bool horizontal;
        internal bool expandWidth = true;
        internal GUILayoutOption[] options;
        internal Vector2 size;
        internal Rect rect;
    }

    internal static class GUIState
    {
        private static List<(string, Rect)> recording;
        internal static int controlId;
        private static bool layoutPass;
        private static Dictionary<MonoBehaviour, List<LayoutEntry>> laidOut = new Dictionary<MonoBehaviour, List<LayoutEntry>>();
        private static List<LayoutEntry> entries = new List<LayoutEntry>();
        private static int next;
        private static readonly Stack<LayoutEntry> groups = new Stack<LayoutEntry>();
        private static readonly Stack<Vector2> areas = new Stack<Vector2>();

        private static Vector2 Origin => areas.Count > 0 ? areas.Peek() : Vector2.zero;

        internal static void BeginPass(List<(string, Rect)> recorded, bool layout)
        {
            recording = recorded;
            controlId = 0;
            layoutPass = layout;
            if (layout) laidOut = new Dictionary<MonoBehaviour, List<LayoutEntry>>();
        }

        internal static void BeginBehaviour(MonoBehaviour behaviour)
        {
            GUI.color = Color.white;
            GUI.enabled = true;
            GUI.matrix = Matrix4x4.identity;
            // Like the engine, each behaviour's later passes take the rects its Layout pass gave, in the same order.
            if (layoutPass) laidOut[behaviour] = entries = new List<LayoutEntry>();
            else if (!laidOut.TryGetValue(behaviour, out entries)) entries = new List<LayoutEntry>();
            next = 0;
            groups.Clear();
            areas.Clear();
        }

        internal static void EndPass()
        {
            recording = null;
        }

        internal static void Record(string text, Rect rect)
        {
            if (recording != null && !string.IsNullOrEmpty(text)) recording.Add((text, new Rect(rect.x + Origin.x, rect.y + Origin.y, rect.width, rect.height)));
        }

        internal static bool Clicked(string text, Rect rect)
        {
            Record(text, rect);
            Event e = Event.current;
            // A button fires only on a MouseUp event whose text matches the one the host named.
            // The mouse position is never compared with the rect, while Unity hit-tests the
            // pointer against the button's rect.
            if (e == null || e.type != EventType.MouseUp || !GUI.enabled || string.IsNullOrEmpty(text) || text != EngineLoop.clickText) return false;
            e.Use();
            return true;
        }

        internal static Rect Layout(float width, float height, GUILayoutOption[] options) => Add(new LayoutEntry { size = new Vector2(width, height), options = options }).rect;

        internal static Rect Layout(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            Vector2 size = (style ?? GUIStyle.none).CalcSize(content ?? GUIContent.none);
            return Layout(size.x, size.y, options);
        }

        internal static void Space(float pixels) => Add(new LayoutEntry { size = groups.Count > 0 && groups.Peek().horizontal ? new Vector2(pixels, 0f) : new Vector2(0f, pixels), expandWidth = false });

        internal static void BeginGroup(bool horizontal, GUILayoutOption[] options)
        {
            LayoutEntry group = Add(new LayoutEntry { children = new List<LayoutEntry>(), horizontal = horizontal, options = options });
            if (layoutPass) groups.Push(group);
        }

        internal static void EndGroup()
        {
            if (!layoutPass || groups.Count == 0) return;
            LayoutEntry group = groups.Pop();
            foreach (LayoutEntry child in group.children)
            {
                if (group.horizontal) group.size = new Vector2(group.size.x + child.size.x, Mathf.Max(group.size.y, child.size.y));
                else group.size = new Vector2(Mathf.Max(group.size.x, child.size.x), group.size.y + child.size.y);
            }
            Apply(group);
        }

        internal static void BeginArea(Rect screenRect)
        {
            areas.Push(Origin + screenRect.position);
            if (layoutPass) groups.Push(new LayoutEntry { children = new List<LayoutEntry>(), size = screenRect.size });
        }

        internal static void EndArea()
        {
            if (areas.Count > 0) areas.Pop();
            if (layoutPass && groups.Count > 0)
            {
                LayoutEntry area = groups.Pop();
                Arrange(area, new Rect(0f, 0f, area.size.x, area.size.y));
            }
        }

        /// <summary>In the Layout pass a new entry joins its group; later passes take the entry the Layout pass made at this place.</summary>
        private static LayoutEntry Add(LayoutEntry entry)
        {
            if (!layoutPass) return next < entries.Count ? entries[next++] : Apply(entry);
            if (entry.children == null) Apply(entry);
            entries.Add(entry);
            if (groups.Count > 0) groups.Peek().children.Add(entry);
            return entry;
        }

        private static LayoutEntry Apply(LayoutEntry entry)
        {
            foreach (GUILayoutOption option in entry.options ?? new GUILayoutOption[0])
            {
                if (option.kind == "width")
                {
                    entry.size.x = option.value;
                    entry.expandWidth = false;
                }
                else if (option.kind == "height") entry.size.y = option.value;
                else if (option.kind == "expandwidth") entry.expandWidth = option.value > 0f;
            }
            entry.rect = new Rect(0f, 0f, entry.size.x, entry.size.y);
            return entry;
        }

        /// <summary>Places a group's entries: a row shares its spare width among the entries that expand; a column gives them its width.</summary>
        private static void Arrange(LayoutEntry group, Rect rect)
        {
            group.rect = rect;
            if (group.children == null) return;
            float spare = rect.width;
            int expanding = 0;
            foreach (LayoutEntry child in group.children)
            {
                spare -= child.size.x;
                if (child.expandWidth) expanding++;
            }
            Vector2 at = rect.position;
            foreach (LayoutEntry child in group.children)
            {
                float width = !child.expandWidth ? child.size.x : group.horizontal ? child.size.x + Mathf.Max(0f, spare) / expanding : rect.width;
                Arrange(child, new Rect(at.x, at.y, width, child.size.y));
                if (group.horizontal) at.x += width;
                else at.y += child.size.y;
            }
        }
    }

    public class GUI
    {
        private static GUISkin currentSkin;

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        /// <summary>
        /// The matrix is stored but never applied, so recorded rects are not transformed by it as
        /// they would be in Unity.
        /// </summary>
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get => currentSkin ?? (currentSkin = new GUISkin()); set => currentSkin = value; }

        public static void Label(Rect position, string text) => GUIState.Record(text, position);
        public static void Label(Rect position, string text, GUIStyle style) => GUIState.Record(text, position);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => GUIState.Record(content?.text, position);
        public static void Box(Rect position, string text) => GUIState.Record(text, position);
        public static void Box(Rect position, string text, GUIStyle style) => GUIState.Record(text, position);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => GUIState.Record(content?.text, position);
        public static bool Button(Rect position, string text) => GUIState.Clicked(text, position);
        public static bool Button(Rect position, string text, GUIStyle style) => GUIState.Clicked(text, position);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => GUIState.Clicked(content?.text, position);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        /// <summary>
        /// The value is always returned unchanged, so the slider cannot be moved here, while
        /// Unity's slider follows the mouse.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
    }

    public class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expandwidth", expand ? 1f : 0f);
        /// <summary>
        /// Apply never reads "expandheight", so this option has no effect here. Layout heights are
        /// never stretched.
        /// </summary>
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("expandheight", expand ? 1f : 0f);
        public static void BeginArea(Rect screenRect) => GUIState.BeginArea(screenRect);
        public static void BeginArea(Rect screenRect, GUIStyle style) => GUIState.BeginArea(screenRect);
        public static void EndArea() => GUIState.EndArea();
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUIState.BeginGroup(true, options);
        public static void EndHorizontal() => GUIState.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => GUIState.BeginGroup(false, options);
        /// <summary>
        /// The style is ignored here, so no background, padding or margin is applied, while Unity
        /// draws the style around the group.
        /// </summary>
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUIState.BeginGroup(false, options);
        public static void Space(float pixels) => GUIState.Space(pixels);
        /// <summary>
        /// This adds no entry here, so it takes up no spare room in a row. In Unity a flexible
        /// space absorbs that room.
        /// </summary>
        public static void FlexibleSpace() { }
        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUIState.Record(text, GUIState.Layout(new GUIContent(text), style, options));
        public static void Label(Texture image, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUIState.Clicked(text, GUIState.Layout(new GUIContent(text), style, options));
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            GUIState.Layout(GUIContent.none, GUI.skin.horizontalSlider, options);
            return value;
        }

    }

    public class GUILayoutUtility
    {
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUIState.Layout(content, style, options);

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUIState.Layout(width, height, options);
    }

    public class GUIUtility
    {
        /// <summary>
        /// Only a string held in memory is used here, while Unity reads and writes the system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
        public static int GetControlID(FocusType focus) => ++GUIState.controlId;
        public static int GetControlID(FocusType focus, Rect position) => ++GUIState.controlId;
    }
}
