/*
 * Provides an Escape-toggled pause overlay drawn with immediate-mode GUI. Update watches for
 * Escape and calls Open or Close. Open takes one game-pause hold and saves the cursor state;
 * Restore gives both back and is reached through Close, OnDisable or OnDestroy. While the menu is
 * open and the feedback panel is closed, OnGUI builds a layout from the window size with Layout
 * each frame, then draws buttons, sliders and toggles that write changes straight into Settings.
 * The _open and _holdsPause flags pair each hold with one release, so a repeated Open or Close
 * does nothing.
 */
using UnityEngine;

namespace Meltavik
{
    /// <summary>
    /// In-game pause menu: resume, how-to, audio + fullscreen, privacy, report-a-bug, quit.
    /// ESC toggles it. While open it holds the game pause and frees the cursor.
    /// Report-a-bug opens the F8 feedback panel while paused.
    /// </summary>
    [DefaultExecutionOrder(-600)]
    public class PauseMenu : MonoBehaviour
    {
        public static PauseMenu I;
        private static PauseMenu _instance;
        private bool _open;
        /// <summary>
        /// True only between the GamePause.Hold in Open and the Release in Restore, so each Open
        /// releases at most once.
        /// </summary>
        private bool _holdsPause;
        /// <summary>
        /// Together with _prevCursorVisible, this stores the cursor state captured in Open so that
        /// Restore can put it back.
        /// </summary>
        private CursorLockMode _prevLock;

        /// <summary>
        /// Built once in EnsureStyles. OnGUI copies these each frame to apply scaled font sizes, so
        /// the base styles keep their design sizes.
        /// </summary>
        private GUIStyle _title, _sub, _micro, _value, _footer, _section;

        /// <summary>
        /// False when no instance has run Awake yet.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._open;

        private void Awake() { _instance = this; I = this; }

        /// <summary>Pause panel layout. Centered in the window; the panel scales down
        /// with the window height (never below 62%).</summary>
        public struct PauseGeom
        {
            public Rect Panel, Title, Subtitle, Resume, Report, Help;
            public Rect AudioLabel, MusicLabel, MusicSlider, MusicValue, SfxLabel, SfxSlider, SfxValue;
            public Rect DisplayLabel, Fullscreen;
            public Rect PrivacyLabel, ShareRuns, ShareNote, ResetId;
            public Rect Quit, Footer;
            public float Scale;
        }

        public static PauseGeom Layout(float w, float h)
        {
            const float Gap = 8f;
            const float DesignH = 592f;
            // Heights shrink with the window but stop at 62%. For h=1080, (1080-32)/592 is above
            // 1, so scale is 1. For h=400, 368/592≈0.6216, which stays just above the 0.62 floor,
            // so ph≈368.
            float scale = Mathf.Clamp(Mathf.Min(1f, (h - 32f) / DesignH), 0.62f, 1f);
            // Width does not follow scale. It is capped at 556 and otherwise leaves 16px on each
            // side, so for w=400 the panel is 368 wide.
            float pw = Mathf.Min(556f, w - 32f);
            float ph = DesignH * scale;
            float x = (w - pw) * 0.5f;
            float y = (h - ph) * 0.5f;
            float pad = 24f * scale;
            float contentX = x + pad;
            float contentW = pw - pad * 2f;

            PauseGeom g = new PauseGeom { Scale = scale };
            g.Panel = new Rect(x, y, pw, ph);

            float cy = y + 16f * scale;
            g.Title = new Rect(contentX, cy, contentW, 34f * scale); cy += 34f * scale;
            g.Subtitle = new Rect(contentX, cy, contentW, 16f * scale); cy += 24f * scale;

            g.Resume = new Rect(contentX, cy, contentW, 46f * scale); cy += 46f * scale + Gap * scale;
            g.Report = new Rect(contentX, cy, contentW, 36f * scale); cy += 36f * scale + Gap * scale;
            // Advances 52 rather than 36+8, leaving room for the divider that OnGUI draws 8*scale
            // above the AUDIO label.
            g.Help = new Rect(contentX, cy, contentW, 36f * scale); cy += 52f * scale;

            g.AudioLabel = new Rect(contentX, cy, contentW, 14f * scale); cy += 20f * scale;
            g.MusicLabel = new Rect(contentX, cy, 104f * scale, 20f * scale);
            // The slider starts 108*scale in, after the 104-wide label plus 4. It ends at
            // contentW-52*scale, which leaves an 8*scale gap before the 44*scale value column.
            g.MusicSlider = new Rect(contentX + 108f * scale, cy + 4f * scale, contentW - 160f * scale, 20f * scale);
            g.MusicValue = new Rect(contentX + contentW - 44f * scale, cy, 44f * scale, 20f * scale);
            cy += 30f * scale;
            g.SfxLabel = new Rect(contentX, cy, 104f * scale, 20f * scale);
            g.SfxSlider = new Rect(contentX + 108f * scale, cy + 4f * scale, contentW - 160f * scale, 20f * scale);
            g.SfxValue = new Rect(contentX + contentW - 44f * scale, cy, 44f * scale, 20f * scale);
            cy += 34f * scale;

            g.DisplayLabel = new Rect(contentX, cy, contentW, 14f * scale); cy += 20f * scale;
            g.Fullscreen = new Rect(contentX, cy, contentW, 32f * scale); cy += 32f * scale + Gap * scale;

            g.PrivacyLabel = new Rect(contentX, cy, contentW, 14f * scale); cy += 20f * scale;
            g.ShareRuns = new Rect(contentX, cy, contentW, 32f * scale); cy += 38f * scale;
            g.ShareNote = new Rect(contentX, cy, contentW, 12f * scale); cy += 18f * scale;
            g.ResetId = new Rect(contentX, cy, contentW, 28f * scale); cy += 38f * scale;

            g.Quit = new Rect(contentX, cy, contentW, 34f * scale); cy += 34f * scale + Gap * scale;
            g.Footer = new Rect(contentX, cy, contentW, 16f * scale);
            return g;
        }

        private void Update()
        {
            // The run summary, the F8 panel and onboarding own Escape while open.
            if (RunSummary.IsOpen) return;
            // Escape is ignored while the feedback panel or onboarding is open, so those screens
            // handle the press instead of the menu toggling.
            if (!FeedbackPanel.IsOpen && !Onboarding.IsOpen && UiState.EscapePressed())
            {
                if (_open) Close(); else Open();
                return;
            }
        }

        public void Open()
        {
            if (_open) return;
            _open = true;
            // Takes the hold only if this menu does not already own one.
            if (!_holdsPause) { GamePause.Hold(); _holdsPause = true; }
            // The cursor state is saved before being forced visible and unlocked, so Restore
            // returns whatever the game had set.
            _prevCursorVisible = Cursor.visible;
            _prevLock = Cursor.lockState;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            SoundManager.PlayClick();
            Trace.Log("PAUSE open");
        }

        public void Close()
        {
            // Closing an already closed menu neither releases nor logs.
            if (!_open) return;
            Restore();
            Trace.Log("PAUSE close");
        }

        /// <summary>
        /// Clears _open, releases the hold if owned and restores the cursor. Close, OnDisable and
        /// OnDestroy share it, and only Close logs.
        /// </summary>
        private void Restore()
        {
            _open = false;
            if (_holdsPause) { _holdsPause = false; GamePause.Release(); }
            Cursor.visible = _prevCursorVisible;
            Cursor.lockState = _prevLock;
        }

        /// <summary>
        /// Returns the pause hold and cursor if the component is disabled or destroyed while open.
        /// </summary>
        private void OnDisable() { if (_open) Restore(); }
        private void OnDestroy() { if (_open) Restore(); }

        private void EnsureStyles()
        {
            // _title serves as the marker, since all six styles are assigned together.
            if (_title != null) return;
            _title = VfUi.Make(28, FontStyle.Bold, VfUi.Text);
            _sub = VfUi.Make(10, FontStyle.Bold, VfUi.Dim);
            _micro = VfUi.Make(10, FontStyle.Bold, VfUi.Dim);
            _value = VfUi.Clone(VfUi.Make(12, FontStyle.Bold, VfUi.Text), TextAnchor.MiddleRight);
            _section = VfUi.Make(15, FontStyle.Bold, VfUi.Text);
            _footer = VfUi.Clone(VfUi.Make(10, FontStyle.Bold, VfUi.Dim), TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// The default only matters before the first Open overwrites it.
        /// </summary>
        private bool _prevCursorVisible = true;

        /// <summary>Draws the pause panel over a dimming scrim.</summary>
        private void OnGUI()
        {
            if (!_open) return;
            // F8 takes priority: pause stays open underneath, hidden behind the panel.
            if (FeedbackPanel.IsOpen) return;
            EnsureStyles();
            // A lower GUI.depth draws in front, placing the panel above GUI drawn at higher
            // depths.
            GUI.depth = -900;
            // Layout is recomputed every call, so a window resize takes effect on the next
            // repaint.
            PauseGeom g = Layout(Screen.width, Screen.height);
            float k = g.Scale;

            VfUi.Scrim(0.72f);
            VfUi.Frame(g.Panel, VfUi.Cyan);
            // Copying keeps _title at its base size while this frame's copy gets 28*k.
            GUIStyle titleK = new GUIStyle(_title);
            titleK.fontSize = Mathf.RoundToInt(28 * k);
            GUI.Label(g.Title, "PAUSED", titleK);
            GUIStyle subK = new GUIStyle(_sub);
            subK.fontSize = Mathf.RoundToInt(10 * k);
            GUI.Label(g.Subtitle, "MELTAVIK  0.15.3  ·  27 Oct 2026 19:22", subK);

            // Close only clears state, so the rest of this OnGUI pass still draws; the next pass
            // returns early.
            if (VfUi.Button(g.Resume, "RESUME", true)) Close();
            // Once the feedback panel reports open, OnGUI returns early while the pause hold stays
            // in place underneath.
            if (VfUi.Button(g.Report, "REPORT A BUG  (F8)", false)) ReportBug();
            if (VfUi.Button(g.Help, "HOW TO PLAY", false)) Help();

            VfUi.Divider(new Rect(g.AudioLabel.x, g.AudioLabel.y - 8f * k, g.AudioLabel.width, 1f));
            GUI.Label(g.AudioLabel, "AUDIO", ScaledMicro(k));
            // The two sliders pass distinct id values, 1 and 2, to VfUi.Slider.
            float music = AudioRow(g.MusicLabel, g.MusicSlider, g.MusicValue, "MUSIC", Settings.Music, 1, k);
            // Settings is written only when the slider value actually moves, not on every GUI
            // pass.
            if (!Mathf.Approximately(music, Settings.Music)) Settings.Music = music;
            float sfx = AudioRow(g.SfxLabel, g.SfxSlider, g.SfxValue, "EFFECTS", Settings.Sfx, 2, k);
            if (!Mathf.Approximately(sfx, Settings.Sfx)) Settings.Sfx = sfx;

            VfUi.Divider(new Rect(g.DisplayLabel.x, g.DisplayLabel.y - 8f * k, g.DisplayLabel.width, 1f));
            GUI.Label(g.DisplayLabel, "DISPLAY", ScaledMicro(k));
            bool fullscreen = VfUi.Toggle(g.Fullscreen, Settings.Fullscreen, "Fullscreen");
            if (fullscreen != Settings.Fullscreen) Settings.Fullscreen = fullscreen;

            VfUi.Divider(new Rect(g.PrivacyLabel.x, g.PrivacyLabel.y - 8f * k, g.PrivacyLabel.width, 1f));
            GUI.Label(g.PrivacyLabel, "PRIVACY", ScaledMicro(k));
            // Like Fullscreen, the toggle's result is compared with the stored value, and only a
            // change is written and logged.
            bool share = VfUi.Toggle(g.ShareRuns, Settings.ShareRuns, "SHARE RUN DATA");
            if (share != Settings.ShareRuns)
            {
                Settings.ShareRuns = share;
                Trace.Log("PAUSE share-runs=" + share);
            }
            GUI.Label(g.ShareNote, "BUILD, LAYOUT, TIMING, AUGMENTS, KILLS, DAMAGE — NO PERSONAL DATA", ScaledMicro(k));
            if (VfUi.Button(g.ResetId, "RESET IDENTITY", false)) Settings.ResetIdentity();

            if (VfUi.Button(g.Quit, "QUIT TO DESKTOP", false)) Quit();

            GUIStyle footerK = new GUIStyle(_footer);
            footerK.fontSize = Mathf.RoundToInt(10 * k);
            GUI.Label(g.Footer, "ESC — RESUME   ·   F8 — REPORT A BUG ANYWHERE", footerK);
        }

        private GUIStyle ScaledMicro(float k)
        {
            return new GUIStyle(_micro) { fontSize = Mathf.RoundToInt(10 * k) };
        }

        /// <summary>
        /// Draws the name, slider and percentage for one audio channel and returns the slider
        /// value. For example, v=0.756 displays as "76%".
        /// </summary>
        private float AudioRow(Rect label, Rect slider, Rect value, string name, float current, int id, float k)
        {
            GUIStyle s = new GUIStyle(_section);
            s.fontSize = Mathf.RoundToInt(13 * k);
            GUI.Label(label, name, s);
            float v = VfUi.Slider(slider, current, id);
            GUIStyle vk = new GUIStyle(_value);
            vk.fontSize = Mathf.RoundToInt(12 * k);
            GUI.Label(value, Mathf.RoundToInt(v * 100f) + "%", vk);
            return v;
        }

        private void ReportBug()
        {
            FeedbackPanel.OpenPanel();
        }

        private void Help()
        {
            Onboarding.Show();
        }

        private void Quit()
        {
            Trace.Log("PAUSE quit requested from menu");
            // The pause state is reset before Application.Quit is requested.
            GamePause.ResetForNewScene();
            Application.Quit();
        }
    }
}
