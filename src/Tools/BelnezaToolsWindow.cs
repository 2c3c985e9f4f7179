/*
 * Editor window that ties a store account to the project: the token typed in the account card is
 * stored and resolved through BelnezaCredentials, and once it is verified Load fetches the
 * account's package rows, which GroupPackages folds into one card per id. Every authenticated call
 * goes through Send, which adds the bearer token and turns any non-success response into an
 * exception that the callers catch and show through SetStatus. Editing a package either reuses a
 * folder in Assets whose config carries the same id, or downloads the newest version and unpacks
 * it into Assets/#User. The tools card checks for a newer tools release and imports it only after
 * its signature verifies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using BelneFen.Importer;
using BelneFen.Publisher;
using BelneFen.Shared;
using UnityEditor;
using UnityEngine;

namespace BelneFen.Tools
{
    /// <summary>
    /// Belneza Tools — one window for everything that involves your account: sign in once with an upload
    /// token, then update/delete your packages and push tool updates, then jump into the
    /// Publisher with a package's folder.
    /// </summary>
    public class BelnezaToolsWindow : EditorWindow
    {
        /// <summary>
        /// Menu entry. It copies the saved token into the text field before resolving credentials,
        /// and fetches packages only if the credentials already count as verified, so a missing or
        /// unverified token leaves the package list unloaded.
        /// </summary>
        [MenuItem("BelneFen/Belneza Tools")]
        public static void Open()
        {
            var win = GetWindow<BelnezaToolsWindow>("Belneza Tools");
            win.minSize = new Vector2(520, 460);
            win._token = BelnezaCredentials.Token;
            BelnezaCredentials.EnsureResolved();
            BelnezaVersion.EnsureChecked();
            if (BelnezaCredentials.Verified) win.Load();
        }

        /// <summary>Opens the window and updates in one click.</summary>
        public static void OpenAndUpdate()
        {
            var win = GetWindow<BelnezaToolsWindow>("Belneza Tools");
            win.minSize = new Vector2(520, 460);
            win._token = BelnezaCredentials.Token;
            // Unlike Open, no version check is started here, because UpdateTools calls
            // BelnezaVersion.Check itself before downloading; packages are not loaded either.
            BelnezaCredentials.EnsureResolved();
            win.Focus();
            win.UpdateTools();
        }

        /// <summary>
        /// Repeats Open's setup (token field, credential resolve, version check and, when verified,
        /// a package reload) so a re-enabled window ends up in the same state as a freshly opened
        /// one.
        /// </summary>
        private void OnEnable()
        {
            _token = BelnezaCredentials.Token;
            BelnezaCredentials.EnsureResolved();
            BelnezaVersion.EnsureChecked();
            if (BelnezaCredentials.Verified) Load();
        }

        /// <summary>
        /// Each time the window regains focus, BelnezaVersion.MaybeCheck is called with false.
        /// </summary>
        private void OnFocus()
        {
            BelnezaVersion.MaybeCheck(false);
        }

        /// <summary>
        /// IMGUI layout needs every Begin call here and in the card helpers to have a matching End;
        /// the scroll view wraps the cards, package list and status box, while the header and
        /// footer stay outside it.
        /// </summary>
        private void OnGUI()
        {
            BelnezaStyle.Init();
            BelnezaStyle.FillBackground(position.width, position.height);
            DrawHeader();
            BelnezaVersion.DrawUpdateBanner();

            _scroll = EditorGUILayout.BeginScrollView(_scroll);
            DrawToolsCard();
            DrawAccountCard();

            if (BelnezaCredentials.Verified)
            {
                GUILayout.Label("MY PACKAGES", BelnezaStyle.SectionLabel);
                // _packages separates null (never loaded, or the last load failed) from an empty
                // list (loaded, nothing published); only the empty case shows this hint, and null
                // draws no cards at all.
                if (_packages != null && _packages.Count == 0)
                    EditorGUILayout.HelpBox("You haven't published anything yet.", MessageType.Info);
                if (_packages != null) foreach (var g in GroupPackages()) DrawPackage(g);
            }

            if (!string.IsNullOrEmpty(_status))
                EditorGUILayout.HelpBox(_status, _statusError ? MessageType.Error : MessageType.Info);
            EditorGUILayout.EndScrollView();
            BelnezaVersion.DrawFooter();
        }

        // ---------------- updates ----------------

        private void DrawToolsCard()
        {
            EditorGUILayout.BeginVertical(BelnezaStyle.Card);
            GUILayout.Label("BELNEZA TOOLS", BelnezaStyle.SectionLabel);
            EditorGUILayout.Space(2);
            EditorGUILayout.BeginHorizontal();
            // When a newer release is known, both versions are shown; otherwise the installed
            // version is shown, with "up to date" added only after a check has completed.
            GUILayout.Label((BelnezaVersion.UpdateAvailable ? "Installed v" + BelnezaVersion.Current + "   ·   v" + BelnezaVersion.Latest + " available"
                                                          : "Installed v" + BelnezaVersion.Current + (BelnezaVersion.Checked ? "   ·   up to date" : "")), BelnezaStyle.Meta);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Check", BelnezaStyle.SecondaryBtn, GUILayout.Width(64)))
            {
                // The check runs synchronously, so the status message built right after it reads
                // the freshly updated UpdateAvailable.
                BelnezaVersion.Check();
                SetStatus(BelnezaVersion.UpdateAvailable
                    ? "Update available: v" + BelnezaVersion.Latest + "."
                    : "You're on the latest version (v" + BelnezaVersion.Current + ").", false);
            }
            // The update button is drawn only while a newer version is known.
            if (BelnezaVersion.UpdateAvailable && GUILayout.Button("Update Belneza Tools", BelnezaStyle.PrimaryBtn, GUILayout.Width(160)))
                UpdateTools();
            EditorGUILayout.EndHorizontal();
            if (BelnezaVersion.UpdateAvailable && !string.IsNullOrEmpty(BelnezaVersion.Notes))
                GUILayout.Label(BelnezaVersion.Notes, BelnezaStyle.Subtitle);
            EditorGUILayout.EndVertical();
        }

        /// <summary>Fetches the latest tools package, verifies its signature, imports it.</summary>
        private void UpdateTools()
        {
            try
            {
                // Refreshing first makes Signature, DownloadUrl and Latest describe the current
                // release rather than values left by an earlier check.
                BelnezaVersion.Check();
                // Without a signature there is nothing to verify against, so the download is never
                // started.
                if (string.IsNullOrEmpty(BelnezaVersion.Signature))
                {
                    SetStatus("Update aborted: the store did not provide a signature for the tools package.", true);
                    return;
                }
                byte[] bytes;
                using (var c = new HttpClient { Timeout = TimeSpan.FromSeconds(120) })
                    bytes = c.GetByteArrayAsync(BelnezaVersion.DownloadUrl).Result;
                // The bytes are checked in memory before anything touches disk, so a failed
                // verification leaves no file for ImportPackage.
                if (!BelnezaSigning.VerifyArchive(bytes, BelnezaVersion.Signature))
                {
                    SetStatus("Update aborted: the download's signature is INVALID (tampered or wrong key). Not imported.", true);
                    return;
                }
                // The temp name is fixed, so each update overwrites the previous download.
                string tmp = Path.Combine(Path.GetTempPath(), "BelneFen-latest.unitypackage");
                File.WriteAllBytes(tmp, bytes);
                // Passing true requests the interactive import dialog, so the update only finishes
                // once the user confirms it, which is what the status text tells them.
                AssetDatabase.ImportPackage(tmp, true);
                SetStatus("Verified v" + BelnezaVersion.Latest + ". Confirm the import dialog to finish updating.", false);
            }
            catch (Exception e)
            {
                // Any failure from the check, the download, verification or the file write lands
                // here and is reported as status text instead of propagating out of OnGUI.
                SetStatus("Update failed: " + e.Message, true);
            }
        }

        // ---------------- account ----------------

        private void DrawAccountCard()
        {
            EditorGUILayout.BeginVertical(BelnezaStyle.Card);
            GUILayout.Label("ACCOUNT", BelnezaStyle.SectionLabel);
            EditorGUILayout.Space(2);
            GUILayout.Label("Sign in on belneza.world, generate an upload token, and paste it here once. The Publisher and My Packages both use it. Browsing and installing never need a token.", BelnezaStyle.Subtitle);
            EditorGUILayout.Space(4);

            // _token is only the editable field; nothing is stored until Save & verify passes it
            // to SetToken.
            _token = EditorGUILayout.PasswordField("Token", _token);
            EditorGUILayout.BeginHorizontal();
            // The button is disabled while the field is empty, so SetToken is never called with an
            // empty string from here.
            using (new EditorGUI.DisabledScope(string.IsNullOrEmpty(_token)))
                if (GUILayout.Button("Save & verify", BelnezaStyle.PrimaryBtn, GUILayout.Width(120)))
                {
                    BelnezaCredentials.SetToken(_token);
                    // Resolve is checked right after the token is stored. Success reloads the
                    // packages under the new token; failure shows the error text
                    // BelnezaCredentials reports.
                    if (BelnezaCredentials.Resolve()) { SetStatus("Signed in as " + BelnezaCredentials.DisplayName + ".", false); Load(); }
                    else SetStatus(BelnezaCredentials.Error, true);
                }
            // Signing out also clears the field and sets _packages to null, so the previous
            // account's packages stop being drawn.
            if (BelnezaCredentials.HasToken && GUILayout.Button("Sign out", BelnezaStyle.SecondaryBtn, GUILayout.Width(80)))
            { BelnezaCredentials.SignOut(); _token = ""; _packages = null; SetStatus("Signed out.", false); }
            EditorGUILayout.EndHorizontal();

            if (BelnezaCredentials.Verified)
            {
                EditorGUILayout.Space(4);
                EditorGUILayout.BeginHorizontal();
                GUILayout.Label("Signed in as", BelnezaStyle.SectionLabel, GUILayout.Width(84));
                GUILayout.Label(BelnezaCredentials.DisplayName + "  (@" + BelnezaCredentials.Username + ")", EditorStyles.boldLabel);
                // Non-dev tokens get a green "verified" chip, and dev tokens get an amber "dev
                // token" chip.
                if (!BelnezaCredentials.IsDev) BelnezaStyle.Chip("verified", BelnezaStyle.Green);
                else BelnezaStyle.Chip("dev token", BelnezaStyle.Amber);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Refresh", BelnezaStyle.SecondaryBtn, GUILayout.Width(72))) Load();
                EditorGUILayout.EndHorizontal();
            }
            EditorGUILayout.EndVertical();
        }

        private void DrawHeader()
        {
            EditorGUILayout.BeginVertical(BelnezaStyle.HeaderBar);
            EditorGUILayout.BeginHorizontal();
            // A fixed 26x26 rect holds the logo, and the letter label is drawn centered over the
            // same rect.
            var box = GUILayoutUtility.GetRect(26, 26, GUILayout.Width(26), GUILayout.Height(26));
            GUI.DrawTexture(box, BelnezaStyle.Logo, ScaleMode.ScaleToFit, true);
            var letter = new GUIStyle(EditorStyles.boldLabel) { alignment = TextAnchor.MiddleCenter, fontSize = 15 };
            letter.normal.textColor = Color.white;
            GUI.Label(box, "S", letter);
            GUILayout.Space(8);
            EditorGUILayout.BeginVertical();
            GUILayout.Label("Belneza Tools", BelnezaStyle.Title);
            GUILayout.Label("Account, your packages, and tool updates", BelnezaStyle.Subtitle);
            EditorGUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            EditorGUILayout.EndHorizontal();
            EditorGUILayout.EndVertical();
        }

        // ============================ my packages ==============================

        [Serializable] private class MyPkg { public string id, version, name, description, status, createdAt, archiveSha, signature; public int downloads; }
        /// <summary>
        /// These classes mirror the JSON from /api/my/packages for JsonUtility, which fills only
        /// public fields and needs the list to sit in a field of a wrapper object, since it cannot
        /// parse a top-level array.
        /// </summary>
        [Serializable] private class MyPkgResponse { public List<MyPkg> packages = new List<MyPkg>(); }
        /// <summary>
        /// Group is not serialized; GroupPackages rebuilds it from _packages on every repaint.
        /// </summary>
        private class Group { public string id, name, description, status, latestVersion; public int versions, downloads; }

        private void DrawPackage(Group g)
        {
            EditorGUILayout.BeginVertical(BelnezaStyle.Card);
            EditorGUILayout.BeginHorizontal();
            GUILayout.Label(g.name, BelnezaStyle.CardTitle);
            GUILayout.Space(6);
            BelnezaStyle.Chip("v" + g.latestVersion, BelnezaStyle.Accent);
            BelnezaStyle.StatusChip(g.status);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Edit & Update", BelnezaStyle.PrimaryBtn, GUILayout.Width(120))) EditAndUpdate(g);
            if (GUILayout.Button("Delete", BelnezaStyle.DangerBtn, GUILayout.Width(70))) Delete(g.id);
            EditorGUILayout.EndHorizontal();
            // The plural is dropped only for exactly one version: 1 gives "version", while 0 or 3
            // give "versions".
            GUILayout.Label(g.id + "   ·   " + g.downloads + " installs   ·   " + g.versions + " version" + (g.versions == 1 ? "" : "s"), BelnezaStyle.Meta);
            if (!string.IsNullOrEmpty(g.description)) GUILayout.Label(g.description, BelnezaStyle.Desc);
            EditorGUILayout.EndVertical();
        }

        /// <summary>
        /// Folds rows that share an id into one Group, keeping first-seen order. Name, description,
        /// status and latestVersion come from the first row seen for that id; versions counts the
        /// rows and downloads sums them. For rows A v2 (5), B v1 (3), A v1 (4), A gets
        /// latestVersion 2, 2 versions and 9 downloads, and is listed before B.
        /// </summary>
        private List<Group> GroupPackages()
        {
            var map = new Dictionary<string, Group>(); var order = new List<string>();
            foreach (var p in _packages)
            {
                if (!map.TryGetValue(p.id, out Group g))
                {
                    g = new Group { id = p.id, name = p.name, description = p.description, status = p.status, latestVersion = p.version };
                    map[p.id] = g; order.Add(p.id);
                }
                g.versions++; g.downloads += p.downloads;
            }
            var list = new List<Group>();
            foreach (var id in order) list.Add(map[id]);
            return list;
        }

        private void Load()
        {
            // Send throws on a non-success status, so a failed request or an unparsable body falls
            // to the catch, which resets _packages to null.
            try { _packages = JsonUtility.FromJson<MyPkgResponse>(Send(HttpMethod.Get, "/api/my/packages", null)).packages; SetStatus(_packages.Count + " package(s).", false); }
            catch (Exception e) { _packages = null; SetStatus("ERROR: " + e.Message, true); }
        }

        private void EditAndUpdate(Group g)
        {
            // Prefer the author's own working copy — never clobber it. If the package is already checked out
            // somewhere in the project, just focus the Publisher on it.
            string local = FindLocalPackageFolder(g.id);
            if (local != null)
            {
                BelnezaPublisherWindow.OpenForFolder(local);
                SetStatus("Opened your local copy of " + g.id + " (" + local + "). Your files are untouched — edit, bump the version, and upload.", false);
                return;
            }
            // Reached only when no folder in the project has a config with this id.
            PullForEdit(g);
        }

        /// <summary>Finds the folder (under Assets) checked out with a .somnipackage.json whose id matches — the author's source of truth.</summary>
        private static string FindLocalPackageFolder(string id)
        {
            // Paths are relative to the working directory, which in the editor is the project
            // root; without an Assets folder there is nothing to search.
            if (!Directory.Exists("Assets")) return null;
            foreach (var cfgFile in Directory.GetFiles("Assets", ".somnipackage.json", SearchOption.AllDirectories))
            {
                // Only a file named exactly .somnipackage.json counts, whatever the search pattern
                // matched.
                if (Path.GetFileName(cfgFile) != ".somnipackage.json") continue;
                // A config that fails to load is skipped so one broken file does not end the
                // search; the first folder whose id matches is returned.
                try
                {
                    // Backslashes become forward slashes so the folder has the Assets/... form
                    // used elsewhere in this window.
                    string dir = Path.GetDirectoryName(cfgFile).Replace('\\', '/');
                    var cfg = BelnezaPackageConfig.Load(dir);
                    if (cfg != null && cfg.id == id) return dir;
                }
                catch { }
            }
            return null;
        }

        /// <summary>Local fallback when the author hasn't checked the package out: pulls the store's version into Assets/#User/&lt;name&gt;.</summary>
        private void PullForEdit(Group g)
        {
            // The row for the exact latest version supplies the archive hash and signature for the
            // download; a stale list may not contain it, hence the reload hint.
            MyPkg row = _packages.Find(p => p.id == g.id && p.version == g.latestVersion);
            if (row == null) { SetStatus("ERROR: version data missing; reload.", true); return; }
            // The folder name is the part after the last dot, so "a.b.widget" gives "widget"; an
            // id without a dot gives LastIndexOf -1, so the whole id is used.
            string name = g.id.Substring(g.id.LastIndexOf('.') + 1);
            string folder = "Assets/#User/" + name;
            // Only an existing folder needs confirmation; a new one is created without asking.
            if (Directory.Exists(folder))
            {
                if (!EditorUtility.DisplayDialog("Pull " + g.id + "?",
                        "This replaces the contents of " + folder + " with the store version of v" + g.latestVersion + " so you can edit it and publish an update.\n\nContinue?",
                        "Pull & overwrite", "Cancel")) return;
            }
            try
            {
                // If the download throws, nothing has been deleted yet, and the catch below just
                // reports the error.
                byte[] bytes = BelnezaStoreClient.DownloadPackage(g.id, g.latestVersion, row.archiveSha, row.signature);
                // the old contents go only once the store's copy is in hand
                if (Directory.Exists(folder)) AssetDatabase.DeleteAsset(folder);
                Directory.CreateDirectory(folder);
                ExtractForEdit(bytes, folder);
                // Refresh makes Unity pick up the written files before the Publisher opens on the
                // folder.
                AssetDatabase.Refresh();
                BelnezaPublisherWindow.OpenForFolder(folder);
                SetStatus("Pulled " + g.id + " v" + g.latestVersion + " into " + folder + ". Edit the assets, bump the version in the Publisher, and upload your update.", false);
            }
            catch (Exception e) { SetStatus("ERROR: " + e.Message, true); }
        }

        /// <summary>
        /// Unpacks the entries under files/ into folder and turns manifest.json into a package
        /// config, so the pulled folder carries the id, version and dependencies the Publisher
        /// reads.
        /// </summary>
        private static void ExtractForEdit(byte[] archive, string folder)
        {
            BelnezaManifest manifest = null;
            using (var ms = new MemoryStream(archive))
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                foreach (var entry in zip.Entries)
                {
                    // manifest.json is parsed, not extracted; continue skips the path handling
                    // below.
                    if (entry.FullName == "manifest.json") { using (var r = new StreamReader(entry.Open())) manifest = JsonUtility.FromJson<BelnezaManifest>(r.ReadToEnd()); continue; }
                    // Entries outside files/ are ignored, and so are directory entries ending in
                    // "/".
                    if (!entry.FullName.StartsWith("files/") || entry.FullName.EndsWith("/")) continue;
                    // For example, "files/Textures/a.png" becomes "Textures/a.png" relative to
                    // folder.
                    string rel = entry.FullName.Substring("files/".Length);
                    if (!BelnezaPackageInstaller.IsSafeRelPath(rel)) continue;
                    string dest = folder + "/" + rel;
                    // Extra guard: destination must stay inside the folder.
                    string basePath = Path.GetFullPath(folder).Replace('\\', '/').TrimEnd('/') + "/";
                    // The trailing slash on basePath stops a sibling such as Assets/#User/widget2
                    // from passing as inside Assets/#User/widget.
                    if (!Path.GetFullPath(dest).Replace('\\', '/').StartsWith(basePath, StringComparison.Ordinal)) continue;
                    // Creates any nested directories for the entry; File.Create then overwrites a
                    // file of the same name.
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    using (var src = entry.Open()) using (var fs = File.Create(dest)) src.CopyTo(fs);
                }
            }
            // Without a manifest the extracted files stay, but no config is written, so
            // FindLocalPackageFolder will not match this folder by id later.
            if (manifest == null) return;
            // A missing author yields empty author strings, and an empty category becomes "other".
            var cfg = new BelnezaPackageConfig
            {
                id = manifest.id, name = manifest.name, version = manifest.version,
                authorUsername = manifest.author != null ? manifest.author.username : "",
                authorDisplayName = manifest.author != null ? manifest.author.displayName : "",
                description = manifest.description,
                category = string.IsNullOrEmpty(manifest.category) ? "other" : manifest.category,
                sourceNamespace = manifest.sourceNamespace
            };
            // Each manifest dependency's version is stored as the config's versionRange.
            if (manifest.dependencies != null) foreach (var d in manifest.dependencies)
                cfg.dependencies.Add(new BelnezaPackageConfig.Dep { id = d.id, versionRange = d.version });
            cfg.Save(folder);
        }

        /// <summary>
        /// The id is URL-escaped for the path, and a successful delete reloads the list so the card
        /// disappears.
        /// </summary>
        private void Delete(string id)
        {
            if (!EditorUtility.DisplayDialog("Delete " + id + "?", "Delete this package and ALL its versions from the store? This cannot be undone.", "Delete", "Cancel")) return;
            try { Send(HttpMethod.Delete, "/api/packages/" + Uri.EscapeDataString(id), null); Load(); }
            catch (Exception e) { SetStatus("ERROR: " + e.Message, true); }
        }

        // ============================ plumbing ==============================

        private string Send(HttpMethod method, string path, string jsonBody)
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                // TrimEnd stops a trailing slash in StoreUrl from doubling up with the leading
                // slash of path.
                var req = new HttpRequestMessage(method, BelnezaConfig.StoreUrl.TrimEnd('/') + path);
                // Uses the stored token, not the text field, so unsaved edits are never sent.
                req.Headers.Add("Authorization", "Bearer " + BelnezaCredentials.Token);
                // A body is attached only when one is given; both callers here pass null.
                if (jsonBody != null) req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                var resp = http.SendAsync(req).Result;
                string body = resp.Content.ReadAsStringAsync().Result;
                // Non-success codes become exceptions carrying the code and body, e.g. "HTTP 404
                // …", which Load and Delete show as status text.
                if (!resp.IsSuccessStatusCode) throw new Exception("HTTP " + (int)resp.StatusCode + " " + body);
                return body;
            }
        }

        /// <summary>
        /// There is a single status slot, so each call replaces the previous message; err selects
        /// the Error box in OnGUI.
        /// </summary>
        private void SetStatus(string m, bool err) { _status = m; _statusError = err; }

        /// <summary>
        /// Edit buffer for the token field, filled from BelnezaCredentials whenever the window
        /// opens or is enabled.
        /// </summary>
        private string _token = "";
        private string _status = "";
        private bool _statusError;
        /// <summary>
        /// null means not loaded or the last load failed, which OnGUI treats differently from an
        /// empty list.
        /// </summary>
        private List<MyPkg> _packages;
        private Vector2 _scroll;
    }
}
