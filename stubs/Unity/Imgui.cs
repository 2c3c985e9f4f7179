// Stand-in for the Unity editor: the IMGUI classes that src/ calls, with Unity's signatures.
// Nothing is drawn: each OnGUI pass records a text screen (see UnityStandIn.Gui), and a user's
// input reaches the controls through the action the host program hands to the pass.
using System;
using System.Linq;
using UnityStandIn;

namespace UnityEngine
{
    /// <summary>
    /// Each control call hands its text to UnityStandIn.Gui, which adds it to the current line
    /// inside a horizontal group or otherwise gives it a line of its own, and numbers the
    /// interactive controls. A control returns a new value only when the pass's action names its
    /// index and a matching verb. Styles have no effect on the output, and the only layout options
    /// read are the width and height that GetRect takes.
    /// </summary>
    public class GUIContent
    {
        public string text = "", tooltip = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public int fontSize;
        public bool wordWrap, richText = true;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public float fixedHeight;
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active);
            fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText; alignment = other.alignment;
            fontStyle = other.fontStyle; fixedHeight = other.fixedHeight; padding = other.padding; margin = other.margin; border = other.border;
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };

        // A fixed-width measure: 7 px a character on one 18 px line.
        public Vector2 CalcSize(GUIContent content) => new Vector2(content.text.Length * 7 + padding.left + padding.right, 18);
        /// <summary>
        /// Height comes from counting lines rather than measuring with the style's font as Unity
        /// does: wrapped lines are length × 7 divided by width, rounded up, plus one per newline,
        /// at 18 px each. For example, 20 characters in 100 px gives ceil(1.4) = 2 lines, which is
        /// 36 px.
        /// </summary>
        public float CalcHeight(GUIContent content, float width) =>
            18 * Math.Max(1, (int)Math.Ceiling(content.text.Length * 7 / Math.Max(1f, width)) + content.text.Count(c => c == '\n'));
    }

    public class GUILayoutOption
    {
        internal readonly string kind; internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("w", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("h", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("x", expand ? 1 : 0);

        public static void Label(string text, params GUILayoutOption[] options) => Gui.Text(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Text(text);
        public static bool Button(string text, params GUILayoutOption[] options) => Gui.Button(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Button(text);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Gui.Button(content.text);
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }
    }

    public static class GUI
    {
        public static bool changed;
        public static bool enabled = true;
        public static void Label(Rect position, string text) => Gui.RectText(position, text);
        public static void Label(Rect position, string text, GUIStyle style) => Gui.RectText(position, text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Gui.RectText(position, content.text);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (image != null) Gui.Text("<image " + image.width + "x" + image.height + ">");
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            // Only the "w" and "h" options change the size, so ExpandWidth has no effect here. The
            // rect comes from a band of its own rather than from the window's layout as in Unity.
            foreach (var o in options) { if (o.kind == "w") width = o.value; if (o.kind == "h") height = o.value; }
            return Gui.NextRect(width, height);
        }
        public static Rect GetLastRect() => Gui.LastRect;
    }
}

namespace UnityEditor
{
    using UnityEngine;

    public enum MessageType { None, Info, Warning, Error }
    public enum MouseCursor { Arrow = 0, Link = 4 }

    public static class EditorStyles
    {
        public static GUIStyle label { get; } = new GUIStyle();
        public static GUIStyle boldLabel { get; } = new GUIStyle { fontStyle = FontStyle.Bold };
        public static GUIStyle miniLabel { get; } = new GUIStyle { fontSize = 9 };
        public static GUIStyle miniBoldLabel { get; } = new GUIStyle { fontSize = 9, fontStyle = FontStyle.Bold };
        public static GUIStyle centeredGreyMiniLabel { get; } = new GUIStyle { fontSize = 9, alignment = TextAnchor.MiddleCenter };
        public static GUIStyle helpBox { get; } = new GUIStyle();
        public static GUIStyle textArea { get; } = new GUIStyle();
        public static GUIStyle toolbarSearchField { get; } = new GUIStyle();
        public static GUIStyle miniButton { get; } = new GUIStyle();
    }

    public static class EditorGUIUtility
    {
        /// <summary>
        /// Both values are fixed: the dark skin and a 640 px view. Unity reports the user's skin
        /// and the view's real width.
        /// </summary>
        public static bool isProSkin => true;
        public static float currentViewWidth => 640;
        static string _copyBuffer = "";
        /// <summary>
        /// The buffer is kept in memory and echoed to Gui.Out, so unlike Unity it never reads or
        /// writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer
        {
            get => _copyBuffer;
            set { _copyBuffer = value; Gui.Out.WriteLine("[clipboard] " + value); }
        }
        public static void PingObject(Object obj) { Gui.Out.WriteLine("[ping] " + AssetDatabase.GetAssetPath(obj)); }
        /// A rect with a link cursor is one the window hit-tests itself, so the screen numbers it as clickable.
        public static void AddCursorRect(Rect position, MouseCursor mouse)
        {
            if (mouse == MouseCursor.Link) Gui.HotRect(position);
        }
    }

    public static class EditorGUI
    {
        /// <summary>
        /// This stub draws nothing, while Unity fills the rect with the colour.
        /// </summary>
        public static void DrawRect(Rect rect, Color color) { }

        public static void BeginChangeCheck() { Gui.changeStack.Push(GUI.changed); GUI.changed = false; }
        public static bool EndChangeCheck()
        {
            bool changed = GUI.changed;
            GUI.changed = (Gui.changeStack.Count > 0 && Gui.changeStack.Pop()) || changed;
            return changed;
        }

        public struct DisabledScope : IDisposable
        {
            readonly bool _wasEnabled;
            public DisabledScope(bool disabled) { _wasEnabled = GUI.enabled; GUI.enabled = _wasEnabled && !disabled; }
            public void Dispose() { GUI.enabled = _wasEnabled; }
        }
    }

    public static class EditorGUILayout
    {
        public static void Space(float width) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => Gui.Begin(true);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Gui.Begin(true);
        public static void EndHorizontal() => Gui.End();
        public static void BeginVertical(params GUILayoutOption[] options) => Gui.Begin(false);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Gui.Begin(false);
        public static void EndVertical() => Gui.End();
        /// <summary>
        /// The scroll position comes back unchanged because nothing scrolls here. In Unity, the
        /// user's scrolling changes the returned position.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }

        public static void HelpBox(string message, MessageType type) =>
            Gui.Text(type == MessageType.None ? message : "(" + type.ToString().ToLowerInvariant() + ") " + message);

        public static string TextField(string text, params GUILayoutOption[] options) => Gui.Field("text", "", text);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Field("text", "", text);
        public static string TextField(string label, string text, params GUILayoutOption[] options) => Gui.Field("text", label, text);
        public static string TextField(GUIContent label, string text, params GUILayoutOption[] options) => Gui.Field("text", label.text, text);
        public static string PasswordField(string label, string password, params GUILayoutOption[] options) => Gui.Field("password", label, password);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Field("textarea", "", text);

        public static int Popup(GUIContent label, int selectedIndex, GUIContent[] displayedOptions, params GUILayoutOption[] options) =>
            Gui.Popup(label.text, selectedIndex, displayedOptions.Select(o => o.text).ToArray());

        /// <summary>
        /// toggleOnLabelClick is ignored. A "toggle" or "click" action on this control flips it
        /// either way.
        /// </summary>
        public static bool Foldout(bool foldout, string content, bool toggleOnLabelClick) => Gui.Foldout(foldout, content);

        /// <summary>
        /// allowSceneObjects is ignored. The object changes only when a "drop" action names an
        /// asset path that AssetDatabase loads as objType.
        /// </summary>
        public static Object ObjectField(Object obj, Type objType, bool allowSceneObjects, params GUILayoutOption[] options) =>
            Gui.ObjectField("", obj, objType);
        public static Object ObjectField(string label, Object obj, Type objType, bool allowSceneObjects, params GUILayoutOption[] options) =>
            Gui.ObjectField(label, obj, objType);
    }
}

namespace UnityStandIn
{
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using UnityEditor;
    using UnityEngine;

    /// One numbered control of a screen.
    public class Control
    {
        public int Index;
        public string Kind;          // button, text, password, textarea, popup, foldout, object, hot
        public bool Disabled;
        public Rect Rect;
        public string[] Options;
        public Type ObjectType;
        internal Line.Item Item;
        /// How the screen shows it, "[n] <Refresh>" for a button.
        public string Text => Item.Text;
    }

    public class Line
    {
        public class Item { public string Text; }
        public readonly List<Item> Items = new List<Item>();
        public override string ToString() => string.Join("  ", Items.Select(i => i.Text).Where(t => !string.IsNullOrEmpty(t)));
    }

    /// What a user does to control Index: click, type, pick, toggle or drop, with its text.
    public class UserAction
    {
        public int Index;
        public string Verb;
        public string Arg;
        /// Set for a control the window hit-tests itself: the pass gets a left MouseDown at the rect's centre.
        public Rect? At;
    }

    /// The screen one OnGUI pass drew: a line for each horizontal group, and its numbered controls.
    public class Screen
    {
        public string Title;
        public readonly List<Line> Lines = new List<Line>();
        public readonly List<Control> Controls = new List<Control>();
        public override string ToString() =>
            "== " + Title + " ==\n" + string.Join("\n", Lines.Select(l => l.ToString()).Where(s => s.Length > 0));
    }

    /// The editor's side of IMGUI: runs a window's OnGUI pass and records what it draws.
    public static class Gui
    {
        /// Where the editor prints what the toolset hands it (clipboard, warnings, pings, imports).
        public static TextWriter Out = Console.Out;
        /// A modal question (dialog, file panel, context menu): its text and choices; the answer, or null to cancel.
        public static Func<string, IList<string>, string> Ask = (text, choices) => null;

        internal static readonly Stack<bool> changeStack = new Stack<bool>();
        static Screen _screen = new Screen();
        static readonly Stack<bool> _groups = new Stack<bool>();   // true: horizontal
        static Line _line = new Line();
        static UserAction _action;
        static int _rects;
        internal static Rect LastRect;

        public static IReadOnlyList<EditorWindow> Windows => EditorWindow.open;
        public static EditorWindow Focused => EditorWindow.focused;

        /// Calls a Unity message (OnEnable, OnGUI, OnFocus, ...) on an object, if it has one.
        public static void Send(object target, string message)
        {
            var m = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { m?.Invoke(target, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        /// A new editor session: no windows open, session state and loaded assets forgotten.
        public static void ResetSession()
        {
            EditorWindow.open.Clear();
            EditorWindow.focused = null;
            EditorApplication.update = null;
            SessionState.values.Clear();
            AssetDatabase.Forget();
        }

        /// Runs one OnGUI pass of the window, applying the action (if any) to its control, and returns the screen.
        public static Screen Draw(EditorWindow window, UserAction action = null)
        {
            _screen = new Screen { Title = window.titleContent.text };
            _groups.Clear(); changeStack.Clear(); _line = new Line(); _rects = 0; _action = action;
            GUI.enabled = true; GUI.changed = false;
            Event.current = action?.At is Rect at ? new Event { type = EventType.MouseDown, button = 0, mousePosition = at.center } : new Event();
            try { Send(window, "OnGUI"); }
            finally { Flush(); _action = null; Event.current = new Event(); }
            return _screen;
        }

        static void Flush()
        {
            if (_line.Items.Count > 0) _screen.Lines.Add(_line);
            _line = new Line();
        }

        internal static void Begin(bool horizontal) { Flush(); _groups.Push(horizontal); }
        internal static void End() { Flush(); if (_groups.Count > 0) _groups.Pop(); }

        internal static Line.Item Emit(string text)
        {
            var item = new Line.Item { Text = text };
            if (_groups.Count > 0 && _groups.Peek()) _line.Items.Add(item);
            else { var l = new Line(); l.Items.Add(item); _screen.Lines.Add(l); }
            return item;
        }

        internal static Rect NextRect(float width, float height)
        {
            // Each rect gets a band of its own, so hit-testing a point finds exactly one.
            LastRect = new Rect(0, 1000 * _rects++, Math.Max(1, width), Math.Min(999, Math.Max(1, height)));
            return LastRect;
        }

        internal static void Text(string text) { if (!string.IsNullOrEmpty(text)) Emit(text); }

        static Control Register(string kind, Rect? rect = null)
        {
            var c = new Control { Index = _screen.Controls.Count + 1, Kind = kind, Disabled = !GUI.enabled, Rect = rect ?? NextRect(100, 18) };
            _screen.Controls.Add(c);
            c.Item = Emit("");
            return c;
        }

        /// The action's text when the user acted on this control with one of the verbs, else null.
        static string Acted(Control c, params string[] verbs) =>
            _action != null && _action.Index == c.Index && verbs.Contains(_action.Verb) && !c.Disabled ? _action.Arg ?? "" : null;

        internal static bool Button(string text)
        {
            var c = Register("button");
            c.Item.Text = "[" + c.Index + "] <" + text + ">" + (c.Disabled ? " (disabled)" : "");
            return Acted(c, "click") != null;
        }

        internal static string Field(string kind, string label, string value)
        {
            var c = Register(kind);
            string typed = Acted(c, "type");
            if (typed != null && typed != value) { value = typed; GUI.changed = true; }
            string shown = kind == "password" ? new string('*', (value ?? "").Length) : "\"" + value + "\"";
            c.Item.Text = "[" + c.Index + "] " + (string.IsNullOrEmpty(label) ? kind : label) + ": " + shown + (c.Disabled ? " (disabled)" : "");
            return value;
        }

        internal static int Popup(string label, int selected, string[] options)
        {
            var c = Register("popup");
            c.Options = options;
            string picked = Acted(c, "pick");
            int i = picked == null ? -1 : Array.FindIndex(options, o => string.Equals(o, picked.Trim(), StringComparison.OrdinalIgnoreCase));
            if (i >= 0 && i != selected) { selected = i; GUI.changed = true; }
            c.Item.Text = "[" + c.Index + "] " + label + ": " + (selected >= 0 && selected < options.Length ? options[selected] : "") +
                "  {" + string.Join(" | ", options) + "}";
            return selected;
        }

        internal static bool Foldout(bool open, string text)
        {
            var c = Register("foldout");
            if (Acted(c, "toggle", "click") != null) { open = !open; GUI.changed = true; }
            c.Item.Text = "[" + c.Index + "] " + (open ? "▾ " : "▸ ") + text;
            return open;
        }

        internal static UnityEngine.Object ObjectField(string label, UnityEngine.Object obj, Type type)
        {
            var c = Register("object");
            c.ObjectType = type;
            string dropped = Acted(c, "drop");
            if (dropped != null)
            {
                var o = AssetDatabase.LoadAssetAtPath(dropped.Trim(), type);
                if (o != null && o != obj) { obj = o; GUI.changed = true; }
            }
            string path = obj != null ? AssetDatabase.GetAssetPath(obj) : "";
            c.Item.Text = "[" + c.Index + "] " + (string.IsNullOrEmpty(label) ? type.Name : label) + ": " +
                (obj == null ? "(none)" : string.IsNullOrEmpty(path) ? "(" + type.Name + ")" : path);
            return obj;
        }

        /// A rect the window hit-tests itself; the label later drawn into it names it.
        internal static void HotRect(Rect rect) => Register("hot", rect);

        internal static void RectText(Rect rect, string text)
        {
            var hot = _screen.Controls.LastOrDefault(c => c.Kind == "hot" && c.Rect.Equals(rect) && string.IsNullOrEmpty(c.Item.Text));
            if (hot != null) hot.Item.Text = "[" + hot.Index + "] " + text;
            else Text(text);
        }
    }
}
