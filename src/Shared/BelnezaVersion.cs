using System;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;
using UnityEditor;

namespace BelneFen.Shared
{
    /// Checks the store's /api/tools/version for a newer build of these tools
    /// and carries the publisher's signature so the updater can refuse a
    /// payload that wasn't signed.
    public static class BelnezaVersion
    {
        // ONE constant, every window reads it. A leftover duplicate here is
        // how the tools started reporting 1.1.9 while Editor/BelnezaTools.cs
        // said 1.1.7.
        public const string Current = "1.2.18";

        /// <summary>
        /// SessionState lives for one editor session: it survives domain reloads but is gone after
        /// a restart.
        /// </summary>
        const string KeyLast = "Belneza.Ver.LastTicks";
        const string KeyLatest = "Belneza.Ver.Latest";
        const string KeyNotes = "Belneza.Ver.Notes";
        const string KeySig = "Belneza.Ver.Sig";

        public static string Latest { get; private set; }
        public static string Notes { get; private set; }
        public static string Signature { get; private set; }
        public static bool Checked { get; private set; }
        public static bool UpdateAvailable { get; private set; }

        public static string DownloadUrl => BelnezaConfig.StoreUrl.TrimEnd('/') + "/BelneFen.unitypackage";
        static string VersionUrl => BelnezaConfig.StoreUrl.TrimEnd('/') + "/api/tools/version";

        // How stale the cached answer may get before we ask again. Unity
        // re-runs OnEditorLoad on every domain reload (tens of HttpClient
        // instantiations per session), so this has to be generous.
        static readonly TimeSpan AutoThrottle = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Volatile because Task.Run writes these on a worker thread and Pump reads them on the
        /// main thread.
        /// </summary>
        static volatile bool _fetching;
        static volatile string _pending;

        // Runs the moment Unity loads the editor, not when the window opens,
        // so a new build gets noticed without the user having to go looking.
        [InitializeOnLoadMethod]
        static void OnEditorLoad()
        {
            LoadCached();                                   // instant: paint last known answer
            // Pump runs on the main thread, where SessionState and Repaint may be called; the
            // worker only fills _pending.
            EditorApplication.update += Pump;
            MaybeCheck();
        }

        /// Hit the network only when the cached answer is stale. This is
        /// what removes the startup hitch: the old version did a blocking
        /// .Result HTTP call on the main thread plus seven PlayerPrefs
        /// writes on every single editor load.
        public static void MaybeCheck(bool force = false)
        {
            // Only one request in flight at a time.
            if (_fetching) return;
            // Calls within 10 minutes of the last check return early; on a fresh session LastCheck
            // is effectively MinValue, so the first call always goes out.
            if (!force && DateTime.UtcNow - LastCheck < AutoThrottle) return;

            _fetching = true;
            // Cleared before starting, so Pump cannot consume an earlier result as this one's.
            _pending = null;
            var url = VersionUrl;

            Task.Run(() =>
            {
                try
                {
                    // The catch below is deliberate: every failure mode (offline,
                    // slow, bad URL) lands in the same place, "can't tell, so
                    // don't claim an update is available".
                    using (var http = new HttpClient())
                    {
                        http.Timeout = TimeSpan.FromSeconds(10);
                        // Null means "still waiting" and "" means "failed", so a body always
                        // becomes non-null here and Pump can tell the two apart.
                        _pending = http.GetStringAsync(url).Result ?? "";
                    }
                }
                catch { _pending = ""; }
            });
        }

        /// Called from a window's OnGUI so readers get current data without
        /// triggering a fetch themselves.
        public static void EnsureChecked() { MaybeCheck(); }

        /// Preferences > Belneza calls this. Must actually wait: the old
        /// version returned immediately and reported "checked" before any
        /// answer existed.
        public static void Check()
        {
            try
            {
                using (var http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(10);
                    // Blocks the main thread for up to the 10 s timeout.
                    Apply(http.GetStringAsync(VersionUrl).Result);
                }
            }
            catch { }
            Checked = true;      // a known result either way, don't display stale info as current
            // Resets the throttle window so an automatic check does not follow straight after.
            LastCheck = DateTime.UtcNow;
        }

        /// Lands the answer from the background request on the main thread.
        static void Pump()
        {
            // Returns while no request is running or its answer has not arrived.
            if (!_fetching || _pending == null) return;
            var body = _pending;
            _pending = null;
            // _fetching is cleared only after the result is taken, so a new fetch cannot overwrite
            // _pending before it is read.
            _fetching = false;
            // Stamped even on failure, so an offline editor waits out the throttle instead of
            // retrying every frame.
            LastCheck = DateTime.UtcNow;
            // On failure the cached answer stays as it was.
            if (string.IsNullOrEmpty(body)) return;
            if (Apply(body)) RepaintBelnezaWindows();
        }

        static bool Apply(string json)
        {
            try
            {
                var r = JsonUtility.FromJson<VersionResp>(json);
                // A reply without a version leaves the earlier state untouched.
                if (r == null || string.IsNullOrEmpty(r.version)) return false;
                Latest = r.version;
                Notes = r.notes;
                Signature = r.signature;
                Checked = true;
                // True only for a strictly newer version; an equal or lower version reported by
                // the store leaves it false.
                UpdateAvailable = CompareVersions(Latest, Current) > 0;
                // Cached so LoadCached can show the answer right away after a domain reload.
                SessionState.SetString(KeyLatest, Latest ?? "");
                SessionState.SetString(KeyNotes, Notes ?? "");
                SessionState.SetString(KeySig, Signature ?? "");
                return true;
            }
            catch { return false; }
        }

        static void LoadCached()
        {
            var l = SessionState.GetString(KeyLatest, "");
            if (string.IsNullOrEmpty(l)) return;
            Latest = l;
            Notes = SessionState.GetString(KeyNotes, "");
            // A null signature was stored as "", so it is turned back into null here.
            Signature = NullIfEmpty(SessionState.GetString(KeySig, ""));
            Checked = true;
            UpdateAvailable = CompareVersions(Latest, Current) > 0;
        }

        static DateTime LastCheck
        {
            get
            {
                // A missing key reads "0", which is tick 0, DateTime.MinValue; unparsable text
                // also yields MinValue, so the check is overdue either way.
                if (!long.TryParse(SessionState.GetString(KeyLast, "0"), out var t)) return DateTime.MinValue;
                return new DateTime(t, DateTimeKind.Utc);
            }
            set { SessionState.SetString(KeyLast, value.Ticks.ToString()); }
        }

        static string NullIfEmpty(string s) { return string.IsNullOrEmpty(s) ? null : s; }

        static void RepaintBelnezaWindows()
        {
            // Every window of the toolset lives under the BelneFen.
            // namespace, so one prefix match reaches all of them.
            foreach (var w in Resources.FindObjectsOfTypeAll<EditorWindow>())
            {
                var n = w.GetType().FullName;
                // The prefix includes the dot, so a namespace such as "BelneFenOther" does not
                // match.
                if (n != null && n.StartsWith("BelneFen.", StringComparison.Ordinal)) w.Repaint();
            }
        }

        public static int CompareVersions(string a, string b)
        {
            // Segments are compared numerically, with missing or non-numeric ones counted as 0.
            // "1.2.18" against "1.2.9" gives 18-9=9, so it is newer; "1.2" equals "1.2.0".
            var pa = (a ?? "0").Split('.');
            var pb = (b ?? "0").Split('.');
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int va = i < pa.Length && int.TryParse(pa[i], out var x) ? x : 0;
                int vb = i < pb.Length && int.TryParse(pb[i], out var y) ? y : 0;
                // Returns the raw difference; only its sign is meaningful.
                if (va != vb) return va - vb;
            }
            return 0;
        }

        public static void DrawFooter()
        {
            EditorGUILayout.Space(2);
            EditorGUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            var style = new GUIStyle(EditorStyles.miniLabel);
            style.normal.textColor = BelnezaStyle.TextMute;
            // Single source: see BelnezaVersion.Current.
            GUILayout.Label("BelneFen  v" + Current, style);
            EditorGUILayout.EndHorizontal();
        }

        public static void DrawUpdateBanner()
        {
            // Shown only when a strictly newer version is known.
            if (!UpdateAvailable) return;
            EditorGUILayout.BeginHorizontal(
                new GUIStyle(EditorStyles.helpBox) { normal = { background = BelnezaStyle.BannerBg }, border = new RectOffset(6, 6, 6, 6) });
            var msg = new GUIStyle(EditorStyles.label) { wordWrap = true };
            msg.normal.textColor = BelnezaStyle.Amber;
            GUILayout.Label("Update available: v" + Latest + "  (you have v" + Current + ")", msg);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Update", BelnezaStyle.SecondaryBtn, GUILayout.Width(96)))
                BelneFen.Tools.BelnezaToolsWindow.OpenAndUpdate();
            EditorGUILayout.EndHorizontal();
        }

        [Serializable]
        class VersionResp { public string version; public string notes; public string signature; }
    }
}
