using System.Globalization;
using System.IO;
using Meltavik;
using MeltavikPlayer;
using UnityEngine;
using Xunit;

namespace Meltavik.Tests
{
    // The run's jobs through the player host: flying, extraction, death and the run summary, then
    // the rules they rest on: the off-deck guard, the window cycle and the channel, and the bank's
    // limits.
    public class RunJobsTests
    {
        static Vector3 Ship { get { return PlayerController.I.transform.position; } }
        static string TraceOf(string dir) { return File.ReadAllText(Path.Combine(dir, "vf-trace.txt")); }

        // The lethal hit, once the deploy's grace frames are over.
        static void Die(PlayerHost host)
        {
            Assert.True(host.Command("wait 1"));
            // Ten times the max hull is lethal whatever upgrades have raised MaxHp, for example
            // the 130 of Bulwark T1..T3.
            PlayerController.I.TakeDamage(PlayerController.I.MaxHp * 10f, "contact");
            Assert.Equal(RunState.Dead, RunManager.I.State);
            // This gives the death a moment to bring up the summary before the caller reads the
            // screen.
            Assert.True(host.Command("wait 0.1"));
        }

        // Flies `seconds` with `keys` held (and `tap` pressed once at the start): the ground distance covered.
        static float Fly(PlayerHost host, string keys, float seconds, string tap = null)
        {
            Vector3 from = Ship;
            foreach (string k in keys.Split(' ')) host.Command("down " + k);
            if (tap != null) host.Command("press " + tap);
            // The invariant culture keeps "0.25" from being sent as "0,25" under a comma-decimal
            // locale.
            host.Command("wait " + seconds.ToString(CultureInfo.InvariantCulture));
            // Every key is released so that held keys cannot carry into the next flight.
            foreach (string k in keys.Split(' ')) host.Command("up " + k);
            Vector3 d = Ship - from;
            // Only x and z count, so any height change of the hull is left out of the distance.
            return new Vector2(d.x, d.z).magnitude;
        }

        [Fact]
        public void FlyMovesSlidesAlongEdgesAndDashesFartherOnCooldown()
        {
            string dir = Fresh.Dir();
            PlayerHost host = Fresh.Deploy(dir);
            RunManager.GodMode = true;
            RunManager.AutoPick = true;
            try
            {
                // W flies north; held into the north edge the ship stops on the deck.
                float z0 = Ship.z;
                Fly(host, "W", 0.5f);
                Assert.InRange(Ship.z - z0, 3f, 4.5f);
                Fly(host, "W", 2f);
                float edge = Ship.z;
                Assert.True(GameBootstrap.Arena.WalkableAt(Ship));

                // Arrows, diagonally into that edge: it slides east along it.
                float x0 = Ship.x;
                Fly(host, "UpArrow RightArrow", 0.3f);
                Assert.InRange(Ship.z, edge - 0.05f, edge + 0.05f);
                Assert.True(Ship.x - x0 > 1f, "no slide: " + x0 + " -> " + Ship.x);

                // South: plain flight, then a Space dash over the same time, farther, cooldown set.
                float plain = Fly(host, "S", 0.25f);
                float dashed = Fly(host, "S", 0.25f, "Space");
                Assert.True(dashed > plain + 2f, plain + " vs " + dashed);
                Assert.True(PlayerController.I.DashCooldownRemaining > 0.5f);
                // LeftShift during the cooldown is no dash; after it, it is.
                Assert.True(Fly(host, "S", 0.25f, "LeftShift") < plain + 1f);
                // This outlasts the cooldown, which was over 0.5 s right after the dash.
                Assert.True(host.Command("wait 1.2"));
                Assert.True(Fly(host, "S", 0.25f, "LeftShift") > plain + 2f);
                Assert.True(GameBootstrap.Arena.WalkableAt(Ship));
                Assert.DoesNotContain("RECOVER reason=offdeck", TraceOf(dir));
            }
            finally { host.Quit(); }
        }

        [Fact]
        public void OffDeckHullIsPutBackAfterItsToleranceAndRRecovers()
        {
            string dir = Fresh.Dir();
            PlayerHost host = Fresh.Deploy(dir);
            RunManager.GodMode = true;
            try
            {
                // Off the deck (the corner cell is void on every layout), R puts the hull back at once.
                Vector3 off = new Vector3(-35f, 0.95f, -35f);
                // This is set directly rather than flown, so the ship lands off the deck without
                // the edge stopping it.
                PlayerController.I.transform.position = off;
                Assert.True(host.Command("press R"));
                Assert.True(GameBootstrap.Arena.WalkableAt(Ship));
                Assert.Contains("RECOVER reason=key", TraceOf(dir));
                Assert.Contains("POSITION RECOVERED", host.Screen());
                Assert.True(host.Command("wait 3"));
                Assert.DoesNotContain("POSITION RECOVERED", host.Screen());

                // Without R, the guard gives it a beat of tolerance, then puts it back.
                PlayerController.I.transform.position = off;
                Assert.True(host.Command("wait 0.2"));
                // The hull is still off the deck at 0.2 s and back by 0.5 s, so the tolerance lies
                // between the two.
                Assert.Equal(off, Ship);
                Assert.True(host.Command("wait 0.3"));
                Assert.True(GameBootstrap.Arena.WalkableAt(Ship));
                Assert.Contains("RECOVER reason=offdeck", TraceOf(dir));
                Assert.Contains("POSITION RECOVERED", host.Screen());
            }
            finally { host.Quit(); }
        }

        [Fact]
        public void HoldingEOnThePadWhileTheWindowIsOpenExtractsAndBanksSalvage()
        {
            PlayerHost host = Fresh.Deploy(Fresh.Dir());
            RunManager.GodMode = true;
            RunManager.AutoPick = true;
            try
            {
                ExtractionZone pad = GameBootstrap.I.Extraction;
                PlayerController.I.transform.position = new Vector3(pad.transform.position.x, 0.95f, pad.transform.position.z);
                Assert.True(host.Command("hold E 4"));   // the window is closed
                Assert.Equal(RunState.Running, RunManager.I.State);
                Assert.Equal(0f, pad.Progress);

                // Together with the 4 s hold this puts run time near 51, just inside the window
                // that the cycle test shows opening at 50.
                Assert.True(host.Command("wait 47"));
                Assert.True(pad.WindowOpen, "window shut at t=" + RunManager.I.RunTime);
                Assert.Contains("HOLD E TO EXTRACT", host.Screen());
                RunManager.I.AddSalvage(40.4f);
                Assert.True(host.Command("hold E 3.7"));

                Assert.Equal(RunState.Extracted, RunManager.I.State);
                Assert.Equal(Economy.Banked(RunManager.I.FinalCarried), Meta.Total);
                // Only the whole 40 of the 40.4 added is checked here, since banking may not keep
                // the fraction.
                Assert.True(Meta.Total >= 40);
                Assert.Contains("EXTRACTED", host.Screen());
                Assert.Contains("SALVAGE BANKED", host.Screen());
            }
            finally { host.Quit(); }
        }

        [Fact]
        public void WindowOpensOnItsCycleAndTheChannelNeedsPadWindowAndTime()
        {
            PlayerHost host = Fresh.Deploy(Fresh.Dir());
            RunManager.GodMode = true;
            RunManager.AutoPick = true;
            try
            {
                ExtractionZone pad = GameBootstrap.I.Extraction;
                RunManager rm = RunManager.I;
                // Run time -> (open, seconds left or until the next).
                foreach (var c in new[] { (46f, false, 4f), (50.5f, true, 11.5f), (61.5f, true, 0.5f), (62.5f, false, 42.5f), (105.5f, true, 11.5f) })
                {
                    rm.RunTime = c.Item1;
                    // A short wait lets the pad read the run time that was just set.
                    Assert.True(host.Command("wait 0.02"));
                    Assert.Equal(c.Item2, pad.WindowOpen);
                    // The bounds allow the 0.02 s wait, plus a frame, to have run off the clock.
                    Assert.InRange(c.Item2 ? pad.TimeLeft : pad.UntilNext, c.Item3 - 0.1f, c.Item3);
                    Assert.Equal(c.Item1 == 46f, pad.WindowSoon);
                }

                // Open window, E held off the pad (at the spawn, far from it on every layout): nothing.
                rm.RunTime = 50f;
                PlayerController.I.transform.position = GameBootstrap.Arena.PlayerSpawn + new Vector3(0f, 0.95f, 0f);
                Assert.True(host.Command("hold E 1"));
                Assert.False(pad.PlayerInside);
                Assert.Equal(0f, pad.Progress);
                PlayerController.I.transform.position = new Vector3(pad.transform.position.x, 0.95f, pad.transform.position.z);
                // Half the channel on the pad, then letting go of E drains it.
                Assert.True(host.Command("hold E 1.75"));
                Assert.True(pad.PlayerInside);
                // Half of the channel in 1.75 s means a full channel takes about 3.5 s, which is
                // why the extraction hold is 3.7 s.
                Assert.InRange(pad.Progress, 0.45f, 0.55f);
                Assert.Equal(RunState.Running, rm.State);
                Assert.True(host.Command("wait 0.5"));
                // After 0.5 s without E, progress falls from about 0.5 to between 0.1 and 0.3. It
                // drains faster than it fills.
                Assert.InRange(pad.Progress, 0.1f, 0.3f);
            }
            finally { host.Quit(); }
        }

        [Fact]
        public void BankingCapsAPayoutSaturatesTheTotalAndHappensOnce()
        {
            PlayerHost host = Fresh.Deploy(Fresh.Dir());
            try
            {
                // Starting 10 below the limit makes even the capped payout overflow it, so the
                // total has to saturate.
                Meta.Total = Economy.MaxBalance - 10;
                // Half again over the per-run cap, so the cap has to bite.
                RunManager.I.AddSalvage(Economy.MaxBankPerRun * 1.5f);
                RunManager.I.OnExtracted();
                Assert.Equal(Economy.MaxBankPerRun, RunManager.I.FinalSalvage);
                Assert.Equal(Economy.MaxBalance, Meta.Total);
                RunManager.I.OnExtracted();   // once only
                Assert.Equal(Economy.MaxBalance, Meta.Total);
            }
            finally { host.Quit(); }
        }

        [Fact]
        public void HullBreachEndsTheRunAndBanksTheInsuredShareOnlyAsABest()
        {
            // No Bulwark T3: the haul is lost.
            PlayerHost host = Fresh.Deploy(Fresh.Dir());
            try
            {
                RunManager.I.AddSalvage(200f);
                Die(host);
                Assert.Equal(0, Meta.Total);
                string screen = host.Screen();
                Assert.Contains("HULL BREACH", screen);
                // The label appears even when nothing was saved.
                Assert.Contains("SALVAGE SAVED", screen);
            }
            finally { host.Quit(); }

            // Bulwark T1..T3 owned: 25% of what was carried is banked.
            host = Fresh.Deploy(Fresh.Dir(), () => { for (int t = 1; t <= 3; t++) PlayerPrefs.SetInt("vf_tree_0_" + t, 1); });
            try
            {
                // The raised hull shows that the tiers took effect.
                Assert.Equal(130f, PlayerController.I.MaxHp);
                // 25% of 201 is 50.25, and 50 is what gets banked.
                RunManager.I.AddSalvage(201f);
                Die(host);
                Assert.Equal(50, Meta.Total);
                Assert.Equal(50f, RunManager.I.FinalSalvage);
                Assert.Equal(50, Meta.Best);
                Assert.Contains("HULL BREACH", host.Screen());
            }
            finally { host.Quit(); }
        }

        [Fact]
        public void SummaryRedeploysOpensTheForgeReportsAndTakesR()
        {
            PlayerHost host = Fresh.Deploy(Fresh.Dir());
            try
            {
                // REDEPLOY: the scene reloads straight into a new run.
                Die(host);
                RunManager before = RunManager.I;
                Assert.True(Fresh.Click(host, "REDEPLOY"));
                Assert.NotSame(before, RunManager.I);
                Assert.Equal(RunState.Running, RunManager.I.State);
                // The redeployed run is counted as the second run.
                Assert.Equal(2, Meta.Runs);

                // REPORT THIS RUN opens the feedback panel; R is the panel's then, not a redeploy.
                Die(host);
                before = RunManager.I;
                Assert.True(Fresh.Click(host, "REPORT THIS RUN"));
                Assert.True(FeedbackPanel.IsOpen);
                Assert.Contains("SEND FEEDBACK", host.Screen());
                // These coordinates land on the panel, which lies over REDEPLOY. The click must
                // not reach the button, or the run would reload.
                Assert.True(host.Command("click 300 495"));   // the panel, over REDEPLOY beneath
                Assert.True(host.Command("press R"));
                // Being the same instance shows that neither the click nor R reloaded the scene.
                Assert.Same(before, RunManager.I);
                Assert.Equal(RunState.Dead, RunManager.I.State);

                // Panel closed, summary still open: R redeploys.
                Assert.True(host.Command("press Escape"));
                Assert.False(FeedbackPanel.IsOpen);
                Assert.True(RunSummary.IsOpen);
                Assert.True(host.Command("press R"));
                Assert.NotSame(before, RunManager.I);
                Assert.Equal(RunState.Running, RunManager.I.State);

                // OPEN THE FORGE: the scene reloads into the hangar.
                Die(host);
                Assert.True(Fresh.Click(host, "OPEN THE FORGE"));
                Assert.Equal(RunState.Hangar, RunManager.I.State);
                Assert.True(GameHUD.ForgeOpen);
                Assert.Contains("DEPLOY", host.Screen());
            }
            finally { host.Quit(); }
        }
    }
}
