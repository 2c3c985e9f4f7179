// Stand-in for the Unity editor: windows, menus, preferences, dialogs and the scene view that src/ calls,
// with Unity's signatures. Dialogs and menus are put to the host program through UnityStandIn.Gui.Ask.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityStandIn;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class MenuItem : Attribute
    {
        public string menuItem;
        public MenuItem(string itemName) { menuItem = itemName; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class InitializeOnLoadMethodAttribute : Attribute { }

    public class DefaultAsset : UnityEngine.Object { }

    public class EditorWindow : ScriptableObject
    {
        internal static readonly List<EditorWindow> open = new List<EditorWindow>();
        internal static EditorWindow focused;

        public GUIContent titleContent = new GUIContent();
        public Vector2 minSize;
        public Rect position = new Rect(0, 0, 640, 800);
        public bool wantsMouseMove;

        /// Makes the window once (OnEnable), then returns the open one; either way it gets focus.
        public static T GetWindow<T>(string title) where T : EditorWindow
        {
            var w = open.OfType<T>().FirstOrDefault();
            if (w == null)
            {
                w = (T)Activator.CreateInstance(typeof(T), true);
                w.titleContent = new GUIContent(title);
                open.Add(w);
                Gui.Send(w, "OnEnable");
            }
            w.Focus();
            return w;
        }

        public void Focus()
        {
            if (focused == this) return;
            var old = focused;
            focused = this;
            if (old != null) Gui.Send(old, "OnLostFocus");
            Gui.Send(this, "OnFocus");
        }

        /// The host draws a window when it is shown, so there is nothing to schedule.
        public void Repaint() { }
    }

    /// The scene view: its camera stands in for the engine's renderer.
    public class SceneView : EditorWindow
    {
        public static SceneView lastActiveSceneView = new SceneView();
        public Camera camera = new Camera();
    }

    public static class EditorApplication
    {
        public delegate void CallbackFunction();
        /// Pumped by the host between commands.
        public static CallbackFunction update;
    }

    /// Per user and machine, kept in one JSON file across runs.
    public static class EditorPrefs
    {
        /// The file the preferences live in; UNITY_EDITORPREFS_FILE or a test may point it elsewhere.
        public static string StandInFile =
            Environment.GetEnvironmentVariable("UNITY_EDITORPREFS_FILE") is string f && f.Length > 0 ? f
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", "EditorPrefs.json");

        static Dictionary<string, string> Read() =>
            File.Exists(StandInFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StandInFile)) : new Dictionary<string, string>();

        static void Write(Dictionary<string, string> d)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(StandInFile)));
            File.WriteAllText(StandInFile, JsonSerializer.Serialize(d));
        }

        public static string GetString(string key, string defaultValue = "") => Read().TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetString(string key, string value) { var d = Read(); d[key] = value; Write(d); }
        public static void DeleteKey(string key) { var d = Read(); if (d.Remove(key)) Write(d); }
    }

    /// Lives for one editor session, in memory.
    public static class SessionState
    {
        internal static readonly Dictionary<string, string> values = new Dictionary<string, string>();
        public static string GetString(string key, string defaultValue) => values.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetString(string key, string value) { values[key] = value; }
    }

    public static class EditorUtility
    {
        static bool Is(string answer, string choice) => answer != null && string.Equals(answer.Trim(), choice, StringComparison.OrdinalIgnoreCase);

        public static bool DisplayDialog(string title, string message, string ok, string cancel = "")
        {
            var choices = string.IsNullOrEmpty(cancel) ? new[] { ok } : new[] { ok, cancel };
            return Is(Gui.Ask(title + "\n" + message, choices), ok);
        }

        /// 0, 1 or 2 for ok, cancel and alt; closing the dialog counts as cancel.
        public static int DisplayDialogComplex(string title, string message, string ok, string cancel, string alt)
        {
            string a = Gui.Ask(title + "\n" + message, new[] { ok, cancel, alt });
            return Is(a, ok) ? 0 : Is(a, alt) ? 2 : 1;
        }

        /// The path the user gives, or "" when cancelled.
        public static string SaveFilePanel(string title, string directory, string defaultName, string extension) =>
            Gui.Ask(title + " (file name " + defaultName + ", ." + extension + ")", null)?.Trim() ?? "";
    }

    public class GenericMenu
    {
        public delegate void MenuFunction();
        readonly List<(string text, bool on, MenuFunction func)> _items = new List<(string, bool, MenuFunction)>();

        public void AddItem(GUIContent content, bool on, MenuFunction func) { _items.Add((content.text, on, func)); }
        public void AddDisabledItem(GUIContent content) { _items.Add((content.text, false, null)); }
        public void AddSeparator(string path) { _items.Add(("---", false, null)); }

        public void ShowAsContext()
        {
            string text = "menu:\n" + string.Join("\n", _items.Select(i => "  " + (i.on ? "✓ " : "  ") + i.text + (i.func == null && i.text != "---" ? "  (disabled)" : "")));
            var choices = _items.Where(i => i.func != null).Select(i => i.text).ToList();
            string a = Gui.Ask(text, choices)?.Trim();
            _items.FirstOrDefault(i => i.func != null && string.Equals(i.text, a, StringComparison.OrdinalIgnoreCase)).func?.Invoke();
        }
    }
}

namespace UnityEditorInternal
{
    public class AssemblyDefinitionAsset : UnityEngine.Object { }
}

namespace UnityEditor.Compilation
{
    public static class CompilationPipeline
    {
        /// The .asmdef under Assets/ whose "name" is that assembly, else null.
        public static string GetAssemblyDefinitionFilePathFromAssemblyName(string assemblyName)
        {
            foreach (var guid in AssetDatabase.FindAssets("t:AssemblyDefinitionAsset"))
            {
                string path = AssetDatabase.GUIDToAssetPath(guid);
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(path));
                    if (doc.RootElement.TryGetProperty("name", out var n) && n.GetString() == assemblyName) return path;
                }
                catch (JsonException) { }
            }
            return null;
        }
    }
}
