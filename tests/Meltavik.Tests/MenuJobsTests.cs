/*
 * Checks the hangar and menu jobs through the player host. Each test builds a fresh start on a
 * temp data directory, drives it with key presses and clicks on screen text, and reads the game's
 * statics (Meta, Settings, PauseMenu, Onboarding, SoundManager, Trace) to see the effect. Several
 * tests quit and start again on the same directory to prove what persists across starts and what
 * is done only once. The helpers split the host's screen lines so a test can match an exact text,
 * and they click sliders at a fraction of the rect that PauseMenu.Layout reports.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Meltavik;
using MeltavikPlayer;
using UnityEngine;
using Xunit;

namespace Meltavik.Tests
{
    // The Forge (legacy refund, tiers at deploy), the pause menu, onboarding, audio, the codex and the trace
    // through the player host.
    public class MenuJobsTests
    {
        // `screen` lines: "kind x,y,w,h text".
        static string[] Lines(PlayerHost host) => host.Screen().Split('\n');
        /// <summary>
        /// Splitting into at most three parts keeps a text with spaces whole. A line with no text
        /// gives null from ElementAtOrDefault rather than throwing.
        /// </summary>
        static string TextOf(string line) => line.Split(new[] { ' ' }, 3).ElementAtOrDefault(2);
        /// <summary>
        /// Matches the whole text exactly, unlike Fresh.Click's suffix match, so "DEPLOY" does not
        /// match the briefing's "GOT IT — DEPLOY ME".
        /// </summary>
        static bool Shows(PlayerHost host, string text) => Lines(host).Any(l => TextOf(l) == text);

        // A click (no drag) at fraction t along a pause-menu slider.
        static void ClickSlider(PlayerHost host, Rect r, float t) =>
            Assert.True(host.Command(string.Format(CultureInfo.InvariantCulture, "click {0:0} {1:0}", r.x + r.width * t, r.center.y)));

        // A first start with the briefing skipped: the hangar is on screen.
        static PlayerHost Hangar(string dir, StringWriter log = null)
        {
            var host = Fresh.Host(dir, log);
            // On a first start the Escape only skips the briefing, which leaves the hangar on
            // screen.
            Assert.True(host.Command("press Escape"));
            return host;
        }

        // Forge

        [Fact]
        public void LegacyForgeLevelsAreRefundedOnceAtTheirOldPrices()
        {
            string dir = Fresh.Dir();
            Directory.CreateDirectory(dir);
            // levels 2 of row 0 (120+260), 9 of row 2 clamped to its 3 (180+380+650), 1 of row 5 (300)
            File.WriteAllText(Path.Combine(dir, "PlayerPrefs.txt"),
                "i\tvf_total\t100\ni\tvf_forge_0\t2\ni\tvf_forge_2\t9\ni\tvf_forge_5\t1\n");
            var log = new StringWriter();
            var host = Hangar(dir, log);
            // The refund is 120 + 260 + 180 + 380 + 650 + 300 = 1890. Added to the 100 already
            // banked, that gives 1990.
            Assert.Equal(1990, Meta.Total);
            Assert.Contains("refunded 1890 salvage", log.ToString());
            // Each legacy key is now written as 0. The -1 default tells a zeroed key apart from a
            // missing one.
            foreach (int i in new[] { 0, 2, 5 }) Assert.Equal(0, PlayerPrefs.GetInt("vf_forge_" + i, -1));
            // A clean quit returns exit code 0. The refunded total must be saved by then for the
            // second start to read it.
            Assert.Equal(0, host.Quit());

            log = new StringWriter();
            host = Fresh.Host(dir, log);
            Assert.Equal(1990, Meta.Total);
            // The second start on the same directory neither pays the refund again nor logs the
            // migration.
            Assert.DoesNotContain("Forge migrated", log.ToString());
            host.Quit();

            // A legacy key left behind after the migration is not refunded either.
            File.AppendAllText(Path.Combine(dir, "PlayerPrefs.txt"), "i\tvf_forge_1\t3\n");
            // The appended vf_forge_1 level 3 is read on this start, but the migration is already
            // done, so the total stays at 1990.
            host = Fresh.Host(dir);
            Assert.Equal(1990, Meta.Total);
            host.Quit();
        }

        [Fact]
        public void OwnedTiersPersistAndApplyAtDeployUpToTheOwnedTier()
        {
            string dir = Fresh.Dir();
            var host = Hangar(dir);
            // The salvage is set high enough that every TryBuy succeeds, since each tier needs the
            // one below it. The purchases are saved by the quit that follows.
            Meta.Total = 10000;
            for (int t = 1; t <= 3; t++) Assert.True(Meta.TryBuy(Branch.Bulwark, t));
            for (int t = 1; t <= 4; t++) Assert.True(Meta.TryBuy(Branch.Armament, t));
            for (int t = 1; t <= 2; t++) Assert.True(Meta.TryBuy(Branch.Drive, t));
            host.Quit();

            // A new start reads the owned tiers back from the prefs file, which shows that they
            // persist.
            host = Fresh.Host(dir);
            try
            {
                // GodMode keeps the run alive while the stats are read.
                RunManager.GodMode = true;
                Assert.True(host.Command("wait 0.1"));   // the hangar on screen
                Fresh.Deploy(host);
                var p = PlayerController.I;
                // Each expected stat is written as a product of factors, for example 12 × 1.07 =
                // 12.84 damage. Hp equals MaxHp at deploy, both 130.
                Assert.Equal(new[] { 130f, 130f, 0.25f, 12f * 1.07f, 2.4f * 1.08f, 0.10f, 7f * 1.05f, 4.5f * 1.14f, 1.2f },
                    new[] { p.MaxHp, p.Hp, RunManager.I.DeathRetain, p.Damage, p.FireRate, p.CritChance, p.MoveSpeed, p.PickupRadius, p.DashCooldown });
                Assert.Equal(new[] { false, true, false }, new[] { p.SecondWind, p.Volley, p.HasWake });
                // The HUD needs a few frames to show the raised hull.
                Assert.True(host.Command("wait 0.2") && Shows(host, "HULL  130 / 130"));
            }
            finally { host.Quit(); }
        }

        // Pause menu

        [Fact]
        public void EscapeOpensPauseMenuWithTimeFrozenAndClosesIt()
        {
            var host = Fresh.Host(Fresh.Dir());
            try
            {
                Assert.True(host.Command("press Escape"));   // the first Esc only skips the briefing
                Assert.False(Onboarding.IsOpen || PauseMenu.IsOpen);
                RunManager.GodMode = true;
                Fresh.Deploy(host);
                Assert.True(host.Command("wait 0.5"));

                // During a run Escape opens the pause menu and sets timeScale to 0.
                Assert.True(host.Command("press Escape"));
                Assert.True(PauseMenu.IsOpen);
                Assert.Equal(0f, Time.timeScale);
                Assert.True(Shows(host, "PAUSED"));
                float t0 = RunManager.I.RunTime;
                Assert.True(host.Command("wait 1"));
                // A full second of host frames leaves RunTime exactly unchanged, so the run clock
                // stands still while paused.
                Assert.Equal(t0, RunManager.I.RunTime);

                Assert.True(host.Command("press Escape"));
                Assert.False(PauseMenu.IsOpen);
                Assert.True(host.Command("wait 0.5"));
                // After closing, 0.5 s of frames must add more than 0.4 s to RunTime, which allows
                // 0.1 s of slack.
                Assert.True(RunManager.I.RunTime > t0 + 0.4f);

                Assert.True(host.Command("press Escape"));
                Assert.True(Fresh.Click(host, "RESUME"));
                // RESUME closes the menu as Escape does and puts timeScale back to 1.
                Assert.False(PauseMenu.IsOpen || Time.timeScale != 1f);
            }
            finally { host.Quit(); }
        }

        [Fact]
        public void PauseMenuSettingsApplyOnClickAndPersistAcrossStarts()
        {
            string dir = Fresh.Dir();
            var host = Hangar(dir);
            // In the hangar, with the briefing already gone, Escape opens the pause menu.
            Assert.True(host.Command("press Escape"));
            // Layout gives the same rects the menu draws at the current screen size, so the slider
            // clicks land on the sliders.
            PauseMenu.PauseGeom g = PauseMenu.Layout(Screen.width, Screen.height);
            // The id is kept so RESET IDENTITY can be checked for a change.
            string oldId = Settings.TesterId;

            ClickSlider(host, g.MusicSlider, 0.25f);   // a click with no drag sets the value
            ClickSlider(host, g.SfxSlider, 0.5f);
            Assert.True(Fresh.Click(host, "Fullscreen"));
            // SHARE RUN DATA starts on, as the later panel test shows, so this click turns it off.
            Assert.True(Fresh.Click(host, "SHARE RUN DATA"));
            Assert.True(Fresh.Click(host, "RESET IDENTITY"));

            string newId = Settings.TesterId;
            Assert.NotEqual(oldId, newId);
            // The new id is 8 lowercase hex digits.
            Assert.Matches("^[0-9a-f]{8}$", newId);
            Assert.True(Shows(host, "25%") && Shows(host, "50%"));
            // The first pass checks the live values. The second pass checks the same values after
            // a new start on the same directory, and its quit ends the test.
            for (int start = 0; start < 2; start++)
            {
                Assert.Equal(0.25f, Settings.Music, 2);
                Assert.Equal(0.5f, Settings.Sfx, 2);
                Assert.True(Screen.fullScreen);   // reapplied at boot on the second start
                Assert.False(Settings.ShareRuns);
                Assert.Equal(newId, Settings.TesterId);
                host.Quit();
                if (start == 0) host = Fresh.Host(dir);
            }
        }

        [Fact]
        public void HowToPlayAndReportABugOpenTheirPanelsOverThePauseMenu()
        {
            var host = Hangar(Fresh.Dir());
            try
            {
                Assert.True(host.Command("press Escape"));
                Assert.True(Fresh.Click(host, "HOW TO PLAY"));
                Assert.True(Onboarding.IsOpen);
                // The panel is the same briefing that a first start shows.
                Assert.True(Shows(host, "GET IN, GET PAID, GET OUT"));
                // GOT IT lies over SHARE RUN DATA: the click must not reach the menu beneath.
                Assert.True(Fresh.Click(host, "GOT IT — DEPLOY ME"));
                Assert.False(Onboarding.IsOpen);
                // ShareRuns is still on, which proves the GOT IT click did not reach the toggle
                // beneath. The pause menu stays open under the closed panel.
                Assert.True(Settings.ShareRuns && PauseMenu.IsOpen);

                Assert.True(Fresh.Click(host, "REPORT A BUG  (F8)"));
                // The feedback panel replaces the PAUSED view rather than drawing beside it.
                Assert.True(FeedbackPanel.IsOpen && Shows(host, "SEND REPORT") && !Shows(host, "PAUSED"));
                Assert.True(host.Command("press Escape"));   // closes the feedback panel only
                Assert.False(FeedbackPanel.IsOpen);
                Assert.True(PauseMenu.IsOpen);
                // Time stays frozen, since the menu underneath is still open.
                Assert.Equal(0f, Time.timeScale);
            }
            finally { host.Quit(); }
        }

        [Fact]
        public void QuitToDesktopEndsThePlayerWithExitCodeZero()
        {
            string dir = Fresh.Dir();
            var host = Hangar(dir);
            Assert.True(host.Command("press Escape"));
            // Click returns false because the game quit before or during its 0.1 s wait.
            Assert.False(Fresh.Click(host, "QUIT TO DESKTOP"));
            Assert.Equal(0, host.ExitCode);
            // Every later command fails once the player has ended.
            Assert.False(host.Command("wait 0.1"));
            // The quit is written to the trace file in the data directory as its own line.
            Assert.Contains(File.ReadAllLines(Path.Combine(dir, "vf-trace.txt")), l => l.EndsWith("PAUSE quit requested from menu"));
        }

        // Onboarding

        [Fact]
        public void BriefingShowsOnTheFirstStartOnlyAndGotItDismissesIt()
        {
            string dir = Fresh.Dir();
            var host = Fresh.Host(dir);
            Assert.True(host.Command("wait 0.3"));
            Assert.True(Onboarding.IsOpen);
            Assert.Equal(1f, Time.timeScale);   // never a gate: time runs under it
            Assert.True(Shows(host, "GET IN, GET PAID, GET OUT"));
            // The hangar's DEPLOY is not drawn while the briefing is up.
            Assert.False(Shows(host, "DEPLOY"));

            Assert.True(Fresh.Click(host, "GOT IT — DEPLOY ME"));
            Assert.False(Onboarding.IsOpen || PauseMenu.IsOpen);
            Assert.True(Shows(host, "DEPLOY"));
            host.Quit();

            host = Fresh.Host(dir);
            // On the second start vf_briefed is already set, so the hangar shows at once.
            Assert.True(host.Command("wait 0.3") && Shows(host, "DEPLOY"));
            Assert.False(Onboarding.IsOpen);
            host.Quit();
        }

        // Audio

        static AudioSource Source(string name) => SoundManager.I.transform.Find(name).GetComponent<AudioSource>();

        [Fact]
        public void SynthesisedClipsPlayOnEventsOverLoopingMusicAndAmbience()
        {
            var host = Hangar(Fresh.Dir());
            try
            {
                var sm = SoundManager.I;
                AudioClip[] clips = { sm.Shoot, sm.Hit, sm.Kill, sm.KillBig, sm.Pickup, sm.LevelUp, sm.Extract,
                                      sm.Damage, sm.Warden, sm.Click, sm.Buy, sm.Deny, sm.Deploy };
                // Three clip lengths are pinned to three decimals, so a change to their synthesis
                // shows here.
                foreach (var (clip, seconds) in new[] { (sm.Shoot, 0.085f), (sm.Kill, 0.3f), (sm.Warden, 1.8f) })
                    Assert.Equal(seconds, clip.length, 3);
                // Every clip must last longer than 0.04 s. The clip name is the failure message.
                Assert.All(clips, c => Assert.True(c.length > 0.04f, c.name));
                foreach (string name in new[] { "Music", "Ambient", "ChaosLayer" })
                    Assert.True(Source(name).clip != null && Source(name).loop, name);

                Assert.True(host.Command("wait 2"));
                // With the default MUSIC of 0.7 the volume is 0.30 × 0.55 × 0.7 = 0.1155. After
                // the slider is set to 0.5 it becomes 0.0825.
                Assert.Equal(0.30f * 0.55f * 0.7f, Source("Music").volume, 3);   // music level x the MUSIC setting
                Assert.True(Source("Ambient").volume > 0f);

                // The voice pool: a shot plays at its own pitch, off the hangar's 1.
                var voices = Enumerable.Range(0, 16).Select(i => Source("Voice" + i)).ToArray();
                // In the hangar no voice has played with a changed pitch, so all 16 are at 1.
                Assert.All(voices, v => Assert.Equal(1f, v.pitch));
                RunManager.GodMode = true;
                Fresh.Deploy(host);
                Assert.True(host.Command("wait 3"));
                // Three seconds of running fire shots, and at least one voice must have taken a
                // pitch other than 1.
                Assert.Contains(voices, v => v.pitch != 1f);

                Assert.True(host.Command("press Escape"));
                ClickSlider(host, PauseMenu.Layout(Screen.width, Screen.height).MusicSlider, 0.5f);
                Assert.True(host.Command("wait 2"));   // unscaled: fades while paused
                Assert.Equal(0.30f * 0.55f * 0.5f, Source("Music").volume, 3);
            }
            finally { host.Quit(); }
        }

        [Fact]
        public void MTogglesMuteExceptWhileAMenuIsOpen()
        {
            var host = Hangar(Fresh.Dir());
            try
            {
                Assert.True(host.Command("press M"));   // works in the hangar
                Assert.True(SoundManager.Muted);
                Assert.True(host.Command("press M") && !SoundManager.Muted);

                RunManager.GodMode = true;
                Fresh.Deploy(host);
                Assert.True(host.Command("press M"));
                // Mute works through AudioListener.volume, which is 0 while muted and 1 otherwise.
                Assert.Equal(0f, AudioListener.volume);
                Assert.True(Shows(host, "MUTED  (M)"));
                Assert.True(host.Command("press M"));
                Assert.Equal(1f, AudioListener.volume);
                Assert.False(Shows(host, "MUTED  (M)"));

                Assert.True(host.Command("press Escape"));
                // With the pause menu open, M is ignored and the sound stays unmuted.
                Assert.True(host.Command("press M"));
                Assert.False(SoundManager.Muted);
            }
            finally { host.Quit(); }
        }

        // Codex portraits

        [Fact]
        public void CodexRendersAPortraitOfEveryEnemyKindForTheHangar()
        {
            var host = Hangar(Fresh.Dir());
            try
            {
                // The portraits are rendered by the time the hangar is up.
                Assert.True(CodexPortraits.Ready);
                foreach (Enemy.Kind kind in CodexPortraits.Kinds)
                {
                    Texture tex = CodexPortraits.I.Tex(kind);
                    // Each portrait is a square texture of CodexPortraits.Size on both sides.
                    Assert.Equal(new[] { CodexPortraits.Size, CodexPortraits.Size }, new[] { tex.width, tex.height });
                    Assert.Null(UnityEngine.Object.FindFirstObjectByType<Enemy>());   // the stage enemy is gone again
                }
                // The screen dump lists one 256x256 texture line for each enemy kind, so every
                // portrait is drawn in the hangar.
                Assert.Equal(CodexPortraits.Kinds.Length, Lines(host).Count(l => l.StartsWith("texture ") && l.EndsWith(" 256x256")));
            }
            finally { host.Quit(); }
        }

        // Trace log

        [Fact]
        public void TraceFileRecordsTheRunKeepsItOverAReloadAndStartsFreshEachProcess()
        {
            string dir = Fresh.Dir();
            string path = Path.Combine(dir, "vf-trace.txt");
            var host = Hangar(dir);
            // The trace file lives in the data directory given with -datapath.
            Assert.Equal(path, Trace.FilePath);
            Fresh.Deploy(host);
            Assert.True(host.Command("wait 1"));   // past the deploy grace
            // Without GodMode, 1000 damage ends the run.
            PlayerController.I.TakeDamage(1000f);
            Assert.Equal(RunState.Dead, RunManager.I.State);
            // The arena name is read before the reload, so the ARENA event can be matched against
            // it.
            string arena = GameBootstrap.Arena.Name;
            Assert.True(host.Command("press R"));   // a reload appends
            Assert.Equal(RunState.Running, RunManager.I.State);
            host.Quit();

            string[] lines = File.ReadAllLines(path);
            // The first line is the BOOT marker after an hh:mm:ss.mmm timestamp.
            Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3}  === BOOT ===$", lines[0]);
            string[] events = { "BRIEF open", "RUN start level=1", "ARENA name=" + arena, "RUNREC start", "RUN end DEAD", "RUNREC built" };
            // FindIndex gives -1 for a missing event. Index 0 is the BOOT line, so every event
            // must sit above 0.
            int[] at = events.Select(e => Array.FindIndex(lines, l => l.Contains("  " + e))).ToArray();
            Assert.True(at.All(i => i > 0), string.Join("\n", lines));
            // The events must appear in the listed order, with the reload's new run written after
            // them.
            Assert.Equal(at.OrderBy(i => i), at);

            host = Fresh.Host(dir);
            host.Quit();
            lines = File.ReadAllLines(path);
            // A new process starts the file over. Only the BOOT line from before remains, and no
            // RUN start is carried over.
            Assert.EndsWith("=== BOOT ===", lines[0]);
            Assert.DoesNotContain(lines, l => l.Contains("RUN start"));
        }
    }
}
