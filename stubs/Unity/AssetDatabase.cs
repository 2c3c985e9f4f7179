// Stand-in for the Unity editor: the AssetDatabase on the real file system. Paths are relative to the
// current directory (the Unity project's root, which holds Assets/); GUIDs live in .meta files as Unity
// writes them ("guid: <32 hex>").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEditorInternal;
using UnityEngine;
using UnityStandIn;

namespace UnityEditor
{
    [Flags]
    public enum ImportAssetOptions { Default = 0, ForceUpdate = 1 }

    public static class AssetDatabase
    {
        static readonly Regex GuidLine = new Regex(@"^guid:\s*([0-9a-fA-F]{32})\s*$", RegexOptions.Multiline);
        static readonly Dictionary<string, string> _paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // guid -> path
        static readonly Dictionary<string, string> _guids = new Dictionary<string, string>();                                     // path -> guid
        static readonly Dictionary<string, UnityEngine.Object> _loaded = new Dictionary<string, UnityEngine.Object>();           // guid -> asset
        static bool _scanned;

        /// Forgets the index and the loaded assets, as a new editor session does.
        internal static void Forget() { _scanned = false; _paths.Clear(); _guids.Clear(); _loaded.Clear(); }

        static string Norm(string path) => (path ?? "").Replace('\\', '/').TrimEnd('/');
        // Unity skips hidden names and names ending in '~'.
        static bool Hidden(string name) => name.StartsWith(".") || name.EndsWith("~");
        static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

        static void Scan() { if (!_scanned) Refresh(); }

        /// Gives each file or folder under Assets/ that lacks a .meta one with a new GUID, and drops .meta files whose asset is gone.
        public static void Refresh(ImportAssetOptions options = ImportAssetOptions.Default)
        {
            _paths.Clear(); _guids.Clear(); _scanned = true;
            if (Directory.Exists("Assets")) Walk("Assets");
        }

        static void Walk(string dir)
        {
            foreach (var entry in Directory.GetFileSystemEntries(dir).Select(Norm).OrderBy(e => e, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(entry);
                if (Hidden(name)) continue;
                if (name.EndsWith(".meta"))
                {
                    if (!Exists(entry.Substring(0, entry.Length - 5))) File.Delete(entry);
                    continue;
                }
                Index(entry);
                if (Directory.Exists(entry)) Walk(entry);
            }
        }

        static void Index(string path)
        {
            string meta = path + ".meta";
            var m = File.Exists(meta) ? GuidLine.Match(File.ReadAllText(meta)) : Match.Empty;
            string guid = m.Success ? m.Groups[1].Value.ToLowerInvariant() : Guid.NewGuid().ToString("N");
            if (!m.Success)
                File.WriteAllText(meta, "fileFormatVersion: 2\nguid: " + guid + "\n" + (Directory.Exists(path) ? "folderAsset: yes\n" : ""));
            _paths[guid] = path;
            _guids[path] = guid;
        }

        public static void ImportAsset(string path, ImportAssetOptions options = ImportAssetOptions.Default)
        {
            Scan();
            path = Norm(path);
            if (!Exists(path) || !path.StartsWith("Assets/")) return;
            for (string p = path; p.Contains('/'); p = p.Substring(0, p.LastIndexOf('/'))) Index(p);
        }

        public static string GUIDToAssetPath(string guid)
        {
            Scan();
            return guid != null && _paths.TryGetValue(guid, out var p) ? p : "";
        }

        public static string AssetPathToGUID(string path)
        {
            Scan();
            return _guids.TryGetValue(Norm(path), out var g) ? g : "";
        }

        public static bool DeleteAsset(string path)
        {
            path = Norm(path);
            if (!Exists(path)) return false;
            if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
            if (File.Exists(path + ".meta")) File.Delete(path + ".meta");
            Refresh();
            return true;
        }

        /// "" on success, else the reason; the .meta moves along, so the GUID stays.
        public static string MoveAsset(string oldPath, string newPath)
        {
            oldPath = Norm(oldPath); newPath = Norm(newPath);
            if (!Exists(oldPath)) return "Source asset not found: " + oldPath;
            if (Exists(newPath)) return "Destination already exists: " + newPath;
            if (!Directory.Exists(Path.GetDirectoryName(newPath))) return "Destination folder not found: " + newPath;
            if (Directory.Exists(oldPath)) Directory.Move(oldPath, newPath); else File.Move(oldPath, newPath);
            if (File.Exists(oldPath + ".meta")) File.Move(oldPath + ".meta", newPath + ".meta");
            Refresh();
            return "";
        }

        public static string CreateFolder(string parentFolder, string newFolderName)
        {
            string path = Norm(parentFolder) + "/" + newFolderName;
            Directory.CreateDirectory(path);
            ImportAsset(path);
            return AssetPathToGUID(path);
        }

        public static bool IsValidFolder(string path)
        {
            path = Norm(path);
            return (path == "Assets" || path.StartsWith("Assets/")) && Directory.Exists(path);
        }

        /// The path itself when free, else "Name 1.ext", "Name 2.ext", ...
        public static string GenerateUniqueAssetPath(string path)
        {
            path = Norm(path);
            string dir = Path.GetDirectoryName(path).Replace('\\', '/'), stem = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            for (int i = 1; Exists(path); i++) path = dir + "/" + stem + " " + i + ext;
            return path;
        }

        public static void SaveAssets() { }

        static Type TypeOf(string path)
        {
            if (Directory.Exists(path)) return typeof(DefaultAsset);
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png": case ".jpg": case ".jpeg": case ".tga": return typeof(Texture2D);
                case ".asmdef": return typeof(AssemblyDefinitionAsset);
                default: return typeof(DefaultAsset);
            }
        }

        /// Only the "t:Type" filter.
        public static string[] FindAssets(string filter)
        {
            Scan();
            string type = filter.StartsWith("t:") ? filter.Substring(2) : null;
            return _guids.Where(kv => type == null || TypeOf(kv.Key).Name == type).Select(kv => kv.Value).ToArray();
        }

        public static T LoadAssetAtPath<T>(string assetPath) where T : UnityEngine.Object => LoadAssetAtPath(assetPath, typeof(T)) as T;

        /// The same object each time for one asset.
        public static UnityEngine.Object LoadAssetAtPath(string assetPath, Type type)
        {
            string guid = AssetPathToGUID(assetPath);
            if (guid == "") return null;
            if (!_loaded.TryGetValue(guid, out var obj))
            {
                string path = Norm(assetPath);
                var t = TypeOf(path);
                if (t == typeof(Texture2D))
                {
                    var tex = new Texture2D(2, 2);
                    if (!tex.LoadImage(File.ReadAllBytes(path))) return null;
                    obj = tex;
                }
                else obj = (UnityEngine.Object)Activator.CreateInstance(t);
                obj.assetGuid = guid;
                _loaded[guid] = obj;
            }
            return type.IsInstanceOfType(obj) ? obj : null;
        }

        public static string GetAssetPath(UnityEngine.Object assetObject) =>
            assetObject?.assetGuid != null ? GUIDToAssetPath(assetObject.assetGuid) : "";

        /// Importing a .unitypackage is the editor's own work; the stand-in reports the file it was given.
        public static void ImportPackage(string packagePath, bool interactive) { Gui.Out.WriteLine("[import package] " + packagePath); }
    }
}
