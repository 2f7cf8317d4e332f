/*
 * Draws the game's immediate-mode screens on every OnGUI pass, choosing them from RunManager.I's
 * state: in Hangar it shows the salvage totals, the Forge tier grid and the swarm portraits, in
 * Running it shows the run HUD panels, and in LevelUp it shows the run HUD with the augment cards
 * over it. Input is handled inside the drawing code. A Forge node or card that takes a click
 * consumes the event and ends that pass. DEPLOY resets the player and starts the run. The most
 * recently awakened instance is kept in a static field so ForgeOpen can be queried from other
 * code.
 */
using UnityEngine;

namespace Meltavik
{
    // The game's own screens, drawn with VfUi: the hangar (banked salvage,
    // the Forge, the swarm's portraits, DEPLOY), the in-run HUD, and the
    // level-up cards. Stands down while a modal panel is open.
    public class GameHUD : MonoBehaviour
    {
        // The palette every screen reads through VfUi.
        public static readonly Color PanelCol = new Color(0.035f, 0.048f, 0.072f, 0.97f);
        public static readonly Color Cyan = new Color(0.31f, 0.84f, 0.88f, 1f);
        public static readonly Color Violet = new Color(0.69f, 0.55f, 1f, 1f);
        public static readonly Color Amber = new Color(1.00f, 0.81f, 0.36f, 1f);
        public static readonly Color Red = new Color(1.00f, 0.36f, 0.42f, 1f);
        public static readonly Color Text = new Color(0.84f, 0.88f, 0.93f, 1f);
        public static readonly Color Dim = new Color(0.50f, 0.56f, 0.66f, 1f);
        public static readonly Color Track = new Color(0.06f, 0.08f, 0.11f, 0.9f);

        /// <summary>
        /// Set by Awake and cleared by OnDestroy only while it still points at that object, so
        /// destroying a second HUD does not clear the live one. ForgeOpen reads it.
        /// </summary>
        static GameHUD _instance;

        // True while the hangar's Forge is on screen.
        public static bool ForgeOpen
        {
            get
            {
                // Matches the hangar branch of OnGUI: true only when a HUD exists, the run manager
                // is in Hangar, and UiState.Blocking is off.
                return _instance != null && RunManager.I != null
                    && RunManager.I.State == RunState.Hangar && !UiState.Blocking;
            }
        }

        void Awake() { _instance = this; }
        void OnDestroy() { if (_instance == this) _instance = null; }

        void OnGUI()
        {
            RunManager rm = RunManager.I;
            // Returning early draws none of these screens, so a blocking panel gets the whole
            // screen and all of its input.
            if (rm == null || UiState.Blocking) return;
            if (rm.State == RunState.Hangar) DrawHangar(rm);
            else if (rm.State == RunState.Running) DrawRun(rm);
            else if (rm.State == RunState.LevelUp) { DrawRun(rm); DrawLevelUp(rm); }
        }

        static void Label(Rect r, string text, int size, Color c, TextAnchor a = TextAnchor.UpperLeft, FontStyle f = FontStyle.Bold)
        {
            // Each call builds a new style from VfUi with the given size, font style and colour,
            // then sets its alignment and turns on word wrap, so text wraps inside its rect.
            GUIStyle s = VfUi.Clone(VfUi.Make(size, f, c), a);
            s.wordWrap = true;
            GUI.Label(r, text, s);
        }

        static string Clock(float seconds)
        {
            // Negative times clamp to zero and fractions are dropped. For example, 125.7 s gives t
            // = 125, shown as 2:05 with the seconds padded to two digits. Minutes are never rolled
            // into hours.
            int t = Mathf.Max(0, Mathf.FloorToInt(seconds));
            return (t / 60) + ":" + (t % 60).ToString("00");
        }

        static Color Alpha(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        // ------------------------------------------------------------ hangar

        void DrawHangar(RunManager rm)
        {
            float w = Screen.width, h = Screen.height;
            // The scale factor k fits the 1000 by 660 panel inside the screen with 16 units of
            // margin per side. It never goes above 1 or below 0.55. A 1280 by 720 screen gives
            // min(1, 1.248, 1.042) = 1, and 800 by 600 gives min(1, 0.768, 0.861) = 0.768.
            float k = Mathf.Clamp(Mathf.Min(1f, (w - 32f) / 1000f, (h - 32f) / 660f), 0.55f, 1f);
            float pw = 1000f * k, ph = 660f * k;
            float x = (w - pw) * 0.5f, y = (h - ph) * 0.5f;
            float pad = 24f * k;
            // Font sizes scale with the panel and are rounded to whole points.
            int F(int size) { return Mathf.RoundToInt(size * k); }

            VfUi.Frame(new Rect(x, y, pw, ph), Cyan);
            Label(new Rect(x + pad, y + 14f * k, 400f * k, 34f * k), "HANGAR", F(28), Text);
            Label(new Rect(x + pad, y + 48f * k, 400f * k, 14f * k), "MELTAVIK  v" + BuildInfo.Version + "  ·  RUNS " + Meta.Runs, F(10), Dim);
            Label(new Rect(x + pw - pad - 420f * k, y + 16f * k, 200f * k, 14f * k), "BANKED SALVAGE", F(10), Dim, TextAnchor.UpperLeft);
            Label(new Rect(x + pw - pad - 420f * k, y + 30f * k, 200f * k, 28f * k), Economy.Format(Meta.Total), F(22), Amber);
            Label(new Rect(x + pw - pad - 200f * k, y + 16f * k, 200f * k, 14f * k), "BEST RUN", F(10), Dim);
            Label(new Rect(x + pw - pad - 200f * k, y + 30f * k, 200f * k, 28f * k), Economy.Format(Meta.Best), F(22), Cyan);

            // --- the Forge: three branches of four tiers, bought in order ---
            VfUi.Divider(new Rect(x + pad, y + 68f * k, pw - pad * 2f, 1f));
            Label(new Rect(x + pad, y + 74f * k, 400f * k, 14f * k), "THE FORGE  ·  TIERS ARE BOUGHT IN ORDER", F(10), Dim);
            // The inner width is split into three columns with two gaps of 16 * k, which fits
            // Meta.Branches when it holds three branches.
            float colW = (pw - pad * 2f - 32f * k) / 3f;
            for (int b = 0; b < Meta.Branches.Length; b++)
            {
                float cx = x + pad + b * (colW + 16f * k);
                Label(new Rect(cx, y + 94f * k, colW, 20f * k), Meta.BranchNames[b], F(15), Text);
                Label(new Rect(cx, y + 114f * k, colW, 14f * k), Meta.BranchBlurb[b], F(10), Dim);
                for (int t = 1; t <= Meta.TierCount; t++)
                {
                    // Each tier's card sits 72 * k below the one before it and is 64 * k tall.
                    // Tier 4 spans y + 352 * k to 416 * k, just above the swarm divider at 422 *
                    // k.
                    Rect r = new Rect(cx, y + (136f + (t - 1) * 72f) * k, colW, 64f * k);
                    // Once a node has handled a click, the rest of the hangar is skipped for this
                    // pass, so DEPLOY and the other controls never see the same event.
                    if (DrawNode(r, Meta.Branches[b], t, k)) return;
                }
            }

            // --- the swarm ---
            float sy = y + 428f * k;
            VfUi.Divider(new Rect(x + pad, sy - 6f * k, pw - pad * 2f, 1f));
            Label(new Rect(x + pad, sy, 400f * k, 14f * k), "THE SWARM", F(10), Dim);
            // Each enemy kind gets an equal share of the inner width, with its 64 * k portrait
            // centred in that cell and its name under it.
            float cell = (pw - pad * 2f) / CodexPortraits.Kinds.Length;
            for (int i = 0; i < CodexPortraits.Kinds.Length; i++)
            {
                Enemy.Kind kind = CodexPortraits.Kinds[i];
                Rect pr = new Rect(x + pad + i * cell + (cell - 64f * k) * 0.5f, sy + 18f * k, 64f * k, 64f * k);
                Texture tex = CodexPortraits.I.Tex(kind);
                if (tex != null) GUI.DrawTexture(pr, tex);
                else
                {
                    // placeholder: an empty framed tile with a question mark
                    VfUi.Fill(pr, Track);
                    VfUi.Bordered(pr, Alpha(Dim, 0.5f), 1f);
                    Label(pr, "?", F(24), Dim, TextAnchor.MiddleCenter);
                }
                Label(new Rect(x + pad + i * cell, sy + 84f * k, cell, 14f * k), kind.ToString().ToUpperInvariant(), F(10), Dim, TextAnchor.MiddleCenter);
            }

            Rect deploy = new Rect(x + (pw - 360f * k) * 0.5f, y + 556f * k, 360f * k, 54f * k);
            if (VfUi.Button(deploy, "DEPLOY", true))
            {
                SoundManager.PlayDeploy();
                // ResetForRun is called before BeginRun. When no PlayerController exists, the run
                // still begins.
                if (PlayerController.I != null) PlayerController.I.ResetForRun();
                rm.BeginRun();
                // Returning straight after the run begins skips the footer for this pass.
                return;
            }
            Label(new Rect(x, y + 624f * k, pw, 14f * k), "ESC SETTINGS   ·   M MUTE   ·   F8 REPORT A BUG", F(10), Dim, TextAnchor.MiddleCenter);
        }

        // One Forge tier. Returns true when a click was handled.
        static bool DrawNode(Rect r, Branch b, int tier, float k)
        {
            TreeNode n = Meta.Node(b, tier);
            bool owned = Meta.Owned(b, tier);
            bool unlocked = Meta.Unlocked(b, tier);
            bool afford = Meta.CanBuy(b, tier);
            // Owned tiers use cyan, affordable ones amber, and the rest dim. The fill brightens
            // and the border widens to 2 only when the pointer is over an affordable tier.
            Color accent = owned ? Cyan : afford ? Amber : Dim;
            bool hov = VfUi.Hovering(r);

            VfUi.Fill(r, owned ? new Color(0.05f, 0.16f, 0.19f, 0.9f) : hov && afford ? new Color(0.09f, 0.20f, 0.23f, 0.96f) : new Color(0.03f, 0.06f, 0.08f, 0.8f));
            VfUi.Bordered(r, Alpha(accent, owned || afford ? 0.9f : 0.3f), hov && afford ? 2f : 1f);
            float p = 10f * k;
            Color nameCol = unlocked ? Text : Dim;
            Label(new Rect(r.x + p, r.y + 6f * k, r.width - 110f * k, 18f * k), "T" + tier + "  " + n.Name, Mathf.RoundToInt(13 * k), nameCol);
            Label(new Rect(r.x + p, r.y + 26f * k, r.width - p * 2f, 32f * k), n.Desc, Mathf.RoundToInt(11 * k), Dim, TextAnchor.UpperLeft, FontStyle.Normal);
            // Status follows the order owned, then locked, then cost. An unlocked tier that cannot
            // be afforded shows its cost in red.
            string status = owned ? "OWNED" : !unlocked ? "LOCKED" : Economy.Format(n.Cost);
            Color statusCol = owned ? Cyan : !unlocked ? Dim : afford ? Amber : Red;
            Label(new Rect(r.x + r.width - 100f * k - p, r.y + 6f * k, 100f * k, 18f * k), status, Mathf.RoundToInt(12 * k), statusCol, TextAnchor.MiddleRight);

            // Anything but a click on this rect ends here. A click is consumed even when the
            // purchase is refused, so the caller stops drawing in either case.
            if (!VfUi.Clicked(r)) return false;
            Event.current.Use();
            // Meta.TryBuy decides the purchase, and the log line reads Meta.Total after TryBuy has
            // returned.
            if (Meta.TryBuy(b, tier))
            {
                SoundManager.PlayBuy();
                Trace.Log("FORGE buy " + b + " T" + tier + " cost=" + n.Cost + " total=" + Meta.Total);
            }
            else SoundManager.PlayDeny();
            return true;
        }

        // ------------------------------------------------------------ run HUD

        void DrawRun(RunManager rm)
        {
            float w = Screen.width, h = Screen.height;
            PlayerController pc = PlayerController.I;

            // hull, level/XP, dash
            Rect left = new Rect(16f, 16f, 300f, 128f);
            VfUi.Frame(left, Cyan);
            if (pc != null)
            {
                // MaxHp is floored at 1 in the ratio so a zero maximum cannot divide by zero. The
                // bar turns red below 30 % hull.
                float hull = pc.Hp / Mathf.Max(1f, pc.MaxHp);
                Label(new Rect(28f, 26f, 276f, 16f), "HULL  " + Mathf.CeilToInt(pc.Hp) + " / " + Mathf.CeilToInt(pc.MaxHp), 12, Text);
                VfUi.Bar(new Rect(28f, 44f, 276f, 8f), hull, hull < 0.3f ? Red : Cyan);
                // Fill runs from 0 right after a dash up to 1 when it is ready. For example, 0.6 s
                // left of a 2 s cooldown gives 1 - 0.3 = 0.7. The 0.01 floor covers a zero
                // cooldown.
                float dash = pc.DashCooldownRemaining <= 0f ? 1f : 1f - pc.DashCooldownRemaining / Mathf.Max(0.01f, pc.DashCooldown);
                Label(new Rect(28f, 104f, 276f, 16f), pc.DashCooldownRemaining <= 0f ? "DASH  READY" : "DASH  " + pc.DashCooldownRemaining.ToString("0.0") + "s", 12, Text);
                VfUi.Bar(new Rect(28f, 122f, 276f, 6f), dash, Cyan);
            }
            // Level and XP come from the run manager, so they are drawn even without a player.
            // XpNext is floored at 1 in the bar ratio.
            Label(new Rect(28f, 60f, 276f, 16f), "LEVEL " + rm.Level + "   XP " + Mathf.FloorToInt(rm.Xp) + " / " + Mathf.RoundToInt(rm.XpNext), 12, Text);
            VfUi.Bar(new Rect(28f, 78f, 276f, 6f), rm.Xp / Mathf.Max(1f, rm.XpNext), Violet);

            // salvage, time, chaos
            Rect right = new Rect(w - 236f, 16f, 220f, 92f);
            VfUi.Frame(right, Amber);
            Label(new Rect(right.x + 12f, 26f, 196f, 20f), "SALVAGE  " + Economy.Format(rm.SalvageCarried), 15, Amber);
            Label(new Rect(right.x + 12f, 50f, 196f, 18f), "TIME  " + Clock(rm.RunTime), 13, Text);
            Label(new Rect(right.x + 12f, 72f, 196f, 18f), "CHAOS  " + Economy.ChaosPercent(rm.Chaos) + "%", 13, Violet);
            if (SoundManager.Muted)
                Label(new Rect(right.x, 112f, 220f, 16f), "MUTED  (M)", 11, Dim, TextAnchor.MiddleRight);

            // the extraction window
            ExtractionZone z = GameBootstrap.I != null ? GameBootstrap.I.Extraction : null;
            if (z != null)
            {
                Rect er = new Rect(w * 0.5f - 170f, 16f, 340f, 62f);
                // The frame is cyan while the window is open and amber when it opens soon.
                // Otherwise the frame is dim and the heading uses plain text.
                VfUi.Frame(er, z.WindowOpen ? Cyan : z.WindowSoon ? Amber : Dim);
                // UntilNext is rounded up before formatting, so 59.2 s shows 1:00 and the
                // countdown never reads 0:00 while time remains.
                string head = z.WindowOpen ? "EXTRACTION OPEN  ·  " + Mathf.CeilToInt(z.TimeLeft) + "s"
                    : "EXTRACTION IN " + Clock(Mathf.Ceil(z.UntilNext));
                Label(new Rect(er.x, 24f, er.width, 20f), head, 15, z.WindowOpen ? Cyan : z.WindowSoon ? Amber : Text, TextAnchor.MiddleCenter);
                // Subtitle order: channeling first, then open (with a different hint depending on
                // whether the player is on the pad), then opening soon, then the idle hint.
                string sub = z.Channeling ? "EXTRACTING…" : z.WindowOpen ? (z.PlayerInside ? "HOLD E TO EXTRACT" : "REACH THE PAD  ·  HOLD E") : z.WindowSoon ? "WINDOW OPENING" : "HOLD E ON THE PAD WHILE OPEN";
                Label(new Rect(er.x, 46f, er.width, 16f), sub, 11, Dim, TextAnchor.MiddleCenter);
                // The progress bar stays on screen while Progress is above zero, even after
                // channeling stops.
                if (z.Channeling || z.Progress > 0f)
                    VfUi.Bar(new Rect(er.x + 12f, 66f, er.width - 24f, 6f), z.Progress, Cyan);
            }

            if (pc != null && pc.RecoverNotice > 0f)
                Label(new Rect(w * 0.5f - 200f, h * 0.3f, 400f, 28f), "POSITION RECOVERED", 20, Amber, TextAnchor.MiddleCenter);
        }

        // ------------------------------------------------------------ level-up

        void DrawLevelUp(RunManager rm)
        {
            float w = Screen.width, h = Screen.height;
            VfUi.Scrim(0.6f);
            const float cw = 260f, ch = 300f, gap = 24f;
            // Three 260-wide cards with two 24-unit gaps span 828 units and are centred
            // horizontally. The row sits 20 units below centre to leave room for the headings
            // above it.
            float x0 = (w - (cw * 3f + gap * 2f)) * 0.5f;
            float y0 = (h - ch) * 0.5f + 20f;
            Label(new Rect(0f, y0 - 78f, w, 34f), "LEVEL " + rm.Level, 28, Violet, TextAnchor.MiddleCenter);
            Label(new Rect(0f, y0 - 42f, w, 18f), "CHOOSE AN AUGMENT  ·  PRESS 1 / 2 / 3 OR CLICK A CARD", 11, Dim, TextAnchor.MiddleCenter);

            // At most three cards are drawn even if the offer holds more, matching the 1 / 2 / 3
            // labels.
            for (int i = 0; i < rm.Offer.Count && i < 3; i++)
            {
                UpgradeOption o = rm.Offer[i];
                Rect r = new Rect(x0 + i * (cw + gap), y0, cw, ch);
                // Relic is amber, Rare is violet, and any other rarity is cyan.
                Color rc = o.Rarity == Rarity.Relic ? Amber : o.Rarity == Rarity.Rare ? Violet : Cyan;
                VfUi.Frame(r, rc);
                // The hover highlight shows only while a choice is allowed. The number label dims
                // otherwise.
                if (rm.CanChoose && VfUi.Hovering(r)) VfUi.Bordered(r, rc, 2f);
                Label(new Rect(r.x + 14f, r.y + 12f, 60f, 18f), "[" + (i + 1) + "]", 13, rm.CanChoose ? Text : Dim);
                Label(new Rect(r.x + r.width - 114f, r.y + 12f, 100f, 18f), o.Rarity.ToString().ToUpperInvariant(), 11, rc, TextAnchor.MiddleRight);
                Label(new Rect(r.x, r.y + 50f, r.width, 64f), o.Glyph, 40, rc, TextAnchor.MiddleCenter);
                Label(new Rect(r.x + 14f, r.y + 138f, r.width - 28f, 24f), o.Title, 16, Text, TextAnchor.MiddleCenter);
                Label(new Rect(r.x + 14f, r.y + 170f, r.width - 28f, 90f), o.Desc, 13, Dim, TextAnchor.UpperLeft, FontStyle.Normal);

                if (VfUi.Clicked(r))
                {
                    // The click is consumed before CanChoose is checked, so a click while choosing
                    // is disabled is swallowed. Returning right after Choose stops the loop from
                    // reading rm.Offer again in this pass.
                    Event.current.Use();
                    if (!rm.CanChoose) return;
                    SoundManager.PlayClick();
                    rm.Choose(i);
                    return;
                }
            }
        }
    }
}
