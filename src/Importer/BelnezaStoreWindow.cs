/*
 * An editor window that lists catalogue entries fetched through BelnezaStoreClient, draws each as
 * a card with thumbnail, rating and actions, and routes install, update, uninstall and rating
 * clicks to BelnezaStoreClient, BelnezaPackageInstaller and BelnezaDependencyResolver. Its shared
 * state lives in fields: the detected or pinned world, two installed-lock snapshots (world-bound
 * and standalone), the listing cache, a thumbnail cache and one status message shown under the
 * list. OnEnable detects the world and reads both locks, Refresh loads the listings, and each
 * action that changes installed packages calls ReloadInstalled afterwards so card badges and
 * dependency resolution see the new state. Install and update ask for confirmation before any
 * package archive is downloaded, then install resolved dependencies before the target package.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelneFen.Shared;
using UnityEditor;
using UnityEditorInternal;
using UnityEngine;

namespace BelneFen.Importer
{
    /// <summary>BelneFen browser: detect the world, search/browse, install/update/uninstall, all dep-resolved.</summary>
    public class BelnezaStoreWindow : EditorWindow
    {
        /// <summary>
        /// Replaced as a whole by RefreshList; it starts empty, so the window shows the "No
        /// packages loaded" state until a refresh succeeds. Its StoreListing objects are also
        /// edited in place by RateNow.
        /// </summary>
        private List<StoreListing> _listings = new List<StoreListing>();
        private InstalledLock _installed = new InstalledLock();      // world-bound packages
        private InstalledLock _standalone = new InstalledLock();     // Imported (standalone) packages
        /// <summary>
        /// Null when nothing was detected or pinned; a null world disables Install for categories
        /// that need one and makes the toolbar show "None — choose…".
        /// </summary>
        private WorldInfo _world;
        /// <summary>
        /// An empty status hides the bar; _statusError picks the Error or Info HelpBox style.
        /// </summary>
        private string _status = "";
        private bool _statusError;
        private string _search = "";
        private Vector2 _scroll;
        private GUIStyle _linkStyle;                                 // inline "Show more" — styled like a link
        /// <summary>
        /// All four are built together on first use in EnsureStarStyles, which tests only _starOn
        /// to decide whether that has happened.
        /// </summary>
        private GUIStyle _starOn, _starOff, _starOnBig, _starOffBig; // ★/☆ rating glyphs

        // thumbnails — fetched lazily, cached in-memory
        private readonly Dictionary<string, Texture2D> _thumbs = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Never cleared, not even by Refresh, so an expanded description stays expanded across
        /// catalogue reloads.
        /// </summary>
        private readonly HashSet<string> _expanded = new HashSet<string>();   // description ids expanded via "Show more"

        /// <summary>
        /// Colour for filled stars; empty stars use BelnezaStyle.TextMute.
        /// </summary>
        private static readonly Color StarGold = new Color(0.98f, 0.74f, 0.12f);

        /// <summary>
        /// GetWindow returns the open instance if there is one, so the menu item focuses it instead
        /// of opening a second window.
        /// </summary>
        [MenuItem("BelneFen/BelneFen")]
        public static void Open()
        {
            var w = GetWindow<BelnezaStoreWindow>("Belneza Store");
            w.minSize = new Vector2(520, 460);
        }

        /// <summary>
        /// Listings are not fetched here, so after enabling the list stays empty until Refresh is
        /// pressed.
        /// </summary>
        private void OnEnable()
        {
            _world = BelnezaPackageInstaller.DetectWorld();
            ReloadInstalled();
            BelnezaVersion.EnsureChecked();        // update check
            wantsMouseMove = true;               // hover tracking for the star rating widget
        }

        // World-bound packages live in the world's lock; Imported (standalone) packages in the standalone lock.
        // Reloaded whenever the active world changes, since the two can differ.
        private void ReloadInstalled()
        {
            // With no world the world-bound view is an empty lock, so lookups fall through to the
            // standalone lock.
            _installed = _world != null ? BelnezaPackageInstaller.ReadLock(_world) : new InstalledLock();
            _standalone = BelnezaPackageInstaller.ReadStandaloneLock();
        }

        private InstalledPackage FindInstalled(string id)
        {
            // The world lock is searched first, so if an id appears in both locks the world-bound
            // record wins.
            return _installed.packages.FirstOrDefault(p => p.id == id)
                ?? _standalone.packages.FirstOrDefault(p => p.id == id);
        }

        /// <summary>A package's store category — drives its install path and the world-required check (null if unknown).</summary>
        private string CategoryForId(string id)
        {
            // Searches only the currently loaded listings; a dependency missing from them gets a
            // null category, which Install passes on as categoryOverride.
            var l = _listings.FirstOrDefault(p => p.id == id);
            return l == null ? null : l.category;
        }

        /// <summary>Combined installed view across both locks — for dependency resolution.</summary>
        private InstalledLock CombinedInstalled()
        {
            // A fresh lock holding both lists one after the other, with no de-duplication; the
            // field snapshots themselves are left untouched.
            var d = new InstalledLock();
            d.packages.AddRange(_installed.packages);
            d.packages.AddRange(_standalone.packages);
            return d;
        }

        private void OnFocus() { BelnezaVersion.MaybeCheck(false); }     // re-check when returning to the window

        private void OnGUI()
        {
            // MouseMove events only reach OnGUI because OnEnable sets wantsMouseMove; the repaint
            // re-runs DrawRateRow so its hover preview follows the cursor.
            if (Event.current.type == EventType.MouseMove) Repaint();   // so the ★ rating widget highlights under the cursor
            BelnezaStyle.Init();
            BelnezaStyle.FillBackground(position.width, position.height);
            DrawHeader();
            BelnezaVersion.DrawUpdateBanner();         // "update available" strip, or nothing
            DrawToolbar();
            _scroll = EditorGUILayout.BeginScrollView(_scroll);
            EditorGUILayout.Space(2);

            // The filter is re-run on every OnGUI call. The empty-catalogue test looks at
            // _listings rather than the filtered list, so "no packages" and "no matches" stay
            // distinct.
            var shown = _listings.Where(Matches).ToList();
            if (_listings.Count == 0)
                DrawEmpty("No packages loaded.", "Press Refresh to load the catalogue (is the server running?).");
            else if (shown.Count == 0)
                DrawEmpty("No matches.", "Nothing matches your search.");
            else
                foreach (var pkg in shown) DrawPackageCard(pkg);

            EditorGUILayout.EndScrollView();
            DrawStatusBar();
            BelnezaVersion.DrawFooter();
        }

        // ---------- header / toolbar ----------

        private void DrawHeader()
        {
            EditorGUILayout.BeginVertical(BelnezaStyle.HeaderBar);
            EditorGUILayout.BeginHorizontal();
            DrawLogo();
            GUILayout.Space(8);
            EditorGUILayout.BeginVertical();
            GUILayout.Label("BelneFen", BelnezaStyle.Title);
            GUILayout.Label("Community assets for Somnium Space worlds", BelnezaStyle.Subtitle);
            EditorGUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            EditorGUILayout.EndHorizontal();
            EditorGUILayout.EndVertical();
        }

        private void DrawLogo()
        {
            // A fixed 26×26 rect; the logo texture and the letter label are both drawn into that
            // same rect, so they overlap.
            var r = GUILayoutUtility.GetRect(26, 26, GUILayout.Width(26), GUILayout.Height(26));
            GUI.DrawTexture(r, BelnezaStyle.Logo, ScaleMode.ScaleToFit, true);
            var s = new GUIStyle(EditorStyles.boldLabel) { alignment = TextAnchor.MiddleCenter, fontSize = 15 };
            s.normal.textColor = Color.white;
            GUI.Label(r, "S", s); // the "S" mark over the logo
        }

        private void DrawToolbar()
        {
            EditorGUILayout.BeginHorizontal();
            GUILayout.Label("World: ", BelnezaStyle.Meta, GUILayout.Width(42));

            // A non-empty override guid means the user pinned a world; pinned worlds get a "● "
            // prefix on the button and a different tooltip.
            bool pinned = !string.IsNullOrEmpty(BelnezaPackageInstaller.GetWorldOverrideGuid());
            // Strips the world prefix for the short label, so a root made of the prefix plus "Foo"
            // shows as "Foo"; a root without the prefix is shown in full.
            string shortNs = _world != null && _world.rootNamespace.StartsWith(BelnezaPackageInstaller.WorldNamespacePrefix)
                ? _world.rootNamespace.Substring(BelnezaPackageInstaller.WorldNamespacePrefix.Length)
                : (_world != null ? _world.rootNamespace : null);
            string label = _world != null
                ? ((pinned ? "● " : "") + shortNs)
                : "None — choose…";
            string tip = _world != null
                ? ((pinned ? "Pinned manually. " : "Auto-detected. ") + _world.rootNamespace + "\n" +
                   "Installs to " + BelnezaPackageInstaller.InstallRootFor(_world) + ".\nClick to change or re-detect.")
                : "No " + BelnezaPackageInstaller.WorldNamespacePrefix + "* asmdef found. Click to choose one, or drag your world's .asmdef into the field.";
            if (GUILayout.Button(new GUIContent(label + "  ▾", tip), BelnezaStyle.SecondaryBtn))
                ShowWorldMenu();

            // Manual override — drop/pick ANY .asmdef to treat its assembly as "your world". Authoritative
            // if its root is DorranixSpace.Worlds.* (or has none). Catches the common auto-detect miss
            // (a plain `Assembly-CSharp` world whose asmdef has rootNamespace "") and lets you try any asmdef.
            AssemblyDefinitionAsset currentAsset = (_world != null && !string.IsNullOrEmpty(_world.asmdefGuid))
                ? AssetDatabase.LoadAssetAtPath<AssemblyDefinitionAsset>(AssetDatabase.GUIDToAssetPath(_world.asmdefGuid)) : null;
            // ObjectField hands back the same asset unless the user drops or picks another; it is
            // wider when no world is set, to leave room for the hint.
            var dropped = (AssemblyDefinitionAsset)EditorGUILayout.ObjectField(currentAsset, typeof(AssemblyDefinitionAsset), false,
                GUILayout.Width(_world == null ? 220 : 160));
            // Comparing against the asset shown this frame means PinAsmdef runs only on a real
            // change, not on every repaint.
            if (dropped != null && dropped != currentAsset) PinAsmdef(AssetDatabase.GetAssetPath(dropped));
            if (_world == null) GUILayout.Label("← drop your world's .asmdef", BelnezaStyle.Meta);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Refresh", BelnezaStyle.PrimaryBtn, GUILayout.Width(80))) RefreshList();
            EditorGUILayout.EndHorizontal();

            // One-click world fix: if the detected world's Root Namespace isn't DorranixSpace.Worlds.*,
            // packages can't install. Offering the repair here avoids the failure mode entirely.
            if (_world != null && !BelnezaPackageInstaller.WorldRootValid(_world))
            {
                EditorGUILayout.Space(4);
                EditorGUILayout.BeginHorizontal(BelnezaStyle.Card);
                // Computed on each repaint while the warning is visible, because it feeds the
                // button's tooltip.
                string fixRoot = BelnezaPackageInstaller.SuggestWorldRoot(_world);
                GUILayout.Label("This world's Root Namespace is '" +
                    (string.IsNullOrEmpty(_world.rootNamespace) ? "(empty)" : _world.rootNamespace) +
                    "'. Somnium needs '" + BelnezaPackageInstaller.WorldNamespacePrefix + "*' before packages can install.", BelnezaStyle.Meta);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button(new GUIContent("Fix world namespace",
                        "Sets the Root Namespace on your world asmdef to '" + fixRoot + "'."), BelnezaStyle.PrimaryBtn, GUILayout.Width(150)))
                {
                    try
                    {
                        // FixWorldRoot returns the namespace it set; the world is then re-detected
                        // so _world carries the new root and this warning disappears on the next
                        // frame.
                        string done = BelnezaPackageInstaller.FixWorldRoot(_world.asmdefGuid);
                        _world = BelnezaPackageInstaller.DetectWorld();
                        SetStatus("World Root Namespace set to '" + done + "'. You can install now.", false);
                    }
                    catch (Exception ex) { SetStatus("Couldn't fix the world namespace: " + ex.Message, true); }
                }
                EditorGUILayout.EndHorizontal();
            }
            EditorGUILayout.Space(4);
            // Only stores the text; Matches applies it when OnGUI next filters the list.
            _search = EditorGUILayout.TextField(_search, EditorStyles.toolbarSearchField);
            // Plain placeholder hint for the search box.
            if (string.IsNullOrEmpty(_search) && Event.current.type == EventType.Repaint)
            {
                // GetLastRect is the search field's rect, and the hint is drawn only in the
                // Repaint pass, only while the field is empty.
                var hint = GUILayoutUtility.GetLastRect();
                hint.x += 16; // after the magnifier icon
                GUI.Label(hint, "Search packages…", BelnezaStyle.Meta);
            }
            BelnezaStyle.DividerLine();
            EditorGUILayout.Space(4);
        }

        // ---------- worlds ----------

        private void ShowWorldMenu()
        {
            var menu = new GenericMenu();
            // An empty override guid means auto-detect mode, which becomes the checked item.
            string cur = BelnezaPackageInstaller.GetWorldOverrideGuid();
            bool auto = string.IsNullOrEmpty(cur);

            menu.AddItem(new GUIContent("Auto-detect"), auto, () =>
            {
                // Clearing the override before re-detecting lets DetectWorld pick the world
                // itself; the status is error-styled when nothing was found.
                BelnezaPackageInstaller.SetWorldOverride(null);
                _world = BelnezaPackageInstaller.DetectWorld();
                ReloadInstalled();
                SetStatus(_world != null ? "Auto-detect  ->  " + _world.rootNamespace
                          : "No " + BelnezaPackageInstaller.WorldNamespacePrefix + "* asmdef found under Assets.", _world == null);
            });

            // The separator is added only when at least one detected world follows the Auto-detect
            // item.
            var worlds = BelnezaPackageInstaller.DetectWorlds();
            if (worlds.Count > 0) menu.AddSeparator("");
            foreach (var w in worlds)
            {
                // A world is ticked only in pinned mode and only when its asmdef guid equals the
                // stored override.
                bool isCur = !auto && cur == w.asmdefGuid;
                // Each foreach iteration has its own w, so every menu item's lambda pins the world
                // it was built for.
                menu.AddItem(new GUIContent(w.rootNamespace + "   (" + w.folder + ")"), isCur, () =>
                {
                    BelnezaPackageInstaller.SetWorldOverride(w.asmdefGuid);
                    _world = w;
                    ReloadInstalled();
                    SetStatus("World pinned: " + w.rootNamespace + "  ->  installs to " + BelnezaPackageInstaller.InstallRootFor(w), false);
                });
            }
            if (worlds.Count == 0)
                menu.AddDisabledItem(new GUIContent("No world asmdefs found — drop yours in the field to the right"));
            menu.ShowAsContext();
        }

        // Pin ANY .asmdef as the world — the fix for a failed detection when your project has no
        // DorranixSpace.Worlds.* asmdef. Loose parse so even a root-less asmdef works; it must still have a name.
        private void PinAsmdef(string path)
        {
            // A null result leaves _world and the override as they were and reports an error
            // status.
            var w = BelnezaPackageInstaller.WorldFromAsmdefLoose(path);
            if (w == null)
            {
                SetStatus("That asmdef has no usable name/rootNamespace (or is an installed package's).", true);
                return;
            }
            // The override is stored first, then _world switches and ReloadInstalled reads that
            // world's lock.
            BelnezaPackageInstaller.SetWorldOverride(w.asmdefGuid);
            _world = w;
            ReloadInstalled();
            // A root outside DorranixSpace.Worlds.* is still pinned but reported as an error-styled
            // warning.
            if (!BelnezaPackageInstaller.WorldRootValid(w))
                SetStatus("Pinned " + w.rootNamespace + " — note: its root doesn't start with " + BelnezaPackageInstaller.WorldNamespacePrefix +
                    ", which Somnium requires for world uploads.", true);
            else
                SetStatus("World pinned: " + w.rootNamespace + "  ->  installs to "
                          + BelnezaPackageInstaller.InstallRootFor(w), false);
        }

        // ---------- package list ----------

        private void DrawPackageCard(StoreListing pkg)
        {
            // Looks the package up in both locks; an update is offered when
            // CompareVersions(listing version, installed version) is positive.
            var installed = FindInstalled(pkg.id);
            bool updateAvailable = installed != null && BelnezaPackageInstaller.CompareVersions(pkg.version, installed.version) > 0;

            EditorGUILayout.BeginVertical(BelnezaStyle.Card);
            EditorGUILayout.BeginHorizontal();
            DrawThumb(pkg);
            GUILayout.Space(12);
            EditorGUILayout.BeginVertical();

            EditorGUILayout.BeginHorizontal();
            GUILayout.Label(pkg.name, BelnezaStyle.CardTitle);
            GUILayout.Space(6);
            BelnezaStyle.Chip("v" + pkg.version, BelnezaStyle.Accent);
            // The "installed" and "update" chips never appear together: "installed" needs no
            // update to be available.
            if (installed != null && !updateAvailable) BelnezaStyle.Chip("installed", BelnezaStyle.Green);
            if (updateAvailable) BelnezaStyle.Chip("update", BelnezaStyle.Amber);
            GUILayout.Space(2);
            BelnezaStyle.Chip(BelnezaStyle.CategoryLabel(pkg.category), BelnezaStyle.TextMute);
            GUILayout.FlexibleSpace();
            GUILayout.Label("by " + pkg.author, BelnezaStyle.Meta);
            EditorGUILayout.EndHorizontal();

            GUILayout.Label(pkg.id, BelnezaStyle.IdText);
            if (!string.IsNullOrEmpty(pkg.description))
            {
                EditorGUILayout.Space(2);
                // The flattened text is used only for the length test and the truncated preview;
                // the unmodified description, line breaks included, is shown when short or
                // expanded.
                string flat = Flatten(pkg.description);
                // For example, a 200-character flattened description shows about 160 characters
                // plus an ellipsis and a "Show more" link, while a 120-character one shows in full
                // with no link.
                bool longText = flat.Length > 160;
                bool open = _expanded.Contains(pkg.id);
                GUILayout.Label(longText && !open ? Truncate(flat, 160) : pkg.description, BelnezaStyle.Desc);
                if (longText)
                {
                    EnsureLinkStyle();
                    if (GUILayout.Button(open ? "Show less" : "Show more", _linkStyle, GUILayout.ExpandWidth(false)))
                    {
                        // Toggles the id in _expanded; the new state applies from the next layout
                        // pass.
                        if (open) _expanded.Remove(pkg.id); else _expanded.Add(pkg.id);
                    }
                }
            }
            EditorGUILayout.Space(6);

            EditorGUILayout.BeginHorizontal();
            GUILayout.Label(pkg.downloads + " installs   ·   " + SizeStr(pkg.archiveSize), BelnezaStyle.Meta);
            GUILayout.Space(10);
            // Inline stars show the catalogue average, not the user's own rating.
            DrawStarsInline(pkg.ratingAvg, pkg.ratingCount);
            GUILayout.FlexibleSpace();
            DrawActions(pkg, installed, updateAvailable);
            EditorGUILayout.EndHorizontal();

            // Rate row — only for packages you HAVE installed, and only when logged in.
            if (installed != null && BelnezaCredentials.HasToken)
            {
                EditorGUILayout.Space(2);
                DrawRateRow(pkg);
            }

            EditorGUILayout.EndVertical();
            EditorGUILayout.EndHorizontal();
            EditorGUILayout.EndVertical();
            // Draws around the outer vertical group just closed, which is the whole card.
            BelnezaStyle.OutlineLastRect();
        }

        private void EnsureStarStyles()
        {
            // _starOn acts as the flag for all four styles, which are always created together
            // below.
            if (_starOn != null) return;
            _starOn = new GUIStyle(EditorStyles.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
            _starOn.normal.textColor = StarGold;
            // Copies of _starOn keep its size and alignment and change only the colour or font
            // size.
            _starOff = new GUIStyle(_starOn); _starOff.normal.textColor = BelnezaStyle.TextMute;
            _starOnBig = new GUIStyle(_starOn) { fontSize = 17 };
            _starOffBig = new GUIStyle(_starOff) { fontSize = 17 };
        }

        private void DrawStarsInline(float avg, int count)
        {
            // With no ratings the average is ignored and a text label takes the stars' place.
            if (count <= 0) { GUILayout.Label("no ratings", BelnezaStyle.Meta); return; }
            EnsureStarStyles();
            // Mathf.RoundToInt rounds halves to even, so 3.6 gives 4 filled stars, 2.5 gives 2 and
            // 3.5 gives 4; the clamp keeps the count within 0–5.
            int n = Mathf.Clamp(Mathf.RoundToInt(avg), 0, 5);
            for (int i = 1; i <= 5; i++)
                GUI.Label(GUILayoutUtility.GetRect(13, 16, GUILayout.Width(13), GUILayout.Height(16)), i <= n ? "★" : "☆", i <= n ? _starOn : _starOff);
            GUILayout.Space(5);
            // One decimal place plus the count, e.g. 3.6 from 12 ratings reads "3.6  (12)".
            GUILayout.Label(avg.ToString("0.0") + "  (" + count + ")", BelnezaStyle.Meta);
        }

        private void DrawRateRow(StoreListing pkg)
        {
            EnsureStarStyles();
            EditorGUILayout.BeginHorizontal();
            GUILayout.Label("Your rating", BelnezaStyle.Meta, GUILayout.Width(68));
            // The five rects are reserved before anything is drawn, so the hover test can choose
            // every glyph in one pass.
            var rects = new Rect[5];
            for (int i = 0; i < 5; i++) rects[i] = GUILayoutUtility.GetRect(21, 19, GUILayout.Width(21), GUILayout.Height(19));
            int hover = 0;
            // hover becomes the 1-based index of the star under the mouse, or stays 0 when the
            // pointer is outside all five; each star also gets a link cursor.
            for (int i = 0; i < 5; i++) { if (rects[i].Contains(Event.current.mousePosition)) hover = i + 1; EditorGUIUtility.AddCursorRect(rects[i], MouseCursor.Link); }
            // The hover preview takes precedence over the saved rating; a myRating of 0 leaves all
            // stars empty.
            int shown = hover > 0 ? hover : pkg.myRating;
            for (int i = 0; i < 5; i++)
            {
                bool on = (i + 1) <= shown;
                GUI.Label(rects[i], on ? "★" : "☆", on ? _starOnBig : _starOffBig);
            }
            // Only a left-button MouseDown over a star submits; Use() consumes the event so no
            // other control on the card handles the same click.
            if (hover > 0 && Event.current.type == EventType.MouseDown && Event.current.button == 0)
            {
                RateNow(pkg, hover);
                Event.current.Use();
            }
            GUILayout.Space(6);
            GUILayout.Label(pkg.myRating > 0 ? "(" + pkg.myRating + "/5)" : "not rated yet", BelnezaStyle.Meta);
            GUILayout.FlexibleSpace();
            EditorGUILayout.EndHorizontal();
        }

        private void RateNow(StoreListing pkg, int stars)
        {
            try
            {
                // Runs synchronously inside OnGUI; the reply's average, count and the user's own
                // rating are written back into the cached listing, so the card updates without a
                // Refresh.
                var r = BelnezaStoreClient.RatePackage(pkg.id, stars);
                pkg.ratingAvg = r.avg; pkg.ratingCount = r.count; pkg.myRating = r.mine;
                SetStatus("Rated " + pkg.name + " " + stars + "/5.", false);
            }
            catch (Exception ex) { SetStatus("Rating failed: " + ex.Message, true); }
        }

        private void DrawActions(StoreListing pkg, InstalledPackage installedRec, bool updateAvailable)
        {
            if (installedRec == null)
            {
                // Whether a world is needed depends on the package category; the button is
                // disabled and the hint shown only when one is needed and _world is null.
                bool needsWorld = BelnezaPackageInstaller.CategoryNeedsWorld(pkg.category);
                using (new EditorGUI.DisabledScope(needsWorld && _world == null))
                    if (GUILayout.Button("Install", BelnezaStyle.PrimaryBtn, GUILayout.Width(84))) Install(pkg);
                if (needsWorld && _world == null)
                    GUILayout.Label("needs a world", BelnezaStyle.Meta);
            }
            else
            {
                if (updateAvailable)
                {
                    // Update appears only with a newer listed version, while Uninstall is offered
                    // for every installed package.
                    if (GUILayout.Button("Update to v" + pkg.version, BelnezaStyle.PrimaryBtn, GUILayout.Width(120))) UpdatePackage(pkg);
                    GUILayout.Space(4);
                }
                if (GUILayout.Button("Uninstall", BelnezaStyle.DangerBtn, GUILayout.Width(84))) Uninstall(pkg.id);
            }
        }

        // Thumbnail well — downloaded from the server, cached in memory.
        private void DrawThumb(StoreListing pkg)
        {
            // A fixed 104×78 well; ScaleAndCrop fills it and crops any image whose aspect ratio
            // differs.
            var r = GUILayoutUtility.GetRect(104, 78, GUILayout.Width(104), GUILayout.Height(78));
            var tex = GetThumb(pkg);
            if (tex != null)
                GUI.DrawTexture(r, tex, ScaleMode.ScaleAndCrop);
            else
            {
                EditorGUI.DrawRect(r, BelnezaStyle.Divider);
                GUI.Label(r, "no image", EditorStyles.centeredGreyMiniLabel);
            }
            // 1px light border so it reads as a framed thumbnail
            EditorGUI.DrawRect(new Rect(r.x, r.y, r.width, 1), BelnezaStyle.CardBorder);
            EditorGUI.DrawRect(new Rect(r.x, r.yMax - 1, r.width, 1), BelnezaStyle.CardBorder);
            EditorGUI.DrawRect(new Rect(r.x, r.y, 1, r.height), BelnezaStyle.CardBorder);
            EditorGUI.DrawRect(new Rect(r.xMax - 1, r.y, 1, r.height), BelnezaStyle.CardBorder);
        }

        private Texture2D GetThumb(StoreListing pkg)
        {
            // Listings without an image never trigger a download or add a cache entry.
            if (!pkg.hasImage) return null;
            string key = pkg.id + "@" + pkg.version;                 // re-fetch when the version (and so the image) changes
            if (_thumbs.TryGetValue(key, out var t)) return t;
            // The null placeholder goes in before the fetch, so a failed or undecodable download
            // stays cached as null and later frames return it without retrying until RefreshList
            // clears the cache.
            _thumbs[key] = null;                                      // don't retry a failed fetch every frame
            try
            {
                // The download is synchronous and happens during OnGUI, once per key.
                byte[] bytes = BelnezaStoreClient.DownloadImage(pkg.id, pkg.version);
                if (bytes != null)
                {
                    // The 2×2 size is only a starting size that LoadImage replaces;
                    // HideAndDontSave keeps the texture out of saved scenes, and RefreshList
                    // destroys these textures explicitly.
                    var tex = new Texture2D(2, 2) { hideFlags = HideFlags.HideAndDontSave };
                    if (tex.LoadImage(bytes)) _thumbs[key] = tex;
                }
            }
            catch { /* leave null — card shows the "no image" well */ }
            return _thumbs[key];
        }

        private void EnsureLinkStyle()
        {
            if (_linkStyle != null) return;
            // Built once; the accent colour with a hover colour makes the button read as an inline
            // link.
            _linkStyle = new GUIStyle(EditorStyles.miniLabel)
            {
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(0, 0, 2, 2),
                margin = new RectOffset(0, 0, 1, 2),
            };
            _linkStyle.normal.textColor = BelnezaStyle.Accent;
            _linkStyle.hover.textColor = BelnezaStyle.AccentHover;
        }

        private static string Flatten(string s)
        {
            // Line breaks become spaces, then runs of spaces collapse: "a\r\nb" becomes "a  b" and
            // then "a b".
            string flat = s.Replace("\r", " ").Replace("\n", " ").Trim();
            while (flat.Contains("  ")) flat = flat.Replace("  ", " ");
            return flat;
        }

        // Cut at a word boundary near `max` and add an ellipsis, so "Show more" has something to reveal.
        private static string Truncate(string flat, int max)
        {
            if (flat.Length <= max) return flat;
            // Only reached when the text is longer than max, so the backward search for a space
            // starts at index max.
            int cut = flat.LastIndexOf(' ', Mathf.Min(max, flat.Length - 1));
            // With no space in the second half the cut falls at max: with max 160, a last space at
            // 150 cuts there, but one at 70 (or none, giving -1) cuts at 160.
            if (cut < max / 2) cut = max;
            // Trailing spaces are trimmed so the ellipsis sits right after the last word.
            return flat.Substring(0, cut).TrimEnd() + "…";
        }

        private void DrawEmpty(string big, string small)
        {
            EditorGUILayout.Space(40);
            // Centred copies of the shared styles, made on every call.
            var a = new GUIStyle(BelnezaStyle.CardTitle) { alignment = TextAnchor.MiddleCenter };
            var b = new GUIStyle(BelnezaStyle.Subtitle) { alignment = TextAnchor.MiddleCenter };
            GUILayout.Label(big, a);
            GUILayout.Label(small, b);
        }

        private void DrawStatusBar()
        {
            if (string.IsNullOrEmpty(_status)) return;
            EditorGUILayout.HelpBox(_status, _statusError ? MessageType.Error : MessageType.Info);
        }

        // ---------- logic ----------

        private bool Matches(StoreListing p)
        {
            // An empty query matches everything; otherwise it is a case-insensitive substring test
            // on name, id, author or description, with null fields treated as empty.
            if (string.IsNullOrEmpty(_search)) return true;
            string q = _search.ToLowerInvariant();
            return (p.name ?? "").ToLowerInvariant().Contains(q)
                || (p.id ?? "").ToLowerInvariant().Contains(q)
                || (p.author ?? "").ToLowerInvariant().Contains(q)
                || (p.description ?? "").ToLowerInvariant().Contains(q);
        }

        /// <summary>
        /// Binary units: 500 gives "500 B", 1536 gives "1.5 KB", 3,145,728 gives "3.00 MB".
        /// </summary>
        private static string SizeStr(long n)
        {
            if (n < 1024) return n + " B";
            if (n < 1024 * 1024) return (n / 1024f).ToString("0.0") + " KB";
            return (n / (1024f * 1024f)).ToString("0.00") + " MB";
        }

        /// <summary>
        /// Only sets the fields; callers that need the message on screen during a long operation
        /// call Repaint themselves.
        /// </summary>
        private void SetStatus(string msg, bool error) { _status = msg; _statusError = error; }

        private void RefreshList()
        {
            try
            {
                // If ListPackages throws, the previous listings and thumbnails are left in place
                // and only the status changes.
                _listings = BelnezaStoreClient.ListPackages().packages;
                // Cached textures were created with HideAndDontSave, so they are destroyed
                // explicitly here before the cache is emptied.
                foreach (var old in _thumbs.Values) if (old != null) DestroyImmediate(old);
                _thumbs.Clear();                 // re-fetch thumbs in case a listing's image changed
                ReloadInstalled();
                SetStatus(_listings.Count + " package(s).", false);
            }
            catch (Exception ex)
            {
                // Root unwraps to the innermost exception, whose message is usually the most
                // specific one.
                SetStatus("ERROR: " + Root(ex).Message, true);
            }
        }

        // ---------- install/update/uninstall flows (code-execution → explicit user confirmation) ----------

        /// <summary>Ask before downloading/installing — packages can contain C# that compiles AND RUNS in the editor.</summary>
        private static bool ConfirmCodeExecution(StoreListing pkg, string verb)
        {
            // Returns true only for the button labelled with the verb; UpdatePackage uses this
            // dialog, while Install uses ConfirmInstall, which also lists the dependencies.
            return EditorUtility.DisplayDialog(
                verb + " " + pkg.name + "?",
                pkg.name + " (" + pkg.id + " v" + pkg.version + ") by " + pkg.author + " contains C# scripts that will be compiled and RUN inside your Unity editor, with full access to your project and computer.\n\n" +
                "Only install packages from authors you trust.",
                verb, "Cancel");
        }

        /// <summary>Re-fetch this package so we don't act on stale listing data. Falls back to the cached row if offline.</summary>
        private StoreListing FreshListing(StoreListing cached)
        {
            try
            {
                // Fetches the whole catalogue to find one id; a missing id or any failure falls
                // back to the listing the card already had.
                return BelnezaStoreClient.ListPackages().packages.FirstOrDefault(p => p.id == cached.id) ?? cached;
            }
            catch { return cached; }
        }

        private void Install(StoreListing pkg)
        {
            try
            {
                // The order is: fresh listing, package detail, dependency resolution,
                // confirmation, then dependencies and the package itself; everything before the
                // dialog reads metadata only.
                pkg = FreshListing(pkg);
                // Resolve required dependencies + their conflicts BEFORE confirming — the user should see
                // exactly what's about to be compiled and run (and any version clash) with the install.
                var detail = BelnezaStoreClient.GetPackage(pkg.id);
                // Prefers the version matching the listing and otherwise takes the first entry of
                // the versions list; with no versions at all, null dependencies go to the
                // resolver.
                var listedVersion = detail.versions.Find(v => v.version == pkg.version)
                              ?? (detail.versions.Count > 0 ? detail.versions[0] : null);
                // Resolved against both locks together, so a dependency installed either
                // world-bound or standalone counts as present.
                var toInstall = BelnezaDependencyResolver.ResolveDependencies(listedVersion != null ? listedVersion.manifest?.dependencies : null, CombinedInstalled());
                if (!ConfirmInstall(pkg, toInstall)) { SetStatus("Cancelled.", false); return; }

                foreach (var dep in toInstall)      // dependencies first (the server bundles none)
                {
                    SetStatus("Installing dependency " + dep.id + " v" + dep.version + "…", false);
                    Repaint();
                    // Dependencies never replace an existing install; each one takes its category
                    // from the loaded listings.
                    BelnezaPackageInstaller.Install(BelnezaStoreClient.DownloadPackage(dep.id, dep.version, dep.archiveSha, dep.signature), _world, replaceExisting: false, categoryOverride: CategoryForId(dep.id));
                    // Reloading after each dependency keeps the lock snapshots current even if a
                    // later step throws.
                    ReloadInstalled();
                }
                SetStatus("Downloading " + pkg.id + "…", false);
                Repaint();
                var got = BelnezaStoreClient.DownloadPackage(pkg.id, pkg.version, pkg.archiveSha, pkg.signature);
                var rec = BelnezaPackageInstaller.Install(got, _world, replaceExisting: false, categoryOverride: pkg.category);
                ReloadInstalled();
                // A package installed under StandaloneRoot is standalone; any other folder counts
                // as world-bound.
                bool worldPkg = !rec.folder.StartsWith(BelnezaPackageInstaller.StandaloneRoot);
                // Only world-bound installs are offered asmdef references; standalone ones get an
                // empty note.
                var refNote = worldPkg ? OfferWorldReferences(listedVersion != null ? listedVersion.manifest : null) : "";
                string installNote = worldPkg ? ". Check the console compiles clean before uploading your world." : ". Installed to " + BelnezaPackageInstaller.StandaloneRoot + " (standalone, not tied to a world).";
                string usingLine = worldPkg && !string.IsNullOrEmpty(rec.bakedNamespace)
                    ? "\nTo use it from your own scripts:  using " + rec.bakedNamespace + ";  (copied to clipboard)" : "";
                // The clipboard is written only when the using hint is shown, i.e. for a
                // world-bound package with a baked namespace.
                if (usingLine.Length > 0) EditorGUIUtility.systemCopyBuffer = "using " + rec.bakedNamespace + ";";
                // For example, a package with two dependencies reports "Installed id@version + 2
                // dependency(ies)" followed by the install note, any reference note and the using
                // hint.
                SetStatus("Installed " + rec.id + "@" + rec.version +
                          (toInstall.Count > 0 ? " + " + toInstall.Count + " dependency(ies)" : "") + installNote + refNote + usingLine, false);
            }
            catch (Exception ex) { SetStatus("ERROR: " + Root(ex).Message, true); }
        }

        /// <summary>Offer the packages this one suggests / that its scripts use. Primary source: the manifest's
        /// suggested references. Fallback: the stripped neutral asmdef refs. Either way ADD-ONLY (never removes), always
        /// asks, includes only assemblies your project already has.</summary>
        private string OfferWorldReferences(BelnezaManifest manifest)
        {
            try
            {
                // Manifest suggestions come first, then the installer's LastStrippedAsmdefRefs,
                // combined into one list without de-duplication here.
                var wanted = new List<SuggestedRef>();
                if (manifest != null && manifest.suggestedReferences != null) wanted.AddRange(manifest.suggestedReferences);
                wanted.AddRange(BelnezaPackageInstaller.LastStrippedAsmdefRefs);
                // With nothing to suggest there is no dialog and the note is empty.
                if (wanted.Count == 0) return "";
                // ComputeMissingWorldRefs splits the wanted references into addable ones, which
                // the project has, and unavailable names, which it lacks.
                var m = BelnezaPackageInstaller.ComputeMissingWorldRefs(_world, wanted);
                if (m.addable.Count > 0)
                {
                    // Joined with bullet separators; the dialog text supplies the first bullet, so
                    // two names show as two bulleted lines.
                    string names = string.Join("\n  • ", m.addable.ConvertAll(r => r.name));
                    if (EditorUtility.DisplayDialog(
                            "Add assembly references?",
                            "This package's scripts likely need assemblies your world doesn't reference yet:\n\n  • " + names +
                            "\n\nAdd them to your world's asmdef? This only ADDS references (nothing is removed or replaced), and only to assemblies already in your project.",
                            "Add references", "Skip"))
                        BelnezaPackageInstaller.AddWorldReferences(_world, m.addable);
                }
                // The unavailable note is returned whichever button was chosen, since those
                // assemblies cannot be added at all.
                if (m.unavailable.Count > 0)
                    return "\nNote: this package may also need " + string.Join(", ", m.unavailable) + ", which your project doesn't have — it may not compile until you install those.";
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the surrounding install or update still reports
                // success.
                Debug.LogWarning("[BelneFen] reference suggestion failed (install unaffected): " + ex.Message);
            }
            return "";
        }

        private static bool ConfirmInstall(StoreListing target, List<ResolvedPackage> deps)
        {
            // The target is listed first, then each resolved dependency with its version, so the
            // dialog names everything that will compile.
            string what = "  • " + target.name + " (" + target.id + " v" + target.version + ")";
            if (deps.Count > 0)
            {
                what += "\n\nRequired dependencies:";
                foreach (var d in deps) what += "\n  • " + d.id + " v" + d.version;
            }
            return EditorUtility.DisplayDialog(
                "Install " + target.name + "?",
                "These package(s) will be installed, and their C# compiled and RUN inside your Unity editor with full access to your project and computer:\n\n" + what +
                "\n\nOnly install packages from authors you trust.", "Install", "Cancel");
        }

        private void UpdatePackage(StoreListing pkg)
        {
            // Confirmation happens before the fresh listing is fetched, so the dialog shows the id
            // and version from the card's cached listing.
            if (!ConfirmCodeExecution(pkg, "Update")) { SetStatus("Cancelled.", false); return; }
            try
            {
                pkg = FreshListing(pkg);
                SetStatus("Updating " + pkg.id + " to v" + pkg.version + "…", false);
                Repaint();
                // Dependencies the new version adds are installed first, as on install.
                var newVersion = BelnezaStoreClient.GetPackage(pkg.id).versions.Find(x => x.version == pkg.version);
                foreach (var dep in BelnezaDependencyResolver.ResolveDependencies(newVersion != null ? newVersion.manifest?.dependencies : null, CombinedInstalled()))
                {
                    // Dependencies are installed with the same calls and options as in Install,
                    // reloading the locks after each one.
                    BelnezaPackageInstaller.Install(BelnezaStoreClient.DownloadPackage(dep.id, dep.version, dep.archiveSha, dep.signature), _world, replaceExisting: false, categoryOverride: CategoryForId(dep.id));
                    ReloadInstalled();
                }
                var got = BelnezaStoreClient.DownloadPackage(pkg.id, pkg.version, pkg.archiveSha, pkg.signature);
                // Update takes the category directly instead of through categoryOverride.
                var rec = BelnezaPackageInstaller.Update(got, _world, pkg.category);
                ReloadInstalled();
                string refNote = "";
                // The same folder test as in Install decides whether the package is world-bound.
                if (!rec.folder.StartsWith(BelnezaPackageInstaller.StandaloneRoot))
                {
                    // The new version's manifest was fetched above for its dependencies.
                    refNote = OfferWorldReferences(newVersion != null ? newVersion.manifest : null);
                }
                SetStatus("Updated " + rec.id + " to v" + rec.version + "." + refNote, false);
            }
            catch (Exception ex) { SetStatus("ERROR: " + Root(ex).Message, true); }
        }

        private void Uninstall(string id)
        {
            // Uninstalls by id against the current world, then reloads both locks so the card
            // reverts to its Install button.
            try { BelnezaPackageInstaller.Uninstall(id, _world); ReloadInstalled(); SetStatus("Uninstalled " + id + ".", false); }
            catch (Exception ex) { SetStatus("ERROR: " + Root(ex).Message, true); }
        }

        /// <summary>
        /// Follows InnerException to the end: a wrapper around an inner error yields the inner
        /// error, whose message is shown in the status.
        /// </summary>
        private static Exception Root(Exception e) { while (e.InnerException != null) e = e.InnerException; return e; }
    }
}
