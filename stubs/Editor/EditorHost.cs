// Stand-in for the Unity editor: a short program that plays the editor's part. It opens the Unity
// project folder, runs the editor assembly's [InitializeOnLoadMethod]s, calls its [MenuItem]s, runs the
// focused window's OnGUI as a text screen, puts dialogs and menus to the user, and pumps
// EditorApplication.update between commands. Commands come one a line from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEditor;

namespace UnityStandIn
{
    public class EditorHost
    {
        const string Help = "commands: menu [path] | windows | focus <title> | show | click <n> | type <n> <text> | pick <n> <option> | toggle <n> | drop <n> <asset path> | wait [seconds] | quit";

        readonly TextReader _in;
        readonly TextWriter _out;
        readonly Assembly _editor = Assembly.Load(new AssemblyName("BelneFen.Editor"));
        static Dictionary<FieldInfo, object> _initialStatics;   // the editor assembly's statics as first loaded
        Screen _last;
        EditorWindow _lastWindow;

        public EditorHost(TextReader input, TextWriter output) { _in = input; _out = output; }

        public static int Main(string[] args)
        {
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: dotnet run --project stubs/Editor -- <Unity project folder>");
                return 2;
            }
            new EditorHost(Console.In, Console.Out).Run(args[0]);
            return 0;
        }

        /// Opens the project, then reads commands until quit or the end of input.
        public void Run(string projectFolder)
        {
            Open(projectFolder);
            string line;
            while ((line = _in.ReadLine()) != null && Command(line.Trim())) { }
            Close();
        }

        /// The last screen shown.
        public Screen LastScreen => _last;

        public void Open(string projectFolder)
        {
            Directory.SetCurrentDirectory(projectFolder);
            Load();
            _out.WriteLine("Unity editor stand-in: project " + Directory.GetCurrentDirectory() + "\n" + Help);
        }

        /// Disables the open windows and ends the session.
        public void Close()
        {
            foreach (var w in Gui.Windows.ToList()) Gui.Send(w, "OnDisable");
            Gui.ResetSession();
        }

        // As the editor does on load: a fresh domain (statics reset), the asset database imported,
        // then the [InitializeOnLoadMethod]s.
        void Load()
        {
            Gui.ResetSession();
            Gui.Out = _out;
            Gui.Ask = Ask;
            if (_initialStatics == null)
            {
                _initialStatics = new Dictionary<FieldInfo, object>();
                foreach (var t in _editor.GetTypes().Where(t => !t.ContainsGenericParameters))
                {
                    RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                    foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsLiteral && !f.IsInitOnly) _initialStatics[f] = f.GetValue(null);
                }
            }
            foreach (var kv in _initialStatics) kv.Key.SetValue(null, kv.Value);
            AssetDatabase.Refresh();
            foreach (var m in Methods<InitializeOnLoadMethodAttribute>()) m.Invoke(null, null);
        }

        IEnumerable<MethodInfo> Methods<T>() where T : Attribute =>
            _editor.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(m => m.GetCustomAttributes<T>().Any());

        static void Pump() => EditorApplication.update?.Invoke();

        string Ask(string text, IList<string> choices)
        {
            _out.WriteLine("? " + text.Replace("\n", "\n  "));
            _out.WriteLine(choices == null ? "  (answer with a path; an empty line cancels)" : "  (answer: " + string.Join(" | ", choices) + "; an empty line cancels)");
            string answer = _in.ReadLine();
            _out.WriteLine("> " + answer);
            return string.IsNullOrWhiteSpace(answer) ? null : answer.Trim();
        }

        /// Carries out one command line, then pumps an update; false ends the session.
        public bool Command(string line)
        {
            try { return Execute(line.Trim()); }
            finally { Pump(); }
        }

        bool Execute(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return true;
            var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string verb = parts[0].ToLowerInvariant(), rest = line.Substring(parts[0].Length).Trim();
            try
            {
                switch (verb)
                {
                    case "quit": return false;
                    case "menu": Menu(rest); break;
                    case "windows":
                        foreach (var w in Gui.Windows) _out.WriteLine((w == Gui.Focused ? "* " : "  ") + w.titleContent.text);
                        break;
                    case "focus":
                        var target = Gui.Windows.FirstOrDefault(w => string.Equals(w.titleContent.text, rest, StringComparison.OrdinalIgnoreCase));
                        if (target == null) { _out.WriteLine("no open window titled '" + rest + "'"); break; }
                        target.Focus();
                        Show();
                        break;
                    case "show": Show(); break;
                    case "wait":
                        var until = DateTime.UtcNow.AddSeconds(rest.Length > 0 ? double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture) : 2);
                        while (DateTime.UtcNow < until) { Pump(); Thread.Sleep(20); }
                        break;
                    case "click": case "type": case "pick": case "toggle": case "drop":
                        Act(verb, parts.Length > 1 ? parts[1] : "", parts.Length > 2 ? parts[2] : "");
                        break;
                    default: _out.WriteLine(Help); break;
                }
            }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                _out.WriteLine("[exception] " + e.GetType().Name + ": " + e.Message);
            }
            return true;
        }

        void Menu(string path)
        {
            var items = Methods<MenuItem>().SelectMany(m => m.GetCustomAttributes<MenuItem>().Select(a => (a.menuItem, m))).OrderBy(i => i.menuItem).ToList();
            if (path.Length == 0) { foreach (var i in items) _out.WriteLine(i.menuItem); return; }
            var item = items.FirstOrDefault(i => string.Equals(i.menuItem, path, StringComparison.OrdinalIgnoreCase));
            if (item.m == null) { _out.WriteLine("no menu item '" + path + "'"); return; }
            item.m.Invoke(null, null);
            if (Gui.Focused != null) Show();
        }

        void Show()
        {
            if (Gui.Focused == null) { _out.WriteLine("no window is open"); return; }
            _lastWindow = Gui.Focused;
            _last = Gui.Draw(_lastWindow);
            _out.WriteLine(_last.ToString());
        }

        static readonly Dictionary<string, string[]> Kinds = new Dictionary<string, string[]>
        {
            ["click"] = new[] { "button", "foldout", "hot" }, ["type"] = new[] { "text", "password", "textarea" },
            ["pick"] = new[] { "popup" }, ["toggle"] = new[] { "foldout" }, ["drop"] = new[] { "object" },
        };

        // Acts on control n of the last screen in the next OnGUI pass, then shows the screen again.
        void Act(string verb, string n, string arg)
        {
            if (_last == null || _lastWindow != Gui.Focused) { _out.WriteLine("show the window first"); return; }
            var c = int.TryParse(n, out int i) && i >= 1 && i <= _last.Controls.Count ? _last.Controls[i - 1] : null;
            if (c == null) { _out.WriteLine("no control " + n + " on the last screen"); return; }
            if (c.Disabled) { _out.WriteLine("control " + n + " is disabled"); return; }
            if (!Kinds[verb].Contains(c.Kind)) { _out.WriteLine("control " + n + " is a " + c.Kind + "; " + verb + " does not apply"); return; }
            if (verb == "pick" && !c.Options.Any(o => string.Equals(o, arg.Trim(), StringComparison.OrdinalIgnoreCase)))
            { _out.WriteLine("no option '" + arg + "'; options: " + string.Join(" | ", c.Options)); return; }
            if (verb == "drop" && AssetDatabase.LoadAssetAtPath(arg.Trim(), c.ObjectType) == null)
            { _out.WriteLine("can't drop '" + arg + "' there: it is not a " + c.ObjectType.Name + " asset of this project"); return; }
            Gui.Draw(_lastWindow, new UserAction { Index = c.Index, Verb = verb, Arg = arg, At = c.Kind == "hot" ? c.Rect : null });
            Show();
        }
    }
}
