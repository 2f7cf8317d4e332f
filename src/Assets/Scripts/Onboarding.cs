/*
 * Shows a one-time briefing panel over the first run and records its dismissal in PlayerPrefs.
 * ShowIfFirstRun checks the saved flag and calls Show, which opens the scene's single instance and
 * stamps the fade start; OnGUI then lays out and draws the panel every frame while it is open.
 * Dismissal comes from ESC in Update or the button in OnGUI, both ending in DismissNow, which
 * closes the panel and saves the flag. While open, Update also clears legacy input axes each frame
 * unless the feedback panel is up.
 */
using UnityEngine;

namespace Meltavik
{
    // ONE small, closeable modal on the first ever run — and never a gate.
    // It is closeable at any moment (ESC, or the button), time is not frozen,
    // and it shows exactly once per save.
    [DefaultExecutionOrder(-620)]
    public class Onboarding : MonoBehaviour
    {
        /// <summary>
        /// Both fields point at the instance set in Awake; the static methods here go through
        /// _instance.
        /// </summary>
        public static Onboarding I;
        static Onboarding _instance;
        const string KeyBriefed = "vf_briefed";

        bool _open;
        float _fadeInAt = -99f;

        /// <summary>
        /// Built once, lazily, on the first OnGUI pass; _title being null is the marker.
        /// </summary>
        GUIStyle _title, _eyebrow, _body, _warn, _micro, _key, _act, _bullet, _footer;

        public static bool IsOpen { get { return _instance != null && _instance._open; } }

        /// <summary>
        /// The execution order of -620 runs this Awake before default-order scripts, so the
        /// instance exists before they call Show.
        /// </summary>
        void Awake() { _instance = this; I = this; }

        // ========================================================== GEOMETRY ==
        static readonly string[] Keys = { "WASD / ARROWS", "MOUSE", "SPACE / SHIFT", "E", "ESC", "F8" };
        static readonly string[] Acts = { "move", "aim · auto-fire", "dash", "extract (on the pad)", "pause · settings", "report a bug" };
        static readonly string[] Bullets =
        {
            "extract with salvage at least once — that is the loop",
            "reach level 5 and see how the swarm scales",
            "put the Warden down when it breaks through",
            "report anything odd with F8 — your build, deck and frame rate ride along"
        };

        /// <summary>
        /// Screen rectangles for every element of the panel, filled by Layout; array lengths match
        /// the Keys, Acts and Bullets tables.
        /// </summary>
        public struct BriefGeom
        {
            public Rect Panel, Eyebrow, Title, Body, Warn, ControlsLabel;
            public Rect[] KeyRects;   // 6
            public Rect[] ActRects;   // 6
            public Rect TryLabel;
            public Rect[] Bullets;    // 4
            public Rect Button, Footer;
            public float Scale;
        }

        // Width-/height-derived; min-clamp 0.55 — below that the vertical stack
        // (title + paragraphs + controls grid + button) no longer fits, so the
        // panel may overflow at small heights rather than overlap.
        public static BriefGeom Layout(float w, float h)
        {
            // Scale is the smaller of the width and height fits, with 32 px of margin; e.g.
            // 1920×1080 gives k = 1 and a 792×542 panel centred at (564, 269), while 500×400 gives
            // about 0.59.
            float k = Mathf.Clamp(Mathf.Min(1f, Mathf.Min((w - 32f) / 792f, (h - 32f) / 542f)), 0.55f, 1f);
            float pw = 792f * k, ph = 542f * k;
            float px = (w - pw) * 0.5f, py = (h - ph) * 0.5f;
            const float pad = 28f;

            var g = new BriefGeom { Scale = k, Panel = new Rect(px, py, pw, ph) };
            // The content column is inset by 28 × k on each side; y then walks down the panel,
            // each row adding its height plus a gap.
            float cx = px + pad * k, cw = pw - pad * k * 2f, y;

            y = py + 18f * k;
            g.Eyebrow = new Rect(cx, y, cw, 14f * k); y += 20f * k;
            g.Title = new Rect(cx, y, cw, 34f * k); y += 40f * k;
            g.Body = new Rect(cx, y, cw, 42f * k); y += 48f * k;
            g.Warn = new Rect(cx, y, cw, 38f * k); y += 46f * k;
            g.ControlsLabel = new Rect(cx, y, cw, 14f * k); y += 20f * k;

            float colW = (cw - 24f * k) * 0.5f;
            float rowH = 17f * k;
            g.KeyRects = new Rect[6];
            g.ActRects = new Rect[6];
            for (int i = 0; i < 6; i++)
            {
                // The six controls form two columns and three rows: i % 2 picks the column and i /
                // 2 the row, so entry 4 sits left in the third row.
                float x = cx + (i % 2) * (colW + 24f * k);
                float yy = y + (i / 2) * rowH;
                // Each column splits 44% key and 56% action, with an 8 × k gap taken out of the
                // action side.
                g.KeyRects[i] = new Rect(x, yy, colW * 0.44f, rowH);
                g.ActRects[i] = new Rect(x + colW * 0.44f + 8f * k, yy, colW * 0.56f - 8f * k, rowH);
            }
            // Skips past the three grid rows.
            y += 3f * rowH + 14f * k;
            g.TryLabel = new Rect(cx, y, cw, 14f * k); y += 20f * k;

            g.Bullets = new Rect[4];
            float lineH = 18f * k;
            for (int i = 0; i < 4; i++) g.Bullets[i] = new Rect(cx, y + i * lineH, cw, lineH);
            y += 4f * lineH + 16f * k;

            g.Button = new Rect(cx, y, cw, 42f * k); y += 48f * k;
            g.Footer = new Rect(cx, y, cw, 14f * k);
            return g;
        }

        // ============================================================ LOGIC ==
        public static void ShowIfFirstRun()
        {
            // Show itself does not check this flag, so calling Show directly opens the panel even
            // after it was dismissed.
            if (PlayerPrefs.GetInt(KeyBriefed, 0) != 0) return;
            Show();
        }

        // Idempotent — re-showing an open panel is a no-op.
        public static void Show()
        {
            if (_instance == null || _instance._open) return;
            _instance._open = true;
            // Unscaled time keeps the fade running whatever Time.timeScale is.
            _instance._fadeInAt = Time.unscaledTime;
            Trace.Log("BRIEF open runs=" + Meta.Runs + " salvage=" + Meta.Total);
        }

        public static void Dismiss() { if (_instance != null) _instance.DismissNow(); }

        void DismissNow()
        {
            // Repeated dismissal neither rewrites the flag nor logs again.
            if (!_open) return;
            _open = false;
            PlayerPrefs.SetInt(KeyBriefed, 1);
            PlayerPrefs.Save();
            Trace.Log("BRIEF dismissed");
        }

        void Update()
        {
            if (!_open) return;
            // While the feedback panel is up the briefing stands down.
            if (FeedbackPanel.IsOpen) return;
            if (UiState.EscapePressed()) { Dismiss(); return; }
            ResetLegacyInput();
        }

        // Mouse-only UI must not leak WASD/arrow-derived axes into the first run.
        static void ResetLegacyInput()
        {
            // Any exception from the reset is swallowed so the briefing keeps updating.
            try { Input.ResetInputAxes(); }
            catch (System.Exception) { }
        }

        // ========================================================== DRAWING ==
        void EnsureStyles()
        {
            if (_title != null) return;
            _eyebrow = VfUi.Make(10, FontStyle.Bold, VfUi.Cyan);
            _title = VfUi.Make(26, FontStyle.Bold, VfUi.Text);
            _body = VfUi.Make(14, FontStyle.Normal, VfUi.Text); _body.wordWrap = true;
            _warn = VfUi.Make(13, FontStyle.Bold, VfUi.Amber); _warn.wordWrap = true;
            _micro = VfUi.Make(10, FontStyle.Bold, VfUi.Dim);
            _key = VfUi.Make(12, FontStyle.Bold, VfUi.Cyan);
            _act = VfUi.Make(12, FontStyle.Normal, VfUi.Dim);
            _bullet = VfUi.Make(13, FontStyle.Normal, VfUi.Text); _bullet.wordWrap = true;
            _footer = VfUi.Clone(VfUi.Make(10, FontStyle.Bold, VfUi.Dim), TextAnchor.MiddleCenter);
        }

        void OnGUI()
        {
            if (!_open) return;
            EnsureStyles();
            // A lower depth draws this GUI above GUI with higher depth values.
            GUI.depth = -960;
            // Layout is recomputed every frame, so resizing the window reflows the panel.
            var b = Layout(Screen.width, Screen.height);
            float k = b.Scale;
            // Fade goes from 0 to 1 over 0.25 s and only dims the scrim; the panel and text draw
            // at full strength at once.
            float fade = Mathf.Clamp01((Time.unscaledTime - _fadeInAt) / 0.25f);

            VfUi.Scrim(0.80f * fade);
            VfUi.Frame(b.Panel, VfUi.Violet);

            GUI.Label(b.Eyebrow, "SALVAGER BRIEFING   ·   v0.15.3", Scaled(_eyebrow, 10, k));
            GUI.Label(b.Title, "GET IN, GET PAID, GET OUT", Scaled(_title, 26, k));
            GUI.Label(b.Body, "You are a salvager in a rigged exo-suit, dropped onto a derelict megastructure. Kill what moves, take what it drops, and reach the extraction pad to bank the haul.", Scaled(_body, 14, k));
            GUI.Label(b.Warn, "Die out there and you keep only a fraction of what you were carrying. The haul on your back is the risk you chose.", Scaled(_warn, 13, k));

            GUI.Label(b.ControlsLabel, "CONTROLS", Scaled(_micro, 10, k));
            for (int i = 0; i < 6; i++)
            {
                GUI.Label(b.KeyRects[i], Keys[i], Scaled(_key, 12, k));
                GUI.Label(b.ActRects[i], Acts[i], Scaled(_act, 12, k));
            }
            GUI.Label(b.TryLabel, "FOR THIS BUILD, TRY TO", Scaled(_micro, 10, k));
            for (int i = 0; i < 4; i++)
            {
                GUI.Label(b.Bullets[i], "·  " + Bullets[i], Scaled(_bullet, 13, k));
            }

            // The button dismisses through the same Dismiss as ESC, so both save the briefed flag.
            if (VfUi.Button(b.Button, "GOT IT — DEPLOY ME", true)) Dismiss();
            GUI.Label(b.Footer, "ESC TO SKIP   ·   REOPEN ANY TIME FROM THE PAUSE MENU", Scaled(_footer, 10, k));
        }

        static GUIStyle Scaled(GUIStyle src, int size, float k)
        {
            // A fresh style per call with the base size scaled and rounded: at k = 0.55 the 26 pt
            // title becomes 14 pt.
            return new GUIStyle(src) { fontSize = Mathf.RoundToInt(size * k) };
        }
    }
}
