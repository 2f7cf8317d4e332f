/*
 * Draws the end-of-run results panel with Unity's immediate-mode GUI and offers buttons that leave
 * it. Show sets the open flag and frees the cursor; OnGUI draws each frame only while that flag is
 * set, RunManager.I reports Dead or Extracted, and the feedback panel is closed. OnGUI takes its
 * rectangles from the static Layout, reads the final numbers off RunManager, and on Redeploy or
 * Open the Forge sets RunManager.AutoDeploy, hides itself and calls Restart. Digest builds a
 * one-line text version from the same RunManager fields and works in any run state.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Meltavik
{
    // From the release notes:
    // "If this screen is not special, the meta game above it cannot feel
    // special."
    //
    // Not a tally you read in passing. The run's numbers, the loadout you
    // earned, and the way back in right underneath them.
    //
    // Drawn through VfUi, so it is the same crimson, cyan and glass as the
    // boot and death screens.
    [DefaultExecutionOrder(-590)]
    public class RunSummary : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake alongside _instance; if several instances wake, the last one wins for both.
        /// </summary>
        public static RunSummary I;

        /// <summary>
        /// The static IsOpen and Hide go through this field rather than I.
        /// </summary>
        static RunSummary _instance;

        /// <summary>
        /// Set only by Show; cleared by Hide, by OnDisable and by the Redeploy and Forge buttons.
        /// </summary>
        bool _open;

        GUIStyle _title;
        GUIStyle _subtitle;
        GUIStyle _statLabel;
        GUIStyle _statValue;
        GUIStyle _section;
        GUIStyle _loadout;
        GUIStyle _footer;
        GUIStyle _badge;

        /// <summary>
        /// False when no instance has woken.
        /// </summary>
        public static bool IsOpen
        {
            // Reports only the flag; OnGUI can still draw nothing while this is true, if the run
            // is not over or feedback is open.
            get { return _instance != null && _instance._open; }
        }

        // True once the run is over but before it has been redeployed.
        public static bool RunOver
        {
            // A quit run, or no RunManager at all, counts as not over.
            get
            {
                RunManager run = RunManager.I;
                return run != null &&
                    (run.State == RunState.Dead || run.State == RunState.Extracted);
            }
        }

        void Awake()
        {
            _instance = this;
            I = this;
        }

        /// <summary>
        /// Clears the flag so re-enabling the component does not bring the panel back without a new
        /// Show.
        /// </summary>
        void OnDisable()
        {
            _open = false;
        }

        public void Show()
        {
            _open = true;
            // The log line records whether the run was already over and the screen size at open.
            Trace.Log("SUMMARY show runOver=" + RunOver +
                " screen=" + Screen.width + "x" + Screen.height);
            // Unlocks and shows the cursor so the buttons can be clicked.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public static void Hide()
        {
            // Static so callers need no reference; does nothing before any instance has woken.
            if (_instance != null) _instance._open = false;
        }

        // Public and static so a test lays it out at 1280x720 and 1600x900
        // without booting a scene. Everything scales together down to 0.62,
        // so the buttons do not overlap the loadout strip.
        public struct SummaryGeom
        {
            public Rect Panel;
            public Rect Title;
            public Rect Subtitle;
            public Rect Badge;
            public Rect Stats;
            public Rect Rule;
            public Rect LoadoutLabel;
            public Rect Loadout;
            public Rect Redeploy;
            public Rect Forge;
            public Rect Report;
            public Rect Footer;
            public float Scale;
        }

        /// <summary>
        /// The panel is 760x460 times scale, centred. Scale is the smaller of 1, (h-24)/460 and
        /// (w-40)/760, held between 0.62 and 1: 1280x720 and 1600x900 both give 1, while 640x400
        /// gives min(0.817, 0.789) = 0.789 and a panel of about 600x363.
        /// </summary>
        public static SummaryGeom Layout(float w, float h)
        {
            SummaryGeom g;
            float scale = Mathf.Clamp(
                Mathf.Min(1f, (h - 24f) / 460f, (w - 40f) / 760f), 0.62f, 1f);
            g.Scale = scale;

            float sw = 760f * scale;
            float sh = 460f * scale;
            float x = (w - sw) * 0.5f;
            float y = (h - sh) * 0.5f;
            float pad = 24f * scale;

            g.Panel = new Rect(x, y, sw, sh);

            g.Title = new Rect(x + pad, y + 24f * scale, sw - pad * 2f, 44f * scale);
            g.Subtitle = new Rect(x + pad, y + 70f * scale, sw - pad * 2f, 20f * scale);
            // Right-aligned in the title row, 116 wide, so the badge sits at the far end of the
            // title.
            g.Badge = new Rect(x + sw - pad - 116f * scale, y + 30f * scale,
                116f * scale, 22f * scale);

            // Two stat rows 52*scale apart fit this 104*scale height.
            g.Stats = new Rect(x + pad, y + 104f * scale, sw - pad * 2f, 104f * scale);
            // A one-pixel line at every scale; its height is not multiplied.
            g.Rule = new Rect(x + pad, y + 216f * scale, sw - pad * 2f, 1f);

            g.LoadoutLabel = new Rect(x + pad, y + 230f * scale,
                sw - pad * 2f, 18f * scale);
            // Four rows at 21pt inside an 88 tall strip, so the last row
            // is not cut off at the strip edge.
            g.Loadout = new Rect(x + pad, y + 254f * scale,
                sw - pad * 2f, 88f * scale);

            // A real row above the footnote, not footnote height, so the
            // labels fit inside the buttons at every scale.
            float col = (sw - pad * 2f - 32f) / 3f;
            float btnH = 46f * scale;
            // At scale 1 the row starts at y+356 and ends at y+402, 14 below the loadout's bottom
            // at y+342 and 14 above the footer at y+416.
            float rowY = y + sh - 42f * scale - btnH - 16f * scale;
            g.Redeploy = new Rect(x + pad, rowY, col, btnH);
            g.Forge = new Rect(g.Redeploy.xMax + 16f, rowY, col, btnH);
            g.Report = new Rect(g.Forge.xMax + 16f, rowY, col, btnH);

            // Spans the full panel width, unlike the padded rows above, for centred text.
            g.Footer = new Rect(x, y + sh - 44f * scale, sw, 18f * scale);
            return g;
        }

        void BuildStyles()
        {
            // Builds once, on the first OnGUI; after that _title is set and the method returns at
            // once.
            if (_title != null) return;
            _title = VfUi.Make(40, FontStyle.Bold, VfUi.Text);
            _subtitle = VfUi.Make(12, FontStyle.Bold, VfUi.Dim);
            _statLabel = VfUi.Make(11, FontStyle.Bold, VfUi.Dim);
            _statValue = VfUi.Make(26, FontStyle.Bold, VfUi.Text);
            _section = VfUi.Make(12, FontStyle.Bold, VfUi.Dim);
            _loadout = VfUi.Make(14, FontStyle.Normal, VfUi.Text);
            _footer = VfUi.Make(11, FontStyle.Normal, VfUi.Dim);
            _badge = VfUi.Make(11, FontStyle.Bold, VfUi.Amber);
        }

        void OnGUI()
        {
            // Draws nothing while the feedback panel is open, so the report form is not covered by
            // the summary.
            if (!_open || !RunOver || FeedbackPanel.IsOpen) return;
            RunManager run = RunManager.I;
            if (run == null) return;

            // A negative depth puts this GUI in front of GUI drawn with a higher depth.
            GUI.depth = -900;
            BuildStyles();

            bool extracted = run.State == RunState.Extracted;
            Color headline = extracted ? VfUi.Cyan : VfUi.Red;

            SummaryGeom g = Layout(Screen.width, Screen.height);
            float scale = g.Scale;

            VfUi.Scrim(0.82f);
            VfUi.Frame(g.Panel, headline);

            // The outcome, set huge first, the tally underneath.
            GUIStyle title = VfUi.Clone(_title, TextAnchor.MiddleLeft);
            title.fontSize = Mathf.RoundToInt(38f * scale);
            title.normal.textColor = headline;
            GUI.Label(g.Title, extracted ? "EXTRACTED" : "HULL BREACH", title);

            GUIStyle sub = VfUi.Clone(_subtitle, TextAnchor.MiddleLeft);
            sub.fontSize = Mathf.RoundToInt(12f * scale);
            sub.normal.textColor = extracted ? VfUi.Dim :
                new Color(VfUi.Red.r, VfUi.Red.g, VfUi.Red.b, 0.85f);
            GUI.Label(g.Subtitle,
                extracted ? "SALVAGE BANKED · THE ANCHOR GROWS" :
                    "SALVAGE LOST · THE SWARM KEEPS IT",
                sub);

            // A personal best, called out once and kept amber, not red,
            // because red is the dead hull and this is not that.
            if (run.FinalSalvage > run.BestBeforeRun && run.FinalSalvage > 0f)
            {
                VfUi.Fill(g.Badge,
                    new Color(VfUi.Amber.r, VfUi.Amber.g, VfUi.Amber.b, 0.14f));
                VfUi.Bordered(g.Badge,
                    new Color(VfUi.Amber.r, VfUi.Amber.g, VfUi.Amber.b, 0.7f), 1f);
                GUIStyle b = VfUi.Clone(_badge, TextAnchor.MiddleCenter);
                b.fontSize = Mathf.RoundToInt(11f * scale);
                b.normal.textColor = VfUi.Amber;
                GUI.Label(g.Badge, "NEW BEST RUN", b);
            }

            // --- the drop, eight figures in two rows of four ---
            string[] labels = {
                "TIME SURVIVED", "SWARM DESTROYED", "AUGMENT LEVEL", "PEAK CHAOS",
                extracted ? "SALVAGE BANKED" : "SALVAGE SAVED",
                "RUN TOTAL", "BEST RUN", "RUNS"
            };
            // Index-matched with labels and colors; all three arrays must keep the same length and
            // order.
            string[] values = {
                Clock(run.FinalTime),
                run.FinalKills.ToString(),
                run.FinalLevel.ToString(),
                Economy.ChaosPercent(run.PeakChaos).ToString() + "%",
                Economy.Format(run.FinalSalvage),
                Economy.Format(run.TotalSalvage),
                Economy.Format(Mathf.Max(run.BestRunSalvage,
                    Economy.Credits(run.FinalSalvage))),
                run.Runs.ToString()
            };
            Color[] colors = {
                VfUi.Text, VfUi.Text, VfUi.Text, VfUi.Violet,
                extracted ? VfUi.Amber : new Color(VfUi.Amber.r, VfUi.Amber.g,
                    VfUi.Amber.b, 0.6f),
                VfUi.Text, VfUi.Cyan, VfUi.Text
            };

            // Slot i goes to column i % 4 and row i / 4: RUN TOTAL at index 5 lands in column 1 of
            // the second row.
            float colW = g.Stats.width / 4f;
            for (int i = 0; i < labels.Length; i++)
            {
                int col = i % 4;
                int row = i / 4;
                float cx = g.Stats.x + col * colW;
                float cy = g.Stats.y + row * 52f * scale;

                GUIStyle l = VfUi.Clone(_statLabel, TextAnchor.UpperLeft);
                l.fontSize = Mathf.RoundToInt(10f * scale);
                l.normal.textColor = VfUi.Dim;
                GUI.Label(new Rect(cx, cy, colW - 8f, 14f * scale), labels[i], l);

                GUIStyle v = VfUi.Clone(_statValue, TextAnchor.UpperLeft);
                v.fontSize = Mathf.RoundToInt(25f * scale);
                v.normal.textColor = colors[i];
                GUI.Label(new Rect(cx, cy + 15f * scale, colW - 8f, 32f * scale),
                    values[i], v);
            }

            // --- the loadout ---
            VfUi.Fill(g.Rule, new Color(1f, 1f, 1f, 0.10f));

            GUIStyle section = VfUi.Clone(_section, TextAnchor.MiddleLeft);
            section.fontSize = Mathf.RoundToInt(11f * scale);
            section.normal.textColor = VfUi.Dim;
            GUI.Label(g.LoadoutLabel, "LOADOUT", section);

            List<string> taken = run.TakenTitles;
            if (taken.Count == 0)
            {
                GUIStyle none = VfUi.Clone(_loadout, TextAnchor.MiddleLeft);
                none.fontSize = Mathf.RoundToInt(13f * scale);
                none.normal.textColor = new Color(VfUi.Dim.r, VfUi.Dim.g,
                    VfUi.Dim.b, 0.8f);
                GUI.Label(g.Loadout, "no augments installed", none);
            }
            else
            {
                // Two columns of four, and anything beyond eight is said
                // plainly rather than clipped off the bottom.
                int rows = Mathf.Min(taken.Count, 8);
                float rowH = 21f * scale;
                float colWid = g.Loadout.width * 0.5f;
                for (int i = 0; i < rows; i++)
                {
                    GUIStyle name = VfUi.Clone(_loadout, TextAnchor.MiddleLeft);
                    name.fontSize = Mathf.RoundToInt(13f * scale);
                    name.normal.textColor = VfUi.Text;
                    int col = i / 4;
                    int row = i % 4;
                    GUI.Label(new Rect(g.Loadout.x + col * colWid,
                        g.Loadout.y + row * rowH, colWid - 12f, rowH),
                        "▸  " + taken[i], name);
                }
                // Titles beyond eight are counted, not drawn: 11 titles show 8 and "+3 MORE",
                // right-aligned in the LOADOUT label row.
                if (taken.Count > rows)
                {
                    GUIStyle more = VfUi.Clone(_footer, TextAnchor.MiddleRight);
                    more.fontSize = Mathf.RoundToInt(11f * scale);
                    more.normal.textColor = VfUi.Dim;
                    GUI.Label(g.LoadoutLabel,
                        "+" + (taken.Count - rows) + " MORE", more);
                }
            }

            // --- the follow-through ---
            // Redeploy goes straight back into a deploy, no forge and no
            // confirm. Open the Forge leaves the run for the desk. Report is
            // always there, not only on a reported crash.
            if (VfUi.Button(g.Redeploy, "REDEPLOY", true))
            {
                // Redeploy and Forge differ only in this flag, which RunManager reads after
                // Restart.
                RunManager.AutoDeploy = true;
                Hide();
                run.Restart();
                // Returning stops the rest of this frame's drawing once the run has restarted.
                return;
            }
            if (VfUi.Button(g.Forge, "OPEN THE FORGE", false))
            {
                RunManager.AutoDeploy = false;
                Hide();
                run.Restart();
                return;
            }
            if (VfUi.Button(g.Report, "REPORT THIS RUN", false))
            {
                // The panel stays open; while feedback is open the check at the top of OnGUI skips
                // drawing it.
                FeedbackPanel.OpenPanel();
            }

            GUIStyle foot = VfUi.Clone(_footer, TextAnchor.MiddleCenter);
            foot.fontSize = Mathf.RoundToInt(11f * scale);
            foot.normal.textColor = VfUi.Dim;
            GUI.Label(g.Footer,
                "REDEPLOY DROPS YOU STRAIGHT BACK IN   ·   F8 REPORTS THIS RUN",
                foot);
        }

        /// <summary>
        /// Floors to whole seconds and clamps below at zero: 125.7 gives "2:05" and a negative time
        /// gives "0:00".
        /// </summary>
        static string Clock(float seconds)
        {
            int t = Mathf.Max(0, Mathf.FloorToInt(seconds));
            return (t / 60) + ":" + (t % 60).ToString("00");
        }

        // The outcome in one line, for chat. Also the seam a result sharing
        // card copies from later.
        public static string Digest()
        {
            // With no RunManager the result is an empty string.
            RunManager run = RunManager.I;
            if (run == null) return "";

            StringBuilder sb = new StringBuilder(240);
            // Any state other than Extracted or Dead, quit included, is reported as IN RUN.
            if (run.State == RunState.Extracted) sb.Append("EXTRACTED");
            else if (run.State == RunState.Dead) sb.Append("HULL BREACH");
            else sb.Append("IN RUN");
            // Uses live RunTime, Level and Kills rather than the Final fields the panel shows.
            sb.Append(" · ").Append(Clock(run.RunTime));
            sb.Append(" · wave ").Append(run.Level);
            sb.Append(" · ").Append(run.Kills).Append(" kills");
            sb.Append(" · chaos ").Append(Economy.ChaosPercent(run.PeakChaos)).Append("%");
            // Each outcome reports salvage differently: banked only when extracted, carried and
            // banked when dead, carried only while running.
            if (run.State == RunState.Extracted)
                sb.Append(" · salvage ")
                    .Append(Economy.Format(run.FinalSalvage)).Append(" banked");
            else if (run.State == RunState.Dead)
                sb.Append(" · salvage ")
                    .Append(Economy.Format(run.FinalCarried)).Append(" carried / ")
                    .Append(Economy.Format(run.FinalSalvage)).Append(" banked");
            else
                sb.Append(" · salvage ")
                    .Append(Economy.Format(run.SalvageCarried)).Append(" carried");
            sb.Append(" · ").Append(run.TakenTitles.Count).Append(" augments");
            if (run.TakenTitles.Count > 0)
            {
                sb.Append(" (");
                // Lists at most six titles, then a count of the rest: eight titles give six names
                // and ", +2".
                int shown = Mathf.Min(run.TakenTitles.Count, 6);
                for (int i = 0; i < shown; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(run.TakenTitles[i]);
                }
                if (run.TakenTitles.Count > shown)
                    sb.Append(", +").Append(run.TakenTitles.Count - shown);
                sb.Append(')');
            }
            return sb.ToString();
        }
    }
}
