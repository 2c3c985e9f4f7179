using UnityEditor;
using UnityEngine;

namespace BelneFen.Shared
{
    /// Matched to the website everywhere: near-black with a violet accent,
    /// rounded corners, and a brand mark.
    ///
    /// The accent is the exact violet from globals.css. Anything else (the
    /// old cool blue-violet) was close but visibly wrong side by side.
    /// Derives from Unity's own skin so it reads native in either theme.
    public static class BelnezaStyle
    {
        // Globals.css accent family. Mauve-violet, matching the homepage
        // icon exactly: "hsl(265, 30%, 53%)" -> #8b7dbe, hover "71%" ->
        // #a99dd6, pill label "244,85%" -> #c4b8f0. Same numbers as the
        // site, so the two cannot drift apart.
        public static Color Accent;
        public static Color AccentHover;
        public static Color AccentText;
        public static Color AccentSoft;
        public static Color AccentLine;

        public static Color Green, Amber, Danger;

        public static Color CardBg, CardBorder, Divider, TextMute, WindowBg;

        public static GUIStyle Title, Subtitle, SectionLabel, CardTitle, IdText, Desc, Meta, ChipText;
        public static GUIStyle Card, HeaderBar;
        public static GUIStyle PrimaryBtn, SecondaryBtn, DangerBtn;

        /// Brand mark: a rounded square filled with the accent. No glyph in
        /// the texture, the initial is drawn by the caller. Generating a
        /// texture per letter was the cause of the square corners.
        public static Texture2D Logo;
        /// Subtle amber wash behind a banner.
        public static Texture2D BannerBg;

        static bool _init;
        static Texture2D _cardBg, _headerBg, _accentBg, _accentHover, _dangerBg, _dangerHover;

        public static void Init()
        {
            // Idempotent, so it can be called from every OnGUI; styles and textures are built only
            // once per domain load.
            if (_init) return;
            // The skin is read once, so switching between light and dark keeps the old colours
            // until the next domain reload rebuilds these statics.
            bool pro = EditorGUIUtility.isProSkin;

            Accent = Hex("8b7dbe");
            AccentHover = Hex("a99dd6");
            AccentText = Hex("c4b8f0");
            // The soft and line variants keep the accent's RGB and change only alpha: 0.16 for
            // fills, 0.45 for lines.
            AccentSoft = WithAlpha(Accent, 0.16f);
            AccentLine = WithAlpha(Accent, 0.45f);
            Green = Hex("3fb950");
            Amber = Hex("d29922");
            Danger = Hex("f85149");

            WindowBg = pro ? Hex("0a0a0c") : Hex("ffffff");
            CardBg = pro ? Hex("141416") : Hex("ffffff");
            CardBorder = pro ? Hex("1e1e22") : Hex("dfe2e6");
            Divider = pro ? new Color(1, 1, 1, 0.06f) : new Color(0, 0, 0, 0.08f);
            TextMute = pro ? Hex("8b929c") : Hex("6a737d");
            Color fg = pro ? Hex("e6edf3") : Hex("1c2128");

            _cardBg = Solid(CardBg);
            // Same colour as the card, but a separate texture, so the two styles can be changed
            // independently.
            _headerBg = Solid(CardBg);

            Title = new GUIStyle(EditorStyles.boldLabel) { fontSize = 15 };
            Title.normal.textColor = fg;
            Subtitle = new GUIStyle(EditorStyles.label) { fontSize = 11, wordWrap = true };
            Subtitle.normal.textColor = TextMute;

            SectionLabel = new GUIStyle(EditorStyles.miniBoldLabel) { fontSize = 11 };
            SectionLabel.normal.textColor = TextMute;

            CardTitle = new GUIStyle(EditorStyles.boldLabel) { fontSize = 13 };
            CardTitle.normal.textColor = fg;

            IdText = new GUIStyle(EditorStyles.label) { fontSize = 10 };
            IdText.normal.textColor = TextMute;

            // Rich text is off so description text containing angle brackets shows literally
            // instead of being read as markup.
            Desc = new GUIStyle(EditorStyles.label) { fontSize = 11, wordWrap = true, richText = false };
            Desc.normal.textColor = pro ? Hex("c9d1d9") : Hex("444d56");

            Meta = new GUIStyle(EditorStyles.miniLabel);
            Meta.normal.textColor = TextMute;

            ChipText = new GUIStyle(EditorStyles.miniLabel)
            { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(8, 8, 2, 2), fontSize = 10 };

            // A 1px border keeps the edge pixels unstretched; 12px inner padding and a 10px bottom
            // margin separate stacked cards.
            Card = new GUIStyle
            {
                normal = { background = _cardBg },
                border = new RectOffset(1, 1, 1, 1),
                padding = new RectOffset(12, 12, 12, 12),
                margin = new RectOffset(0, 0, 0, 10)
            };

            HeaderBar = new GUIStyle
            {
                normal = { background = _headerBg },
                padding = new RectOffset(12, 12, 10, 10),
                margin = new RectOffset(0, 0, 0, 8)
            };

            // Corners with radius 6 on 32x32 textures; MakeButton sets the border to the same
            // radius so only the middle stretches.
            _accentBg = RoundedRect(32, 32, 6, AccentSoft);
            _accentHover = RoundedRect(32, 32, 6, WithAlpha(Accent, 0.24f));
            _dangerBg = RoundedRect(32, 32, 6, WithAlpha(Danger, 0.14f));
            _dangerHover = RoundedRect(32, 32, 6, WithAlpha(Danger, 0.24f));

            PrimaryBtn = MakeButton(_accentBg, _accentHover, AccentText, 6);
            SecondaryBtn = new GUIStyle(EditorStyles.miniButton)
            {
                fixedHeight = 24,
                padding = new RectOffset(12, 12, 4, 4),
                normal = { textColor = fg }, hover = { textColor = fg }, active = { textColor = fg }
            };
            DangerBtn = MakeButton(_dangerBg, _dangerHover, Danger, 6);

            Logo = RoundedRect(28, 28, 6, Accent);
            BannerBg = RoundedRect(32, 32, 6, WithAlpha(Amber, 0.14f));

            _init = true;
        }

        static GUIStyle MakeButton(Texture2D bg, Texture2D hover, Color textColor, int radius)
        {
            // Border equals radius, so the rounded corners stay at native size at any button
            // width.
            return new GUIStyle(EditorStyles.miniButton)
            {
                fixedHeight = 24,
                fontStyle = FontStyle.Bold,
                fontSize = 11,
                alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(14, 14, 4, 4),
                border = new RectOffset(radius, radius, radius, radius),
                normal = { background = bg, textColor = textColor },
                hover = { background = hover, textColor = textColor },
                active = { background = hover, textColor = textColor }
            };
        }

        /// A real rounded rectangle, clear outside the curve so the square
        /// corners you get from a plain fill never show.
        public static Texture2D RoundedRect(int w, int h, int radius, Color fill)
        {
            // HideAndDontSave keeps the texture out of the scene and unsaved; nothing here
            // destroys it, so each Init call that runs allocates new ones.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            var px = new Color[w * h];
            // Squared radius, compared with squared distance so no square root is needed per
            // pixel.
            float rr = radius * radius;
            // Corner centres sit half a pixel inside to measure from pixel centres. With w=32 and
            // radius=6 the left centre is 5.5 and the right 25.5; pixel (0,0) is 60.5 away
            // squared, more than 36, so it is cleared.
            float left = radius - 0.5f, right = w - radius - 0.5f, top = radius - 0.5f, bottom = h - radius - 0.5f;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    bool inside = true;
                    // 0.5px doubles as cheap antialiasing on all four corners.
                    if (x < radius && y < radius) { float dx = x - left, dy = y - top; if (dx * dx + dy * dy > rr) inside = false; }
                    else if (x >= w - radius && y < radius) { float dx = x - right, dy = y - top; if (dx * dx + dy * dy > rr) inside = false; }
                    else if (x < radius && y >= h - radius) { float dx = x - left, dy = y - bottom; if (dx * dx + dy * dy > rr) inside = false; }
                    else if (x >= w - radius && y >= h - radius) { float dx = x - right, dy = y - bottom; if (dx * dx + dy * dy > rr) inside = false; }
                    // Row-major with y as the row; the shape is symmetric, so the row order
                    // SetPixels expects does not change the result.
                    px[y * w + x] = inside ? fill : Color.clear;
                }
            }
            t.SetPixels(px);
            // Apply uploads the pixels; without it the GPU texture stays blank.
            t.Apply();
            return t;
        }

        /// Fill the whole window so it matches the site's near-black instead
        /// of Unity's grey.
        public static void FillBackground(float width, float height)
        {
            // Only draws during Repaint; layout and input passes skip it.
            if (Event.current.type != EventType.Repaint) return;
            EditorGUI.DrawRect(new Rect(0, 0, width, height), WindowBg);
        }

        /// Tinted fill with readable text on top, so dark swatches keep
        /// crisp contrast instead of disappearing into the card.
        public static void Chip(string text, Color color)
        {
            var content = new GUIContent(text);
            Vector2 size = ChipText.CalcSize(content);
            // Width fixed to the measured text so the chip hugs its label instead of expanding
            // across the row.
            Rect r = GUILayoutUtility.GetRect(size.x, 18, GUILayout.Width(size.x));
            EditorGUI.DrawRect(r, WithAlpha(color, 0.16f));
            // ChipText is shared, so its colour is restored after drawing and the next chip or
            // caller does not inherit this tint.
            var prev = ChipText.normal.textColor;
            ChipText.normal.textColor = color;
            GUI.Label(r, content, ChipText);
            ChipText.normal.textColor = prev;
        }

        public static void StatusChip(string status)
        {
            // Only "approved" and "pending" get a colour; any other status, including unknown
            // ones, is drawn muted.
            Color c = status == "approved" ? Green : status == "pending" ? Amber : TextMute;
            Chip(status, c);
        }

        public static void DividerLine()
        {
            // One pixel tall and full width.
            Rect r = GUILayoutUtility.GetRect(1, 1, GUILayout.ExpandWidth(true));
            EditorGUI.DrawRect(r, Divider);
        }

        /// 1px border around the last drawn rect, so cards read as panels
        /// rather than flat rectangles in the dark theme.
        public static void OutlineLastRect()
        {
            if (Event.current.type != EventType.Repaint) return;
            // Outlines whatever was laid out last, so it must run directly after the card's layout
            // group closes.
            Rect r = GUILayoutUtility.GetLastRect();
            EditorGUI.DrawRect(new Rect(r.x, r.y, r.width, 1), CardBorder);
            EditorGUI.DrawRect(new Rect(r.x, r.yMax - 1, r.width, 1), CardBorder);
            EditorGUI.DrawRect(new Rect(r.x, r.y, 1, r.height), CardBorder);
            EditorGUI.DrawRect(new Rect(r.xMax - 1, r.y, 1, r.height), CardBorder);
        }

        public static string CategoryLabel(string category)
        {
            // "level-design" becomes "level design"; null or empty shows "other", the same default
            // the manifest uses.
            return string.IsNullOrEmpty(category) ? "other" : category.Replace('-', ' ');
        }

        public static Texture2D Solid(Color c)
        {
            // A 1x1 texture that GUIStyle stretches to fill any rect.
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        public static Color WithAlpha(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        public static Color Hex(string hex)
        {
            // The hex is written without '#', which is added here; the parse result is ignored.
            ColorUtility.TryParseHtmlString("#" + hex, out var c);
            return c;
        }
    }
}
