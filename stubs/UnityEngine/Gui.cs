// Stand-in for the Unity engine: immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin,
// GUIUtility, Event). Nothing is drawn: each OnGUI pass records what it would draw (EngineHost.GuiLog),
// and a click queued by label (EngineHost.QueueClick) is delivered to the matching button or toggle.
// GUILayout rects are approximate: items are stacked in rows inside their area. A click's pass
// follows a layout pass, as in Unity, and asking GUILayout for more controls than it counted throws.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Records each GUI call into a list for the current pass, and that list becomes the drawn log
    /// when the pass ends. A queued click is matched to one control by its text and by how many
    /// earlier controls share that text, so the same control is hit when the pass makes its calls
    /// again. GUILayout places items through a stack of frames, each with its own cursor. For each
    /// area, the control counts from the layout pass set a limit that the event pass after it must
    /// not exceed.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; } = EventType.Repaint;
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() => type = EventType.Used;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Clone() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIContent
    {
        public string text { get; set; }
        public Texture image { get; set; }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(Texture image) { text = ""; this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new();
        public RectOffset padding { get; set; } = new();
        public RectOffset margin { get; set; } = new();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            name = other.name; normal = other.normal.Clone(); padding = Copy(other.padding); margin = Copy(other.margin);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }

        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        // Text metrics are estimated: a character is 0.55 of the font size wide, a line 1.25 high.
        float Font => fontSize > 0 ? fontSize : 13f;
        float LineHeight => MathF.Ceiling(Font * 1.25f);

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            var perLine = Math.Max(1, (int)((width - padding.horizontal) / (Font * 0.55f)));
            var lines = 0;
            foreach (var para in (content?.text ?? "").Split('\n'))
            {
                lines += wordWrap ? Math.Max(1, (int)MathF.Ceiling(para.Length / (float)perLine)) : 1;
            }
            return lines * LineHeight + padding.vertical;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (content?.text ?? "").Split('\n');
            var longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            var w = fixedWidth > 0f ? fixedWidth : MathF.Ceiling(longest * Font * 0.55f) + padding.horizontal;
            var h = fixedHeight > 0f ? fixedHeight : lines.Length * LineHeight + padding.vertical;
            return new Vector2(w, h);
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", padding = new RectOffset(4, 4, 4, 4), margin = new RectOffset(4, 4, 4, 4), alignment = TextAnchor.UpperCenter };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", padding = new RectOffset(2, 2, 1, 2), margin = new RectOffset(4, 4, 4, 4) };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 4, 4), alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle", padding = new RectOffset(15, 0, 3, 3), margin = new RectOffset(4, 4, 4, 4) };
    }

    public sealed class GUILayoutOption
    {
        internal readonly char kind;
        internal readonly float value;
        internal GUILayoutOption(char kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot) =>
            GUI.matrix = Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle))
                         * Matrix4x4.Translate(-(Vector3)pivot) * GUI.matrix;
    }

    public static class GUI
    {
        static readonly GUISkin DefaultSkin = new GUISkin();
        internal static List<GuiItem> Log = new();
        static List<GuiItem> _building = new();
        internal static string ClickLabel;
        static string _targetText;
        static int _targetNth = -1;
        static readonly Dictionary<string, int> Seen = new();

        public static GUISkin skin { get; set; } = DefaultSkin;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static void QueueClick(string label) => ClickLabel = label;

        // A queued click goes to the button the last pass drew: the first enabled one whose text
        // equals the label, else the first that contains it. Until one shows up it stays queued.
        internal static bool BeginPass()
        {
            _building = new List<GuiItem>();
            Seen.Clear();
            _targetText = null;
            _targetNth = -1;
            Event.current = new Event();
            GUILayout.Count(null);
            if (ClickLabel == null) return false;
            GuiItem target = null;
            foreach (var exact in new[] { true, false })
            {
                target = Log.Find(i => (i.Kind == "button" || i.Kind == "toggle") && i.Enabled && i.Text != null
                                       && (exact ? i.Text == ClickLabel : i.Text.Contains(ClickLabel)));
                if (target != null) break;
            }
            if (target == null) return false;
            _targetText = target.Text;
            _targetNth = 0;
            foreach (var i in Log)
            {
                if (i == target) break;
                if ((i.Kind == "button" || i.Kind == "toggle") && i.Text == target.Text) _targetNth++;
            }
            Event.current = new Event { type = EventType.MouseUp, button = 0 };
            return true;
        }

        // Unity lays out the same OnGUI calls before it sends an event; the event pass is then
        // checked against the controls that layout pass counted in each area.
        internal static void LayoutFirst(Action draw)
        {
            var e = Event.current;
            Event.current = new Event { type = EventType.Layout };
            draw();
            GUILayout.Count(GUILayout.Counts);
            _building = new List<GuiItem>();
            Seen.Clear();
            Event.current = e;
        }

        // The offered click is spent whether it landed or was swallowed with Event.Use().
        internal static void EndPass()
        {
            Log = _building;
            if (_targetText != null) ClickLabel = null;
            _targetText = null;
            Event.current = null;
        }

        internal static void ResetState()
        {
            skin = DefaultSkin;
            color = backgroundColor = contentColor = Color.white;
            enabled = true;
            depth = 0;
            matrix = Matrix4x4.identity;
            GUILayout.Reset();
        }

        internal static GuiItem Record(string kind, Rect rect, string text, Texture tex = null)
        {
            if (matrix != Matrix4x4.identity)
            {
                var a = matrix.MultiplyPoint3x4(new Vector3(rect.xMin, rect.yMin, 0));
                var b = matrix.MultiplyPoint3x4(new Vector3(rect.xMax, rect.yMin, 0));
                var c = matrix.MultiplyPoint3x4(new Vector3(rect.xMin, rect.yMax, 0));
                var d = matrix.MultiplyPoint3x4(new Vector3(rect.xMax, rect.yMax, 0));
                rect = Rect.MinMaxRect(Mathf.Min(a.x, b.x, c.x, d.x), Mathf.Min(a.y, b.y, c.y, d.y),
                    Mathf.Max(a.x, b.x, c.x, d.x), Mathf.Max(a.y, b.y, c.y, d.y));
            }
            var item = new GuiItem { Kind = kind, Rect = rect, Text = text ?? "", Enabled = enabled, Texture = Describe(tex), Alpha = color.a };
            _building?.Add(item);
            return item;
        }

        // Records a button or toggle and tells whether the queued click lands on it.
        internal static bool Clickable(string kind, Rect rect, string text)
        {
            var item = Record(kind, rect, text);
            Seen.TryGetValue(item.Text, out var nth);
            Seen[item.Text] = nth + 1;
            var e = Event.current;
            if (_targetText == null || !item.Enabled || item.Text != _targetText || nth != _targetNth
                || e == null || e.type != EventType.MouseUp) return false;
            e.Use();
            return true;
        }

        public static void Label(Rect r, string text) => Record("label", r, text);
        /// <summary>
        /// The style is ignored here, as in the other overloads that take a GUIStyle, so only the
        /// rect and text are logged; Unity draws the label with the given style.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style) => Record("label", r, text);
        public static void Box(Rect r, string text) => Record("box", r, text);
        public static void Box(Rect r, string text, GUIStyle style) => Record("box", r, text);
        public static bool Button(Rect r, string text) => Clickable("button", r, text);
        public static bool Button(Rect r, string text, GUIStyle style) => Clickable("button", r, text);
        public static bool Toggle(Rect r, bool value, string text) => Clickable("toggle", r, text) ? !value : value;
        public static bool Toggle(Rect r, bool value, string text, GUIStyle style) => Toggle(r, value, text);
        // A texture by its Resources name; a drawn one by its size and the colour at its centre.
        static string Describe(Texture tex) =>
            tex == null ? null : !string.IsNullOrEmpty(tex.name) ? tex.name
            : tex is Texture2D t ? $"{t.width}x{t.height} #{ColorUtility.ToHtmlStringRGB(t.GetPixel(t.width / 2, t.height / 2))}" : "texture";

        public static void DrawTexture(Rect r, Texture image) => Record("texture", r, null, image);
        /// <summary>
        /// The scale mode is ignored in this stub; Unity uses it to fit, crop or stretch the image
        /// within the rect.
        /// </summary>
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode) => Record("texture", r, null, image);
    }

    public static class GUILayout
    {
        // One open area, row or scroll view: where its next item goes.
        sealed class Frame
        {
            public Vector2 origin, cursor;
            public float width, rowHeight;
            public bool horizontal;
        }

        static readonly Stack<Frame> Boxes = new();
        internal static void Reset() => Boxes.Clear();

        // Controls placed in each area of this pass, and those the layout pass before it counted.
        static List<int> _counts = new(), _layout;
        internal static List<int> Counts => _counts;
        internal static void Count(List<int> layout)
        {
            _layout = layout;
            _counts = new List<int>();
        }

        static Frame Top => Boxes.Count > 0 ? Boxes.Peek() : null;

        static float Opt(GUILayoutOption[] options, char kind)
        {
            if (options == null) return -1f;
            foreach (var o in options) if (o.kind == kind) return o.value;
            return -1f;
        }

        // Places the next item and moves the cursor on.
        static Rect Place(GUIStyle style, string text, GUILayoutOption[] options)
        {
            var box = Top ?? Push(new Rect(0, 0, Screen.width, Screen.height), false);
            var size = style.CalcSize(new GUIContent(text));
            var w = Opt(options, 'w');
            if (w < 0f) w = box.horizontal ? size.x : box.width;
            var h = Opt(options, 'h');
            if (h < 0f) h = style.CalcHeight(new GUIContent(text), w);
            var area = _counts.Count - 1;
            if (area >= 0 && ++_counts[area] > (_layout != null && area < _layout.Count ? _layout[area] : int.MaxValue))
                throw new ArgumentException($"Getting control {_counts[area] - 1}'s position in a group with only {_layout[area]} controls when doing {Event.current?.type}");
            return Advance(box, w, h);
        }

        static Rect Advance(Frame box, float w, float h)
        {
            var r = new Rect(box.origin + box.cursor, new Vector2(w, h));
            if (box.horizontal)
            {
                box.cursor.x += w + 4f;
                box.rowHeight = Math.Max(box.rowHeight, h);
            }
            else
            {
                box.cursor.y += h + 4f;
            }
            return r;
        }

        static Frame Push(Rect r, bool horizontal)
        {
            var box = new Frame { origin = r.position, width = r.width, horizontal = horizontal };
            Boxes.Push(box);
            return box;
        }

        static Frame Nest(bool horizontal)
        {
            var parent = Top ?? Push(new Rect(0, 0, Screen.width, Screen.height), false);
            return Push(new Rect(parent.origin + parent.cursor, new Vector2(parent.width - parent.cursor.x, 0)), horizontal);
        }

        static void Close()
        {
            if (Boxes.Count == 0) return;
            var box = Boxes.Pop();
            var used = box.horizontal ? box.rowHeight : box.cursor.y;
            if (Top != null) Advance(Top, box.width, used);
        }

        public static GUILayoutOption Width(float w) => new GUILayoutOption('w', w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption('h', h);
        /// <summary>
        /// Place reads only width and height options, so this option has no effect in this stub,
        /// unlike Unity, where it decides whether the control stretches to the available width.
        /// </summary>
        public static GUILayoutOption ExpandWidth(bool on) => new GUILayoutOption('x', on ? 1 : 0);

        public static void BeginArea(Rect r) => BeginArea(r, GUIStyle.none);
        public static void BeginArea(Rect r, GUIStyle style)
        {
            GUI.Record("area", r, null, style?.normal.background);
            _counts.Add(0);
            var p = style?.padding ?? new RectOffset();
            Boxes.Clear();
            Push(new Rect(r.x + p.left, r.y + p.top, r.width - p.horizontal, r.height - p.vertical), false);
        }
        /// <summary>
        /// Clearing the whole stack means this stub keeps no outer area to return to after a nested
        /// area ends.
        /// </summary>
        public static void EndArea() => Boxes.Clear();

        public static void BeginHorizontal(params GUILayoutOption[] options) => Nest(true);
        /// <summary>
        /// The style and options are ignored here; Unity draws the style's background behind the
        /// group and applies the options to its size.
        /// </summary>
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Nest(true);
        public static void EndHorizontal() => Close();
        public static void BeginVertical(params GUILayoutOption[] options) => Nest(false);
        public static void EndVertical() => Close();
        /// <summary>
        /// Nothing is clipped and no scroll bars are drawn, and the given position comes back
        /// unchanged; Unity draws scroll bars and returns the position that the user's scrolling
        /// sets.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] options)
        {
            Nest(false);
            return scroll;
        }
        public static void EndScrollView() => Close();

        public static void Space(float pixels)
        {
            var box = Top;
            if (box != null) Advance(box, box.horizontal ? pixels - 4f : 0f, box.horizontal ? 0f : pixels - 4f);
        }
        /// <summary>
        /// The body is empty: Unity inserts a gap that takes up the spare room in the group and
        /// pushes later items to the far end.
        /// </summary>
        public static void FlexibleSpace() { }

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Record("label", Place(style, text, options), text);
        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Clickable("button", Place(style, text, options), text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Clickable("toggle", Place(style, text, options), text) ? !value : value;
    }
}
