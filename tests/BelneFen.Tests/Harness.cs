using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelnezaStoreStandIn;
using Microsoft.AspNetCore.Builder;
using UnityEditor;
using UnityStandIn;
using Xunit;

// One editor session at a time: the editor works in the current directory and keeps its state in statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelneFen.Tests
{
    /// Unity project folders made for a test, the store stand-in on a loopback port, and the editor
    /// stand-in program driven one command at a time, as a user types them.
    public sealed class Harness : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "belnefen-test-" + Guid.NewGuid().ToString("N"));
        readonly string _cwd = Directory.GetCurrentDirectory();
        readonly WebApplication _store;
        readonly Answers _answers = new Answers();
        EditorHost _host;
        StringWriter _out;

        public Harness(string toolsVersion = null)
        {
            Directory.CreateDirectory(Root);
            EditorPrefs.StandInFile = Path.Combine(Root, "EditorPrefs.json");
            var args = new List<string> { "--urls", "http://127.0.0.1:0", "--token", "tok-alice=alice:Alice Adams", "--token", "tok-bob=bob:Bob" };
            if (toolsVersion != null) args.AddRange(new[] { "--tools-version", toolsVersion, "--tools-notes", "Faster installs" });
            _store = StoreServer.Create(args.ToArray());
            _store.StartAsync().Wait();
            Environment.SetEnvironmentVariable("BELNEZA_STORE_URL", _store.Urls.First());
        }

        /// A Unity project folder's path, with its Assets/ folder.
        public string Project(string name)
        {
            string p = Path.Combine(Root, name);
            Directory.CreateDirectory(Path.Combine(p, "Assets"));
            return p;
        }

        public static void Write(string project, string rel, string text)
        {
            string path = Path.Combine(project, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public static string Read(string project, string rel) => File.ReadAllText(Path.Combine(project, rel));

        /// A package source folder: one script in its namespace, and its Publisher config.
        public static void Package(string project, string folder, string id, string ns, string category,
            string version = "1.0.0", string deps = "", string script = null)
        {
            Write(project, folder + "/Scripts/" + ns.Split('.').Last() + "Main.cs",
                script ?? "namespace " + ns + "\n{\n    public class " + ns.Split('.').Last() + "Main { }\n}\n");
            Write(project, folder + "/.somnipackage.json", "{\"id\":\"" + id + "\",\"name\":\"" + id + "\",\"version\":\"" + version +
                "\",\"description\":\"About " + id + "\",\"category\":\"" + category + "\",\"sourceNamespace\":\"" + ns + "\",\"dependencies\":[" + deps + "]}");
        }

        public static void World(string project, string folder, string root, string name = "Game.World", string references = "")
        {
            Write(project, folder + "/" + name + ".asmdef",
                "{\n    \"name\": \"" + name + "\",\n    \"rootNamespace\": \"" + root + "\",\n    \"references\": [" + references + "]\n}\n");
        }

        /// Opens the project in the editor stand-in; the session before it is closed first.
        public void Open(string project)
        {
            Close();
            _out = new StringWriter();
            _host = new EditorHost(_answers, _out);
            _host.Open(project);
        }

        public void Close()
        {
            if (_host == null) return;
            _host.Close();
            _host = null;
            Directory.SetCurrentDirectory(_cwd);
        }

        /// Runs one command; the dialogs it raises get the answers in order. Returns what it printed.
        public string Do(string command, params string[] answers)
        {
            foreach (var a in answers) _answers.Lines.Enqueue(a);
            int from = _out.GetStringBuilder().Length;
            _host.Command(command);
            Assert.Empty(_answers.Lines);
            return _out.ToString().Substring(from);
        }

        /// The number of the last screen's first control whose text holds the label.
        public int N(string label, int skip = 0) =>
            _host.LastScreen.Controls.Where(c => c.Text.Contains(label)).Skip(skip).First().Index;

        public string Click(string label, params string[] answers) => Do("click " + N(label), answers);
        public string Click(string label, int skip, params string[] answers) => Do("click " + N(label, skip), answers);
        public string Type(string label, string text, int skip = 0) => Do("type " + N(label, skip) + " " + text);
        public string Pick(string label, string option) => Do("pick " + N(label) + " " + option);
        public string Drop(string label, string assetPath) => Do("drop " + N(label) + " " + assetPath);

        public string SignIn(string token)
        {
            Do("menu BelneFen/Belneza Tools");
            Type("Token:", token);
            return Click("<Save & verify>");
        }

        /// Uploads a package folder (with its config) through the Publisher.
        public string Publish(string folder)
        {
            Do("menu BelneFen/Belneza Publisher");
            Drop("Folder:", folder);
            return Click("<Build + Upload to store>");
        }

        public void Dispose()
        {
            Close();
            _store.StopAsync().Wait();
            Environment.SetEnvironmentVariable("BELNEZA_STORE_URL", null);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        class Answers : TextReader
        {
            public readonly Queue<string> Lines = new Queue<string>();
            public override string ReadLine() => Lines.Count > 0 ? Lines.Dequeue() : null;
        }
    }
}
