/*
 * An editor window that packages a chosen project folder into a .somnipkg archive, which it either
 * saves to disk or posts to the store with the user's bearer token. Picking a folder runs
 * SyncFolder, which loads that folder's BelnezaPackageConfig into _cfg and fills in a missing
 * namespace, name and id. The details card writes edits straight into _cfg and sets _dirty, and
 * FlushConfig saves them on focus loss, folder switch or disable. Both build actions stamp the
 * author identity, save the config and assets, and run a preflight that can move referenced assets
 * into the folder. Only then do they call BelnezaPackageBuilder.Build. Every outcome is reported
 * through _status, which is drawn at the bottom of the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using UnityEditor;
using UnityEngine;
using BelneFen.Shared;
using BelneFen.Tools;

namespace BelneFen.Publisher
{
    public class BelnezaPublisherWindow : EditorWindow
    {
        /// <summary>
        /// The asset currently in the folder field. It can be a non-folder asset, and in that case
        /// _folderPath stays null.
        /// </summary>
        private DefaultAsset _folder;
        /// <summary>
        /// The project-relative folder that _cfg belongs to, or null when no valid folder is
        /// chosen. The details, account and action cards are drawn only when it is set.
        /// </summary>
        private string _folderPath;
        /// <summary>
        /// Replaced by BelnezaPackageConfig.Load whenever the folder changes. Edits are kept in
        /// memory until FlushConfig or a build saves them.
        /// </summary>
        private BelnezaPackageConfig _cfg = new BelnezaPackageConfig();
        /// <summary>
        /// The image sent as the upload's screenshot. While it is set, the details card copies its
        /// asset path into _cfg.screenshotPath on every draw.
        /// </summary>
        private Texture2D _screenshot;
        /// <summary>
        /// Shown as an error box when it starts with "ERROR" and as an info box otherwise. An empty
        /// string hides the box.
        /// </summary>
        private string _status = "";
        private Vector2 _scroll;
        private bool _showDeps;
        /// <summary>
        /// Set by any control change in the details card and cleared only after FlushConfig has
        /// saved.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Created lazily on first use and shared by every instance of the window.
        /// </summary>
        private static GUIStyle _descStyle;

        [MenuItem("BelneFen/Belneza Publisher")]
        public static void Open()
        {
            var w = GetWindow<BelnezaPublisherWindow>("Belneza Publisher");
            w.minSize = new Vector2(480, 560);
        }

        /// <summary>Opens (or focuses) the publisher pointed at a package folder.</summary>
        public static void OpenForFolder(string folderPath)
        {
            var w = GetWindow<BelnezaPublisherWindow>("Belneza Publisher");
            w.minSize = new Vector2(480, 560);
            w.Focus();
            // LoadAssetAtPath yields null for a path with no asset, so a bad path clears the
            // folder after any pending edits are flushed.
            w.SyncFolder(AssetDatabase.LoadAssetAtPath<DefaultAsset>(folderPath));
            w.Repaint();
        }

        private void OnEnable()
        {
            // Credentials are resolved when the window is enabled, before OnGUI or SyncFolder read
            // Verified and Username.
            BelnezaCredentials.EnsureResolved();
            BelnezaVersion.EnsureChecked();
        }

        private void OnFocus()
        {
            BelnezaVersion.MaybeCheck(false);
        }

        /// <summary>
        /// Draws the header and banner, then a scroll area with the folder card. The details,
        /// account and action cards follow only once a valid folder is chosen, and the status box
        /// and footer come last.
        /// </summary>
        private void OnGUI()
        {
            BelnezaStyle.Init();
            BelnezaStyle.FillBackground(position.width, position.height);
            DrawHeader();
            BelnezaVersion.DrawUpdateBanner();

            _scroll = EditorGUILayout.BeginScrollView(_scroll);
            EditorGUILayout.Space(2);

            // --- Source folder ---
            EditorGUILayout.BeginVertical(BelnezaStyle.Card);
            GUILayout.Label("PACKAGE FOLDER", BelnezaStyle.SectionLabel);
            EditorGUILayout.Space(4);

            var newFolder = (DefaultAsset)EditorGUILayout.ObjectField("Folder", _folder, typeof(DefaultAsset), false);
            GUILayout.Label("Drag the folder that holds your package's scripts and prefabs.", BelnezaStyle.Subtitle);
            // Runs on every GUI pass with the field's current value. SyncFolder returns early when
            // the path is unchanged, so the config reloads only on a real switch.
            SyncFolder(newFolder);
            // A non-null asset with a null path means the dropped object isn't a folder.
            if (_folder != null && string.IsNullOrEmpty(_folderPath))
                EditorGUILayout.HelpBox("That isn't a folder. Drag a project folder here.", MessageType.Warning);

            EditorGUILayout.EndVertical();

            if (!string.IsNullOrEmpty(_folderPath))
            {
                DrawDetailsCard();
                DrawConnectionCard();
                DrawActions();
            }

            EditorGUILayout.Space(8);
            if (!string.IsNullOrEmpty(_status))
                EditorGUILayout.HelpBox(_status, _status.StartsWith("ERROR") ? MessageType.Error : MessageType.Info);

            EditorGUILayout.EndScrollView();
            BelnezaVersion.DrawFooter();
        }

        /// <summary>
        /// Normalises the field value to a valid folder path, then flushes the old config, loads
        /// the new one and fills in defaults, in that order.
        /// </summary>
        private void SyncFolder(DefaultAsset newFolder)
        {
            _folder = newFolder;
            string newPath = _folder != null ? AssetDatabase.GetAssetPath(_folder) : null;
            // An asset that isn't a folder is treated the same as no selection.
            if (newPath != null && !AssetDatabase.IsValidFolder(newPath)) newPath = null;
            if (newPath == _folderPath) return;

            FlushConfig();              // persist the previous package's edits before switching away
            _folderPath = newPath;
            // Clearing the folder keeps the old _cfg object in memory, but nothing draws it while
            // _folderPath is null.
            if (newPath == null) return;

            _cfg = BelnezaPackageConfig.Load(newPath);
            _screenshot = string.IsNullOrEmpty(_cfg.screenshotPath) ? null : AssetDatabase.LoadAssetAtPath<Texture2D>(_cfg.screenshotPath);

            var folderName = Path.GetFileName(newPath);
            // These defaults don't set _dirty, so they reach disk only with a later edit or a
            // build's Save. For example, a folder named "My Tools!" with no namespace found in its
            // scripts gets "BelnezaPkg.MyTools".
            if (string.IsNullOrEmpty(_cfg.sourceNamespace))
                _cfg.sourceNamespace = DetectNamespace(newPath) ?? ("BelnezaPkg." + SafeIdent(folderName));
            if (string.IsNullOrEmpty(_cfg.name))
                _cfg.name = folderName;
            // The id is derived only when none is stored and a username is known. For username
            // "user1" and folder "User1.Grass Kit", the prefix matches case-insensitively and is
            // stripped, giving "user1.grasskit".
            if (string.IsNullOrEmpty(_cfg.id) && !string.IsNullOrEmpty(BelnezaCredentials.Username))
            {
                var baseName = folderName;
                int dot = baseName.IndexOf('.');                                     // already user-prefixed?
                if (dot > 0 && string.Equals(baseName.Substring(0, dot), BelnezaCredentials.Username, StringComparison.OrdinalIgnoreCase))
                    baseName = baseName.Substring(dot + 1);
                _cfg.id = BelnezaCredentials.Username.ToLowerInvariant() + "." + SafeIdent(baseName).ToLowerInvariant();
            }
        }

        /// <summary>Most specific common namespace root across the package scripts.</summary>
        private static string DetectNamespace(string folder)
        {
            // Reads every .cs file under the folder recursively and keeps group 1 of the first
            // CsNamespaceRe match in each file.
            var found = new List<string>();
            foreach (var file in Directory.GetFiles(folder, "*.cs", SearchOption.AllDirectories))
            {
                var m = BelnezaPackageBuilder.CsNamespaceRe.Match(File.ReadAllText(file));
                if (m.Success) found.Add(m.Groups[1].Value);
            }
            // Null tells SyncFolder to use its generated fallback namespace.
            if (found.Count == 0) return null;
            var root = BelnezaPackageBuilder.CommonNamespaceRoot(found);
            // When the namespaces share no common root, this falls back to the namespace of
            // whichever file Directory.GetFiles listed first.
            return string.IsNullOrEmpty(root) ? found[0] : root;
        }

        private static string SafeIdent(string s)
        {
            // Keeps only ASCII letters and digits, so "3D-Kit" becomes "3DKit". Null input, or
            // input that is stripped down to nothing, yields "Package".
            var t = Regex.Replace(s ?? "", @"[^A-Za-z0-9]", "");
            return string.IsNullOrEmpty(t) ? "Package" : t;
        }

        /// <summary>
        /// Every control writes directly into _cfg. The change check spans the title through the
        /// dependencies, so any edit in between marks the config dirty.
        /// </summary>
        private void DrawDetailsCard()
        {
            EditorGUILayout.BeginVertical(BelnezaStyle.Card);
            GUILayout.Label("DETAILS", BelnezaStyle.SectionLabel);
            EditorGUILayout.Space(4);

            EditorGUI.BeginChangeCheck();

            // Typed or pasted text beyond 60 characters is cut off, and the counter below turns
            // amber at the limit.
            _cfg.name = Clamp(EditorGUILayout.TextField("Title", _cfg.name), 60);
            Counter(_cfg.name.Length, 60);

            GUILayout.Label("Description");
            _descStyle ??= new GUIStyle(EditorStyles.textArea) { wordWrap = true };
            // Approximates the text area's width from the view width minus 44, with a minimum of
            // 200. The height then grows with the wrapped text but never drops below 72, so
            // content needing 130px gets a 130px box.
            float tw = Mathf.Max(200, EditorGUIUtility.currentViewWidth - 44);
            float th = Mathf.Max(72, _descStyle.CalcHeight(new GUIContent(_cfg.description), tw));
            _cfg.description = Clamp(EditorGUILayout.TextArea(_cfg.description, _descStyle, GUILayout.Height(th)), 1000);
            Counter(_cfg.description.Length, 1000);

            EditorGUILayout.Space(4);
            // IndexOf returns -1 for an empty or unknown category, and Max maps that to the first
            // entry. This assignment alone doesn't trip the change check; only using the popup
            // does.
            int catIdx = Mathf.Max(0, Array.IndexOf(BelnezaPackageConfig.CategoryIds, _cfg.category));
            catIdx = EditorGUILayout.Popup(new GUIContent("Category", "How this asset is listed on the store."), catIdx, BelnezaPackageConfig.CategoryLabels);
            _cfg.category = BelnezaPackageConfig.CategoryIds[catIdx];

            // The id is taken as typed here; nothing in this window lowercases or validates it.
            _cfg.id = EditorGUILayout.TextField(new GUIContent("Package ID", "Globally unique, lowercase: author.name"), _cfg.id);
            _cfg.version = EditorGUILayout.TextField("Version", _cfg.version);
            _cfg.sourceNamespace = EditorGUILayout.TextField(new GUIContent("Script namespace", "The single namespace all your scripts use (auto-detected)."), _cfg.sourceNamespace);

            EditorGUILayout.Space(6);
            GUILayout.Label("Screenshot", BelnezaStyle.SectionLabel);
            EditorGUILayout.BeginHorizontal();
            // A fixed 140x100 preview area. ScaleAndCrop fills it and crops whatever doesn't match
            // that aspect ratio.
            var preview = GUILayoutUtility.GetRect(140, 100, GUILayout.Width(140), GUILayout.Height(100));
            if (_screenshot != null) GUI.DrawTexture(preview, _screenshot, ScaleMode.ScaleAndCrop);
            else { EditorGUI.DrawRect(preview, BelnezaStyle.Divider); GUI.Label(preview, "no screenshot", EditorStyles.centeredGreyMiniLabel); }
            GUILayout.Space(10);
            EditorGUILayout.BeginVertical();
            _screenshot = (Texture2D)EditorGUILayout.ObjectField(_screenshot, typeof(Texture2D), false);
            if (GUILayout.Button("Capture Scene view", BelnezaStyle.SecondaryBtn, GUILayout.Width(160)))
                CaptureFromScene();
            GUILayout.Label($"Drag an image, or capture the current Scene view. Auto-resized to fit {BelnezaPackageBuilder.MaxScreenshotEdge}px, under 4 MB.", BelnezaStyle.Subtitle);
            EditorGUILayout.EndVertical();
            EditorGUILayout.EndHorizontal();
            // The path is stored only while a texture is set, so emptying the field leaves the
            // previous screenshotPath in _cfg.
            if (_screenshot != null) _cfg.screenshotPath = AssetDatabase.GetAssetPath(_screenshot);

            // Drawn inside the change check, so dependency edits, additions and removals also set
            // _dirty.
            DrawDependencies();

            if (EditorGUI.EndChangeCheck()) _dirty = true;
            EditorGUILayout.EndVertical();
        }

        /// <summary>Writes pending config edits to disk (debounced: only on focus loss, package
        /// switch or disable — not on every keystroke).</summary>
        private void FlushConfig()
        {
            // A clean config or a missing folder makes this a no-op, so it can safely be called
            // from any of its triggers.
            if (_dirty && !string.IsNullOrEmpty(_folderPath))
            {
                _cfg.Save(_folderPath);
                _dirty = false;
            }
        }

        /// <summary>
        /// Losing focus and disabling the window are the two remaining save points, besides the
        /// folder switch in SyncFolder.
        /// </summary>
        private void OnLostFocus() => FlushConfig();
        private void OnDisable() => FlushConfig();

        private void DrawDependencies()
        {
            EditorGUILayout.Space(4);
            // The label shows the dependency count even while the foldout is collapsed.
            _showDeps = EditorGUILayout.Foldout(_showDeps, $"Dependencies ({_cfg.dependencies.Count})", true);
            if (!_showDeps) return;
            // The clicked row index is only recorded inside the loop and removed after it, so the
            // list is never changed while it is being iterated. At most one row is removed per GUI
            // pass.
            int remove = -1;
            for (int i = 0; i < _cfg.dependencies.Count; i++)
            {
                EditorGUILayout.BeginHorizontal();
                _cfg.dependencies[i].id = EditorGUILayout.TextField(_cfg.dependencies[i].id);
                _cfg.dependencies[i].versionRange = EditorGUILayout.TextField(_cfg.dependencies[i].versionRange, GUILayout.Width(90));
                if (GUILayout.Button("×", GUILayout.Width(22))) remove = i;
                EditorGUILayout.EndHorizontal();
            }
            if (remove >= 0) _cfg.dependencies.RemoveAt(remove);
            // Appends a Dep with its default field values, which the row fields then edit.
            if (GUILayout.Button("Add dependency", BelnezaStyle.SecondaryBtn, GUILayout.Width(130))) _cfg.dependencies.Add(new BelnezaPackageConfig.Dep());
        }

        private void DrawConnectionCard()
        {
            EditorGUILayout.BeginVertical(BelnezaStyle.Card);
            GUILayout.Label("ACCOUNT", BelnezaStyle.SectionLabel);
            EditorGUILayout.Space(4);

            // Verified users see the name they will publish under. Everyone else sees the
            // credential error, or a hint when there is no error, plus a shortcut to the tools
            // window.
            if (BelnezaCredentials.Verified)
            {
                EditorGUILayout.BeginHorizontal();
                GUILayout.Label("Publishing as", BelnezaStyle.SectionLabel, GUILayout.Width(90));
                GUILayout.Label($"{BelnezaCredentials.DisplayName}  (@{BelnezaCredentials.Username})", EditorStyles.boldLabel);
                EditorGUILayout.EndHorizontal();
            }
            else
            {
                EditorGUILayout.HelpBox(string.IsNullOrEmpty(BelnezaCredentials.Error)
                    ? "Set your upload token once in Belneza Tools to publish."
                    : BelnezaCredentials.Error, MessageType.Info);
                if (GUILayout.Button("Open Belneza Tools", BelnezaStyle.SecondaryBtn, GUILayout.Width(150)))
                    BelnezaToolsWindow.Open();
            }
            EditorGUILayout.EndVertical();
        }

        private void DrawActions()
        {
            EditorGUILayout.Space(2);

            // Building to disk needs no credentials. ApplyIdentityToConfig simply does nothing
            // when the user isn't verified.
            if (GUILayout.Button("Build .somnipkg (save to disk)", BelnezaStyle.SecondaryBtn, GUILayout.Height(26)))
                BuildToDisk();

            EditorGUILayout.Space(4);
            if (!BelnezaCredentials.Verified)
                EditorGUILayout.HelpBox("Set your upload token in the Account window to publish.", MessageType.None);
            // The upload button is greyed out until verified, and BuildAndUpload checks Verified
            // again itself.
            using (new EditorGUI.DisabledScope(!BelnezaCredentials.Verified))
                if (GUILayout.Button("Build + Upload to store", BelnezaStyle.PrimaryBtn, GUILayout.Height(32)))
                    BuildAndUpload();
        }

        private void DrawHeader()
        {
            // Header band: square logo mark + wordmark
            EditorGUILayout.BeginVertical(BelnezaStyle.HeaderBar);
            EditorGUILayout.BeginHorizontal();

            // A 26x26 area with the logo drawn to fit and a white bold "S" centred on top of it.
            var logoRect = GUILayoutUtility.GetRect(26, 26, GUILayout.Width(26), GUILayout.Height(26));
            GUI.DrawTexture(logoRect, BelnezaStyle.Logo, ScaleMode.ScaleToFit, true);
            var initial = new GUIStyle(EditorStyles.boldLabel) { alignment = TextAnchor.MiddleCenter, fontSize = 15 };
            initial.normal.textColor = Color.white;
            GUI.Label(logoRect, "S", initial);
            GUILayout.Space(8);

            EditorGUILayout.BeginVertical();
            GUILayout.Label("Belneza Publisher", BelnezaStyle.Title);
            GUILayout.Label("Point at your package folder, fill in the details, publish", BelnezaStyle.Subtitle);
            EditorGUILayout.EndVertical();

            GUILayout.FlexibleSpace();
            EditorGUILayout.EndHorizontal();
            EditorGUILayout.EndVertical();
        }

        /// <summary>
        /// Null passes through unchanged. A 65-character string comes back as its first 60
        /// characters.
        /// </summary>
        private static string Clamp(string s, int max) => s != null && s.Length > max ? s.Substring(0, max) : s;

        private void Counter(int len, int max)
        {
            var s = new GUIStyle(BelnezaStyle.Meta) { alignment = TextAnchor.MiddleRight };
            // Because Clamp caps the text at max, the amber colour appears exactly when the limit
            // is reached.
            if (len >= max) s.normal.textColor = BelnezaStyle.Amber;
            GUILayout.Label($"{len} / {max}", s);
        }

        private void SavePrefs()
        {
            // Account identity is tokenized and lives in BelnezaCredentials — nothing to persist here.
        }

        // ---------- account ----------

        private void ApplyIdentityToConfig()
        {
            // Without verification the author fields keep whatever the loaded config held.
            // DisplayName falls back to Username when it is null.
            if (!BelnezaCredentials.Verified) return;
            _cfg.authorUsername = BelnezaCredentials.Username;
            _cfg.authorDisplayName = BelnezaCredentials.DisplayName ?? BelnezaCredentials.Username;
        }

        /// <summary>Returns false (and sets _status) unless the store URL is https or a loopback
        /// address — so the bearer token is never sent in cleartext to a remote host.</summary>
        private bool TokenTransportOk()
        {
            if (!Uri.TryCreate(BelnezaConfig.StoreUrl, UriKind.Absolute, out var u)) { _status = "ERROR: invalid server URL."; return false; }
            // A plain-http URL whose host is a loopback address or the literal "localhost" passes.
            // Plain http to any other host is refused, and https passes for any host.
            bool local = u.IsLoopback || u.Host == "localhost";
            if (u.Scheme != Uri.UriSchemeHttps && !local) { _status = "ERROR: refusing to send your token over plain http to a remote host. Use https://"; return false; }
            return true;
        }

        /// <summary>Scan the package for references that resolve OUTSIDE the package folder (built-in
        /// resources, other assets) so users know those won't ship with it. Returns false to cancel.</summary>
        private bool PreflightExternalDeps()
        {
            // The missing list can name the same asset more than once, for example once per
            // referring file, so counts are taken over distinct asset paths.
            static int DistinctCount(IEnumerable<BelnezaPackageBuilder.ExternalDep> deps) => deps.Select(x => x.asset).Distinct().Count();
            var missing = BelnezaPackageBuilder.FindExternalAssetDependencies(_folderPath);
            if (missing.Count == 0) return true;
            // The dialog lists at most 20 assets, each with the distinct file names that reference
            // it. With 23 grouped assets, the last line reads "… and 3 more".
            var groups = missing.GroupBy(m => m.asset).ToList();
            string lines = string.Join("\n", groups.Take(20).Select(g =>
                "• " + Path.GetFileName(g.Key) + "  (used by " + string.Join(", ", g.Select(x => Path.GetFileName(x.referencedBy)).Distinct()) + ")"));
            if (groups.Count > 20) lines += "\n… and " + (groups.Count - 20) + " more";

            // DisplayDialogComplex returns 0 for "Bring them in", 1 for "Cancel" and 2 for
            // "Publish anyway".
            int choice = EditorUtility.DisplayDialogComplex(
                "Assets outside the package folder",
                DistinctCount(missing) + " asset(s) your package references live OUTSIDE the package folder, so they will NOT be included and will arrive broken in other people's worlds (missing materials, textures, sounds, etc):\n\n"
                + lines + "\n\nBring them into the package folder? Unity keeps their IDs when moving, so your own prefabs and worlds keep working.",
                "Bring them in", "Cancel", "Publish anyway");
            if (choice == 1) { _status = "Cancelled - fix the missing assets and try again."; return false; }
            if (choice == 2) return true;

            // Moved assets are collected in a Dependencies subfolder, which is created only when
            // there is something to move.
            var depDir = _folderPath.TrimEnd('/') + "/Dependencies";
            var failed = new HashSet<string>();       // couldn't move; don't retry (would loop forever)
            int moved = 0;
            for (int pass = 0; pass < 12; pass++)     // each pass may reveal new dependencies of what we moved
            {
                // The scan runs again on every pass, because moved assets can bring new external
                // references with them. Assets that already failed to move are left out.
                var cur = BelnezaPackageBuilder.FindExternalAssetDependencies(_folderPath)
                    .Select(m => m.asset).Distinct().Where(a => !failed.Contains(a)).ToList();
                if (cur.Count == 0) break;
                if (!AssetDatabase.IsValidFolder(depDir)) AssetDatabase.CreateFolder(_folderPath.TrimEnd('/'), "Dependencies");
                int movedThisPass = 0;
                foreach (var a in cur)
                {
                    if (a.StartsWith("Packages/", StringComparison.Ordinal)) { failed.Add(a); continue; }   // built-in module assets can't be moved
                    // GenerateUniqueAssetPath avoids name clashes, so a second Wood.mat gets a
                    // numbered name instead of overwriting the first.
                    var dest = AssetDatabase.GenerateUniqueAssetPath(depDir + "/" + Path.GetFileName(a));
                    // MoveAsset returns an empty string on success and an error message on
                    // failure.
                    if (string.IsNullOrEmpty(AssetDatabase.MoveAsset(a, dest))) { movedThisPass++; moved++; }
                    else failed.Add(a);
                }
                // Saving and refreshing lets the next scan see the assets at their new locations.
                AssetDatabase.SaveAssets();
                AssetDatabase.Refresh();
                // A pass that moves nothing ends the loop, as does reaching 12 passes.
                if (movedThisPass == 0) break;
            }
            // The final scan counts unmovable and never-reached assets alike. Any leftovers abort
            // the build with an error.
            var still = BelnezaPackageBuilder.FindExternalAssetDependencies(_folderPath);
            if (still.Count > 0)
            {
                _status = "ERROR: brought in " + moved + " asset(s), but " + DistinctCount(still) + " could not be moved (read-only or in a Unity package). Move them into the folder manually, then build again.";
                return false;
            }
            _status = "Brought " + moved + " referenced asset(s) into the package folder.";
            return true;
        }

        /// <summary>
        /// Saves the config and open assets first so the builder reads current state from disk. The
        /// preflight can move assets, so it runs before Build.
        /// </summary>
        private void BuildToDisk()
        {
            SavePrefs();
            ApplyIdentityToConfig();
            _cfg.Save(_folderPath); AssetDatabase.SaveAssets();
            if (!PreflightExternalDeps()) return;
            try
            {
                var res = BelnezaPackageBuilder.Build(_folderPath, _cfg);
                // The save dialog appears only after a successful build. Its suggested file name
                // is "id-version.somnipkg", taken from the built manifest.
                var path = EditorUtility.SaveFilePanel("Save package", "", $"{res.Manifest.id}-{res.Manifest.version}.somnipkg", "somnipkg");
                if (string.IsNullOrEmpty(path)) { _status = "Cancelled."; return; }
                File.WriteAllBytes(path, res.ArchiveBytes);
                _status = $"Built {res.Manifest.id}@{res.Manifest.version} ({res.Manifest.files.Count} files)\n{path}" + WarningsText(res);
            }
            catch (Exception e) { _status = "ERROR: " + e.Message; }
        }

        private void BuildAndUpload()
        {
            SavePrefs();
            // Credentials and the URL scheme are checked before anything is saved or moved, so a
            // refused upload leaves the project untouched.
            if (!BelnezaCredentials.Verified) { _status = "ERROR: set your upload token in the Account window."; return; }
            if (!TokenTransportOk()) return;   // sets _status
            ApplyIdentityToConfig();
            _cfg.Save(_folderPath); AssetDatabase.SaveAssets();
            if (!PreflightExternalDeps()) return;
            try
            {
                var res = BelnezaPackageBuilder.Build(_folderPath, _cfg);
                _status = $"Uploading {res.Manifest.id}@{res.Manifest.version}…";
                Repaint();

                // The client is disposed when the method returns. Each request carries the token
                // as a Bearer Authorization header, with a 60-second timeout.
                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(60);
                http.DefaultRequestHeaders.Add("Authorization", "Bearer " + BelnezaCredentials.Token);
                // The multipart form always has a "file" part sent as application/zip and named
                // "id.somnipkg". An "image" part is added when a screenshot is set.
                var form = new MultipartFormDataContent();
                var fileContent = new ByteArrayContent(res.ArchiveBytes);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                form.Add(fileContent, "file", res.Manifest.id + ".somnipkg");
                if (_screenshot != null)
                {
                    var img = PrepareScreenshot(_screenshot, out var mime);
                    // An unreadable screenshot stops the upload before any request is sent.
                    if (img == null) { _status = "ERROR: couldn't read the screenshot image."; return; }
                    var imgContent = new ByteArrayContent(img);
                    imgContent.Headers.ContentType = new MediaTypeHeaderValue(mime);
                    form.Add(imgContent, "image", "screenshot" + (mime == "image/jpeg" ? ".jpg" : ".png"));
                }
                // Waits synchronously for the POST to StoreUrl with its trailing slash trimmed and
                // "/api/packages" appended, then waits for the response body the same way.
                var resp = http.PostAsync(BelnezaConfig.StoreUrl.TrimEnd('/') + "/api/packages", form).Result;
                var body = resp.Content.ReadAsStringAsync().Result;
                // Only 201 counts as success. Any other code, including 200, is shown as an error
                // with the raw response body.
                if ((int)resp.StatusCode == 201)
                {
                    // JsonUtility fills UploadResult by matching field names. Only each flag's
                    // category is shown in the status.
                    var parsed = JsonUtility.FromJson<UploadResult>(body);
                    var flags = parsed.scanFlags != null && parsed.scanFlags.Length > 0
                        ? $"\nFlagged APIs: {string.Join(", ", Array.ConvertAll(parsed.scanFlags, f => f.category))}" : "";
                    _status = $"{res.Manifest.id}@{res.Manifest.version} uploaded.\nStatus: {parsed.status} — {parsed.note}{flags}" + WarningsText(res);
                }
                else _status = $"ERROR: server returned {(int)resp.StatusCode}\n{body}";
            }
            catch (Exception e) { _status = "ERROR: " + e.Message; }
        }

        /// <summary>
        /// The field names must match the server's JSON keys for JsonUtility to fill them.
        /// </summary>
        [Serializable] private class UploadResult { public string status; public string note; public ScanFlag[] scanFlags; }
        [Serializable] private class ScanFlag { public string file; public string category; public string match; public string severity; }

        // ---------- screenshot ----------

        /// <summary>Render the current Scene view into the package folder and use it as the
        /// screenshot — so users without a separate image editor can still capture an asset
        /// before publishing.</summary>
        private void CaptureFromScene()
        {
            // Needs a folder because the captured image is written into it.
            if (string.IsNullOrEmpty(_folderPath)) { _status = "ERROR: pick your package folder first."; return; }
            var sv = SceneView.lastActiveSceneView;
            if (sv == null || sv.camera == null) { _status = "ERROR: open a Scene view (Window > General > Scene), frame your asset, then capture."; return; }

            var cam = sv.camera;
            // The size is clamped to 16–2560 by 16–1440, so a 3000x1600 camera renders into a
            // 2560x1440 target.
            int w = Mathf.Clamp(cam.pixelWidth, 16, 2560);
            int h = Mathf.Clamp(cam.pixelHeight, 16, 1440);
            var rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
            // The camera's target and the active render texture are saved and restored afterwards,
            // so the Scene view goes back to its normal output.
            var prevTarget = cam.targetTexture;
            var prevActive = RenderTexture.active;
            cam.targetTexture = rt;
            cam.Render();
            RenderTexture.active = rt;
            // RGB24 drops the alpha channel. ReadPixels copies from RenderTexture.active, which is
            // why that is set to rt first.
            var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex.Apply();
            cam.targetTexture = prevTarget;
            RenderTexture.active = prevActive;
            rt.Release();
            DestroyImmediate(rt);

            byte[] png = tex.EncodeToPNG();
            DestroyImmediate(tex);

            // The file name is fixed, so each capture overwrites the previous preview in this
            // folder.
            string path = _folderPath.TrimEnd('/') + "/belneza-preview.png";
            File.WriteAllBytes(path, png);
            // The new file has to be imported before LoadAssetAtPath can return it as a Texture2D.
            AssetDatabase.ImportAsset(path, ImportAssetOptions.ForceUpdate);
            AssetDatabase.Refresh();
            _screenshot = AssetDatabase.LoadAssetAtPath<Texture2D>(path);
            _cfg.screenshotPath = path;
            // Saved right away, regardless of _dirty, so the new screenshot path isn't lost.
            _cfg.Save(_folderPath);
            if (_screenshot != null) EditorGUIUtility.PingObject(_screenshot);
            _status = $"Captured Scene view ({w}x{h})  ->  {path}";
        }

        /// <summary>Decode the screenshot, cap its longest edge at MaxScreenshotEdge, and PNG-encode it
        /// (falling back to JPEG if the PNG would still exceed the 4 MB attachment cap). Returns null if unreadable.</summary>
        private static byte[] PrepareScreenshot(Texture2D srcAsset, out string mime)
        {
            mime = "image/png";
            var path = AssetDatabase.GetAssetPath(srcAsset);
            // Reads the source file's bytes rather than the imported texture, so the importer's
            // size and compression settings don't change what is uploaded.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            // A 2x2 placeholder; LoadImage replaces its size with that of the decoded image.
            var decoded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(decoded, File.ReadAllBytes(path))) { DestroyImmediate(decoded); return null; }

            const int maxEdge = BelnezaPackageBuilder.MaxScreenshotEdge;
            Texture2D outTex = decoded;
            if (decoded.width > maxEdge || decoded.height > maxEdge)
            {
                // Scales by the tighter of the two ratios to keep the aspect ratio. If maxEdge
                // were 1024, a 4000x2000 image would scale by 0.256 to 1024x512.
                float s = Mathf.Min(maxEdge / (float)decoded.width, maxEdge / (float)decoded.height);
                // Max(1) stops a very thin image from rounding a side to zero. A 4000x1 image
                // becomes 1024x1 instead of 1024x0.
                int nw = Mathf.Max(1, Mathf.RoundToInt(decoded.width * s)), nh = Mathf.Max(1, Mathf.RoundToInt(decoded.height * s));
                // The previous active texture is put back, and the temporary target returned, once
                // the pixels have been read.
                var rt = RenderTexture.GetTemporary(nw, nh, 0, RenderTextureFormat.ARGB32);
                var prev = RenderTexture.active;
                // Blit resamples decoded into the smaller temporary target, which is then read
                // back.
                Graphics.Blit(decoded, rt);
                RenderTexture.active = rt;
                outTex = new Texture2D(nw, nh, TextureFormat.RGBA32, false);
                outTex.ReadPixels(new Rect(0, 0, nw, nh), 0, 0);
                outTex.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }

            var png = outTex.EncodeToPNG();
            // JPEG at quality 85 is used only when the PNG exceeds MaxScreenshotBytes. The JPEG
            // size itself isn't checked again.
            var bytes = png.Length <= BelnezaPackageBuilder.MaxScreenshotBytes ? png : outTex.EncodeToJPG(85);
            // The MIME type is decided by the same size test, so it always matches the bytes
            // returned.
            mime = png.Length <= BelnezaPackageBuilder.MaxScreenshotBytes ? "image/png" : "image/jpeg";
            // outTex differs from decoded only after a resize. The check keeps decoded from being
            // destroyed twice.
            if (outTex != decoded) DestroyImmediate(outTex);
            DestroyImmediate(decoded);
            return bytes;
        }

        /// <summary>
        /// Returns an empty string when there are no warnings, otherwise a "Warnings:" heading
        /// followed by one "- " line per warning.
        /// </summary>
        private static string WarningsText(BelnezaPackageBuilder.BuildResult res) =>
            res.Warnings.Count == 0 ? "" : "\nWarnings:\n- " + string.Join("\n- ", res.Warnings);
    }
}
