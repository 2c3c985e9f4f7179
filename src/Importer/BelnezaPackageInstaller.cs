/*
 * Installs, updates and removes package archives in a Unity project. Install reads the whole zip
 * into memory and checks the manifest, paths, sizes and SHA-256 hashes before it writes anything.
 * It then picks a world install or a standalone one, rewrites GUIDs, namespaces and assembly names
 * in the text files, writes the files under the chosen root, and records the package in that
 * root's installed.json lock, deleting the package folder again if any step fails. Uninstall finds
 * the lock that records a package and refuses while another recorded package still mentions its
 * baked namespace. The world helpers find asmdefs whose root namespace has the required prefix and
 * honour a per-project pinned asmdef GUID kept in EditorPrefs. They can also patch that asmdef's
 * root namespace or add the references that the last world install collected in
 * LastStrippedAsmdefRefs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEditor;
using UnityEditor.Compilation;
using UnityEngine;
using BelneFen.Publisher;
using BelneFen.Shared;

namespace BelneFen.Importer
{
    // Verifies a package archive, rebases its namespaces into the target world (or installs it
    // standalone), records it in a lock file, and removes it again.
    public static class BelnezaPackageInstaller
    {
        /// <summary>
        /// Folder under a world folder that holds world installs; WorldFromAsmdefLoose also refuses
        /// any asmdef path with this folder as a segment, so an installed package's asmdef is never
        /// taken for a world.
        /// </summary>
        public const string PackagesSubfolder = "BelnezaPackages";

        // DoS guard: some Unity Mono zip builds report a lying entry.Length, but the
        // bytes still stream out, so we count bytes as they stream rather than trust it.
        public static long MaxUncompressedBytes = 1536L * 1024 * 1024;

        // Packages that need no world go under Assets/BelneFen/Imported/<id>/,
        // and their own lock records them.
        public const string StandaloneRoot = "Assets/BelneFen/Imported";

        // the Root Namespace prefix a world asmdef needs; the store window checks and names the same one.
        public const string WorldNamespacePrefix = "DorranixSpace.Worlds.";

        // a "using UnityEditor...;" directive or a qualified UnityEditor.X reference.
        private static readonly Regex EditorApiRe = new Regex(@"^\s*using\s+(static\s+)?(\w+\s*=\s*)?UnityEditor\b|\bUnityEditor\.\w", RegexOptions.Multiline);
        // the runtime players an asmdef's platform lists name; excluding all of them leaves only the Editor.
        private static readonly string[] RuntimePlatforms =
        {
            "Android", "iOS", "LinuxStandalone64", "macOSStandalone", "WebGL", "WindowsStandalone32", "WindowsStandalone64"
        };
        /// <summary>
        /// Captures the 32 hex digits of a "guid:" line in .meta text; Multiline lets ^ and $ match
        /// at each line, so the line may sit anywhere in the file.
        /// </summary>
        private static readonly Regex MetaGuidRe = new Regex(@"^guid:\s*([0-9a-fA-F]{32})\s*$", RegexOptions.Multiline);
        // lowercase author.name, each part usable in a folder, namespace and assembly name.
        private static readonly Regex PackageIdRe = new Regex(@"^[a-z0-9_]+(\.[a-z0-9_]+)+$");
        /// <summary>
        /// Dotted identifiers whose parts start with a letter or underscore: "Foo.Bar_1" matches,
        /// while "Foo..Bar", "1Foo" and "Foo." do not.
        /// </summary>
        internal static readonly Regex NamespaceRe = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)*$");
        /// <summary>
        /// Lowercase hex only, so callers lowercase a GUID before testing it.
        /// </summary>
        private static readonly Regex RefGuidRe = new Regex(@"^[0-9a-f]{32}$");
        /// <summary>
        /// An assembly name may not start with a dot or dash; letters, digits, underscore, dot and
        /// dash may follow.
        /// </summary>
        private static readonly Regex RefNameRe = new Regex(@"^[A-Za-z0-9_][A-Za-z0-9_.\-]*$");

        /// <summary>
        /// Integer division reports the limit in whole MB, so the default limit prints as 1536.
        /// </summary>
        private static Exception TooLarge() =>
            new Exception("package decompresses too large (over " + (MaxUncompressedBytes / (1024 * 1024)) + " MB); refusing to install.");

        // world packages nest under the world folder; other types (shaders/packs/etc.) live in a project
        // folder so the world has nothing to do with it.
        public static string InstallRootFor(WorldInfo world) => world.folder + "/" + PackagesSubfolder;
        /// <summary>
        /// For a world folder "Assets/Foo" the lock is "Assets/Foo/BelnezaPackages/installed.json".
        /// </summary>
        private static string LockPathFor(WorldInfo world) => InstallRootFor(world) + "/installed.json";
        private static string StandaloneLockPath => StandaloneRoot + "/installed.json";

        // which packages must be baked into a specific world.
        public static bool CategoryNeedsWorld(string category) =>
            category == "world-asset" || category == "world-script";

        /// <summary>
        /// A world with no lock file yet reads as an empty lock, so callers can always enumerate
        /// packages.
        /// </summary>
        public static InstalledLock ReadLock(WorldInfo world)
        {
            return ReadLockAt(LockPathFor(world));
        }

        /// <summary>
        /// Same reader as the world lock, pointed at the lock file under StandaloneRoot.
        /// </summary>
        public static InstalledLock ReadStandaloneLock()
        {
            return ReadLockAt(StandaloneLockPath);
        }

        /// <summary>
        /// A missing file is the normal first-install case and returns an empty lock silently,
        /// while a file that exists but cannot be parsed logs a warning before returning an empty
        /// lock.
        /// </summary>
        private static InstalledLock ReadLockAt(string lockPath)
        {
            if (!File.Exists(lockPath)) return new InstalledLock();
            try
            {
                // JsonUtility can throw on malformed text or return null; both reach the warning
                // below.
                var l = JsonUtility.FromJson<InstalledLock>(File.ReadAllText(lockPath));
                if (l != null) return l;
            }
            catch { /* malformed: fall through and warn */ }
            Debug.LogWarning("[BelneFen] Could not read install manifest at " + lockPath +
                "; treating as empty. If packages are installed there, fix or delete this file.");
            return new InstalledLock();
        }

        // baked = <worldRootNamespace>.Pkg_<id with dots -> underscores>, under the world's root.
        public static string BakedNamespaceFor(string worldRoot, string packageId)
        {
            // With worldRoot "DorranixSpace.Worlds.Foo" and id "a.b.c", this gives
            // "DorranixSpace.Worlds.Foo.Pkg_a_b_c".
            return worldRoot + ".Pkg_" + packageId.Replace('.', '_');
        }

        // an asmdef is editor-only when a define constraint is UNITY_EDITOR, when its explicit
        // platform list is exactly [Editor], or when it excludes every runtime platform but
        // not Editor.
        public static bool IsEditorOnlyAsmdef(string json)
        {
            // A UNITY_EDITOR define constraint decides first, before any platform list is looked
            // at.
            if (JsonStringArray(json, "defineConstraints").Any(d => d.Trim() == "UNITY_EDITOR")) return true;
            var include = JsonStringArray(json, "includePlatforms");
            // A non-empty include list decides alone: ["Editor"] gives true, ["Editor","Android"]
            // gives false, and the exclude list is then ignored.
            if (include.Count > 0) return include.Count == 1 && include[0] == "Editor";
            var exclude = JsonStringArray(json, "excludePlatforms");
            // The exclude list must name all seven runtime entries and not Editor; excluding every
            // runtime but WebGL, or leaving the list empty, gives false.
            return exclude.Count > 0 && !exclude.Contains("Editor") && RuntimePlatforms.All(p => exclude.Contains(p));
        }

        // why a package asmdef can't be stripped + folded into the world's, or null if it can.
        // precompiledReferences / allowUnsafeCode / unmet defineConstraints can't be represented
        // in the world asmdef cleanly, so refuse rather than produce an assembly that fails to
        // resolve or compile.
        private static string AsmdefStripBlocker(string json)
        {
            // The checks run in this order and the first that applies is returned as the reason.
            if (JsonStringArray(json, "precompiledReferences").Count > 0)
                return "it references precompiled DLLs (precompiledReferences), which cannot be merged into the world assembly";
            // Only a literal true blocks, so "allowUnsafeCode": false or a missing field passes.
            if (Regex.IsMatch(json, "\"allowUnsafeCode\"\\s*:\\s*true"))
                return "it requires unsafe code (allowUnsafeCode), which the world assembly does not enable";
            var defines = JsonStringArray(json, "defineConstraints");
            // A list such as ["FOO"] blocks, while ["FOO","UNITY_EDITOR"] does not, since any
            // UNITY_EDITOR entry makes the asmdef editor-only instead.
            if (defines.Count > 0 && !defines.Any(d => d.Trim() == "UNITY_EDITOR"))
                return "it has define constraints (" + string.Join(", ", defines) + ") that the world assembly does not satisfy";
            return null;
        }

        // a path is editor-only when any folder on it is named "Editor".
        private static bool IsUnderEditorFolder(string rel)
        {
            // The match ignores case and also checks the last segment, so "editor" or "EDITOR"
            // anywhere in the path counts.
            foreach (var seg in rel.Replace('\\', '/').Split('/'))
                if (string.Equals(seg, "Editor", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // parent directory (folder) of a zip path; "" when the file sits at the package root.
        private static string ParentDir(string rel)
        {
            // Backslashes are normalised first, so "Tools\\X.cs" and "Tools/X.cs" both give
            // "Tools".
            rel = rel.Replace('\\', '/');
            int i = rel.LastIndexOf('/');
            return i >= 0 ? rel.Substring(0, i) : "";
        }

        // outermost Editor folder's path (all segments through the first "Editor" segment), or
        // null if the path has no "Editor" segment before its last segment.
        private static string EditorFolderRoot(string rel)
        {
            // Scanning stops before the last segment, so "Tools/Editor/Sub/X.cs" gives
            // "Tools/Editor", "Editor/X.cs" gives "Editor", and a file itself named "Editor" gives
            // null.
            var parts = rel.Replace('\\', '/').Split('/');
            for (int i = 0; i < parts.Length - 1; i++)
                if (string.Equals(parts[i], "Editor", StringComparison.OrdinalIgnoreCase))
                    return string.Join("/", parts.Take(i + 1));
            return null;
        }

        // dir == "" means the package root, so every path is under it.
        private static bool PathUnder(string rel, string dir)
        {
            // The empty dir case comes first, because "" + "/" would match only paths that start
            // with a slash.
            rel = rel.Replace('\\', '/');
            if (string.IsNullOrEmpty(dir)) return true;
            // Requiring the trailing slash keeps dir "Tools" from covering "ToolsExtra/a.cs"; the
            // comparison ignores case.
            return rel.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase);
        }

        // re-encode text files (.cs/.asmdef) WITHOUT dropping their UTF-8 BOM or
        // UTF-16 byte-order mark; plain GetString/GetBytes would otherwise strip it.
        private static byte[] RewriteTextPreservingEncoding(byte[] data, Func<string, string> transform)
        {
            // Only these three marks are recognised; text without a mark is decoded as UTF-8.
            bool utf8Bom = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF;
            bool utf16LeBom = data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE;
            bool utf16BeBom = data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF;
            Encoding enc = utf16LeBom ? Encoding.Unicode
                         : utf16BeBom ? Encoding.BigEndianUnicode
                         : new UTF8Encoding(false);
            // The mark is skipped before decoding so the transform never sees it as a character.
            int skip = utf8Bom ? 3 : (utf16LeBom || utf16BeBom) ? 2 : 0;
            string text = enc.GetString(data, skip, data.Length - skip);
            string transformed = transform(text);
            // An unchanged text returns the input array itself, so files that need no rewriting
            // are written back byte for byte.
            if (string.Equals(transformed, text, StringComparison.Ordinal))
                return data; // nothing changed: keep the original bytes exactly
            // GetBytes emits no byte-order mark, which is why the preamble is rebuilt by hand
            // below.
            byte[] body = enc.GetBytes(transformed);
            byte[] preamble = utf8Bom ? new byte[] { 0xEF, 0xBB, 0xBF }
                            : utf16LeBom ? new byte[] { 0xFF, 0xFE }
                            : utf16BeBom ? new byte[] { 0xFE, 0xFF }
                            : new byte[0];
            // Files without a mark come back as the encoded body alone.
            if (preamble.Length == 0) return body;
            byte[] result = new byte[preamble.Length + body.Length];
            Buffer.BlockCopy(preamble, 0, result, 0, preamble.Length);
            Buffer.BlockCopy(body, 0, result, preamble.Length, body.Length);
            return result;
        }

        // replaces whole dotted-name tokens, longest key first, so a key is not matched
        // inside a longer identifier.
        private static string ReplaceTokens(string source, IEnumerable<KeyValuePair<string, string>> map)
        {
            // Empty keys are skipped. Longest first means that with keys "Foo" and "Foo.Bar", the
            // text "Foo.Bar.Baz" is rewritten by the "Foo.Bar" entry rather than getting "Foo"
            // replaced inside it.
            foreach (var kv in map.Where(kv => !string.IsNullOrEmpty(kv.Key)).OrderByDescending(kv => kv.Key.Length))
            {
                // The key may not follow a word character or a dot and may not be followed by a
                // word character, so "Foo" is left alone in "MyFoo" and "X.Foo" but replaced at
                // the start of "Foo.Bar".
                string pattern = @"(?<![\w.])" + Regex.Escape(kv.Key) + @"(?![\w])";
                source = Regex.Replace(source, pattern, kv.Value);
            }
            return source;
        }

        /// <summary>
        /// The package's own source namespace and each dependency's namespace are replaced in one
        /// longest-first pass, so a dependency whose namespace starts with the package's keeps its
        /// own mapping.
        /// </summary>
        public static string RebaseNamespaces(string source, string fromNs, string toNs,
            Dictionary<string, string> depMap)
        {
            // The package's own fromNs entry goes in first; depMap entries follow in the
            // dictionary's enumeration order.
            var replacements = new List<KeyValuePair<string, string>>();
            replacements.Add(new KeyValuePair<string, string>(fromNs, toNs));
            replacements.AddRange(depMap);
            return ReplaceTokens(source, replacements);
        }

        /// <summary>
        /// Namespaces go first, then the assembly-name map, which also holds "GUID:&lt;guid&gt;"
        /// keys for merged package asmdefs.
        /// </summary>
        private static string RebaseSerializedAsset(string text, string fromNs, string toNs,
            Dictionary<string, string> nsMap, Dictionary<string, string> asmNameRemap)
        {
            text = RebaseNamespaces(text, fromNs, toNs, nsMap);
            return ReplaceTokens(text, asmNameRemap);
        }

        /// <summary>
        /// Path.GetExtension includes the dot, and the set ignores case, so ".CS" counts as ".cs".
        /// </summary>
        private static bool IsTextAsset(string path)
        {
            return TextAssetExts.Contains(Path.GetExtension(path));
        }

        /// <summary>
        /// Only these files get namespace and assembly-name rewriting in a world install, and
        /// FolderReferencesNamespace scans them.
        /// </summary>
        internal static bool IsSerializedAsset(string path)
        {
            return SerializedAssetExts.Contains(Path.GetExtension(path));
        }

        // a fresh GUID for every package .meta whose GUID exists in this project outside dest.
        private static Dictionary<string, string> BuildGuidRemap(BelnezaManifest manifest,
            Dictionary<string, byte[]> fileData, string dest)
        {
            // For example, a package .meta with GUID G, where G already belongs to
            // "Assets/Other/X.png", gets a fresh dashless GUID. G is kept when no asset owns it or
            // when its owner lies inside dest.
            var remap = new Dictionary<string, string>();
            foreach (var f in manifest.files)
            {
                if (!f.path.EndsWith(".meta")) continue;
                // Install's read loop stores every manifest path in fileData, so this lookup finds
                // an entry for each listed file.
                string text = Encoding.UTF8.GetString(fileData[f.path]);
                var m = MetaGuidRe.Match(text);
                if (!m.Success) continue;
                string oldGuid = m.Groups[1].Value;
                string owner = AssetDatabase.GUIDToAssetPath(oldGuid);
                if (!remap.ContainsKey(oldGuid)
                    && !string.IsNullOrEmpty(owner) && !owner.StartsWith(dest + "/", StringComparison.OrdinalIgnoreCase))
                {
                    remap[oldGuid] = Guid.NewGuid().ToString("N");
                }
            }
            return remap;
        }

        // crude regex reader for a JSON string field; enough for asmdef files.
        internal static string ReadJsonString(string json, string field)
        {
            // Returns the first quoted value that follows "field": anywhere in the text, or null
            // when the field is absent or its value is not a string.
            var m = Regex.Match(json, "\"" + Regex.Escape(field) + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        // renames the asmdef and its root namespace, then rewrites quoted references to
        // package assemblies and dependencies.
        private static string PatchAsmdef(string json, string bakedName, string bakedRootNs,
            Dictionary<string, string> asmdefNameRemap,
            Dictionary<string, string> depMap)
        {
            // Every "name": "..." string pair in the text gets bakedName; rootNamespace is only
            // replaced when the field exists and is never added here.
            json = Regex.Replace(json, "\"name\"\\s*:\\s*\"[^\"]*\"", "\"name\": \"" + bakedName + "\"");
            if (Regex.IsMatch(json, "\"rootNamespace\"\\s*:"))
                json = Regex.Replace(json, "\"rootNamespace\"\\s*:\\s*\"[^\"]*\"",
                    "\"rootNamespace\": \"" + bakedRootNs + "\"");
            // Only whole quoted strings are replaced, longest key first, so "Foo" does not touch
            // "Foo.Editor"; keys include "GUID:<guid>" forms that point at the world assembly.
            foreach (var kv in asmdefNameRemap.OrderByDescending(k => k.Key.Length))
                json = json.Replace("\"" + kv.Key + "\"", "\"" + kv.Value + "\"");
            // Quoted values equal to a dependency's source namespace become that dependency's
            // baked namespace.
            foreach (var kv in depMap)
                json = json.Replace("\"" + kv.Key + "\"", "\"" + kv.Value + "\"");
            // Runs last, so references already renamed to existing assemblies survive and only
            // unresolved GUIDs are removed.
            return DropDanglingGuidReferences(json);
        }

        // drops "GUID:" references that resolve to no asset in this project, so the
        // assembly does not fail on a reference that cannot be found.
        private static string DropDanglingGuidReferences(string json)
        {
            // Only the first references array is read, up to its first closing bracket; groups 1
            // and 3 keep the original brackets for the rebuild.
            var refsM = Regex.Match(json, "(\"references\"\\s*:\\s*\\[)([^\\]]*)(\\])");
            if (!refsM.Success) return json;
            var kept = new List<string>();
            bool dropped = false;
            foreach (Match v in Regex.Matches(refsM.Groups[2].Value, "\"([^\"]+)\""))
            {
                string r = v.Groups[1].Value;
                // The GUID: prefix matches in any case; plain name references stay even when
                // nothing in the project has that name.
                if (r.StartsWith("GUID:", StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrEmpty(AssetDatabase.GUIDToAssetPath(r.Substring(5))))
                {
                    dropped = true;
                    continue;
                }
                kept.Add(r);
            }
            // With nothing dropped the original text is returned, so its formatting stays as it
            // was.
            if (!dropped) return json;
            // All entries dropped gives an empty array; otherwise the kept entries are written one
            // per line with eight-space indent.
            string array = kept.Count == 0
                ? refsM.Groups[1].Value + refsM.Groups[3].Value
                : refsM.Groups[1].Value + "\n        \""
                    + string.Join("\",\n        \"", kept) + "\"\n    " + refsM.Groups[3].Value;
            return json.Substring(0, refsM.Index) + array
                + json.Substring(refsM.Index + refsM.Length);
        }

        /// <summary>
        /// "alice.tool" passes, while "Alice.tool", "tool" with no dot and "a..b" fail; the id must
        /// be at most 128 characters.
        /// </summary>
        public static bool IsSafePackageId(string id)
        {
            return !string.IsNullOrEmpty(id) && id.Length <= 128 && PackageIdRe.IsMatch(id)
                && !id.Contains("..") && id.IndexOf('/') < 0 && id.IndexOf('\\') < 0;
        }

        // reserved Windows device names, also when followed by an extension.
        private static readonly Regex ReservedNameRe = new Regex(@"^(CON|PRN|AUX|NUL|COM[0-9\u00B2\u00B3\u00B9]|LPT[0-9\u00B2\u00B3\u00B9])(\..*)?$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Rejects empty paths, paths over 255 characters, control characters and DEL, any colon
        /// (drive letters and stream names), a leading slash, empty, "." or ".." segments such as
        /// in "a//b" or "a/", and device names such as "con.txt" or "COM1".
        /// </summary>
        public static bool IsSafeRelPath(string p)
        {
            if (string.IsNullOrEmpty(p) || p.Length > 255) return false;
            foreach (var ch in p) if (ch < ' ' || ch == 127) return false;
            if (p.IndexOf(':') >= 0) return false;
            string q = p.Replace('\\', '/');
            if (q.StartsWith("/")) return false;
            foreach (var seg in q.Split('/'))
            {
                if (seg.Length == 0 || seg == "." || seg == "..") return false;
                if (ReservedNameRe.IsMatch(seg)) return false;
            }
            return true;
        }

        /// <summary>
        /// Resolves rel against destFolder and throws unless the result stays inside it, so writes
        /// stay in the package folder even for paths that passed IsSafeRelPath.
        /// </summary>
        private static string ContainedPath(string destFolder, string rel)
        {
            // Trimming and then adding one slash keeps folder "dest" from admitting "dest2/x"; the
            // prefix test is ordinal and case-sensitive.
            string full = Path.GetFullPath(destFolder).Replace('\\', '/').TrimEnd('/') + "/";
            string candidate = Path.GetFullPath(Path.Combine(destFolder, rel)).Replace('\\', '/');
            if (!candidate.StartsWith(full, StringComparison.Ordinal))
                throw new Exception("package tried to write outside its folder: " + rel);
            return candidate;
        }

        /// <summary>
        /// Every read and check runs before the first disk write, so a refused package leaves the
        /// project untouched. replaceExisting switches from "must not exist" to "replace and keep
        /// GUIDs".
        /// </summary>
        public static InstalledPackage Install(byte[] archiveBytes, WorldInfo world, bool replaceExisting = false, string categoryOverride = null)
        {
            BelnezaManifest manifest;
            var fileData = new Dictionary<string, byte[]>();
            // The archive and all its files are held in memory; fileData maps each manifest path
            // to its bytes.
            using (var ms = new MemoryStream(archiveBytes))
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                // The manifest sits at the archive root and payload files sit under "files/".
                var mEntry = zip.GetEntry("manifest.json")
                    ?? throw new Exception("manifest.json missing from archive");
                using (var r = new StreamReader(mEntry.Open(), Encoding.UTF8))
                    manifest = JsonUtility.FromJson<BelnezaManifest>(r.ReadToEnd());
                // Checks run cheapest first: id, namespace, file count, path safety, case clashes,
                // .meta pairing, then sizes while reading.
                if (manifest == null || !IsSafePackageId(manifest.id))
                    throw new Exception("package has an invalid id");
                if (string.IsNullOrEmpty(manifest.sourceNamespace) || !NamespaceRe.IsMatch(manifest.sourceNamespace))
                    throw new Exception("package has an invalid source namespace");
                // Between 1 and 5000 listed files are accepted.
                if (manifest.files == null || manifest.files.Count == 0 || manifest.files.Count > 5000)
                    throw new Exception("package has an invalid file list");
                foreach (var f in manifest.files)
                    if (!IsSafeRelPath(f.path)) throw new Exception("package contains an unsafe file path: " + f.path);
                // Exact duplicates also fail here, since HashSet.Add returns false for any path
                // already seen, ignoring case.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in manifest.files)
                    if (!seen.Add(f.path))
                        throw new Exception("package has files whose paths differ only in case (" + f.path +
                            "); this is unsafe on case-insensitive filesystems. Nothing was installed.");
                // Pairing is ordinal: "Tex.png" needs "Tex.png.meta" listed, while .meta files
                // need no partner of their own.
                var manifestPaths = new HashSet<string>(manifest.files.Select(ff => ff.path), StringComparer.Ordinal);
                foreach (var f in manifest.files)
                    if (!f.path.EndsWith(".meta") && !manifestPaths.Contains(f.path + ".meta"))
                        throw new Exception("package is missing the .meta (GUID) for " + f.path +
                            "; refusing to install so its references cannot silently break.");
                // One budget for the whole archive: after a 1 GiB file, only 0.5 GiB is left for
                // the rest by default.
                long budget = MaxUncompressedBytes;
                foreach (var f in manifest.files)
                {
                    // Backslashes in manifest paths are turned into slashes for the entry lookup,
                    // while fileData keeps the manifest spelling as its key.
                    var fEntry = zip.GetEntry("files/" + f.path.Replace('\\', '/'))
                        ?? throw new Exception("declared file missing in archive: " + f.path);
                    // The reported length only allows an early refusal; the byte count during
                    // streaming below is what enforces the budget.
                    if (fEntry.Length > budget) throw TooLarge();
                    using (var fs = fEntry.Open())
                    using (var buf = new MemoryStream())
                    {
                        // Reading in 64 KiB chunks stops within one chunk of the budget, so an
                        // entry cannot inflate far past the limit before the throw.
                        var chunk = new byte[65536];
                        int n;
                        while ((n = fs.Read(chunk, 0, chunk.Length)) > 0)
                        {
                            budget -= n;
                            if (budget < 0) throw TooLarge();
                            buf.Write(chunk, 0, n);
                        }
                        fileData[f.path] = buf.ToArray();
                    }
                }
            }
            // Every listed file, .meta included, is hashed and compared with its manifest value
            // ignoring case before anything is written.
            using (var sha = SHA256.Create())
            {
                foreach (var f in manifest.files)
                    if (!string.Equals(BelnezaPackageBuilder.Hex(sha.ComputeHash(fileData[f.path])),
                        f.sha256, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("sha mismatch for " + f.path);
            }
            // A non-empty categoryOverride replaces the manifest's category for deciding world
            // versus standalone.
            string effectiveCategory = !string.IsNullOrEmpty(categoryOverride) ? categoryOverride : manifest.category;
            bool needsWorld = CategoryNeedsWorld(effectiveCategory);
            // on replace, stay in whichever lock already records the package
            if (replaceExisting)
            {
                // If both locks record the package, the world lock wins; if neither does, the
                // category decides as for a fresh install.
                bool inWorld = world != null && ReadLockAt(LockPathFor(world)).packages.Any(p => p.id == manifest.id);
                bool inStandalone = ReadLockAt(StandaloneLockPath).packages.Any(p => p.id == manifest.id);
                if (inWorld) needsWorld = true;
                else if (inStandalone) needsWorld = false;
            }
            if (needsWorld)
            {
                // These three checks apply only to world installs, so a standalone install works
                // with no world at all.
                if (world == null)
                    throw new Exception("This is a world package, but no world was detected in this project. " +
                        "Open your world project, or drag your world's .asmdef into the World slot in the store window.");
                if (!WorldRootValid(world))
                    throw new Exception("Your world asmdef's Root Namespace is '" +
                        (string.IsNullOrEmpty(world.rootNamespace) ? "(empty)" : world.rootNamespace) +
                        "', but Dorranix requires it to start with '" + WorldNamespacePrefix + "'. Set the Root Namespace on that asmdef to '" +
                        SuggestWorldRoot(world) + "' (select the .asmdef, Inspector > Root Namespace), then reinstall - or use the 'Fix world namespace' button in the store window to do it for you.");
                if (string.IsNullOrEmpty(world.folder) || !Directory.Exists(world.folder))
                    throw new Exception("World folder not found: '" + world.folder + "'.");
            }
            // World installs go under InstallRootFor(world); all others share StandaloneRoot and
            // its single lock.
            string effectiveRoot = needsWorld ? InstallRootFor(world) : StandaloneRoot;
            string effectiveLockPath = needsWorld ? LockPathFor(world) : StandaloneLockPath;
            // The lock is read once here and changed in memory; it is written only after every
            // file is on disk.
            var lck = ReadLockAt(effectiveLockPath);
            var existing = lck.packages.FirstOrDefault(p => p.id == manifest.id);
            // With world folder "Assets/Foo" and id "alice.tool", dest is
            // "Assets/Foo/BelnezaPackages/alice.tool".
            string dest = effectiveRoot + "/" + manifest.id;
            // a read-only lock would only fail after the files were written, so refuse up front
            if (File.Exists(effectiveLockPath) &&
                (File.GetAttributes(effectiveLockPath) & FileAttributes.ReadOnly) != 0)
                throw new Exception("Cannot record the install: " + effectiveLockPath +
                    " is read-only (locked by version control?). Unlock it and retry. " +
                    "Nothing was installed.");
            // on replace, the GUIDs of the previous install's .meta files are kept so references to them still resolve
            var preservedGuids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys are paths relative to dest without ".meta": "dest/Scripts/A.cs.meta" gives
            // "Scripts/A.cs", matched to the new manifest without regard to case.
            if (replaceExisting)
            {
                if (Directory.Exists(dest))
                {
                    foreach (var metaFile in Directory.GetFiles(dest, "*.meta", SearchOption.AllDirectories))
                    {
                        var g = MetaGuidRe.Match(File.ReadAllText(metaFile));
                        if (!g.Success) continue;
                        // GetFiles returns paths that begin with dest as passed, so cutting
                        // dest.Length + 1 characters leaves the path inside the package folder.
                        string rel = metaFile.Replace('\\', '/').Substring(dest.Length + 1);
                        rel = rel.Substring(0, rel.Length - ".meta".Length);
                        preservedGuids[rel] = g.Groups[1].Value;
                    }
                    // The old folder stays until every check has passed, and BuildGuidRemap
                    // does not count its GUIDs as collisions. The preserved-GUID pass then maps
                    // the new .meta GUIDs back onto them.
                }
                // The old record leaves the in-memory lock only; the new record is added after the
                // files are written.
                if (existing != null) lck.packages.Remove(existing);
            }
            else
            {
                // A fresh install refuses both a recorded id and a stray folder on disk.
                if (existing != null)
                    throw new Exception(manifest.id + " is already installed (use Update to change versions).");
                if (Directory.Exists(dest))
                    throw new Exception(dest + " already exists on disk. Remove it first.");
            }
            // Only standalone packages keep their assembly names, so only they can clash with
            // assemblies already in the project.
            if (!needsWorld)
            {
                // before any disk write: no assembly outside this package's folder may already
                // own one of the package's assembly names.
                foreach (var f in manifest.files)
                {
                    if (!f.path.EndsWith(".asmdef")) continue;
                    // The asmdef's first "name" value is its assembly name; asmdefs without one
                    // are skipped.
                    string asmName = ReadJsonString(Encoding.UTF8.GetString(fileData[f.path]), "name");
                    if (string.IsNullOrEmpty(asmName)) continue;
                    // An owner inside dest is the package's own earlier copy and is allowed; any
                    // other owner refuses the install.
                    string otherOwner = CompilationPipeline.GetAssemblyDefinitionFilePathFromAssemblyName(asmName);
                    if (!string.IsNullOrEmpty(otherOwner) &&
                        !otherOwner.Replace('\\', '/').StartsWith(dest + "/", StringComparison.OrdinalIgnoreCase))
                        throw new Exception("This package contains assembly '" + asmName +
                            "', which already exists in your project at " + otherOwner +
                            " (you likely have this package's source, or it is already installed elsewhere). Remove one copy first; nothing was installed.");
                }
            }
            // A standalone install keeps the source namespace, and later namespace rewriting only
            // runs for world installs.
            string baked = needsWorld ? BakedNamespaceFor(world.rootNamespace, manifest.id) : manifest.sourceNamespace;
            // The old folder still exists at this point, and its GUIDs lie inside dest, so they
            // are not counted as collisions.
            var guidRemap = BuildGuidRemap(manifest, fileData, dest);
            if (guidRemap.Count > 0)
                Debug.LogWarning("[BelneFen] Remapped " + guidRemap.Count +
                    " colliding GUID(s) while installing " + manifest.id + ".");
            // map the package's .meta GUIDs back onto the ones the previous install used
            if (preservedGuids.Count > 0)
            {
                // For example, a new "Scripts/A.cs.meta" with GUID X, where the old install used Y
                // for that path, gets guidRemap[X] = Y, which also overrides any fresh GUID
                // BuildGuidRemap chose for X.
                foreach (var f in manifest.files)
                {
                    if (!f.path.EndsWith(".meta")) continue;
                    string baseFile = f.path.Substring(0, f.path.Length - ".meta".Length);
                    if (!preservedGuids.TryGetValue(baseFile, out string keep)) continue;
                    var m = MetaGuidRe.Match(Encoding.UTF8.GetString(fileData[f.path]));
                    if (!m.Success) continue;
                    string oldGuid = m.Groups[1].Value;
                    if (!string.Equals(oldGuid, keep, StringComparison.OrdinalIgnoreCase))
                        guidRemap[oldGuid] = keep;
                }
            }
            // These maps are filled only for world installs; a standalone install writes files
            // with only GUIDs rewritten.
            var depMap = new Dictionary<string, string>();
            var asmdefTargets = new Dictionary<string, string[]>(); // path -> [bakedName, bakedRootNs]
            var asmdefNameRemap = new Dictionary<string, string>(); // original asm name -> world asmdef name (for GUID + name references)
            var csNsMap = new Dictionary<string, string>(); // original .cs namespace -> unique baked namespace
            var mergedFiles = new HashSet<string>();
            var editorFiles = new Dictionary<string, byte[]>();
            // Reset on every call, so after a standalone install the list is empty rather than
            // left over from an earlier world install.
            LastStrippedAsmdefRefs = new List<SuggestedRef>();
            if (needsWorld)
            {
                // Dependencies must be recorded in the same world lock; the version is only used
                // in the message.
                foreach (var dep in manifest.dependencies ?? new List<ManifestDependency>())
                {
                    var inst = lck.packages.FirstOrDefault(p => p.id == dep.id);
                    if (inst == null) throw new Exception("Dependency not installed: " + dep.id + " " +
                        dep.version + " (install it first; auto-resolution comes later).");
                    // Maps each dependency's source namespace to the baked namespace it was
                    // installed under in this world.
                    depMap[inst.sourceNamespace] = inst.bakedNamespace;
                }
                // names and .meta GUIDs of the package's own asmdefs; references to these are
                // never suggested as world references.
                {
                    // The world's assembly name is the target for every merged package asmdef and
                    // is excluded from the suggestions.
                    var worldAsmdef = WorldAsmdefPath(world);
                    string worldAsmName = worldAsmdef != null ? ReadJsonString(File.ReadAllText(worldAsmdef), "name") : null;
                    // Holds both assembly names and lowercase .meta GUIDs, compared ignoring case,
                    // so references between the package's own asmdefs are never suggested.
                    var pkgAsmdefNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var f in manifest.files)
                    {
                        if (!f.path.EndsWith(".asmdef")) continue;
                        string name = ReadJsonString(Encoding.UTF8.GetString(fileData[f.path]), "name");
                        if (!string.IsNullOrEmpty(name)) pkgAsmdefNames.Add(name);
                        if (fileData.TryGetValue(f.path + ".meta", out byte[] metaBytes))
                        {
                            var gm = MetaGuidRe.Match(Encoding.UTF8.GetString(metaBytes));
                            if (gm.Success) pkgAsmdefNames.Add(gm.Groups[1].Value.ToLowerInvariant());
                        }
                    }
                    // editor-only package asmdefs keep an assembly of their own under a unique baked name.
                    string pkgIdToken = "BelnezaPkgEditor." + manifest.id.Replace('.', '_');
                    var asmdefEditorNs = new Dictionary<string, string>(); // package asmdef rootNamespace -> baked namespace
                    var usedEditorAsmNames = new HashSet<string>();
                    foreach (var f in manifest.files)
                    {
                        if (!f.path.EndsWith(".asmdef")) continue;
                        string json = Encoding.UTF8.GetString(fileData[f.path]);
                        string pkgAsmName = ReadJsonString(json, "name");
                        string pkgRootNs = ReadJsonString(json, "rootNamespace");
                        // Editor-only asmdefs are written under a new name; all others are merged
                        // into the world assembly below.
                        if (IsEditorOnlyAsmdef(json))
                        {
                            // With sourceNamespace "Alice.Tool" and rootNamespace
                            // "Alice.Tool.Editor", targetNs is "Editor" and bakedName is
                            // "BelnezaPkgEditor.alice_tool.Editor"; a root equal to or outside the
                            // source namespace gives the bare stem.
                            string targetNs = !string.IsNullOrEmpty(pkgRootNs) && pkgRootNs.StartsWith(manifest.sourceNamespace + ".")
                                ? pkgRootNs.Substring(manifest.sourceNamespace.Length + 1) : null;
                            string bakedName = targetNs != null ? pkgIdToken + "." + targetNs : pkgIdToken;
                            string distinctBakedName = bakedName;
                            // The namespace map uses bakedName, not the made-unique assembly name,
                            // so .cs files in that root namespace get bakedName as their
                            // namespace.
                            if (!string.IsNullOrEmpty(pkgRootNs))
                                asmdefEditorNs[pkgRootNs] = bakedName;
                            // A second asmdef with the same baked name takes the last dotted part
                            // of its own assembly name, such as "Gizmos" from "Alice.Tool.Gizmos",
                            // or "Asm" plus the number of names used so far.
                            if (usedEditorAsmNames.Contains(distinctBakedName))
                            {
                                string suffix = (!string.IsNullOrEmpty(pkgAsmName) && pkgAsmName.Contains("."))
                                    ? pkgAsmName.Substring(pkgAsmName.LastIndexOf('.') + 1)
                                    : "Asm" + usedEditorAsmNames.Count;
                                distinctBakedName = pkgIdToken + "." + suffix;
                            }
                            usedEditorAsmNames.Add(distinctBakedName);
                            // Index 0 is the assembly name and index 1 the root namespace, as
                            // PatchAsmdef reads them later.
                            asmdefTargets[f.path] = new[] { distinctBakedName, bakedName };
                            if (!string.IsNullOrEmpty(pkgAsmName))
                                asmdefNameRemap[pkgAsmName] = distinctBakedName;
                            continue;
                        }
                        // Merging needs the world's assembly name, so a missing world asmdef
                        // refuses the install.
                        if (string.IsNullOrEmpty(worldAsmName))
                            throw new Exception("This package ships its own assembly ('" + (pkgAsmName ?? f.path) +
                                "') but your world's .asmdef could not be found, so its scripts cannot be merged into the world assembly. Nothing was installed.");
                        // Merging drops the package asmdef's own settings, so requirements the
                        // world asmdef cannot carry refuse the install.
                        string blocker = AsmdefStripBlocker(json);
                        if (blocker != null)
                            throw new Exception("This package's assembly '" + (pkgAsmName ?? f.path) +
                                "' cannot be installed into a world because " + blocker +
                                ". Ask the author to ship it as an editor-only assembly or without that requirement. Nothing was installed.");
                        // Only the asmdef and its .meta are skipped at write time; the scripts
                        // beside them are still written under the world folder.
                        mergedFiles.Add(f.path);
                        mergedFiles.Add(f.path + ".meta");
                        // References to the package assembly by name now point at the world
                        // assembly.
                        if (!string.IsNullOrEmpty(pkgAsmName)) asmdefNameRemap[pkgAsmName] = worldAsmName;
                        // the merged asmdef's own .meta is not written, so "GUID:<packageAsmdefGuid>" references point at the world assembly instead
                        if (fileData.TryGetValue(f.path + ".meta", out byte[] asmdefMetaBytes))
                        {
                            var gm = MetaGuidRe.Match(Encoding.UTF8.GetString(asmdefMetaBytes));
                            if (gm.Success)
                            {
                                string pkgAsmdefGuid = gm.Groups[1].Value;
                                // Both the original and the remapped GUID get an entry, because
                                // GUID rewriting runs on text before PatchAsmdef and
                                // RebaseSerializedAsset see it.
                                asmdefNameRemap["GUID:" + pkgAsmdefGuid] = worldAsmName;
                                if (guidRemap.TryGetValue(pkgAsmdefGuid, out string remapped))
                                    asmdefNameRemap["GUID:" + remapped] = worldAsmName;
                            }
                        }
                        // References the merged asmdef had are gathered as suggestions, since the
                        // world asmdef must carry them for the merged scripts to compile.
                        var refsBlock = Regex.Match(json, "\"references\"\\s*:\\s*\\[([^\\]]*)\\]");
                        if (refsBlock.Success)
                        {
                            foreach (Match rm in Regex.Matches(refsBlock.Groups[1].Value, "\"([^\"]+)\""))
                            {
                                string r = rm.Groups[1].Value;
                                string guid = null, nm = null;
                                // A GUID reference is named after its asset's file name, and a
                                // name reference gets the GUID of the asmdef that defines it.
                                if (r.StartsWith("GUID:", StringComparison.OrdinalIgnoreCase))
                                {
                                    guid = r.Substring(5).ToLowerInvariant();
                                    string rpath = AssetDatabase.GUIDToAssetPath(guid);
                                    if (!string.IsNullOrEmpty(rpath)) nm = Path.GetFileNameWithoutExtension(rpath);
                                }
                                else
                                {
                                    nm = r;
                                    string rpath = CompilationPipeline.GetAssemblyDefinitionFilePathFromAssemblyName(r);
                                    if (!string.IsNullOrEmpty(rpath))
                                        guid = AssetDatabase.AssetPathToGUID(rpath);
                                }
                                // Only references that resolved to both a name and a GUID, that
                                // point outside the package and that are not the world assembly
                                // itself are suggested.
                                if (!string.IsNullOrEmpty(nm) && !string.IsNullOrEmpty(guid)
                                    && !pkgAsmdefNames.Contains(nm) && !pkgAsmdefNames.Contains(guid)
                                    && !string.Equals(nm, worldAsmName, StringComparison.OrdinalIgnoreCase))
                                    LastStrippedAsmdefRefs.Add(new SuggestedRef { name = nm, guid = guid });
                            }
                        }
                    }
                    // .cs namespaces are rebased through the dependencies' and the editor asmdefs' baked namespaces.
                    foreach (var kv in depMap) csNsMap[kv.Key] = kv.Value;
                    // An editor asmdef's root namespace overrides a dependency entry with the same
                    // key.
                    foreach (var kv in asmdefEditorNs) csNsMap[kv.Key] = kv.Value;
                    // Holds only the folders of editor-only asmdefs; one at the package root gives
                    // "", which covers every path, so no script is checked below.
                    var ownAsmdefDirs = asmdefTargets.Keys.Select(ParentDir).ToList();
                    // The GUID lets generated editor asmdefs reference the world assembly.
                    string worldAsmdefGuid = worldAsmdef != null ? AssetDatabase.AssetPathToGUID(worldAsmdef.Replace('\\', '/')) : null;
                    // package .cs that uses editor APIs and is not covered by an editor asmdef of
                    // the package: inside an Editor folder it gets an editor asmdef of its own,
                    // anywhere else the install is refused.
                    var editorDirs = new HashSet<string>();
                    var strayEditorScripts = new List<string>();
                    foreach (var f in manifest.files)
                    {
                        // Scripts already covered by an editor asmdef of the package compile as
                        // editor code and need no check.
                        if (!f.path.EndsWith(".cs") || mergedFiles.Contains(f.path)
                            || ownAsmdefDirs.Any(d => PathUnder(f.path, d))) continue;
                        // The test runs on raw text, so a UnityEditor mention in a comment or
                        // string also counts.
                        if (!CsUsesEditorApi(Encoding.UTF8.GetString(fileData[f.path]))) continue;
                        // All scripts under one outermost Editor folder share one generated
                        // asmdef.
                        string editorRoot = EditorFolderRoot(f.path);
                        if (editorRoot != null) editorDirs.Add(editorRoot);
                        else strayEditorScripts.Add(f.path);
                    }
                    // At most ten paths are listed in the message.
                    if (strayEditorScripts.Count > 0)
                        throw new Exception("This package has editor-only scripts that are not inside an 'Editor' folder or an editor asmdef, so they would compile into your world's runtime assembly and break its upload:\n  " +
                            string.Join("\n  ", strayEditorScripts.Take(10)) +
                            "\nAsk the author to move them into an Editor folder or ship an editor asmdef. Nothing was installed.");
                    foreach (var editorDir in editorDirs)
                    {
                        // With editorDir "Tools/Editor" and id "a.b", this gives
                        // "BelnezaPkgEditor.a_b_Tools_Editor", written as
                        // "Tools/Editor/BelnezaPkgEditor.a_b_Tools_Editor.asmdef".
                        string idToken = (editorDir.Length == 0 ? "root" : editorDir.Replace('/', '_')).Replace(" ", "_");
                        string editorAsmName = pkgIdToken + "_" + idToken;
                        // Without a world asmdef GUID the references array is left empty.
                        string parentRef = string.IsNullOrEmpty(worldAsmdefGuid) ? ""
                            : "\n        \"GUID:" + worldAsmdefGuid + "\"\n    ";
                        // The generated asmdef targets only the Editor platform and is
                        // auto-referenced.
                        string asmdefJson = "{\n    \"name\": \"" + editorAsmName + "\",\n    \"references\": [" + parentRef +
                            "],\n    \"includePlatforms\": [\n        \"Editor\"\n    ],\n    \"autoReferenced\": true\n}\n";
                        string outPath = (editorDir.Length == 0 ? "" : editorDir + "/") + editorAsmName + ".asmdef";
                        editorFiles[outPath] = Encoding.UTF8.GetBytes(asmdefJson);
                        // Each generated asmdef gets its own fresh GUID, since it has no earlier
                        // install to keep one from.
                        editorFiles[outPath + ".meta"] = Encoding.UTF8.GetBytes("fileFormatVersion: 2\nguid: " + Guid.NewGuid().ToString("N") + "\nAssemblyDefinitionImporter:\n  externalObjects: {}\n  userData: \n  assetBundleName: \n  assetBundleVariant: \n");
                    }
                }
            }
            // Write phase: any exception from here deletes dest and is rethrown; the lock file is
            // written last, so a failure before it leaves that file untouched.
            try
            {
                // The old folder goes only now, after every check has passed, so a refused update
                // keeps the previous install.
                if (replaceExisting && Directory.Exists(dest)) AssetDatabase.DeleteAsset(dest);
                foreach (var f in manifest.files)
                {
                    // Merged asmdefs and their .meta files are the only entries in mergedFiles.
                    if (mergedFiles.Contains(f.path)) continue; // content belongs in the world assembly
                    // Throws for a path that would land outside dest, which triggers the rollback
                    // below.
                    string outPath = ContainedPath(dest, f.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                    byte[] outBytes = fileData[f.path];
                    // Only text assets are rewritten; binary files are written exactly as they
                    // were read.
                    if (IsTextAsset(f.path))
                    {
                        string outRel = f.path;
                        outBytes = RewriteTextPreservingEncoding(fileData[f.path], text =>
                        {
                            // GUID replacement is a plain substring replace over every text asset,
                            // standalone installs and .meta files included.
                            foreach (var kv in guidRemap) text = text.Replace(kv.Key, kv.Value);
                            if (needsWorld)
                            {
                                // Scripts move from the source namespace to the baked one, and
                                // dependency and editor namespaces follow csNsMap.
                                if (outRel.EndsWith(".cs")) text = RebaseNamespaces(text, manifest.sourceNamespace, baked, csNsMap);
                                else if (outRel.EndsWith(".asmdef"))
                                {
                                    // Merged asmdefs were skipped above, so every asmdef written
                                    // in a world install is an editor-only one with an entry here.
                                    string[] target = asmdefTargets[outRel];
                                    text = PatchAsmdef(text, target[0], target[1], asmdefNameRemap, depMap);
                                }
                                else if (IsSerializedAsset(outRel)) text = RebaseSerializedAsset(text, manifest.sourceNamespace, baked, csNsMap, asmdefNameRemap);
                            }
                            return text;
                        });
                    }
                    // Writes with File.WriteAllBytes; the asset database sees the files at the
                    // Refresh after the lock is written.
                    File.WriteAllBytes(outPath, outBytes);
                }
                // Generated editor asmdefs are not in the manifest and so skip hashing and
                // rewriting.
                foreach (var kv in editorFiles)
                {
                    string outPath = ContainedPath(dest, kv.Key);
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                    File.WriteAllBytes(outPath, kv.Value);
                }
                // installedAt is UTC in the form "yyyy-MM-ddTHH:mm:ssZ".
                var rec = new InstalledPackage
                {
                    id = manifest.id,
                    version = manifest.version,
                    bakedNamespace = baked,
                    folder = dest,
                    sourceNamespace = manifest.sourceNamespace,
                    installedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };
                lck.packages.Add(rec);
                // The root folder is created if missing, so the lock can be written beside the
                // package folders.
                Directory.CreateDirectory(effectiveRoot);
                File.WriteAllText(effectiveLockPath, JsonUtility.ToJson(lck, true));
                // Refresh imports the new files and triggers script compilation.
                AssetDatabase.Refresh();
                return rec;
            }
            catch
            {
                // roll back the partial install; the rollback itself is best-effort
                try
                {
                    // DeleteAsset removes the folder through the asset database; a raw delete then
                    // clears anything the asset database did not remove.
                    if (Directory.Exists(dest))
                    {
                        AssetDatabase.DeleteAsset(dest);
                        if (Directory.Exists(dest)) Directory.Delete(dest, true);
                    }
                }
                catch { }
                AssetDatabase.Refresh();
                // Rethrows the original exception so the caller sees why the install failed.
                throw;
            }
        }

        /// <summary>
        /// An update is an install with replaceExisting set, so it keeps the old .meta GUIDs and
        /// the lock the package already sits in.
        /// </summary>
        public static InstalledPackage Update(byte[] archiveBytes, WorldInfo world, string categoryOverride = null)
        {
            return Install(archiveBytes, world, true, categoryOverride);
        }

        // negative if a < b
        public static int CompareVersions(string a, string b)
        {
            // Missing or non-numeric parts count as 0 and null counts as "0": "1.2" vs "1.2.0"
            // gives 0, "1.10" vs "1.9" gives 1, and "2-beta" reads as 0. The result is the
            // difference, not just its sign.
            string[] x = (a ?? "0").Split('.'), y = (b ?? "0").Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int xi = i < x.Length && int.TryParse(x[i], out int p) ? p : 0;
                int yi = i < y.Length && int.TryParse(y[i], out int q) ? q : 0;
                if (xi != yi) return xi - yi;
            }
            return 0;
        }

        /// <summary>
        /// Matches "using UnityEditor;", "using static UnityEditor.X;", "using E = UnityEditor.Y;"
        /// and any qualified "UnityEditor.Name" in the text.
        /// </summary>
        public static bool CsUsesEditorApi(string csText)
        {
            return !string.IsNullOrEmpty(csText) && EditorApiRe.IsMatch(csText);
        }

        /// <summary>
        /// Reads the first array after the field up to its first closing bracket; empty strings are
        /// skipped, and an absent field gives an empty list.
        /// </summary>
        internal static List<string> JsonStringArray(string json, string field)
        {
            var m = Regex.Match(json, "\"" + Regex.Escape(field) + "\"\\s*:\\s*\\[([^\\]]*)\\]");
            var list = new List<string>();
            if (m.Success)
                foreach (Match v in Regex.Matches(m.Groups[1].Value, "\"([^\"]+)\""))
                    list.Add(v.Groups[1].Value);
            return list;
        }

        /// <summary>
        /// The world lock is checked before the standalone one, so a package recorded in both is
        /// removed from the world first.
        /// </summary>
        public static void Uninstall(string packageId, WorldInfo world)
        {
            // a project has the standalone lock or its pinned world's lock: try world, then standalone
            if (world != null && ReadLockAt(LockPathFor(world)).packages.Any(p => p.id == packageId))
            {
                UninstallFrom(packageId, LockPathFor(world));
                return;
            }
            if (ReadLockAt(StandaloneLockPath).packages.Any(p => p.id == packageId))
            {
                UninstallFrom(packageId, StandaloneLockPath);
                return;
            }
            throw new Exception(packageId + " is not installed.");
        }

        /// <summary>
        /// Works within one lock: only packages recorded in the same lock count as users of this
        /// one.
        /// </summary>
        private static void UninstallFrom(string packageId, string lockPath)
        {
            var lck = ReadLockAt(lockPath);
            var rec = lck.packages.FirstOrDefault(p => p.id == packageId)
                ?? throw new Exception(packageId + " is not installed.");
            // other packages whose scripts or serialized assets textually reference this package's baked namespace
            var needed = lck.packages.Where(p => p.id != packageId)
                .Where(p => FolderReferencesNamespace(p.folder, rec.bakedNamespace))
                .Select(p => p.id).ToList();
            if (needed.Count > 0)
                throw new Exception(packageId + " is used by: " + string.Join(", ", needed) +
                    ". Uninstall those first.");
            // a record whose folder is already gone is still removed from the lock
            if (Directory.Exists(rec.folder)) AssetDatabase.DeleteAsset(rec.folder);
            // The removal happens in memory; the lock file is rewritten or deleted below.
            lck.packages.Remove(rec);
            // A lock left empty is deleted rather than written as an empty list.
            if (lck.packages.Count == 0)
            {
                // with nothing left, remove the lock file and its .meta instead of writing an empty list
                if (File.Exists(lockPath)) File.Delete(lockPath);
                if (File.Exists(lockPath + ".meta")) File.Delete(lockPath + ".meta");
                // drop the now-empty root folder
                string lockDir = Path.GetDirectoryName(lockPath).Replace('\\', '/');
                // The folder is deleted only when nothing is left in it on disk, after the lock
                // and its .meta are gone.
                if (Directory.Exists(lockDir) && Directory.GetFileSystemEntries(lockDir).Length == 0)
                {
                    AssetDatabase.DeleteAsset(lockDir);
                }
            }
            else
            {
                // Pretty-printed so the lock stays readable.
                File.WriteAllText(lockPath, JsonUtility.ToJson(lck, true));
            }
            // Refresh lets the asset database pick up the deleted folders and recompile.
            AssetDatabase.Refresh();
        }

        // true when a .cs file or a text-serialized asset under the folder mentions the namespace.
        private static bool FolderReferencesNamespace(string folder, string ns)
        {
            // A missing folder or empty namespace counts as no reference.
            if (!Directory.Exists(folder) || string.IsNullOrEmpty(ns)) return false;
            foreach (var file in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories))
            {
                string ext = Path.GetExtension(file);
                // Only .cs and serialized assets are scanned; .asmdef, .meta and other text files
                // are not.
                if (ext != ".cs" && !SerializedAssetExts.Contains(ext)) continue;
                // whole dotted name only, so "X.Pkg_a_tool" is not found in "X.Pkg_a_toolkit"
                if (Regex.IsMatch(File.ReadAllText(file), @"(?<![\w.])" + Regex.Escape(ns) + @"(?!\w)")) return true;
            }
            return false;
        }

        // the pinned world is stored per project, keyed by a hash of the project's Assets path.
        private static string WorldOverrideKey => "Belneza.WorldOverride." + StableHash(Application.dataPath);

        /// <summary>
        /// The same input always gives the same eight hex digits; unchecked lets the multiply wrap,
        /// and x8 prints negative values as their 32-bit form.
        /// </summary>
        private static string StableHash(string s)
        {
            int h = 23;
            foreach (char ch in s ?? "") h = unchecked(h * 31 + ch);
            return h.ToString("x8");
        }

        /// <summary>
        /// Empty when no world is pinned for this project.
        /// </summary>
        public static string GetWorldOverrideGuid()
        {
            return EditorPrefs.GetString(WorldOverrideKey, "");
        }

        /// <summary>
        /// A null or empty GUID unpins by deleting the key.
        /// </summary>
        public static void SetWorldOverride(string asmdefGuid)
        {
            if (string.IsNullOrEmpty(asmdefGuid))
            {
                EditorPrefs.DeleteKey(WorldOverrideKey);
                return;
            }
            EditorPrefs.SetString(WorldOverrideKey, asmdefGuid);
        }

        // a world asmdef whose root namespace already has the required prefix.
        public static WorldInfo WorldFromAsmdef(string path)
        {
            // Strict form of the loose reader: asmdefs without the required root prefix yield no
            // world.
            var w = WorldFromAsmdefLoose(path);
            if (w == null || !w.rootNamespace.StartsWith(WorldNamespacePrefix)) return null;
            return w;
        }

        // any asmdef outside installed packages, whatever its root namespace.
        public static WorldInfo WorldFromAsmdefLoose(string path)
        {
            // The root is the asmdef's rootNamespace, or its name when rootNamespace is missing or
            // empty; the folder is the asmdef's directory.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            string p = path.Replace('\\', '/');
            // An asmdef inside an install folder belongs to an installed package and is never a
            // world.
            if (p.Contains("/" + PackagesSubfolder + "/")) return null;
            try
            {
                string json = File.ReadAllText(p);
                string root = ReadJsonString(json, "rootNamespace");
                if (string.IsNullOrEmpty(root)) root = ReadJsonString(json, "name");
                if (string.IsNullOrEmpty(root)) return null;
                return new WorldInfo
                {
                    rootNamespace = root,
                    folder = Path.GetDirectoryName(p).Replace('\\', '/'),
                    asmdefGuid = AssetDatabase.AssetPathToGUID(p)
                };
            }
            catch
            {
                // A file that cannot be read yields no world instead of an exception.
                return null;
            }
        }

        /// <summary>
        /// Each folder gives at most one world, the first asmdef found there; an ordinal sort by
        /// root namespace makes the first entry stable.
        /// </summary>
        public static List<WorldInfo> DetectWorlds()
        {
            var worlds = new List<WorldInfo>();
            var seenFolders = new HashSet<string>();
            foreach (var guid in AssetDatabase.FindAssets("t:AssemblyDefinitionAsset"))
            {
                var w = WorldFromAsmdef(AssetDatabase.GUIDToAssetPath(guid));
                if (w != null && seenFolders.Add(w.folder)) worlds.Add(w);
            }
            worlds.Sort((a, b) => string.CompareOrdinal(a.rootNamespace, b.rootNamespace));
            return worlds;
        }

        // the pinned world wins; otherwise the first detected one.
        public static WorldInfo DetectWorld()
        {
            // The pinned asmdef uses the loose reader, so it is returned even without the required
            // prefix, and Install then stops it with the WorldRootValid message.
            string pinned = GetWorldOverrideGuid();
            if (!string.IsNullOrEmpty(pinned))
            {
                var w = WorldFromAsmdefLoose(AssetDatabase.GUIDToAssetPath(pinned));
                if (w != null) return w;
            }
            var worlds = DetectWorlds();
            // With nothing pinned and no prefixed asmdef found, the result is null.
            return worlds.Count > 0 ? worlds[0] : null;
        }

        /// <summary>
        /// The prefix test is ordinal, so case must match exactly.
        /// </summary>
        public static bool WorldRootValid(WorldInfo w)
        {
            return w != null && !string.IsNullOrEmpty(w.rootNamespace)
                && w.rootNamespace.StartsWith(WorldNamespacePrefix, StringComparison.Ordinal);
        }

        // the current root namespace under the required prefix, keeping only valid identifier parts.
        public static string SuggestWorldRoot(WorldInfo w)
        {
            // A null world or empty root gives "", which keeps no parts below.
            string current = (w != null ? w.rootNamespace : null) ?? "";
            if (current.StartsWith(WorldNamespacePrefix, StringComparison.Ordinal)) return current;
            // Non-identifier characters are removed and parts starting with a digit are dropped.
            // "My-World.3D.Core" gives "DorranixSpace.Worlds.MyWorld.Core", and nothing usable
            // gives ".MyWorld".
            string[] parts = current.Split('.')
                .Select(p => Regex.Replace(p, "[^A-Za-z0-9_]", ""))
                .Where(p => p.Length > 0 && (char.IsLetter(p[0]) || p[0] == '_'))
                .ToArray();
            // When every part is dropped, as for "" or "123", the tail is MyWorld and the result
            // is the prefix followed by MyWorld.
            string tail = parts.Length != 0 ? string.Join(".", parts) : "MyWorld";
            return WorldNamespacePrefix + tail;
        }

        // sets rootNamespace, adding the field after "name" (or at the top) when it is missing.
        public static string PatchAsmdefRootNamespace(string json, string newRoot)
        {
            // Null text gives null, which FixWorldRoot would write as an empty file.
            if (json == null) return null;
            // The evaluator inserts newRoot literally, so a '$' in it is not read as a
            // substitution.
            if (Regex.IsMatch(json, "\"rootNamespace\"\\s*:"))
                return Regex.Replace(json, "(\"rootNamespace\"\\s*:\\s*\")[^\"]*(\")",
                    m => m.Groups[1].Value + newRoot + m.Groups[2].Value);
            // Without rootNamespace, the field is added after the first "name" pair.
            var nameM = Regex.Match(json, "\"name\"\\s*:\\s*\"[^\"]*\"");
            if (nameM.Success)
            {
                int end = nameM.Index + nameM.Length;
                return json.Substring(0, end) + ",\n    \"rootNamespace\": \"" + newRoot + "\"" + json.Substring(end);
            }
            // Without a name either, it goes right after the first brace; text with no brace comes
            // back unchanged.
            int brace = json.IndexOf('{');
            if (brace >= 0)
                return json.Substring(0, brace + 1) + "\n    \"rootNamespace\": \"" + newRoot + "\"," + json.Substring(brace + 1);
            return json;
        }

        /// <summary>
        /// Writes the suggested root into the asmdef file and returns it, so callers can show the
        /// new value.
        /// </summary>
        public static string FixWorldRoot(string asmdefGuid)
        {
            string path = AssetDatabase.GUIDToAssetPath(asmdefGuid);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new Exception("World asmdef not found for the pinned world.");
            // A path inside an install folder yields no world, so the suggestion becomes
            // "DorranixSpace.Worlds.MyWorld".
            string newRoot = SuggestWorldRoot(WorldFromAsmdefLoose(path));
            File.WriteAllText(path, PatchAsmdefRootNamespace(File.ReadAllText(path), newRoot));
            // Forces a reimport so the new root namespace takes effect at once.
            AssetDatabase.ImportAsset(path, ImportAssetOptions.ForceUpdate);
            return newRoot;
        }

        // references of merged package asmdefs that the world asmdef may need, from the last install.
        public static List<SuggestedRef> LastStrippedAsmdefRefs { get; private set; }

        /// <summary>
        /// The asmdef GUID is tried first; otherwise the first top-level asmdef in the world folder
        /// whose text contains the prefix anywhere is used.
        /// </summary>
        public static string WorldAsmdefPath(WorldInfo world)
        {
            if (world == null) return null;
            if (!string.IsNullOrEmpty(world.asmdefGuid))
            {
                string path = AssetDatabase.GUIDToAssetPath(world.asmdefGuid);
                if (!string.IsNullOrEmpty(path) && path.EndsWith(".asmdef") && File.Exists(path))
                    return path.Replace('\\', '/');
            }
            if (string.IsNullOrEmpty(world.folder) || !Directory.Exists(world.folder)) return null;
            foreach (var file in Directory.GetFiles(world.folder, "*.asmdef", SearchOption.TopDirectoryOnly))
            {
                if (File.ReadAllText(file).Contains(WorldNamespacePrefix))
                    return file.Replace('\\', '/');
            }
            return null;
        }

        // splits suggested references the world asmdef lacks into those that exist in this project and those that don't.
        public static MissingRefs ComputeMissingWorldRefs(WorldInfo world, List<SuggestedRef> suggested)
        {
            // An empty result comes back when there is no world asmdef or no suggestion list.
            var result = new MissingRefs();
            string asmdefPath = WorldAsmdefPath(world);
            if (asmdefPath == null || suggested == null) return result;
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Collects each existing reference as written, plus its GUID, file name and assembly
            // name, so a suggestion already present in any of these forms is skipped.
            var refsM = Regex.Match(File.ReadAllText(asmdefPath), "\"references\"\\s*:\\s*\\[([^\\]]*)\\]");
            if (refsM.Success)
            {
                foreach (Match v in Regex.Matches(refsM.Groups[1].Value, "\"([^\"]+)\""))
                {
                    string r = v.Groups[1].Value;
                    present.Add(r);
                    if (!r.StartsWith("GUID:", StringComparison.OrdinalIgnoreCase)) continue;
                    present.Add(r.Substring(5));
                    string rpath = AssetDatabase.GUIDToAssetPath(r.Substring(5));
                    if (string.IsNullOrEmpty(rpath)) continue;
                    present.Add(Path.GetFileNameWithoutExtension(rpath));
                    try
                    {
                        string refName = ReadJsonString(File.ReadAllText(rpath), "name");
                        if (!string.IsNullOrEmpty(refName)) present.Add(refName);
                    }
                    catch { }
                }
            }
            var seenGuids = new HashSet<string>();
            foreach (var s in suggested)
            {
                // Entries missing a name or GUID are skipped.
                if (s == null || string.IsNullOrEmpty(s.guid) || string.IsNullOrEmpty(s.name)) continue;
                string guid = s.guid.ToLowerInvariant();
                // Invalid entries and repeated GUIDs are dropped silently, keeping the first of
                // each GUID.
                if (!RefGuidRe.IsMatch(guid) || !RefNameRe.IsMatch(s.name) || !seenGuids.Add(guid)
                    || present.Contains(guid) || present.Contains("GUID:" + guid) || present.Contains(s.name))
                    continue;
                // A suggestion is addable when its GUID resolves here, or else when an asmdef
                // defines its name, in which case that asmdef's GUID replaces the suggested one.
                bool available = !string.IsNullOrEmpty(AssetDatabase.GUIDToAssetPath(guid));
                if (!available)
                {
                    string byName = CompilationPipeline.GetAssemblyDefinitionFilePathFromAssemblyName(s.name);
                    if (!string.IsNullOrEmpty(byName))
                    {
                        available = true;
                        guid = AssetDatabase.AssetPathToGUID(byName);
                    }
                }
                // Anything not found by GUID or by name lands in unavailable by name.
                if (available) result.addable.Add(new SuggestedRef { name = s.name, guid = guid });
                else result.unavailable.Add(s.name);
            }
            return result;
        }

        // appends references to the world asmdef, as "GUID:" entries when it already uses them (or has none).
        public static void AddWorldReferences(WorldInfo world, List<SuggestedRef> refs)
        {
            // Nothing to add means the file is left as it was.
            if (refs == null || refs.Count == 0) return;
            string path = WorldAsmdefPath(world);
            if (path == null) throw new Exception("world asmdef not found");
            string json = File.ReadAllText(path);
            var refsM = Regex.Match(json, "(\"references\"\\s*:\\s*\\[)([^\\]]*)(\\])");
            // An asmdef without a references array is refused rather than edited.
            if (!refsM.Success) throw new Exception("world asmdef has no references array; not touching it");
            var entries = new List<string>();
            foreach (Match v in Regex.Matches(refsM.Groups[2].Value, "\"([^\"]+)\""))
                entries.Add(v.Groups[1].Value);
            // The style follows the file: GUID entries when any exist or the array is empty, plain
            // names otherwise.
            bool useGuids = entries.Count == 0 || entries.Exists(v => v.StartsWith("GUID:", StringComparison.OrdinalIgnoreCase));
            foreach (var r in refs)
            {
                string guid = (r.guid ?? "").ToLowerInvariant();
                // Entries whose GUID or name fails validation are skipped without an error.
                if (!RefGuidRe.IsMatch(guid) || !RefNameRe.IsMatch(r.name ?? "")) continue;
                string entry = useGuids ? "GUID:" + guid : r.name;
                if (!entries.Contains(entry)) entries.Add(entry);
            }
            // The whole array is rewritten one entry per line, existing entries first in their old
            // order.
            string array = refsM.Groups[1].Value + "\n        \""
                + string.Join("\",\n        \"", entries) + "\"\n    " + refsM.Groups[3].Value;
            json = json.Substring(0, refsM.Index) + array + json.Substring(refsM.Index + refsM.Length);
            File.WriteAllText(path, json);
            // Forces a reimport so the new references are compiled.
            AssetDatabase.ImportAsset(path.Replace('\\', '/'), ImportAssetOptions.ForceUpdate);
        }

        /// <summary>
        /// Result of ComputeMissingWorldRefs: references that can be added to the world asmdef, and
        /// the names of those found nowhere in the project.
        /// </summary>
        public class MissingRefs
        {
            public List<SuggestedRef> addable = new List<SuggestedRef>();
            public List<string> unavailable = new List<string>();
        }

        /// <summary>
        /// .meta files are included so GUID remapping also rewrites them.
        /// </summary>
        private static readonly HashSet<string> TextAssetExts = new HashSet<string>(new[]
        {
            ".cs", ".asmdef", ".json", ".txt", ".md", ".asset", ".prefab", ".mat", ".meta",
            ".anim", ".controller", ".unity", ".shader", ".cginc", ".hlsl", ".uss", ".uxml"
        }, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These files get namespace and assembly rewriting in a world install and are scanned by
        /// FolderReferencesNamespace.
        /// </summary>
        private static readonly HashSet<string> SerializedAssetExts = new HashSet<string>(new[]
        {
            ".asset", ".prefab", ".mat", ".anim", ".controller", ".unity"
        }, StringComparer.OrdinalIgnoreCase);
    }
}
